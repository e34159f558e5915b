using System.IO;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// Length-prefixed frames over a stream.
    ///
    /// A TCP connection is a byte stream with no message boundaries, so every message is written with
    /// a little-endian 32-bit length prefix so the reader knows how many bytes make up one message.
    /// </summary>
    public static class Wire
    {
        /// <summary>
        /// No message here comes close to this; it exists to reject a corrupt or hostile length prefix
        /// before it turns into a 2 GB allocation.
        /// </summary>
        public const int MAX_FRAME_BYTES = 32 * 1024 * 1024;

        /// <summary>
        /// Checks the limit before writing anything, so an oversized payload throws with nothing
        /// sent and the stream stays in sync.
        /// </summary>
        public static void WriteFrame(Stream stream, byte[] payload)
        {
            if (payload.Length > MAX_FRAME_BYTES)
            {
                throw new InvalidDataException(string.Format(
                    "Frame of {0} bytes exceeds the {1} byte limit.", payload.Length, MAX_FRAME_BYTES));
            }

            // The prefix goes out as its own write ahead of the payload. A 300-byte payload gets
            // the prefix bytes 2C 01 00 00.
            byte[] prefix = new byte[4];
            writeInt32(prefix, 0, payload.Length);
            stream.Write(prefix, 0, prefix.Length);
            stream.Write(payload, 0, payload.Length);
            // Flush so the whole frame reaches the peer now instead of sitting in a buffer.
            stream.Flush();
        }

        /// <summary>
        /// Returns null at a clean end of stream (the peer closed between messages). Throws if the
        /// stream ends in the middle of a frame, which means the connection is broken rather than
        /// finished.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] prefix = new byte[4];
            // False here means no byte of the prefix arrived, so this is the clean close between
            // messages. A partial prefix throws inside tryReadExactly.
            if (!tryReadExactly(stream, prefix, 4))
            {
                return null;
            }

            int length = readInt32(prefix, 0);
            // A prefix with the top bit set decodes as negative, so both bounds are needed. Zero
            // is valid and yields an empty payload.
            if (length < 0 || length > MAX_FRAME_BYTES)
            {
                throw new InvalidDataException(string.Format(
                    "Frame length {0} is out of range; the stream is out of sync.", length));
            }

            byte[] payload = new byte[length];
            // A zero length reads nothing and returns true, so an empty frame comes back as an
            // empty array, not null.
            if (!tryReadExactly(stream, payload, length))
            {
                throw new EndOfStreamException(string.Format(
                    "Stream ended {0} bytes into a frame.", length));
            }
            return payload;
        }

        /// <summary>True if every byte was read; false only if the stream is already at its end.</summary>
        private static bool tryReadExactly(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                // Read returns fewer bytes than asked for on a network stream, so the loop keeps
                // going until count is reached. Zero means end of stream.
                if (read <= 0)
                {
                    // The clean-end case only applies before the first byte. After that a short
                    // read is a broken frame.
                    if (done == 0)
                    {
                        return false;
                    }
                    throw new EndOfStreamException(string.Format(
                        "Stream ended after {0} of {1} expected bytes.", done, count));
                }
                done += read;
            }
            return true;
        }

        private static void writeInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static int readInt32(byte[] buffer, int offset)
        {
            // The top byte shifted by 24 lands in the sign bit, so prefixes of 2^31 and above come
            // back negative.
            return buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
        }
    }
}
