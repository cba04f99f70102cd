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
        string GetRelativeProjectPath(string localPath);
    }
}
