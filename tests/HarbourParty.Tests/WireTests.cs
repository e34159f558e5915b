/*
 * Checks the framing and field encoding of the HarbourParty protocol against exact bytes and
 * failure modes. A frame is a four-byte little-endian length followed by the payload. WireWriter
 * and WireReader encode single fields, and MessageCodec turns each message's Serialize output back
 * into the matching type. Truncated input and out-of-range lengths must fail with specific
 * exception types.
 */
using System.IO;
using HarbourParty.Protocol;
using Xunit;

namespace HarbourParty.Tests {
    public sealed class WireTests {
        [Fact]
        public void FramesRoundTripAndACleanEndGivesNull() {
            var stream = new MemoryStream();
            Wire.WriteFrame(stream, new byte[] { 7, 8, 9 });
            Wire.WriteFrame(stream, new byte[0]);
            // Each payload follows a length prefix, so the three-byte frame and the empty frame
            // take 7 + 4 = 11 bytes.
            Assert.Equal(new byte[] { 3, 0, 0, 0, 7, 8, 9, 0, 0, 0, 0 }, stream.ToArray());

            // The writes leave the position at the end, so the stream must be rewound before it is
            // read back.
            stream.Position = 0;
            Assert.Equal(new byte[] { 7, 8, 9 }, Wire.ReadFrame(stream));
            Assert.Empty(Wire.ReadFrame(stream));
            // A zero-length frame reads back as an empty array, and only a stream that ends
            // exactly at a frame boundary gives null.
            Assert.Null(Wire.ReadFrame(stream));
        }

        [Fact]
        public void OversizedPayloadIsRefusedBeforeAnythingIsWritten() {
            var stream = new MemoryStream();
            Assert.Throws<InvalidDataException>(() => Wire.WriteFrame(stream, new byte[Wire.MAX_FRAME_BYTES + 1]));
            // The size check has to run before the prefix is written, or the stream would be left
            // holding a dangling length.
            Assert.Equal(0, stream.Length);
        }

        [Theory]
        [InlineData(new byte[] { 5, 0, 0, 0, 1, 2 })]
        [InlineData(new byte[] { 5, 0 })]
        public void FrameCutShortThrows(byte[] bytes) {
            // Both a payload that is short of its length and a prefix that is short of four bytes
            // must raise EndOfStreamException, not return null.
            Assert.Throws<EndOfStreamException>(() => Wire.ReadFrame(new MemoryStream(bytes)));
        }

        [Theory]
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]
        [InlineData(new byte[] { 0x01, 0x00, 0x00, 0x02 })]
        public void FrameLengthOutOfRangeThrows(byte[] prefix) {
            // Neither prefix has a body after it, so InvalidDataException proves that the length
            // is checked before any payload read. All-0xFF reads as -1, and the second reads as
            // 0x02000001.
            Assert.Throws<InvalidDataException>(() => Wire.ReadFrame(new MemoryStream(prefix)));
        }

        [Fact]
        public void FieldsRoundTrip() {
            var writer = new WireWriter();
            writer.WriteByte(200);
            writer.WriteInt32(-5);
            writer.WriteInt64(long.MinValue + 3);
            writer.WriteString("Grüße");
            writer.WriteString(null);
            writer.WriteBytes(new byte[] { 1, 2 });
            writer.WriteBytes(null);

            var reader = new WireReader(writer.ToArray());
            Assert.Equal(200, reader.ReadByte());
            Assert.Equal(-5, reader.ReadInt32());
            Assert.Equal(long.MinValue + 3, reader.ReadInt64());
            Assert.Equal("Grüße", reader.ReadString());
            // Null strings and null byte arrays are written so that they read back as empty
            // values, not as null.
            Assert.Equal("", reader.ReadString());
            Assert.Equal(new byte[] { 1, 2 }, reader.ReadBytes());
            Assert.Empty(reader.ReadBytes());
        }

        /// <summary>
        /// Unlike ReadFrame, a short field read raises InvalidDataException. In the fifth case the
        /// length after the first byte is int.MaxValue, so the length must be checked against the
        /// bytes that remain.
        /// </summary>
        [Theory]
        [InlineData("int", new byte[] { 1, 2, 3 })]
        [InlineData("long", new byte[] { 1, 2, 3, 4, 5, 6, 7 })]
        [InlineData("string", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]
        [InlineData("string", new byte[] { 3, 0, 0, 0, 65, 66 })]
        [InlineData("byte then string", new byte[] { 1, 0xFF, 0xFF, 0xFF, 0x7F, 65 })]
        [InlineData("bytes", new byte[] { 2, 0, 0, 0, 1 })]
        public void MalformedReadThrowsInvalidData(string read, byte[] bytes) {
            var reader = new WireReader(bytes);
            Assert.Throws<InvalidDataException>(() => {
                switch (read) {
                    case "int": reader.ReadInt32(); break;
                    case "long": reader.ReadInt64(); break;
                    case "string": reader.ReadString(); break;
                    case "byte then string": reader.ReadByte(); reader.ReadString(); break;
                    default: reader.ReadBytes(); break;
                }
            });
        }

        [Fact]
        public void EveryMessageRoundTrips() {
            var requests = new RequestsMessage { CaptainName = "Ann" };
            requests.Lines.Add(new RequestLine { ProductId = "Coal" });
            object[] messages = {
                new HelloMessage { ProtocolVersion = 1, PeerName = "Ann", GameVersion = "g", ModSetFingerprint = "m", PeerGuid = "a1" },
                new WelcomeMessage { Accepted = true, RejectReason = "", AssignedPeerId = 4, PeerGuid = "b2", PeerName = "Bo" },
                new TradeOfferMessage { OfferId = 9, ProductId = "Wood", Quantity = 120, SenderName = "Ann" },
                new TradeResultMessage { OfferId = 9, QuantityAccepted = 100, Message = "partially accepted" },
                requests,
                new PingMessage { SentTicks = 123456789012, IsReply = false },
                new PingMessage { SentTicks = 5, IsReply = true },
                new ByeMessage { Reason = "game closing" },
            };
            // The message types are called through dynamic so that each one's own Serialize runs
            // without a shared base type.
            foreach (dynamic message in messages) {
                object decoded = MessageCodec.Decode(message.Serialize());
                Assert.IsType(message.GetType(), decoded);
                // Strict equivalence compares every public member in both directions, including
                // the nested Lines list.
                Assert.Equivalent(message, decoded, strict: true);
            }
        }

        [Fact]
        public void UnknownMessageTypeThrows() {
            // The buffer begins with 99. Decode must reject it with NotSupportedException rather
            // than treat it as a malformed body.
            Assert.Throws<System.NotSupportedException>(() => MessageCodec.Decode(new byte[] { 99, 0, 0, 0, 0 }));
        }
    }
}
