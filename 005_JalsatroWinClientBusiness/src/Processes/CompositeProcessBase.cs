/*
 * Runs one long-lived client process over a ProcessData payload; a subclass supplies DoWorkAsync
 * and Cleanup. ExecuteAsync sets the running flags and turns a false result or an exception into a
 * Failed status. It then always runs FinalizeWork, which disposes the disk-space checker. Suspend
 * and Cancel both trigger the shared cancellation source: Suspend clears Status so the run can
 * resume later, while Cancel records Cancelled. Progress lives on CurrentStage, and every update
 * raises ProgressChanged; the disk check may query the user through the mediator and retry after
 * their answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Courier;
using CommonServiceLocator;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.Messages;

namespace Jalsatro.WinClient.Business.Processes
{
    public abstract class CompositeProcessBase<T> : ICompositeProcess, IPrioritizable, System.ComponentModel.INotifyPropertyChanged where T : ProcessData
    {
        private AudioProjectType _projectType;
        private string _projectName;
        private IApiClient _apiClient;
        private IApplicationState _appState;

        protected CompositeProcessBase()
        {
            // The data constructor chains here through this(), so every instance gets its mediator
            // before Data is assigned.
            mediator = MediatorFactory.GetMediator();
        }

        public T Data { get; private set; }
        public CompletionStatus? Status { get; protected set; }
        public event Action ProgressChanged = () => { };

        /// <summary>
        /// Keyed by the payload's Id; HasPriority asks PriorityManager whether this Id is the
        /// current priority.
        /// </summary>
        public string PriorityId { get { return Data.Id; } }
        /// <summary>
        /// Subclasses fill this list; the parameterless CheckAvailableDiskSpaceAsync checks disk
        /// space against these sizes.
        /// </summary>
        protected readonly List<long> finalFileSizes = new List<long>();

        /// <summary>
        /// Holds at most 10 timed byte counts spaced more than 500 ms apart, from which
        /// AddDataRateSample computes the transfer rate.
        /// </summary>
        protected readonly Queue<DataRateSample> _samples = new Queue<DataRateSample>();
        /// <summary>
        /// Suspend and Cancel both call Cancel on this source, and subclasses can observe it during
        /// DoWorkAsync.
        /// </summary>
        protected CancellationTokenSource _cancel = new CancellationTokenSource();
        protected readonly object _progressLock = new object();

        protected abstract Task<bool> DoWorkAsync();

        // cleanup any temporary files
        public abstract void Cleanup();
        private readonly Mediator mediator;

        protected LocalDiskSpace diskCheck;
        private ProjectsBusiness _projectsBusiness;
        protected ILog Log;

        /// <summary>
        /// Resolved from the service locator on first access and cached; ApiClient and AppState
        /// follow the same pattern.
        /// </summary>
        protected ProjectsBusiness Business
        {
            get
            {
                if (_projectsBusiness == null)
                {
                    _projectsBusiness = ServiceLocator.Current.GetInstance<ProjectsBusiness>();
                }
                return _projectsBusiness;
            }
        }
        public LocalProject ProjectData { get; protected set; }
        public string ProjectName
        {
            get { return _projectName; }
            protected set
            {
                if (_projectName == value)
                {
                    return;
                }
                _projectName = value;
                OnPropertyChanged();
            }
        }

        public AudioProjectType ProjectType
        {
            get { return _projectType; }
            protected set
            {
                if (_projectType == value)
                {
                    return;
                }
                _projectType = value;
                OnPropertyChanged();
            }
        }

        public bool IsRunning { get; protected set; }
        private bool _isSuspended;

        public bool IsSuspended
        {
            get { return _isSuspended; }
            set
            {
                if (_isSuspended == value)
                {
                    return;
                }
                _isSuspended = value;
                OnPropertyChanged();
            }
        }

        protected IApiClient ApiClient
        {
            get
            {
                if (_apiClient == null) _apiClient = ServiceLocator.Current.GetInstance<IApiClient>();
                return _apiClient;
            }
        }

        protected IApplicationState AppState
        {
            get
            {
                if (_appState == null) _appState = ServiceLocator.Current.GetInstance<IApplicationState>();
                return _appState;
            }
        }

        protected virtual bool IsLive { get { return true; } }
        private bool _finishedWithWarning;

        public bool FinishedWithWarning
        {
            get { return _finishedWithWarning; }
            set
            {
                if (_finishedWithWarning == value)
                {
                    return;
                }
                _finishedWithWarning = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The logger is named after the concrete subclass type, and the first stage is a
        /// determinate, non-queued "Working".
        /// </summary>
        protected CompositeProcessBase(T data) : this()
        {
            Log = LogManager.GetLogger(this.GetType().Name);
            Data = data;
            CurrentStage = new ExecutionStage(false, false) {Text = "Working"};
        }

        /// <summary>
        /// Creates the disk checker that FinalizeWork disposes after each run;
        /// CheckAvailableDiskSpaceAsync recreates it if it is null.
        /// </summary>
        public virtual void Initialize()
        {
            Data.Initialize();
            diskCheck = new LocalDiskSpace();
        }

        public ProcessData GetData()
        {
            return Data;
        }

        public bool HasPriority()
        {
            return PriorityManager.IsCurrentPriority(PriorityId);
        }

        public async Task<bool> ExecuteAsync()
        {
            IsSuspended = false;
            IsRunning = true;
            // Resetting the last logged value lets UpdateProgress log again from the start of this
            // run.
            _lastReportedProgress = 0;

            try
            {
                var success = await DoWorkAsync();
                if (!success)
                {
                    // A false result becomes Failed only when the subclass set no status and the
                    // run was not paused. Suspend clears Status and Cancel sets Cancelled, so
                    // neither is overwritten here.
                    if (!Status.HasValue && !IsSuspended) Status = CompletionStatus.Failed;
                }

                return success;
            }
            catch (Exception ex)
            {
                Log.Error("Process failed", ex);
                // An existing status is kept here as well, so a cancelled run whose work throws
                // stays Cancelled.
                if(!Status.HasValue) Status = CompletionStatus.Failed;
                return false;
            }
            finally
            {
                IsRunning = false;
                // Finalization errors are logged and swallowed so they do not replace the returned
                // result or the original failure.
                try
                {
                    this.FinalizeWork();
                }
                catch (Exception ex)
                {
                    Log.Error("Error in Process finalization. " + this.PriorityId, ex);
                }
            }
        }

        protected virtual void FinalizeWork()
        { 
            if (diskCheck != null)
            {
                diskCheck.Dispose();
                diskCheck = null;
            }
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public virtual void Suspend()
        {
            // IsSuspended is set before cancelling, so when DoWorkAsync returns false,
            // ExecuteAsync leaves Status null instead of marking the run Failed.
            IsSuspended = true;
            if (_cancel != null)
            {
                _cancel.Cancel();
            }
            IsRunning = false;
            Status = null;
            BeginExecutionStage("Paused", false, true);
        }

        public virtual void Cancel()
        {
            IsSuspended = false;
            // Status is set before the token fires, so ExecuteAsync sees Cancelled already present
            // and keeps it.
            Status = CompletionStatus.Cancelled;
            if (_cancel != null)
            {
                _cancel.Cancel();
            }
            IsRunning = false;
            BeginExecutionStage("", false, false);
        }

        public virtual void PriorityChanged(bool hasPriority) {}
        private ExecutionStage _currentStage;

        public ExecutionStage CurrentStage
        {
            get { return _currentStage; }
            private set
            {
                // This is a reference comparison; BeginExecutionStage always creates a new stage,
                // so starting a stage always raises PropertyChanged.
                if (_currentStage == value) return;
                _currentStage = value;
                OnPropertyChanged();
            }
        }

        protected virtual void OnProgressChanged()
        {
            ProgressChanged();
        }

        private double _lastReportedProgress;

        protected virtual void UpdateProgress(double progress = Double.NaN)
        {
            if (!Double.IsNaN(progress))
                CurrentStage.ProgressPercentage = progress;

            // Logging is throttled, but ProgressChanged still fires on every call. A value is
            // logged when it rises more than 0.1 above the last logged value or drops below it.
            // For example, with 5.0 last logged, 5.05 is skipped, 5.2 is logged, and a later 3.0
            // is logged as a drop.
            if (CurrentStage.ProgressPercentage > _lastReportedProgress + .1 || _lastReportedProgress > CurrentStage.ProgressPercentage)
            {
                _lastReportedProgress = CurrentStage.ProgressPercentage;
                Log.DebugFormat("Total Progress for {1}: {0}", CurrentStage.ProgressPercentage, CurrentStage.Text);
            }

            OnProgressChanged();
        }

        protected void BeginExecutionStage(string stageText, bool indeterminate = false, bool isQueued = false)
        {
            this.CurrentStage = new ExecutionStage(indeterminate, isQueued) { Text = stageText };
            OnProgressChanged();
        }

        protected double AddDataRateSample(double bytesReceived)
        {
            var time = DateTime.Now;
            try
            {
                // A sample taken 500 ms or less after the newest one is ignored and returns -1; -1
                // also signals an exception while computing the rate.
                if (_samples.Any() &&
                    time.Subtract(_samples.Max(s => s.Time)).TotalMilliseconds <= 500)
                    return -1;
                _samples.Enqueue(new DataRateSample(time, bytesReceived));
                if (_samples.Count > 10) _samples.Dequeue();
                return _samples.GetCurrentTransferRate();
            }
            catch (Exception rateException)
            {
                LogHelper.ExceptionHandled(this.Log, "Transfer rate calc", rateException);
            }
            return -1;
        }

        public async Task<bool> CheckAvailableDiskSpaceAsync()
        {
            return await this.CheckAvailableDiskSpaceAsync(finalFileSizes);    
        }

        public async Task<bool> CheckAvailableDiskSpaceAsync(IEnumerable<long> fileSizes)
        {
            if (diskCheck == null)
            {
                this.diskCheck = new LocalDiskSpace();
            }
            diskCheck.Clear();
            // The user folder's drive must hold every file at once, so an empty list gives 0. The
            // temp folder only needs the four largest. For sizes 5, 3, 9, 1 and 7, the user drive
            // needs 25 and the temp folder needs 9+7+5+3 = 24.
            diskCheck.AddBytesToCheck(JalsatroDirectory.GetCurrentUserDir(), fileSizes.DefaultIfEmpty().Sum());
            var amountInTemp = fileSizes.OrderByDescending(a => a).Take(Math.Min(4, fileSizes.Count())).Sum();
            diskCheck.AddBytesToCheck(TempFileManager.Instance.DataFolder, amountInTemp);

            var driveTest = diskCheck.GetOverCapacityDrives().ToList();
            if (driveTest.Any())
            {
                try
                {
                    var userFolderDrive = new DriveInfo(Directory.GetDirectoryRoot(JalsatroDirectory.GetCurrentUserDir()));
                    // An over-capacity drive other than the user folder's drive cannot be resolved
                    // by the user query, so it aborts with a message and returns false.
                    var otherDrives = driveTest.Where(di => di.Name != userFolderDrive.Name).ToList();
                    if (otherDrives.Any())
                    {
                        var messageText = string.Format("Insufficient space is available on {0} to download.", string.Join(",", otherDrives.Select(di => di.Name)));
                        mediator.BroadcastMessage(new GenericQueryMessage((_) => { }, messageText));
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // If the drive lookup throws, the error is logged and the check falls through
                    // to the low-space query.
                    LogHelper.ExceptionHandled(this.Log, "Download disk check", e);
                }
                var sizeNeeded = diskCheck.GetSizeDiffForDrive(JalsatroDirectory.GetCurrentUserDir());
                // The TaskCompletionSource turns the mediator's callback into an awaitable answer,
                // and TrySetResult ignores any answers after the first.
                var continuationSource = new TaskCompletionSource<bool>();
                var msg = new LowDiskSpaceQueryMessage(r => continuationSource.TrySetResult(r), "Not enough disk space is available to download this project.", this)
                          {SpaceNeeded = sizeNeeded, ProjectName = ProjectName};
                mediator.BroadcastMessage(msg);
                var result = await continuationSource.Task;
                // An accepted query reruns the whole check, so this repeats until space suffices
                // or the user declines.
                return result && await CheckAvailableDiskSpaceAsync(fileSizes);
            }
            return true;
        }
    }
}
