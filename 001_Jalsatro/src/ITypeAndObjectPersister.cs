/*
 * Loads, saves, removes and checks objects of type T stored under file names in DirectoryPath.
 */
namespace Jalsatro
{
    public interface ITypeAndObjectPersister<T>
    {
        string DirectoryPath { get; }
        T Load(string fileName);
        void Save(T obj, string fileName);
        void Remove(string fileName);
        bool Exists(string fileName);
    }
}
