using System;
using System.IO;
using System.Linq;
using System.Text;
using BelreVel;
using Jalsatro.Extensions;
using Xunit;

namespace Jalsatro.Tests
{
    /// <summary>
    /// BelreVel /encode and /decode, run as the app runs them, on samples made here.
    /// </summary>
    public class SampleCodecTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "codec-" + Guid.NewGuid().ToString("N"));

        public SampleCodecTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static byte[] Samples(int count, int width)
        {
            var random = new Random(count);
            var bytes = new byte[count * width];
            random.NextBytes(bytes);
            return bytes;
        }

        private string MakeWav(string name, short channels, short bits, byte[] data)
        {
            var path = Path.Combine(_dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write(channels); w.Write(44100); w.Write(44100 * channels * bits / 8);
                w.Write((short)(channels * bits / 8)); w.Write(bits); w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            }
            return path;
        }

        private string MakeAiff(string name, short channels, short bits, byte[] data)
        {
            var path = Path.Combine(_dir, name);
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

        private static string SasId(string path)
        {
            return StringExtensions.GetFileSasIdDirectAsync(path).Result;
        }

        private string Encode(string source)
        {
            var flac = Path.Combine(_dir, "encoded-" + Path.GetFileName(source));
            Utility.Run(ExternalFunctions.GenerateArgsEncode(source, flac, Path.ChangeExtension(flac, ".sas")));
            return flac;
        }

        [Fact]
        public void EncodeWritesFlacAndInformationFile()
        {
            var source = MakeWav("kick.wav", 2, 16, Samples(4000, 4));

            var flac = Encode(source);

            Assert.Equal("fLaC", Encoding.ASCII.GetString(File.ReadAllBytes(flac), 0, 4));
            var info = File.ReadAllText(Path.ChangeExtension(flac, ".sas"));
            Assert.Contains("\"decoded_hash\":\"" + SasId(source).Substring(2) + "\"", info);
            Assert.Equal("f-" + flac.GetFileHashDirect(), SasId(flac));
        }

        [Fact]
        public void EncodeOfNonAudioWritesNoFlac()
        {
            var source = Path.Combine(_dir, "notes.wav");
            File.WriteAllText(source, "not audio");

            var flac = Encode(source);

            Assert.False(File.Exists(flac));
            Assert.Empty(Directory.GetFiles(_dir, "*.part"));
        }

        [Fact]
        public void DecodeRestoresTheSourceAudioAsWavAndAiff()
        {
            var samples = Samples(3001, 3);
            var source = MakeAiff("pad.aiff", 1, 24, samples);
            var encoded = Encode(source);
            var flac = Path.ChangeExtension(encoded, ".flac");
            File.Move(encoded, flac);
            var wav = Path.Combine(_dir, "pad.wav");
            var aiff = Path.Combine(_dir, "pad.aif");

            Utility.Run(ExternalFunctions.GenerateArgsDecode(flac, wav));
            Utility.Run(ExternalFunctions.GenerateArgsDecode(flac, aiff));

            Assert.StartsWith("a-", SasId(source));
            Assert.Equal(SasId(source), SasId(wav));
            Assert.Equal(SasId(source), SasId(aiff));
            Assert.Equal(samples, File.ReadAllBytes(aiff).Skip(54).Take(samples.Length));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(wav), 0, 4));
        }
    }
}
