using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonServiceLocator;
using Jalsatro.WinClient.Business;
using Xunit;

namespace Jalsatro.Tests
{
    public class ProjectScanTests
    {
        [Fact]
        public void ScanOfTheUserFolderTracksEachNewSessionFileOnce()
        {
            TestApp.Login();
            PersistableApplicationState.Instance.SetOutOfJalsatroMonitoring(false);
            var folder = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "scan-" + System.Guid.NewGuid().ToString("N"));
            var live = Path.Combine(folder, "live set project", "live set.als");
            var beat = Path.Combine(folder, "beat.flp");
            foreach (var file in new[] { live, beat, Path.Combine(folder, "notes.txt") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "session");
            }
            var business = ServiceLocator.Current.GetInstance<ProjectsBusiness>();
            var found = new List<LocalProject>();
            var updates = new List<ScanStatusUpdate>();

            business.ScanForProjectsAsync(found.Add, updates.Add, CancellationToken.None).Wait();
            var first = found.Select(p => p.FilePath).ToList();
            found.Clear();
            business.ScanForProjectsAsync(found.Add, updates.Add, CancellationToken.None).Wait();

            Assert.Contains(live, first);
            Assert.Contains(beat, first);
            Assert.DoesNotContain(found, p => p.FilePath == live || p.FilePath == beat);
            Assert.Equal(ProjectSyncState.LocalOnly, ProjectDataManager.Instance.GetProjectData(live).SyncState);
            Assert.Contains(updates, u => u.ScannedCount > 0 && u.CurrentFile == beat);
        }

        [Fact]
        public void CancelledScanEndsInOperationCanceledException()
        {
            TestApp.Login();
            PersistableApplicationState.Instance.SetOutOfJalsatroMonitoring(false);
            var business = ServiceLocator.Current.GetInstance<ProjectsBusiness>();

            var scan = business.ScanForProjectsAsync(p => { }, u => { }, new CancellationToken(true));

            Assert.ThrowsAny<OperationCanceledException>(() => scan.GetAwaiter().GetResult());
        }
    }
}
