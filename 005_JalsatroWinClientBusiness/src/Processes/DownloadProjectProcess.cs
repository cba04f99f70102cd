/*
 * Downloads one project revision into a local folder as a staged, cancellable process that reports
 * progress. DoWorkAsync drives each run: when no details are held, LoadProjectData fetches them
 * through GetProjectDataAsync, settles which local project record they belong to, and has
 * LoadChildrenAsync turn the session, sample and misc file lists into DownloadOperation items.
 * Every operation then runs concurrently through RunDownloadCommand, which downloads to a temp
 * file, decodes audio where needed and moves the file into place, while DownloadProgressChanged
 * folds per-file bytes into stage progress. Written paths are excluded from file watching between
 * BeginExclusions and EndExclusions. A failed run clears Details and carries its completed bytes
 * forward, so the next run re-fetches the file list and its progress does not restart from zero.
 */
namespace Jalsatro.WinClient.Business.Processes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Courier;

    using log4net;
    using log4net.Core;

    using CommonServiceLocator;

    using Jalsatro;
    using Jalsatro.Api.Models;
    using Jalsatro.Commands;
    using Jalsatro.Extensions;
    using Jalsatro.Interfaces;
    using Jalsatro.WinClient.Business.Samples;

    public class DownloadProjectProcess : CompositeProcessBase<DownloadProjectData>
    {
        /// <summary>
        /// Filled on first read of ProcessStarter and reused after that.
        /// </summary>
        private IProcessStarter _processStarter;

        /// <summary>
        /// Paths this process writes, kept without duplicates by AddExclusions; BeginExclusions and
        /// EndExclusions each pass the whole list as one array.
        /// </summary>
        private List<string> _listExclusions;

        /// <summary>
        /// Result of GetSamplesToDownload, which splits samples into local copies and downloads;
        /// DoWorkAsync turns its local copies into extra operations.
        /// </summary>
        private SampleDownloadFileSet _sampleSet;

        /// <summary>
        /// Bytes to transfer in the current run, summed from Files once local copies have been
        /// added.
        /// </summary>
        private long _totalFileBytes;
        /// <summary>
        /// Bytes finished by earlier failed runs; it only grows, and adding it to both the done and
        /// the total counts keeps progress continuous on a retry. Example: 300 bytes carried over
        /// and 700 bytes left in this run make progress start at 300 / 1000 = 0.3.
        /// </summary>
        private long _completedFileBytes;
        /// <summary>
        /// Files that entered decoding and files that finished it; DecodeDone shows their ratio
        /// once no download is in flight.
        /// </summary>
        private int _decodingCount;
        private int _decodingCompleted;
        /// <summary>
        /// Downloads currently in flight; DownloadDone switches the stage to preparing audio when
        /// this drops to zero.
        /// </summary>
        private int _downloading;

        public DownloadProjectProcess(DownloadProjectData data)
            : base(data)
        {
            // May be null when no local record exists for the uuid; LoadProjectData then looks the
            // record up again or creates it.
            this.ProjectData = this.Business.GetProjectData(Data.ProjectUuid);
        }

        public string SessionFilePath { get; set; }

        private ProjectDetails Details { get; set; }

        private List<DownloadOperation> Files { get; set; }

        /// <summary>
        /// Gets the process starter.
        /// </summary>
        public IProcessStarter ProcessStarter
        {
            get
            {
                if (this._processStarter == null)
                {
                    // unfortunately, DI is hard to thread through, so we're relying on servicelocator
                    // it is only used by this class, so this is acceptable
                    this._processStarter = ServiceLocator.Current.GetInstance<IProcessStarter>();
                }

                return this._processStarter;
            }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // AddExclusions and BeginExclusions read this list, so Initialize has to run before
            // DoWorkAsync.
            this._listExclusions = new List<string>();

            // unless we build all of the datasources, the starting point in Downloading doesn't have ProjectType available.
            this.ProjectType = this.Data.ProjectType;

            // A local record, when found, overrides the type from the request data and supplies
            // the name.
            if (this.ProjectData != null)
            {
                this.ProjectName = this.ProjectData.Name;
                this.ProjectType = this.ProjectData.ProjectType;
            }
        }

        /// <summary>
        /// Executes the download project process.
        /// </summary>
        /// <returns>True if the executions completed successfully, otherwise false.</returns>
        protected override async Task<bool> DoWorkAsync()
        {
            LogHelper.AppEventDetail(this.Log, "Starting download for {0} {1}",
                this.Data.ProjectUuid,
                this.ProjectName);
            // DownloadProgressChanged ignores events while Status has a value, so clearing it lets
            // progress flow again for this run.
            this.Status = null;         // effectively restart

            this._totalFileBytes = 0;

            // Only a run with nothing carried over opens the initial stage; a retry keeps the
            // stage it stopped in.
            if (this._completedFileBytes == 0)
            {
                this.BeginExecutionStage("", true);
            }

            // The analytics report runs on a pool thread and is awaited before any download
            // starts.
            await Task.Run(() => MixpanelManager.Instance.LoadingSaveFromWeb(Data.CurrentUserName, this.Data.ProjectUuid, this.Data.RevisionUuid, this.ProjectType.GetReportingIdentifierForType()));

            // A fresh source per run, so a cancel from an earlier run does not stop this one;
            // RunDownloadCommand cancels it when any file reports Cancelled, which stops the
            // others.
            this._cancel = new CancellationTokenSource();

            // Details is null on a first run and after a failed one, so the details and Files are
            // loaded again; otherwise the existing Files list is reused.
            if (this.Details == null) 
            {
                LogHelper.AppEventDetail(this.Log, "Fetching download details for {0} {1}",
                    this.Data.ProjectUuid,
                    this.ProjectName);
                // False means no details came back; the process ends here without setting Status.
                bool readyToDownload = await this.LoadProjectData();
                if (!readyToDownload)
                {
                    return false;
                }
            }

            try
            {
                // Only an explicit false stops the run; a check that throws is logged and the
                // download goes ahead.
                bool diskSpaceAvailable = await this.CheckAvailableDiskSpaceAsync();
                if (!diskSpaceAvailable)
                {
                    return false;
                }
            } catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Disk space check.", ex);
            }

            // Each sample returned by CopyLocalSamples becomes an operation in Files, built the
            // same way as a downloaded sample; with no sample set the list is empty.
            List<JalsatroFile> copiedLocal = this._sampleSet?.CopyLocalSamples() ?? new List<JalsatroFile>();

            var saveFolder = Path.GetDirectoryName(this.SessionFilePath);
            foreach (JalsatroFile file in copiedLocal)
            {
                this.Files.Add(this.CreateDownloadForSampleFile(file, saveFolder));
            }

            LogHelper.AppEventDetail(this.Log, "Downloading {0} files for {1}",
                this.Files.Count,
                this.ProjectName);

            this.BeginExecutionStage("Downloading");
            this._samples.Clear();
            this._samples.Enqueue(new DataRateSample(DateTime.Now, 0));
            // Summed after the local-copy operations are added, so they count toward the total.
            this._totalFileBytes = this.Files.Sum(op => op.TotalBytes);

            this.UpdateProgress((double)this._completedFileBytes / (this._totalFileBytes + this._completedFileBytes));
            // Exclusions are registered before any file is written.
            this.BeginExclusions();
            foreach (var op in this.Files)
            {
                // Handlers are attached before any task starts, and each task detaches its own
                // handler when its download ends.
                op.ProgressChanged += this.DownloadProgressChanged;
            }

            // Largest files are started first, because Select starts each async lambda in list
            // order.
            var orderedFiles = this.Files.OrderByDescending(f => f.TotalBytes).ToList();
            // Shared by all tasks and updated under _progressLock; only files that completed add
            // to it, and it is carried into _completedFileBytes only when the run fails.
            long completedBytes = 0;
            // ToList starts every download at once; each task turns its own exceptions into
            // Failed, so WhenAll yields a status per file instead of throwing.
            List<Task<CompletionStatus>> tasks = orderedFiles.Select(
                async f =>
                {
                    try
                    {
                        CompletionStatus result;
                        try
                        {
                            result = await this.RunDownloadCommand(f, this._cancel);
                        }
                        catch (Exception ex)
                        {
                            result = CompletionStatus.Failed;
                            LogHelper.ExceptionHandled(this.Log, "Download " + f.LocalPath, ex);
                        }

                        f.ProgressChanged -= this.DownloadProgressChanged;

                        if (result == CompletionStatus.Completed)
                        {
                            lock (this._progressLock)
                            {
                                completedBytes += f.CompletedBytes;
                            }

                            // Once downloaded, the session file is registered with the project
                            // record; the path comparison ignores case.
                            if (f.LocalPath.Equals(this.SessionFilePath, StringComparison.OrdinalIgnoreCase))
                            {
                                this.Business.AddFile(this.ProjectData, this.SessionFilePath);
                            }
                        }

                        return result;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(this.Log, ex);
                        return CompletionStatus.Failed;
                    }
                }).ToList();

            LogHelper.AppEventDetail(this.Log, "{0} waiting for {1} downloads.", this.ProjectName, tasks.Count);
            var completions = await Task.WhenAll(tasks);
            // Any status other than Completed, for any file, makes the whole run fail.
            if (!completions.All(cs => cs == CompletionStatus.Completed))
            {
                LogHelper.AppEventDetail(this.Log, "Downloading files for {0} did not succeed.", this.ProjectName);
                try
                {
                    // Example: statuses Completed, Completed, Failed log as
                    // "Completed=2,Failed=1".
                    var completionCount = string.Join(",", 
                        completions.GroupBy(cs => cs, cs => cs, (cs, grp) => string.Format("{0}={1}", cs, grp.Count())));
                    LogHelper.AppEventDetail(this.Log, "CompletionStatus counts: {0}", completionCount);
                }
                catch
                {
                    // dont let this break the rest of completion
                }

                // something failed. reset Details to allow re-try
                this.Details = null;

                // Partial bytes of files that did not complete are not carried over, so progress
                // on the retry may start lower than where this run stopped.
                this._completedFileBytes += completedBytes;

                if (!this.IsSuspended)
                {
                    // Expired takes precedence over Failed, and Failed over Cancelled. A
                    // suspended process keeps its status untouched.
                    if (completions.Contains(CompletionStatus.Expired))
                    {
                        this.Status = CompletionStatus.Expired;
                    }
                    else if (completions.Contains(CompletionStatus.Failed))
                    {
                        this.Status = CompletionStatus.Failed;
                    }
                    else
                    {
                        this.Status = CompletionStatus.Cancelled;
                    }
                }

                // Status is set by now, so late progress events from other files are ignored.
                return false;
            }

            this.BeginExecutionStage("Completing");
            this.UpdateProgress(1);

            LogHelper.AppEventDetail(this.Log, "Downloading files for {0} completed.", this.ProjectName);
            // Setting Status first makes any late progress event return early before the
            // completion broadcasts.
            this.Status = CompletionStatus.Completed;
            this.Business.DownloadCompleted(this.ProjectData);

            var mediator = MediatorFactory.GetMediator();
            // Only a process with priority opens the session file; a missing file or a start
            // failure broadcasts MissingProject with the path.
            if (this.HasPriority())
            {
                LogHelper.AppEventDetail(this.Log, "Opening project {0} from {1}.", this.ProjectName, this.SessionFilePath);
                if (File.Exists(this.SessionFilePath))
                {
                    try
                    {
                        await Task.Run(() => this.ProcessStarter.StartProcess(this.SessionFilePath));
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(this.Log, ex);
                        mediator.BroadcastMessage("MissingProject", this.SessionFilePath);
                    }
                }
                else
                {
                    this.Log.WarnFormat("Could not find project file to open: {0}", this.SessionFilePath);
                    mediator.BroadcastMessage("MissingProject", this.SessionFilePath);
                }
            }

            // this leads to being able to synchronize...
            mediator.BroadcastMessage("DownloadProjectComplete");
            // Exclusions end here on the success path; Cleanup also ends them with the same list.
            this.EndExclusions();

            return true;
        }

        public override void Cleanup()
        {
            this.EndExclusions();
        }

        /// <summary>
        /// Recomputes overall progress from every operation's completed bytes plus the carried-over
        /// bytes and moves stage progress forward only.
        /// </summary>
        private void DownloadProgressChanged()
        {
            // Once a run has a final Status, further events change nothing.
            if (this.Status.HasValue)
            {
                return;
            }

            lock (this._progressLock)
            {
                double progress = 0.0;
                double rate = -1;
                try
                {
                    // Example: operations at 200 and 100 bytes with 300 carried over and a total
                    // of 700 give 600 / 1000 = 0.6.
                    double byteTotal = this.Files.Sum(op => op.CompletedBytes) + this._completedFileBytes;
                    long byteMax = this._totalFileBytes + this._completedFileBytes;
                    rate = this.AddDataRateSample(byteTotal);
                    progress = byteTotal / byteMax;
                }
                catch
                {
                }

                // An error above leaves progress at 0, and any value not above the current one is
                // dropped, so progress never moves back; the rate is set only alongside a progress
                // rise and only when positive.
                if (progress > this.CurrentStage.ProgressPercentage)
                {
                    this.CurrentStage.ProgressPercentage = progress;
                    if (rate > 0)
                    {
                        this.CurrentStage.ByteTransferRate = rate;
                    }
                }
            }

            this.UpdateProgress(double.NaN);
        }

        /// <summary>
        /// A decrement below 1 is ignored, which lets the finally block in RunDownloadCommand call
        /// this again after countValue is set to 0 without counting the file twice.
        /// </summary>
        private void DownloadDone(int decrement)
        {
            if (decrement < 1)
            {
                return;
            }
            this._downloading -= decrement;
            if (this._downloading == 0)
            {
                this.BeginExecutionStage("Preparing audio files");
            }
        }

        /// <summary>
        /// Example: 3 of 4 started decodes done gives 0.75; the total grows as more files start
        /// decoding, so the ratio can drop.
        /// </summary>
        private void DecodeDone()
        {
            ++this._decodingCompleted;
            if (this._downloading == 0)
            {
                this.UpdateProgress((double)this._decodingCompleted / this._decodingCount);
            }
        }

        /// <summary>
        /// Download the specified file, decoding as needed afterwards.
        /// </summary>
        /// <param name="data">The file to download</param>
        /// <param name="cancel">The CancellationTokenSource to watch for cancels</param>
        /// <returns>The completion status of the download.</returns>
        protected virtual async Task<CompletionStatus> RunDownloadCommand(DownloadOperation data, CancellationTokenSource cancel)
        {
            // Stays 1 until the engine returns, so an exception before the first DownloadDone
            // still decrements the in-flight count in finally.
            int countValue = 1;
            ++this._downloading;
            TempFile tempFile = null;
            try
            {
                // A null result is treated as Failed.
                var result = await OperationExecutionEngine.RunDownload(data, cancel.Token, priorityId: this.PriorityId);
                this.DownloadDone(countValue);
                countValue = 0; // redundant disposal protection
                CompletionStatus resultStatus = CompletionStatus.Failed;
                if (result != null)
                {
                    tempFile = result.DownloadedFile;
                    resultStatus = result.Status;
                }

                if (resultStatus == CompletionStatus.Completed)
                {
                    // A Completed result without a temp file, or after a cancel, returns Completed
                    // with nothing decoded or moved.
                    if (!cancel.IsCancellationRequested && tempFile != null)
                    {
                        // Files tagged flac are always decoded with their declared encoding;
                        // others are probed and decoded as flac only when the probe reports them
                        // encoded.
                        if (data.EncodingName == "flac")
                        {
                            ++this._decodingCount;
                            await SampleEncoder.DecodeAsync(tempFile.Path, data.EncodingName, data.DecodedHash, this._cancel.Token);
                            this.DecodeDone();
                        }
                        else
                        {
                            bool encoded = SampleEncoder.CheckEncodingSupport(tempFile.Path);
                            if (encoded)
                            {
                                encoded = await SampleEncoder.IsFileEncodedAsync(tempFile.Path);
                            }

                            if (encoded)
                            {
                                ++this._decodingCount;
                                try
                                {
                                    // An InvalidOperationException from this decode is logged, and
                                    // the file is still moved as downloaded.
                                    await SampleEncoder.DecodeAsync(tempFile.Path, "flac", data.DecodedHash, this._cancel.Token);
                                }
                                catch (InvalidOperationException ex)
                                {
                                    // this isn't expected, but let's avoid breaking the download entirely for this.
                                    LogHelper.ExceptionHandled(this.Log, "Attempted to decode un-encoded file for: " + tempFile.OriginalFile, ex);
                                }

                                this.DecodeDone();
                            }
                        }

                        // Checked again after decoding, so a cancel during the decode skips the
                        // move.
                        if (cancel.IsCancellationRequested)
                        {
                            return CompletionStatus.Cancelled;
                        }

                        // A move failure throws and is caught below, so the file counts as Failed.
                        this.CopyTempFileToFinalLocation(tempFile);

                        try
                        {
                            // Passes the moved file's length to diskCheck.RemoveCheckSize; any
                            // error there is ignored.
                            this.diskCheck.RemoveCheckSize(tempFile.OriginalFile, new FileInfo(tempFile.OriginalFile).Length);
                        }
                        catch
                        {
                            // this is already forgiving
                        }
                    }
                }
                else if (resultStatus == CompletionStatus.Cancelled)
                {
                    // A Cancelled result that was not requested here cancels the shared source,
                    // which stops every other download in the run.
                    if (!cancel.IsCancellationRequested)
                    {
                        this.Log.WarnFormat("Cancelling process from {0}", data);
                        cancel.Cancel();
                    }
                }

                return resultStatus;
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(this.Log, "File download " + data.LocalPath, ex);
            }
            finally
            {
                // Runs on every path; the temp file is disposed even after a successful move.
                this.DownloadDone(countValue);
                if (tempFile != null)
                {
                    tempFile.Dispose();
                }
            }

            return CompletionStatus.Failed;
        }

        /// <summary>
        /// Returns false only when no details come back; a cancel between steps throws
        /// OperationCanceledException, which DoWorkAsync does not catch.
        /// </summary>
        private async Task<bool> LoadProjectData()
        {
            var details = await this.GetProjectDataAsync();
            if (details == null)
            {
                this.Log.WarnFormat("No data available for project {0} revision {1}.", 
                    this.Data.ProjectUuid, this.Data.RevisionUuid);
                return false;
            }

            // The server uuid from the details may match a local record that the request uuid did
            // not.
            if (this.ProjectData == null)
            {
                // see if we already have the info locally
                this.ProjectData = this.Business.GetProjectData(details.Uuid);
            }

            var localPath = PathTranslator.FromServerToLocal(details);
            // When the record is missing or flagged for a restart, a different record found at the
            // same local path replaces it: the current one is removed and the found one is reset
            // to the server uuid.
            if (this.ProjectData == null || this.ProjectData.SyncState == ProjectSyncState.DownloadRestartRequired)
            {
                // missing or requires restart
                var existingData = this.Business.GetProjectData(localPath);

                // DownloadRestartRequired inconsistency with uuid
                // get rid of the LocalProject and Id it got from server, so we can locate our existing local one
                if (existingData != null && existingData != this.ProjectData)
                {
                    ProjectDataManager.Instance.RemoveProject(this.ProjectData);
                    this.ProjectData = existingData;
                    await this.Business.ResetFromSynced(this.ProjectData, details.Uuid);
                }
            }

            if (this.ProjectData == null)
            {
                // if missing, create the local data,
                this.ProjectData = ProjectDataManager.Instance.CreateFromDownload(details);
            }

            this.Details = details;
            var sessionFile = this.ProjectData.GetFileMatchingPath(details.Path);
            // A file in the record matching the server path wins; otherwise the translated local
            // path is used.
            this.SessionFilePath = sessionFile?.FilePath ?? localPath;
            this._cancel.Token.ThrowIfCancellationRequested();
            // The revision and its predecessor are recorded before any file list is built.
            this.Business.PendDownloadingRevision(this.ProjectData, details.RevisionUuid, details.PreviousRevisionUuid);

            var saveFolder = Path.GetDirectoryName(this.SessionFilePath);
            var files = await this.LoadChildrenAsync(this.Details, saveFolder);
            this._cancel.Token.ThrowIfCancellationRequested();
            // Files is set only after the last cancellation check, so a cancelled load leaves it
            // unchanged.
            this.Files = files;

            return true;
        }

        /// <summary>
        /// For each sample, GetExistsLocalAsync gets a callback that records an outside match's
        /// size and queues a local copy, falling back to a download if that throws; a sample not
        /// reported as existing locally is queued for download.
        /// </summary>
        private async Task<SampleDownloadFileSet> GetSamplesToDownload(IEnumerable<JalsatroFile> samples, string saveFolder)
        {
            var sampleSet = new SampleDownloadFileSet();
            foreach (var sample in samples)
            {
                // RequireRelativePath throws InvalidDataException for rooted paths or paths with a
                // ".." segment before anything is resolved.
                string samplePath = LocalSampleFileVerifier.ResolveSamplePath(saveFolder, RequireRelativePath(sample.Path));
                bool isFlac = sample.Encoding != null && sample.Encoding.Name == "flac";
                var existingLocal = await LocalSampleFileVerifier.GetExistsLocalAsync(samplePath, isFlac, sample, external =>
                    {
                        try
                        {
                            this.finalFileSizes.Add(new FileInfo(external).Length);
                            sampleSet.AddLocalCopy(sample, external, samplePath);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.ExceptionHandled(this.Log, "Local copy existing setup", ex);
                            sampleSet.AddDownload(sample);
                        }

                        return true;
                    }, true);
                if (!existingLocal)
                {
                    sampleSet.AddDownload(sample);
                }
            }

            return sampleSet;
        }

        /// <summary>
        /// Larger of the stored and decoded sizes. Example: 40 MB stored and 100 MB decoded gives
        /// 100 MB; with no encoding, the decoded size counts as 0 and the stored size is used.
        /// </summary>
        private static long GetFileFinalSize(JalsatroFile file)
        {
            var rawSize = file.FileSize;
            var decodedSize = file.Encoding != null ? file.Encoding.DecodedSize : 0;
            return Math.Max(rawSize, decodedSize);
        }

        /// <summary>
        /// Encoding fields are set only when the file has an encoding; otherwise EncodingName stays
        /// null, and RunDownloadCommand probes the file instead of decoding it directly.
        /// </summary>
        private DownloadOperation CreateDownloadForSampleFile(JalsatroFile s, string saveFolder)
        {
            var op = new DownloadOperation
            {
                LocalPath = ExtendedPath.CombinePaths(saveFolder, RequireRelativePath(s.Path)),
                Url = s.Url,
                FileHash = s.FileHash,
                TotalBytes = s.FileSize,
                SasId = s.SasId
            };
            if (s.Encoding != null)
            {
                op.EncodingName = s.Encoding.Name;
                op.DecodedFormat = s.Encoding.DecodedFormat;
                op.DecodedHash = s.Encoding.DecodedHash;
            }

            return op;
        }

        /// <summary>
        /// Creates download instructions for each of the requested children
        /// </summary>
        /// <param name="project">The project details from the web service</param>
        /// <param name="saveFolder">The folder path to download to</param>
        /// <returns>List of DownloadOperation for the files to download</returns>
        private async Task<List<DownloadOperation>> LoadChildrenAsync(ProjectDetails project, string saveFolder)
        {
            // Cleared on each load, so sizes from an earlier attempt do not add up;
            // GetSamplesToDownload also adds to it.
            this.finalFileSizes.Clear();

            // add uncheck the session file for count files missing
            this.AddExclusions(new[] { this.SessionFilePath });

            var operations = new List<DownloadOperation>();

            if (project.Files.Session != null)
            {
                Func<JalsatroFile, string> pathMap = sf => ExtendedPath.CombinePaths(saveFolder, PathTranslator.GetFileNameFromRelative(sf.Path));
                // Session files go into the save folder by file name only, and only those for
                // which CheckExistingFile returns true get an operation.
                var existingSessions = project.Files.Session.ToDictionary(sf => sf, pathMap).Where(kvp => LocalSampleFileVerifier.CheckExistingFile(kvp.Key, kvp.Value)).ToList();
                var sessions = existingSessions.Select(
                    s =>
                        {
                            this.finalFileSizes.Add(GetFileFinalSize(s.Key));
                            return new DownloadOperation
                            {
                                LocalPath = s.Value,
                                Url = s.Key.Url,
                                FileHash = s.Key.FileHash,
                                TotalBytes = s.Key.FileSize
                            };
                        }).ToList();
                this.AddExclusions(sessions.Select(op => op.LocalPath));
                operations.AddRange(sessions);
            }

            if (project.Files.Samples != null)
            {
                // Only the sample set's downloads become operations here; its local copies are
                // added later in DoWorkAsync.
                this._sampleSet = await this.GetSamplesToDownload(project.Files.Samples, saveFolder);
                var samples = this._sampleSet.Downloads
                    .Select(s =>
                                {
                                    this.finalFileSizes.Add(GetFileFinalSize(s));
                                    return this.CreateDownloadForSampleFile(s, saveFolder);
                                })
                    .ToList();
                this.AddExclusions(samples.Select(op => op.LocalPath));
                operations.AddRange(samples);
            }

            if (project.Files.Misc != null)
            {
                // Misc paths come from GetMiscFileTargetPath and are filtered like session files;
                // their operations carry no encoding, so they are probed after download.
                Func<JalsatroFile, string> pathMap = sf => GetMiscFileTargetPath(sf, saveFolder);
                var existing = project.Files.Misc.ToDictionary(sf => sf, pathMap).Where(sf => LocalSampleFileVerifier.CheckExistingFile(sf.Key, sf.Value)).ToList();
                var miscs = existing.Select(
                    s =>
                    {
                        this.finalFileSizes.Add(GetFileFinalSize(s.Key));
                        return new DownloadOperation
                        {
                            LocalPath = s.Value,
                            Url = s.Key.Url,
                            FileHash = s.Key.FileHash,
                            TotalBytes = s.Key.FileSize
                        };
                    }).ToList();
                this.AddExclusions(miscs.Select(op => op.LocalPath));
                operations.AddRange(miscs);
            }

            return operations;
        }

        /// <summary>
        /// Called by RunDownloadCommand after decoding; anything thrown here makes that file
        /// Failed.
        /// </summary>
        protected void CopyTempFileToFinalLocation(TempFile tempFile)
        {
            bool result;
            try
            {
                // Existing files are overwritten, not renamed. A false result is logged and then
                // raised as an IOException, while an exception is logged and rethrown.
                result = tempFile.Move(renameOnCollision: false);
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(this.Log, "Move temp file.", ex);
                throw;
            }

            if (!result)
            {
                // this might be indicative of an unknown sync issue, so I added this to try
                // to catch it in the logs for diagnostics.
                try
                {
                    this.Log.ErrorFormat("Failed to copy temp file to {0} from {1}.", Path.GetFileName(tempFile.OriginalFile), tempFile.Path);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(this.Log, "Reporting temp file", ex);
                }
                throw new IOException("Failed to move temp file to its final location.");
            }
        }

        /// <summary>
        /// An empty uuid returns null without a request. A successful fetch also updates
        /// ProjectName and ProjectType, and any other status returns null, which LoadProjectData
        /// turns into false.
        /// </summary>
        protected virtual async Task<ProjectDetails> GetProjectDataAsync()
        {
            if (this.Data.ProjectUuid == Guid.Empty)
            {
                return null;
            }

            var cancel = new CancellationTokenSource();
            var result = await OperationExecutionEngine.RunDownload(this.Data.ProjectUuid, this.Data.RevisionUuid, this.ApiClient, cancel.Token, priorityId: this.PriorityId);
            if (result.Status != CompletionStatus.Completed)
            {
                this.Log.Error("Download of project data failed.");
                return null;
            }

            var detail = result.Details;
            this.ProjectName = detail.Name;
            this.ProjectType = detail.ProjectType;
            LogHelper.AppEvent(this.Log, "Download details retrived for {0}:{1} rev {2}",
                detail.Name, detail.Uuid, detail.RevisionUuid);
            LogHelper.AppEventDetail(
                this.Log,
                "{1}; {2}; size {0}; ses {3}; samp {4}; misc {5}",
                detail.TotalSize,
                detail.ProjectType,
                detail.Path,
                GetFilesDetail(detail.Files.Session),
                GetFilesDetail(detail.Files.Samples),
                GetFilesDetail(detail.Files.Misc));

            return detail;
        }

        /// <summary>
        /// A null list gives an empty string. Example: "a.wav" of 2048 bytes logs as "a.wav 2kb";
        /// integer division shows files under 1024 bytes as 0kb.
        /// </summary>
        private static string GetFilesDetail(IEnumerable<JalsatroFile> files)
        {
            if (files == null)
            {
                return string.Empty;
            }

            return string.Join(",", files.Select(sf => string.Format("{0} {1}kb", sf.Path, sf.FileSize / 1024)));
        }

        /// <summary>
        /// Contains compares with ordinal case, so paths that differ only in case are both kept.
        /// </summary>
        private void AddExclusions(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (!this._listExclusions.Contains(path))
                {
                    this._listExclusions.Add(path);
                }
            }
        }

        private void BeginExclusions()
        {
            FileWatchingManager.AddFilePathExclusions(this._listExclusions.ToArray());
        }

        private void EndExclusions()
        {
            FileWatchingManager.RemoveFilePathExclusions(this._listExclusions.ToArray());
        }

        /// <summary>
        /// Null or empty paths pass unchanged. Example: "Samples/../x.wav" throws because a segment
        /// is "..", while "Samples/..x.wav" passes; either separator splits segments.
        /// </summary>
        private static string RequireRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            if (Path.IsPathRooted(path) || path.Split('\\', '/').Any(part => part.Trim() == ".."))
            {
                throw new InvalidDataException(string.Format("File path '{0}' is not relative to the project folder.", path));
            }

            return path;
        }

        /// <summary>
        /// Maps a misc file's server path under the project folder so the project folder name is
        /// not nested twice.
        /// </summary>
        public static string GetMiscFileTargetPath(JalsatroFile file, string projectFolder)
        {
            // Called only to validate; its return value is ignored, and file.Path is used as
            // given.
            RequireRelativePath(file.Path);
            // Paths with this fixed prefix go directly under the project folder.
            if (file.Path.StartsWith("Ableton Project Info"))
            {
                return ExtendedPath.CombinePaths(projectFolder, file.Path);
            }

            var fileParts = file.Path.Split('\\', '/').ToList();
            var projectParts = projectFolder.Split('\\', '/').ToList();
            var fileRoot = fileParts.FirstOrDefault();
            // Finds the last project folder segment that equals the file's first segment, ignoring
            // case.
            var projectRoot = projectParts.LastOrDefault(d => d.Equals(fileRoot, StringComparison.OrdinalIgnoreCase));
            if (projectRoot != null)
            {
                int fileRootPoint = projectParts.LastIndexOf(projectRoot);
                // now if the project is the last one of that name, this will be the last
                int filePartIndex = 0;
                bool match = true;
                // A match needs every project segment from that point to the end to equal the
                // file's leading segments. Example: folder C:\Music\Song and file
                // "Song/Audio/a.wav" match on "Song", leaving "Audio/a.wav" under C:\Music\Song.
                for (int i = fileRootPoint; i < projectParts.Count; ++i)
                {
                    if (filePartIndex >= fileParts.Count || !projectParts[i].Equals(fileParts[filePartIndex], StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                    }

                    ++filePartIndex;
                }

                if (match)
                {
                    // the file path has the whole project path as its root.  Remove that from the
                    // file path to prevent nesting the projects.
                    string path = string.Join("/", fileParts.Skip(filePartIndex));
                    return ExtendedPath.CombinePaths(projectFolder, path);
                }
            }

            // if this is the match...
            var projName = new DirectoryInfo(projectFolder).Name;
            if (!file.Path.StartsWith(projName))
            {
                return ExtendedPath.CombinePaths(projectFolder, file.Path);
            }

            // remove the file path from the project folder
            string parent = projectFolder.Substring(0, projectFolder.LastIndexOf(Path.DirectorySeparatorChar));
            string parentName = parent.Substring(parent.LastIndexOf(Path.DirectorySeparatorChar) + 1); // possibly empty
            // if the parent is not empty, and the file path starts with the same name as the parent folder
            if (!string.IsNullOrEmpty(parentName) && file.Path.StartsWith(parentName))
            {
                // use that name as the root name for the file, to merge the project directory on.
                //  This strips the project name from being doubled in the output.
                return ExtendedPath.CombinePaths(parent, file.Path.Substring(parentName.Length));
            }

            return ExtendedPath.CombinePaths(parent, file.Path);
        }
    }
}
