using System;
using System.Configuration;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;

namespace Jalsatro.Install.Common
{
    /// <summary>
    /// Updates of the client, which is deployed with ClickOnce from the update location.
    /// </summary>
    public class InstallHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InstallHelper));

        private readonly string _updateLocation;
        private readonly Action _shutdown;
        private readonly FileManager _fileManager = new FileManager(InstallManager.InstallLocation);

        public InstallHelper(string updateLocation, Action shutdown)
        {
            _updateLocation = updateLocation;
            _shutdown = shutdown;
        }

        /// <summary>
        /// The UpdateUrl app setting, which an install writes; else the location the build names.
        /// </summary>
        public static string ActiveUpdateLocation =>
            ConfigurationManager.AppSettings["UpdateUrl"] ?? Properties.Resources.AppUpdateLocation;

        public Version InstalledVersion => ApplicationDeployment.IsNetworkDeployed
            ? ApplicationDeployment.CurrentDeployment.CurrentVersion
            : Assembly.GetEntryAssembly()?.GetName().Version;

        /// <summary>
        /// Removes the shortcuts of the installed client, before another installer runs.
        /// </summary>
        public void Cleanup()
        {
            new ShortcutHelper(_fileManager.PrimaryInstallLocation).RemoveAnyInstallLocationStartupShortcuts();
            ShortcutHelper.RemoveFromDesktopByName(PrimaryApplicationIdentity.ProductDisplayName);
        }

        /// <summary>
        /// The client in the primary install location when it is newer than the current one.
        /// </summary>
        public string NewerInstallation(Version current)
        {
            if (!_fileManager.HasExistingInstallation)
                return null;
            var exe = Path.Combine(_fileManager.PrimaryInstallLocation, PrimaryApplicationIdentity.ProductAppName + ".exe");
            var installed = new Version(FileVersionInfo.GetVersionInfo(exe).FileVersion);
            return installed > current ? exe : null;
        }

        /// <summary>
        /// Looks for a newer deployment. Without one, noUpdate gets the installed version; with one
        /// that queryUpdate accepts, the update is downloaded and the client shuts down, so that
        /// the next start runs it.
        /// </summary>
        public async Task CheckForUpdates(Action<Version> noUpdate, Func<Version, bool> queryUpdate, bool isManual)
        {
            UpdateCheckInfo update = null;
            if (ApplicationDeployment.IsNetworkDeployed)
                update = await Task.Run(() => ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate(isManual));
            if (update == null || !update.UpdateAvailable)
            {
                noUpdate(InstalledVersion);
                return;
            }
            Log.InfoFormat("Version {0} is available from {1}", update.AvailableVersion, _updateLocation);
            if (!queryUpdate(update.AvailableVersion) || !await BackgroundUpdater.UpdateAsync())
                return;
            _shutdown();
        }
    }
}
