/*
 * Builds the upload and download command objects used by the business layer through one shared
 * instance. Every kind of command is produced by a settable delegate, and the constructor fills
 * each one with a lambda that calls the matching command constructor. A caller can therefore
 * replace a delegate, and from then on everyone who goes through Instance gets the replacement.
 * Session file uploads are the one case that chooses a class at run time: the static Create picks
 * the upload command from the project type of the application that owns the file.
 */
using System;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.WinClient.Business.Commands;

namespace Jalsatro.WinClient.Business
{
    public class ExecutionCommandFactory
    {
        /// <summary>
        /// Created eagerly when the class is first used, so every delegate already holds its
        /// default before anyone reads Instance.
        /// </summary>
        private static readonly ExecutionCommandFactory _instance = new ExecutionCommandFactory();
        public static ExecutionCommandFactory Instance { get { return _instance; } }

        /// <summary>
        /// Replacing this delegate or any of those below changes command creation for every caller
        /// that goes through Instance, because they all share one object.
        /// </summary>
        public Func<string, string, PersistedRevision, IApiClient, UploadSessionFileCommandBase> CreateUploadSessionCommand { get; set; }
        public Func<DownloadOperation, string, DownloadFileCommand> CreateDownloadFileCommand { get; set; }
        public Func<Guid, Guid, IApiClient, string, DownloadProjectDataCommand> CreateDownloadProjectCommand { get; set; }
        public Func<string, IApiClient, string, DownloadSampleDataCommand> CreateDownloadSampleCommand { get; set; }
        public Func<Uri, IApiClient, string, DownloadPluginCommand> CreateDownloadPluginCommand { get; set; }
        public Func<Guid, RevisionManifest, IApiClient, bool, UploadRevisionManifestCommand> CreateUploadManifestCommand { get; set; }
        public Func<Guid, RevisionAmxdManifest, IApiClient, UploadRevisionAmxdManifestCommand> CreateUploadAmxdManifestCommand { get; set; }
        public Func<UploadSampleData, IApiClient, string, UploadSampleCommand> CreateUploadSampleCommand { get; set; }
        public Func<UploadSampleData, IApiClient, string, UploadLargeSampleCommand> CreateUploadLargeSampleCommand { get; set; }
        public Func<UploadAmxdData, IApiClient, string, UploadAmxdCommand> CreateUploadAmxdCommand { get; set; }

        /// <summary>
        /// Internal, so code outside this assembly reaches the factory only through Instance.
        /// </summary>
        internal ExecutionCommandFactory()
        {
            // Points at the static Create method, so session uploads keep their project-type
            // dispatch unless this delegate is replaced.
            CreateUploadSessionCommand = Create;
            CreateDownloadFileCommand = (op, id) => new DownloadFileCommand(op, id);
            CreateDownloadProjectCommand = (p, r, api, id) => new DownloadProjectDataCommand(p, r, api, id);
            CreateDownloadSampleCommand = (p, api, id) => new DownloadSampleDataCommand(p, api, id);
            CreateDownloadPluginCommand = (url, api, id) => new DownloadPluginCommand(url, api, id);
            CreateUploadManifestCommand = (p, rev, api, l) => new UploadRevisionManifestCommand(p, rev, api, l);
            CreateUploadAmxdManifestCommand = (p, rev, api) => new UploadRevisionAmxdManifestCommand(p, rev, api);
            CreateUploadSampleCommand = (s, api, id) => new UploadSampleCommand(s, api, id);
            CreateUploadLargeSampleCommand = (s, api, id) => new UploadLargeSampleCommand(s, api, id);
            CreateUploadAmxdCommand = (s, api, id) => new UploadAmxdCommand(s, api, id);
        }

        /// <summary>
        /// Chooses the upload command by the project type of the application that owns the file;
        /// only Ableton, FlStudio, Cubase and PreSonus are handled.
        /// </summary>
        public static UploadSessionFileCommandBase Create(string fileToUpload, string relativePath, PersistedRevision revision,
                                                        IApiClient apiClient)
        {
            UploadSessionFileCommandBase retval;
            // For example, a file whose owning application reports FlStudio leads to
            // UploadFlpFileCommand; the same relative path, revision and client are passed to
            // every branch.
            AudioProjectType projectType = fileToUpload.GetApplicationForFile().ProjectType;
            if (projectType == AudioProjectType.Ableton)
            {
                retval = new UploadAlsFileCommand(fileToUpload, relativePath, revision, apiClient);
            }
            else if (projectType == AudioProjectType.FlStudio)
            {
                retval = new UploadFlpFileCommand(fileToUpload, relativePath, revision, apiClient);
            }
            else if (projectType == AudioProjectType.Cubase)
            {
                retval = new UploadCprFileCommand(fileToUpload, relativePath, revision, apiClient);
            }
            else if (projectType == AudioProjectType.PreSonus)
            {
                retval = new UploadS1FileCommand(fileToUpload, relativePath, revision, apiClient);
            }
            else
            {
                // Every other project type fails here, so callers must be ready for
                // InvalidOperationException when they hand in a file from an application this
                // method does not cover.
                throw new InvalidOperationException("Unknown project type");
            }
            return retval;
        }
    }
}
