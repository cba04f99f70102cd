using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Extensions;

namespace Jalsatro
{
    /// <summary>
    /// Represents a cache of file hashes and SAS identifiers keyed by file path.
    /// </summary>
    public class FileInfoCache
    {
        /// <summary>
        /// The logging object for this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileInfoCache));

        /// <summary>
        /// The singleton instance of this class.
        /// </summary>
        private static FileInfoCache _instance = null;

        /// <summary>
        /// The creation lock for making sure that multiple instances of this class are not created while it is run threaded.
        /// </summary>
        private static readonly object _createLock = new object();

        /// <summary>
        /// The lock for reading from file cache information.
        /// </summary>
        private static readonly object _readLock = new object();

        /// <summary>
        /// The lock for writing to file cache information.
        /// </summary>
        private static readonly object _writeLock = new object();

        /// <summary>
        /// Prevents a default instance of the <see cref="FileInfoCache" /> class from being created.
        /// </summary>
        protected FileInfoCache() {}

        /// <summary>
        /// Gets the singleton instance of this class.
        /// </summary>
        public static FileInfoCache Instance
        {
            get
            {
                lock (_createLock)
                {
                    if (_instance == null)
                    {
                        _instance = new FileInfoCache() { SasIdCalculation = StringExtensions.GetFileSasIdDirectAsync };
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Resets the singleton instance.
        /// </summary>
        public static void Reset()
        {
            lock (_createLock)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Gets the file hash for the given file path.
        /// </summary>
        /// <param name="filePath">The file path to get the hash of.</param>
        /// <param name="resetCached">if set to <c>true</c> [reset cached].</param>
        /// <returns>The SHA-256 hash for the given file.</returns>
        public string GetFileHash(string filePath, bool resetCached = false)
        {
            // Keys compare without case, so different casings of one path share an entry; the
            // path is used as given for file access.
            // SaveToCacheAsync takes the read lock before the write lock, so a lookup here never
            // runs while the dictionary is being written.
            lock (_readLock)
            {
                DateTime? lastWriteUtc = null;
                if (_files.ContainsKey(filePath))
                {
                    if (!resetCached)
                    {
                        // An entry is stale once the file's write time differs from the stored
                        // one; it is then hashed again.
                        lastWriteUtc = File.GetLastWriteTimeUtc(filePath);

                        var fileData = _files[filePath];
                        if (fileData.Modified == lastWriteUtc)
                        {
                            return fileData.Hash;
                        }
                    }
                    else
                    {
                        // resetCached drops the entry and always hashes again.
                        _files.Remove(filePath);
                    }
                }

                // The hash is computed while the read lock is held, so concurrent lookups wait on
                // disk reads.
                var newHash = StringExtensions.GetFileHashDirect(filePath);
                #pragma warning disable 4014
                // The save runs without being awaited; on a reset or a new entry time is null and
                // the write time is read when saving.
                SaveToCacheAsync(filePath, newHash, lastWriteUtc);
                #pragma warning restore 4014
                return newHash;
            }
        }

        /// <summary>
        /// Builds the cache lookup key for the given file path and key type.
        /// </summary>
        /// <param name="filePath">The file path to build the key for.</param>
        /// <param name="key">The key type prefix: empty for hashes.</param>
        /// <returns>The key type followed by the file path.</returns>  
        private static string GetLookupKey(string filePath, string key)
        {
            // Values share one dictionary, so a prefix separates kinds: "SAS_ID!c:\a.wav" versus
            // the hash key "c:\a.wav".
            return key + filePath;
        }

        /// <summary>
        /// Function to calculate the SAS ID as in instance variable list to change production vs test
        /// </summary>
        public Func<string, Task<string>> SasIdCalculation { get; set; }

        /// <summary>
        /// Gets the SAS identifier of the given file.
        /// </summary>
        /// <param name="filePath">The file path of the item to cache.</param>
        /// <returns>The SAS id of the given file.</returns>
        public async Task<string> GetFileSasIdAsync(string filePath)
        {
            DateTime? time = null;
            lock (_readLock)
            {
                var key = GetLookupKey(filePath, SasIdKey);
                if (_files.ContainsKey(key))
                {
                    time = File.GetLastWriteTimeUtc(filePath);

                    var fileData = _files[key];
                    if (fileData.Modified == time)
                    {
                        return fileData.Hash;
                    }
                }
            }

            // The calculation runs outside the lock and may be computed twice for the same file
            // when calls overlap.
            var newSasId = await SasIdCalculation(filePath);
            #pragma warning disable 4014
            // ReSharper disable once PossibleInvalidOperationException
            SaveToCacheAsync(filePath, newSasId, time, SasIdKey);
            #pragma warning restore 4014
            return newSasId;
        }

        /// <summary>
        /// Saves the provided path to the cache with the given hash.
        /// </summary>
        /// <param name="filePath">The file path of the item to cache.</param>
        /// <param name="hash">The hash to save to the cache for the file.</param>
        /// <param name="time">The given file modified time to use if not the actual... </param>
        /// <param name="typeKey">The type of value that is being saved. (Hash by default)</param>
        private async Task SaveToCacheAsync(string filePath, string hash, DateTime? time, string typeKey = "")
        {
            try
            {
                var fileKey = GetLookupKey(filePath, typeKey);
                // Runs on the thread pool; a failure inside is caught and logged and is never
                // thrown to the caller.
                await Task.Run(() =>
                    {
                        lock (_readLock)
                        lock (_writeLock)
                        {
                            if (_files.ContainsKey(fileKey))
                            {
                                var lookup = _files[fileKey];
                                // A matching value leaves the stored time as it is.
                                if (lookup.Hash == hash)
                                {
                                    return;
                                }
                            }

                            // Long paths are never cached, so they are computed again on every
                            // call.
                            if (filePath.IsLongPathOfAnyForm())
                                return;

                            // ReSharper disable once PossibleInvalidOperationException
                            var lastWrite = time ?? File.GetLastWriteTimeUtc(filePath);

                            _files[fileKey] = new FileData(lastWrite, hash);
                        }
                    });
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Hash Cache", e);
            }
        }

        /// <summary>
        /// Determines whether the given file path is already cached.
        /// </summary>
        /// <param name="filePath">The file path of which to check the cache status.</param>
        /// <param name="typeKey">The type key to check.</param>
        /// <returns>True if the hash is already cached.</returns>
        public bool IsCached(string filePath, string typeKey = "")
        {
            lock (_readLock)
            {
                // Both locks are taken in this order; any other method taking both must use the
                // same order to avoid deadlock.
                lock (_writeLock)
                {
                    return _files.ContainsKey(GetLookupKey(filePath, typeKey));
                }
            }
        }

        /// <summary>
        /// The structure that represents a single file modified date and SHA-256 hash.
        /// </summary>
        public struct FileData
        {
            /// <summary>
            /// Gets the modified date of the file in UTC time.
            /// </summary>
            public DateTime Modified { get; private set; }

            /// <summary>
            /// Gets the SHA-256 hash of the file.
            /// </summary>
            public string Hash { get; private set; }

            /// <summary>
            /// Creates a new FileData structure given the last modified date and the hash of the file.
            /// </summary>
            /// <param name="modified">The modified UTC date of the file.</param>
            /// <param name="hash">The SHA-256 Hash of the file.</param>
            public FileData(DateTime modified, string hash) : this()
            {
                Modified = modified;
                Hash = hash;
            }
        }

        /// <summary>
        /// The prefix for SAS ID entries in the shared cache dictionary.
        /// </summary>
        public const string SasIdKey = "SAS_ID!";
        
        /// <summary>
        /// Private storage of hashes.
        /// </summary>
        private readonly Dictionary<string, FileData> _files = new Dictionary<string, FileData>(StringComparer.OrdinalIgnoreCase);
    }
}
