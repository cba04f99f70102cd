/*
 * Typed load and save combined with a data-exists check; the second interface adds Reset.
 */
namespace Jalsatro.Interfaces
{
    public interface IPersister<T> : ILoader<T>, ISaver<T>
    {
        bool DataExists { get; }
    }

    public interface IPersisterWithReset<T> : IPersister<T>
    {
        void Reset();
    }
}
