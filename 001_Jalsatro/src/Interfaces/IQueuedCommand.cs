/*
 * A prioritizable command held in a queue. It can be started, paused or cancelled, reports its
 * transfer direction and nullable status, and raises Paused and Finished events.
 */
using Jalsatro.Commands;
using System;

namespace Jalsatro.Interfaces
{
    public interface IQueuedCommand : IPrioritizable
    {
        void Start();
        void Pause();
        void Cancel();
        CompletionStatus? Status { get; }
        TransferDirection Direction { get; }
        event Action<IQueuedCommand> Paused;
        event Action<IQueuedCommand, CompletionStatus> Finished;
        void Queued();
    }
}
