/*
 * Key-to-file cache with lookup by key, async add or update from a file path and extension, and
 * async cleanup.
 */
using System.Threading.Tasks;

namespace Jalsatro.Interfaces
{
    public interface IImageCache
    {
        string Get(string key);

        Task AddOrUpdateAsync(string key, string filePath, string extension);

        Task CleanupAsync();
    }
}
