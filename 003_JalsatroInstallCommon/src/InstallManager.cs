using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using Jalsatro.Extensions;
using log4net;
using Microsoft.Win32;

namespace Jalsatro.Install.Common
{
    /// <summary>
    /// Machine-wide install steps of the client: the Visual C++ runtime its native library needs,
    /// the jalsatro: URL protocol, and its running instances.
    /// </summary>
    public class InstallManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InstallManager));

        private const string ProtocolName = "jalsatro";
        private const string ProtocolCommandKey = ProtocolName + @"\shell\open\command";
        private const string RedistributableKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

        private readonly Action _shutdown;
        private readonly Func<string, bool> _askUser;

        public InstallManager(Action shutdown, Func<string, bool> askUser)
        {
            _shutdown = shutdown;
            _askUser = askUser;
        }

        /// <summary>
        /// Where the client is installed for this user.
        /// </summary>
        internal static string InstallLocation => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", PrimaryApplicationIdentity.ProductDisplayName);

        public string PrimaryInstallLocation => InstallLocation;

        /// <summary>
        /// Whether the Visual C++ runtime of this process's platform is installed.
        /// </summary>
        public static bool IsRedistributableAlreadyInstalled()
        {
            using (var runtime = Registry.LocalMachine.OpenSubKey(RedistributableKey + NativeAccess.GetPlatformString()))
                return Equals(runtime?.GetValue("Installed"), 1);
        }

        /// <summary>
        /// Asks the user, then downloads the Visual C++ runtime installer from the update location
        /// and runs it; true when it installed, so the client must restart to load its native
        /// library. Declining shuts the client down, since it cannot run without the runtime.
        /// </summary>
        public async Task<bool> RunInstallForCRedistributables(string updateLocation)
        {
            if (!_askUser("Jalsatro needs the Microsoft Visual C++ runtime. Install it now?"))
            {
                _shutdown();
                return false;
            }
            var installerName = $"vc_redist.{NativeAccess.GetPlatformString()}.exe";
            var installer = Path.Combine(Path.GetTempPath(), installerName);
            using (var client = new WebClient())
                await client.DownloadFileTaskAsync(new Uri(new Uri(updateLocation), installerName), installer);
            using (var process = Process.Start(new ProcessStartInfo(installer, "/install /quiet /norestart") { UseShellExecute = true, Verb = "runas" }))
            {
                await Task.Run(() => process.WaitForExit());
                Log.InfoFormat("Runtime installer ended with {0}", process.ExitCode);
            }
            return IsRedistributableAlreadyInstalled();
        }

        /// <summary>
        /// When the client runs from its install, the returned function announces how a start
        /// went: a version is written to the client's entry in the installed programs, null
        /// (a failed start) is only logged. Null when there is no such entry to announce to.
        /// </summary>
        public static Func<Version, bool> CheckAnnouncement()
        {
            var exe = Assembly.GetEntryAssembly()?.Location;
            if (exe == null || !exe.StartsWith(InstallLocation, StringComparison.OrdinalIgnoreCase))
                return null;
            return version =>
            {
                var log = new SimpleLog(nameof(InstallManager));
                if (version == null)
                {
                    log.Warn("Start failed for " + exe);
                    return false;
                }
                UninstallHelper.UpdateUninstallVersionAndIcon(version, exe, PrimaryApplicationIdentity.ProductDisplayName, log);
                return true;
            };
        }

        public static void LaunchThisAsExe(string args)
        {
            Process.Start(Assembly.GetEntryAssembly().Location, args);
        }

        /// <summary>
        /// Ends the other processes of that name, asking each to close before it is killed.
        /// </summary>
        public static void ShutdownInstances(string processName, int exceptPid)
        {
            foreach (var process in Process.GetProcessesByName(processName).Where(p => p.Id != exceptPid))
            {
                using (process)
                {
                    try
                    {
                        if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                            process.Kill();
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Could not end instance " + process.Id, e);
                    }
                }
            }
        }

        public static bool IsRunningAsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Whether jalsatro: links are registered to open a program.
        /// </summary>
        public static bool HasProtocolHandler()
        {
            using (var command = Registry.ClassesRoot.OpenSubKey(ProtocolCommandKey))
                return !string.IsNullOrEmpty(command?.GetValue(null) as string);
        }

        /// <summary>
        /// Registers jalsatro: links to start exePath with the link; needs administrator rights.
        /// </summary>
        public static void AddProtocolHandler(string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
                throw new ArgumentNullException(nameof(exePath));
            using (var protocol = Registry.ClassesRoot.CreateSubKey(ProtocolName))
            {
                protocol.SetValue(null, "URL:" + ProtocolName);
                protocol.SetValue("URL Protocol", string.Empty);
            }
            using (var command = Registry.ClassesRoot.CreateSubKey(ProtocolCommandKey))
                command.SetValue(null, $"\"{exePath}\" \"%1\"");
            Log.InfoFormat("Registered the {0} protocol for {1}", ProtocolName, exePath);
        }
    }
}
