/*
 * An item identified by PriorityId that is told when it gains or loses priority.
 */
namespace Jalsatro.Interfaces
{
    public interface IPrioritizable
    {
        string PriorityId { get; }
        void PriorityChanged(bool hasPriority);
    }
}
