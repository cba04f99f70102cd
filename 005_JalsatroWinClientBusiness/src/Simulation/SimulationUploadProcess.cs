/*
 * Runs the project upload flow with simulated commands. The base data points at the newest local
 * project that no earlier simulation has used, and the command factory replaces every session,
 * manifest and sample upload with a simulation command. The simulated session upload reports a
 * random number of fake dependencies, and their paths are registered as virtual files in a
 * SimulationSampleProcessor. This process hands out that processor, so those samples look present.
 * Upload notifications, the temp copy and the file-existence check are stubbed out.
 */
using System;
using System.Collections.Generic;
using Jalsatro.Api.Models;
using Jalsatro.WinClient.Business.Samples;
using Jalsatro.WinClient.Business.Commands;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.Commands;
using Jalsatro.WinClient.Business.Processes;
using Jalsatro.Api;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationUploadProcess : UploadProjectProcess
    {
        private int _sampleCount;
        private SimulationSampleProcessor _simSamples;
        private readonly ExecutionCommandFactory _simCommandFactory;

        protected override bool IsLive => false;

        internal override ExecutionCommandFactory CommandFactory => _simCommandFactory;

        private static int CommandCount = 1;

        /// <summary>
        /// Uploads the newest synced (or, with unsynced, unsynced) project through the simulation
        /// commands, which send nothing to the server.
        /// </summary>
        public SimulationUploadProcess(bool unsynced) : base(new UploadProjectData(GetSourceProject(unsynced)))
        {
            // Drawn once per process, from 3 to 24; it sets how many dependencies the simulated
            // session upload reports.
            _sampleCount = new Random().Next(3, 25);
            // Built from the source path before any upload runs; UploadProjectFile later adds
            // virtual files to it.
            _simSamples = new SimulationSampleProcessor(Data.SourceProjectFilePath);
            _simCommandFactory = new ExecutionCommandFactory
            {
                CreateUploadSessionCommand = UploadSessionFileCommandFactory,
                CreateUploadManifestCommand = (p, m, api, last) => new SimulationManifestUploadCommand(p, m, api),
                CreateUploadAmxdManifestCommand = (p, m, api) => new SimulationAmxdManifestUploadCommand(p, m, api),
                CreateUploadSampleCommand = (s, api, id) => new SimulationSampleUploadCommand(s, api, id),
                CreateUploadLargeSampleCommand = (s, api, id) => new SimulationSampleLargeUploadCommand(s, api, id)
            };
        }

        protected override async Task<SessionUploadResponse> UploadProjectFile(bool retry = true)
        {
            var rev = Business.CreateNewRevision(Data.SourceProjectFilePath);
            var path = PathTranslator.FromLocalToLegacyServer(Data.SourceProjectFilePath);

            var persist = rev.GetPendingRevision();

            var result = await OperationExecutionEngine.RunSessionUpload(
                Data.TempProjectFilePath, 
                path, 
                persist, 
                ApiClient,
                CommandFactory);

            // Any status other than Completed becomes an exception, so the flow never goes on
            // without a dependency list.
            if (result.Status != CompletionStatus.Completed)
            {
                Log.ErrorFormat("Project file upload did not complete for {0} with {1}", path, result.Status);
                throw new InvalidOperationException("Project upload error.");
            }

            // Registering each absolute path makes the processor's FileExists report that
            // dependency as present.
            foreach (var dep in result.Data.Dependencies)
                _simSamples.AddVirtualFile(dep.Value.AbsolutePath);

            return result.Data;
        }

        protected override void UpdateProjectData()
        {
            Business.UploadCompleted(ProjectData, true);
        }

        protected override async Task<NetworkOperationResult> CreateCommandForFileUpload<T, TData>(T data, Func<T, Task<NetworkOperationResult>> upload)
        {
            var status = await upload(data);

            // A failure is only logged and handed back; on success, completion is recorded under
            // the progress lock and the saved state is updated.
            if (status.Status != CompletionStatus.Completed)
                Log.ErrorFormat("File upload {0} did not complete successfully. {1}", data, status);
            else
            {
                lock (_progressLock)
                    Data.UploadCompleted(data);

                UpdateSavedState("File completed");
            }

            return status;
        }

        /// <summary>
        /// Stubbed, because the simulation never reads the project file's contents.
        /// </summary>
        protected override void CopyProjectFileToTempFile(string sourceFilePath, string targetDir) { }
        protected override bool ProjectFileStillExists()
        {
            return true;
        }

        /// <summary>
        /// The list is static, so a claimed path stays claimed while the type is loaded and each
        /// new process picks a different project; a null result from an empty pick is added too.
        /// </summary>
        private static readonly List<string> _usedUploads = new List<string>();
        
        private static string GetSourceProject(bool unsynced)
        {
            // With unsynced set to true, only projects whose IsSyncedProject is false are picked,
            // and the reverse when it is false.
            var path = ProjectDataManager.Instance.AllProjects.Where(lp => lp.IsSyncedProject != unsynced && !_usedUploads.Contains(lp.FilePath)).OrderByDescending(lp => lp.Modified).FirstOrDefault()?.FilePath;
            _usedUploads.Add(path);

            return path;
        }

        protected override async Task SendProjectUploadNotifications(DateTime saveTime, Guid projectUuid, Guid revisionUuid) { }

        public override SampleProcessor GetSampleProcessor()
        {
            return _simSamples;
        }

        /// <summary>
        /// Samples are used straight from their own path instead of a copy in the sample cache.
        /// </summary>
        protected override Task<string> GetSampleTempAsync(string filePath, string sampleCache)
        {
            return Task.FromResult(filePath);
        }

        /// <summary>
        /// Captures _sampleCount, so each session command reports this process's sample count.
        /// </summary>
        private Commands.UploadSessionFileCommandBase UploadSessionFileCommandFactory(string l, string r, PersistedRevision rev, IApiClient api) => new SimulationSessionUploadCommand(l, r, rev, api, _sampleCount);
    }
}
