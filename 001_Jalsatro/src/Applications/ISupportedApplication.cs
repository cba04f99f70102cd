using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Jalsatro.Applications
{
    /// <summary>
    /// Contract each supported workstation implements. Callers should check IsInstalled before
    /// relying on version or path members.
    /// </summary>
    public interface ISupportedApplication
    {
        /// <summary>
        /// Returns the extension with leading '.'
        /// </summary>
        string SessionFileExtension { get; }
        Func<Process, bool> MatchProcess { get; }

        FileVersionInfo FindVersion();

        bool IsInstalled { get; }

        string DisplayName { get; }
        AudioProjectType ProjectType { get; }

        Task<string> GetFullPathForSample(ISampleData sample);

        ApplicationQuirks Quirks { get; }

        string NotificationIdentifier { get; }
        string ReportingIdentifier { get; }
        string ProductUrl { get; }

        /// <summary>
        /// Gives the project path that is stored relative to the application's project layout.
        /// </summary>
        string GetRelativeProjectPath(string localPath);
    }
}
