using Jalsatro.Extensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Jalsatro.Applications
{
    public class CubaseApplication : ISupportedApplication
    {
        private readonly static ApplicationQuirks _quirks = new ApplicationQuirks();

        private const string CubaseProcess = "cubase";
        private const string Extension = ".cpr";

        public string SessionFileExtension => Extension;
        /// <summary>
        /// Exact name match, unlike Ableton's prefix match.
        /// </summary>
        public Func<Process, bool> MatchProcess => p => p.ProcessName.ToLower().Equals(CubaseProcess);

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
            // File.Exists returns false for null or empty, so a missing association yields no
            // version.
            if (File.Exists(path)) {
                return FileVersionInfo.GetVersionInfo(path);
            }

            return null;
        }

        public bool IsInstalled => File.Exists(InstalledPath);

        public string DisplayName => "Cubase";

        public AudioProjectType ProjectType => AudioProjectType.Cubase;

        public async Task<string> GetFullPathForSample(ISampleData sample)
        {
            // Sample lookup is not supported for Cubase, so this always returns null.
            return null;
        }

        public ApplicationQuirks Quirks => _quirks;

        public string NotificationIdentifier => CubaseProcess;

        public string ReportingIdentifier => CubaseProcess;

        public string ProductUrl => "http://www.steinberg.net/en/products/cubase/start.html";

        public string GetRelativeProjectPath(string localPath)
        {
            // Only the root is stripped; Cubase projects have no folder quirk.
            return localPath.MinusRoot();
        }
    }
}
