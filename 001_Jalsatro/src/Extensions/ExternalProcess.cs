using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.Applications;
using log4net;
using Microsoft.Win32;

namespace Jalsatro.Extensions
{
    /// <summary>
    /// The supported audio applications, their session files, file associations and processes.
    /// </summary>
    public static class ExternalProcess
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ExternalProcess));

        public static readonly AbletonApplication Ableton = new AbletonApplication();
        public static readonly FlStudioApplication FlStudio = new FlStudioApplication();
        private static readonly PreSonusApplication PreSonus = new PreSonusApplication();
        private static readonly CubaseApplication Cubase = new CubaseApplication();
        private static readonly UnknownApplication Unknown = new UnknownApplication();

        public static IEnumerable<ISupportedApplication> AllSupportedApplications =>
            new ISupportedApplication[] { Ableton, FlStudio, PreSonus, Cubase };

        /// <summary>
        /// Session file extensions with their leading '.', e.g. ".als".
        /// </summary>
        public static IEnumerable<string> AllSessionFileExtensions =>
            AllSupportedApplications.Select(a => a.SessionFileExtension).ToList();

        /// <summary>
        /// Open-file dialog filter parts, "Name (*.ext)" followed by "*.ext" for each application.
        /// </summary>
        public static IEnumerable<string> AllSessionFileFilter =>
            AllSupportedApplications.SelectMany(a => new[] { $"{a.DisplayName} (*{a.SessionFileExtension})", "*" + a.SessionFileExtension }).ToList();

        public static ISupportedApplication GetApplicationForFile(this string path)
        {
            return GetApplicationForExtension(System.IO.Path.GetExtension(path));
        }

        public static ISupportedApplication GetApplicationForExtension(string extension)
        {
            return AllSupportedApplications.FirstOrDefault(a => string.Equals(a.SessionFileExtension, extension, StringComparison.OrdinalIgnoreCase)) ?? Unknown;
        }

        public static ISupportedApplication GetAppForProject(this AudioProjectType projectType)
        {
            return AllSupportedApplications.FirstOrDefault(a => a.ProjectType == projectType) ?? Unknown;
        }

        public static AudioProjectType GetProjectTypeForExtension(string extension)
        {
            return GetApplicationForExtension(extension).ProjectType;
        }

        public static string GetReportingIdentifierForType(this AudioProjectType projectType)
        {
            return GetAppForProject(projectType).ReportingIdentifier;
        }

        public static bool ProjectIsSupported(AudioProjectType projectType)
        {
            return AllSupportedApplications.Any(a => a.ProjectType == projectType);
        }

        public static FileVersionInfo FindApplicationVersion(ISupportedApplication application)
        {
            return application.IsInstalled ? application.FindVersion() : null;
        }

        public static bool IsApplicationRunning(ISupportedApplication application)
        {
            return Process.GetProcesses().Any(p =>
            {
                try
                {
                    return application.MatchProcess(p);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public static async Task WaitForApplicationExitAsync(ISupportedApplication application)
        {
            while (IsApplicationRunning(application))
                await Task.Delay(1000);
        }

        /// <summary>
        /// Waits until the application runs, or with waitForStart false, no longer than a first
        /// check; gives up after a minute.
        /// </summary>
        public static async Task WaitForApplicationActiveAsync(ISupportedApplication application, bool waitForStart)
        {
            for (var i = 0; i < 60 && !IsApplicationRunning(application); i++)
            {
                if (!waitForStart)
                    return;
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// The program that opens files of this extension: HKCR\.ext names a ProgID whose
        /// shell\open\command starts with the program's path. Null if none is registered.
        /// </summary>
        public static string GetApplicationPathForExtension(string extension)
        {
            try
            {
                using (var extensionKey = Registry.ClassesRoot.OpenSubKey(extension))
                {
                    var progId = extensionKey?.GetValue(null) as string;
                    if (string.IsNullOrEmpty(progId))
                        return null;
                    using (var commandKey = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                    {
                        var command = (commandKey?.GetValue(null) as string)?.Trim();
                        if (string.IsNullOrEmpty(command))
                            return null;
                        if (command.StartsWith("\""))
                            return command.Substring(1, command.IndexOf('"', 1) - 1);
                        var exeEnd = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        return exeEnd > 0 ? command.Substring(0, exeEnd + 4) : command.Split(' ')[0];
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "File association of " + extension, e);
                return null;
            }
        }

        public static bool ExtensionHasFileAssociation(string extension)
        {
            return !string.IsNullOrEmpty(GetApplicationPathForExtension(extension));
        }
    }
}
