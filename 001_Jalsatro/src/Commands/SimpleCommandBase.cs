using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Interfaces;
using Jalsatro.State;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Base class for most implementations of IQueuedCommand for general purpose background execution. Provides
    /// the basic operations for monitoring execution, adjusting priority in the queue, and terminating and pausing
    /// execution.
    /// </summary>
    /// <remarks>
    /// Use <see cref="CommandDecorator"/> to extend the behavior of runnable component command classes. Decorators
    /// are useful to adapt behavior for an application or to provide more complex logic for determining the completion
    /// of execution in a composite command.
    /// </remarks>
    public abstract class SimpleCommandBase : IQueuedCommand
    {
        protected readonly ILog Log;    // Is protected to allow this to be part of the public implementation
        
        protected readonly string _logId;
        private readonly TaskCompletionSource<CompletionStatus> _completionSource;
        protected readonly CancellationTokenSource _cancel;

        /// <summary>
        /// Method is tagged async by Visual Studio. Awaitable calls should be used in the execution path
        /// as well as code that checks the status of the CancellationToken. If cancelled, throw an OperationCanceledException
        /// or call CancelationToken.StopOnCancel
        /// </summary>
        public abstract Task ExecuteAsync();

        /// <summary>
        /// Returns whether the command's operations are represented by a downloading, uploading, or unknown (cleanup) transfer.
        /// </summary>
        public abstract TransferDirection Direction { get; }

        public Task<CompletionStatus> Completed => _completionSource.Task;

        /// <summary>
        /// Holds the current state of the command's execution. Only MD and command internals should write to this property.
        /// </summary>
        public QueuedCommandState State { get; protected set; }

        private static string GetLogId() 
        {
            // Takes the time of day in ticks as hex, so ids repeat across days and can collide for
            // commands created within the same tick.
            var current = DateTime.Now.TimeOfDay.Ticks.ToString("X");

            // Four hex digits or fewer cannot be split into two four-digit halves, so the raw
            // value is used.
            if (current.Length <= 4) {
                return current;
            }

            try {

                // Keeps only the last eight hex digits; e.g. "1A2B3C4D5E" becomes "2B3C4D5E",
                // giving "2B3C-4D5E".
                var hexHost = current.Length <= 8 ? current : current.Substring(current.Length - 8, 8);
                return $"{hexHost.Substring(0, 4)}-{hexHost.Substring(hexHost.Length - 4)}";
            }
            catch (Exception) {
                return current;
            }
        }

        protected SimpleCommandBase()
        {
            _logId = GetLogId();
            _completionSource = new TaskCompletionSource<CompletionStatus>();
            _cancel = new CancellationTokenSource();

            // The logger is named after the runtime type, so entries show the derived command
            // class rather than this base.
            Log = LogManager.GetLogger(GetType().Name);

            State = QueuedCommandState.Created;
        }

        public void Queued()
        {
            State = QueuedCommandState.Queued;

            OnQueued();
        }

        #region Methods designed for override (ie: polymorphic allowed)

        /// <summary>
        /// Indicates the command has been queued, and is in the pending state.
        /// </summary>
        protected virtual void OnQueued() { }

        /// <summary>
        /// Indicates the command is in the active queue, about to be started.
        /// </summary>
        protected virtual void OnActivated() { }

        /// <summary>
        /// Indicates the command has completed successfully. Is not called if notification has occurred for
        /// OnCancelled, OnError, or OnSuspended, which may occur as the result of decorating commands.
        /// </summary>
        protected virtual void OnSucceeded() { }

        /// <summary>
        /// Indicates that the command failed with an exception from which recovery failed. Is not called if
        /// notification has occurred for OnSucceeded, OnCancelled, or OnSuspended, which may occur as the
        /// result of decorating commands.
        /// </summary>
        protected virtual void OnError(Exception ex) { }

        /// <summary>
        /// Indicates the command has been suspended, ie: executing has been canceled, but the command has been
        /// re-added to the pending queue for continued download at a later opportunity.
        /// </summary>
        protected virtual void OnSuspended() { }

        /// <summary>
        /// Indicates the command has been completely cancelled, ie: no chance of success, it must be abandoned.
        /// Is not called if notification has occurred for OnSucceeded or OnError, which may occur as the result
        /// of decorating commands.
        /// </summary>
        protected virtual void OnCancelled() { }

        #endregion

        #region IQueuedCommand Implementation

        /// <summary>
        /// This is async void, so exceptions never reach the caller; every outcome must go through
        /// Finish and the Completed task instead.
        /// </summary>
        public async void Start()
        {
            OnActivated();
            State = QueuedCommandState.Active;

            try {
                
                // Snapshot the actual token in case it gets cancelled after awaiting (above)
                var token = _cancel.Token;
                // Guards against a Cancel or Pause that arrived before activation, so ExecuteAsync
                // never runs for an already stopped command.
                token.ThrowIfCancellationRequested();

                // Kick off the download
                Log.AppEventDetail("Starting execution for {0}", _logId);
                await ExecuteAsync();

                // Do not use a .ContinueWith() on the _download task (above) because
                // under certain circumstances it will skip the ContinueWith() even 
                // with the CompletionOption option for only OnComplete
                token = _cancel.Token;
                // ExecuteAsync may return normally after cancellation; this turns that into the
                // cancelled path instead of a success.
                token.ThrowIfCancellationRequested();

                // Pause sets State back to Queued, so a paused command that still returns normally
                // is neither marked succeeded nor finished.
                if (State == QueuedCommandState.Active) {
                       
                    OnSucceeded();
                    Finish(CompletionStatus.Completed);
                }
            }
            catch (OperationCanceledException) {

                Log.WarnFormat("Cancelled execution for {0}", _logId);

                // Cancel may already have raised OnCancelled and set Status, so the hook is not
                // raised twice.
                if (Status != CompletionStatus.Cancelled) {
                    OnCancelled();
                }

                Finish(CompletionStatus.Cancelled);
            }
            catch (ExpiredCommandException) {
                Log.WarnFormat("Expired for {0}", _logId);

                Finish(CompletionStatus.Expired);
            }
            catch (Exception ex) {

                Log.Error($"Error executing {_logId}", ex);

                // Avoids a second OnError when a decorator or earlier path already finished this
                // command as failed.
                if (Status != CompletionStatus.Failed) {
                    OnError(ex);
                }

                // The command was not cancelled, so pass on the exception
                Finish(CompletionStatus.Failed, ex);
            }
        }

        /// <summary>
        /// Cancels the ongoing execution causing any ExecuteAsync process to stop promptly. This does not
        /// affect the state of the command unless ExecuteAsync returns satisfied that it successfully wrapped
        /// up and allows Fulfill()
        /// </summary>
        protected virtual void StopExecution()
        {
            Log.DebugFormat("Stopping execution for {0}", _logId);
            _cancel.Cancel();
        }

        /// <summary>
        /// Signals the download that it should noncritically stop, ie: as part of an actively downloading queue being paused
        /// </summary>
        public void Pause()
        {
            // Pause leaves Status and the Completed task untouched, so awaiters keep waiting for a
            // later run.
            Log.DebugFormat("Pausing {0}", _logId);

            // Close the ongoing request
            this.StopExecution();

            // Put it back in the pending state
            State = QueuedCommandState.Queued;

            // Raised before OnSuspended so listeners such as CommandDecorator see the pause first.
            if (Paused != null) {
                Paused(this);
            }

            OnSuspended();
        }

        /// <summary>
        /// Signals the download that it should stop and never try again, ie: as part of of the disposal of a base download
        /// </summary>
        public void Cancel()
        {
            Log.DebugFormat("Cancelling {0}", _logId);

            this.StopExecution();
            if (Status != CompletionStatus.Cancelled) {
                OnCancelled();
            }

            Finish(CompletionStatus.Cancelled);
        }

        #endregion

        #region Standard State Transitions

        public event Action<IQueuedCommand> Paused;

        public event Action<IQueuedCommand, CompletionStatus> Finished;

        public CompletionStatus? Status { get; private set; }

        /// <summary>
        /// Safe to call more than once: State and Status are always overwritten, but events and the
        /// completion task fire only on the first call.
        /// </summary>
        protected void Finish(CompletionStatus status, Exception ex = null)
        {
            Log.AppEventDetail("Finishing {0} as {1}", _logId, status);

            // The prior state must be read before it is overwritten, or the repeat check would
            // always see Finished.
            var original = State;
            State = QueuedCommandState.Finished;
            Status = status;

            if (original == QueuedCommandState.Finished) {
                return;
            }

            var finished = Finished;
            if (finished != null) {
                finished(this, status);
            }

            if (status == CompletionStatus.Cancelled) {
                // A cancelled command completes its task as cancelled, so awaiting Completed
                // throws rather than returning Cancelled.
                _completionSource.TrySetCanceled();
            } 
            else if (status == CompletionStatus.Failed && ex != null) {
                // A failure without an exception completes normally with Failed as the result.
                _completionSource.TrySetException(ex);
            } 
            else {
                _completionSource.TrySetResult(status);
            }
        }

        #endregion

        #region IPrioritizable Implementation

        /// <summary>
        /// PriorityId must be overridden to indicate an identifier for comparison between commands. By default, this class
        /// considers all instances to be the same (for priority sorting reasons)
        /// </summary>
        public virtual string PriorityId => null;

        /// <summary>
        /// Derived classes may override this in order to tweak execution based on priority
        /// </summary>
        public virtual void PriorityChanged(bool hasPriority) { }

        #endregion
    }
}
