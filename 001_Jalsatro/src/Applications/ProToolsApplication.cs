/*
 * Implements ISupportedApplication for Pro Tools, with the project type fixed to ProTools, a
 * product link and root-stripped relative project paths.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Jalsatro.Extensions;

namespace Jalsatro.Applications
{
    public class ProToolsApplication : ISupportedApplication
    {
        public string SessionFileExtension { get { throw new NotImplementedException(); } }
        public Func<Process, bool> MatchProcess { get { throw new NotImplementedException(); } }
        public FileVersionInfo FindVersion() { throw new NotImplementedException(); }
        public bool IsInstalled { get { throw new NotImplementedException(); } }
        public string DisplayName { get { throw new NotImplementedException(); } }
        public AudioProjectType ProjectType { get { return AudioProjectType.ProTools; } }

        public async Task<string> GetFullPathForSample(ISampleData sample)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a new default ApplicationQuirks on every read, so two reads never return the same
        /// instance.
        /// </summary>
        public ApplicationQuirks Quirks { get { return new ApplicationQuirks(); }}
        public string NotificationIdentifier { get { throw new NotImplementedException(); } }
        public string ReportingIdentifier { get { throw new NotImplementedException(); } }
        public string ProductUrl { get { return "http://www.avid.com/US/products/family/pro-tools"; } }
        /// <summary>
        /// Uses the same MinusRoot extension call as the other application types.
        /// </summary>
        public string GetRelativeProjectPath(string localPath)
        {
            return localPath.MinusRoot();
        }
    }
}
