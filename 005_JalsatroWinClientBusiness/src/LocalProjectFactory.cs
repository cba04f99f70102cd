/*
 * Builds the stored record for a local project from one of several sources (a file on disk, a
 * server listing, a download, or older persisted data), hands the record to an optional store
 * callback and returns a LocalProject wrapping it. The file-based paths share CreateNewDataFor,
 * which makes a record with one file entry; FromFile then overrides its sync state, user, time and
 * hash. The server, download and full legacy paths fill every field themselves and start from
 * their own file lists. Every public method ends in StoreAndReturnNew, so each created project is
 * passed to the callback before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business
{
    class LocalProjectFactory
    {
        protected static readonly ILog Log = LogManager.GetLogger("LocalProjectFactory");

        readonly IApplicationState _appState;
        /// <summary>
        /// Receives every new LocalProjectData before it is wrapped; may be null, in which case
        /// projects are created without being stored.
        /// </summary>
        private readonly Action<LocalProjectData> _storeProject;

        public LocalProjectFactory(IApplicationState appState, Action<LocalProjectData> storeProject)
        {
            _storeProject = storeProject;
            _appState = appState; 
        }

        /// <summary>
        /// Makes a record with exactly one file entry for filePath, named after the file without
        /// its extension and typed by its extension. For example "C:\a\Song.xyz" gives Name "Song".
        /// A fresh Guid is generated only when projectUuid is null. SyncState starts as None and no
        /// users or modified time are set.
        /// </summary>
        private static LocalProjectData CreateNewDataFor(string filePath, Guid? projectUuid = null)
        {
            Log.Debug($"Creating new project data from file {filePath} {projectUuid.GetValueOrDefault()}");

            return new LocalProjectData
            {
                Files = { new SessionFileData { FilePath = filePath } },
                ProjectUuid = projectUuid ?? Guid.NewGuid(),
                Name = Path.GetFileNameWithoutExtension(filePath),
                ProjectType = ExternalProcess.GetProjectTypeForExtension(Path.GetExtension(filePath)),
                SyncState = ProjectSyncState.None,
                RevisionIds = new List<Guid>(),
                PendingRevisionIds = new List<Guid>(),
                MonitoringState = ProjectMonitoringState.Monitor,
                LocalUsers = new List<string>()
            };
        }

        /// <summary>
        /// The callback runs first, so the stored data and the returned LocalProject refer to the
        /// same record.
        /// </summary>
        private LocalProject StoreAndReturnNew(LocalProjectData newProjectData)
        {
            _storeProject?.Invoke(newProjectData);

            return new LocalProject(newProjectData);
        }

        /// <summary>
        /// Only an IOException from the async hash is absorbed here; any other exception propagates
        /// to the caller.
        /// </summary>
        public async Task<LocalProject> FromFileAsync(string filePath, DateTime modifiedTime)
        {
            string fileHash;
            try
            {
                fileHash = await filePath.GetFileHashAsync();
            }
            catch (IOException)
            {
                // A null hash makes FromFile try hashing again synchronously, and a failure there
                // is logged and leaves the hash null.
                fileHash = null;
            }
            return FromFile(filePath, modifiedTime, fileHash);
        }
        
        public LocalProject FromFile(string filePath)
        {
            // The file's creation time in UTC is what gets passed on as the modified time.
            var modifiedTime = new FileInfo(filePath).CreationTimeUtc;
            return FromFile(filePath, modifiedTime);
        }

        public LocalProject FromFile(string filePath, DateTime modifiedTime, string fileHash = null)
        {
            Log.Debug($"Creating project data from file {filePath}");
            
            // A path already known to the persisted state keeps its UUID, so re-adding the same
            // file does not produce a new project id.
            var projectUuid = PersistableApplicationState.Instance.GetProjectUuidFromPath(filePath);
            var newProjectData = CreateNewDataFor(filePath, projectUuid);

            // Overrides the None state that CreateNewDataFor sets, because a project built from a
            // file exists only locally.
            newProjectData.SyncState = ProjectSyncState.LocalOnly;
            newProjectData.LocalUsers.Add(_appState.GetCurrentUserName());
            // ToUniversalTime treats a DateTime of Unspecified kind as local time; a value of Utc
            // kind is left unchanged.
            newProjectData.Modified = modifiedTime.ToUniversalTime();

            var file = newProjectData.Files.FirstOrDefault();
            if (file != null)
            {
                file.Modified = modifiedTime.ToUniversalTime();
                try
                {
                    // A precomputed hash from FromFileAsync is reused; otherwise the file is read
                    // and hashed here.
                    file.FileHash = fileHash ?? filePath.GetFileHash();

                }
                catch (Exception e)
                {
                    // Any hashing failure is logged and the hash is left null, so creating the
                    // project never fails because of the file's contents.
                    LogHelper.ExceptionHandled(Log, "Hashing file", e);
                    file.FileHash = null;
                }
            }

            return StoreAndReturnNew(newProjectData);
        }

        /// <summary>
        /// Server projects start with no files and ServerOnly state, and keep the server url.
        /// </summary>
        public LocalProject FromServer(Guid projectUuid, string name, string owner, AudioProjectType projectType, DateTime timestamp, string url)
        {
            Log.Debug($"Creating project data from server {name} {projectUuid}");

            var newProjectData = new LocalProjectData
            {
                Files = new List<SessionFileData>(),
                ProjectUuid = projectUuid,
                Name = name,
                Owner = owner,
                ProjectType = projectType,
                SyncState = ProjectSyncState.ServerOnly,
                RevisionIds = new List<Guid>(),
                PendingRevisionIds = new List<Guid>(),
                MonitoringState = ProjectMonitoringState.Monitor,
                Modified = timestamp.ToUniversalTime(),
                LocalUsers = new List<string>(),
                Url = url
            };

            return StoreAndReturnNew(newProjectData);
        }

        /// <summary>
        /// Builds the same record as FromServer but leaves Url unset; it is still marked ServerOnly
        /// and has no files.
        /// </summary>
        public LocalProject FromDownload(Guid projectUuid, string name, string owner, AudioProjectType projectType, DateTime timestamp)
        {
            Log.Debug($"Creating project data from download {name} {projectUuid}");

            var newProjectData = new LocalProjectData
            {
                Files = new List<SessionFileData>(),
                ProjectUuid = projectUuid,
                Name = name,
                Owner = owner,
                ProjectType = projectType,
                SyncState = ProjectSyncState.ServerOnly,
                RevisionIds = new List<Guid>(),
                PendingRevisionIds = new List<Guid>(),
                MonitoringState = ProjectMonitoringState.Monitor,
                Modified = timestamp.ToUniversalTime(),
                LocalUsers = new List<string>(),
            };

            return StoreAndReturnNew(newProjectData);
        }

        /// <summary>
        /// Goes through CreateNewDataFor only, so unlike FromFile the result keeps SyncState None
        /// and has no user, hash or modified time.
        /// </summary>
        public LocalProject FromLegacyData(string filePath, Guid projectUuid)
        {
            var newProjectData = CreateNewDataFor(filePath, projectUuid);
            return StoreAndReturnNew(newProjectData);
        }

        public LocalProject FromLegacyData(string absolutePath, Guid projectId, ProjectSyncState state, AudioProjectType projectType, string owner, string name, string fileHash, ProjectMonitoringState monitoringState, PersistedRevision localRevision, DateTime updated)
        {
            Log.Debug($"Creating project data from legacy {name} {absolutePath} {projectId}");

            var newProjectData = new LocalProjectData
            {
                Files = new List<SessionFileData>
                {
                    new SessionFileData
                    {
                        FileHash = fileHash,
                        Modified = updated.ToUniversalTime(),
                        FilePath = absolutePath
                    }
                },
                ProjectUuid = projectId,
                Name = name,
                Owner = owner,
                ProjectType = projectType,
                SyncState = state,
                RevisionIds = new List<Guid>(),
                PendingRevisionIds = new List<Guid>(),
                MonitoringState = monitoringState,
                Modified = updated.ToUniversalTime(),
                LocalUsers = new List<string>(),
            };

            // The previous revision is added before the current one, so RevisionIds runs oldest to
            // newest. Each id is added only when present, and a null localRevision leaves the list
            // empty.
            if (localRevision?.PreviousRevisionUuid != null)
            {
                newProjectData.RevisionIds.Add(localRevision.PreviousRevisionUuid.Value);
            }

            if (localRevision?.RevisionUuid != null)
            {
                newProjectData.RevisionIds.Add(localRevision.RevisionUuid.Value);
            }

            return StoreAndReturnNew(newProjectData);
        }
    }
}
