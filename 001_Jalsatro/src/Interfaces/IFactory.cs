/*
 * Produces a value of T through a single parameterless Create call.
 */
namespace Jalsatro.Interfaces
{
    public interface IFactory<T>
    {
        T Create();
    }
}
