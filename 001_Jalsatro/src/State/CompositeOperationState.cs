/*
 * Three lifecycle enums, for a composite operation, a queued command and a network operation. An
 * unassigned value of each defaults to its first member: Created, Created and Inactive.
 */
namespace Jalsatro.State
{
    public enum CompositeOperationState
    {
        Created,
        Initialized,
        Running,
        Failed,
        Canceled,
        Paused,
        Completed
    }

    public enum QueuedCommandState
    {
        Created,
        Queued,
        Active,
        Finished
    }

    public enum NetworkOperationState
    {
        Inactive,
        Waiting,
        Running,
        Faulted,
        Completed
    }
}
