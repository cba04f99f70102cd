using System;
using System.IO;

namespace Jalsatro.Commands
{
    public class StreamUtils
    {
        /// <summary>
        /// This is a memory-expensive but efficient way of reading the entire buffer of a network stream. Typical use is for a stream
        /// that contains no length information and thus has nowhere to position itself at the end of stream. The DownloadString method
        /// in .Net accomplishes a similar thing.
        /// </summary>
        public static byte[] ReadUntilEnd(Stream stream, int? initialPosition)
        {
            byte[] buff;
            const int startingBufferCapacity = 65536;
            buff = new byte[startingBufferCapacity];
            var bytesRead = 0;
            if (initialPosition != null) {
                // Seeking is used only when a start position is given; it needs a seekable stream.
                stream.Seek(initialPosition.Value, SeekOrigin.Begin);
            }
            int read;

            while ((read = stream.Read(buff, bytesRead, buff.Length - bytesRead)) > 0) {
                bytesRead += read;

                // When the buffer fills, a single byte is read to check for end of stream before
                // growing, so an exact fit needs no reallocation and no final copy.
                if (bytesRead == buff.Length) {

                    var nextByte = stream.ReadByte();
                    if (nextByte == -1) {
                        return buff;
                    }

                    // Doubling keeps copying costs amortised; e.g. 64 KiB grows to 128 KiB, then
                    // 256 KiB.
                    var buffReplacement = new byte[buff.Length * 2];
                    Array.Copy(buff, buffReplacement, buff.Length);

                    buffReplacement[bytesRead] = (byte) nextByte;
                    buff = buffReplacement;
                    bytesRead++;
                }
            }

            // Trims the buffer to the bytes actually read; an empty stream gives a zero-length
            // array.
            var outBuff = new byte[bytesRead];
            Array.Copy(buff, outBuff, bytesRead);

            return outBuff;
        }
    }
}
