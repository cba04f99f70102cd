using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelreVel;
using log4net;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Finds session files by running the utility's /projectscan on a folder: each one found that
    /// is in a user location and not yet known becomes a local project.
    /// </summary>
    public class DirectoryScanner
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DirectoryScanner));

        /// <summary>
        /// How long a cancelled scan may take to end after "exit" before it is killed.
        /// </summary>
        private const int ExitWaitMilliseconds = 2000;

        private readonly List<ProjectData> _knownProjects;
        private readonly Func<string, bool> _isUserLocation;
        private readonly ScanStatistics _stats;
        private readonly CancellationToken _cancel;

        public event Action<LocalProject> FoundNewProject = p => { };
        public event Action<ScanStatusUpdate> UpdateFilesScanned = u => { };

        public DirectoryScanner(List<ProjectData> knownProjects, Func<string, bool> isUserLocation, ScanStatistics stats, CancellationToken cancel)
        {
            _knownProjects = knownProjects;
            _isUserLocation = isUserLocation;
            _stats = stats;
            _cancel = cancel;
        }

        /// <summary>
        /// Scans the folder; the statistics count on from earlier folders. A cancelled scan ends
        /// the utility and throws OperationCanceledException.
        /// </summary>
        public async Task ScanDirectoryForProjects(string folder, long totalUsedBytesEstimate)
        {
            var filesBefore = _stats.FilesScanned;
            var bytesBefore = _stats.BytesScanned;
            using (var process = ExternalFunctions.CreateUtilityProcess(ExternalFunctions.GenerateProjectArgsScan(folder)))
            using (_cancel.Register(() => Stop(process)))
            {
                string line;
                while ((line = await process.StandardOutput.ReadLineAsync()) != null)
                {
                    var result = new ScanSearchResult(line.Split('|'));
                    if (result.OperationType != "Found" && result.OperationType != "Progress")
                        continue;
                    _stats.UpdateFilesScanned(filesBefore + result.FileCount.GetValueOrDefault());
                    _stats.UpdateBytesScanned(bytesBefore + result.ByteCount.GetValueOrDefault());
                    if (result.OperationType == "Found")
                        AddProject(result);
                    var done = totalUsedBytesEstimate > 0 ? (double)(_stats.BytesScanned - bytesBefore) / totalUsedBytesEstimate : 0;
                    UpdateFilesScanned(new ScanStatusUpdate(_stats.FilesScanned, done, result.FullPath, _stats.ProjectsFound));
                }
                process.WaitForExit();
            }
            _cancel.ThrowIfCancellationRequested();
        }

        private void AddProject(ScanSearchResult result)
        {
            var path = result.FullPath;
            if (!_isUserLocation(path) || ProjectDataManager.Instance.GetProjectData(path) != null ||
                _knownProjects.Any(p => string.Equals(p.AbsolutePath(), path, StringComparison.OrdinalIgnoreCase)))
                return;
            try
            {
                var project = ProjectDataManager.Instance.CreateForLocalFile(path, DateTime.FromFileTimeUtc(result.FileTime.GetValueOrDefault()));
                _stats.ProjectsFound++;
                FoundNewProject(project);
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Scanned project " + path, e);
            }
        }

        private static void Stop(Process process)
        {
            try
            {
                process.StandardInput.WriteLine("exit");
                if (!process.WaitForExit(ExitWaitMilliseconds))
                    process.Kill();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Ending scan", e);
            }
        }
    }
}
