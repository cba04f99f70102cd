/*
 * Keeps an in-memory registry of local projects keyed by project UUID, shared through a
 * replaceable static instance. InitializeProjectDataAsync fills the registry from the settings
 * database for the current user. The Create methods build projects through the factory and
 * register them through KeepProject, which rejects a UUID that is already tracked. Lookups run by
 * UUID or by file path ignoring case, with a fallback that attaches a new file to an existing
 * project whose folder holds it. UpdateDataAsync changes a registered project in place and then
 * saves all projects; the Set, Reset and server update methods go through it or through SaveAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Jalsatro;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Network;
using BelreVel;

namespace Jalsatro.WinClient.Business
{
    public class ProjectDataManager
    {
        protected static readonly ILog Log = LogManager.GetLogger("ProjectDataManager");

        /// <summary>
        /// Shared instance; Reset replaces it, so code still holding an earlier reference keeps
        /// working with the old registry.
        /// </summary>
        public static ProjectDataManager Instance = new ProjectDataManager();

        /// <summary>
        /// Each UUID maps to at most one project; every add path checks the key before adding.
        /// </summary>
        private readonly Dictionary<Guid, LocalProject> _projectData;
        /// <summary>
        /// Taken only by UpdateSyncedProjectsAsync, around its broadcasts.
        /// </summary>
        private readonly object _metaStoreLock;

        private readonly LocalProjectFactory _factory;

        public ProjectDataManager()
        {
            _projectData = new Dictionary<Guid, LocalProject>();
            _metaStoreLock = new object();
            _factory = new LocalProjectFactory(PersistableApplicationState.Instance, ClientSettingsDatabase.Instance.AddProject);
        }

        /// <summary>
        /// Set only at the end of InitializeProjectDataAsync, even when loading failed and the
        /// error was logged.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Swaps in a fresh, empty manager that reports not initialized until
        /// InitializeProjectDataAsync runs on it.
        /// </summary>
        public static void Reset()
        {
            Instance = new ProjectDataManager();
        }

        /// <summary>
        /// These are lazily evaluated views, so each enumeration reflects the registry at that
        /// moment.
        /// </summary>
        public IEnumerable<LocalProject> AllProjects => _projectData.Values;

        public IEnumerable<LocalProject> AllSyncedProjects => AllProjects.Where(pd => pd.IsSyncedProject);

        public IEnumerable<LocalProject> AllOfflineProjects => AllProjects.Where(pd => !pd.IsSyncedProject);

        public IEnumerable<LocalProject> AllLocalProjects => AllProjects.Where(pd => pd.ExistsOnDisk);

        public IEnumerable<string> AllTrackedProjectFilePaths => AllProjects.Select(p => p.FilePath);

        /// <summary>
        /// Set true by UpdateSyncedProjectsAsync and cleared by a continuation that runs five
        /// minutes later.
        /// </summary>
        public bool IsUpdatingProjects { get; set; }

        /// <summary>
        /// Tries to get the data for a given project ID.
        /// If no project data exists with the specified project UUID, null is returned.
        /// </summary>
        public LocalProject GetProjectData(Guid projectUuid)
        {
            if (_projectData.ContainsKey(projectUuid))
            {
                return _projectData[projectUuid];
            }
            return null;
        }

        /// <summary>
        /// Gets project data based on a matching file path. If none is found, null is returned.
        /// </summary>
        public LocalProject GetProjectData(string filePath)
        {
            // Compares against every path in each project's FilePaths, ignoring case, so a project
            // can match through any of its files; two projects storing C:\A\x and c:\a\X both
            // match a query for C:\a\x.
            var casesInsenstiveMatches = AllProjects.ToList().Where(p => p.FilePaths.Any(fp => fp.Equals(filePath, StringComparison.InvariantCultureIgnoreCase))).ToList();          
            // With zero or one match this returns that match or null.
            if (casesInsenstiveMatches.Count < 2)
            {
                return casesInsenstiveMatches.FirstOrDefault();
            }

            // Multiple cases sensitive matches present (stored twice due to case difference).  Pick one that is synced, otherwise just first.
            var syncedMatch = casesInsenstiveMatches.FirstOrDefault(p => p.IsSyncedProject);
            if (syncedMatch != null)
            {
                return syncedMatch;
            }
            return casesInsenstiveMatches.FirstOrDefault();
        }

        /// <summary>
        /// Returns the project already tracking filePath. Failing that, it attaches the file to the
        /// first project whose app treats several sessions in one folder as one project and whose
        /// folder holds the file. It returns null if no project qualifies.
        /// </summary>
        public LocalProject GetProjectDataForNewMultisession(string filePath)
        {
            var existingProjectData = GetProjectData(filePath);

            if (existingProjectData != null)
            {
                return existingProjectData;
            }

            var projectDataWithMatchingParentFolder = AllProjects.FirstOrDefault(p =>
            {
                try
                {
                    // A null app or a null quirk value leaves multiSession not true, so that
                    // project is skipped.
                    var multiSession = p.ProjectType.GetAppForProject()?.Quirks.MultipleSessionsInFolderAreSameProject;
                    if (multiSession != true)
                    {
                        return false;
                    }

                    // A project whose folder equals the current user's directory, compared
                    // ignoring case, is excluded, so such a project never absorbs other files.
                    if (p.ProjectFolder.Equals(JalsatroDirectory.GetCurrentUserDir(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    return p.ProjectFolder.ContainsFile(filePath);
                }
                catch (Exception ex)
                {
                    // An exception while testing one project is logged and counted as no match, so
                    // the search goes on with the rest.
                    LogHelper.ExceptionHandled(Log, ex);
                    return false;
                }
            });

            // If we were able to find a matching project folder, we
            // want to use it to track this new project's file(s) to treat future file changes as dependencies.
            if (projectDataWithMatchingParentFolder != null)
            {
                // AddFile changes the registered project in place; nothing is saved here.
                projectDataWithMatchingParentFolder.AddFile(filePath);
                return projectDataWithMatchingParentFolder;
            }

            return projectDataWithMatchingParentFolder;
        }

        /// <summary>
        /// Setup data for all previously known projects.
        /// Known projects may no longer exist on disk, or they may; including old projects saved in a different user's directory.
        /// </summary>
        public async Task InitializeProjectDataAsync()
        {
            // Clears first, so a repeat call rebuilds the registry instead of merging into it; if
            // loading then fails, the registry is left empty or partly filled.
            _projectData.Clear();

            try
            {
                // The database read and the grouping run on a thread-pool thread, and the
                // dictionary is filled from that thread.
                await Task.Run(() =>
                {
                    // Only projects known for the current user name are loaded.
                    var projects = ClientSettingsDatabase.Instance.GetKnownProjectsForUser(PersistableApplicationState.Instance.GetCurrentUserName()).Select(p => new LocalProject(p)).ToList();
                    // Groups rows by UUID: when an ID appears more than once a warning is logged
                    // and the first row wins, so three rows with one ID log "Found 3 matches" and
                    // only the first is kept.
                    foreach (var projectId in projects.Select(lp => lp.ProjectUuid).Distinct())
                    {
                        var projectMatches = projects.Where(p => p.ProjectUuid == projectId).ToList();                        
                        if (projectMatches.Count() != 1)
                        {
                            Log.Warn($"Found {projectMatches.Count()} matches for project ID {projectId}");

                            // No matches should not be possible at this point.  If it's zero, just continue.
                            if (!projectMatches.Any())
                            {
                                continue;
                            }
                        }

                        var project = projectMatches.First();
                        _projectData.Add(projectId, project);                        
                    }
                });                
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown.
                LogHelper.ExceptionHandled(Log, "Project data init", ex);
            }

            Initialized = true;
        }

        /// <summary>
        /// Returns the file's hash, or an empty string after logging if hashing throws.
        /// </summary>
        private static async Task<string> GetSessionFileHash(string localSessionFile)
        {
            try
            {                
                return await localSessionFile.GetFileHashAsync();
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "New Project hash", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries to keep the given project and save its meta data.
        /// An exception is thrown on error, or if a project with the same project UUID already exists.
        /// </summary>
        public LocalProject KeepProject(LocalProject project)
        {
            if (_projectData.ContainsKey(project.ProjectUuid))
            {
                throw new ArgumentOutOfRangeException(nameof(project), $"Project data with ID {project.ProjectUuid} already exists for {_projectData[project.ProjectUuid].FilePath}.");
            }

            _projectData.Add(project.ProjectUuid, project);

            return project;
        }

        /// <summary>
        /// Uses the current local time when no modification time is given.
        /// </summary>
        private async Task<LocalProject> CreateDataForNewJalsatroProject(string localSessionFile, DateTime? modified = null)
        {            
            return await _factory.FromFileAsync(localSessionFile, modified ?? DateTime.Now);
        }

        /// <summary>
        /// Turns a legacy record into a registered project. If its UUID is already taken, a new
        /// random UUID is assigned and a warning is logged, so the closing KeepProject call does
        /// not throw on that duplicate.
        /// </summary>
        public LocalProject CreateFromLegacy(ProjectData existing, DateTime lastWrite)
        {
            var projectUuid = existing.Uuid;
            if (_projectData.ContainsKey(projectUuid))
            {
                projectUuid = Guid.NewGuid();
                Log.Warn($"Multiple existing local projects found with ID {existing.Uuid}. Changing {existing.Path} to new project {projectUuid}");
            }
            var projectDataPath = existing.AbsolutePath();
            // The local revision is looked up under the relative server form of the path first. If
            // that gives null the legacy server form is tried, and a second null is passed to the
            // factory unchanged.
            var serverInfoPath = PathTranslator.FromLocalToRelativeServer(projectDataPath);
            var localRevision = PersistableApplicationState.Instance.GetLocalRevisionForProject(serverInfoPath);

            if (localRevision == null) // Couldn't find server revision info, so try the legacy server path.
            {
                serverInfoPath = PathTranslator.FromLocalToLegacyServer(projectDataPath);
                localRevision = PersistableApplicationState.Instance.GetLocalRevisionForProject(serverInfoPath);
            }

            var newProject = _factory.FromLegacyData(
                absolutePath: projectDataPath, 
                projectId: projectUuid, 
                state: existing.State.ToSyncState(),
                projectType: existing.ProjectType, 
                owner: existing.Owner,
                name: existing.Name, 
                fileHash: existing.FileHash,
                monitoringState: existing.MonitoringState, 
                localRevision: localRevision,
                updated: lastWrite);
            newProject.AddUser(PersistableApplicationState.Instance.GetCurrentUserName());

            return KeepProject(newProject);
        }

        /// <summary>
        /// Throws through KeepProject if the built project's UUID is already tracked.
        /// </summary>
        public LocalProject CreateForLocalFile(string fullPath, DateTime lastWrite)
        {
            var newProject = _factory.FromFile(fullPath, lastWrite);
            return KeepProject(newProject);
        }

        /// <summary>
        /// Projects created for upload start monitored and list the current user.
        /// </summary>
        public LocalProject CreateForUpload(string fullPath)
        {
            var newProject = _factory.FromFile(fullPath);
            newProject.MonitoringState = ProjectMonitoringState.Monitor;
            newProject.AddUser(PersistableApplicationState.Instance.GetCurrentUserName());
            return KeepProject(newProject);
        }

        public LocalProject CreateFromServer(ActivityInfo info)
        {
            // The project type arrives as text in the activity's extra data and is converted with
            // AsProjectType.
            var projectType = info.Extra.ProjectType.AsProjectType();
            var newProject = _factory.FromServer(info.Extra.ProjectUuid, info.Extra.Name, info.Extra.CreatorName, projectType, info.Timestamp, info.Extra.Url);
            return KeepProject(newProject);
        }

        /// <summary>
        /// Builds a project from the synced project's latest revision and applies updateProject to
        /// the registered project with that UUID. If none is registered, the built project is added
        /// and the update is applied to it. If the add reports the UUID present, the second attempt
        /// is skipped. Each applied update saves all projects.
        /// </summary>
        public async Task UpdateFromServerAsync(SyncedProject syncedProject, Action<LocalProject> updateProject)
        {
            var url = GetProjectUrl(syncedProject);
            var projectType = syncedProject.Daw.AsProjectType();
            var serverProject = _factory.FromServer(syncedProject.Uuid, syncedProject.Name, syncedProject.Latest_Revision.Username, projectType, syncedProject.Latest_Revision.At, url);

            var found = await OnUpdateDataAsync(updateProject, serverProject);
            if (!found && AddProject(serverProject))
            {
               await OnUpdateDataAsync(updateProject, serverProject);
            }
        }

        /// <summary>
        /// Keys the update by the server project's UUID.
        /// </summary>
        private async Task<bool> OnUpdateDataAsync(Action<LocalProject> updateProject, LocalProject serverProject)        {
            return await UpdateDataAsync(serverProject.ProjectUuid, updateProject);
        }

        public LocalProject CreateFromDownload(ProjectDetails details)
        {
            var fromDownload = _factory.FromDownload(details.Uuid, details.Name, details.Username, details.ProjectType, details.CreatedAt);
            return KeepProject(fromDownload);
        }
        
        public async Task SaveAsync()
        {
            await ClientSettingsDatabase.Instance.SaveProjectsAsync();
        }

        /// <summary>
        /// A null UUID is ignored, and an untracked UUID does nothing because UpdateDataAsync
        /// returns false.
        /// </summary>
        public async Task SetDeletedAsync(Guid? projectUuid)
        {
            if (projectUuid == null)
            {
                return;
            }

            await UpdateDataAsync((Guid) projectUuid, pd => pd.SyncState = ProjectSyncState.Deleted);
        }

        /// <summary>
        /// Returns false when no project with that UUID is tracked.
        /// </summary>
        public async Task<bool> SetUploadedAsync(Guid projectUuid)
        {
            var updated = await UpdateDataAsync(projectUuid, pd => pd.SyncState = ProjectSyncState.SyncedWithServer);            
            return updated;
        }

        /// <summary>
        /// Returns whether the UUID is tracked. A null setData only reports presence and skips the
        /// save; otherwise the project is changed in place and then all projects are saved.
        /// </summary>
        public async Task<bool> UpdateDataAsync(Guid projectUuid, Action<LocalProject> setData)
        {
            if (!_projectData.ContainsKey(projectUuid))
            {
                return false;
            }

            var metaData = _projectData[projectUuid];
            if (setData != null)
            {
                setData(metaData);
                Log.DebugFormat("Saving metadata for project {0}", metaData.FilePath);

                await SaveAsync();
            }
            return true;
        }

        /// <summary>
        /// Unlike KeepProject, a duplicate UUID returns false instead of throwing.
        /// </summary>
        private bool AddProject(LocalProject newProject)
        {
            if (!_projectData.ContainsKey(newProject.ProjectUuid))
            {
                _projectData.Add(newProject.ProjectUuid, newProject);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Short-circuits: Delete on the database runs only after the project was found and removed
        /// from the registry, and the result is true only if all three steps succeed.
        /// </summary>
        public bool RemoveProject(LocalProject localProject)
        {
            return _projectData.ContainsKey(localProject.ProjectUuid) 
                && _projectData.Remove(localProject.ProjectUuid) 
                && localProject.Delete(ClientSettingsDatabase.Instance);
        }

        /// <summary>
        /// Removes under the old UUID before ResetIds changes it, then adds it again under the new
        /// one, so the key matches the project's UUID; removing afterwards would miss the entry.
        /// </summary>
        public async Task ResetToNew(LocalProject project)
        {
            _projectData.Remove(project.ProjectUuid);
            project.ResetIds();
            AddProject(project);
            await SaveAsync();
        }

        /// <summary>
        /// Same order as ResetToNew, but the project takes the given uuid.
        /// </summary>
        public async Task ResetFromKnown(LocalProject project, Guid uuid)
        {
            _projectData.Remove(project.ProjectUuid);
            project.ResetIds(uuid);
            AddProject(project);
            await SaveAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread and holds the lock only while broadcasting the two messages
        /// and scheduling the flag reset. The five-minute delay is not awaited, so the method
        /// returns at once and IsUpdatingProjects stays true until the continuation runs.
        /// </summary>
        public async Task UpdateSyncedProjectsAsync()
        {
            await Task.Run(() =>
            {
                lock (_metaStoreLock)
                {
                    IsUpdatingProjects = true;
                    MediatorFactory.GetMediator().BroadcastMessage("UpdateSyncedProjects");

                    MediatorFactory.GetMediator().BroadcastMessage("UpdateProjectSort");
                    Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(t => IsUpdatingProjects = false);
                }
            });
        }

        /// <summary>
        /// Base URL B, project UUID P and latest revision UUID R give B/studio/P/R.
        /// </summary>
        public string GetProjectUrl(SyncedProject project)
        {
            return $"{JalsatroServer.BaseUrl}/studio/{project.Uuid}/{project.Latest_Revision.Uuid}";
        }
    }
}
