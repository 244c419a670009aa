/*
 * These tests feed ASCII text to JsonProtocolHandler.ProcessBytes and collect each object raised
 * by JsonReceived. They check reassembly across chunks, brace nesting, that junk before a frame is
 * dropped, and that a frame with a non-printable byte or too many bytes is abandoned. They also
 * check that the request builders produce compact JSON with Type first. Each test gets a new
 * handler, since xUnit constructs the class per test.
 */
using System.Text;
using TELROTIA.Protocols;
using Xunit;

namespace TELROTIA.Tests
{
    public class JsonProtocolHandlerTests
    {
        private readonly JsonProtocolHandler _handler = new();
        private readonly List<JsonFrameEventArgs> _frames = new();

        public JsonProtocolHandlerTests()
        {
            _handler.JsonReceived += (_, e) => _frames.Add(e);
        }

        private void Feed(string text) => _handler.ProcessBytes(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void FrameSplitAcrossChunksIsAssembled()
        {
            Feed("{\"Type\":\"GS");
            Feed("DR\",\"T\":12.5}");
            Assert.Single(_frames);
            Assert.Equal("GSDR", _frames[0].Type);
            Assert.Equal(12.5, _frames[0].GetValue<double>("T"));
        }

        [Fact]
        public void NestedBracesCloseOnlyAtOuterObjectAndLeadingBytesAreDropped()
        {
            // The leading "noise}" is dropped. The nested objects do not end the frame; only the
            // outer closing brace does.
            Feed("noise}{\"Type\":\"X\",\"Data\":{\"A\":{\"B\":1}}}");
            Assert.Single(_frames);
            Assert.Equal(1, (int)_frames[0].Json["Data"]!["A"]!["B"]!);
        }

        [Fact]
        public void NonPrintableByteAbandonsTheFrame()
        {
            _handler.ProcessBytes(new byte[] { (byte)'{', (byte)'"', 0x01, (byte)'}' });
            // The tail has no opening brace of its own, so nothing is emitted. A fresh frame
            // afterwards parses normally.
            Feed("\"A\":1}");
            Assert.Empty(_frames);
            Feed("{\"Type\":\"OK\"}");
            Assert.Equal("OK", Assert.Single(_frames).Type);
        }

        [Fact]
        public void OverLongFrameIsDiscarded()
        {
            // After an oversized frame is discarded, the next well-formed frame must still arrive.
            Feed("{\"Type\":\"" + new string('a', 5000) + "\"}");
            Assert.Empty(_frames);
            Feed("{\"Type\":\"OK\"}");
            Assert.Single(_frames);
        }

        [Fact]
        public void RequestsAreCompactJsonWithTypeFirst()
        {
            Assert.Equal("{\"Type\":\"GBD\"}", Encoding.UTF8.GetString(_handler.GetBasicData()));
            Assert.Equal("{\"Type\":\"SetSampleModeHz\",\"Mode\":1,\"Hz\":8}",
                Encoding.UTF8.GetString(_handler.SetSampleModeHz(1, 8)));
            // The sampling values 60, 10 and 4 become BurstPeriod, BurstDur and BurstHz, and Mode
            // is always 12.
            Assert.Equal("{\"Type\":\"SetOtherSampleMode\",\"Mode\":12,\"BurstPeriod\":60,\"BurstDur\":10,\"BurstHz\":4}",
                Encoding.UTF8.GetString(_handler.SetOtherSampleMode(60, 10, 4)));
            // BuildRequest returns a string rather than bytes and nests the payload under "Data".
            Assert.Equal("{\"Type\":\"X\",\"Data\":{\"A\":1}}", _handler.BuildRequest("X", new { A = 1 }));
        }
    }
}
