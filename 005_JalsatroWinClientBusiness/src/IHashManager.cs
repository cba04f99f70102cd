using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Finds samples already on disk by content hash or decoded sas id, and keeps a background hash
    /// queue in step with file-system changes.
    /// </summary>
    public interface IHashManager
    {
        /// <summary>
        /// Starts background queue based hash service from search locations and adds queue items from delta filesystem changes
        /// </summary>
        Task StartHashingAsync(IEnumerable<KeyValuePair<string, string>> additionalSearchLocations = null, bool asap = true);

        /// <summary>
        /// Looks up file system matches for hashes
        /// </summary>
        string GetExistingSamplePath(string hash, string extension = null);

        /// <summary>
        /// Looks up file system matches for decoded sas ids (e.g. project audio mappings)
        /// </summary>
        string GetExistingDecodedSamplePath(string sasId, string extension = null);

        /// <summary>
        /// Queues a file immeadiately, this is to be called only after IO operations are confirmed as complete (to avoid un-queuing)
        /// This is a no-op if not tracking the samplePath's parent directory as a search location
        /// </summary>
        Task AddFileAsync(string samplePath);
    }
}
