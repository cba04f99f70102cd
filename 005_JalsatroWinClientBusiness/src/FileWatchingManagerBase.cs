/*
 * Watches one directory through an IFileSystemWatcher and turns its raw events into filtered
 * session-file callbacks for subclasses. Initialize subscribes to the watcher's events once and
 * starts watching. If WatchDirectory fails, a one-shot timer retries after 60 seconds, raising
 * ErrorFindingRootDirectory on each failure and PreviousFailureWasFixed when a later attempt
 * succeeds. Every event passes through the specific-file list, the session extension set and the
 * exclusion lists. Some of those exclusions are static and shared by every instance. Adds are
 * debounced per path by one-second timers that end in OnRealAddCore under a process-wide lock, and
 * Dispose unhooks the events and cancels every outstanding timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using Jalsatro.Interfaces;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business
{
    public abstract class FileWatchingManagerBase : IDisposable
    {
        protected static readonly ILog log = LogManager.GetLogger("FileWatchingManager");
        /// <summary>
        /// Owned by this instance: Dispose unsubscribes from it and disposes it.
        /// </summary>
        private readonly IFileSystemWatcher watcher;
        private readonly string directoryToWatch;
        /// <summary>
        /// Result of the most recent WatchDirectory call, compared with the new result to detect
        /// recovery from an earlier failure.
        /// </summary>
        private bool enabledFileWatching;
        /// <summary>
        /// Guards the event subscriptions so that calling Initialize again does not attach the
        /// handlers twice.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Debounce delay, in seconds, between the last add event for a path and its real add.
        /// </summary>
        private const double DEFAULT_ADDED_DELAY = 1.0;
        /// <summary>
        /// Delay, in seconds, before retrying a directory that could not be watched.
        /// </summary>
        private const double DEFAULT_RETRY_DELAY = 60.0;

        /// <summary>
        /// Each failed attempt overwrites this field with a new one-shot timer.
        /// </summary>
        private Timer retryTimer;
        /// <summary>
        /// At most one pending timer per path as reported by the watcher. The dictionary itself is
        /// also the lock object for every access to it.
        /// </summary>
        private readonly Dictionary<string, Timer> pendingAddTimers = new Dictionary<string, Timer>();

        /// <summary>
        /// When true, a newly created directory is scanned for session files instead of being
        /// checked as a file.
        /// </summary>
        protected abstract bool TrackFolderAdditions { get; }

        /// <summary>
        /// Holds paths normalized by Path.GetFullPath. While it is empty, every path counts as
        /// included.
        /// </summary>
        private readonly List<string> watchedFiles = new List<string>();
        protected IEnumerable<string> SessionFileExtensions { get; private set; }

        /// <summary>
        /// Per-instance exclusions, stored lowercased and without duplicates.
        /// </summary>
        private readonly List<string> filePathExclusions = new List<string>();
        /// <summary>
        /// Shared by all instances of every subclass. It is guarded by the same static
        /// fileExclusionLock as the per-instance list.
        /// </summary>
        private static readonly List<string> globalExclusions = new List<string>();
        private static readonly object fileExclusionLock = new object();
        /// <summary>
        /// Static, so additions to watchedFiles are serialized across all instances.
        /// </summary>
        private static readonly object watchedFileLock = new object();
        /// <summary>
        /// Real adds are handled one at a time, across every watcher, because the project registry
        /// they reach is used from one thread at a time.
        /// </summary>
        private static readonly object realAddLock = new object();

        /// <summary>
        /// initialExclusions must not be null because ToArray is called on it. A null
        /// sessionFileExtensions falls back to the full list. IsSessionFile lowercases extensions
        /// before matching, so only lowercase entries can match.
        /// </summary>
        protected FileWatchingManagerBase(IFileSystemWatcher watcher, string directoryToWatch, IEnumerable<string> initialExclusions, IEnumerable<string> sessionFileExtensions = null)
        {
            this.watcher = watcher;
            this.directoryToWatch = directoryToWatch;
            AddExclusions(initialExclusions.ToArray());
            SessionFileExtensions = sessionFileExtensions ?? Jalsatro.Extensions.ExternalProcess.AllSessionFileExtensions;
        }

        public string WatchedDirectory { get { return this.directoryToWatch; } }
        public IEnumerable<string> WatchedFiles { get { return this.watchedFiles; } }
        public bool IsJalsatroFolderWatcher { get; protected set; }

        /// <summary>
        /// Both events start with an empty handler, so raising them with no subscribers does not
        /// throw.
        /// </summary>
        public event Action<string> ErrorFindingRootDirectory = (a) => { };
        public event Action<string> PreviousFailureWasFixed = (a) => { };

        /// <summary>
        /// StartFileWatcher runs on every call, even when the handlers are already attached.
        /// firstRun true keeps a successful start from raising PreviousFailureWasFixed.
        /// </summary>
        public void Initialize()
        {
            if (!this.initialized)
            {
                this.watcher.OnError += HandleError;
                this.watcher.OnFileRenamed += FileRenamed;
                this.watcher.OnFileAdded += FileAdded;
                this.watcher.OnFileDeleted += FileDeleted;
                this.watcher.OnFileModified += FileModified;
                this.initialized = true;
            }

            this.StartFileWatcher(true);
        }
                
        private void StartFileWatcher(bool firstRun = false)
        {
            // Example: the first attempt fails (false), then the retry succeeds with firstRun
            // false, so PreviousFailureWasFixed is raised once.
            var previouslyEnabled = this.enabledFileWatching;
            this.enabledFileWatching = watcher.WatchDirectory(this.directoryToWatch);

            if (enabledFileWatching)
            {
                log.InfoFormat("FILE WATCHER: Started Watching directory {0}", directoryToWatch);
                if (previouslyEnabled == false && firstRun == false)
                {
                    this.PreviousFailureWasFixed(this.directoryToWatch);
                }
            }
            else
            {
                TryToEnableAgainLater(this.directoryToWatch);
            }
        }

        /// <summary>
        /// Raises the error event, then schedules a single callback 60000 ms later. The Infinite
        /// period means the timer never repeats by itself.
        /// </summary>
        private void TryToEnableAgainLater(string directory)
        {
            this.ErrorFindingRootDirectory(directory);
            this.retryTimer = new Timer(OnRetryTimer, directory, (int)TimeSpan.FromSeconds(DEFAULT_RETRY_DELAY).TotalMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread. A false result from WatchDirectory reschedules the retry
        /// inside StartFileWatcher, and the catch reschedules it when the attempt throws
        /// ArgumentException.
        /// </summary>
        private void OnRetryTimer(object state)
        {
            if (this.watcher != null)
            {
                try
                {
                    StartFileWatcher();
                }
                catch (ArgumentException)
                {
                    TryToEnableAgainLater(this.directoryToWatch);
                }
            }
        }

        /// <summary>
        /// Applies the same filter chain as the other handlers, then cancels the pending adds of
        /// all files, not just this one.
        /// </summary>
        private void FileRenamed(FileWatchingNotification obj)
        {
            if (!IsIncludedSpecificFile(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Renamed file ({0} to {1}) not included in specific file list", obj.OldFileName, obj.FilePath);
                return;
            }

            if (!IsSessionFile(obj.FilePath)) { return; }

            if (IsPathExcluded(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Renamed file ({0} to {1}) excluded", obj.OldFileName, obj.FilePath);
                return;
            }

            log.InfoFormat("FILE WATCHER: File Renamed, From {0} to FILE: {1} TIMESTAMP:{2}", obj.OldFileName, obj.FilePath, obj.Timestamp.ToUniversalTime().ToString("u"));

            StopPendingAdds();

            // Example: renaming a.tmp to a.ses, where .ses is an application's session extension,
            // triggers an immediate real add with no debounce. Extensions are compared with == on
            // their raw form, without lowercasing.
            if (Jalsatro.Extensions.ExternalProcess.AllSupportedApplications.Any(app => Path.GetExtension(obj.OldFileName) != app.SessionFileExtension && Path.GetExtension(obj.FileName) == app.SessionFileExtension))
            {
                OnRealAdd(obj.FilePath);
            }
        }

        /// <summary>
        /// Modifications are not debounced: each one that passes the filters reaches OnModified
        /// straight away.
        /// </summary>
        private void FileModified(FileWatchingNotification obj)
        {
            if (!IsIncludedSpecificFile(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Modified file {0} not included in specific file list", obj.FilePath);
                return;
            }

            if (!IsSessionFile(obj.FilePath)) { return; }

            if (IsPathExcluded(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Modified file {0} excluded", obj.FilePath);
                return;
            }

            log.InfoFormat("FILE WATCHER: File Modified, FILE: {0} TIMESTAMP:{1}", obj.FilePath, obj.Timestamp.ToUniversalTime().ToString("u"));

            OnModified(obj.FilePath);
        }

        /// <summary>
        /// Hook for subclasses. The base version does nothing.
        /// </summary>
        protected virtual void OnModified(string filePath)
        {
        }

        /// <summary>
        /// A failure while checking whether the path is a directory is logged and the event is
        /// dropped.
        /// </summary>
        private void FileAdded(FileWatchingNotification notification)
        {
            if (TrackFolderAdditions)
            {
                bool isDirectory;
                try
                {
                    isDirectory = watcher.IsDirectory(notification.FilePath);
                }
                catch (Exception ex)
                {
                    log.Error("Error watching created file.", ex);
                    return;
                }

                if (isDirectory)
                {
                    // Any exception while scanning sleeps 250 ms and rescans from the first
                    // application. Files already queued just get their timers restarted, because
                    // SessionFileAdded replaces an existing timer.
                    bool isRetrying = false;
                    do
                    {
                        try
                        {
                            foreach (var app in Jalsatro.Extensions.ExternalProcess.AllSupportedApplications)
                            {
                                var sessionFilePattern = string.Format("*{0}", app.SessionFileExtension);

                                var containedSessions = watcher.GetContainedFiles(notification.FilePath, sessionFilePattern);

                                if (containedSessions != null)
                                {
                                    foreach (var containedFilePath in containedSessions)
                                    {
                                        // Contained files skip the extension and specific-file
                                        // checks; only the exclusion check in SessionFileAdded
                                        // applies to them.
                                        SessionFileAdded(containedFilePath);
                                    }
                                }
                            }

                            isRetrying = false;
                        }
                        catch (Exception ex)
                        {
                            isRetrying = true;
                            Thread.Sleep(250);
                            log.Warn("Error on directory created. Retrying after wait.", ex);
                        }
                    } while (isRetrying);
                    return;
                }
            }
            
            // Reached for plain files, or for any path when folder tracking is off.
            if (IsSessionFile(notification.FilePath) && IsIncludedSpecificFile(notification.FilePath))
            {
                SessionFileAdded(notification.FilePath, notification.Timestamp);
            }
        }

        /// <summary>
        /// Debounces adds per path. Example: adds at t=0 and t=0.5 s dispose the first timer, so
        /// OnRealAdd fires once, at about t=1.5 s.
        /// </summary>
        private void SessionFileAdded(string filePath, DateTime? timestamp = null)
        {
            if (IsPathExcluded(filePath))
            {
                log.InfoFormat("FILE WATCHER: Added file {0} excluded", filePath);
                return;
            }


            if (timestamp == null)
            {
                log.InfoFormat("FILE WATCHER: File Added, FILE: {0}", filePath);
            }
            else
            {
                log.InfoFormat("FILE WATCHER: File Added, FILE: {0} TIMESTAMP:{1}", filePath, ((DateTime)timestamp).ToUniversalTime().ToString("u"));
            }

            lock (this.pendingAddTimers)
            {
                Timer previousTimer;
                if (this.pendingAddTimers.TryGetValue(filePath, out previousTimer)) { previousTimer.Dispose(); }
                this.pendingAddTimers[filePath] = new Timer(OnRealAdd, filePath, (int)TimeSpan.FromSeconds(DEFAULT_ADDED_DELAY).TotalMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The base version only filters and logs. Overrides decide what a deletion means.
        /// </summary>
        protected virtual void FileDeleted(FileWatchingNotification obj)
        {
            if (!IsIncludedSpecificFile(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Deleted file {0} not included in specific file list", obj.FilePath);
                return;
            }

            if (!IsSessionFile(obj.FilePath)) { return; }

            if (IsPathExcluded(obj.FilePath))
            {
                log.InfoFormat("FILE WATCHER: Deleted file {0} excluded", obj.FilePath);
                return;
            }

            log.InfoFormat("FILE WATCHER: File Deleted, FILE: {0} TIMESTAMP:{1}", obj.FilePath, obj.Timestamp.ToUniversalTime().ToString("u"));
        }

        private void HandleError(FileWatchingException ex)
        {
            log.ErrorFormat("FILE WATCHER: MESSAGE: {0} INNER EXCEPTION: {1}", ex.Message, ex.InnerException);
        }

        private void OnRealAdd(object state)
        {
            // This runs both from the timer and directly from FileRenamed. Either way, the pending
            // timer for this file, if any, is disposed and cleared.
            var filePath = state as string;

            lock (this.pendingAddTimers)
            {
                Timer pendingTimer;
                if (filePath != null && this.pendingAddTimers.TryGetValue(filePath, out pendingTimer))
                {
                    pendingTimer.Dispose();
                    this.pendingAddTimers.Remove(filePath);
                }
            }

            // The pending entry is removed before this lock is taken, so a new add event for the
            // same path during a slow OnRealAddCore gets a fresh timer.
            lock (realAddLock)
            {
                OnRealAddCore(filePath);
            }
        }

        /// <summary>
        /// Subclass hook for a settled add. It always runs under realAddLock, one at a time across
        /// all instances.
        /// </summary>
        protected virtual bool OnRealAddCore(string filePath)
        {
            return true;
        }

        /// <summary>
        /// Path.GetExtension includes the leading dot and returns null only for a null path.
        /// </summary>
        protected bool IsSessionFile(string fullPath)
        {
            var ext = Path.GetExtension(fullPath);

            if (ext == null)
            {
                return false;
            }

            ext = ext.ToLower();

            return this.SessionFileExtensions.Contains(ext);
        }

        /// <summary>
        /// A folder watcher, or an empty list, lets every path through. Otherwise the incoming path
        /// must equal a stored full path, ignoring case, and the incoming path is not normalized
        /// first.
        /// </summary>
        protected bool IsIncludedSpecificFile(string fullPath)
        {
            if (this.IsJalsatroFolderWatcher)
            {
                return true;
            }

            if (!this.WatchedFiles.Any())
            {
                return true;
            }

            var included = this.WatchedFiles.Any(f => f.Equals(fullPath, StringComparison.CurrentCultureIgnoreCase));

            return included;
        }

        /// <summary>
        /// The first file added switches this watcher from accepting all files to accepting only
        /// listed ones. Relative paths resolve against the process's current directory.
        /// </summary>
        public void AddSpecificFileToWatch(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (IsJalsatroFolderWatcher)
            {
                return;
            }

            log.Info(string.Format("Adding {0} as specific file to watch in {1}", filePath, this.WatchedDirectory));

            lock (watchedFileLock)
            {
                var normalizedPath = Path.GetFullPath(filePath);

                if (!this.watchedFiles.Contains(normalizedPath))
                {
                    this.watchedFiles.Add(normalizedPath);
                }
            }
        }


        /// <summary>
        /// Paths are lowercased and duplicates are skipped. The lock is static, so this also blocks
        /// exclusion checks on other instances.
        /// </summary>
        protected void AddExclusions(params string[] paths)
        {
            lock (fileExclusionLock)
            {
                foreach (var path in paths)
                {
                    log.Info(string.Format("Adding {0} as as watch exclusion in {1}", path, this.WatchedDirectory));

                    var normalizedPath = path.ToLower();

                    if (!this.filePathExclusions.Contains(normalizedPath))
                    {
                        this.filePathExclusions.Add(normalizedPath);
                    }
                }
            }
        }

        /// <summary>
        /// Matching is done on the lowercased form. Paths not in the list are ignored.
        /// </summary>
        protected void RemoveExclusions(params string[] paths)
        {
            lock (fileExclusionLock)
            {
                foreach (var path in paths)
                {
                    this.filePathExclusions.Remove(path.ToLower());
                }
            }
        }

        /// <summary>
        /// Affects every watcher instance at once, including ones already running.
        /// </summary>
        protected static void AddGlobalExclusions(params string[] paths)
        {
            lock (fileExclusionLock)
            {
                foreach (var path in paths)
                {
                    var normalizedPath = path.ToLower();

                    if (!globalExclusions.Contains(normalizedPath))
                    {
                        globalExclusions.Add(normalizedPath);
                    }
                }
            }
        }

        protected static void RemoveGlobalExclusions(params string[] paths)
        {
            lock (fileExclusionLock)
            {
                foreach (var path in paths)
                {
                    globalExclusions.Remove(path.ToLower());
                }
            }
        }

        /// <summary>
        /// Combines the global and per-instance lists under the lock, so the lists cannot change
        /// during the check.
        /// </summary>
        protected bool IsPathExcluded(string path)
        {
            lock (fileExclusionLock)
            {
                return path.IsSubPathOfAny(globalExclusions.Union(this.filePathExclusions).Distinct());
            }
        }

        /// <summary>
        /// Unhooks the handlers before disposing the watcher so that no late event reaches this
        /// instance, then cancels the retry and the pending adds.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.watcher != null)
            {
                this.watcher.OnError -= this.HandleError;
                this.watcher.OnFileAdded -= this.FileAdded;
                this.watcher.OnFileRenamed -= this.FileRenamed;
                this.watcher.OnFileDeleted -= this.FileDeleted;
                this.watcher.OnFileModified -= this.FileModified;

                ((IDisposable)this.watcher).Dispose();
            }

            if (this.retryTimer != null)
            {
                this.retryTimer.Dispose();
                this.retryTimer = null;
            }

            StopPendingAdds();
        }

        /// <summary>
        /// Cancels the queued adds of every path. It is used by rename handling and by Dispose.
        /// </summary>
        private void StopPendingAdds()
        {
            lock (this.pendingAddTimers)
            {
                foreach (var pendingTimer in this.pendingAddTimers.Values) { pendingTimer.Dispose(); }
                this.pendingAddTimers.Clear();
            }
        }
    }
}
