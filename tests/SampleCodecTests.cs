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
            var source = Audio.WriteWav(Path.Combine(_dir, "kick.wav"), 2, 16, Audio.Samples(4000, 4));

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
            var samples = Audio.Samples(3001, 3);
            var source = Audio.WriteAiff(Path.Combine(_dir, "pad.aiff"), 1, 24, samples);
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
