using System.Text;
using TELROTIA.Protocols;
using Xunit;

namespace TELROTIA.Tests
{
    public class JsonProtocolHandlerTests
    {
        [Fact]
        public void FrameSplitAcrossChunksIsAssembled()
        {
            var handler = new JsonProtocolHandler();
            var frames = new List<JsonFrameEventArgs>();
            handler.JsonReceived += (_, e) => frames.Add(e);
            handler.ProcessBytes(Encoding.ASCII.GetBytes("{\"Type\":\"GS"));
            handler.ProcessBytes(Encoding.ASCII.GetBytes("DR\",\"T\":12.5}"));
            Assert.Single(frames);
            Assert.Equal("GSDR", frames[0].Type);
        }
    }
}
