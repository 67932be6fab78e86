/*
 * Reads and writes strings on a stream as UTF-16 little-endian bytes after a two-byte big-endian
 * length prefix, so "Hi" is sent as 0x00 0x04 followed by four payload bytes.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace SetupTool.Helpers
{
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            // ReadByte returns -1 at end of stream, making len negative, e.g. -256 + -1 = -257, so
            // the empty string is returned.
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            if (len > 0)
            {
                var inBuffer = new byte[len];
                // A pipe may hand the bytes over in several chunks.
                for (int read = 0, count = 1; read < len && count > 0; read += count)
                {
                    count = ioStream.Read(inBuffer, read, len - read);
                }
                return streamEncoding.GetString(inBuffer);
            }
            else
            {
                return "";
            }
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Clamping keeps the length within the two prefix bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();
            // Counts the unclamped encoded length plus the two prefix bytes.
            return outBuffer.Length + 2;
        }
    }
}
