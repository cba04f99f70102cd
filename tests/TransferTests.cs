using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreVel;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Business;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalsatro.Tests
{
    public class TransferTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Starts a transfer through the given call and waits for TransferManager to report it done.
        /// </summary>
        private static ICompositeProcess RunTransfer(Func<TransferManager, bool> start)
        {
            var done = new TaskCompletionSource<ICompositeProcess>();
            EventHandler<TransferManagerEventArgs> completed = (s, e) => done.TrySetResult(e.Process);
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

        /// <summary>
        /// A FLAC of a new WAV sample, made by the utility as an upload makes it.
        /// </summary>
        private static string EncodedSample(string folder, out string decodedHash)
        {
            var wav = Audio.WriteWav(Path.Combine(folder, "source.wav"), 1, 16, Audio.Samples(3000, 2));
            var flac = Path.Combine(folder, "source.flac");
            Utility.Run(ExternalFunctions.GenerateArgsEncode(wav, flac, Path.Combine(folder, "source.sas")));
            decodedHash = StringExtensions.GetFileSasIdDirectAsync(wav).Result.Substring(2);
            return flac;
        }

        [Fact]
        public void DownloadPlacesTheRevisionAndDecodesItsSamples()
        {
            TestApp.Login();
            var server = Path.Combine(TestApp.Root, "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(server);
            File.WriteAllText(Path.Combine(server, "song.als"), "<Ableton revision/>");
            string decodedHash;
            var flac = EncodedSample(server, out decodedHash);
            var projectUuid = Guid.NewGuid();
            var revisionUuid = Guid.NewGuid();
            var name = "download " + projectUuid.ToString("N").Substring(0, 8);
            var sample = ServeFile(projectUuid + ".flac", flac, "samples/kick.wav");
            sample["sas_id"] = "a-" + decodedHash;
            sample["encoding"] = new JObject { ["name"] = "flac", ["decoded_format"] = "wav", ["decoded_hash"] = decodedHash };
            TestApp.Api.On("GET", $"/v2/projects/{projectUuid}/revisions/{revisionUuid}", 200, new JObject
            {
                ["uuid"] = projectUuid, ["name"] = name, ["username"] = TestApp.UserName, ["path"] = name + "/song.als",
                ["revision_uuid"] = revisionUuid, ["project_type"] = "Ableton",
                ["files"] = new JObject
                {
                    ["session"] = new JArray(ServeFile(projectUuid + ".als", Path.Combine(server, "song.als"), name + "/song.als")),
                    ["samples"] = new JArray(sample), ["misc"] = new JArray()
                }
            }.ToString());

            var process = RunTransfer(t => t.Download(TestApp.UserName, projectUuid, revisionUuid, AudioProjectType.Ableton, false));

            var local = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), name);
            Assert.Equal(CompletionStatus.Completed, process.Status);
            Assert.Equal("<Ableton revision/>", File.ReadAllText(Path.Combine(local, "song.als")));
            Assert.Equal("a-" + decodedHash, StringExtensions.GetFileSasIdDirectAsync(Path.Combine(local, "samples", "kick.wav")).Result);
            Assert.Equal(ProjectSyncState.SyncedWithServer, ProjectDataManager.Instance.GetProjectData(projectUuid).SyncState);
        }

        [Fact]
        public void PremiumSampleDownloadDecodesTheSample()
        {
            TestApp.Login();
            var server = Path.Combine(TestApp.Root, "server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(server);
            string decodedHash;
            var flac = EncodedSample(server, out decodedHash);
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

        [Fact]
        public void UploadSendsTheSessionAndItsEncodedSample()
        {
            TestApp.Login();
            var folder = NewProjectFolder();
            var song = Path.Combine(folder, "song.als");
            Directory.CreateDirectory(folder);
            File.WriteAllText(song, "<Ableton/>");
            var kick = Audio.WriteWav(Path.Combine(folder, "samples", "kick.wav"), 2, 16, Audio.Samples(5000, 4));
            var projectUuid = Guid.NewGuid();
            var revisionUuid = Guid.NewGuid();
            var api = TestApp.Api;
            api.On("POST", "/v2/als", 200, new JObject
            {
                ["project_uuid"] = projectUuid, ["uuid"] = revisionUuid, ["filename"] = "song.als",
                ["dependencies"] = new JObject { ["1"] = new JObject { ["filename"] = "kick.wav", ["file_size"] = new FileInfo(kick).Length, ["relative_path"] = "samples/kick.wav", ["absolute_path"] = kick, ["type"] = 0 } },
                ["misc"] = new JObject()
            }.ToString());
            api.On("POST", "/v2/projects/*/samples", r => FakeApi.Json(200, JObject.Parse(r.Body)["Samples"].ToString()));
            api.On("POST", "/v2/projects/*/amxd", 200, "[]");
            api.On("POST", "/v2/samples", 200, "{}");

            var process = RunTransfer(t => t.Upload(song));

            Assert.Equal(CompletionStatus.Completed, process.Status);
            Assert.Contains(api.Requests, r => r.Path == "/v2/als" && r.Body.Contains("<Ableton/>"));
            var sample = api.Requests.Last(r => r.Path == "/v2/samples");
            Assert.Contains("fLaC", sample.Body);
            Assert.Contains("\"decoded_hash\"", sample.Body);
            Assert.Equal(ProjectSyncState.SyncedWithServer, ProjectDataManager.Instance.GetProjectData(song).SyncState);
        }
    }
}
