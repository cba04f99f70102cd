/*
 * Holds at most one executing command for a direction and decides which commands it may take: a
 * standard slot (null PriorityId) accepts any priority, while a priority slot accepts only its
 * own. Expire stops a slot from taking new work, and ClearPriority turns it into a standard slot.
 */
using Jalsatro.Commands;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    class QueueSlot
    {
        /// <summary>
        /// Per-instance number from a static counter starting at 1, shown only by ToString.
        /// </summary>
        private readonly int _index = _nextIndex++; private static int _nextIndex = 1;

        public TransferDirection Direction { get; private set; }
        public string PriorityId { get; private set; }
        public bool IsExpired { get; private set; }
        public IQueuedCommand CurrentlyExecuting { get; private set; }
        public bool IsRunning { get { return CurrentlyExecuting != null; } }

        public QueueSlot(TransferDirection direction, string priorityId = null)
        {
            Direction = direction;
            PriorityId = priorityId;
            IsExpired = false;
            CurrentlyExecuting = null;
        }

        #region Execute and Queue Management

        public bool CanExecute(IQueuedCommand command)
        {
            // Commands whose Status already has a value are never accepted.
            if (command == null || command.Status.HasValue) return false;
            return CanExecute(command.Direction, command.PriorityId);
        }

        public bool CanExecute(TransferDirection direction, string priority)
        {
            if (IsRunning) return false;
            if (IsExpired) return false;
            if (direction != Direction) return false;
            if (PriorityId != null && priority != PriorityId) return false;
            return true;
        }

        public bool Execute(IQueuedCommand command)
        {
            if (!CanExecute(command)) return false;
            CurrentlyExecuting = command;
            return true;
        }

        public bool Remove(IQueuedCommand command)
        {
            if (CurrentlyExecuting != command) return false;
            CurrentlyExecuting = null;
            return true;
        }
        #endregion

        #region Priority

        public void ClearPriority()
        {
            PriorityId = null;
        }

        public void Expire()
        {
            IsExpired = true;
        }
        #endregion

        public override string ToString()
        {
            // Produces, for example, "3*:Download-p" for slot number 3, expired, with priority p.
            return string.Format("{0}{3}:{1}-{2}", _index, Direction, PriorityId, IsExpired ? "*" : string.Empty);
        }
    }
}
