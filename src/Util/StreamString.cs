using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ZalroTra.GuiTest.Util
{
    /// <summary>
    /// Strings over a pipe: each is an Int32 byte count followed by its UTF-8 bytes.
    /// </summary>
    internal class StreamString
    {
        private readonly Stream ioStream;

        internal StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
        }

        internal async Task WriteStringAsync(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] length = BitConverter.GetBytes(data.Length);
            await ioStream.WriteAsync(length, 0, length.Length);
            await ioStream.WriteAsync(data, 0, data.Length);
            await ioStream.FlushAsync();
        }

        /// <summary>
        /// Reads one string; a pipe that is closed or broken reads as an empty string.
        /// </summary>
        internal string ReadString()
        {
            try
            {
                byte[] length = ReadExactly(4);
                if (length == null) return "";
                byte[] data = ReadExactly(BitConverter.ToInt32(length, 0));
                return data == null ? "" : Encoding.UTF8.GetString(data);
            }
            catch (IOException)
            {
                return "";
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = ioStream.Read(buffer, done, count - done);
                if (read == 0) return null;
                done += read;
            }
            return buffer;
        }
    }
}
