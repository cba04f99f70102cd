using log4net;
using Microsoft.Win32;
using Jalsatro.Extensions;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jalsatro.Applications
{
    public class AbletonApplication : ISupportedApplication
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AbletonApplication));

        private static readonly ApplicationQuirks _quirks = new ApplicationQuirks {
            MultipleSessionsInFolderAreSameProject = true
        };

        private const string AbletonProcess = "ableton live";
        private const string Extension = ".als";

        public string SessionFileExtension => Extension;
        /// <summary>
        /// Prefix match, so any process whose name begins with "ableton live" counts, whatever
        /// edition follows.
        /// </summary>
        public Func<Process, bool> MatchProcess => p => p.ProcessName.ToLower().StartsWith(AbletonProcess);

        private FileVersionInfo _abletonVersion;

        public FileVersionInfo FindVersion()
        {
            _abletonVersion = FindAbletonVersion();
            return _abletonVersion;
        }

        private bool? _isInstalled;

        public bool IsInstalled
        {
            get {

                // The result is cached after the first check, so an install or removal later is
                // not picked up.
                if (!_isInstalled.HasValue) {
                    var installPath = FindAbletonExe();
                    // A file association for .als counts as installed even when no executable is
                    // found.
                    _isInstalled = (!string.IsNullOrEmpty(installPath) && File.Exists(installPath)) || ExternalProcess.ExtensionHasFileAssociation(Extension);

                    if (!_isInstalled.Value) {
                        log.Warn("No Ableton installation found");
                        return false;
                    }
                    else {
                        log.Debug("Ableton installation found");
                    }
                }

                return _isInstalled.Value;
            }
        }

        public string DisplayName => "Ableton";

        public AudioProjectType ProjectType => AudioProjectType.Ableton;

        public ApplicationQuirks Quirks => _quirks;

        public string NotificationIdentifier => "ableton";

        public string ReportingIdentifier => "ableton";

        public string ProductUrl => "https://www.ableton.com/";

        public string GetRelativeProjectPath(string localPath)
        {
            var relativePath = localPath.MinusRoot();
            try {
                // Relative to the grandparent folder, so the project folder name is kept; e.g.
                // C:\Music\Song Project\Song.als gives "Song Project\Song.als". Falls back to the
                // root-stripped path on failure.
                relativePath = localPath.AsRelativePath(ExtendedPath.GetDirectoryName(ExtendedPath.GetDirectoryName(localPath)));
            }
            catch (Exception ex) {
                log.ExceptionHandled(ex);
            }

            return relativePath;
        }

        /// <summary>
        /// Registry install lookup first, then the application associated with .als; null if
        /// neither finds one.
        /// </summary>
        public static string FindAbletonExe()
        {
            var installInfo = GetAbletonInstallFromRegistry();
            if (installInfo != null) {
                return installInfo.FullName;
            }

            var appPath = ExternalProcess.GetApplicationPathForExtension(Extension);
            if (!string.IsNullOrEmpty(appPath)) {
                return appPath;
            }

            return null;
        }

        private static FileInfo GetAbletonInstallFromRegistry()
        {
            const string abletonKeyPath = @"Software\Ableton";
            using (var abletonKey = RegistryHelper.GetCurrentUserKey(abletonKeyPath, false, true)) {
                if (abletonKey == null) {
                    log.WarnFormat("Ableton application lookup failed to find key: {0}", abletonKeyPath);
                    return null;
                }

                //Ableton version specific key, e.g. "Ableton 9 InstallPath"
                foreach (var subKeyName in abletonKey.GetSubKeyNames()) {
                    using (var subKey = abletonKey.OpenSubKey(subKeyName)) {
                        if (subKey == null) {
                            continue;
                        }

                        //"InstallPath = C:\Program Files (x86)\Ableton\Live 9 Standard"
                        if (subKey.GetValueNames().Contains("InstallPath")) {
                            var path = subKey.GetValue("InstallPath").ToString();

                            try {
                                var dirInfo = new DirectoryInfo(path);
                                if (dirInfo.Exists) {
                                    // Older installs have only one exe, eg: Ableton Live 9 Standard.exe
                                    // Newer installs have multiple exes with selections based on configuration
                                    var exeFiles = dirInfo.GetFiles("Ableton Live *.exe", SearchOption.AllDirectories);
                                    if (exeFiles.Any()) {

                                        log.WarnFormat("Found {0} exe files in Ableton install: {1}", 
                                            exeFiles.Count(), 
                                            string.Join(",", exeFiles.Select(fi => fi.Name)));
                                        
                                        // Only executables with a product version qualify; the
                                        // first in file enumeration order is taken.
                                        var choices = exeFiles.Where(fi => !string.IsNullOrEmpty(FileVersionInfo.GetVersionInfo(fi.FullName).ProductVersion));
                                        
                                        log.WarnFormat("Found {0} versioned exe files in Ableton install: {1}", 
                                            choices.Count(),
                                            string.Join(",", choices.Select(fi => fi.Name)));

                                        if (choices.Any()) {
                                            return choices.FirstOrDefault();
                                        }
                                    }

                                    log.WarnFormat("Ableton application not found in folder: {0}", dirInfo.FullName);
                                }
                                else {
                                    log.WarnFormat("Ableton application lookup failed on path value: {0}", path);
                                }
                            }
                            catch (Exception ex) {
                                log.ExceptionHandled("Ableton app lookup", ex);
                            }
                        }
                    }
                }

                // Reached only when no subkey yielded a usable executable.
                log.WarnFormat("Ableton application not found in keys: {0}", String.Join(";", abletonKey.GetSubKeyNames()));
            }

            return null;
        }

        private static FileVersionInfo FindAbletonVersion()
        {
            var abletonExe = FindAbletonExe();
            if (string.IsNullOrEmpty(abletonExe)) {
                return null;
            }

            var abletonVersion = FileVersionInfo.GetVersionInfo(abletonExe);
            log.AppEvent("Ableton Version from {0}: {1}", abletonExe, abletonVersion.ProductVersion);
            return abletonVersion;
        }

        private static string BuildPath(string parentPath, string name)
        {
            // Removes a trailing separator first so the join never doubles it.
            return $"{parentPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}{name}";
        }

        /// <summary>
        /// Builds a file's path by walking parent_id links upward, recursing until a row has no
        /// parent or cannot be found.
        /// </summary>
        private static async Task<string> GetPathForFileAsync(SQLiteConnection connection, object result)
        {
            if (result == null) {
                return string.Empty;
            }

            int fileId;
            try {
                // A parent_id that cannot be converted to an int ends the walk, so that level is
                // treated as a root.
                fileId = Convert.ToInt32(result);
            }
            catch {
                return string.Empty;
            }

            return await Task.Run(async () => {

                using (var commandFiles = new SQLiteCommand("SELECT parent_id, name FROM files WHERE file_id = @file_id", connection)) {
                             
                    commandFiles.Parameters.AddWithValue("@file_id", fileId);

                    using (var reader = commandFiles.ExecuteReader()) {

                        if (reader.Read()) {
                            var parent = reader["parent_id"];
                            var name = (reader["name"] ?? string.Empty).ToString();

                            var path = await GetPathForFileAsync(connection, parent);
                            // At the top level the bare name is returned, so there is no leading
                            // separator.
                            if (string.IsNullOrWhiteSpace(path)) {
                                return name;
                            }

                            return BuildPath(path, name);
                        }

                        return string.Empty;
                    }
                }
            });
        }

        private FileVersionInfo AbletonVersion
        {
            get {
                // Cached after the first successful lookup; a null result is retried on every
                // access.
                if (_abletonVersion == null) {
                    _abletonVersion = FindAbletonVersion();
                }
                return _abletonVersion;
            }
        }

        public async Task<string> GetFullPathForSample(ISampleData sample)
        {
            var fileName = sample.File_Name;
            var fileSize = sample.File_Size;
            // A size of zero or less means unknown, so matching falls back to the name alone.
            var hasSize = fileSize > 0;

            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Throws if no Ableton executable was found, because AbletonVersion is then null.
            var productName = AbletonVersion.ProductName;
            // Ableton's file index lives in a per-product folder under the roaming application
            // data.
            var abletonDbPath = Path.Combine(appData, @"Ableton", productName, @"Database\files.db");

            return await Task.Run(async () => {

                using (var connection = new SQLiteConnection($"Data Source={abletonDbPath};Version=3;")) {

                    connection.Open();

                    var sizeClause = string.Empty;
                    if (hasSize) {
                        sizeClause = "file_size = @size AND ";
                    }

                    // Several rows may match; ordering by file_id makes the lowest id win.
                    var parentFilesQuery = $"SELECT parent_id FROM files WHERE {sizeClause}name = @name ORDER BY file_id ASC";

                    using (var commandParent = new SQLiteCommand(parentFilesQuery, connection)) {

                        if (hasSize) {
                            commandParent.Parameters.AddWithValue("@size", fileSize);
                        }
                        commandParent.Parameters.AddWithValue("@name", fileName);

                        var result = commandParent.ExecuteScalar();

                        if (result != null) {

                            var parentName = await GetPathForFileAsync(connection, result);
                            // The sample name is appended to its parent's reconstructed folder
                            // path.
                            return BuildPath(parentName, fileName);
                        }
                    }
                }
                return null;
            });
        }
    }
}
