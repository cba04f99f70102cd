/*
 * Finds where each dependency file of a project lives on this machine and builds upload manifests
 * of sample or Amxd entries carrying path, size and hash, plus a Sas id for samples. Both public
 * manifest builders run through BuildManifest, which resolves each dependency with
 * GetFullPathForDependency and GetFullPathForSample, runs one FileSearcher pass for whatever is
 * still unresolved, and passes the paths left over to the caller's callback. GetFullPathForSample
 * tries candidates in a fixed order: the absolute path, a cached earlier result, the same path on
 * other ready drives, the path relative to the project, the owning application's lookup, and
 * finally a file-name search of known folders. Resolved paths are shared through _samplePaths,
 * folders that failed to search are remembered in _unavailablePaths, and the known folder list is
 * built once. When a file is locked, hashing falls back to starting the project file and retrying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business.Samples
{
    /// <summary>
    /// The protected virtual members (hash, size, Sas id, ready drives, file existence) are the
    /// points where a subclass can replace file system access.
    /// </summary>
    public class SampleProcessor
    {
        private static readonly ILog Log = LogManager.GetLogger("SampleProcessor");
        /// <summary>
        /// The project file path is the base for relative sample paths, the first known search
        /// folder and the application lookup, and it is the file started when a sample is locked
        /// for hashing.
        /// </summary>
        private readonly string _projectFilePath;

        /// <summary>
        /// Null until GetKnownSearchLocations first runs, then reused for the life of the instance.
        /// </summary>
        private List<DirectoryInfo> _knownLocations;

        /// <summary>
        /// Maps a dependency's absolute path to the local path it was resolved to. BuildManifest
        /// and the fallback search write to it, GetFullPathForSample reads it as its second
        /// candidate, and later writes overwrite earlier ones.
        /// </summary>
        private Dictionary<string, string> _samplePaths = new Dictionary<string, string>();
        /// <summary>
        /// Full names of folders whose recursive search threw. FindPathMatchInLocation skips them
        /// from then on, and nothing removes them.
        /// </summary>
        private List<string> _unavailablePaths = new List<string>();

        public SampleProcessor(string projectFilePath)
        {
            _projectFilePath = projectFilePath;
        }

        public async Task<RevisionManifest> CreateRevisionManifest(
            IEnumerable<Dependency> dependencies,
            Guid revisionUuid,
            Action<IEnumerable<string>> reportMissing,
            CancellationToken token)
        {
            // Guid.ToString gives lowercase hex with hyphens, so ToUpper yields the same id in
            // uppercase hex.
            var localRevisionManifest = new RevisionManifest
                {
                    Revision_Uuid = revisionUuid.ToString().ToUpper(),
                    Samples = new List<Sample>()
                };
            return await BuildManifest(
                dependencies,
                reportMissing,
                localRevisionManifest,
                GetSample,
                token);
        }

        /// <summary>
        /// Hashing runs first and can throw IOException, which BuildManifest catches so the
        /// dependency counts as missing. A size failure leaves the dependency's own size, and a Sas
        /// id failure leaves an empty string.
        /// </summary>
        private async Task<Sample> GetSample(Dependency dependency, string fullPath)
        {
            var hash = GetHash(fullPath);
            var fileSize = GetDependencySize(dependency, fullPath);
            var sasId = await GetSasId(fullPath);
            return new Sample
                {
                    Absolute_Path = dependency.AbsolutePath,
                    Relative_Path = dependency.RelativePath,
                    File_Name = dependency.Filename,
                    File_Size = fileSize,
                    File_Hash = hash,
                    Sas_Id = sasId,
                    Duration = dependency.Duration,
                    Sample_Rate = dependency.SampleRate,
                };
        }

        /// <summary>
        /// Runs the same pipeline as CreateRevisionManifest but fills Amxd_Files through GetAmxd,
        /// whose entries carry no Sas id, duration or sample rate.
        /// </summary>
        public async Task<RevisionAmxdManifest> CreateRevisionAmxdManifest(
            IEnumerable<Dependency> dependencies,
            Guid revisionUuid,
            Action<IEnumerable<string>> reportMissing,
            CancellationToken token)
        {
            var localRevisionManifest = new RevisionAmxdManifest
            {
                Revision_Uuid = revisionUuid.ToString().ToUpper(),
                Amxd_Files = new List<Amxd>()
            };
            return await BuildManifest(
                dependencies,
                reportMissing,
                localRevisionManifest,
                GetAmxd,
                token);
        }

        /// <summary>
        /// The manifest type and its entry type are tied together, so getNewFile must build entries
        /// of the kind that GetDataList holds.
        /// </summary>
        private async Task<T> BuildManifest<T, TData>(
            IEnumerable<Dependency> dependencies,
            Action<IEnumerable<string>> reportMissing,
            T localRevisionManifest,
            Func<Dependency, string, Task<TData>> getNewFile,
            CancellationToken token) where T : Api.Models.RevisionManifestBase<TData> where TData : SupportingDataFile
        {
            var missingDependencies = new List<Dependency>();

            foreach (var dependency in dependencies)
            {
                // On cancellation the manifest built so far is returned at once, with no fallback
                // search and no missing report.
                if (token.IsCancellationRequested)
                    return localRevisionManifest;

                // A null dependency is skipped and is not reported as missing.
                if (dependency == null) continue;

                try
                {
                    // Returns null when the file name has invalid characters, which the next check
                    // turns into a missing dependency.
                    var fullPath = await GetFullPathForDependency(dependency);

                    if (string.IsNullOrEmpty(fullPath) || !FileExists(fullPath))
                    {
                        Log.WarnFormat("Could not locate file for dependency {0}", dependency.AbsolutePath);
                        missingDependencies.Add(dependency);
                        continue;
                    }

                    // Caching the resolved path lets later GetFullPathForSample calls for the same
                    // absolute path find the file quickly.
                    _samplePaths[dependency.AbsolutePath] = fullPath;

                    var manifestFile = await getNewFile(dependency, fullPath);
                    localRevisionManifest.GetDataList().Add(manifestFile);
                }
                catch (Exception ex)
                {
                    // Any failure, including a hash that cannot be computed, moves the dependency
                    // to the missing list so the fallback search gets a second chance at it.
                    LogHelper.ExceptionHandled(Log, "Failed gathering data for file: " + dependency.AbsolutePath, ex);
                    missingDependencies.Add(dependency);
                }
            }
            if (missingDependencies.Any())
            {
                var timer = new Stopwatch();
                timer.Start();
                var searchCount = missingDependencies.Count;

                // The fallback removes found dependencies from missingDependencies in place. For
                // example, with 5 missing and 3 found, the log reads 5 searched and 2 left.
                await CheckDependencyFallbacks(localRevisionManifest, missingDependencies, getNewFile);

                Log.DebugFormat("Search for {0} missing dependencies left {1} in {2}ms", searchCount, missingDependencies.Count, timer.ElapsedMilliseconds);
                var missingPaths = missingDependencies.Select(d => d.AbsolutePath).ToArray();
                if (missingPaths.Any())
                {
                    // Called only when something is still missing after the fallback, so the
                    // callback never receives an empty set.
                    reportMissing(missingPaths);
                }
            }

            return localRevisionManifest;
        }

        private async Task<Amxd> GetAmxd(Dependency dependency, string fullPath)
        {
            var hash = GetHash(fullPath);
            var fileSize = GetDependencySize(dependency, fullPath);
            return new Amxd
            {
                Absolute_Path = dependency.AbsolutePath,
                Relative_Path = dependency.RelativePath,
                File_Name = dependency.Filename,
                File_Size = fileSize,
                File_Hash = hash,
            };
        }

        private async Task CheckDependencyFallbacks<T>(
            RevisionManifestBase<T> revisionManifest,
            List<Dependency> missingDependencies,
            Func<Dependency, string, Task<T>> getNew) where T : SupportingDataFile
        {
            // One batched search over all missing absolute paths; the result is a list of
            // candidate paths shared by every missing dependency.
            var searchResults = await new FileSearcher().FindFileMatches(missingDependencies.Select(d => d.AbsolutePath).ToList());

            if (searchResults.Any())
            {
                // The loop walks a copy because matched dependencies are removed from the list
                // inside it.
                foreach (var missing in missingDependencies.ToArray())
                {
                    try
                    {
                        var fileName = Path.GetFileName(missing.AbsolutePath);
                        // Keeps the candidates whose file name equals the missing one, ignoring
                        // case, and normalises each to a full path.
                        var nameMatches = searchResults
                            .Where(r => Path.GetFileName(r).Equals(fileName, StringComparison.OrdinalIgnoreCase))
                            .Select(p => new FileInfo(p).FullName)
                            .ToList();
                        var matchPath = FileSearcher.GetBestMatch(
                            missing.AbsolutePath,
                            fileName,
                            nameMatches);
                        // With no best match, or a match that is not on disk, the dependency stays
                        // in the missing list.
                        if (matchPath == null || !File.Exists(matchPath)) continue;

                        _samplePaths[missing.AbsolutePath] = matchPath;

                        var sample = await getNew(missing, matchPath);
                        revisionManifest.GetDataList().Add(sample);
                        // Removal happens only after the entry has been added, so an exception
                        // above leaves the dependency missing.
                        missingDependencies.Remove(missing);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(Log, "Sample path fallback: " + missing.AbsolutePath, ex);
                    }
                }
            }
        }

        public async Task<string> GetFullPathForDependency(Dependency dependency)
        {
            // A name with a character from Path.GetInvalidFileNameChars yields null, which
            // BuildManifest treats as a missing dependency.
            if (dependency.Filename.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            {
                return null;
            }

            // File_Hash is null here, so every FileMatchesSample check during resolution only
            // tests that the file exists.
            var sample = new Sample
                {
                    Absolute_Path = dependency.AbsolutePath,
                    Relative_Path = dependency.RelativePath,
                    File_Size = dependency.FileSize,
                    File_Name = dependency.Filename,
                    File_Hash = null,
                };

            return await GetFullPathForSample(sample);
        }

        private IEnumerable<DirectoryInfo> GetKnownSearchLocations()
        {
            // After the first call the list is reused as it is, even if an exception left it
            // partly filled.
            if (_knownLocations != null) return _knownLocations;

            _knownLocations = new List<DirectoryInfo>();
            try
            {
                var projectDir = new FileInfo(_projectFilePath).Directory;
                // The project folder is added first, so it is searched before the user folders.
                _knownLocations.Add(projectDir);
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Project folder resolution", ex);
            }

            // All user and system folders share one try block. If one lookup throws, the folders
            // after it are not added but the ones before it stay.
            try
            {
                const Environment.SpecialFolder my_music = Environment.SpecialFolder.MyMusic;

                var rootJalsatroDir = new DirectoryInfo(JalsatroDirectory.GetCurrentUserDir());
                _knownLocations.Add(rootJalsatroDir);

                var jalsatroPromosDir = new DirectoryInfo(Environment.GetFolderPath(my_music));
                _knownLocations.Add(jalsatroPromosDir);

                var homeDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                _knownLocations.Add(homeDir);

                var desktopDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                _knownLocations.Add(desktopDir);

                var userProfileDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                _knownLocations.Add(userProfileDir);

                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The Ableton folder under the common application data folder is the last location
                // searched.
                var abletonPath = Path.Combine(programData, "Ableton");
                _knownLocations.Add(new DirectoryInfo(abletonPath));
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Adding search locations", ex);
            }

            Log.DebugFormat("Setting up known search locations: {0}", string.Join(";", _knownLocations.Select(di => di.FullName)));

            return _knownLocations;
        }

        /// <summary>
        /// Each step runs only when the candidate before it failed the existence and, if a hash is
        /// given, hash check.
        /// </summary>
        public async Task<string> GetFullPathForSample(ISampleData neededSample)
        {
            var fullPath = neededSample.Absolute_Path;

            // Exceptions from this first check, such as a hash failure, are not caught here and
            // reach the caller.
            if (!await FileMatchesSample(fullPath, neededSample.File_Hash))
            {
                Log.DebugFormat("No sample match on absolute path {0}", fullPath);

                // Check previously resolved sample paths
                try
                {
                    // A cached path comes from an earlier BuildManifest or fallback match for the
                    // same absolute path.
                    if (_samplePaths.ContainsKey(fullPath))
                    {
                        fullPath = _samplePaths[fullPath];
                        if (await FileMatchesSample(fullPath, neededSample.File_Hash))
                        {
                            Log.DebugFormat("Using cached sample path {0} for {1}", fullPath, neededSample.Absolute_Path);
                            return fullPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Cached resolved sample path", ex);
                }

                try
                {
                    // Returns null when no ready drive holds the file. If it throws, fullPath
                    // keeps its previous value, which the next line checks again.
                    fullPath = CheckForSamplesOnOtherVolumes(neededSample.Absolute_Path);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Sample volume check", ex);

                }
                if (string.IsNullOrEmpty(fullPath) || !await FileMatchesSample(fullPath, neededSample.File_Hash))
                {
                    Log.Debug("No sample match on other drives");

                    // Resolves the sample's relative path against the project file location.
                    fullPath = PathTranslator.FromLocalPlusServerRelative(_projectFilePath, neededSample.Relative_Path);
                    if (string.IsNullOrEmpty(fullPath) || !await FileMatchesSample(fullPath, neededSample.File_Hash))
                    {
                        Log.DebugFormat("No sample match on relative path {0} as {1}", neededSample.Relative_Path, fullPath);
                        try
                        {
                            // If the lookup throws, fullPath keeps the relative-path candidate,
                            // which the next check rejects again.
                            var app = _projectFilePath.GetApplicationForFile();
                            Log.DebugFormat("Checking {1} for sample {0}", neededSample.File_Name, app.DisplayName);

                            fullPath = await app.GetFullPathForSample(neededSample);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.ExceptionHandled(Log, "Sample path resolution", ex);
                        }
                        if (string.IsNullOrEmpty(fullPath) || !await FileMatchesSample(fullPath, neededSample.File_Hash))
                        {
                            Log.DebugFormat("No sample match - checking known folders for matching file name: {0}", neededSample.File_Name);
                            Log.DebugFormat("Checking for sample {0} in knownLocations", neededSample.File_Name);

                            // Folders are tried in the order GetKnownSearchLocations built them,
                            // and the first folder with a name match wins.
                            foreach (var folder in GetKnownSearchLocations())
                            {
                                // This step matches by file name only. The found path is returned
                                // without a hash check.
                                var match = FindPathMatchInLocation(neededSample, folder);
                                if (match != null)
                                {
                                    fullPath = match;
                                    return fullPath;
                                }
                            }
                        }
                    }
                }
            }

            // When every step fails, the last candidate tried is returned unchecked, possibly
            // null. BuildManifest checks again that the file exists.
            return fullPath;
        }

        private string FindPathMatchInLocation(ISampleData neededSample, DirectoryInfo folder)
        {
            // Null input gives an empty string rather than null.
            if (neededSample == null || folder == null)
            {
                return String.Empty;
            }
            if (_unavailablePaths.Contains(folder.FullName))
            {
                // the folder seems to be flagged as locked
                // no need to look go over it
                return null;
            }

            try
            {
                // Searches the whole tree under the folder for files with exactly this name.
                // Access errors land in the catch below.
                var nameMatches = folder.GetFiles(neededSample.File_Name, SearchOption.AllDirectories);
                if (nameMatches.Any())
                {
                    if (nameMatches.Count() == 1)
                    {
                        // A single hit is returned without comparing paths.
                        return nameMatches.Single().FullName;
                    }

                    return GetBestMatch(neededSample, nameMatches);
                }
            }
            catch (Exception ex)
            {
                // Marking the folder means later samples skip it instead of failing on it again.
                _unavailablePaths.Add(folder.FullName);
                LogHelper.ExceptionHandled(Log, "Sample path local fallback", ex);
            }
            return null;
        }

        private static string GetBestMatch(ISampleData neededSample, IEnumerable<FileInfo> nameMatches)
        {
            // Candidates are lowercased before FileSearcher.GetBestMatch compares them with the
            // sample's absolute path and file name.
            var nameMatchStrings = nameMatches.Select(fi => fi.FullName.ToLower()).ToList();
            return FileSearcher.GetBestMatch(neededSample.Absolute_Path, neededSample.File_Name, nameMatchStrings);
        }

        protected virtual string GetHash(string fullPath)
        {
            string fileHash;
            try
            {
                fileHash = fullPath.GetFileHash(true);
            }
            catch (IOException)
            {
                fileHash = GetFileHashForLockedFile(_projectFilePath, fullPath);
                if (String.IsNullOrEmpty(fileHash))
                {
                    // An empty fallback result becomes an IOException, so callers handle it like
                    // any other unreadable file.
                    throw new IOException("Could not calculate hash for file: " + fullPath);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                fileHash = GetFileHashForLockedFile(_projectFilePath, fullPath);

                if (String.IsNullOrEmpty(fileHash))
                {
                    throw new IOException("Could not calculate hash for file: " + fullPath);
                }
            }
            return fileHash;
        }

        private long GetDependencySize(Dependency dependency, string fullPath)
        {
            // A nonzero size from the dependency is used as is. Zero is read from disk, and if
            // that fails the warning is logged and 0 is returned.
            var size = dependency.FileSize;
            if (size == 0)
            {
                try
                {
                    size = GetFileSize(fullPath);
                }
                catch (Exception ex)
                {
                    Log.Warn(String.Format("Could not get file size for file {0}", fullPath), ex);
                }
            }

            return size;
        }

        protected virtual long GetFileSize(string fullPath)
        {
            return new FileInfo(fullPath).Length;
        }

        protected virtual async Task<string> GetSasId(string fullPath)
        {
            string sas_Id = string.Empty;
            try
            {
                // A failure is logged and yields an empty string rather than an exception.
                sas_Id = await fullPath.GetFileSasIdAsync();
            }
            catch (Exception ex)
            {
                Log.Warn(string.Format("Could not get sas ID for sample {0}", fullPath), ex);
            }

            return sas_Id;
        }

        protected virtual IEnumerable<DriveInfo> GetReadyDrives()
        {
            // Drives whose DriveInfo cannot be created, or that are not ready, are dropped. The
            // list is built once so the caller can enumerate it more than once.
            var readyDrives =
                Environment.GetLogicalDrives()
                           .Select(
                               drive =>
                                   {
                                       try
                                       {
                                           return new DriveInfo(drive);
                                       }
                                       catch
                                       {
                                           return null;
                                       }
                                   })
                           .Where(d => d != null && d.IsReady)
                           .ToList();
            return readyDrives;
        }

        protected virtual bool FileExists(string fullPath)
        {
            try
            {
                // Any exception from the existence check is logged and reported as false.
                return fullPath.FileExists();
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, ex);
                return false;
            }
        }

        public static IEnumerable<string> GetFullPathsByDrive(string absolutePath, IEnumerable<DriveInfo> readyDrives)
        {
            // Joins each drive's root name with absolutePath.MinusRoot() and normalises the result
            // with Path.GetFullPath, giving one candidate per ready drive in drive order.
            return readyDrives.Select(d => Path.GetFullPath(d.RootDirectory.Name + absolutePath.MinusRoot()));
        }

        private string CheckForSamplesOnOtherVolumes(string absolutePath)
        {
            var readyDrives = GetReadyDrives();
            Log.DebugFormat("Checking drives: {0}", string.Join(",", readyDrives.Select(di => di.RootDirectory.Name)));
            var paths = GetFullPathsByDrive(absolutePath, readyDrives).ToList();
            Log.DebugFormat("Checking paths: {0}", string.Join(";", paths));

            // Returns the first candidate that exists, in drive order, or null if none does. The
            // sample's original drive is one of the candidates.
            var otherDriveSample = paths.FirstOrDefault(FileExists);

            return otherDriveSample;
        }

        protected string GetFileHashForLockedFile(string filePath, string samplePath)
        {
            var hash = String.Empty;
            try
            {
                LogHelper.AppEventDetail(Log, "File locked for hashing: {0}. Relaunching {1}.", samplePath, filePath);
                // Starts the project file, waits up to 30 seconds for it to become idle, then
                // disposes the Process object. Disposing only releases the handle and does not end
                // the process.
                var sideEffectSafeProcess = Process.Start(filePath);
                if (sideEffectSafeProcess != null)
                {
                    sideEffectSafeProcess.WaitForInputIdle(30000);
                    sideEffectSafeProcess.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Relaunch session", ex);
                // If the launch fails, the empty hash goes back, and GetHash turns it into an
                // IOException.
                return hash;
            }

            // Up to 60 attempts one second apart, blocking the thread, so the retries can last
            // about a minute after the idle wait. The loop stops at the first successful hash.
            for (var i = 0; i < 60; i++)
            {
                Task.Delay(1000).Wait();
                try
                {
                    hash = samplePath.GetFileHash(false);
                }
                catch
                {
                    continue;
                }
                break;
            }

            // One last attempt after the loop. A failure is logged and the empty hash is returned.
            if (String.IsNullOrWhiteSpace(hash))
            {
                try
                {
                    hash = samplePath.GetFileHash(false);
                }
                catch (Exception ex)
                {
                    Log.Error("Failing to open", ex);
                }
            }

            return hash;
        }

        public async Task<bool> FileMatchesSample(string fullPath, string fileHash)
        {
            // A path that does not exist never matches.
            if (!FileExists(fullPath))
            {
                return false;
            }
            // A null or empty expected hash accepts any existing file.
            if (String.IsNullOrEmpty(fileHash))
            {
                return true;
            }

            // Compares the exact hash strings. Exceptions from GetHash are not caught and reach
            // the caller.
            return GetHash(fullPath) == fileHash;
        }
    }
}
