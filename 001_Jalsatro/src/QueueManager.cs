/*
 * Schedules queued commands into a limited number of download and upload execution slots held by a
 * QueueExecutionManager. Commands enter through Enqueue or Insert and are started at once when a
 * slot can be assigned and the manager is neither stopped nor held; otherwise they wait in the
 * queue list. When a running command finishes or pauses, the execution manager is asked for the
 * next command to start. ExecutionSetChanged and ProcessingCompleted tell listeners about changes
 * to the running set and about the moment all work has drained. One lock object guards the queue
 * and slot changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;

namespace Jalsatro {
	public class QueueManager {
		internal void SetupQueueSlots(int download, int upload) {
			executionManager = new QueueExecutionManager(download,upload);
			TotalDownloadSlots = download;
			// log is still null when Initialize first calls this, so the slot counts are only
			// logged on later calls.
			if(log != null) {
				log.Info("Number of simultaneous commands down=" + download);
				log.Info("Number of simultaneous commands up=" + upload);
			}

		}

		internal const string FullDateTimeFormat = "yyyy-MM-dd-HH-mm-ss-ffff";
		static QueueManager() {
			Instance = new QueueManager();
		}

		private QueueManager() {
			_label = "DefaultInstance";
			Initialize();
		}

		public QueueManager(string label) {
			_label = label;
			Initialize();
		}

		private void Initialize() {
			lockObject = new object();
			queue = new List<IQueuedCommand>();
			// Both settings must be present and hold integers, because Int32.Parse throws
			// otherwise and construction fails, including for the static Instance.
			var download = Int32.Parse(ConfigurationManager.AppSettings["numberOfSimultaneousDownloadCommands"]);
			var upload = Int32.Parse(ConfigurationManager.AppSettings["numberOfSimultaneousUploadCommands"]);
			SetupQueueSlots(download,upload);
			log = log4net.LogManager.GetLogger("QueueManager");

			// Empty handlers let the events be raised without null checks.
			ExecutionSetChanged += delegate { };
			ProcessingCompleted += delegate { };
		}

		private readonly string _label;
		private log4net.ILog log;
		private object lockObject;

		public List<IQueuedCommand> Queue { get { return queue; } }

		public void Enqueue(IQueuedCommand command) {
			command.Queued();
			lock(lockObject) {
				// The command stays queued when the manager is stopped or held, when no slot is
				// assigned, or when starting fails.
				if(isStopped || !GetSlotAndStart(command)) {
					if(PriorityManager.HasPriority(command)) {
						if(Queue.Contains(command)) {
							Queue.Remove(command);
							log.Debug("Removing for insert " + command);
						}
						// Priority commands go after the existing priority commands but before the
						// first non-priority one; for queue [P1, P2, N1] the new command lands at
						// index 2, and with no non-priority command it is appended.
						var i = Queue.FindIndex(qc => !PriorityManager.HasPriority(qc));
						if(i >= 0)
							Queue.Insert(i, command);
						else
							Queue.Add(command);
						log.Debug("Inserting " + command);
					} else {
						// A non-priority duplicate is left where it is and only logged, whereas
						// the priority path moves it.
						if(!Queue.Contains(command)) {
							Queue.Add(command);
							log.Debug("Enqueuing " + command);
						} else
							log.Warn("Command was already in the queue "+command);
					}
				}
			}
		}
		public void Insert(IQueuedCommand command) {
			command.Queued();
			lock(lockObject) {
				if(isStopped || !GetSlotAndStart(command)) {
					if(Queue.Contains(command)) {
						Queue.Remove(command);
						log.Debug("Removing for insert " + command);
					}
					// Goes to the very front, ahead of priority commands.
					Queue.Insert(0,command);
					log.Debug("Inserting " + command);
				}
			}
		}

		public void Remove(IQueuedCommand command) {
			lock(lockObject) {
				// Matches the command itself or any queued decorator whose unwrapped command is
				// it, and removes every match; running commands are not touched.
				var list = Queue
					.Where(qc => qc == command || qc.UnwrapDecorators() == command)
					.ToList();

				if(list.Any()) {
					log.Debug("Removing " + command);
					foreach(var c in list) {
						Queue.Remove(c);
					}
					return;
				}
			}
		}
		public void Remove(IEnumerable<IQueuedCommand> commands) {
			// Holding stops any slot from being filled during the batch, and the finally block
			// always resumes, which fills free slots once the hold count reaches zero.
			try {
				Hold();
				foreach(var c in commands) {
					Remove(c);
				}
			} finally {
				Resume();
			}
		}

		public void Hold() {
			// Holds nest, and GetSlotAndStart refuses to start anything while the count is above
			// zero.
			holdCount++;
			log.Info("Holding " + holdCount);
		}

		public void Resume(bool force = false) {

			// The single | evaluates both sides, so the count is always decremented; force resets
			// it to zero and refills slots regardless of outstanding holds.
			if(--holdCount == 0 | force) {
				log.Info("Resuming");
				holdCount = 0;
				lock(lockObject) {
					if(!isStopped)
						FillActivitySlots();
				}
			}
		}

		private void ReQueueActiveCommands(IEnumerable<IQueuedCommand> active) {
			foreach(var command in active) {
				lock(lockObject) {
					if(command == null)
						continue;
					PauseCommand(command);
				}
			}
		}

		public void Stop() {
			log.Info("Stopping");
			isStopped = true;
			// Each running command is paused and put back at the front of the queue, so Start
			// picks them up first.
			ReQueueActiveCommands(executionManager.Peek());
		}

		public void Start() {
			log.Info("Starting");
			isStopped = false;
			lock(lockObject) {
				// Starts queued commands in queue order wherever their direction has a free slot.
				FillActivitySlots();
			}
		}

		public bool IsEmpty {
			get {
				lock(lockObject) {
					return !Queue.Any();
				}
			}
		}

		public bool IsActive { get; private set; }

		public bool IsOnNewRevisionDescription { get; set; }
		public int TotalDownloadSlots { get; private set; }

		public bool RefreshActivityStatus() {
			lock(lockObject) {
				var queueNotEmpty = queue.Any();
				var currentlyExecutingNotEmpty = executionManager.IsRunning;
				var isActive = queueNotEmpty || currentlyExecutingNotEmpty;
				// Returns true only when the active flag flips, so callers can react to
				// transitions.
				var retValue = isActive != IsActive;
				IsActive = isActive;
				return retValue;
			}
		}

		public event Action ExecutionSetChanged;

		public event EventHandler<EventArgs> ProcessingCompleted;

		public ReadOnlyCollection<IQueuedCommand> Peek() {
			lock(lockObject) {
				return executionManager.Peek();
			}
		}

		private void RemoveAndStartNext(IQueuedCommand command) {
			// If the next command cannot be started, the same release-and-next step runs for it,
			// so failures chain until one starts or none is left.
			var next = executionManager.ReleaseAndGetNext(command, queue);
			if(next == null) {
				return;
			}
			if(!GetSlotAndStart(next)) {
				RemoveAndStartNext(next);
			}
		}

		private void CurrentlyExecutingFinished(IQueuedCommand command, CompletionStatus status) {
			lock(lockObject) {
				RemoveAndStartNext(command);
				ExecutionSetChanged();
				// ProcessingCompleted fires only on the transition from active to idle.
				if(RefreshActivityStatus() && !IsActive) {
					OnProcessingCompleted();
				}
			}
		}

		private void CurrentlyExecutingPaused(IQueuedCommand command) {
			lock(lockObject) {
				RemoveAndStartNext(command);
			}
		}

		private void StartCommand(IQueuedCommand command) {
			IsActive = true;
			log.Debug(String.Format("Starting {0} in {1}", command, executionManager.GetCurrentSlot(command)));
			// Handlers are attached only when the manager reports the command executing; otherwise
			// the start is treated as failed.
			var started = executionManager.IsExecuting(command);
			log.Debug("CurrentlyExecuting: " + executionManager);
			if(!started){
				log.WarnFormat("Failed to start {0}", command);
				throw new InvalidOperationException("Failed to start " + command);
			}
			// Handlers are attached before Start so that a finish or pause raised during Start is
			// still handled.
			command.Paused += CurrentlyExecutingPaused;
			command.Finished += CurrentlyExecutingFinished;
			command.Start();
			ExecutionSetChanged();
		}
		private void PauseCommand(IQueuedCommand command) {
			log.Debug(String.Format("Stopping {0}", command));
			// Handlers come off before Pause so that pausing does not re-enter
			// CurrentlyExecutingPaused and start another command.
			command.Paused -= CurrentlyExecutingPaused;
			command.Finished -= CurrentlyExecutingFinished;
			command.Pause();
			// Only a command that actually held a slot goes back to the front of the queue.
			if(executionManager.ReleaseSlot(command) != null) {
				Queue.Insert(0,command);
			}
		}

		protected virtual void OnProcessingCompleted(EventArgs ea = null){
			ProcessingCompleted(this, ea ?? EventArgs.Empty);
		}

		private bool GetSlotAndStart(IQueuedCommand command) {
			if(holdCount > 0) {
				return false;
			}
			// The command leaves the queue only after a slot is assigned; if starting fails, the
			// slot is released and the command is re-added at the end unless it already has a
			// status.
			var assigned = executionManager.AssignToSlot(command);
			if(assigned) {
				Queue.Remove(command);
				try {
					StartCommand(command);
				} catch (Exception e) {
					LogHelper.ExceptionHandled(log,"Command Start",e);
					command.Paused -= CurrentlyExecutingPaused;
					command.Finished -= CurrentlyExecutingFinished;
					executionManager.ReleaseSlot(command);
					if(!command.Status.HasValue) {
						Queue.Add(command);
					}
					return false;
				}
			}
			return assigned;
		}

		private void FillActivitySlots () {
			// Iterates a copy because GetSlotAndStart removes started commands from the list.
			foreach(var command in Queue.ToArray()) {
				if (executionManager.HasOpenSlots(command.Direction)) {
					GetSlotAndStart(command);
				}
			}
		}

		/// <summary>
		/// Volatile because Hold and Resume change it outside the lock.
		/// </summary>
		private volatile int holdCount;
		private List<IQueuedCommand> queue;
		private bool isStopped;
		private QueueExecutionManager executionManager;
		/// <summary>
		/// Created by the static constructor with the label DefaultInstance.
		/// </summary>
		public static QueueManager Instance;
	}
}
