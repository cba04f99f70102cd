/*
 * Keeps a saved index of audio sample files on disk so a sample can be found again by its hash.
 * Each entry holds the file's path, a file hash, an audio id, its last-write time and a premium
 * flag. StartHashingAsync loads the saved set, drops stale entries, then scans the root folder,
 * each user's folder and any extra locations. Unseen files are added through AddSampleFileAsync,
 * and the set is saved at the end. Lookups by hash re-check the file on disk and re-add entries
 * whose key no longer matches. The sample list is shared across threads under _samplesLock, while
 * _saveLock keeps writes of the data file from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Jalsatro.WinClient.Business.Samples;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// One shared instance is reached through Instance; the private constructor means no other
    /// instance can be made from outside.
    /// </summary>
    public class HashManager2 : IHashManager
    {
        /// <summary>
        /// In audio-id mode, GetSample rejects any id that does not start with this prefix and
        /// returns null before searching the list.
        /// </summary>
        private const string SasIdPrefix = "a-";

        protected static readonly ILog Log = LogManager.GetLogger("HashManager2");
        /// <summary>
        /// Created the first time the class is used; its constructor binds the persister to the
        /// current data file path and subscribes to folder changes.
        /// </summary>
        public static HashManager2 Instance = new HashManager2();
        /// <summary>
        /// StartHashingAsync replaces this set wholesale after loading, so code must read the field
        /// each time rather than keep a reference to an older list.
        /// </summary>
        private LocalFileSet _fileSet = new LocalFileSet();
        /// <summary>
        /// Rebuilt when the app folder changes, so later loads and saves use the data file in the
        /// new location.
        /// </summary>
        private JsonSerializationPersister<LocalFileSet> _dataPersister;

        /// <summary>
        /// Held by SaveData for the length of a save, so two writes to the data file do not
        /// overlap.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Held for each read or change of the sample list, which scans, lookups and saves use from
        /// different threads.
        /// </summary>
        private readonly object _samplesLock = new object();

        /// <summary>
        /// Each extension becomes a "*.ext" pattern for the recursive file search in
        /// HashDirectoryAsync.
        /// </summary>
        private static readonly string[] SampleExtensions = { ".mp3", ".wav", ".aif", ".aiff" };

        private HashManager2()
        {
            _dataPersister = new JsonSerializationPersister<LocalFileSet>(GetDataFilePath());
            // On a folder change the handler first points the persister at the new data file path
            // and then waits five seconds. It then drops entries whose files are gone or changed,
            // scans the new folder while skipping its dot directory, and saves. The handler is an
            // async lambda, so every exception is caught and logged here.
            JalsatroDirectory.JalsatroDirectoryChanged += async (sender, e) =>
            {
                try
                {
                    _dataPersister = new JsonSerializationPersister<LocalFileSet>(GetDataFilePath());
                    await Task.Delay(5000);
                    await CleanUpExistingHashesAsync();
                    if (e.NewJalsatroFolder != null)
                    {
                        await HashDirectoryAsync(e.NewJalsatroFolder, JalsatroDirectory.GetDotDirForFolder(e.NewJalsatroFolder), true);
                    }
                    await SaveData();
                    LogHelper.AppEvent(Log, "Done re-caching sample hashes for moved folder. Total samples: {0}", _fileSet.Samples.Count);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Re-caching sample hashes for moved folder", ex);
                }
            };

        }

        /// <summary>
        /// Falls back to the temp folder when the root dot directory cannot be resolved, so a path
        /// is always returned; the file name is fixed in both cases.
        /// </summary>
        public static string GetDataFilePath()
        {
            string appDataDir;
            try
            {
                appDataDir = JalsatroDirectory.GetRootDotJalsatroDir();
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Jalsatro Directory for Hashing", ex);
                appDataDir = Path.GetTempPath();
            }

            return Path.Combine(appDataDir, "hashdata.hash");
        }

        /// <summary>
        /// Adds sample to hashmanager local file set. If sample already exists in collection, then the proper attributes are updated.
        /// </summary>
        /// <param name="samplePath"></param>
        /// <param name="hash"></param>
        /// <param name="modified"></param>
        /// <exception cref="System.IO.IOException">An I/O error occurred. -or -The directory specified by path is a file.-or -The network name is not known.</exception>
        internal void RegisterSample(string samplePath, string hash, DateTime modified)
        {
            if (_fileSet == null)
            {
                _fileSet = new LocalFileSet();
            }
            KnownSample knownSample;
            lock (_samplesLock)
            {
                // Paths are compared ignoring case, so "C:\A.wav" and "c:\a.wav" share one entry.
                knownSample = _fileSet.Samples.FirstOrDefault(ks => ks.LocalPath.Equals(samplePath, StringComparison.OrdinalIgnoreCase));

                if (knownSample == null)
                {
                    // A new entry takes its modified time from the file as it is now; reading it
                    // can throw for a bad path, as the exception doc notes.
                    knownSample = new KnownSample
                    {
                        LocalPath = samplePath,
                        ModifiedTime = new FileInfo(samplePath).LastWriteTimeUtc.ToFileTimeUtc()
                    };
                    _fileSet.Samples.Add(knownSample);
                }
            }

            // A hash containing a hyphen is stored as the audio id; anything else, including null
            // or empty, is stored as the file hash.
            if (IsSasId(hash))
                knownSample.AudioHash = hash;
            else
                knownSample.FileHash = hash;

            Log.DebugFormat("Registering sample {0} in sample hash data set as {1}", samplePath, knownSample.FileHash);
        }

        /// <summary>
        /// Only checks for a hyphen anywhere in the string; it does not look for SasIdPrefix.
        /// </summary>
        private static bool IsSasId(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }
            return hash.Contains("-");
        }

        /// <summary>
        /// Finds a sample with a matching Hash from the collection of Samples.
        /// </summary>
        public KnownSample GetSample(string fileHash)
        {
            lock (_samplesLock)
            {
                // Matches FileHash ignoring case and returns the first match or null; AudioHash is
                // not searched here.
                var result = _fileSet.Samples.Where(s => string.Equals(s.FileHash, fileHash, StringComparison.OrdinalIgnoreCase))
                                             .FirstOrDefault();

                return result;
            }
        }

        internal async Task SaveData()
        {
            // The set is serialised under the sample lock so the bytes are one consistent
            // snapshot; the slower disk write then runs outside that lock.
            byte[] data;
            lock (_samplesLock)
                data = _dataPersister.Prepare(_fileSet);

            //if there is an active save in process wait for it to finish.
            await _saveLock.WaitAsync();

            try
            {
                //Async save
                await Task.Run(() => _dataPersister.Save(data));
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Hashes SaveData", ex);
            }
            finally
            {
                _saveLock.Release();
            }
        }

        /// <summary>
        /// Hashes all files in the jalsatro directory. Once known, they can be quickly retrieved by hash. Intended to be run on separate thread.
        /// </summary>
        public async Task StartHashingAsync(IEnumerable<KeyValuePair<string, string>> additionalSearchLocations = null, bool asap = true)
        {
            //load initial file set
            try
            {
                // If loading throws, indexing starts from an empty set rather than stopping.
                _fileSet = _dataPersister.Load();
            }
            catch (Exception)
            {
                _fileSet = new LocalFileSet();
            }

            //Migration for obtaining RootDir hashed
            await HashManager.MigrateToHash2();

            //clean up any samples in the database that need it.
            await CleanUpExistingHashesAsync();
            // With asap false, the start is delayed five seconds and HashDirectoryAsync pauses 10
            // ms after each new file, trading speed for a lighter load.
            if (!asap)
            {
                await Task.Delay(5000);
            }
            // The root scan skips the root dot directory, the same folder GetDataFilePath uses for
            // the data file.
            await HashDirectoryAsync(JalsatroDirectory.GetRootDir(), JalsatroDirectory.GetRootDotJalsatroDir(), asap);
            // Each user's custom folder is scanned, or the default folder when none is set; a
            // failure for one user is logged and the loop moves on.
            foreach (var user in PersistableApplicationState.Instance.GetAllUsers())
            {
                var singleUserJalsatroDir = PersistableApplicationState.Instance.GetCustomJalsatroFolderPath(user);
                try
                {
                    if (string.IsNullOrEmpty(singleUserJalsatroDir))
                    {
                        singleUserJalsatroDir = JalsatroDirectory.Instance.GetDefaultDirectory(user);
                    }
                    await HashDirectoryAsync(singleUserJalsatroDir, JalsatroDirectory.GetDotDirForFolder(singleUserJalsatroDir), asap);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Sample hashing", ex);
                }
            }

            if (additionalSearchLocations != null)
            {
                foreach (var searchLocation in additionalSearchLocations)
                {
                    // Key is the folder to scan and Value the folder to skip; a null Value becomes
                    // empty, which turns exclusion off.
                    await HashDirectoryAsync(searchLocation.Key, searchLocation.Value ?? string.Empty, asap);
                }
            }

            //ok we're done, save one last time and clean up
            await SaveData();
            LogHelper.AppEvent(Log, "Done caching sample hashes. Total samples: {0}", _fileSet.Samples.Count);

        }

        /// <summary>Performs sanity work re hashmanager known sample data.
        /// Removes invalid entries by filepath. Updates existing removing duplicates.</summary>
        private async Task CleanUpExistingHashesAsync()
        {
            // Works on a snapshot so entries can be removed from the live list during the loop. An
            // entry is dropped when its path is blank or missing, its file hash is blank, or the
            // file's last-write time differs from the stored one. A dropped file that still exists
            // is added back by the next scan.
            KnownSample[] knownSamples;
            lock (_samplesLock)
                knownSamples = _fileSet.Samples.ToArray();
            for (var i = 0; i < knownSamples.Length; i++)
            {
                var sample = knownSamples[i];

                //check to see if file in list actually exists
                if (string.IsNullOrWhiteSpace(sample.LocalPath) || !File.Exists(sample.LocalPath))
                {
                    lock (_samplesLock)
                        _fileSet.Samples.Remove(sample);
                    continue;
                }

                //remove null file hashes
                if (string.IsNullOrWhiteSpace(sample.FileHash))
                {
                    lock (_samplesLock)
                        _fileSet.Samples.Remove(sample);
                    continue;
                }

                //has this file been modified since last caching it?
                if (new FileInfo(sample.LocalPath).LastWriteTimeUtc.ToFileTimeUtc() != sample.ModifiedTime)
                {
                    lock (_samplesLock)
                        _fileSet.Samples.Remove(sample);
                    continue; // No need to also check duplicates since this sample will be re-added to the hash database as a new sample
                }

                //Remove any double ups where local path on the work stations match, use last remaining.
                lock (_samplesLock)
                {
                    // For a repeated path, each copy is removed as the loop reaches it while
                    // another remains, so the last copy in the list survives; for example, three
                    // entries for one path lose the first two.
                    if (_fileSet.Samples.Count(s => s.LocalPath.Equals(sample.LocalPath, StringComparison.OrdinalIgnoreCase)) > 1)
                    {
                        _fileSet.Samples.Remove(sample);
                    }
                }
            }
            
            // Saves even when nothing was removed.
            await SaveData();
        }

        private async Task HashDirectoryAsync(string jalsatroDir, string excludedDir, bool asap = false)
        {
            // A missing folder is skipped without logging.
            if (!Directory.Exists(jalsatroDir))
                return;

            var directory = new DirectoryInfo(jalsatroDir);
            //Run async on this method so as not to block top level execution
            await Task.Run(async () =>
            {
                foreach (var file in directory.GetFiles(SampleExtensions.Select(ext => "*" + ext), SearchOption.AllDirectories))
                {
                    try
                    {
                        // Files under the excluded folder and paths already in the set are
                        // skipped; an error on one file is logged and the scan continues.
                        if (!string.IsNullOrEmpty(excludedDir) && file.DirectoryName != null &&
                            file.FullName.IsSubPathOf(excludedDir))
                            continue;

                        bool existingSample;
                        lock (_samplesLock)
                            existingSample = _fileSet.Samples.Any(s => s.LocalPath.Equals(file.FullName, StringComparison.OrdinalIgnoreCase));
                        if (existingSample)
                            continue;

                        // The save is delayed here; the callers of this scan save once after it
                        // ends.
                        await AddSampleFileAsync(file.FullName, true);

                        if (!asap)
                        {
                            await Task.Delay(10);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("Failed hashing file: {0}", file.Name), ex);
                    }
                }
            });
        }

        /// <summary>
        /// Picks entries whose stored key matches, optionally narrowed to the same file type, then
        /// recomputes each candidate's key from disk in order until one still matches. A candidate
        /// whose current key differs, or whose file is gone, is removed and re-added in the
        /// background. One save follows if anything was removed. Returns the path of the first
        /// confirmed match, or null.
        /// </summary>
        public string GetSample(string hash, string extension, Func<KnownSample, bool> keyMatches, bool useSasId)
        {
            if (useSasId && !hash.StartsWith(SasIdPrefix))
                return null;

            // These filters are deferred, so they run when ToList materialises them inside the
            // lock below.
            var filteredCollection = _fileSet.Samples.Where(keyMatches);

            if (extension != null)
            {
                filteredCollection = filteredCollection.Where(s => FileTypesMatch(extension, s.LocalPath));
            }

            bool anyRemoved = false;
            List<KnownSample> candidates;
            lock (_samplesLock)
                candidates = filteredCollection.ToList();
            var selectedSample = candidates
                .FirstOrDefault(s =>
                                 {
                                     // This comparison is exact and case-sensitive, unlike the
                                     // case-insensitive lookup in the one-argument GetSample.
                                     bool samplesMatch = GetFileKey(s.LocalPath, useSasId) == hash;
                                     if (!samplesMatch)
                                     {
                                         lock (_samplesLock)
                                             _fileSet.Samples.Remove(s);
                                         // Not awaited: the re-add runs on its own and any error
                                         // is only logged.
                                         LogHelper.LogOnError(AddSampleFileAsync(s.LocalPath, true), Log);
                                         anyRemoved = true;
                                     }
                                     return samplesMatch;
                                 });

            if (anyRemoved)
                LogHelper.LogOnError(SaveData(), Log);

            if (selectedSample == null)
                return null;

            return selectedSample.LocalPath;
        }

        public string GetExistingSamplePath(string hash, string extension = null)
        {
            // Matches on the stored file hash, then confirms the match by hashing the file again.
            return GetSample(hash, extension, (KnownSample s) => s.FileHash == hash, false);
        }

        public string GetExistingDecodedSamplePath(string sasId, string extension = null)
        {
            // Matches on the stored audio id; the id must carry SasIdPrefix to be searched at all.
            return GetSample(sasId, extension, (KnownSample s) => s.AudioHash == sasId, true);
        }

        public async Task AddFileAsync(string samplePath)
        {
            await AddFileAsync(samplePath, false);
        }

        public async Task AddFileAsync(string samplePath, bool delaySave, bool isPremium = false)
        {
            await AddSampleFileAsync(samplePath, delaySave, isPremium);
        }

        /// <summary>
        /// A path already in the set is not hashed again; a premium add only sets the flag on the
        /// existing entry. Otherwise the file hash and audio id are both computed before the new
        /// entry is inserted.
        /// </summary>
        private async Task AddSampleFileAsync(string samplePath, bool delaySave, bool isPremium = false)
        {
            if (!File.Exists(samplePath))
            {
                Log.DebugFormat("Attempted to add sample {0} that does not exist", samplePath);
                return;
            }

            lock (_samplesLock)
            {
                if (_fileSet.Samples.FirstOrDefault(s => s.LocalPath.Equals(samplePath, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    Log.DebugFormat("Attempted to add sample {0} already in sample hash data set", samplePath);
                    if (isPremium)
                    {
                        var sampleFile = _fileSet.Samples.FirstOrDefault(s => s.LocalPath.Equals(samplePath, StringComparison.OrdinalIgnoreCase));
                        sampleFile.IsPremium = true;
                    }
                    return;
                }
            }

            // Both keys are computed outside the lock, one after the other.
            var knownSample = new KnownSample { LocalPath = samplePath, FileHash = await samplePath.GetFileHashAsync(), AudioHash = await samplePath.GetFileSasIdAsync(), ModifiedTime = new FileInfo(samplePath).LastWriteTimeUtc.ToFileTimeUtc(), IsPremium = isPremium };
            lock (_samplesLock)
                _fileSet.Samples.Add(knownSample);

            try
            {
                Log.DebugFormat("Adding sample {0} to sample hash data set as {1} on {2}", samplePath, knownSample.FileHash, Thread.CurrentThread.ManagedThreadId);
            }
            catch
            {
                Log.DebugFormat("Adding sample {0} to sample hash data set", samplePath);
            }

            //Save everytime a new file is added so that newly added samples do not get lost in the event that
            // we are matching samples as we initiate services etc
            if (!delaySave)
            {
                // The save happens now unless the caller batches saves, as scans do.
                await SaveData();
            }
        }

        /// <summary>
        /// Returns null for a missing file, which GetSample counts as a mismatch. In audio-id mode
        /// it blocks for up to five seconds and throws TimeoutException after that.
        /// </summary>
        private string GetFileKey(string file, bool useSasId)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;

            if (!useSasId)
                return file.GetFileHash();

            var task = file.GetFileSasIdAsync();
            if (!task.Wait(5000))
                throw new TimeoutException("Processing SAS ID took too long.");
            if (task.Exception != null)
                throw task.Exception.InnerException;

            return task.Result;
        }

        /// <summary>
        /// True when the extensions are equal ignoring case; for example, ".WAV" against
        /// "C:\s\kick.wav" gives ".wav" and matches. Otherwise it is true only when SampleType maps
        /// both extensions to the same object, compared by reference. Empty input gives false.
        /// </summary>
        private static bool FileTypesMatch(string targetExtension, string possibleMatch)
        {
            if (string.IsNullOrEmpty(targetExtension) || string.IsNullOrEmpty(possibleMatch))
                return false;

            var possibleExtension = Path.GetExtension(possibleMatch);
            if (targetExtension.Equals(possibleExtension, StringComparison.OrdinalIgnoreCase))
                return true;

            var targetType = SampleType.GetTypeForExtension(targetExtension);
            var possibleType = SampleType.GetTypeForExtension(possibleExtension);
            return (object)targetType == (object)possibleType;
        }

        /// <summary>
        /// Returns a copy of the list, so a scan that adds to it cannot break the caller's
        /// enumeration.
        /// </summary>
        public IEnumerable<KnownSample> GetAllSamples()
        {
            lock (_samplesLock)
                return _fileSet.Samples.ToList();
        }
    }

    /// <summary>
    /// Root object saved to and loaded from the data file; a new set always starts with an empty,
    /// non-null Samples list.
    /// </summary>
    public class LocalFileSet
    {
        public LocalFileSet()
        {
            Samples = new List<KnownSample>();
        }

        public List<KnownSample> Samples { get; set; }
    }

    public class KnownSample
    {
        public string LocalPath { get; set; }
        public string FileHash { get; set; }
        public string AudioHash { get; set; }
        /// <summary>
        /// Holds the file's last-write time as a UTC Windows file time, which clean-up compares
        /// exactly.
        /// </summary>
        public long ModifiedTime { get; set; }
        public bool IsPremium { get; set; }
    }
}
