using System;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    /// <summary>
    /// Represents the priority manager for tracking if a queued command has priority.
    /// Priority must be taken for the lifetime of a command execution, by time of release
    /// at the end of command lifetime.
    /// </summary>
    public static class PriorityManager
    {
        /// <summary>
        /// The current priority's ID.
        /// </summary>
        private static String _currentPriority;

        /// <summary>
        /// The revoke action for the item that took priority.
        /// </summary>
        private static System.Action _revoke;

        /// <summary>
        /// The priority object
        /// </summary>
        private static Object _priorityObject;

        /// <summary>
        /// Asks to take priority for the given queued command.
        /// </summary>
        /// <param name="operation">The operation to grant or deny priority to.</param>
        /// <returns>The answer to your priority question.</returns>
        public static Boolean TakePriority(IPrioritizable operation)
        {
            if (operation == null)
                return false;

            // Priority is always granted; any earlier holder loses it to the new operation.
            _currentPriority = operation.PriorityId;
            _priorityObject = operation;

            // The previous holder's revoke runs after the new ID is set, so any handler there
            // already sees the new priority.
            if (_revoke != null)
                _revoke();
            
            // The new operation is told it has priority before its own revoke is stored, so a
            // re-entrant TakePriority from that callback would revoke the previous holder a second
            // time.
            operation.PriorityChanged(true);

            // This allows another command to take priority after this one has yielded
            _revoke = () => operation.PriorityChanged(false);

            return true;
        }

        /// <summary>
        /// Releases the priority if the given operation is the current priority.
        /// </summary>
        /// <param name="operation">The operation to revoke priority from.</param>
        /// <returns>Whether or not the specified command had priority before the call.</returns>
        public static Boolean ReleasePriority(IPrioritizable operation)
        {
            // If there is no operation, return
            if (operation == null)
                return false;

            // If this operation does not have priority, return false.
            if (_priorityObject != operation)
                return false;

            _currentPriority = null;
            _priorityObject = null;
            
            // The holder is notified only after the fields are cleared, so IsCurrentPriority
            // inside the callback already returns false.
            if (_revoke != null)
                _revoke();

            _revoke = null;

            return true;
        }
        
        /// <summary>
        /// Determines whether or not the given priority ID is the current priority.
        /// </summary>
        /// <param name="priorityId">The ID to check.</param>
        /// <returns>True if the priority is the current priority.</returns>
        public static Boolean IsCurrentPriority(String priorityId)
        {
            if (priorityId == null)
                return false;
            
            // An ordinal string compare; two operations sharing a PriorityId both count as
            // current.
            return _currentPriority == priorityId;
        }

        /// <summary>
        /// Determines whether the specified command has priority currently.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>
        ///   <c>true</c> if the specified command has priority; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean HasPriority(this IQueuedCommand command)
        {
            if (command == null)
                return false;

            return IsCurrentPriority(command.PriorityId);
        }
    }
}
