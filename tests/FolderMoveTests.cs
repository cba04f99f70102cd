using System;
using System.IO;
using Xunit;

namespace Jalsatro.Tests
{
    public class FolderMoveTests
    {
        [Fact]
        public void FailedFolderMoveRestoresTheLooseFilesItMoved()
        {
            var old = Path.Combine(Path.GetTempPath(), "move-" + Guid.NewGuid().ToString("N"));
            var target = old + "-new";
            Directory.CreateDirectory(Path.Combine(old, "bob", "songs"));
            File.WriteAllText(Path.Combine(old, "root.txt"), "root");
            File.WriteAllText(Path.Combine(old, "bob", "clash.txt"), "old");
            Directory.CreateDirectory(Path.Combine(target, "bob"));
            File.WriteAllText(Path.Combine(target, "bob", "clash.txt"), "taken");

            var transfer = new DirectoryTransfer(old, target, "ann", new[] { "ann", "bob" });

            Assert.ThrowsAny<IOException>(() => transfer.MoveAllFolders(new string[0]));
            Assert.Equal("root", File.ReadAllText(Path.Combine(old, "root.txt")));
            Assert.True(Directory.Exists(Path.Combine(old, "bob", "songs")));
        }
    }
}
