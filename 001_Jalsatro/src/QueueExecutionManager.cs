/*
 * Tracks which queued commands occupy execution slots, split by transfer direction. The
 * constructor creates standard slots for each direction. AssignToSlot puts a command in a free
 * slot, or in a priority slot created on demand, and then expires the other slots once
 * current-priority work fills the direction's base count. ReleaseSlot and ReleaseAndGetNext free a
 * slot when its command ends, drop expired slots, and clear priority from the whole direction once
 * it is back to its base count. Most public members take _slotsLock, a re-entrant lock, so nested
 * ExecutionSlots reads do not block.
 */
using Jalsatro.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Jalsatro.Commands;
using log4net;

namespace Jalsatro
{
    /// <summary>
    /// Executes commands based on queue priority that are queued up closer to the moment of execution
    /// </summary>
    class QueueExecutionManager
    {
        #region Collections and Setup

        private static readonly ILog Log = LogManager.GetLogger("QueueManager");

        private readonly object _slotsLock = new object();
        private readonly List<QueueSlot> _executionSlots;
        /// <summary>
        /// Configured standard slot count per direction; it is also the threshold for expiring
        /// slots and for clearing priority.
        /// </summary>
        private readonly Dictionary<TransferDirection, int> _baseSlots = new Dictionary<TransferDirection, int>();
        /// <summary>
        /// The lock here only covers returning the reference, not later use of the list.
        /// </summary>
        private List<QueueSlot> ExecutionSlots { get { lock (_slotsLock) return _executionSlots; } }

        public QueueExecutionManager(int downloadSlots, int uploadSlots)
        {
            _executionSlots = new List<QueueSlot>();
            _baseSlots.Add(TransferDirection.Download, downloadSlots);
            _baseSlots.Add(TransferDirection.Upload, uploadSlots);

            foreach (var key in _baseSlots)
            {
                SetupQueueSlots(key.Key, key.Value);
            }
        }
        #endregion

        #region Execution Logic

        public bool AssignToSlot(IQueuedCommand command)
        {
            lock (_slotsLock)
            {
                // Fails when no slot fits, or when the command already sits in a slot, because
                // Execute then refuses the running slot. After a placement, with 2 base download
                // slots and 2 download slots now running current-priority commands, every other
                // download slot is expired.
                var executionSlot = GetExecutionSlot(command);
                if (executionSlot == null) return false;
                if (!executionSlot.Execute(command)) return false;

                ExpireNonPrioritySlots(command.Direction);
                return true;
            }
        }

        /// <summary>
        /// Replaces the completed command with another waiting command if one is available and allowed to run.
        /// Otherwise it removes that slot and cleans up.
        /// </summary>
        public IQueuedCommand ReleaseAndGetNext(IQueuedCommand completed, IEnumerable<IQueuedCommand> waiting)
        {
            lock (_slotsLock)
            {
                // Null means the command held no slot or its expired slot was just removed; in
                // both cases no successor is chosen.
                var released = ReleaseSlot(completed);
                if (released == null) return null;

                // The first waiting command the freed slot could take is returned but not placed
                // in the slot here.
                var next = waiting.FirstOrDefault(released.CanExecute);

                // A priority slot with no matching work is dropped; standard slots stay.
                if (next == null && released.PriorityId != null)
                {
                    ExecutionSlots.Remove(released);
                }

                return next;
            }
        }

        public QueueSlot ReleaseSlot(IQueuedCommand command)
        {
            if (command == null) return null;
            lock (_slotsLock)
            {
                var slots = ExecutionSlots.Where(qs => qs.CurrentlyExecuting == command).ToList();

                // A command found in more than one slot breaks the one-slot-per-command rule and
                // throws.
                if (slots.Count > 1)
                    throw new System.InvalidOperationException("Same command is in multiple queue slots");

                var slot = slots.SingleOrDefault();
                if (slot != null)
                {
                    slot.Remove(command);

                    //If this is lower priority run, check to see if we signaled to be expired and it is completed before destructing the slot.
                    if (slot.IsExpired)
                    {
                        // An expired slot is removed once its command finishes, and then the
                        // direction's slots may lose their priority. Returning null tells
                        // ReleaseAndGetNext not to refill it.
                        ExecutionSlots.Remove(slot);
                        DePrioritizeNonExpiredSlots(command.Direction);
                        return null;
                    }
                }

                return slot;
            }
        }

        public bool IsExecuting(IQueuedCommand command)
        {
            lock (_slotsLock) return ExecutionSlots.Any(qs => qs.CurrentlyExecuting == command);

        }

        public bool HasOpenSlots(TransferDirection direction)
        {
            // Counts only idle, non-expired slots of that direction, priority slots included.
            lock (_slotsLock) return ExecutionSlots.Any(qs => qs.Direction == direction && !qs.IsRunning && !qs.IsExpired);
        }

        public QueueSlot GetCurrentSlot(IQueuedCommand command)
        {
            lock (_slotsLock) return ExecutionSlots.FirstOrDefault(qs => qs.CurrentlyExecuting == command);
        }

        private int stopIndex; // arbitrarily select the next command to stop
        public IQueuedCommand ChooseCommandToPause(TransferDirection direction)
        {
            lock (_slotsLock)
            {
                var nonPrioritySlots = ExecutionSlots.Where(qs => qs.PriorityId == null && qs.Direction == direction && !qs.IsExpired).ToArray();
                // Round-robins over the direction's non-expired standard slots: with three such
                // slots, successive calls pick slots 0, 1, 2, 0. The chosen slot may be idle,
                // giving null. At least one such slot must exist, or the modulo by zero throws.
                return nonPrioritySlots[(stopIndex++) % nonPrioritySlots.Length].CurrentlyExecuting;
            }
        }

        private QueueSlot GetExecutionSlot(IQueuedCommand command)
        {
            if (command == null) return null;
            var slots = ExecutionSlots.Where(qs => qs.CurrentlyExecuting == command).ToList();
            if (slots.Any())
            {
                //confirm we do not already have this command running in a different slot.
                if (slots.Count() > 1)
                    throw new System.InvalidOperationException("Same command is in multiple queue slots");

                // Returns the slot already holding the command.
                return ExecutionSlots.Single(qs => qs.CurrentlyExecuting == command);
            }

            //check for any standard slots
            var slot = ExecutionSlots.FirstOrDefault(qs => qs.CanExecute(command));
            if (slot != null) return slot;
            // When no existing slot accepts it, only a command with priority can get a new slot.
            if (!PriorityManager.HasPriority(command)) return null;

            //We have a open priority slot.
            if (ExecutionSlots.Any(qs => qs.PriorityId == command.PriorityId)) return null;

            //we only run the priority slot if there is not a standard slot currently running
            if (AllExecutingPriority(command.Direction, command.PriorityId)) return null;

            // The new slot accepts only commands with this PriorityId and is appended after the
            // existing slots.
            var newSlot = new QueueSlot(command.Direction, command.PriorityId);
            ExecutionSlots.Add(newSlot);
            return newSlot;
        }

        private bool AllExecutingPriority(TransferDirection direction, string priorityId)
        {
            // True when every slot in the direction runs a command of this priority, and also when
            // the direction has no slots. For example, two standard download slots both running
            // priority "p" block a new "p" slot.
            return ExecutionSlots.Where(qs => qs.Direction == direction).All(qs => qs.CurrentlyExecuting != null && qs.CurrentlyExecuting.PriorityId == priorityId);
        }
        #endregion

        #region Priority Logic

        /// <summary>
        /// Setup QueueSlots based on slotCount and directional settings.
        /// </summary>
        private void SetupQueueSlots(TransferDirection direction, int slotCount)
        {
            //Drop all existing/standard slots for the given direction.
            //Re-setup the slots from the settings.
            ExecutionSlots.RemoveAll(qs => qs.Direction == direction);
            // Enumerable.Repeat yields slotCount standard slots; zero gives none and a negative
            // count throws.
            ExecutionSlots.AddRange(Enumerable.Repeat(direction, slotCount).Select(d => new QueueSlot(d)));

        }

        private void ExpireNonPrioritySlots(TransferDirection direction)
        {
            if (!_baseSlots.ContainsKey(direction)) return;

            var directionalSlotCount = _baseSlots[direction];
            var directionalSlots = ExecutionSlots.Where(qs => qs.Direction == direction).ToList();
            // Current priority is judged by the running command's PriorityId, not the slot's own,
            // so standard slots running priority work count too.
            var currentPrioritySlots = directionalSlots.Where(qs => qs.IsRunning && PriorityManager.IsCurrentPriority(qs.CurrentlyExecuting.PriorityId)).ToList();

            if (currentPrioritySlots.Count() >= directionalSlotCount)
            {
                // Every other slot of the direction, idle or busy, is expired; busy ones keep
                // running until ReleaseSlot removes them.
                var slotsToExpire = directionalSlots.Except(currentPrioritySlots);
                foreach (var slot in slotsToExpire)
                {
                    slot.Expire();
                }
            }

        }

        private void DePrioritizeNonExpiredSlots(TransferDirection direction)
        {
            var directionalSlots = ExecutionSlots.Where(qs => qs.Direction == direction).ToList();

            // Priorities are cleared only once no expired slot remains and the slot count equals
            // the configured base, for example 2 download slots against a base of 2.
            if (directionalSlots.Any(qs => qs.IsExpired) || directionalSlots.Count() != _baseSlots[direction]) return;

            foreach (var slot in directionalSlots)
            {
                slot.ClearPriority();
            }
        }

        #endregion

        #region Diagnostics

        public bool IsRunning
        {
            get
            {
                lock (_slotsLock)
                    return ExecutionSlots.Any(qs => qs.IsRunning);
            }
        }

        public ReadOnlyCollection<IQueuedCommand> Peek()
        {
            lock (_slotsLock)
                return ExecutionSlots.Select(qs => qs.CurrentlyExecuting).Where(qc => qc != null).ToList().AsReadOnly();
        }

        public override string ToString()
        {
            var result = new StringBuilder();

            foreach (var command in _executionSlots
                            .Select(qs => qs.CurrentlyExecuting)
                            .ToList())
            {
                // Lists each slot's command, or "null" for an idle slot, space-separated in slot
                // order.
                result.Append((command == null ? "null" : command.ToString()) + " ");
            }
            return result.ToString();
        }

        #endregion

    }
}
