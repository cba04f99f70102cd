using System;
using System.IO;
using System.Text;

namespace Jalsatro.Tests
{
    /// <summary>
    /// Writes PCM samples as WAV or AIFF files for the tests.
    /// </summary>
    internal static class Audio
    {
        public static byte[] Samples(int count, int width)
        {
            var bytes = new byte[count * width];
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public static string WriteWav(string path, short channels, short bits, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write(channels); w.Write(44100); w.Write(44100 * channels * bits / 8);
                w.Write((short)(channels * bits / 8)); w.Write(bits); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            }
            return path;
        }

        public static string WriteAiff(string path, short channels, short bits, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var frames = data.Length / (channels * bits / 8);
            using (var s = File.Create(path))
            {
                Action<string> tag = t => s.Write(Encoding.ASCII.GetBytes(t), 0, 4);
                Action<long, int> be = (v, n) => { for (var i = n - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i))); };
                tag("FORM"); be(4 + 26 + 16 + data.Length, 4); tag("AIFF");
                tag("COMM"); be(18, 4); be(channels, 2); be(frames, 4); be(bits, 2);
                s.Write(new byte[] { 0x40, 0x0E, 0xAC, 0x44, 0, 0, 0, 0, 0, 0 }, 0, 10); // 44100 Hz
                tag("SSND"); be(8 + data.Length, 4); be(0, 8);
                s.Write(data, 0, data.Length);
            }
            return path;
        }
    }
}
