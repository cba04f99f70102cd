/*
 * Implements the composite process interfaces with fixed answers, enough to show a transfer row
 * without a real job. It reports a fixed project type, always says it is running, sits at an
 * "Encoding" stage of "Processing audio", has no data, priority or persistence, and finishes
 * ExecuteAsync with false at once. Its control methods do nothing.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.ViewModels
{
    public class DesignQueuedProgress : ICompositeProcess, IPrioritizable, INotifyPropertyChanged
    {
        public bool FinishedWithWarning { get; set; }

        public AudioProjectType ProjectType
        {
            get
            {
                return AudioProjectType.Ableton;
            }
        }

        public bool IsRunning
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The only mutable state; ProgressPercentage writes into it, and CurrentStage returns this
        /// same object.
        /// </summary>
        private ExecutionStage _currentStage = new ExecutionStage(false, false) 
        { 
            Text = "Processing audio",
            Description = "Encoding"
        };

        public ProcessData GetData()
        {
            return null;
        }

        public bool HasPriority()
        {
            return false;
        }

        public Task<bool> ExecuteAsync()
        {
            return Task.FromResult(false);
        }

        public void Suspend()
        {
        }

        public Guid ExecutionId
        {
            get
            {
                // A new Guid is made on every read, so two reads of one instance never return the
                // same id.
                return Guid.NewGuid();
            }
        }

        public void Start()
        {
        }

        public void Pause()
        {
        }

        public void Cancel()
        {
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Has a private setter that nothing here assigns, so it stays null.
        /// </summary>
        public CompletionStatus? Status { get; private set; }

        public bool SupportsPersistence
        {
            get
            {
                return false;
            }
        }

        public TransferDirection Direction
        {
            get;
            set;
        }

        public string PriorityId
        {
            get { return null; }
        }

        public void PriorityChanged(bool hasPriority)
        {
        }

        public ExecutionStage CurrentStage
        {
            get
            {
                return _currentStage;
            }
        }

        public void Cleanup()
        {
        }

        /// <summary>
        /// Write-only: the value goes straight to the current stage, which is where readers get it.
        /// </summary>
        public double ProgressPercentage
        {
            set
            {
                _currentStage.ProgressPercentage = value;
            }
        }

        public string ProjectName { get; set; }

        public event Action ProgressChanged;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
