using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelreVel;
using Xunit;

namespace Jalsatro.Tests
{
    public class WatchTests
    {
        private readonly List<string> _saves = new List<string>();

        private bool WaitForSave(string path, Action save)
        {
            for (var i = 0; i < 40; i++)
            {
                save();
                Thread.Sleep(500);
                lock (_saves)
                    if (_saves.Contains(path))
                        return true;
            }
            return false;
        }

        [Fact]
        public void WatchReportsSessionSavesOutsideTheRootFolder()
        {
            // The last ready drive: under Mono the README's command gives the run a second one.
            var drive = DriveFunctions.GetReadyLocalDrives().Last().RootDirectory.FullName;
            var folder = Path.Combine(drive, "watch-" + Guid.NewGuid().ToString("N"));
            var root = Path.Combine(folder, "Jalsatro");
            var music = Path.Combine(folder, "Music");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(music);
            try
            {
                using (var process = ExternalFunctions.CreateUtilityProcess(ExternalFunctions.GenerateArgsWatch(root, root)))
                {
                    process.OutputDataReceived += (s, e) =>
                    {
                        var fields = e.Data?.Split('|');
                        if (fields?.Length == 2 && fields[0] == "NewSaveLocation")
                            lock (_saves)
                                _saves.Add(fields[1].Split(';')[0].ByteArrayStringToString());
                    };
                    process.BeginOutputReadLine();

                    var song = Path.Combine(music, "song.als");
                    Assert.True(WaitForSave(song, () => File.WriteAllText(song, "saved")));
                    File.WriteAllText(Path.Combine(root, "inside.als"), "saved");
                    var other = Path.Combine(music, "other.als");
                    Assert.True(WaitForSave(other, () => File.WriteAllText(other, "saved")));
                    var renamed = Path.Combine(music, "beat.flp");
                    Assert.True(WaitForSave(renamed, () =>
                    {
                        File.Delete(renamed);
                        File.WriteAllText(renamed + ".tmp", "saved");
                        File.Move(renamed + ".tmp", renamed);
                    }));

                    lock (_saves)
                        Assert.Equal(new[] { song, other, renamed }, _saves.Distinct());
                    process.StandardInput.WriteLine("exit");
                    Assert.True(process.WaitForExit(20000));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
