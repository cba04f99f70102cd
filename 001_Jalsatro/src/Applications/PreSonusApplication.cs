using Jalsatro.Extensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Jalsatro.Applications
{
    public class PreSonusApplication : ISupportedApplication
    {
        private readonly static ApplicationQuirks _quirks = new ApplicationQuirks();

        private const string PreSonusProcess = "studio one";
        private const string Extension = ".song";

        public string SessionFileExtension => Extension;
        /// <summary>
        /// Exact match on "studio one".
        /// </summary>
        public Func<Process, bool> MatchProcess => p => p.ProcessName.ToLower().Equals(PreSonusProcess);

        private string _installedPath;

        private string InstalledPath
        {
            get {
                // Only a null result is retried; an empty path is cached.
                if (_installedPath == null) {
                    _installedPath = ExternalProcess.GetApplicationPathForExtension(Extension);
                }
                return _installedPath;
            }
        }

        public FileVersionInfo FindVersion()
        {
            var path = InstalledPath;
            if (File.Exists(path)) {
                return FileVersionInfo.GetVersionInfo(path);
            }

            return null;
        }

        /// <summary>
        /// False when no application is associated with .song.
        /// </summary>
        public bool IsInstalled => File.Exists(InstalledPath);

        public string DisplayName => "Studio One";

        public AudioProjectType ProjectType => AudioProjectType.PreSonus;

        public async Task<string> GetFullPathForSample(ISampleData sample)
        {
            // Sample lookup is not supported for Studio One, so this always returns null.
            return null;
        }

        public ApplicationQuirks Quirks => _quirks;

        /// <summary>
        /// Identifiers differ from the process name used for matching.
        /// </summary>
        public string NotificationIdentifier => @"studio1";

        public string ReportingIdentifier => @"studio1";

        public string ProductUrl => "http://www.presonus.com/studioone";

        public string GetRelativeProjectPath(string localPath)
        {
            return localPath.MinusRoot();
        }
    }
}
