using System;
using System.Security.Principal;
using log4net;
using Microsoft.Win32;

namespace Jalsatro.Install.Common
{
    /// <summary>
    /// Machine-wide install steps of the client: the jalsatro: URL protocol.
    /// </summary>
    public class InstallManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InstallManager));

        private const string ProtocolName = "jalsatro";
        private const string ProtocolCommandKey = ProtocolName + @"\shell\open\command";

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
