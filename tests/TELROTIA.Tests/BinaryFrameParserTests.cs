/*
 * These tests check that frames built by BinaryFrameParser.BuildFrame come back out of
 * ProcessBytes on the same parser. The constructor sends every FrameReceived body into _bodies and
 * every ErrorOccurred message into _errors. xUnit makes a new instance for each test, so every
 * test starts with an empty parser and empty lists. The tests cover a large body, frames cut into
 * pieces with junk between them, a damaged frame, Reset, and a frame whose bytes include a JSON
 * brace.
 */
using System.Text;
using TELROTIA.Protocols;
using Xunit;

namespace TELROTIA.Tests
{
    public class BinaryFrameParserTests
    {
        private readonly BinaryFrameParser _parser = new();
        private readonly List<byte[]> _bodies = new();
        private readonly List<string> _errors = new();

        public BinaryFrameParserTests()
        {
            _parser.FrameReceived += (_, e) => _bodies.Add(e.Content);
            _parser.ErrorOccurred += (_, e) => _errors.Add(e);
        }

        [Fact]
        public void FirmwareSizedBodyRoundTripsByteForByte()
        {
            var body = new byte[517];
            body[0] = 0x05;
            body[1] = 0x02;
            // Multiplying by 7 wraps modulo 256 and 7 is odd, so across 515 positions every byte
            // value appears in the body at least once (for example, i = 37 gives 259, stored as
            // 3).
            for (int i = 2; i < body.Length; i++) body[i] = (byte)(i * 7);

            _parser.ProcessBytes(_parser.BuildFrame(body));

            var got = Assert.Single(_bodies);
            Assert.Equal(body, got);
            Assert.Equal(0x05, new BinaryFrameEventArgs(got).Cmd);
            // The two leading body bytes passed as separate arguments must give the same frame as
            // the whole array, so both BuildFrame overloads agree.
            Assert.Equal(_parser.BuildFrame(body), _parser.BuildFrame(0x05, 0x02, body[2..]));
        }

        [Fact]
        public void FramesSplitAndGluedWithTextBetweenArriveInOrder()
        {
            var a = _parser.BuildFrame(0x04, 0x01, new byte[] { 0x22 });
            var b = _parser.BuildFrame(0x07, 0x02, new byte[] { 0xAA, 0x55, 0x00 });
            // The JSON text and stray bytes between frames must be skipped without producing a
            // body or an error, as the asserts below check.
            var garbage = Encoding.ASCII.GetBytes("{\"Type\":\"GSDR\"}").Concat(new byte[] { 0x01, 0xAA, 0xAA, 0x55, 0xFF });
            var stream = a.Concat(garbage).Concat(b).Concat(a).ToArray();

            // Three-byte chunks make frames straddle ProcessBytes calls, so the parser has to keep
            // partial frames between calls.
            foreach (var chunk in stream.Chunk(3))
                _parser.ProcessBytes(chunk);

            Assert.Equal(new byte[] { 0x04, 0x07, 0x04 }, _bodies.Select(x => x[0]).ToArray());
            Assert.Equal(new byte[] { 0x07, 0x02, 0xAA, 0x55, 0x00 }, _bodies[1]);
            Assert.Empty(_errors);
        }

        [Fact]
        public void CorruptedFrameIsRejectedAndReportedThenParsingResumes()
        {
            var bad = _parser.BuildFrame(0x04, 0x01, new byte[] { 0x22 });
            // Flipping every bit of one byte invalidates the frame. The test expects exactly one
            // error and that the following good frame still parses.
            bad[4] ^= 0xFF;
            var good = _parser.BuildFrame(0x02, 0x03, new byte[] { 1, 2, 3 });

            _parser.ProcessBytes(bad.Concat(good).ToArray());

            Assert.Single(_errors);
            Assert.Equal(0x02, Assert.Single(_bodies)[0]);
        }

        [Fact]
        public void ResetDropsAPartialFrame()
        {
            var frame = _parser.BuildFrame(0x04, 0x01, new byte[] { 0x22 });
            // The first five bytes stay pending. After Reset, the remaining bytes alone must not
            // complete a frame, so only the full resend yields a body.
            _parser.ProcessBytes(frame[..5]);
            _parser.Reset();
            _parser.ProcessBytes(frame[5..]);
            _parser.ProcessBytes(frame);
            Assert.Single(_bodies);
        }

        [Fact]
        public void JsonReplyAfterAFrameWhoseCrcHoldsABraceStillArrives()
        {
            // Tries every two-byte payload until the frame's second-to-last byte is '{'. The same
            // bytes then go to both parsers, as they would on a shared serial line.
            var frame = Enumerable.Range(0, 65536)
                .Select(i => _parser.BuildFrame(0x04, 0x01, new[] { (byte)i, (byte)(i >> 8) }))
                .First(f => f[^2] == (byte)'{');
            var json = new JsonProtocolHandler();
            var types = new List<string>();
            json.JsonReceived += (_, e) => types.Add(e.Type);

            var stream = frame.Concat(Encoding.ASCII.GetBytes("{\"Type\":\"GSDR\"}")).ToArray();
            _parser.ProcessBytes(stream);
            json.ProcessBytes(stream);

            Assert.Single(_bodies);
            Assert.Equal(new[] { "GSDR" }, types);
        }
    }
}
