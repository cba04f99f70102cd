/*
 * Neutral application with project type None. It matches no process, reports no installation or
 * version, returns empty strings for the extension, identifiers and product link, and shows the
 * generic name DAW.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Jalsatro.Extensions;

namespace Jalsatro.Applications
{
    public class UnknownApplication : ISupportedApplication
    {
        public string SessionFileExtension { get { return ""; } }
        public Func<Process, bool> MatchProcess { get { return p => false; } }
        public FileVersionInfo FindVersion() { return null; }
        public bool IsInstalled { get { return false; } }
        public string DisplayName { get { return "DAW"; } }
        public AudioProjectType ProjectType { get { return AudioProjectType.None; } }

        /// <summary>
        /// Async with no await, so callers receive an already completed task whose result is null.
        /// </summary>
        public async Task<string> GetFullPathForSample(ISampleData sample)
        {
            return null;
        }

        /// <summary>
        /// A fresh default ApplicationQuirks on each read.
        /// </summary>
        public ApplicationQuirks Quirks { get { return new ApplicationQuirks(); }}
        public string NotificationIdentifier { get { return ""; } }
        public string ReportingIdentifier { get { return ""; } }
        public string ProductUrl { get { return ""; } }
        public string GetRelativeProjectPath(string localPath)
        {
            return localPath.MinusRoot();
        }
    }
}
