/*
 * Detects FL Studio for the current Windows user and registers the Jalsatro folder with it. The
 * engine file is found from a per-user registry value, then from the .flp file association, then
 * from two default install folders. That lookup backs FindVersion and the cached IsInstalled,
 * while GetDataPath uses only the registry value and the default folders. GetSpecialFolders maps
 * %Name% placeholders to folders, using the data folder and each known version's search paths.
 * SetJalsatroFolderAsAppOptions sets a user environment variable, then the search paths, then the
 * favorites, and guards each step so a failure is logged and the next step still runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Microsoft.Win32;
using Jalsatro.Extensions;

namespace Jalsatro.Applications
{
    public class FlStudioApplication : ISupportedApplication
    {
        /// <summary>
        /// Compared with the lowercased process name, which carries no .exe suffix.
        /// </summary>
        private const string FlStudioProcess = "fl";
        private const string Extension = ".flp";
        /// <summary>
        /// The same text is also the name of the user environment variable written by
        /// SetEnvironmentVariable.
        /// </summary>
        private const string JalsatroFolderPathIdentifier = "jalsatro_folder";
        /// <summary>
        /// Checked second by the engine and data-folder fallbacks, after the other default folder.
        /// </summary>
        private const string DefaultInstallLocationX86 = @"C:\Program Files\Image-Line\FL Studio 11\";
        /// <summary>
        /// Checked first by the engine and data-folder fallbacks.
        /// </summary>
        private const string DefaultInstallLocationX64 = @"C:\Program Files (x86)\Image-Line\FL Studio 11\";

        /// <summary>
        /// Major versions whose per-user registry keys are read by GetSpecialFolders and written by
        /// SetSearchPaths and SetFavorite; adding a number here extends all three.
        /// </summary>
        private static readonly int[] KnownVersions = { 11, 12 };
        private static readonly ILog log = LogManager.GetLogger(typeof (FlStudioApplication));

        /// <summary>
        /// One static instance, shared by every FlStudioApplication and returned by Quirks.
        /// </summary>
        private static readonly ApplicationQuirks _quirks = new ApplicationQuirks();

        /// <summary>
        /// Null until IsInstalled is first read; after that the answer is kept for the life of this
        /// instance, so an install made later is not seen.
        /// </summary>
        private bool? _isInstalled;
        
        public string SessionFileExtension { get { return Extension; } }
        /// <summary>
        /// Matches only processes named fl that have a non-blank main window title, so instances
        /// without a visible main window are excluded.
        /// </summary>
        public Func<Process, bool> MatchProcess { get { return p => p.ProcessName.ToLower().Equals(FlStudioProcess) && !string.IsNullOrWhiteSpace(p.MainWindowTitle); } }
        /// <summary>
        /// Not cached: each call repeats the registry and file lookups in GetEngineVersion and
        /// returns null when no engine file is found.
        /// </summary>
        public FileVersionInfo FindVersion()
        {
            return GetEngineVersion();
        }

        public bool IsInstalled
        {
            get
            {
                if (!_isInstalled.HasValue)
                {
                    // Either signal is enough: an engine file with version info, or any file
                    // association for .flp.
                    _isInstalled = (GetEngineVersion() != null) || ExternalProcess.ExtensionHasFileAssociation(Extension);
                    if (!_isInstalled.Value)
                        log.Warn("No FL Studio installation found");
                    else
                        log.Debug("FL Studio installation found");
                }
                return _isInstalled.Value;
            }
        }

        public string DisplayName
        {
            get { return "FL Studio"; }
        }

        public AudioProjectType ProjectType
        {
            get { return AudioProjectType.FlStudio; }
        }

        public ApplicationQuirks Quirks
        {
            get { return _quirks;}
        }

        public string NotificationIdentifier
        {
            get { return "flstudio"; }
        }

        public string ReportingIdentifier
        {
            get { return "fl_studio"; }
        }

        public string ProductUrl
        {
            get { return "http://www.image-line.com/flstudio/"; }
        }

        public string GetRelativeProjectPath(string localPath)
        {
            return localPath.MinusRoot();
        }

        /// <summary>
        /// Declared async with no await, so callers get an already completed task whose result is
        /// null.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetFullPathForSample(ISampleData sample)
        {
            // In this case, we're going to keep the old behavior in calling
            // code, and let the application handle the pathing as it normally would.
            return null;
        }

        /// <summary>
        /// Returns the Data folder next to the engine path from the registry, if that value is
        /// non-empty; otherwise it returns the Data subfolder of the first default install folder
        /// that exists. Unlike GetEngineVersion, it does not consult the file association.
        /// </summary>
        public string GetDataPath()
        {
            var flEnginePath = FindFlStudioEnginePath();
            if (!string.IsNullOrEmpty(flEnginePath))
                return ExtendedPath.CombinePaths(Path.GetDirectoryName(flEnginePath), "Data");

            // Try fallback paths
            var numbertedFolder = Path.Combine(DefaultInstallLocationX64, "Data");
            if (Directory.Exists(numbertedFolder))
                return numbertedFolder;

            numbertedFolder = Path.Combine(DefaultInstallLocationX86, "Data");
            if (Directory.Exists(numbertedFolder))
                return numbertedFolder;

            // An empty string, not null, signals that no folder was found; GetSpecialFolders
            // stores it as is.
            return string.Empty;
        }

        /// <summary>
        /// Each search-path value has the form path,name. For example, C:\Packs,"My Packs" becomes
        /// the key %MyPacks% with the value C:\Packs. An entry written by SetVersionSearchPath
        /// appears as %jalsatro_folder%, with any surrounding quotes still on the path.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetSpecialFolders()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();
            // %FLStudioData% is always present as a key, with an empty value when GetDataPath
            // finds nothing.
            result.Add("%FLStudioData%", GetDataPath());

            // Later versions overwrite earlier ones under the same placeholder, so version 12 wins
            // over 11.
            foreach (var knownVersion in KnownVersions)
            {
                var containerKey = string.Format(@"Software\Image-Line\FL Studio {0}\Search paths", knownVersion);
                using (var key = RegistryHelper.GetCurrentUserKey(containerKey))
                {
                    if (key == null)
                        log.WarnFormat("FL Studio search path lookup failed to find key: {0}", containerKey);
                    else
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            // A value without a comma makes index 1 throw, and a non-string value
                            // fails the cast; neither exception is caught here, so it reaches the
                            // caller.
                            string[] actualKeyAndValue = ((string)key.GetValue(valueName)).Split(',');
                            var specialFolderKey = CleanKey(actualKeyAndValue[1]);
                            result[specialFolderKey] = actualKeyAndValue[0];
                        }   
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Example: "My Packs" (with quotes) becomes %MyPacks%; only quotes at the ends are
        /// trimmed, and every space is removed.
        /// </summary>
        private string CleanKey(string key)
        {
            return "%" + key.Trim('"').Replace(" ", "") + "%";
        }

        /// <summary>
        /// Reads the FL Studio engine value from the shared per-user paths key. It returns null
        /// when the key is missing or the value is not a string.
        /// </summary>
        private static string FindFlStudioEnginePath()
        {
            using (var key = RegistryHelper.GetCurrentUserKey(@"Software\Image-Line\Shared\Paths"))
            {
                if (key == null)
                {
                    log.WarnFormat("FL Studio version lookup failed to find key: {0}", @"Software\Image-Line\Shared\Paths");
                    return null;
                }
                return key.GetValue("FL Studio engine") as string;
            }
        }

        /// <summary>
        /// Fallback order: the registry engine path, then the application registered for .flp, then
        /// FLEngine.dll in the two default folders. Each candidate is used only if the file exists.
        /// </summary>
        private static FileVersionInfo GetEngineVersion()
        {
            var flEnginePath = FindFlStudioEnginePath();
            if (flEnginePath == null || !File.Exists(flEnginePath))
            {
                // Versions prior to FL11 didn't expose an install path.
                flEnginePath = ExternalProcess.GetApplicationPathForExtension(Extension);
                if (flEnginePath == null || !File.Exists(flEnginePath))
                {
                    log.WarnFormat("FL Studio folder lookup failed: {0}. Falling back to defaults.", flEnginePath);
                    flEnginePath = Path.Combine(DefaultInstallLocationX64, "FLEngine.dll");
                    if (!File.Exists(flEnginePath))
                        flEnginePath = Path.Combine(DefaultInstallLocationX86, "FLEngine.dll");
                }
            }

            // Reached with a missing file only when every fallback failed; the last default path
            // tried is the one logged.
            if (!File.Exists(flEnginePath))
            {
                log.WarnFormat("FL Studio version not found in folder: {0}", flEnginePath);
                return null;
            }

            var version = FileVersionInfo.GetVersionInfo(flEnginePath);

            // For debugging purposes only
            LogHelper.AppEvent(log, "FL Studio Version from {0}: {1}", flEnginePath, version.FileVersion);

            return version;
        }

        /// <summary>
        /// The three steps run in a fixed order and are independent: a throw in one is logged and
        /// does not stop the others.
        /// </summary>
        public bool? SetJalsatroFolderAsAppOptions(string jalsatroFolderPath, string oldPath = null)
        {
            try
            {
                // Its outcome, success or exception, has no effect on the returned value.
                SetEnvironmentVariable(jalsatroFolderPath);
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(log, "Env variable", e);
            }

            bool? searchPathResult = null;
            try
            {
                searchPathResult = SetSearchPaths(jalsatroFolderPath);
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(log, "FL Search paths", e);
            }

            bool? favoriteResult = null;
            try
            {
                favoriteResult = SetFavorite(jalsatroFolderPath, oldPath);
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(log, "FL Favorites", e);
            }

            // Returns true only when both registry steps return true. A null from one side counts
            // as false when the other side is non-null, so updated search paths plus favorites
            // already set gives false. The result is null only when both steps are null, whether
            // unchanged or thrown.
            if (searchPathResult != null || favoriteResult != null)
                return (searchPathResult ?? false) && (favoriteResult ?? false);

            return null;
        }

        /// <summary>
        /// The folder is quoted when it contains spaces. Versions without a registry key are
        /// skipped. Results merge as follows: any true gives true; false only when no version
        /// returned true and at least one returned false; otherwise null. For example, 11 false and
        /// 12 true gives true.
        /// </summary>
        private bool? SetSearchPaths(string jalsatroFolderPath)
        {
            // Wrap paths in quotes if it contains spaces and isn't already quoted.
            if (jalsatroFolderPath.Contains(" ") && !jalsatroFolderPath.StartsWith("\""))
                jalsatroFolderPath = string.Format("\"{0}\"", jalsatroFolderPath);

            bool? result = null;
            foreach (var version in KnownVersions)
            {
                // Check for the existence of the key first so that the registry
                // doesn't start creating all sorts of keys for applications
                // that aren't even installed.
                var subKey = string.Format("Software\\Image-Line\\FL Studio {0}", version);
                // Opened only to test that it exists; it is disposed at once, before the write
                // below reopens a subkey for writing.
                using (var key = RegistryHelper.GetCurrentUserKey(subKey))
                {
                    if (key == null)
                        continue;
                }

                var searchPathResult = SetVersionSearchPath(string.Format(@"{0}{1}{2}", @"Software\Image-Line\FL Studio ", version, @"\Search paths"),
                    jalsatroFolderPath);
                if (searchPathResult == true)
                    result = true;
                else if (searchPathResult == false && result == null)
                    result = false;
            }
            return result;
        }

        /// <summary>
        /// Opens the search-path key for writing. It returns false when that key is missing, null
        /// when an entry tagged with the identifier already holds exactly the new value, and true
        /// when an entry was rewritten or a new one added.
        /// </summary>
        private static bool? SetVersionSearchPath(string containerKey, string jalsatroFolderPath)
        {
            using (RegistryKey key = RegistryHelper.GetCurrentUserKey(containerKey, true))
            {
                if (key == null)
                {
                    log.ErrorFormat("FL Studio search paths key not found: {0}", containerKey);
                    return false;
                }


                 // The trailing ",jalsatro_folder" tag is how this client's own entry is recognised
                 // later.
                 var newPath = string.Format("{0},{1}", jalsatroFolderPath, JalsatroFolderPathIdentifier);

                // Check if we've already set something, and if we have then
                // update it in case the location changed.
                foreach (var valueName in key.GetValueNames())
                {
                    var valueData = key.GetValue(valueName) as string;
                    // An entry counts as this client's own only when its last comma-separated part
                    // is the identifier. Non-string values are skipped.
                    if (valueData == null || valueData.Split(',').LastOrDefault() != JalsatroFolderPathIdentifier)
                        continue;

                    // If we're just stepping on ourselves, bail out
                    if (valueData == newPath)
                    {
                        LogHelper.AppEventDetail(log, "FL Studio search path already set: {0}", newPath);
                        return null;
                    }

                    LogHelper.AppEventDetail(log, "Setting FL Studio search path: {0}", newPath);
                    // Only the first tagged entry found is rewritten, and the method returns at
                    // once.
                    key.SetValue(valueName, newPath);
                    return true;
                }

                // We didn't update an existing value, so we need to add a new one
                var maxValueName = key.GetValueNames().Select(s =>
                {
                    int n;
                    return int.TryParse(s, out n) ? n : -1;
                }).DefaultIfEmpty(-1).Max() + 1;

                LogHelper.AppEventDetail(log, "Setting FL Studio search path: {0}", newPath);
                // The name is the highest numeric value name plus one, and names that do not parse
                // count as -1. For example, 0, 1, 3 and a text name give 4; an empty key gives 0.
                key.SetValue(maxValueName.ToString(), newPath);
            }

            return true;
        }

        /// <summary>
        /// Same per-version walk and result merging as SetSearchPaths, but the folder path is
        /// written unquoted, exactly as passed.
        /// </summary>
        private bool? SetFavorite(string jalsatroFolderPath, string oldPath)
        {
            bool? result = null;
            foreach (var version in KnownVersions)
            {
                // Check for the existence of the key first so that the registry
                // doesn't start creating all sorts of keys for applications
                // that aren't even installed.
                var subKey = string.Format("Software\\Image-Line\\FL Studio {0}", version);
                using (var key = RegistryHelper.GetCurrentUserKey(subKey))
                {
                    if (key == null)
                        continue;
                }

                var favoriteResult = SetFavoriteForVersion(string.Format(@"{0}{1}{2}", @"Software\Image-Line\FL Studio ", 
                    version, @"\Favorite dirs"), jalsatroFolderPath, oldPath);
                if (favoriteResult == true)
                    result = true;
                else if (favoriteResult == false && result == null)
                    result = false;
            }
            return result;
        }

        /// <summary>
        /// Edits one version's favorites key. When the folder moved, it deletes values holding
        /// oldPath. If the new folder is already listed it returns null; otherwise it writes the
        /// folder under the first missing numeric name or the next number, and keeps an integer
        /// Count in step. It returns false only when the favorites key is not found.
        /// </summary>
        private static bool? SetFavoriteForVersion(string containerKey, string jalsatroFolderPath, string oldPath)
        {
            bool? result = null;
            using (var favorites = RegistryHelper.GetCurrentUserKey(containerKey, true))
            {
                if (favorites == null)
                {
                    log.ErrorFormat("FL Studio favorites key not found: {0}", containerKey);
                    return false;
                }

                // Snapshot of the string values, taken before any deletion; OfType drops
                // non-string values.
                var rawFavorites = favorites.GetValueNames().Select(subKey => favorites.GetValue(subKey)).OfType<string>()
                    .ToList();

                // If we changed folders, clean up the old folder first.  Only delete
                // one, just in case some other app decided to use our values.  Deleting an old favorite
                // will increase the count of favorites, but we're going to add a new favorite anyway.
                if (oldPath != null && oldPath != jalsatroFolderPath && rawFavorites.Any(value => value == oldPath))
                {
                    LogHelper.AppEventDetail(log, "Removing FL Studio favorite: {0}", oldPath);
                    // Every value whose data equals oldPath is deleted, each delete in its own try
                    // so one failure is logged and the rest continue. ToList fixes the name list
                    // before the first delete.
                    foreach (var key in favorites.GetValueNames().Where(n => oldPath.Equals(favorites.GetValue(n))).ToList())
                    {
                        try
                        {
                            favorites.DeleteValue(key);
                        }
                        catch (Exception e)
                        {
                            LogHelper.ExceptionHandled(log, "Delete old FL favorite", e);
                        }
                    }
                }

                // Checked against the pre-deletion snapshot. It returns null before any write or
                // Count update, although the oldPath deletion above has already happened.
                if (rawFavorites.Any(value => value == jalsatroFolderPath))
                {
                    LogHelper.AppEventDetail(log, "FL Studio favorite already set: {0}", jalsatroFolderPath);
                    return null;
                }

                // Deferred query: each enumeration, including every Contains in the loop below,
                // rereads the value names, so it reflects the deletions above. The non-numeric
                // Count value maps to -1.
                var existingKeys = favorites.GetValueNames().Select(s =>
                {
                    int n;
                    return int.TryParse(s, out n) ? n : -1;
                });
                // Example: names 0, 1, 3 and Count give oldMaxKey 3 and a first choice of 4, then
                // the loop finds 2 missing and writes "2". With no numeric names, oldMaxKey is -1,
                // the loop is skipped and "0" is written.
                var oldMaxKey = existingKeys.DefaultIfEmpty(-1).Max();
                var maxValueName = oldMaxKey + 1;

                // Some favorites get removed from the list, and this results in missing key names.
                // Reuse them to avoid empty space in the favorites list.  Note that we still
                // updated the count even if we didn't actually increase the favorites list
                for (int i = 0; i < oldMaxKey; i++)
                {
                    if (!existingKeys.Contains(i))
                    {
                        maxValueName = i;
                        break;
                    }
                }

                LogHelper.AppEventDetail(log, "Setting FL Studio favorite: {0}", jalsatroFolderPath);
                favorites.SetValue(maxValueName.ToString(), jalsatroFolderPath);
                // One past the highest numeric name after the write: 4 in the gap example above, 1
                // for a key that had no numeric names.
                var newMaxKey = Math.Max(maxValueName, oldMaxKey) + 1;
                result = true;

                // Update the count if it changed
                var currentCount = favorites.GetValue("Count");
                // Count is rewritten only when it already exists as an integer (DWORD) value; a
                // missing or differently typed Count is left alone.
                if (currentCount is int && (int)currentCount != newMaxKey)
                {
                    favorites.SetValue("Count", newMaxKey);
                }
            }

            return result;
        }

        /// <summary>
        /// Stored in the current user's environment, so processes started after this call can read
        /// it.
        /// </summary>
        private static void SetEnvironmentVariable(string jalsatroFolderPath)
        {
            // This is required to avoid using the Jalsatro plug-in for loading samples.  That
            // is required to avoid dealing with an out-of process mono plugin; FL is dumb about these
            // and decision to use one is not obvious.
            Environment.SetEnvironmentVariable("jalsatro_folder", jalsatroFolderPath, EnvironmentVariableTarget.User);
        }
    }
}
