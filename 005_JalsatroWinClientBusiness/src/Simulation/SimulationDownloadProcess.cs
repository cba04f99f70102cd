/*
 * Runs the project download flow against made-up data. The constructor builds DownloadProjectData
 * with a project type picked from the clock and the UUID of the most recently modified synced
 * local project. It also swaps in a command factory that produces simulated item and project-data
 * commands. GetProjectDataAsync invents a project whose session and sample files are real local
 * files from SimulationFileLibrary, and it marks some of them as expired. RunDownloadCommand sends
 * each file through OperationExecutionEngine with that factory and cancels the token source it was
 * given on the first expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.WinClient.Business.Commands;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationDownloadProcess : DownloadProjectProcess
    {
        private static readonly Random _rand = new Random();
        private ProjectDetails _details;
        private readonly ExecutionCommandFactory _simCommandFactory;

        protected override bool IsLive => false;
        private bool Slow { get; set; }
        
        private static LocalProject GetSourceProject()
        {
            return ProjectDataManager.Instance.AllProjects.Where(lp => lp.IsSyncedProject).OrderByDescending(lp => lp.Modified).FirstOrDefault();
        }

        public SimulationDownloadProcess(bool small = false) : base(new DownloadProjectData(true)
        {
            CurrentUserName = "me",
            ProjectType = ExternalProcess.AllSupportedApplications.ElementAt(DateTime.Now.Millisecond % ExternalProcess.AllSupportedApplications.Count()).ProjectType,
            ProjectUuid = GetSourceProject()?.ProjectUuid ?? Guid.NewGuid(),
            RevisionUuid = Guid.NewGuid()
        })
        {
            // Non-small processes pass slow to every item command, so each download step waits 400
            // ms instead of 75.
            Slow = !small;
            _simCommandFactory = new ExecutionCommandFactory
            {
                CreateDownloadFileCommand = (op, id) => new SimulationDownloadItemCommand(op, id, Slow),
                CreateDownloadProjectCommand = (p, r, api, id) => new SimulationDownloadProjectDataCommand(p, r, api, id)
            };
        }

        /// <summary>
        /// Each instance takes the next value of the static counter and the time of day in
        /// milliseconds; together they give the project its name.
        /// </summary>
        private readonly int _commandNumber = CommandCount++;
        private readonly long _timeStamp = (long)DateTime.Now.TimeOfDay.TotalMilliseconds;

        protected override async Task<ProjectDetails> GetProjectDataAsync()
        {
            // The delay stands in for a server round trip and runs on every call, even when cached
            // details are returned.
            await Task.Delay(500);

            // Details are built once and cached, so later calls see the same file list and the
            // same expiry choices.
            if (_details == null)
            {
                // The timestamp is written in hexadecimal: 3,600,000 ms (01:00) becomes 36EE80,
                // which gives a name like "Sim 3-36EE80".
                ProjectName = $"Sim {_commandNumber}-{_timeStamp:X}";
                var path = $"Simulations/{ProjectName}/{ProjectName}.txt";

                _details = new ProjectDetails
                {
                    Name = ProjectName,
                    Path = path,
                    Uuid = Data.ProjectUuid,
                    RevisionUuid = Guid.NewGuid(),
                    ProjectType = ProjectType,
                    Files = new FilesContainer
                    {
                        Session = new List<JalsatroFile> { GetSession(path) },
                        Samples = new List<JalsatroFile>()
                    }
                };

                var r = _rand;

                // The upper bound of Next is exclusive, so a project gets 3 to 24 samples.
                var count = r.Next(3, 25);
                for (var i = 0; i < count; i++)
                {
                    var sample = GetSample(i.ToString());
                    _details.Files.Samples.Add(sample);
                }

                var wasExpired = false;
                // Samples are visited largest first, and the flag is never reset. Once one draw
                // hits 1 in 50, that sample and every smaller one after it are expired, so expiry
                // always covers a tail of the smallest files.
                foreach (var sample in _details.Files.Samples.OrderByDescending(sf => sf.FileSize))
                {
                    if (r.Next(50) == 1)
                        wasExpired = true;

                    if (wasExpired)
                        SimulationFileLibrary.Expire(sample.Url);
                }
            }

            return _details;
        }

        /// <summary>
        /// Only a completed download is copied to its final location; any other status disposes the
        /// temp file and is returned unchanged.
        /// </summary>
        protected override async Task<CompletionStatus> RunDownloadCommand(DownloadOperation data, CancellationTokenSource cancel)
        {
            try
            {
                var result = await OperationExecutionEngine.RunDownload(data, cancel.Token, PriorityId, _simCommandFactory);
                var downloadedFile = result.DownloadedFile;

                if (result.Status != CompletionStatus.Completed)
                {
                    // On the first expiry the token source passed in is cancelled; the check skips
                    // a token that is already cancelled.
                    if (result.Status == CompletionStatus.Expired && !cancel.IsCancellationRequested)
                    {
                        Log.WarnFormat("Cancelling process from {0}", data);
                        cancel.Cancel();
                    }

                    if (downloadedFile != null)
                        downloadedFile.Dispose();
                    return result.Status;
                }

                CopyTempFileToFinalLocation(downloadedFile);
                return result.Status;
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "File download " + data.LocalPath, e);
                return CompletionStatus.Failed;
            }
        }
        
        private JalsatroFile GetSample(string index)
        {
            var file = GetJalsatroFileForPath(SimulationFileLibrary.GetSampleFile());
            // The size is rounded up to units of 1000 bytes: 2,345,678 bytes gives 2346, as in
            // samples/sample3.7-2346.mp3.
            file.Path = $"samples/sample{_commandNumber}.{index}-{Math.Ceiling(file.FileSize / 1000.0)}.mp3";

            return file;
        }

        private JalsatroFile GetSession(string path)
        {
            var file = GetJalsatroFileForPath(SimulationFileLibrary.GetSessionFile());
            file.Path = path;

            return file;
        }

        /// <summary>
        /// Url holds the local source path, which the simulated item command later reads with
        /// File.Copy and checks for expiry.
        /// </summary>
        private static JalsatroFile GetJalsatroFileForPath(string file)
        {
            return new JalsatroFile
            {
                FileHash = file.GetFileHash(),
                FileSize = new FileInfo(file).Length,
                Url = file
            };
        }

        private static int CommandCount = 1;
    }
}
