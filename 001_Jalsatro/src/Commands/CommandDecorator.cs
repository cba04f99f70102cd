using System;
using Jalsatro.Interfaces;
using Jalsatro.State;

namespace Jalsatro.Commands
{
    /// <summary>
    /// This abstract class provide the standard mechanics a command needs to call another command's methods
    /// for execution as if is was calling its own methods, then observing how that command completed to
    /// determine if decorator's own command has completed.
    /// </summary>
    public abstract class CommandDecorator : IQueuedCommand
    {
        /// <summary>
        /// The wrapped command; its Start, Pause, Cancel and Status are forwarded to it unchanged.
        /// </summary>
        private readonly IQueuedCommand command;

        protected CommandDecorator(IQueuedCommand command)
        {
            this.command = command;

            // Subscribed for this decorator's lifetime and never removed, so the wrapped command
            // keeps the decorator reachable.
            command.Paused += CommandPaused;
            command.Finished += CommandFinished;
        }

        #region IQueuedCommand Methods Delegated to Command

        public void Start()
        {
            this.command.Start();
        }

        public void Pause()
        {
            this.command.Pause();
        }

        public void Cancel()
        {
            this.command.Cancel();
        }

        #endregion

        #region IQueueCommand Notifications Propagated from Command

        public event Action<IQueuedCommand> Paused;
        public event Action<IQueuedCommand, CompletionStatus> Finished;

        private void CommandPaused(IQueuedCommand qc)
        {
            OnPaused();
        }

        private void CommandFinished(IQueuedCommand qc, CompletionStatus s)
        {
            // The wrapped command's Finished is passed on only when ShouldComplete returns a
            // status, which may differ from the original.
            var status = ShouldComplete(s);
            if (status != null) {
                OnFinished(status.Value);
            }
        }

        /// <summary>
        /// Reflects the wrapped command's status, even when the decorator has not raised Finished
        /// itself.
        /// </summary>
        public CompletionStatus? Status => command.Status;

        #endregion

        #region Completion Monitoring

        /// <summary>
        /// Returns null if the command should not be completed at this point. Any other value indicates the
        /// completion status that should be dispatched as the decorator's command's status.
        /// </summary>
        protected abstract CompletionStatus? ShouldComplete(CompletionStatus status);

        #endregion

        #region IQueuedCommand Project Properties

        public TransferDirection Direction => this.command.Direction;

        #endregion

        #region Pass-through Command Implementation

        public void Queued()
        {
            command.Queued();
        }

        #endregion

        #region IPrioritizable properties

        public string PriorityId => this.command.PriorityId;
        public void PriorityChanged(bool hasPriority)
        {
            this.command.PriorityChanged(hasPriority);
        }
        #endregion

        public IQueuedCommand Command => command;

        #region notifications

        private void OnFinished(CompletionStatus status)
        {
            if (this.Finished != null) {
                this.Finished(this, status);
            }
        }

        private void OnPaused()
        {
            if (this.Paused != null) {
                this.Paused(this);
            }
        }

        #endregion

        #region Diagnostics

        public override string ToString()
        {
            return $"{GetType().Name} with {command}";
        }
        #endregion
    }
}
