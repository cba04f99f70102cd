/*
 * Keeps the application-wide list of active transfers (project uploads and downloads, sample and
 * plugin downloads), starts them, reacts to connection changes and raises Added, Started,
 * Completed and Removed events. New work goes through StartProcess, which records the process
 * under _transferSetLock, initializes it, optionally takes priority and hands it to Run. Run
 * executes the process asynchronously, re-runs it while its status is Continue, and removes it
 * only when it succeeds. Project uploads and downloads requested through the public entry points
 * are persisted by the state managers first, so StartAllSavedTransfers can reload them later;
 * Remove deletes those records. Leaving the Normal display status pauses queued work and suspends
 * transfers, and returning to Normal runs idle transfers again.
 */
namespace Jalsatro.WinClient.Business
{
    #region Namespaces

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;

    using log4net;

    using CommonServiceLocator;

    using Jalsatro.Api.Models;
    using Jalsatro.Applications;
    using Jalsatro.Extensions;
    using Jalsatro.Interfaces;
    using Jalsatro.Messages;
    using Jalsatro.Network;
    using Jalsatro.WinClient.Business.Processes;
    using Jalsatro.WinClient.Business.Simulation;

    #endregion

    public class TransferManager
    {
        #region Static Fields

        protected static readonly ILog Log = LogManager.GetLogger("TransferManager");

        /// <summary>
        /// When set, the singleton is constructed on this context rather than on whichever thread
        /// first reads Instance.
        /// </summary>
        private static SynchronizationContext _uiContext;

        private static TransferManager _instance;

        #endregion

        #region Fields

        private readonly ProcessFactory _factory;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Lazily created singleton. If a UI context is known and the caller is on another context,
        /// construction is marshalled there synchronously through Send. If that throws, or no
        /// context is set, the instance is built on the calling thread instead.
        /// </summary>
        public static TransferManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    try
                    {
                        if (_uiContext != null && _uiContext != SynchronizationContext.Current)
                        {
                            _uiContext.Send(_ => _instance = new TransferManager(), null);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(Log, "Creating UI context instance", ex);
                    }

                    // Covers both the Send failure and the case where no marshalling was
                    // attempted.
                    if (_instance == null)
                    {
                        _instance = new TransferManager();
                    }
                }

                return _instance;
            }
        }

        #endregion

        #region Public Events

        public event EventHandler<TransferManagerEventArgs> Added;

        public event EventHandler<TransferManagerEventArgs> Removed;

        public event EventHandler<TransferManagerEventArgs> Started;

        public event EventHandler<TransferManagerEventArgs> Completed;

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns a copied array, so callers can enumerate it while transfers are added or
        /// removed.
        /// </summary>
        public IEnumerable<ICompositeProcess> ActiveTransfers => this._activeTransfers.ToArray();

        public bool HasActiveTransfers
        {
            get
            {
                lock (this._transferSetLock)
                {
                    return this._activeTransfers.Any();
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolved from the factory on first access and cached, so replacing the factory delegate
        /// later has no effect on this instance.
        /// </summary>
        private ProcessStateManager<DownloadProjectData> DownloadStateManager
        {
            get
            {
                if (this._downloadStateManager == null)
                {
                    this._downloadStateManager = this._factory.GetDownloadStateManager.Invoke();
                }

                return this._downloadStateManager;
            }
        }

        private ProcessStateManager<UploadProjectData> UploadStateManager
        {
            get
            {
                if (this._uploadStateManager == null)
                {
                    this._uploadStateManager = this._factory.GetUploadStateManager.Invoke();
                }

                return this._uploadStateManager;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Resolves the ProcessFactory through the service locator, so a registration must exist
        /// before the singleton is first created.
        /// </summary>
        protected TransferManager()
            : this(ServiceLocator.Current.GetInstance<ProcessFactory>())
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// Every read or change of this list is wrapped in _transferSetLock, except the array copy
        /// in ActiveTransfers.
        /// </summary>
        private readonly List<ICompositeProcess> _activeTransfers = new List<ICompositeProcess>();

        private ProcessStateManager<DownloadProjectData> _downloadStateManager;

        private object _transferSetLock = new object();

        private ProcessStateManager<UploadProjectData> _uploadStateManager;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Stores the context used by Instance. If no instance exists yet, it is created
        /// immediately on the calling thread, so later Instance reads no longer marshal anything.
        /// </summary>
        public static void SetUiContext(SynchronizationContext uiContext)
        {
            _uiContext = uiContext;

            // Create the instance if needed
            if (_instance == null)
            {
                _instance = new TransferManager();
            }
        }

        /// <summary>
        /// Queues a project download unless the client is on hold or an identical download (same
        /// user, project and revision) is already active; both cases return false. On hold, the
        /// user is asked to resume, and the retry passed along always uses priority true, whatever
        /// isPriority was.
        /// </summary>
        public bool Download(
            string username,
            Guid projectUuid,
            Guid revisionUuid,
            AudioProjectType projectType,
            bool isPriority = true)
        {
            if (!CheckSyncState(() => this.Download(username, projectUuid, revisionUuid, projectType, true)))
            {
                return false;
            }

            // Existing process
            lock (_transferSetLock)
            {
                var existing = this._activeTransfers.OfType<DownloadProjectProcess>()
                        .FirstOrDefault(proc => DownloadMatches(proc.Data, username, projectUuid, revisionUuid));
                if (existing != null)
                {
                    return false;
                }
            }

            // The record is persisted before the process starts, so it survives a crash even if
            // startup fails.
            var data = new DownloadProjectData(true)
            {
                CurrentUserName = username,
                ProjectUuid = projectUuid,
                RevisionUuid = revisionUuid,
                ProjectType = projectType
            };

            // Save the state of the queued operation
            //   So it can be reloaded any time the application crashes or is stopped
            this.DownloadStateManager.SaveOperation(data, true);

            return this.Download(data, isPriority);
        }

        /// <summary>
        /// When a sample process whose queue is still running exists, the new hashes are appended
        /// to it and no new process is created. Otherwise one process is built for the whole list
        /// and started with priority.
        /// </summary>
        public bool DownloadSamples(List<PremiumSample> samples)
        {
            lock (this._transferSetLock)
            {
                var process = this._activeTransfers.OfType<DownloadSampleProcess>().FirstOrDefault(p => p.IsQueueRunning);
                if (process != null)
                {
                    process.AddSamples(samples.Select(s => s.FileHash));
                    return true;
                }
            }

            var collectionData = new DownloadSampleCollectionData
            {
                SampleDatas =
                                                                 samples.Select(
                                                                     s => new DownloadSampleData(s.FileHash)).ToList()
            };

            var newProcess = this._factory.GetDownloadSampleProcess.Invoke(collectionData);

            return this.StartProcess(newProcess, true);
        }

        public bool DownloadPlugin(Uri installUrl)
        {
            var data = new DownloadPluginData(true) { PluginUri = installUrl };
            var process = this._factory.GetDownloadPluginProcess.Invoke(data);

            return this.StartProcess(process, true);
        }

        /// <summary>
        /// Remove a transfer process from the active transfers and from the persisted store
        /// </summary>
        /// <param name="process">process to stop and remove</param>
        /// <param name="force">remove even if process is still running</param>
        /// <returns>true if removed succesfully</returns>
        public bool Remove(ICompositeProcess process, bool force = false)
        {
            if (process == null)
            {
                return false;
            }

            // Without force, a running process is left alone and nothing is removed.
            if (!force && process.IsRunning)
            {
                return false;
            }

            // Remove the persisted record, if any
            this.DownloadStateManager.RemoveOperation(process.GetData() as DownloadProjectData);
            this.UploadStateManager.RemoveOperation(process.GetData() as UploadProjectData);

            // Remove the process from the manager
            lock (this._transferSetLock)
            {
                if (!this._activeTransfers.Remove(process))
                {
                    return false;
                }
            }

            process.Cleanup();

            this.OnRemoved(process, force);
            return true;
        }

        /// <summary>
        /// Re-runs a stopped process that is still in the active list, for example one left behind
        /// after failing. It takes priority again and asks the client to leave hold before running.
        /// </summary>
        public bool Restart(ICompositeProcess process)
        {
            if (process == null)
            {
                return false;
            }

            if (process.IsRunning)
            {
                return false;
            }

            lock (this._transferSetLock)
            {
                if (!this._activeTransfers.Contains(process))
                {
                    return false;
                }
            }

            PriorityManager.TakePriority(process);
            BringOnline();

            this.Run(process);
            return true;
        }

        /// <summary>
        /// Uploads are restarted before downloads. ReloadedRemoved is attached afterwards so the
        /// persisted queues are wiped once the list next becomes empty.
        /// </summary>
        public void StartAllSavedTransfers()
        {
            this.StartSavedUploads();
            this.StartSavedDownloads();
            this.Removed += this.ReloadedRemoved;
        }

        /// <summary>
        /// Waits for all current conflicting uploads to process
        /// </summary>
        /// <param name="notify">notify called with file name, when no conflicts are found (or all complete - unless solved earlier), to provide a means for overriding wait</param>
        /// <returns>can continue - (all completed normally, not solved by notify override)</returns>
        public async Task<bool> WaitForUploadCompletion(Guid projectUuid, Action<string, Action> notify, int timeoutMs = -1)
        {
            // The list is copied under the lock so the filtering below and the later waiting
            // happen without holding it.
            List<UploadProjectProcess> uploads;
            lock (this._transferSetLock)
            {
                uploads = this._activeTransfers.OfType<UploadProjectProcess>().ToList();
            }

            // Check for conflicting uploads, get names to notify UI
            var matchingUploads =
                uploads.Where(qc =>
                    qc.Data.ProjectUuid == projectUuid && qc.Status != CompletionStatus.Completed).ToList();
            if (!matchingUploads.Any())
            {
                return true;
            }

            Log.DebugFormat("Download requested matching {0} active uploads.", matchingUploads.Count);

            // Register complete event
            var toFinish = matchingUploads.Count;
            var continueSource = new TaskCompletionSource<object>();
            EventHandler<TransferManagerEventArgs> completed = (s, e) =>
            {
                if (!matchingUploads.Contains(e.Process))
                {
                    return;
                }

                if (--toFinish == 0)
                {
                    Log.DebugFormat("Last conflicting upload for {0} completed.", projectUuid);
                    continueSource.TrySetResult(null);
                }
            };
            this.Removed += completed;

            // Override to ignore remaining uploads
            if (notify != null)
            {
                // The UI receives the first matching upload's project name and an action that ends
                // the wait at once; taking that override also makes this method return true.
                notify(
                    matchingUploads.First().ProjectName,
                    () =>
                        {
                            Log.DebugFormat("Override requested of conflicting upload for {0}.", projectUuid);
                            continueSource.TrySetResult(null);
                        });
            }

            // With a positive timeout, the method returns false only if neither the last removal
            // nor the override happened in time. The handler is detached either way. For example,
            // 5000 ms is logged as 5s.
            if (timeoutMs > 0)
            {
                await Task.WhenAny(continueSource.Task, Task.Delay(timeoutMs));
                this.Removed -= completed;
                var timedOut = !continueSource.Task.IsCompleted;
                if (timedOut)
                {
                    Log.DebugFormat(
                        "Download time out {1}s waiting for conflicting upload for {0}.",
                        projectUuid,
                        timeoutMs / 1000);
                }

                return !timedOut;
            }

            // A timeout of zero or less waits with no limit and always returns true.
            await continueSource.Task;
            this.Removed -= completed;
            return true;
        }

        #endregion

        #region Methods

        protected virtual void OnAdded(ICompositeProcess process)
        {
            var handler = this.Added;
            if (handler != null)
            {
                handler(this, new TransferManagerEventArgs { Process = process });
            }
        }

        protected virtual void OnRemoved(ICompositeProcess process, bool force)
        {
            var handler = this.Removed;
            if (handler != null)
            {
                handler(this, new TransferManagerEventArgs { Process = process, Forced = force });
            }
        }

        protected virtual void OnCompleted(ICompositeProcess process)
        {
            var handler = this.Completed;
            if (handler != null)
            {
                handler(this, new TransferManagerEventArgs { Process = process });
            }
        }

        protected virtual void OnStarted(ICompositeProcess process)
        {
            if (this.Started != null)
            {
                this.Started(this, new TransferManagerEventArgs { Process = process });
            }
        }

        #endregion

        /// <summary>
        /// Subscribes to connection state changes for the lifetime of the instance; the factory
        /// supplies all processes and state managers.
        /// </summary>
        public TransferManager(ProcessFactory factory)
        {
            this._factory = factory;
            ClientConnectionManager.Instance.StateChanged += this.ConnectionStateChanged;
        }

        #region Methods

        #region Transfer Event Handlers

        /// <summary>
        /// Normal status runs every transfer that is not running, newest CreationTime first. ToList
        /// takes a snapshot so Run's callbacks, which may remove entries, do not change the
        /// sequence being enumerated. Any other status pauses and dequeues queue entries whose
        /// PriorityId belongs to an active transfer, then suspends all transfers.
        /// </summary>
        private void ConnectionStateChanged(ClientState state)
        {
            if (state.Status == DisplayStatus.Normal)
            {
                lock (this._transferSetLock)
                {
                    foreach (var p in this._activeTransfers.OrderByDescending(cp => cp.GetData().CreationTime).ToList())
                    {
                        if (!p.IsRunning)
                        {
                            this.Run(p);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // Holding the queue while it is inspected and edited, then Resume in finally,
                    // keeps the queue from staying held if pausing or suspending throws.
                    QueueManager.Instance.Hold();
                    lock (this._transferSetLock)
                    {
                        var ids = this._activeTransfers.Select(t => t.PriorityId).Distinct().ToList();

                        // Pause any queued transfers
                        foreach (
                            var qc in QueueManager.Instance.Peek().Where(qc => ids.Contains(qc.PriorityId)).ToList())
                        {
                            qc.Pause();
                        }

                        var queuedIds = QueueManager.Instance.Queue.Where(qc => ids.Contains(qc.PriorityId)).ToList();
                        QueueManager.Instance.Remove(queuedIds);

                        // suspend transfers
                        foreach (var activeTransfer in this._activeTransfers)
                        {
                            activeTransfer.Suspend();
                        }
                    }
                }
                finally
                {
                    QueueManager.Instance.Resume(false);
                }
            }
        }

        /// <summary>
        /// Does nothing for null or already running processes. While the client is on hold, the
        /// process is suspended instead of executed; the return to Normal status runs it later.
        /// </summary>
        private void Run(ICompositeProcess process)
        {
            if (process == null || process.IsRunning)
            {
                return;
            }

            if (ClientConnectionManager.Instance.IsOnHold)
            {
                process.Suspend();
                return;
            }

            LogHelper.LogOnError(
                process.ExecuteAsync().ContinueWith(
                    t =>
                        {
                            // A cancelled or faulted task counts as failure; only a completed
                            // task's own result can mean success.
                            var success = t.IsCanceled ? false : (t.IsFaulted ? false : t.Result);

                            // Need to keep trying to complete
                            if (process.Status == CompletionStatus.Continue)
                            {
                                this.Run(process);
                                return;
                            }

                            this.OnCompleted(process);

                            // Success? Then remove. Requirement is to leave it there if something went wrong.
                            if (success)
                            {
                                LogHelper.AppEvent(Log, "Removing transfer for {0}", process.ProjectName);
                                // Remove is called without force, so it also deletes the persisted
                                // record. Failed transfers keep both their list entry and their
                                // record, and can be restarted.
                                this.Remove(process);
                            }

                            PriorityManager.ReleasePriority(process);
                        }),
                Log,
                "Process completion");

            // Raised right after execution is scheduled, not when it finishes.
            this.OnStarted(process);
        }

        #endregion

        #region Private Methods

        private bool Upload(UploadProjectData data)
        {
            var process = this._factory.GetUploadProcess.Invoke(data);
            // Lets the process persist its own progress through the upload state manager whenever
            // it calls SaveData.
            process.SaveData = () => this.UploadStateManager.UpdateOperation(process.Data);

            return this.StartProcess(process, false);
        }

        /// <summary>
        /// Persists the upload record before starting it. Uploads never take priority.
        /// </summary>
        public bool Upload(string filePath)
        {
            var data = new UploadProjectData(filePath);

            // Save the state of the queued operation
            //   So it can be reloaded any time the application crashes or is stopped
            this.UploadStateManager.SaveOperation(data, true);

            return this.Upload(data);
        }

        private static bool DownloadMatches(DownloadProjectData procData, DownloadProjectData compareData)
        {
            return DownloadMatches(procData, compareData.CurrentUserName, compareData.ProjectUuid, compareData.RevisionUuid);
        }

        /// <summary>
        /// Two downloads are the same only when user name, project and revision all match; project
        /// type is not compared.
        /// </summary>
        private static bool DownloadMatches(DownloadProjectData procData, string username, Guid projectUuid, Guid revisionUuid)
        {
            return procData.CurrentUserName == username &&
                   procData.ProjectUuid == projectUuid && procData.RevisionUuid == revisionUuid;
        }

        private bool Download(DownloadProjectData data, bool priority)
        {
            var process = this._factory.GetDownloadProcess.Invoke(data);

            return this.StartProcess(process, priority);
        }

        /// <summary>
        /// The process is listed before Initialize, so it is already visible to lookups and to
        /// Remove while it sets up. Added fires after priority is taken, and Run follows. The
        /// method always returns true.
        /// </summary>
        private bool StartProcess<T>(T process, bool usePriority = false)
            where T : ICompositeProcess
        {
            // Add to the running transfers
            lock (_transferSetLock)
            {
                _activeTransfers.Add(process);
            }

            process.Initialize();

            // Add to the job priority queue
            if (usePriority)
            {
                PriorityManager.TakePriority(process);
            }

            // Fire event after priority check
            this.OnAdded(process);

            // Start the process
            this.Run(process);
            return true;
        }

        private void StartSavedUploads()
        {
            // Saved uploads are restarted oldest first. An upload whose source project file no
            // longer exists is skipped, but its record is kept.
            foreach (var upload in this.UploadStateManager.LoadOperations().OrderBy(pd => pd.CreationTime))
            {
                // Upload re-enters _transferSetLock through StartProcess; C# lock is re-entrant on
                // the same thread, so this does not deadlock.
                lock (this._transferSetLock)
                {
                    if (
                        this._activeTransfers.Any(p => p.GetData().Id == upload.Id)
                        || !File.Exists(upload.SourceProjectFilePath))
                    {
                        continue;
                    }

                    this.Upload(upload);
                }
            }
        }

        /// <summary>
        /// Reloads persisted downloads oldest first without priority. Records for project types
        /// that are not supported and records duplicating an active download are deleted. Records
        /// whose Id is already active are only skipped.
        /// </summary>
        private void StartSavedDownloads()
        {
            foreach (var download in this.DownloadStateManager.LoadOperations().OrderBy(pd => pd.CreationTime))
            {
                lock (this._transferSetLock)
                {
                    // Remove unsupported projects (were running in Pro)
                    if (!ExternalProcess.ProjectIsSupported(download.ProjectType))
                    {
                        this.DownloadStateManager.RemoveOperation(download);
                        continue;
                    }

                    // Was other project running?
                    if (this._activeTransfers.Any(p => p.GetData().Id == download.Id))
                    {
                        continue;
                    }

                    var duplicate =
                        this._activeTransfers.OfType<DownloadProjectProcess>()
                            .Any(proc => DownloadMatches(proc.Data, download));
                    if (duplicate)
                    {
                        this.DownloadStateManager.RemoveOperation(download);
                        continue;
                    }

                    this.Download(download, false);
                }
            }
        }

        /// <summary>
        /// Runs after each removal until the active list is empty, then clears both persisted
        /// queues and unsubscribes itself, so the cleanup happens at most once per
        /// StartAllSavedTransfers call.
        /// </summary>
        private void ReloadedRemoved(object sender, TransferManagerEventArgs e)
        {
            bool zeroProcesses = false;

            lock (this._transferSetLock)
            {
                zeroProcesses = !this._activeTransfers.Any();
            }

            if (zeroProcesses)
            {
                this.DownloadStateManager.CleanupAllPersistedQueue();
                this.UploadStateManager.CleanupAllPersistedQueue();

                // Only clean up once
                this.Removed -= this.ReloadedRemoved;
            }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Returns true at once when not on hold. Otherwise it broadcasts a yes/no query and
        /// returns false; a yes answer brings the client online and calls retry, which repeats the
        /// whole request.
        /// </summary>
        private static bool CheckSyncState(Action retry)
        {
            if (!ClientConnectionManager.Instance.IsOnHold)
            {
                return true;
            }

            MediatorFactory.GetMediator().BroadcastMessage(
                new GenericQueryMessage(
                    resume =>
                        {
                            if (resume)
                            {
                                BringOnline();
                                retry();
                            }
                        },
                    "Jalsatro syncing is currently paused. Would you like to resume and start downloading?"));

            return false;
        }

        /// <summary>
        /// Broadcasting a Normal state is what takes the client off hold. Nothing is sent when not
        /// on hold.
        /// </summary>
        private static void BringOnline()
        {
            if (ClientConnectionManager.Instance.IsOnHold)
            {
                MediatorFactory.GetMediator().BroadcastMessage(
                    new ClientState
                        {
                            Status = DisplayStatus.Normal
                        });
            }
        }

        #endregion

        /// <summary>
        /// Starts a simulated upload without priority. The empty SaveData means nothing is
        /// persisted for it.
        /// </summary>
        public bool SimulateUpload(bool unsynced = false)
        {
            var process = new SimulationUploadProcess(unsynced);
            process.SaveData = () => { };

            return this.StartProcess(process, false);
        }

        /// <summary>
        /// Goes through the same hold check as real downloads and starts with priority.
        /// </summary>
        public bool SimulateDownload(bool small)
        {
            if (!CheckSyncState(() => this.SimulateDownload(small)))
            {
                return false;
            }

            var process = new SimulationDownloadProcess(small);
            return this.StartProcess(process, true);
        }
    }

    /// <summary>
    /// Carries the affected process; Forced is set only by OnRemoved and stays false for the other
    /// events.
    /// </summary>
    public class TransferManagerEventArgs : EventArgs
    {
        #region Public Properties

        public ICompositeProcess Process { get; set; }

        public bool Forced { get; set; }

        #endregion

        public TransferManagerEventArgs()
        {
        }

        /// <summary>
        /// Hides EventArgs.Empty with an instance of this type whose Process is null.
        /// </summary>
        public new static readonly TransferManagerEventArgs Empty = new TransferManagerEventArgs();
    }
}
