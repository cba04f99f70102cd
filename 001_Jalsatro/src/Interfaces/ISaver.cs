/*
 * Load and save contracts in two forms: untyped ones keyed by file name, and typed ones declared
 * covariant (out) or contravariant (in) in T.
 */
namespace Jalsatro.Interfaces
{
    public interface ILoader
    {
        object Load(string fileName);
    }

    public interface ILoader<out T>
    {
        T Load();
    }

    public interface ISaver
    {
        void Save(object obj, string fileName);
    }

    public interface ISaver<in T>
    {
        void Save(T t);
    }
}
