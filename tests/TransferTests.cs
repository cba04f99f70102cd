using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreVel;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using Jalsatro.Commands;
using Jalsatro.Interfaces;
using Jalsatro.Network;
using Jalsatro.WinClient.Business.Processes;
using Jalsatro.WinClient.Business.Simulation;
using Jalsatro.WinClient.Business;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalsatro.Tests
{
    public class TransferTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Starts a transfer through the given call and waits for TransferManager to report it (or,
        /// given, the one that matches) done.
        /// </summary>
        private static ICompositeProcess RunTransfer(Func<TransferManager, bool> start, Func<ICompositeProcess, bool> matches = null)
        {
            var done = new TaskCompletionSource<ICompositeProcess>();
            EventHandler<TransferManagerEventArgs> completed = (s, e) =>
            {
                if (matches == null || matches(e.Process))
                    done.TrySetResult(e.Process);
            };
            TransferManager.Instance.Completed += completed;
            try
            {
                Assert.True(start(TransferManager.Instance));
                Assert.True(done.Task.Wait(Timeout), "the transfer did not end");
                return done.Task.Result;
            }
            finally
            {
                TransferManager.Instance.Completed -= completed;
            }
        }

        private static string NewProjectFolder()
        {
            return Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "project " + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        /// <summary>
        /// Serves the file's bytes at /files/name and gives the API's description of it.
        /// </summary>
        private static JObject ServeFile(string name, string localFile, string serverPath)
        {
            var bytes = File.ReadAllBytes(localFile);
            TestApp.Api.On("GET", "/files/" + name, r => new FakeApi.Reply { Body = bytes, ContentType = "application/octet-stream" });
            return new JObject
            {
                ["url"] = TestApp.Api.Url("/files/" + name), ["path"] = serverPath,
                ["file_hash"] = localFile.GetFileHashDirect(), ["file_size"] = bytes.Length
            };
        }

        private static int _samplesMade;

        /// <summary>
        /// Where the stand-in server's files are made, outside the user's folder.
        /// </summary>
        private static readonly string ServerFiles = Path.Combine(Path.GetTempPath(), "jalsatro-server-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A FLAC of a new WAV sample, made by the utility as an upload makes it.
        /// </summary>
        private static string EncodedSample(out string decodedHash)
        {
            var folder = Path.Combine(ServerFiles, Guid.NewGuid().ToString("N"));
            var wav = Audio.WriteWav(Path.Combine(folder, "source.wav"), 1, 16, Audio.Samples(3000 + ++_samplesMade, 2));
            var flac = Path.Combine(folder, "source.flac");
            Utility.Run(ExternalFunctions.GenerateArgsEncode(wav, flac, Path.Combine(folder, "source.sas")));
            decodedHash = StringExtensions.GetFileSasIdDirectAsync(wav).Result.Substring(2);
            return flac;
        }

        /// <summary>
        /// The API's description of a FLAC-encoded project sample served at a URL of its own.
        /// </summary>
        private static JObject ServeSample(string flac, string decodedHash)
        {
            var sample = ServeFile(Guid.NewGuid() + ".flac", flac, "samples/kick.wav");
            sample["sas_id"] = "a-" + decodedHash;
            sample["encoding"] = new JObject { ["name"] = "flac", ["decoded_format"] = "wav", ["decoded_hash"] = decodedHash };
            return sample;
        }

        /// <summary>
        /// Serves a revision of a new project: its session file and the given samples.
        /// </summary>
        private static ProjectInfo ServeRevision(params JObject[] samples)
        {
            var revision = new ProjectInfo { ProjectUuid = Guid.NewGuid(), RevisionUuid = Guid.NewGuid() };
            var name = "download " + revision.ProjectUuid.ToString("N").Substring(0, 8);
            revision.Path = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), name, "song.als");
            var session = Path.Combine(ServerFiles, name + ".als");
            File.WriteAllText(session, "<Ableton revision/>");
            TestApp.Api.On("GET", $"/v2/projects/{revision.ProjectUuid}/revisions/{revision.RevisionUuid}", 200, new JObject
            {
                ["uuid"] = revision.ProjectUuid, ["name"] = name, ["username"] = TestApp.UserName, ["path"] = name + "/song.als",
                ["revision_uuid"] = revision.RevisionUuid, ["project_type"] = "Ableton",
                ["files"] = new JObject
                {
                    ["session"] = new JArray(ServeFile(revision.ProjectUuid + ".als", session, name + "/song.als")),
                    ["samples"] = samples.Length > 0 ? new JArray(samples) : null, ["misc"] = new JArray()
                }
            }.ToString());
            return revision;
        }

        private static ICompositeProcess Download(ProjectInfo revision)
        {
            return RunTransfer(t => t.Download(TestApp.UserName, revision.ProjectUuid, revision.RevisionUuid, AudioProjectType.Ableton, false));
        }

        private static string LocalSample(ProjectInfo revision)
        {
            return Path.Combine(Path.GetDirectoryName(revision.Path), "samples", "kick.wav");
        }

        [Fact]
        public void DownloadPlacesTheRevisionAndDecodesItsSamples()
        {
            TestApp.Login();
            string decodedHash;
            var revision = ServeRevision(ServeSample(EncodedSample(out decodedHash), decodedHash));

            var process = Download(revision);

            Assert.Equal(CompletionStatus.Completed, process.Status);
            Assert.Equal("<Ableton revision/>", File.ReadAllText(revision.Path));
            Assert.Equal("a-" + decodedHash, StringExtensions.GetFileSasIdDirectAsync(LocalSample(revision)).Result);
            var project = ProjectDataManager.Instance.GetProjectData(revision.ProjectUuid);
            Assert.Equal(ProjectSyncState.SyncedWithServer, project.SyncState);
            Assert.Equal(revision.Path, project.FilePath);
            Assert.DoesNotContain(process, TransferManager.Instance.ActiveTransfers);
        }

        [Fact]
        public void DownloadOfARevisionWithoutASampleListPlacesTheSession()
        {
            TestApp.Login();
            var revision = ServeRevision();

            Assert.Equal(CompletionStatus.Completed, Download(revision).Status);
            Assert.Equal("<Ableton revision/>", File.ReadAllText(revision.Path));
        }

        [Fact]
        public void ExpiredLinkEndsTheDownloadExpiredAndARestartFetchesTheRevisionAgain()
        {
            TestApp.Login();
            string decodedHash;
            var flac = EncodedSample(out decodedHash);
            var sample = ServeSample(flac, decodedHash);
            var served = TestApp.Api.Requests.Count;
            var calls = 0;
            var bytes = File.ReadAllBytes(flac);
            TestApp.Api.On("GET", new Uri(sample["url"].ToString()).AbsolutePath, r => ++calls == 1 ? FakeApi.Json(403, "{}") : new FakeApi.Reply { Body = bytes });
            var revision = ServeRevision(sample);

            var expired = Download(revision);

            Assert.Equal(CompletionStatus.Expired, expired.Status);
            Assert.Contains(expired, TransferManager.Instance.ActiveTransfers);
            var restarted = RunTransfer(t => t.Restart(expired));
            Assert.Equal(CompletionStatus.Completed, restarted.Status);
            Assert.Equal(2, TestApp.Api.Requests.Skip(served).Count(r => r.Path.Contains(revision.RevisionUuid.ToString().ToUpper())));
            Assert.Equal("a-" + decodedHash, StringExtensions.GetFileSasIdDirectAsync(LocalSample(revision)).Result);
        }

        [Fact]
        public void FailingFileFailsTheDownloadAfterThreeRetriesAndKeepsItListed()
        {
            TestApp.Login();
            string decodedHash;
            var sample = ServeSample(EncodedSample(out decodedHash), decodedHash);
            var url = new Uri(sample["url"].ToString()).AbsolutePath;
            TestApp.Api.On("GET", url, 500, "{}");
            var revision = ServeRevision(sample);

            var failed = Download(revision);

            Assert.Equal(CompletionStatus.Failed, failed.Status);
            Assert.Contains(failed, TransferManager.Instance.ActiveTransfers);
            Assert.Equal(4, TestApp.Api.Requests.Count(r => r.Path == url));
            TransferManager.Instance.Remove(failed);
        }

        [Fact]
        public void PluginDownloadAnsweredWithServerErrorsFails()
        {
            TestApp.Login();
            TestApp.Api.On("GET", "/files/plugin.exe", 500, "{}");

            var failed = RunTransfer(t => t.DownloadPlugin(new Uri(TestApp.Api.Url("/files/plugin.exe"))));

            Assert.Equal(CompletionStatus.Failed, failed.Status);
            TransferManager.Instance.Remove(failed);
        }

        [Fact]
        public void SampleHashedOnDiskIsCopiedInsteadOfDownloaded()
        {
            TestApp.Login();
            string decodedHash;
            var flac = EncodedSample(out decodedHash);
            var known = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "library " + decodedHash.Substring(0, 8), "kick.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(known));
            File.Copy(Path.Combine(Path.GetDirectoryName(flac), "source.wav"), known);
            HashManager2.Instance.StartHashingAsync(new Dictionary<string, string>()).Wait();
            var sample = ServeSample(flac, decodedHash);
            var revision = ServeRevision(sample);

            Assert.Equal(CompletionStatus.Completed, Download(revision).Status);

            Assert.DoesNotContain(TestApp.Api.Requests, r => r.Path == new Uri(sample["url"].ToString()).AbsolutePath);
            Assert.Equal(File.ReadAllBytes(known), File.ReadAllBytes(LocalSample(revision)));
        }

        [Fact]
        public void PremiumSampleDownloadDecodesTheSample()
        {
            TestApp.Login();
            string decodedHash;
            var flac = EncodedSample(out decodedHash);
            var hash = flac.GetFileHashDirect();
            var folder = "premium " + hash.Substring(0, 8);
            var sample = ServeFile(hash + ".wav", flac, folder + "/snare.wav");
            sample["sas_id"] = "f-" + hash;
            TestApp.Api.On("GET", "/v2/premium/samples/" + hash, 200, new JObject { ["sample"] = sample }.ToString());

            var process = RunTransfer(t => t.DownloadSamples(new List<PremiumSample> { new PremiumSample { FileHash = hash } }));

            Assert.Equal(CompletionStatus.Completed, process.Status);
            var local = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "Samples", folder, "snare.wav");
            Assert.Equal("a-" + decodedHash, StringExtensions.GetFileSasIdDirectAsync(local).Result);
        }

        /// <summary>
        /// A new project with one sample, and the API's answers to its upload.
        /// </summary>
        private static string ServeUpload(string content)
        {
            var folder = NewProjectFolder();
            var song = Path.Combine(folder, "song.als");
            Directory.CreateDirectory(folder);
            File.WriteAllText(song, content);
            var kick = Audio.WriteWav(Path.Combine(folder, "samples", "kick.wav"), 2, 16, Audio.Samples(5000 + ++_samplesMade, 4));
            var api = TestApp.Api;
            api.On("POST", "/v2/als", 200, new JObject
            {
                ["project_uuid"] = Guid.NewGuid(), ["uuid"] = Guid.NewGuid(), ["filename"] = "song.als",
                ["dependencies"] = new JObject { ["1"] = new JObject { ["filename"] = "kick.wav", ["file_size"] = new FileInfo(kick).Length, ["relative_path"] = "samples/kick.wav", ["absolute_path"] = kick, ["type"] = 0 } },
                ["misc"] = new JObject()
            }.ToString());
            api.On("POST", "/v2/projects/*/samples", r => FakeApi.Json(200, JObject.Parse(r.Body)["Samples"].ToString()));
            api.On("POST", "/v2/projects/*/amxd", 200, "[]");
            api.On("POST", "/v2/samples", 200, "{}");
            return song;
        }

        [Fact]
        public void UploadSendsTheSessionAndItsEncodedSample()
        {
            TestApp.Login();
            var song = ServeUpload("<Ableton/>");

            var process = RunTransfer(t => t.Upload(song));

            Assert.Equal(CompletionStatus.Completed, process.Status);
            Assert.Contains(TestApp.Api.Requests, r => r.Path == "/v2/als" && r.Body.Contains("<Ableton/>"));
            var sample = TestApp.Api.Requests.Last(r => r.Path == "/v2/samples");
            Assert.Contains("fLaC", sample.Body);
            Assert.Contains("\"decoded_hash\"", sample.Body);
            Assert.Contains(TestApp.Api.Requests, r => r.Path.EndsWith("/samples") && r.Path.StartsWith("/v2/projects/") && r.Query["completed"] == "1");
            Assert.Equal(ProjectSyncState.SyncedWithServer, ProjectDataManager.Instance.GetProjectData(song).SyncState);
        }

        [Fact]
        public void UploadAnsweredWithServerErrorsIsRetriedOnceAndFails()
        {
            TestApp.Login();
            var song = ServeUpload("<Ableton server error/>");
            TestApp.Api.On("POST", "/v2/als", 500, "{}");
            var before = TestApp.Api.Requests.Count(r => r.Path == "/v2/als");

            var process = RunTransfer(t => t.Upload(song));

            Assert.Equal(CompletionStatus.Failed, process.Status);
            Assert.Equal(2, TestApp.Api.Requests.Count(r => r.Path == "/v2/als") - before);
            TransferManager.Instance.Remove(process);
        }

        [Fact]
        public void SavedUploadRestartsWithTheSavedTransfers()
        {
            TestApp.Login();
            var song = ServeUpload("<Ableton saved/>");
            UploadProcessStateManager.Instance.SaveOperation(new UploadProjectData(song));

            var process = RunTransfer(t =>
            {
                t.StartAllSavedTransfers();
                return true;
            }, p => (p.GetData() as UploadProjectData)?.SourceProjectFilePath == song);

            Assert.Equal(CompletionStatus.Completed, process.Status);
            Assert.Contains(TestApp.Api.Requests, r => r.Path == "/v2/als" && r.Body.Contains("<Ableton saved/>"));
        }

        [Fact]
        public void PauseHoldsTransfersAndIsKeptAndResumeRunsThem()
        {
            TestApp.Login();
            var mediator = MediatorFactory.GetMediator();
            var song = ServeUpload("<Ableton paused/>");
            Assert.False(TransferManager.Instance.HasActiveTransfers);

            mediator.BroadcastMessage(new ClientState { Status = DisplayStatus.Paused });
            Assert.True(TransferManager.Instance.Upload(song));
            System.Threading.Thread.Sleep(1000);

            Assert.True(PersistableApplicationState.Instance.GetTransfersDisabled());
            Assert.DoesNotContain(TestApp.Api.Requests, r => r.Body.Contains("<Ableton paused/>"));
            var resumed = RunTransfer(t =>
            {
                mediator.BroadcastMessage(new ClientState { Status = DisplayStatus.Normal });
                return true;
            });
            Assert.Equal(CompletionStatus.Completed, resumed.Status);
            Assert.False(PersistableApplicationState.Instance.GetTransfersDisabled());
            Assert.Contains(TestApp.Api.Requests, r => r.Body.Contains("<Ableton paused/>"));
        }

        [Fact]
        public void SessionFilesSavedInTheWatchedUserFolderAreEachUploaded()
        {
            TestApp.Login();
            ServeUpload("<Ableton served/>");
            var folder = NewProjectFolder();
            Directory.CreateDirectory(folder);
            var names = new[] { "first", "second" };
            var watcher = FileWatchingManager.GetOrCreate(() => new LocalFileSystemWatcher());
            try
            {
                System.Threading.Thread.Sleep(1000);
                foreach (var name in names)
                    File.WriteAllText(Path.Combine(folder, name + ".als"), $"<Ableton {name}/>");

                Func<string, bool> uploaded = name => TestApp.Api.Requests.Any(r => r.Path == "/v2/als" && r.Body.Contains($"<Ableton {name}/>"));
                for (var i = 0; i < 60 && (!names.All(uploaded) || TransferManager.Instance.HasActiveTransfers); i++)
                    System.Threading.Thread.Sleep(500);

                foreach (var name in names)
                    Assert.True(uploaded(name), name + ".als was not uploaded");
            }
            finally
            {
                FileWatchingManager.RemoveWatcher(watcher);
                watcher.Dispose();
            }
        }

        [Fact]
        public void SimulatedUploadRunsOnTheSimulationCommandsAlone()
        {
            TestApp.Login();
            var folder = NewProjectFolder();
            var song = Path.Combine(folder, "song.als");
            Directory.CreateDirectory(folder);
            File.WriteAllText(song, "<Ableton simulated/>");
            ProjectDataManager.Instance.CreateForLocalFile(song, DateTime.UtcNow.AddDays(1));
            var before = TestApp.Api.Requests.Count;

            Assert.True(TransferManager.Instance.SimulateUpload(true));
            var process = TransferManager.Instance.ActiveTransfers.OfType<SimulationUploadProcess>().Single();
            var sampleUpload = false;
            for (var i = 0; i < 100 && !sampleUpload; i++)
            {
                System.Threading.Thread.Sleep(200);
                sampleUpload = QueueManager.Instance.Peek().Select(c => (c as CommandDecorator)?.Command ?? c)
                    .Any(c => c is SimulationSampleUploadCommand || c is SimulationSampleLargeUploadCommand);
            }
            process.Cancel();
            TransferManager.Instance.Remove(process, true);

            Assert.True(sampleUpload, "no simulated sample upload ran");
            Assert.Equal(song, process.Data.SourceProjectFilePath);
            Assert.Equal(before, TestApp.Api.Requests.Count);
        }
    }
}
