/*
 * Keeps a cache that maps content hashes, and SAS ids that start with "a-", to the lower-cased
 * paths of sample files (mp3, wav, aif, aiff) found under the root, per-user and extra folders.
 * The cache lives in memory in _sampleCache and on disk as one "{key}.hash" file per key in
 * DataFolder. Each line in a file reads "{lower-cased path}%{last write as UTC file time}".
 * StartHashingAsync first reloads and prunes the disk files, then scans folders and adds any file
 * not yet cached. Lookups check memory first, then the disk file, and move entries whose file now
 * hashes differently. MigrateToHash2 copies the disk store into HashManager2 and deletes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro;
using Jalsatro.Extensions;
using System.IO;
using System.Threading;
using Jalsatro.WinClient.Business.Samples;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Used to cache hashes of sample files on the file system, allowing quick lookup of samples by their hashes.
    /// </summary>
    public class HashManager : MetadataManagerBase, IHashManager
    {
        /// <summary>
        /// Suffix of every hash file; MigrateToHash2 and CleanUpExistingHashesAsync find the
        /// store's files by it.
        /// </summary>
        private const string HashExtension = ".hash";
        /// <summary>
        /// Keys with this prefix are SAS ids that have been calculated; the total in
        /// StartHashingAsync excludes them so each sample is counted once, by content hash.
        /// </summary>
        private const string SasIdPrefix = "a-";
        /// <summary>
        /// Splits a stored line into path and timestamp, so a path that itself contains '%' gives a
        /// line that CleanBadDataLines drops.
        /// </summary>
        private const char LinePartSeparator = '%';
        private const string DataFolderName = "SampleHash";

        /// <summary>
        /// Public and writable so Reset can swap in a fresh instance; the constructor is private,
        /// so this is the only way to get one.
        /// </summary>
        public static HashManager Instance = new HashManager();

        private static readonly string[] SampleExtensions = new[]
                                            {
                                                ".mp3", ".wav", ".aif", ".aiff"
                                            };

        /// <summary>
        /// Key is a hash or SAS id; value holds lower-cased paths. RemoveSampleFromCache drops a
        /// key once its list is empty.
        /// </summary>
        private readonly Dictionary<string, List<string>> _sampleCache = new Dictionary<string, List<string>>();

        private HashManager()
        {
        }

        /// <summary>
        /// Adds nothing of its own; the work is left to the base class.
        /// </summary>
        protected override async Task ProcessNewFolder(JalsatroDirectoryChangedEventArgs e)
        {
            await base.ProcessNewFolder(e);
        }

        /// <summary>
        /// Gives the base class the folder name; MigrateToHash2 also combines this constant with
        /// the root dot directory.
        /// </summary>
        protected override string GetDataFolderName()
        {
            return DataFolderName;
        }

        /// <summary>
        /// Used for testing.
        /// </summary>
        public static void Reset()
        {
            Instance = new HashManager();
        }

        public async Task StartHashingAsync(IEnumerable<KeyValuePair<string, string>> additionalSearchLocations = null, bool asap = true)
        {
            // Clearing before the cleanup step means the cache is rebuilt only from hash files
            // that still match their samples.
            Clear();
            await CleanUpExistingHashesAsync();

            if (!asap)
                await Task.Delay(5000); // wait a little bit, we don't always need to hash immediately.

            // The root's dot directory is passed as excludedDir, so files under it are not hashed.
            await HashDirectoryAsync(JalsatroDirectory.GetRootDir(),
                JalsatroDirectory.GetRootDotJalsatroDir(),
                asap);

            foreach (var username in PersistableApplicationState.Instance.GetAllUsers())
            {
                // An empty custom path falls back to the user's default directory. A failure for
                // one user is logged and the loop goes on to the next user.
                var userFolder = PersistableApplicationState.Instance.GetCustomJalsatroFolderPath(username);

                try
                {
                    if (string.IsNullOrEmpty(userFolder))
                        userFolder = JalsatroDirectory.Instance.GetDefaultDirectory(username);
                    await HashDirectoryAsync(userFolder,
                                             JalsatroDirectory.GetDotDirForFolder(userFolder),
                                             asap);
                }
                catch (Exception e)
                {
                    Log.ExceptionHandled("Sample hashing", e);
                }
            }

            if (additionalSearchLocations != null)
            {
                foreach (var folder in additionalSearchLocations)
                {
                    // Key is the folder to scan and Value the folder to exclude; a null Value
                    // becomes empty, which turns exclusion off.
                    await HashDirectoryAsync(folder.Key, folder.Value ?? string.Empty, asap);
                }
            }

            // ReSharper disable RedundantNameQualifier
            Log.AppEvent("Done caching sample hashes. Total samples: {0}",
                _sampleCache.Where(kvp => !kvp.Key.StartsWith(SasIdPrefix)).Sum(kvp => kvp.Value.Count));
            // ReSharper restore RedundantNameQualifier
        }

        /// <summary>
        /// Empties only the in-memory cache; the hash files on disk stay.
        /// </summary>
        internal void Clear()
        {
            _sampleCache.Clear();
        }

        /// <summary>
        /// Reads the store in the root dot directory rather than DataFolder, and returns at once if
        /// that folder is missing.
        /// </summary>
        internal static async Task MigrateToHash2()
        {
            await Task.Run(async () =>
                {
                    var dataFolder = Path.Combine(JalsatroDirectory.GetRootDotJalsatroDir(), DataFolderName);
                    if (!Directory.Exists(dataFolder))
                        return;

                    foreach (var hashFile in Directory.GetFiles(dataFolder, "*" + HashExtension))
                    {
                        try
                        {
                            // An entry is registered only if its file exists, its hash file has a
                            // name, and its current last write is no newer than the stored one.
                            // For example, a stored time of 10:00 with a file now written at 10:05
                            // is skipped.
                            var samples = await GetSamplesForHashFileAsync(hashFile);
                            foreach (var s in samples)
                            {
                                var sample = s.Key;
                                if (sample == null || !File.Exists(sample))
                                    continue;
                                var hash = Path.GetFileNameWithoutExtension(hashFile);
                                if (string.IsNullOrWhiteSpace(hash))
                                    continue;
                                var lastWrite = s.Value;
                                var fileInfo = new FileInfo(sample);
                                if (fileInfo.LastWriteTimeUtc > lastWrite)
                                    continue;

                                HashManager2.Instance.RegisterSample(sample, hash, lastWrite);
                            }
                        }
                        catch
                        {
                        }

                        // Saves after each hash file, even when reading that file threw and the
                        // empty catch swallowed the error.
                        await HashManager2.Instance.SaveData();
                    }

                    // Deletes the whole old store after the loop, including entries skipped as
                    // stale.
                    Directory.Delete(dataFolder, true);
                });
        }

        /// <summary>
        /// Reloads the disk store into the cache. Any stale entry deletes its entire hash file, and
        /// the remaining entries of that file are still examined.
        /// </summary>
        private async Task CleanUpExistingHashesAsync()
        {
            await Task.Run(
                async () =>
                {
                    foreach (var hashFile in Directory.GetFiles(DataFolder, "*" + HashExtension))
                    {
                        try
                        {
                            var samples = await GetSamplesForHashFileAsync(hashFile);
                            foreach (var s in samples)
                            {
                                var sample = s.Key;
                                if (sample == null || !File.Exists(sample))
                                {
                                    File.Delete(hashFile);
                                    continue;
                                }
                                var hash = Path.GetFileNameWithoutExtension(hashFile);

                                if (string.IsNullOrWhiteSpace(hash))
                                {
                                    File.Delete(hashFile);
                                    continue;
                                }

                                var lastWrite = s.Value;
                                var fileInfo = new FileInfo(sample);
                                // A line with no separator or an unparsable time reads as
                                // DateTime.MinValue, so any existing file counts as newer and the
                                // hash file is deleted.
                                if (fileInfo.LastWriteTimeUtc > lastWrite)
                                {
                                    File.Delete(hashFile);
                                    continue;
                                }

                                AddSampleToCache(hash, sample);
                            }
                        }
                        catch
                        {
                        }
                    }
                });
        }

        private string GetHashFilePath(string hash)
        {
            return Path.Combine(DataFolder, hash + HashExtension);
        }

        /// <summary>
        /// Skips when the path is already cached under this same key; a cached path under another
        /// key still goes on to AddFileAsync, which moves it.
        /// </summary>
        private async Task AddItemAsync(string path, string hash, bool isSas)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(hash))
                return;
            if (_sampleCache.ContainsKey(hash) && _sampleCache[hash].Contains(path.ToLower()))
                return; // no need to re-add.

            // The directory must exist before AddSampleToHashFileAsync writes into it.
            DataFolder.EnsureDirectoryExists();

            await AddFileAsync(path, hash);
        }

        /// <summary>
        /// Recursively scans for sample files and adds each one twice, by content hash and by SAS
        /// id.
        /// </summary>
        private async Task HashDirectoryAsync(string jalsatroDir, string excludedDir, bool asap = false)
        {
            if (!Directory.Exists(jalsatroDir))
                return;

            var directory = new DirectoryInfo(jalsatroDir);
            await Task.Run(async () =>
                {
                    // One search pattern per entry in SampleExtensions, so for example "*.wav" and
                    // "*.aif" are each matched.
                    foreach (var file in directory.GetFiles(SampleExtensions.Select(ext => "*" + ext), SearchOption.AllDirectories))
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(excludedDir) &&
                                file.DirectoryName != null &&
                                file.FullName.IsSubPathOf(excludedDir))
                                continue; //under excluded directory (jalsatro dot dir). skip it.

                            // A path cached under any key is not hashed again, which makes a
                            // rescan after CleanUpExistingHashesAsync cheap for unchanged files.
                            if (IsInCache(file.FullName))
                                continue;

                            await AddItemAsync(file.FullName, await file.FullName.GetFileHashAsync(), false);
                            await AddItemAsync(file.FullName, await file.FullName.GetFileSasIdAsync(), true);
                            // When not asap, a 10 ms pause after each file slows the scan, so
                            // 1,000 new files add about 10 seconds.
                            if (!asap)
                                await Task.Delay(10);
                        }
                        catch (Exception x)
                        {
                            // A failure is logged per file, and the scan goes on with the next
                            // one.
                            Log.Error(string.Format("Failed hashing file: {0}", file.Name), x);
                        }
                    }
                });
        }

        public string GetExistingSamplePath(string hash, string extension = null)
        {
            return GetSamplePath(hash, extension);
        }

        /// <summary>
        /// Like GetExistingSamplePath, but the key must be a SAS id with the "a-" prefix or the
        /// result is null.
        /// </summary>
        public string GetExistingDecodedSamplePath(string sasId, string extension = null)
        {
            return GetSamplePath(sasId, extension, true);
        }

        /// <summary>
        /// Recomputes the key of a file on disk so a lookup can check that a stored entry still
        /// holds. It returns null for an empty or missing path, and waits at most 5000 ms for the
        /// SAS id before throwing TimeoutException.
        /// </summary>
        private string GetFileKey(string file, bool useSasId)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            const int timeout = 5000;

            if (!useSasId)
                return StringExtensions.GetFileHash(file, false);

            var t = StringExtensions.GetFileSasIdAsync(file);
            if (!t.Wait(timeout))
                throw new TimeoutException("Processing SAS ID took too long.");
            if (t.Exception != null)
                throw t.Exception.InnerException;
            return t.Result;
        }

        private string GetSamplePath(string hash, string extension, bool useSasId = false)
        {
            try
            {
                const int timeout = 5000;

                // A SAS lookup without the prefix returns null before any cache or disk access.
                if (useSasId && !hash.StartsWith(SasIdPrefix))
                    return null;

                if (_sampleCache.ContainsKey(hash))
                {
                    // Walks a copy because entries may be removed from the live list inside the
                    // loop.
                    foreach (var sample in _sampleCache[hash].ToArray())
                    {
                        if (!File.Exists(sample))
                        {
                            RemoveSampleFromCache(hash, sample);
                            continue;
                        }
                        var fileHash = GetFileKey(sample, useSasId);
                        // A stale in-memory entry is removed from the cache only; its hash file is
                        // left as it is.
                        if (fileHash != hash)
                        {
                            //I don't know how this file changed hash.  Let's remove it.
                            RemoveSampleFromCache(hash, sample);
                            continue;
                        }
                        // An entry that fails the extension filter stays cached, and the search
                        // tries the next entry.
                        if (extension != null && !FileTypesMatch(extension, sample))
                            continue;
                        return sample; //match found
                    }
                }
                // Falls back to the hash file on disk when the cache has no valid match, waiting
                // at most 5000 ms to read it.
                var path = GetHashFilePath(hash);
                if (!File.Exists(path))
                    return null;

                var task = GetSamplesForHashFileAsync(path);
                if (!task.Wait(timeout))
                    throw new TimeoutException();

                if (!task.Result.Any())
                    return null;

                // If the hash store is stale, the sample might have some other hash
                // (e.g., this hash file might represent a cached MP3+WAV-hash).

                foreach (var val in task.Result)
                {
                    var sample = val.Key;
                    var fileHash = GetFileKey(sample, useSasId);
                    // The entry is stale, so it is removed from this key's file and, if the file
                    // still yields a key, filed under that key in memory and on disk. Both writes
                    // run without being awaited, and LogHelper.LogOnError receives their tasks.
                    if (fileHash != hash)
                    {
                        LogHelper.LogOnError(RemoveSampleFromHashFileAsync(sample, hash), Log);
                        if (fileHash != null)
                        {
                            AddSampleToCache(fileHash, sample);
                            LogHelper.LogOnError(AddSampleToHashFileAsync(fileHash, sample), Log);
                        }
                        continue;
                    }
                    // A valid entry is cached even when the extension filter then rejects it.
                    AddSampleToCache(hash, sample);

                    if (extension != null && !FileTypesMatch(extension, sample))
                        continue;

                    return sample;
                }

                return null;
            }
            catch (Exception e)
            {
                // Any error, including either timeout, is logged and the lookup reports no match.
                Log.Error(string.Format("Failed to lookup hash file: {0}", hash), e);
                return null;
            }
        }

        /// <summary>
        /// Matches when the extensions are equal ignoring case, or when SampleType maps both to the
        /// same type. Either input being empty gives false.
        /// </summary>
        private static bool FileTypesMatch(string targetExtension, string possibleMatch)
        {
            if ((string.IsNullOrEmpty(targetExtension)) ||
                (string.IsNullOrEmpty(possibleMatch)))
                return false;

            var matchExt = Path.GetExtension(possibleMatch);
            if (targetExtension.Equals(matchExt, StringComparison.OrdinalIgnoreCase))
                return true;

            var targetType = SampleType.GetTypeForExtension(targetExtension);
            var matchType = SampleType.GetTypeForExtension(matchExt);

            return targetType == matchType;
        }

        /// <summary>
        /// Normalizes to a full path, then registers the content hash and, when one is returned,
        /// the SAS id.
        /// </summary>
        public async Task AddFileAsync(string samplePath)
        {
            samplePath = Path.GetFullPath(samplePath);
            var hash = await samplePath.GetFileHashAsync();
            await AddFileAsync(samplePath, hash);
            var sasId = await samplePath.GetFileSasIdAsync();
            if (!string.IsNullOrEmpty(sasId))
                await AddFileAsync(samplePath, sasId);
        }

        private static bool IsSasId(string hash)
        {
            if (string.IsNullOrEmpty(hash))
                return false;

            // The "a-" prefix has a dash too, so every prefixed key counts as a SAS id here.
            return hash.Contains("-"); //SasIds are "{md5}-{length}".  Hashes are only "{md5}".
        }

        /// <summary>
        /// Registers one key for a sample, first moving it off any other key of the same kind. For
        /// example, a new content hash replaces the old content hash, but the SAS-id entry is kept.
        /// </summary>
        private async Task AddFileAsync(string samplePath, string hash)
        {
            if (string.IsNullOrEmpty(samplePath) || string.IsNullOrEmpty(hash))
                return;

            var isSasId = IsSasId(hash);
            // A SAS id with a dash but no "a-" prefix is ignored.
            if (isSasId && !hash.StartsWith(SasIdPrefix)) //SAS ID used for patterns and has not yet been calculated.
                return;

            samplePath = samplePath.ToLower();

            // Finds keys of the same kind, other than the new one, that still list this path. It
            // removes the path from the cache and from each key's file. Errors from those file
            // writes are ignored.
            if (_sampleCache.Values.Any(l => l.Contains(samplePath)))
            {
                (from kvp in _sampleCache where kvp.Value.Contains(samplePath) &&
                                                IsSasId(kvp.Key) == isSasId &&
                                                kvp.Key != hash //this sample is stale (was found under a different hash.)
                 select kvp).ToList().ForEach(async kvp =>
                 {
                     RemoveSampleFromCache(kvp.Key, samplePath);
                     try
                     {
                         await RemoveSampleFromHashFileAsync(samplePath, kvp.Key);
                     }
                     catch
                     {
                         // no-op
                     }
                 });
            }

            // The hash file is written only when the cache gained a new entry, so an already
            // cached pair does not add a duplicate line.
            if (AddSampleToCache(hash, samplePath))
            {
                try
                {
                    Log.DebugFormat("Adding sample {0} to sample hash data set as {1} on {2}", samplePath, hash,
                        Thread.CurrentThread.ManagedThreadId);
                }
                catch
                {
                    Log.DebugFormat("Adding sample {0} to sample hash data set", samplePath);
                }

                try
                {
                    await AddSampleToHashFileAsync(hash, samplePath);
                }
                catch
                {
                    // no-op: save isn't critical here.
                }
            }
        }

        /// <summary>
        /// Stores the file's current last write time, which cleanup and migration later compare
        /// against the file on disk.
        /// </summary>
        private static string GetSampleLine(string samplePath)
        {
            var lastWrite = new FileInfo(samplePath).LastWriteTimeUtc;
            return string.Format("{0}{2}{1}", samplePath.ToLower(), lastWrite.ToFileTimeUtc(), LinePartSeparator);
        }

        private static string[] GetSampleLineParts(string line)
        {
            return line.Split(LinePartSeparator);
        }

        /// <summary>
        /// Keeps only lines with exactly one separator; "c:\a.wav%123" stays, while "c:\a.wav" and
        /// "c:\50%.wav%123" are removed.
        /// </summary>
        private static void CleanBadDataLines(List<string> allLines)
        {
            // clean bad data: if it doesn't have exactly one separator remove it.
            foreach (var badLine in (from l in allLines
                                     where l.Count(c => c == LinePartSeparator) != 1
                                     select l).ToList())
            {
                allLines.Remove(badLine);
            }
        }

        /// <summary>
        /// Rewrites the whole file: it reads the existing lines, drops malformed ones, and appends
        /// the new line. An existing line for the same path is not checked for.
        /// </summary>
        private async Task AddSampleToHashFileAsync(string hash, string samplePath)
        {
            var hashFile = GetHashFilePath(hash);
            var allLines = new List<string>();

            if (File.Exists(hashFile))
                allLines.AddRange(await Task.Run(() => File.ReadAllLines(hashFile).ToList()));

            CleanBadDataLines(allLines);

            allLines.Add(GetSampleLine(samplePath));

            await Task.Run(() => File.WriteAllLines(hashFile, allLines));
        }

        /// <summary>
        /// Removes every line whose path part equals the lower-cased sample. The file is deleted
        /// once no lines remain, so a key file never stays behind empty.
        /// </summary>
        private async Task RemoveSampleFromHashFileAsync(string sample, string hash)
        {
            var hashFile = GetHashFilePath(hash);
            var samples = File.ReadAllLines(hashFile).ToList();
            CleanBadDataLines(samples);

            foreach (var mySample in (from s in samples where GetSampleLineParts(s).FirstOrDefault() == sample.ToLower() select s).ToList())
            {
                samples.Remove(mySample);
            }

            if (samples.Any())
                await Task.Run(() => File.WriteAllLines(hashFile, samples));
            else
                await Task.Run(() => File.Delete(hashFile));
        }

        private async Task<IEnumerable<KeyValuePair<string, DateTime>>> GetSamplesForHashAsync(string hash)
        {
            return await GetSamplesForHashFileAsync(GetHashFilePath(hash));
        }

        /// <summary>
        /// A missing file yields an empty set. Each line becomes a pair of path and last write
        /// time, which is DateTime.MinValue when the time part is missing or unparsable.
        /// </summary>
        public static async Task<IEnumerable<KeyValuePair<string, DateTime>>> GetSamplesForHashFileAsync(string hashFile)
        {
            if (!File.Exists(hashFile))
            {
                return new Dictionary<string, DateTime>();
            }
            return await Task.Run(() => File.ReadAllLines(hashFile).Select(l =>
                {
                    var parts = GetSampleLineParts(l);
                    var sample = parts.FirstOrDefault();
                    var lastWrite = DateTime.MinValue;
                    // ReSharper disable once InvertIf
                    if (parts.Count() > 1)
                    {
                        long lastWriteFileTime;
                        // The number is a UTC Windows file time, as written by GetSampleLine.
                        if (long.TryParse(parts.ElementAt(1), out lastWriteFileTime))
                            lastWrite = DateTime.FromFileTimeUtc(lastWriteFileTime);
                    }
                    return new KeyValuePair<string, DateTime>(sample, lastWrite);
                }).ToList());
        }

        /// <summary>
        /// Searches every key's list, so the cost grows with the total number of cached paths.
        /// </summary>
        private bool IsInCache(string samplePath)
        {
            return _sampleCache.Any(kvp => kvp.Value.Contains(samplePath.ToLower()));
        }

        /// <summary>
        /// Returns true only when the lower-cased path was not yet under this key. A null list is
        /// replaced by a new one.
        /// </summary>
        private bool AddSampleToCache(string hash, string sample)
        {
            if (string.IsNullOrEmpty(hash) ||
                string.IsNullOrEmpty(sample))
                return false;

            var sampleToAdd = sample.ToLower();

            if (_sampleCache.ContainsKey(hash) && _sampleCache[hash] != null)
            {
                if (!_sampleCache[hash].Contains(sampleToAdd))
                {
                    _sampleCache[hash].Add(sampleToAdd);
                    return true;
                }
            }
            else
            {
                _sampleCache[hash] = new List<string> { sampleToAdd };
                return true;
            }

            return false;
        }

        private bool RemoveSampleFromCache(string hash, string sample)
        {
            if (!_sampleCache.ContainsKey(hash) || _sampleCache[hash] == null)
                return false;
            // Compares in lower case, since all stored paths are lower-cased.
            var retVal = _sampleCache[hash].Remove(sample.ToLower());

            if (!_sampleCache[hash].Any())
                _sampleCache.Remove(hash);

            return retVal;
        }
    }
}
