/*
 * Serializes a message body as back-to-back little-endian integers and length-prefixed byte runs,
 * and parses it back. WireWriter appends each field to an in-memory stream, and ToArray returns
 * the finished body. WireReader walks a byte array with one cursor. Fields carry no tags, so a
 * reader must call the read methods in exactly the order the writer used. Every read goes through
 * require, which throws InvalidDataException on a negative or overlong count.
 */
using System;
using System.IO;
using System.Text;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// Little-endian writer for a message body. The framing layer handles the outer length prefix, so
    /// fields here are written back to back with no separators and no per-field tags.
    /// </summary>
    public sealed class WireWriter
    {
        /// <summary>
        /// Grows as fields are appended; ToArray copies out everything written so far.
        /// </summary>
        private readonly MemoryStream m_stream = new MemoryStream();

        public void WriteByte(byte value)
        {
            m_stream.WriteByte(value);
        }

        public void WriteInt32(int value)
        {
            // Lowest byte first: 0x12345678 is written as 78 56 34 12.
            m_stream.WriteByte((byte)value);
            m_stream.WriteByte((byte)(value >> 8));
            m_stream.WriteByte((byte)(value >> 16));
            m_stream.WriteByte((byte)(value >> 24));
        }

        public void WriteInt64(long value)
        {
            for (int i = 0; i < 8; i++)
            {
                m_stream.WriteByte((byte)(value >> (i * 8)));
            }
        }

        /// <summary>Length-prefixed UTF-8. Null is written as empty and reads back as empty, never null.</summary>
        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The prefix counts UTF-8 bytes, not characters.
            WriteInt32(bytes.Length);
            m_stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Length-prefixed raw bytes; null writes as a zero length.</summary>
        public void WriteBytes(byte[] value)
        {
            byte[] bytes = value ?? Array.Empty<byte>();
            WriteInt32(bytes.Length);
            m_stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] ToArray()
        {
            return m_stream.ToArray();
        }
    }

    public sealed class WireReader
    {
        private readonly byte[] m_buffer;
        /// <summary>
        /// Cursor into m_buffer; it advances only after require has passed.
        /// </summary>
        private int m_offset;

        public WireReader(byte[] buffer)
        {
            m_buffer = buffer;
        }

        public byte ReadByte()
        {
            require(1);
            return m_buffer[m_offset++];
        }

        public int ReadInt32()
        {
            require(4);
            // The top byte lands in the sign bit, so FF FF FF FF reads back as -1.
            int value = m_buffer[m_offset]
                | (m_buffer[m_offset + 1] << 8)
                | (m_buffer[m_offset + 2] << 16)
                | (m_buffer[m_offset + 3] << 24);
            m_offset += 4;
            return value;
        }

        public long ReadInt64()
        {
            require(8);
            long value = 0;
            for (int i = 0; i < 8; i++)
            {
                // The cast to long must come before the shift, because an int shift count is
                // masked to five bits and byte 4 would otherwise land at bit 0.
                value |= (long)m_buffer[m_offset + i] << (i * 8);
            }
            m_offset += 8;
            return value;
        }

        public string ReadString()
        {
            int length = ReadInt32();
            // The length comes off the wire, so a negative or too-large value is rejected here
            // before decoding.
            require(length);
            string value = Encoding.UTF8.GetString(m_buffer, m_offset, length);
            m_offset += length;
            return value;
        }

        public byte[] ReadBytes()
        {
            int length = ReadInt32();
            require(length);
            byte[] value = new byte[length];
            Array.Copy(m_buffer, m_offset, value, 0, length);
            m_offset += length;
            return value;
        }

        private void require(int count)
        {
            // Subtracting instead of adding avoids int overflow: with 10 bytes, offset 8 and count
            // 4, 4 > 2 throws.
            if (count < 0 || count > m_buffer.Length - m_offset)
            {
                throw new InvalidDataException(string.Format(
                    "Malformed message: wanted {0} bytes at offset {1} of {2}.",
                    count, m_offset, m_buffer.Length));
            }
        }
    }
}
