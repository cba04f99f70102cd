using System;
using System.IO;
using System.Linq;
using CommonServiceLocator;
using Jalsatro.Api.Models;
using Jalsatro.WinClient.Business;
using Xunit;

namespace Jalsatro.Tests
{
    public class SyncedProjectsTests
    {
        [Fact]
        public void TooManyRequestsIsRetriedOnceAfterABackOff()
        {
            TestApp.Login();
            var calls = 0;
            TestApp.Api.On("GET", "/v2/projects", r => ++calls == 1
                ? FakeApi.Json(429, "{}")
                : FakeApi.Json(200, "{\"projects\":[{\"uuid\":\"6f1c1d3e-8c55-4b8e-a0b4-0a3f4c2b9d10\",\"name\":\"beat\",\"daw\":\"ableton\"}]}"));
            SyncedProjects synced = null;
            var watch = System.Diagnostics.Stopwatch.StartNew();

            ServiceLocator.Current.GetInstance<ProjectsBusiness>().RetrieveSyncedProjectsAsync(p => synced = p).Wait();

            Assert.Equal(2, calls);
            Assert.True(watch.Elapsed.TotalSeconds >= 29);
            Assert.Equal("beat", synced.Projects.Single().Name);
        }

        [Fact]
        public void ServerUpdateOfATrackedProjectChangesTheTrackedProject()
        {
            TestApp.Login();
            var song = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "tracked " + Guid.NewGuid().ToString("N"), "song.als");
            var tracked = ProjectDataManager.Instance.CreateForLocalFile(song, DateTime.UtcNow);
            var synced = new SyncedProject { Uuid = tracked.ProjectUuid, Name = "renamed", Daw = "ableton", Latest_Revision = new LatestRevision { Username = TestApp.UserName, At = DateTime.UtcNow } };

            ProjectDataManager.Instance.UpdateFromServerAsync(synced, p => p.Name = synced.Name).Wait();

            Assert.Equal("renamed", ProjectDataManager.Instance.GetProjectData(tracked.ProjectUuid).Name);
        }
    }
}
