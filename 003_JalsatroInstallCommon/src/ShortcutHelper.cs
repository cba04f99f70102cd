/*
 * Creates, finds and deletes Windows shell links (.lnk) and internet shortcut files (.url) for the
 * application in the user's Startup, Start Menu, Desktop and Favorites/Links folders. Startup
 * links are matched by the path they point at, which is read back through WshShell; the other
 * removal helpers mostly match by file name. Every .lnk is written by the static CreateShortcut,
 * which the instance methods call after building the link path from StartupFolder or the Programs
 * folder plus ShortcutFile. Instance state is only the two folder paths set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IWshRuntimeLibrary;
using log4net;
using Jalsatro.Extensions;

namespace Jalsatro.Install.Common
{
    public class ShortcutHelper
    {
        private const string ShortcutDescription = "Jalsatro\u00A0client\u00A0for\u00A0Windows";
        private const string ShortcutExtension = ".lnk";
        private const string UrlLinkExtension = ".url";
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShortcutHelper));

        /// <summary>
        /// Uses the current user's Startup folder as resolved by the environment.
        /// </summary>
        public ShortcutHelper(string primaryInstallLocation)
            : this(primaryInstallLocation, Environment.GetFolderPath(Environment.SpecialFolder.Startup))
        {
        }

        public ShortcutHelper(string primaryInstallLocation, string startupFolder)
        {
            // Note the message lists the startup folder first and the install location second.
            Log.Debug(String.Format("Creating helper for {0} from {1}", startupFolder, primaryInstallLocation));
            StartupFolder = startupFolder;
            PrimaryInstallLocation = primaryInstallLocation;
        }

        public string PrimaryInstallLocation { get; private set; }

        public string StartupFolder { get; private set; }

        public string ShortcutFile
        {
            // Startup and Start Menu links get this same file name, so creating one again re-saves
            // the existing file instead of adding a second link.
            get { return PrimaryApplicationIdentity.ProductDisplayName + ShortcutExtension; }
        }

        private IEnumerable<string> GetAllStartupLinks()
        {
            try
            {
                // Any failure, such as a missing or unreadable folder, yields an empty list, so
                // IsStartupItem reports false and removal deletes nothing.
                return Directory.GetFiles(StartupFolder, "*.lnk");
            }
            catch (Exception e)
            {
                Log.Error("Failed to get startup links.", e);
                return new string[] {};
            }
        }

        private static string GetInstalledAppPath()
        {
            return Assembly.GetEntryAssembly().Location;
        }

        private static string GetShortcutTarget(string shortcutFilePath)
        {
            // Normalises to an absolute path before WSH loads the link; CreateShortcut on an
            // existing file only reads it here, nothing is saved.
            shortcutFilePath = Path.GetFullPath(shortcutFilePath);
            var wsh = new WshShell();
            var shortcut = (IWshShortcut)wsh.CreateShortcut(shortcutFilePath);
            return shortcut.TargetPath;
        }

        private static bool IsShortcutForApp(string file, string installedAppPath)
        {
            // Case-insensitive but otherwise exact: a link whose target is written differently,
            // e.g. with a short 8.3 name, does not match.
            return string.Equals(GetShortcutTarget(file), installedAppPath, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool IsStartupItem
        {
            // True if any .lnk in StartupFolder, whatever its file name, targets the running
            // executable.
            get { return GetAllStartupLinks().Any(s => IsShortcutForApp(s, GetInstalledAppPath())); }
        }

        public void AddAsStartupItem()
        {
            // Prevents a second startup link when one already exists, even under a different name.
            if (IsStartupItem)
                return;

            try
            {
                // Errors are logged and swallowed, so callers continue even if the link could not
                // be written.
                CreateStartupShortcut(GetInstalledAppPath(), description: ShortcutDescription, startupArgument: "-startup");
            }
            catch (Exception e)
            {
                Log.Error("Could not set startup shortcut.", e);
            }
        }
        /// <summary>
        /// An empty or null target is a no-op; nothing is logged at Info level and no file is
        /// created.
        /// </summary>
        public void CreateStartupShortcut(string target, string description = ShortcutDescription, string startupArgument = "")
        {
            Log.Debug(String.Format("Creating shortcut for {0} as {1}", target, ShortcutFile));
            if (string.IsNullOrEmpty(target))
                return;

            var link = Path.Combine(StartupFolder, ShortcutFile);
            Log.Info(string.Format("Creating shortcut {0} to {1} with {2}", link, target, startupArgument));
            // The icon string "path, index" picks an icon from the target itself; e.g. target
            // C:\App\app.exe gives icon "C:\App\app.exe, 0" and link
            // <StartupFolder>\<ProductDisplayName>.lnk.
            CreateShortcut(target, description, startupArgument, link, target + ", 0");
        }

        public void CreateStartMenuProgramsShortcut(string target, string description = ShortcutDescription)
        {
            Log.Debug(String.Format("Creating shortcut for {0} as {1}", target, ShortcutFile));
            if (string.IsNullOrEmpty(target))
                return;

            var programsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Jalsatro");
            // The subfolder must exist before Save writes the link into it.
            programsFolder.EnsureDirectoryExists(false);
            var link = Path.Combine(programsFolder, ShortcutFile);
            Log.Info(string.Format("Creating shortcut {0} to {1}", link, target));
            CreateShortcut(target, description, "", link, target + ", 0");
        }

        /// <summary>
        /// Removes the program's folder, with all its shortcuts, from the Start Menu.
        /// </summary>
        /// <param name="target">The file whose shortcut is being removed; nothing is removed when empty</param>
        public void RemoveStartMenuProgramsShortcut(string target)
        {
            Log.Debug(String.Format("Removing shortcut for {0}", target));
            if (string.IsNullOrEmpty(target))
                return;

            var programsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Jalsatro");
            // Deletes the whole Jalsatro folder, including shortcuts other installs put there. It
            // throws if the folder is missing.
            Directory.Delete(programsFolder, recursive: true);
        }

        /// <summary>
        /// Static so the Favorites helpers can use it without an instance.
        /// </summary>
        public static void CreateShortcut(string target, string description, string startupArgument, string shortcutLocation, string iconLocation)
        {
            var extension = Path.GetExtension(shortcutLocation);
            // GetExtension returns "" when there is none, so "C:\x\App" becomes "C:\x\App.lnk" and
            // "App.txt" becomes "App.txt.lnk"; "App.LNK" is kept because the check lowercases
            // first. The .lnk suffix is what makes WshShell return a link that can be cast to
            // IWshShortcut.
            if (extension == null || (extension.ToLower() != ShortcutExtension))
            {
                shortcutLocation += ShortcutExtension;
            }

            var wsh = new WshShell();
            var shortcut = (IWshShortcut)wsh.CreateShortcut(shortcutLocation);
            shortcut.Arguments = startupArgument;
            shortcut.Description = description;
            if (!string.IsNullOrWhiteSpace(iconLocation))
            {
                shortcut.IconLocation = iconLocation;
            }
            // If the directory cannot be derived from target, the working directory is simply left
            // unset rather than aborting the link.
            try
            {
                shortcut.WorkingDirectory = Path.GetDirectoryName(target);
            }
            catch
            {
            }

            shortcut.TargetPath = target;
            // Creates the file or overwrites an existing one at that path.
            shortcut.Save();
        }

        private bool RemoveStartupShortcut(string target)
        {
            bool success = true;
            Log.Debug(String.Format("Removing startup shortcut to {0}", target));
            // Each matching link is tried independently; one failed delete does not stop the rest,
            // it only makes the result false.
            foreach (var link in GetAllStartupLinks().Where(s => IsShortcutForApp(s, target)))
            {
                try
                {
                    Log.Info("Deleting shortcut file: " + link);
                    File.Delete(link);
                }
                catch (Exception e)
                {
                    Log.Error("Shortcut delete failed.", e);
                    success = false;
                }
            }

            return success;
        }

        public void RemoveAsStartupItem()
        {
            RemoveStartupShortcut(GetInstalledAppPath());
        }

        public void RemoveAnyInstallLocationStartupShortcuts()
        {
            // Removes startup links for every executable in the install folder, not just the
            // running one; if the folder is missing, GetFiles throws to the caller.
            foreach (var file in Directory.GetFiles(PrimaryInstallLocation, "*.exe"))
            {
                RemoveStartupShortcut(file);
            }
        }

        private static string GetExplorerFavoritesFolder()
        {
            // The Links directory doesn't exist for all users, so check for its existence, and use the 
            // Favorites folder if it doesn't exist.  
            var favoritesFolder = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            var linksFolder = favoritesFolder.Replace("Favorites", "Links");
            if (!Directory.Exists(linksFolder))
                linksFolder = favoritesFolder;
            return linksFolder;
        }

        private static IEnumerable<string> GetAllFavoritesLinks()
        {
            return Directory.GetFiles(GetExplorerFavoritesFolder(), "*.lnk");
        }

        public static void RemoveFromFavoritesByName(string shortcutName)
        {
            // ToList takes a snapshot before files are deleted; the name match is exact and
            // case-sensitive, and a missing folder makes GetFiles throw.
            foreach (var link in GetAllFavoritesLinks().ToList())
            {
                if (Path.GetFileNameWithoutExtension(link) == shortcutName)
                {
                    File.Delete(link);
                }
            }
        }

        private static IEnumerable<string> GetAllDesktopLinks()
        {
            return Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "*.lnk");
        }

        public static void RemoveFromDesktopByName(string shortcutName)
        {
            // Same exact, case-sensitive name match as the Favorites version, applied to the
            // user's Desktop.
            foreach (var link in GetAllDesktopLinks().ToList())
            {
                if (Path.GetFileNameWithoutExtension(link) == shortcutName)
                {
                    File.Delete(link);
                }
            }
        }

        public static void RemoveFromFavorites(string target)
        {
            foreach (var link in GetAllFavoritesLinks().ToList())
            {
                // Reads each link's target through WSH, comparing case-insensitively as
                // IsShortcutForApp does.
                if (string.Equals(GetShortcutTarget(link), target, StringComparison.InvariantCultureIgnoreCase))
                {
                    File.Delete(link);
                }
            }
        }

        public static void ResetFavoriteLinkTarget(string shortcutName, string newTarget)
        {
            foreach (var link in GetAllFavoritesLinks().ToList())
            {
                if (Path.GetFileNameWithoutExtension(link) == shortcutName)
                {
                    // Loading the existing link keeps its arguments, icon and description; only
                    // TargetPath changes when it is saved.
                    var wsh = new WshShell();
                    var shortcut = (IWshShortcut)wsh.CreateShortcut(link);
                    Log.InfoFormat("Moving target of favorites shortcut \"{0}\" from {1} to {2}", 
                        shortcut.FullName, 
                        shortcut.TargetPath, 
                        newTarget);
                    shortcut.TargetPath = newTarget;
                    shortcut.Save();
                }
            }
        }

        public static void AddFolderToFavorites(string target,
                                           string description = "",
                                           string arguments = "",
                                           string shortcutName = null,
                                           string iconLocation = null)
        {
            // Folder links default to explorer.exe's first icon; a caller-supplied icon replaces
            // it.
            AddToFavorites(target, description, arguments, iconLocation ?? "explorer.exe, 0", shortcutName);
        }

        public static void AddToFavorites(string target,
                                          string description = "",
                                          string arguments = "",
                                          string iconLocation = "",
                                          string shortcutName = null)
        {
            var favoritesFolder = GetExplorerFavoritesFolder();
            // Without a name, the target's file name is used, e.g. "C:\Data\Reports" gives
            // "Reports.lnk"; CreateShortcut then adds no second extension.
            var link = (shortcutName ?? Path.GetFileName(target)) + ShortcutExtension;
            CreateShortcut(target, description, arguments, Path.Combine(favoritesFolder, link), iconLocation);
        }

        public static void CreateUrlShortcut(string targetUrl, string shortcutLocation)
        {
            // The check is case-sensitive, so "Site.URL" becomes "Site.URL.url".
            if (!shortcutLocation.EndsWith(UrlLinkExtension))
            {
                shortcutLocation += UrlLinkExtension;
            }

            // StreamWriter overwrites any existing file, writing the minimal [InternetShortcut]
            // section with a single URL entry.
            using (var sw = new StreamWriter(shortcutLocation))
            {
                sw.WriteLine("[InternetShortcut]");
                sw.WriteLine("URL=" + targetUrl);
                sw.Flush();
            }
        }
    }
}
