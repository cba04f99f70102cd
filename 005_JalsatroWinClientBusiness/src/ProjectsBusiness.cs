/*
 * Keeps local project records in step with the file system, the transfer queue and the server.
 * Records live in the shared ProjectDataManager singleton: this class creates or finds them, pends
 * and commits revisions when uploads and downloads end, and usually hands a save to the data
 * manager after each change. ScanForProjectsAsync first imports legacy metadata, then scans either
 * every ready local drive or only the user's Jalsatro folder, with IsUserLocation as the path
 * filter; LoadingCompleted exposes the task each scan resolves or cancels. CheckLocalProjects
 * drops files and projects that have vanished from disk, announces removals through the mediator,
 * and then queues uploads for new or changed projects in the Jalsatro folder. ProjectSize carries
 * the disk-usage rows built by GetLocalProjectSizesAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CommonServiceLocator;
using Mixpanel;
using Jalsatro;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using BelreVel;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Holds no project records of its own; its only instance state is the current loading task and
    /// the ignore-directory cache used during a scan.
    /// </summary>
    public class ProjectsBusiness
    {
        /// <summary>
        /// Includes the leading dot, so it can be appended straight to a file name.
        /// </summary>
        public const string AvatarFileFormat = ".png";
        /// <summary>
        /// Static, so every instance writes through the same "ProjectsBusiness" logger.
        /// </summary>
        private static ILog _log = LogManager.GetLogger("ProjectsBusiness");
        private const bool DeleteOutOfJalsatroProjectDataWhenDisabled = false;

        /// <summary>
        /// Stores the injected services; WebClientFactory is not injected here but resolved on
        /// first use.
        /// </summary>
        public ProjectsBusiness(
            IApplicationState applicationState,
            Courier.Mediator mediator,
            IApiClient apiClient
            )
        {
            _apiClient = apiClient;
            _mediator = mediator;
            _applicationState = applicationState;
        }

        /// <summary>
        /// When certain behaviors happen, we need to notify any listeners.
        /// </summary>
        public event Action<LocalProject> ProjectUploadCompleted = a => { };

        /// <summary>
        /// On first read it resolves the factory through ServiceLocator.Current and caches it, so
        /// the locator must be configured before this property is first used.
        /// </summary>
        public IFactory<IWebClient> WebClientFactory
        {
            get
            {
                if (webClientFactory == null)
                {
                    webClientFactory = ServiceLocator.Current.GetInstance<IFactory<IWebClient>>();
                }
                return webClientFactory;
            }
        }

        /// <summary>
        /// Each access reads ProjectDataManager.Instance, so all instances of this class share one
        /// project store and one save path.
        /// </summary>
        private static ProjectDataManager DataManager { get { return ProjectDataManager.Instance; } }
        private readonly IApplicationState _applicationState;
        private readonly Courier.Mediator _mediator;
        private IFactory<IWebClient> webClientFactory;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Replaced at the start of every scan, so a caller that read LoadingCompleted before a new
        /// scan started keeps waiting on the old task.
        /// </summary>
        private TaskCompletionSource<int> _loadingSource = new TaskCompletionSource<int>();

        /// <summary>
        /// Completes with the count set at the end of ScanForProjectsAsync, or is cancelled when
        /// the scan is cancelled during the legacy import.
        /// </summary>
        public Task<int> LoadingCompleted { get { return _loadingSource.Task; }}

        /// <summary>
        /// Filled on first use during a scan and set back to null when the scan finishes, so the
        /// next scan rereads the ignore list.
        /// </summary>
        private IEnumerable<string> _existingIgnoreDirectories;

        /// <summary>
        /// Lower-cases the path and looks for the backslash-delimited segment, so
        /// "D:\Music\Collaborations\song.als" gives true and a path using forward slashes gives
        /// false; a null path throws.
        /// </summary>
        public bool IsInCollborationFolder(string localAlsFile)
        {
            return localAlsFile.ToLower().Contains(@"\collaborations\");
        }

        /// <summary>
        /// The save task goes to LogHelper.LogOnError and is not awaited, so this returns before
        /// the save finishes.
        /// </summary>
        public void CreateNewRevision(LocalProject projectData)
        {
            projectData.PendNewRevision();
            LogHelper.LogOnError(DataManager.SaveAsync(), _log);
        }

        /// <summary>
        /// Finds or creates the record first, so pending a revision also works for a file that had
        /// no record yet.
        /// </summary>
        public LocalProject CreateNewRevision(string projectFilePath)
        {
            var project = GetOrCreateProjectData(projectFilePath);
            CreateNewRevision(project);
            return project;
        }

        /// <summary>
        /// Lookup order: an existing record for the path; then, for applications whose quirks treat
        /// several sessions in one folder as one project, a multisession record; and only when both
        /// give null, a new upload record, reported to Mixpanel.
        /// </summary>
        public LocalProject GetOrCreateProjectData(string projectFilePath)
        {
            var data = GetProjectData(projectFilePath);
            if (data == null)
            {
                // Do not create a new local project if it's a multi-session app like FL Studio. Files may look like project files but actually be unrelated.
                var app = projectFilePath.GetApplicationForFile();
                // If the multisession lookup returns null, control falls through to the normal
                // creation below.
                if (app.Quirks.MultipleSessionsInFolderAreSameProject)
                {
                    data = DataManager.GetProjectDataForNewMultisession(projectFilePath);
                }

                if (data == null)
                {
                    data = DataManager.CreateForUpload(projectFilePath);
                    // The server-relative path is computed only for the analytics event.
                    string relativePath = PathTranslator.FromLocalToRelativeServer(projectFilePath);
                    MixpanelManager.Instance.NewProjectCreated(relativePath, projectFilePath, app.ReportingIdentifier);
                }
            }
            return data;
        }

        /// <summary>
        /// Any exception is logged and turned into null, so callers cannot tell a failed lookup
        /// from a missing record.
        /// </summary>
        public LocalProject GetProjectData(Guid projectUuid)
        {
            try
            {
                return DataManager.GetProjectData(projectUuid);
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(_log, "Project Data", ex);
                return null;
            }
        }

        /// <summary>
        /// Same null-on-exception rule; GetOrCreateProjectData therefore creates a new record when
        /// this lookup throws.
        /// </summary>
        public LocalProject GetProjectData(string filePath)
        {
            try
            {
                return DataManager.GetProjectData(filePath);
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(_log, "Project Data", ex);
                return null;
            }
        }

        /// <summary>
        /// Static and catches only IOException; other exceptions from TransferManager.Upload reach
        /// the caller, which in UploadNewAndChangedJalsatroProjects is that method's per-project
        /// catch.
        /// </summary>
        public static void UploadCreatedOrChangedProject(string filePath)
        {
            try
            {
                TransferManager.Instance.Upload(filePath);
            }
            catch (IOException e)
            {
                _log.Warn("Failed to upload watched file.", e);
            }
        }

        /// <summary>
        /// A null project gives false without touching the data manager; otherwise true once
        /// ResetToNew has completed.
        /// </summary>
        public async Task<bool> ResetDeletedProject(LocalProject project, string projectFilePath)
        {
            if (project == null) return false;
            await DataManager.ResetToNew(project);
            return true;
        }

        /// <summary>
        /// Same contract as ResetDeletedProject, but resets the record from the known project uuid.
        /// </summary>
        public async Task<bool> ResetFromSynced(LocalProject project, Guid uuid)
        {
            if (project == null) return false;
            await DataManager.ResetFromKnown(project, uuid);
            return true;
        }

        /// <summary>
        /// Adds the folder to the list only when it exists, so a missing subfolder adds 0 bytes and
        /// no delete entry.
        /// </summary>
        private static long GetSubFolderSize(string projectFolder, string subFolder, List<string> folders)
        {
            string full = Path.Combine(projectFolder, subFolder);
            if (!Directory.Exists(full)) return 0L;

            long size = LocalDiskSpace.GetFolderTotalBytes(full);
            folders.Add(full);
            return size;
        }

        /// <summary>
        /// Groups synced projects by their containing folder. A folder equal to the user's Jalsatro
        /// folder or to an owner's collaboration folder is shared, so only the project files and
        /// the Samples and Ableton Project Info subfolders are offered; any other folder is counted
        /// and offered whole.
        /// </summary>
        public async Task<
            IEnumerable<
                ProjectSize
                >> GetLocalProjectSizesAsync()
        {
            var projects = DataManager.AllSyncedProjects.ToList();
            string jalsatroFolder = JalsatroDirectory.GetCurrentUserDir();
            // The projection keeps only the fields used below, so grouping does not hold on to the
            // records.
            var projectDetails = projects.Select(p =>
            {
                string file = p.FilePath;
                string folder = Path.GetDirectoryName(file);

                return new
                {
                    File = file,
                    Folder = folder,
                    Name = p.Name,
                    ProjectUuid = p.ProjectUuid,
                    Owner = p.Owner
                };
            }).GroupBy(p => p.Folder).ToList();
            var projectSizes = projectDetails.Select(grp =>
            {
                var projectFolder = grp.Key;
                var files = grp.Select(p => p.File).ToList();
                // Duplicate names collapse, so two files of a project named "Beat" in one folder
                // give the label "Beat".
                string names = string.Join(",", grp.Select(p => p.Name).Distinct());
                var doNotDelete = new List<string> { jalsatroFolder };
                // One collaboration folder per distinct owner in the group, added to the protected
                // list next to the Jalsatro folder.
                var folders = grp.Select(p => p.Owner).Distinct().Select(JalsatroDirectory.GetCollaborationDir).ToList();
                doNotDelete.AddRange(folders);

                // Folder paths are compared whole and case-insensitively.
                if (doNotDelete.Any(f => f.Equals(projectFolder, StringComparison.OrdinalIgnoreCase)))
                {
                    long size = 0L;
                    var changedFolders = new List<string>();

                    // Example: Samples holds 300 bytes and Ableton Project Info does not exist, so
                    // size is 300 and changedFolders has one entry.
                    size += GetSubFolderSize(projectFolder, "Samples", changedFolders);
                    size += GetSubFolderSize(projectFolder, "Ableton Project Info", changedFolders);

                    return new ProjectSize()
                    {
                        Label = names,
                        ProjectFiles = files, // Note the actual files, not the project folder
                        FilesToDelete = files, // Note the actual files, not the project folder
                        FoldersToDelete = changedFolders, // Note the project sub folders, not the project folder
                        SizeOnDisk = size
                    };
                }
                else
                {
                    // The whole folder is counted; FilesToDelete stays the empty list set by the
                    // ProjectSize constructor.
                    long size = LocalDiskSpace.GetFolderTotalBytes(projectFolder);
                    return new ProjectSize()
                    {
                        Label = names,
                        ProjectFiles = files,
                        FoldersToDelete = new[] { projectFolder },
                        SizeOnDisk = size
                    };
                }
            });
            // Rows of zero bytes are dropped, e.g. a shared folder with neither subfolder; the
            // rest are sorted largest first and materialized once with ToList.
            return projectSizes.Where(ps => ps.SizeOnDisk > 0L).OrderByDescending(ps => ps.SizeOnDisk).ToList();
        }

        /// <summary>
        /// Scans the user's out-of-Jalsatro folder for project files, sending new ones via the findNewProject delegate.
        /// </summary>
        public async Task ScanForProjectsAsync(Action<LocalProject> foundNewProject, Action<ScanStatusUpdate> updateFilesScanned, CancellationToken cancel)
        {
            // A fresh source per scan; it is cancelled if cancellation is seen during the legacy
            // import, and otherwise receives its result after the drive scan.
            _loadingSource = new TaskCompletionSource<int>();

            var searchResults = new List<string>();

            var metadataManager = LegacyProjectMetadataManager.Instance;
            // Union merges the two legacy lists and removes entries that compare equal; the merged
            // list is also handed to DirectoryScanner as already-known metadata.
            var knownMetadata = metadataManager.AllActiveJalsatroProjects.ToList().Union(metadataManager.AllActiveExternalProjects.ToList()).ToList();
            foreach (var project in knownMetadata)
            {
                var file = new FileInfo(project.AbsolutePath());
                // Only entries whose file still exists become LocalProjects, stamped with the
                // file's last write time and passed to the callback.
                if (file.Exists)
                {
                    var localProject = DataManager.CreateFromLegacy(project, file.LastWriteTimeUtc);
                    foundNewProject(localProject);
                }
                // Checked after each entry, so at most the current entry is imported after a
                // cancel; returning here skips the drive scan entirely.
                if (cancel.IsCancellationRequested)
                {
                    _loadingSource.TrySetCanceled();
                    return;
                }
            }

            
            // The scan runs on the thread pool and is awaited, so LoadingCompleted is resolved
            // only after every drive or folder has been scanned.
            await Task.Run(async () =>
            {
                var stats = new ScanStatistics();
                // Scan statistics, the IsUserLocation filter and the token are shared with the
                // scanner, and both callbacks are attached before any scanning starts.
                var scanner = new DirectoryScanner(knownMetadata, IsUserLocation, stats, cancel);
                scanner.FoundNewProject += foundNewProject;
                scanner.UpdateFilesScanned += updateFilesScanned;
                // Since this is kicked off when the user sets the flag, re-check that the flag is set before scanning every drive. 
                // The scan is basically the only thing utilizing CPU/Disk I/O outside of the app itself so it gives users peace of mind if it ends when out of jalsatro is turned off.
                if (_applicationState.GetSaveOutOfJalsatro())
                {
                    LogHelper.AppEvent(_log, "Starting scan");
                    MixpanelManager.Instance.ScanStarted();
                    // Drives are scanned one after another, with progress reset for each one. The
                    // used-bytes estimate is total minus free space: a 500 GB drive with 200 GB
                    // free gives 300 GB.
                    foreach (DriveInfo drive in DriveFunctions.GetReadyLocalDrives())
                    {
                        LogHelper.AppEvent(_log, $"Starting scan on {drive.RootDirectory}");

                        updateFilesScanned(ScanStatusUpdate.Reset);
                        long totalUsedBytesEstimate = drive.TotalSize - drive.TotalFreeSpace;
                        var folder = drive.RootDirectory.FullName;

                        stats.AddDrive(folder);
                        await scanner.ScanDirectoryForProjects(folder, totalUsedBytesEstimate);
                    }
                }
                else
                {
                    // With the flag off, only the Jalsatro folder is scanned, and its estimate is
                    // the sum of every file length found by a full recursive listing, or 0 when no
                    // file is found.
                    updateFilesScanned(ScanStatusUpdate.Reset);

                    string folder = JalsatroDirectory.GetCurrentUserDir();
                    var dirInfo = new DirectoryInfo(folder);
                    var enumerateFileSystemInfos = dirInfo.EnumerateFileSystemInfos("*", SearchOption.AllDirectories);
                    var files = enumerateFileSystemInfos.OfType<FileInfo>().ToList();
                    long totalUsedBytesEstimate = 0L;
                    if (files.Any())
                    {
                        totalUsedBytesEstimate = files.Sum(fs => fs.Length);
                    }
                    await scanner.ScanDirectoryForProjects(folder, totalUsedBytesEstimate);
                }

                stats.Finish();
                // The flag is read again, so if it was turned off during the scan, no completion
                // is logged or sent to Mixpanel.
                if (_applicationState.GetSaveOutOfJalsatro())
                {
                    LogHelper.AppEvent(_log,
                        $"Finished scan of {stats.FilesScanned} files of {stats.BytesScanned} in {stats.RunDuration.TotalSeconds}s with {stats.ProjectsFound} found.");
                    MixpanelManager.Instance.ScanCompleted(stats.ProjectsFound, stats.RunDuration,
                        stats.BytesScanned, stats.FilesScanned, stats.DrivesScanned);
                }
            });

            LogHelper.AppEventDetail(_log, "Scanned {0} project files", searchResults.Count);

            // Resolves the task that LoadingCompleted returns for this scan; each source is
            // completed only once because a new one is created per scan.
            _loadingSource.SetResult(searchResults.Count);

            // Remove the cache once it's done being used
            _existingIgnoreDirectories = null;
        }

        /// <summary>
        /// Reads the persisted ignore list, filtered to directories that exist, once per scan,
        /// because IsUserLocation checks it for every candidate file.
        /// </summary>
        private IEnumerable<string> ExistingIgnoreDirectories
        {
            get
            {
                if (_existingIgnoreDirectories == null)
                {
                    _existingIgnoreDirectories =
                        PersistableApplicationState.Instance.GetOutOfJalsatroIgnoreList().GetExistingDirectories();
                }
                return _existingIgnoreDirectories;
            }
        }

        /// <summary>
        /// Returns false for the recycle bin, Ableton Live and FL Studio install data, Ableton
        /// roaming app data, .jalsatro folders and any directory on the user's ignore list, and
        /// true otherwise. The patterns need backslash separators, e.g.
        /// "C:\ProgramData\Ableton\Live 11 Suite\Resources\demo.als" gives false.
        /// </summary>
        private bool IsUserLocation(string filePath)
        {
            // Some known excluded locations
            if (Regex.IsMatch(filePath, @"\\\$Recycle.Bin\\", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(filePath, @"\\Ableton\\Live \d+ Suite\\Resources\\", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(filePath, @"\\Ableton\\Live \d+ Lite\\Resources\\", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(filePath, @"\\Ableton\\Live \d+ Standard\\Resources\\", RegexOptions.IgnoreCase))
                return false;
            // The unescaped dot before "Live" matches any single character.
            if (Regex.IsMatch(filePath, @"\\Ableton\\.Live \d+updated\\Resources\\", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(filePath, @"\\Image-Line\\FL Studio \d+\\Data\\", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(filePath, @"\\AppData\\Roaming\\Ableton\\Live", RegexOptions.IgnoreCase))
                return false;
            if (IsInDotJalsatroFolder(filePath))
                return false;

            // An ignore directory whose check throws is logged and skipped, so that failure alone
            // never excludes the file.
            foreach (var directory in ExistingIgnoreDirectories)
            {
                try
                {
                    if (directory.ContainsFile(filePath))
                        return false;
                }
                catch (Exception e)
                {
                    LogHelper.ExceptionHandled(_log, $"User location check for \"{directory}\"", e);
                }
            }
            return true;
        }

        /// <summary>
        /// Example: "D:\Music\Jalsatro\.jalsatro2\a.als" matches, while "D:\Music\.jalsatro" does
        /// not, because the pattern needs a backslash after the .jalsatro folder name.
        /// </summary>
        public static bool IsInDotJalsatroFolder(string filePath)
        {
            // Less known excluded locations
            if (Regex.IsMatch(filePath, @"\\Jalsatro-?[-_\w\.]*\\\.jalsatro\d*\\", RegexOptions.IgnoreCase))
                return true;
            // Matches a .jalsatro folder under any folder made of word characters, dots, dashes or
            // underscores, which covers the first pattern too.
            if (Regex.IsMatch(filePath, @"\\[-_\w\.]*\\\.jalsatro\d*\\", RegexOptions.IgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Marks the project synced unless it is still downloading, stamps the current UTC time,
        /// turns monitoring on and commits the pending revision. With simOnly the save is skipped
        /// and, after listeners are told, the sync state and revision are rolled back.
        /// </summary>
        public void UploadCompleted(LocalProject projectData, bool simOnly = false)
        {
            ProjectSyncState syncState = ProjectSyncState.SyncedWithServer;
            var oldSyncState = projectData.SyncState;
            // An upload that ends while the project was still downloading leaves it
            // marked as Downloading, so a pending download is not hidden by the upload finishing.
            if (oldSyncState == ProjectSyncState.Downloading)
            {
                syncState = ProjectSyncState.Downloading;
            }

            // Update the file's mtime
            projectData.UpdateProjectDate(DateTime.Now.ToUniversalTime());

            // Update the sync label
            projectData.SyncState = syncState;
            // Set to Monitor in both modes; the simOnly rollback below restores only the sync
            // state and the revision.
            projectData.MonitoringState = ProjectMonitoringState.Monitor;

            // Record the Revision UUID and file hash from the response.
            projectData.CommitRevision();

            if (!simOnly)
            {
                // Must save before we notify, so the UI can do the right thing.
                LogHelper.LogOnError(DataManager.SaveAsync(), _log);
            }
            // The event's default no-op handler means it is never null; it fires in both modes, so
            // in simulation listeners see the committed state before it is undone.
            ProjectUploadCompleted(projectData);

            if (simOnly)
            {
                // Reset the projectData back to as-is so no sync is made and the local project is forgotten about during progress animation simulation
                projectData.SyncState = oldSyncState;

                // UndoRevision resets the FileHash to the initial value
                projectData.UndoRevision();
            }
        }

        /// <summary>
        /// Commits the pending revision and marks the project synced, then rehashes the downloaded
        /// file so that the stored hash and time match what is now on disk, and hands a save to
        /// LogOnError.
        /// </summary>
        public void DownloadCompleted(LocalProject projectData)
        {
            ProjectSyncState syncState = ProjectSyncState.SyncedWithServer;
            projectData.SyncState = syncState;
            projectData.CommitRevision();

            // Set the file hash since the file was "modified" when downloaded
            string hash = projectData.FilePath.GetFileHash();
            projectData.UpdateFileState(DateTime.UtcNow, hash, projectData.FilePath);
            
            LogHelper.LogOnError(DataManager.SaveAsync(), _log);
        }

        /// <summary>
        /// Records revisionUuid as the pending revision while the download runs; DownloadCompleted
        /// later commits it.
        /// </summary>
        public void PendDownloadingRevision(LocalProject projectData, Guid revisionUuid, Guid previousRevisionUuid)
        {
            projectData.PendRevision(revisionUuid);
            LogHelper.LogOnError(DataManager.SaveAsync(), _log);
        }

        /// <summary>
        /// Adds the session path to the record and hands the save to LogOnError without awaiting
        /// it.
        /// </summary>
        public void AddFile(LocalProject projectData, string sessionFilePath)
        {
            projectData.AddFile(sessionFilePath);
            LogHelper.LogOnError(DataManager.SaveAsync(), _log);
        }

        /// <summary>
        /// Checks every stored path on the thread pool. Long paths use the long-path existence
        /// check; ordinary paths must exist and be over 10 bytes. Projects left with no paths are
        /// removed and announced; one save follows if anything changed, then the upload pass runs
        /// over the same snapshot.
        /// </summary>
        public async Task CheckLocalProjects()
        {
            var knownLocalFiles = DataManager.AllLocalProjects.ToList();
            bool changed = false;

            //attempt to check that local projects exist
            foreach (LocalProject localProject in knownLocalFiles)
            {
                // Copied to an array because RemoveFile changes FilePaths inside this loop.
                string[] filesOrFolders = localProject.FilePaths.ToArray();
                foreach (var file in filesOrFolders)
                {
                    bool exists = await Task.Run(() =>
                    {
                        try
                        {
                            if (file.IsLongPathOfAnyForm())
                            {
                                return file.FileExists();
                            }
                            var info = new FileInfo(file);
                            // Example: an 8-byte file gives false and its path is removed, as is a
                            // missing file.
                            return info.Exists && info.Length > 10;
                        }
                        catch
                        {
                            // A path whose check throws is treated as present, so an unreadable
                            // path is never dropped.
                            return true;
                        }
                    });

                    // If the file isn't there, or it is empty (crash or in progress)
                    if (!exists)
                    {
                        // RemoveFile reports whether it removed anything; the flag collects these
                        // so the save below runs only when needed.
                        changed |= localProject.RemoveFile(file);
                    }
                }

                // If no file paths are left, the file and project was deleted in a time when the service wasn't running to catch it
                if (!localProject.FilePaths.Any())
                {
                    // Only a removal the data manager reports as done is broadcast to the transfer
                    // list and the UI.
                    var wasDeleted = DataManager.RemoveProject(localProject);
                    changed |= wasDeleted;

                    if (wasDeleted)
                    {
                        // Remove the item from the transfers
                        _mediator.BroadcastMessage<LocalProject>("RemoveTransferItem", localProject);

                        // Remove the item from the UI
                        _mediator.BroadcastMessage<LocalProject>("RemoveProject", localProject);
                    }
                }
            }

            // A single save covers every removal made in the loops above.
            if (changed)
            {
                await DataManager.SaveAsync();
            }

            await UploadNewAndChangedJalsatroProjects(knownLocalFiles);
        }

        /// <summary>
        /// Works on projects stored inside the Jalsatro folder. A local-only project with no
        /// revisions is uploaded once transfers are idle. A synced project with a revision has each
        /// session file's local hash compared with the server's current and old hashes, and a
        /// mismatch is uploaded. A failure on one project is logged and the loop moves on.
        /// </summary>
        private async Task UploadNewAndChangedJalsatroProjects(IEnumerable<LocalProject> knownLocalFiles)
        {
            // Locate all new projects that are in the jalsatro folder and need to be uploaded. 
            // This catches any jalsatro projects that were downloaded while the app wasn't running since their mtime should still be somewhat recent.
            // Note: If the app/machine crashed, the creation of this stub may not have made it all the way to disk (flush), but we should still upload it since we may have metadata about a preferred project name or related projects.
            var savedInJalsatroFolderProjects = knownLocalFiles.Where(l => JalsatroDirectory.GetCurrentUserDir().ContainsFile(l.FilePath)).ToList();
            foreach (var savedInJalsatroFolderProject in savedInJalsatroFolderProjects)
            {
                try
                {
                    LogHelper.AppEventDetail(_log, $"Checking Jalsatro project at {savedInJalsatroFolderProject?.FilePath} for non-uploaded changes.");
                    if (savedInJalsatroFolderProject.IsLocalOnly &&
                        !savedInJalsatroFolderProject.RevisionIds.Any())
                    {
                        // Except leaves out this record. If two records list the same path, each
                        // finds the other, so neither is uploaded here.
                        if (savedInJalsatroFolderProjects.Except(new[] {savedInJalsatroFolderProject})
                            .Any(p => p.FilePaths.Contains(savedInJalsatroFolderProject.FilePath, StringComparer.OrdinalIgnoreCase)))
                        {
                            LogHelper.AppEventDetail(_log, $"Skipping duplicate project at {savedInJalsatroFolderProject?.FilePath}.");
                            continue;
                        }

                        LogHelper.AppEventDetail(_log, $"Found new project at {savedInJalsatroFolderProject?.FilePath}. Uploading when idle.");

                        // Wait until another project is complete
                        while (TransferManager.Instance.HasActiveTransfers)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5));
                        }

                        // The state is checked again after the wait, because the project may have
                        // been uploaded or changed during it.
                        if (savedInJalsatroFolderProject.IsLocalOnly && !savedInJalsatroFolderProject.RevisionIds.Any())
                        {
                            UploadCreatedOrChangedProject(savedInJalsatroFolderProject.FilePath);
                        }
                    }

                    // In some cases there may be a change that was not intercepted by the FileChangeWatchers. 
                    // This can occur if the app crashes. This checks ALL files against ALL project revisions,
                    // regardless of "monitored" state/currently synced state.
                    if (savedInJalsatroFolderProject.IsSyncedProject)
                    {
                        if (savedInJalsatroFolderProject.RevisionUuid.HasValue)
                        {
                            var response = await _apiClient.RetrieveProjectAsync(savedInJalsatroFolderProject.ProjectUuid,
                                savedInJalsatroFolderProject.RevisionUuid.Value);
                            var details = response.Data;
                            if (details != null)
                            {
                                foreach (var sessionFile in details.Files.Session)
                                {
                                    // Turns the server path into a local one, using the
                                    // collaboration and the owner's username from the details.
                                    string localSessionPath = PathTranslator.FromServerToLocal(sessionFile.Path,
                                        details.Collaboration,
                                        details.Username);
                                    string hash = savedInJalsatroFolderProject.FileHash(localSessionPath);
                                    // A case-insensitive match with either the current or the old
                                    // server hash counts as unchanged.
                                    if (!hash.Equals(sessionFile.FileHash, StringComparison.OrdinalIgnoreCase)
                                        &&
                                        !hash.Equals(sessionFile.OldFileHash, StringComparison.OrdinalIgnoreCase)
                                        )
                                    {
                                        LogHelper.AppEventDetail(_log,
                                            $"Found changed project at {localSessionPath} with hash {hash}; expecting {sessionFile.FileHash} or old hash {sessionFile.OldFileHash}. Uploading when idle.");
                                        // Wait until another project is complete
                                        while (TransferManager.Instance.HasActiveTransfers)
                                        {
                                            await Task.Delay(TimeSpan.FromSeconds(5));
                                        }
                                        if (!hash.Equals(sessionFile.FileHash, StringComparison.OrdinalIgnoreCase)
                                            &&
                                            !hash.Equals(sessionFile.OldFileHash, StringComparison.OrdinalIgnoreCase))
                                        {
                                            UploadCreatedOrChangedProject(localSessionPath);
                                        }
                                    }
                                }
                                // Skips the warning below; that warning is reached only when the
                                // server gave no details.
                                continue;
                            }
                            _log?.Warn($"No project details retrieved for project {savedInJalsatroFolderProject?.FilePath}");
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ExceptionHandled(_log, $"Project change check: {savedInJalsatroFolderProject?.FilePath}", e);
                }
            }
        }

        /// <summary>
        /// Retries once after 30 seconds on a 429 response; a second 429 is not retried. A failure
        /// is logged, but the callback still receives whatever data the response holds, wrapped in
        /// DownloadSyncedProjectsResult.
        /// </summary>
        public async Task RetrieveSyncedProjectsAsync(Action<SyncedProjects> updateSyncedProjects)
        {
            var res = await _apiClient.GetSyncedProjectsAsync();

            if (res.StatusCode == 429)
            {
                _log.Debug("Request rate limited");
                await Task.Delay(TimeSpan.FromSeconds(30));
                res = await _apiClient.GetSyncedProjectsAsync();
            }

            if (!res.IsSuccess())
            {
                _log.Error($"Retrieve synced projects data failed with HttpStatusCode {res.StatusCode}.");
            }
            var result = new DownloadSyncedProjectsResult(res.Data, null);
            updateSyncedProjects(result.SyncedProjects);
        }     

        /// <summary>
        /// Rebases every stored path under oldFolder. Example: "C:\Old\a\b.als", moved from
        /// "C:\Old" to "D:\New", becomes "D:\New\a\b.als". Failures per file and per project are
        /// logged and skipped, and one save runs at the end even if nothing moved.
        /// </summary>
        public async Task UpdateMovedProjects(string oldFolder, string newFolder)
        {
            LogHelper.AppEventDetail(_log, $"Updating file locations from {oldFolder} to {newFolder}");
            foreach (LocalProject localProject in DataManager.AllLocalProjects)
            {
                try
                {
                    var localFilePaths = localProject.FilePaths.Where(p => p.IsSubPathOf(oldFolder)).ToList();
                    if (localFilePaths.Any())
                    {
                        _log.Debug($"Updating file location for {localProject.Name}");
                        foreach (string filePath in localFilePaths)
                        {
                            try
                            {
                                var newPath = filePath.AsRelativePath(oldFolder).AsAbsolutePath(newFolder);
                                _log.Debug($"Moving data for file from {filePath} to {newPath}");
                                localProject.MoveFilePath(filePath, newPath);
                            }
                            catch (Exception e)
                            {
                                LogHelper.ExceptionHandled(_log, "Folder move data update", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.ExceptionHandled(_log, "Folder move path check", e);
                }
            }

            await DataManager.SaveAsync();
        }
    }

    /// <summary>
    /// The debugger shows each row as its label and byte count.
    /// </summary>
    [DebuggerDisplay("Project {Label}:{SizeOnDisk}")]
    public class ProjectSize
    {
        public string Label { get; set; }
        public long SizeOnDisk { get; set; }
        public IEnumerable<string> FoldersToDelete { get; set; }
        public IEnumerable<string> FilesToDelete { get; set; }
        public IEnumerable<string> ProjectFiles { get; set; }

        /// <summary>
        /// Starts with non-null empty collections, so consumers can enumerate any property without
        /// a null check; GetLocalProjectSizesAsync relies on this for FilesToDelete on whole-folder
        /// rows.
        /// </summary>
        public ProjectSize()
        {
            Label = string.Empty;
            SizeOnDisk = 0L;
            FoldersToDelete = new List<string>();
            FilesToDelete = new List<string>();
            ProjectFiles = new List<string>();
        }
    }
}
