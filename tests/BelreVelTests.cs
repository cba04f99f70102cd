using System;
using System.IO;
using System.Linq;
using BelreVel;
using Xunit;

namespace Jalsatro.Tests
{
    public class BelreVelTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "belrevel-" + Guid.NewGuid().ToString("N"));

        public BelreVelTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string MakeFile(string relativePath, string content = "data")
        {
            var path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void UnknownCommandIsLoggedAndRejected()
        {
            var output = Utility.Run("/nosuchcommand");

            Assert.Contains(output, l => l.Contains("Unknown arguments: [/nosuchcommand]"));
        }

        [Fact]
        public void ProjectScanReportsEachSessionFileWithGrowingCounts()
        {
            var top = MakeFile("song.als");
            var nested = MakeFile(Path.Combine("beats", "old", "beat.flp"));
            for (var i = 0; i < 1100; i++)
                MakeFile(Path.Combine("samples", $"s{i}.wav"));

            var records = Utility.Run(ExternalFunctions.GenerateProjectArgsScan(_root))
                .Select(l => l.Split('|')).Where(f => f[0] == "Found" || f[0] == "Progress").ToList();

            var found = records.Where(f => f[0] == "Found").ToList();
            Assert.Equal(new[] { nested, top }.OrderBy(p => p), found.Select(f => f[1].ByteArrayStringToString()).OrderBy(p => p));
            Assert.All(found, f => Assert.Equal(File.GetLastWriteTimeUtc(f[1].ByteArrayStringToString()), DateTime.FromFileTimeUtc(long.Parse(f[2]))));
            Assert.Equal(2, records.Count(f => f[0] == "Progress"));
            var counts = records.Select(f => long.Parse(f[3])).ToList();
            var bytes = records.Select(f => long.Parse(f[4])).ToList();
            Assert.Equal(counts.OrderBy(c => c), counts);
            Assert.Equal(bytes.OrderBy(b => b), bytes);
        }

        [Fact]
        public void ProjectScanOfMissingFolderFindsNothing()
        {
            var output = Utility.Run(ExternalFunctions.GenerateProjectArgsScan(Path.Combine(_root, "missing")));

            Assert.DoesNotContain(output, l => l.StartsWith("Found|"));
        }

        [Fact]
        public void ProjectScanStopsOnExit()
        {
            using (var process = ExternalFunctions.CreateUtilityProcess(ExternalFunctions.GenerateProjectArgsScan("/")))
            {
                process.StandardInput.WriteLine("exit");
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && line != "Ending utility process")
                {
                }
                process.Kill();

                Assert.Equal("Ending utility process", line);
            }
        }

        [Fact]
        public void PluginScanReportsPluginFiles()
        {
            var plugin = MakeFile(Path.Combine("VST", "Xfer", "Serum_x64.dll"));
            MakeFile(Path.Combine("VST", "Other.dll"));

            var found = Utility.Run(ExternalFunctions.GeneratePluginArgsScan(_root))
                .Select(l => l.Split('|')).Where(f => f[0] == "Found").ToList();

            var record = Assert.Single(found);
            Assert.Equal(plugin, record[1].ByteArrayStringToString());
            Assert.Equal(File.GetLastWriteTimeUtc(plugin), DateTime.FromFileTimeUtc(long.Parse(record[2])));
        }
    }
}
