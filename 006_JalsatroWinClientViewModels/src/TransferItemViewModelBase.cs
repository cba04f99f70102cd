using System;
using System.Linq;
using System.Threading.Tasks;
using Courier;
using Jalsatro.Applications;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
	/// <summary>
	/// View model for handling transfers, i.e. cancel/restart/delete and updating the <see cref="StartTime"/> and
	/// <see cref="Status"/> properties.
	/// Inheriting classes are required to implement the <see cref="TransferType"/> property.
	/// </summary>
	public abstract class TransferItemViewModelBase : BaseViewModel
	{
		private bool _transferActive;
		private readonly Mediator _mediator;
		private bool _transferFailed;
		private bool _transferCanceled;
		/// <summary>
		/// Set when Cancel runs and cleared only in CommandFinished for this process; while set,
		/// both Cancel and Restart are disabled.
		/// </summary>
		private bool _isCancelling;

		/// <summary>
		/// Returns the type of this transfer, e.g. "Upload" or "Download".
		/// </summary>
		public abstract string TransferType { get; }

		protected Mediator Mediator
		{
			get { return _mediator; }
		}

		/// <summary>
		/// Returns <code>true</code> if the user can cancel the operation, <code>false</code> otherwise.
		/// Allows users to cancel <b>active</b> transfers
		/// </summary>
		public virtual bool AllowsCancel
		{
            // Derived from TransferActive, which is why the TransferActive setter also raises
            // AllowsCancel.
            get { return TransferActive; }
		}

		/// <summary>
		/// Returns the start time of the current transfer.
		/// </summary>
		public DateTime StartTime { get; private set; }

		/// <summary>
		/// Returns a string displaying the state of the current transfer, e.g. 'Uploading' or 'Downloading'.
		/// </summary>
		public virtual string TransferAction
		{
			// Appends "ing" to the type, e.g. "Download" gives "Downloading".
			get { return this.TransferType + "ing"; }
		}

		/// <summary>
		/// Returns a string with the lower-case transfer type, e.g. 'upload' or 'download', to be used in
		/// user-feedback strings such as 'Start saving project when you are finished with an upload.'
		/// </summary>
		public virtual string TransferKind
		{
			get { return this.TransferType.ToLower(); }
		}

		/// <summary>
		/// Determines whether or not to show the stage being logged and the progress
		/// </summary>
		public virtual bool ShowActivityDetail
		{
			get { return false; }
		}

		/// <summary>
		/// Command for restarting the current transfer.
		/// </summary>
		public DelegateCommand Restart { get; private set; }

		/// <summary>
		/// Command for aborting the current transfer.
		/// </summary>
		public DelegateCommand Cancel { get; private set; }

		/// <summary>
		/// Command for showing the sample gather instructions.
		/// </summary>
		public DelegateCommand ShowSampleGatherInstructions { get; private set; }

		/// <summary>
		/// Command for deleting the current transfer.
		/// </summary>
		public DelegateCommand<TransferItemViewModelBase> DeleteTransfer { get; private set; }

		public bool TransferActive
		{
			get
			{
				return _transferActive;
			}
			set
			{
				if (_transferActive == value)
				{
					return;
				}

				_transferActive = value;
				// CanDeleteOrRestartTransfer, AllowsCancel and ShowActivityDetail can all depend
				// on TransferActive, so each is re-raised here.
				OnPropertyChanged("TransferActive");
				OnPropertyChanged("CanDeleteOrRestartTransfer");
                OnPropertyChanged("AllowsCancel");
				OnPropertyChanged("ShowActivityDetail");
            }
		}

		public virtual bool IsPriorityOpen
		{
			get { return false; }
		}

		public bool IsActiveInQueue
		{
			get
			{
				// True unless the process sits in a queued stage and no entry returned by Peek
				// shares its PriorityId.
				return Process == null || Process.CurrentStage == null || !Process.CurrentStage.IsQueued || QueueManager.Instance.Peek().Any(qc => qc.PriorityId == Process.PriorityId);
			}
		}

		public bool TransferCanceled
		{
			get
			{
				return _transferCanceled;
			}
			set
			{
				if (_transferCanceled == value)
				{
					return;
				}

				_transferCanceled = value;
				OnPropertyChanged("TransferCanceled");
				OnPropertyChanged("CanDeleteOrRestartTransfer");
			}
		}

		/// <summary>
		/// Returns <code>true</code> if this transfer is not active and has been canceled or failed.
		/// </summary>
		public bool CanDeleteOrRestartTransfer
		{
			get
			{
                // Example: inactive and failed gives true; after a restart all flags reset, giving
                // false.
                return !TransferActive && (TransferCanceled || TransferFailed);
			}
		}

		public bool TransferFailed
		{
			get
			{
				return _transferFailed;
			}
			set
			{
				if (_transferFailed == value)
				{
					return;
				}

				_transferFailed = value;
				OnPropertyChanged("TransferFailed");
				OnPropertyChanged("CanDeleteOrRestartTransfer");
			}
		}

		/// <summary>
		/// Returns the status of the current transfer, or <code>null</code> if this value is not available because the transfer is still ongoing.
		/// </summary>
		public CompletionStatus? Status { get; private set; }

		public ICompositeProcess Process { get; private set; }

		protected TransferItemViewModelBase(ICompositeProcess process)
		{
			_mediator = MediatorFactory.GetMediator();

			Process = process;

			// A new item starts as running with a null Status until a completion event arrives for
			// its process.
			this.StartTime = DateTime.Now;
			this.TransferActive = true;

			// Completed fires for every transfer; CommandFinished ignores events for other
			// processes.
			TransferManager.Instance.Completed += CommandFinished;

			this.Restart = new DelegateCommand(
				parameter => ExecuteRestart(parameter),
				CanRestart,
				new LogPackage("Restart Transfer", Log));

			this.Cancel = new DelegateCommand(
				async _ =>
				{
					Log.Info("Download canceled");
					// Set before the await, so a second Cancel or a Restart cannot start while
					// Process.Cancel runs off the UI thread.
					_isCancelling = true;
					await Task.Run(() => Process.Cancel());
					this.OnPropertyChanged("IsPriorityOpen");
				},
				_ => !_isCancelling,
				new LogPackage("Cancel Download", Log));

			TransferManager.Instance.Started += OnTransferStarted;

			QueueManager.Instance.ExecutionSetChanged += OnExecutionSetChanged;

			Process.PropertyChanged += (s, e) =>
			{
				// A stage change can move the process in or out of the queue, which changes
				// IsActiveInQueue.
				if (e.PropertyName == "CurrentStage")
				{
					this.OnPropertyChanged("IsActiveInQueue");
				}
			};

			this.ShowSampleGatherInstructions = new DelegateCommand(_ => _mediator.BroadcastMessage("ShowAbletonCollect"));

			this.DeleteTransfer = new DelegateCommand<TransferItemViewModelBase>(
				OnDeleteTransfer, o => true, new LogPackage("Delete Transfer", Log));
		}

		private void OnDeleteTransfer(TransferItemViewModelBase vm)
		{
			// Broadcasts the command parameter, which need not be this instance.
			_mediator.BroadcastMessage("TransferRemoved", vm);
			if (vm != null)
			{
				vm.DetachEvents();
			}
		}

		private void OnTransferStarted(object sender, TransferManagerEventArgs e)
		{
			this.OnPropertyChanged("IsPriorityOpen");
			this.OnPropertyChanged("IsActiveInQueue");
			// Started fires for all transfers; only our own process resets state, covering
			// restarts begun elsewhere.
			if (ReferenceEquals(e.Process, Process)) //this might be a case where we restarted a transfer
			{
				SetToRunningState();
			}
		}

		private void OnExecutionSetChanged()
		{
			this.OnPropertyChanged("IsActiveInQueue");
		}

		private void DetachEvents()
		{
			TransferManager.Instance.Completed -= CommandFinished;
			TransferManager.Instance.Started -= OnTransferStarted;
			QueueManager.Instance.ExecutionSetChanged -= OnExecutionSetChanged;
		}

		protected virtual void CommandFinished(object sender, TransferManagerEventArgs args)
		{
			if (!ReferenceEquals(args.Process, Process))
			{
				return;
			}

			// A missing status is treated as Completed, the success path.
			var status = args.Process.Status.GetValueOrDefault(CompletionStatus.Completed);
			Log.Info("Transfer completed with status " + status);

			this.Status = status;

			if(status == CompletionStatus.Completed)
			{
				this.TransferActive = false;
				this.TransferFailed = false;
				this.TransferCanceled = false;

				var uploadProcess = Process as UploadProjectProcess;
				// MissingSamples is sent only for Ableton Live uploads that finished with a
				// warning.
				if (uploadProcess != null && uploadProcess.FinishedWithWarning && Process.ProjectType == AudioProjectType.Ableton)
				{
					_mediator.BroadcastMessage("MissingSamples");
				}
			}
			else if(status == CompletionStatus.Cancelled)
			{
				this.TransferCanceled = true;
				this.TransferFailed = false;
				this.TransferActive = false;
			}
			else if(status == CompletionStatus.Failed)
			{
				this.TransferFailed = true;
				this.TransferCanceled = false;
				this.TransferActive = false;
			}
			this.OnPropertyChanged("IsPriorityOpen");
			// Cleared for every outcome, so Cancel and Restart become available again.
			_isCancelling = false;
		}

		protected virtual bool CanRestart(object parameter)
		{
			return !_isCancelling;
		}

		protected virtual async Task ExecuteRestart(object parameter)
		{
			Log.Info("Transfer restarted");
			// Restart runs off the UI thread; the Started handler may also call SetToRunningState,
			// which does no harm because the setters skip unchanged values.
			await Task.Run(() => TransferManager.Instance.Restart(Process));

			this.OnPropertyChanged("IsPriorityOpen");
			SetToRunningState();
		}

		private void SetToRunningState()
		{
			// A null Status means the transfer is ongoing.
			this.Status = null;
			this.TransferCanceled = false;
			this.TransferFailed = false;
			this.TransferActive = true;
		}
	}
}
