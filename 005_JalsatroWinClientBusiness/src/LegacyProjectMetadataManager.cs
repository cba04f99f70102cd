/*
 * Keeps an in-memory map of project metadata records keyed by project Guid, mirrored as one
 * indented JSON ".meta" file per project in the base class's DataFolder.
 * InitializeProjectDataAsync rebuilds the map from those files, and GetOfflineChangedProjects
 * rehashes the tracked session files. LoadDataAsync runs both, then scans the user's folder for
 * session files that have no record yet and creates one for each. It returns the rehashed records
 * and the new records together as changed. Later edits go through UpdateDataAsync and SaveAsync,
 * which change the shared record object and rewrite its file. A separate static method keeps a
 * plain-text list of external project paths in the root dot directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using CommonServiceLocator;

namespace Jalsatro.WinClient.Business
{
    public class LegacyProjectMetadataManager : MetadataManagerBase
    {
        /// <summary>
        /// Swaps in a fresh, empty manager; callers that already hold the old Instance keep using
        /// the old map.
        /// </summary>
        public static void Reset()
        {
            Instance = new LegacyProjectMetadataManager();
        }

        /// <summary>
        /// Public and mutable, so Reset can replace it; every static access goes through whatever
        /// object it holds at that moment.
        /// </summary>
        public static LegacyProjectMetadataManager Instance = new LegacyProjectMetadataManager();

        /// <summary>
        /// Deferred LINQ query over the live dictionary, so it reflects the map when enumerated,
        /// not when the property is read.
        /// </summary>
        public IEnumerable<ProjectData> AllActiveJalsatroProjects
        {
            get
            {
                // Records in JalsatroDeleted or external states are left out.
                return _projectData.Values.Where(pd => pd.State == ProjectTrackingState.JalsatroNew || pd.State == ProjectTrackingState.JalsatroExisting);
            }
        }

        public IEnumerable<ProjectData> AllActiveExternalProjects
        {
            get
            {
                return _projectData.Values.Where(pd => pd.State == ProjectTrackingState.ExternalNew || pd.State == ProjectTrackingState.ExternalExisting);
            }
        }

        public IEnumerable<string> AllTrackedProjectFilePaths
        {
            // Every record yields a path, deleted ones included, because no state is filtered out.
            get
            {
                // Jalsatro project paths are stored relative to the user's folder, while external
                // project paths are resolved as given.
                return _projectData.Values.Select(p => p.State != ProjectTrackingState.ExternalExisting && p.State != ProjectTrackingState.ExternalNew ?
                    Path.Combine(JalsatroDirectory.GetCurrentUserDir(), p.Path) : Path.GetFullPath(p.Path)
                    );
            }
        }

        /// <summary>
        /// Base-class hook giving the current user's dot directory.
        /// </summary>
        protected override string GetDotDirectory()
        {
            return JalsatroDirectory.GetCurrentUserDotJalsatroDir();
        }

        protected override string GetDataFolderName()
        {
            return "ProjectMetadata";
        }

        protected override async Task ProcessNewFolder(JalsatroDirectoryChangedEventArgs e)
        {
            await base.ProcessNewFolder(e);
        }

        /// <summary>
        /// The per-project file name is the Guid plus this extension. InitializeProjectDataAsync
        /// searches with a literal "*.meta", so changing this constant alone would stop saved files
        /// from being reloaded.
        /// </summary>
        private const string MetadataExtension = ".meta";
        /// <summary>
        /// _metaStoreLock guards only file writes; this dictionary is read and written without any
        /// lock.
        /// </summary>
        private readonly Dictionary<Guid, ProjectData> _projectData = new Dictionary<Guid, ProjectData>();

        private readonly JsonSerializer _serializer = new JsonSerializer { Formatting = Formatting.Indented };
        /// <summary>
        /// Serializes metadata file writes, which StoreProjectDataAsync performs on thread-pool
        /// threads. It is per instance, so a manager created by Reset does not share it.
        /// </summary>
        private readonly object _metaStoreLock = new object();

        private string GetProjectDataFile(ProjectData data)
        {
            // For example, a record with Uuid u is stored as DataFolder/u.meta.
            return Path.Combine(DataFolder, data.Uuid + MetadataExtension);
        }

        public ProjectData GetProjectData(Guid projectUuid)
        {
            // Returns null for an unknown Guid rather than throwing.
            return _projectData.ContainsKey(projectUuid) ? _projectData[projectUuid] : null;
        }

        public async Task InitializeProjectDataAsync()
        {
            // Clearing first drops records whose files were removed. If an exception escapes the
            // loop, the map is left partly filled.
            _projectData.Clear();
            foreach (var file in Directory.GetFiles(DataFolder, "*.meta"))
            {
                ProjectData data = null;
                try
                {
                    // Deserializing runs on the thread pool. A parse error is logged and leaves
                    // data null, so the file is skipped with a warning but stays on disk.
                    data = await Task.Run(() =>
                    {
                        using (StreamReader reader = File.OpenText(file))
                        {
                            return _serializer.Deserialize(reader, typeof(ProjectData)) as ProjectData;
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.ExceptionHandled(e);
                }

                if (data == null)
                {
                    Log.WarnFormat("No project data loaded from {0}", file);
                    continue;
                }

                // A record without Path takes it from the persisted application state by Uuid. If
                // that also has no path, the metadata file is deleted and the record is dropped.
                if (data.Path == null)
                {
                    data.Path = PersistableApplicationState.Instance.GetProjectPathFromUuid(data.Uuid);

                    if (data.Path == null)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            Log.ExceptionHandled(e);
                        }
                        continue;
                    }

                    // The repaired record is saved without awaiting, and LogHelper handles errors.
                    // SaveAsync puts it in the map before its first await, and the next assignment
                    // sets the same entry again.
                    LogHelper.LogOnError(SaveAsync(data), Log);
                }

                // If two files carry the same Uuid, the one read later wins.
                _projectData[data.Uuid] = data;
                data = null;
            }
        }

        /// <summary>
        /// Compares each record's stored FileHash with a fresh hash of its file and returns the
        /// records that differ. The new hash is set only in memory and is not saved here.
        /// </summary>
        private async Task<IEnumerable<ProjectData>> GetOfflineChangedProjects()
        {
            var changedProjects = new List<ProjectData>();
            // Iterates over a snapshot so the map is not enumerated across awaits.
            var projectData = _projectData.Values.ToList();
            foreach (var data in projectData)
            {
                try
                {
                    if (File.Exists(data.AbsolutePath()))
                    {
                        var hash = await data.AbsolutePath().GetFileHashAsync();
                        if (hash != data.FileHash)
                        {
                            data.FileHash = hash;
                            changedProjects.Add(data);
                        }
                    }
                    else if (data.State != ProjectTrackingState.JalsatroExisting)
                    {
                        try
                        {
                            File.Delete(GetProjectDataFile(data));
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.ExceptionHandled(data.Name, e);
                }
            }

            return changedProjects;
        }

        /// <summary>
        /// Recursively finds files in the user's folder with any session extension and keeps only
        /// those whose extension is exactly in the list. Files under the user's dot directory are
        /// excluded. The query is lazy, so the search runs when LoadDataAsync enumerates it.
        /// </summary>
        private static IEnumerable<string> GetRealLocalSessionFiles()
        {
            var foundFiles =
                new DirectoryInfo(JalsatroDirectory.GetCurrentUserDir())
                    .GetFiles(ExternalProcess.AllSessionFileExtensions.Select(ext => "*" + ext),
                        SearchOption.AllDirectories)
                    .Where(f =>
                    {
                        try
                        {
                            return ExternalProcess.AllSessionFileExtensions.Contains(Path.GetExtension(f.Name));
                        }
                        catch (Exception e)
                        {
                            Log.ExceptionHandled(f.Name, e);
                            return false;
                        }
                    })
                    .Select(fi =>
                    {
                        // If reading FullName throws, the path is looked up again by searching for
                        // a file with the same name. That fallback yields null when nothing is
                        // found.
                        try
                        {
                            return fi.FullName;
                        }
                        catch (Exception e)
                        {
                            Log.ExceptionHandled(fi.Name, e);
                            return
                                Directory.GetFiles(JalsatroDirectory.GetCurrentUserDir(),
                                        "*" + Path.GetExtension(fi.Name), SearchOption.AllDirectories)
                                    .Where(p => Path.GetFileName(p) == fi.Name)
                                    .FirstOrDefault();
                        }
                    });

            var usersDotDirectory = JalsatroDirectory.GetCurrentUserDotJalsatroDir();
            return foundFiles.Where(f => !f.IsSubPathOf(usersDotDirectory));

        }

        /// <summary>
        /// Logs a hashing failure and returns String.Empty instead of throwing, so record creation
        /// can continue.
        /// </summary>
        private static async Task<string> GetSessionFileHash(string localSessionFile)
        {
            try
            {
                return await localSessionFile.GetFileHashAsync();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "New Project hash", e);
                return String.Empty;
            }
        }

        /// <summary>
        /// Builds the default record used when the caller's callback yields nothing: JalsatroNew,
        /// monitored, owned by the given user, with its hash and absolute path set.
        /// </summary>
        private async Task<ProjectData> CreateDataForNewJalsatroProject(string localSessionFile, Guid id, string userName)
        {
            return new ProjectData
            {
                ServerPath = PathTranslator.FromLocalToRelativeServer(localSessionFile),
                Name = Path.GetFileNameWithoutExtension(localSessionFile),
                Uuid = id,
                ProjectType = ExternalProcess.GetProjectTypeForExtension(Path.GetExtension(localSessionFile)),
                Owner = userName,
                State = ProjectTrackingState.JalsatroNew,
                FileHash = await GetSessionFileHash(localSessionFile),
                MonitoringState = ProjectMonitoringState.Monitor,
            }.SetAbsolutePath(localSessionFile);
        }

        /// <summary>
        /// With resetMetadata false, the reload and offline rehash are skipped, and only records
        /// created for newly found files are returned.
        /// </summary>
        public async Task<IEnumerable<ProjectData>> LoadDataAsync(Func<Guid, Guid, string, Task<ProjectData>> getNewDataFromLocalAsync, bool resetMetadata = true)
        {
            var changedProjects = new List<ProjectData>();
            if (resetMetadata)
            {
                await InitializeProjectDataAsync();
                changedProjects.AddRange(await GetOfflineChangedProjects());
                Log.DebugFormat("Loading project data with {0} changed", changedProjects.Count);
            }

            // Project and revision ids come from this located service, which is separate from the
            // PersistableApplicationState used during reload.
            var appState = ServiceLocator.Current.GetInstance<IApplicationState>();
            var foundFiles = GetRealLocalSessionFiles();
            {
                foreach (var localSessionFile in foundFiles)
                {
                    try
                    {
                        var serverPath = PathTranslator.FromLocalToRelativeServer(localSessionFile);
                        var internalGuid = appState.GetProjectUuidFromPath(serverPath);
                        var local = appState.GetLocalRevisionForProject(serverPath);
                        // Uses the local revision's Uuid if there is one, otherwise the upload
                        // revision's. The value may still be null, which falls back to a new Guid
                        // below.
                        var revisionUuid = local != null ? local.RevisionUuid : appState.GetRevisionForUpload(serverPath).RevisionUuid;
                        
                        // A file whose app-state Guid already has a record needs nothing more.
                        if (internalGuid.HasValue && _projectData.ContainsKey(internalGuid.Value))
                        {
                            continue;
                        }
                        
                        // A record matches by absolute path or by server path, compared ignoring
                        // case, but only when it is in a Jalsatro state; external records with the
                        // same path never block creating a Jalsatro record.
                        var pathMatch = _projectData.Where(kvp => (string.Equals(kvp.Value.AbsolutePath(), localSessionFile, StringComparison.CurrentCultureIgnoreCase) || string.Equals(kvp.Value.ServerPath, PathTranslator.FromLocalToRelativeServer(localSessionFile), StringComparison.CurrentCultureIgnoreCase))
                        && (kvp.Value.State == ProjectTrackingState.JalsatroExisting || kvp.Value.State == ProjectTrackingState.JalsatroNew)).ToList();

                        if (pathMatch.Any())
                        {

                            if (pathMatch.Count() > 1)
                            {
                                Log.WarnFormat("Multiple metadata items for same path: {0}", localSessionFile);
                            }

                            Log.DebugFormat("Matched {0} to {1}", localSessionFile, string.Join(";", pathMatch.Select(kvp => kvp.Value.DebugOutput())));

                            // Only the first match is used: the server path is bound in app state
                            // to that record's Uuid, and no new record is made.
                            var firstMatch = pathMatch.First();

                            appState.SetRevisionFromDownload(serverPath, new PersistedRevision{ProjectUuid = firstMatch.Key});
                            continue;
                        }

                        // Reuses the ids app state already knows; otherwise fresh Guids are made.
                        // The callback gets (project id, revision id, local path).
                        var id = internalGuid ?? Guid.NewGuid();
                        var revisionId = revisionUuid ?? Guid.NewGuid();
                        ProjectData newProjectData = null;
                        try
                        {
                            newProjectData = await getNewDataFromLocalAsync(id, revisionId, localSessionFile);
                            if (newProjectData != null)
                            {
                                newProjectData.FileHash = (await GetSessionFileHash(localSessionFile));
                                // A callback result always has its hash and absolute path replaced
                                // from the local file.
                                newProjectData.SetAbsolutePath(localSessionFile);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.ExceptionHandled("Project detail load for " + id, e);
                        }
                        // Falls back to a plain JalsatroNew record whenever the callback returns
                        // null or throws, so every found file still gets a record.
                        if (newProjectData == null)
                        {
                            newProjectData = await CreateDataForNewJalsatroProject(localSessionFile, id,
                                appState.GetCurrentUserName());
                        }

                        // Dictionary.Add throws if the record's Uuid is already present, for
                        // example when the callback returns a different Uuid. The outer catch then
                        // logs it and the file gets no record.
                        _projectData.Add(newProjectData.Uuid, newProjectData);
                        // The file is written before the record is reported as changed; a write
                        // failure skips the report but leaves the record in the map.
                        await StoreProjectDataAsync(newProjectData);
                        changedProjects.Add(newProjectData);
                        newProjectData = null;
                    }
                    catch (Exception e)
                    {
                        Log.ExceptionHandled("Creating metadata for " + localSessionFile, e);
                    }
                }

                return changedProjects;
            }
        }

        /// <summary>
        /// Registers or replaces the record in the map, then rewrites its file.
        /// </summary>
        public async Task SaveAsync(ProjectData data)
        {
            _projectData[data.Uuid] = data;
            await StoreProjectDataAsync(data);
        }

        public async Task StoreProjectDataAsync(ProjectData data)
        {
            // File.CreateText truncates any existing file, so each save replaces the whole JSON
            // document.
            await Task.Run(() =>
            {
                lock (_metaStoreLock)
                {
                    using (StreamWriter file = File.CreateText(GetProjectDataFile(data)))
                    {
                        _serializer.Serialize(file, data);
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// Lives in the root dot directory rather than a user's, with one path per line.
        /// </summary>
        private static string ExternalProjectsMetaPath { get { return Path.Combine(JalsatroDirectory.GetRootDotJalsatroDir(), "ExternalProjects.meta");} }
        /// <summary>
        /// Returns true only when the path was not yet listed, compared ordinally ignoring case,
        /// and was appended. A known path leaves the file untouched.
        /// </summary>
        public static async Task<bool> AddOrUpdateExternalProjectData(string projectPath)
        {
            bool isNew = false;
            var existingProjects= await Task.Run(() => File.Exists(ExternalProjectsMetaPath) ? File.ReadAllLines(ExternalProjectsMetaPath).ToList() : new List<string>());

            if (!existingProjects.Any(p => p.Equals(projectPath, StringComparison.OrdinalIgnoreCase)))
            {
                isNew = true;
                existingProjects.Add(projectPath);
                await Task.Run(() => File.WriteAllLines(ExternalProjectsMetaPath, existingProjects));
            }

            return isNew;
        }

        public async Task SetDeletedAsync(Guid? projectUuid)
        {
            // A null Guid is a no-op; an unknown Guid also does nothing, since UpdateDataAsync's
            // false result is ignored.
            if (!projectUuid.HasValue)
            {
                return;
            }
            await UpdateDataAsync(projectUuid.Value, pd =>
            {
                pd.State = ProjectTrackingState.JalsatroDeleted;
            });
        }

        public async Task<bool> SetUploadedAsync(Guid projectUuid)
        {
            // Returns false when no record has this Guid.
            return await UpdateDataAsync(projectUuid, pd =>
            {
                // An upload keeps external projects external and moves every other state,
                // including JalsatroDeleted, to JalsatroExisting.
                if (pd.State == ProjectTrackingState.ExternalNew || pd.State == ProjectTrackingState.ExternalExisting)
                {
                    pd.State = ProjectTrackingState.ExternalExisting;
                }
                else
                {
                    pd.State = ProjectTrackingState.JalsatroExisting;
                }
            });
        }

        /// <summary>
        /// Applies setData to the shared record object and then saves it. With a null setData it
        /// returns true without saving, and an unknown Guid returns false.
        /// </summary>
        public async Task<bool> UpdateDataAsync(Guid projectUuid, Action<ProjectData> setData)
        {
            if (!_projectData.ContainsKey(projectUuid))
            {
                return false;
            }

            var data = _projectData[projectUuid];
            if (setData != null)
            {
                setData(data);
                Log.DebugFormat("Saving metadata for project {0}", data.DebugOutput());
                await SaveAsync(data);
            }

            return true;
        }
    }
}
