/*
 * A prioritizable process for one project that raises property-change notifications. It is
 * initialized, run asynchronously with a bool result, and can be suspended, cancelled and cleaned
 * up.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalsatro.Applications;
using Jalsatro.Commands;

namespace Jalsatro.Interfaces
{
    public interface ICompositeProcess : IPrioritizable, INotifyPropertyChanged
    {
        bool FinishedWithWarning { get; set; }

        void Initialize();
        /// <summary>
        /// Nullable, so the process can report no CompletionStatus at all.
        /// </summary>
        CompletionStatus? Status { get; }
        string ProjectName { get; }
        AudioProjectType ProjectType { get; }
        bool IsRunning { get; }
        ProcessData GetData();
        bool HasPriority();
        Task<bool> ExecuteAsync();
        void Suspend();
        void Cancel();
        ExecutionStage CurrentStage { get; }
        void Cleanup();
    }
}
