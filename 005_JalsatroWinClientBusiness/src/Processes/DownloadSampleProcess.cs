/*
 * Downloads a collection of samples identified by hash, several at a time. DoWorkAsync seeds a
 * shared queue from Data.SampleDatas and calls RunQueueAsync until it reports the queue drained
 * (true) or a stop (null). RunQueueAsync starts RunSampleDownload tasks up to one more than the
 * download slot count. RunSampleDownload requeues unsuccessful samples and records each final
 * outcome in _completions. DownloadSampleFile fetches metadata, maps and shortens the local path,
 * reuses a local copy when one is found, checks disk space and otherwise hands the file to
 * RunDownloadCommand, which decodes and moves the finished temp file; AddSamples can add hashes
 * during a run, guarded by _runLock.
 */
using Newtonsoft.Json;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Business.Samples;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Business.Processes
{
  public class DownloadSampleProcess : CompositeProcessBase<DownloadSampleCollectionData>
  {
    /// <summary>
    /// Number of requeues allowed after the first attempt: a sample is tried with RetryCount 0
    /// through 5, six attempts in all, before Failed is recorded for it.
    /// </summary>
    private const int MaxRetries = 5;
    /// <summary>
    /// HTTP status returned by the metadata call when requests are rate limited; GetMetaData turns
    /// it into a RateLimitingException.
    /// </summary>
    private const int TooManyRequestsStatusCode = 429;
    /// <summary>
    /// Work queue shared by DoWorkAsync (seeding), AddSamples (additions during a run),
    /// RunSampleDownload (retries) and RunQueueAsync (the consumer).
    /// </summary>
    private ConcurrentQueue<SampleToDownload> SamplesToDownload { get; set; } = new ConcurrentQueue<SampleToDownload>();
    /// <summary>
    /// Holds one final outcome per sample, Completed or Failed once retries run out; its count
    /// drives progress and its contents decide what DoWorkAsync returns.
    /// </summary>
    private readonly ConcurrentBag<CompletionStatus> _completions = new ConcurrentBag<CompletionStatus>();
    private IProcessStarter processStarter;
    /// <summary>
    /// Tasks currently running, keyed by the SampleToDownload instance itself, since that class
    /// does not override equality; RunQueueAsync uses the count to throttle and the values to wait.
    /// </summary>
    private readonly ConcurrentDictionary<SampleToDownload, Task<CompletionStatus?>> _activeItems = new ConcurrentDictionary<SampleToDownload, Task<CompletionStatus?>>();

    public int TotalFilesDownloaded { get; private set; }
    public int TotalFilesToDownload { get; private set; }
    /// <summary>
    /// Guards IsQueueRunning together with the enqueue in AddSamples, so a hash added while
    /// RunQueueAsync is finishing is either seen by its final queue check or left in
    /// Data.SampleDatas for the next DoWorkAsync run.
    /// </summary>
    private object _runLock = new object();
    public IProcessStarter ProcessStarter
    {
      // Resolved from the service locator on first access and cached in the field afterwards.
      get { return processStarter ?? (processStarter = CommonServiceLocator.ServiceLocator.Current.GetInstance<IProcessStarter>()); }
    }

    /// <summary>
    /// Every download operation started in the current run, reset by DoWorkAsync;
    /// DownloadProgressChanged sums their CompletedBytes to compute the transfer rate.
    /// </summary>
    private List<Jalsatro.Commands.DownloadOperation> Files { get; set; }

    #region Constructor
    public DownloadSampleProcess(DownloadSampleCollectionData data)
      : base(data)
    {
      TotalFilesDownloaded = 0;
      // The total starts at the collection size; AddSamples raises it only for hashes queued
      // during a run, and RunSampleDownload divides recorded outcomes by it for progress.
      TotalFilesToDownload = data.SampleDatas.Count;
    }

    #endregion Constructor

    public override void Initialize()
    {
      base.Initialize();
      // Exclusion list that Cleanup hands to the file watcher for removal, so it has to exist
      // before Cleanup runs.
      listExclusions = new List<string>();
    }

    public bool IsQueueRunning { get; set; }
    #region Sample Queue Methods
    /// <summary>
    /// Each hash always goes into Data.SampleDatas so a later DoWorkAsync picks it up; it is queued
    /// right away only while a run is in progress, and duplicate hashes are not filtered.
    /// </summary>
    public void AddSamples(IEnumerable<string> sampleHashes)
    {
      foreach (string hash in sampleHashes)
      {
        DownloadSampleData dsd = new DownloadSampleData(hash);
        Data.SampleDatas.Add(dsd);
        // Testing IsQueueRunning under the lock pairs with RunQueueAsync clearing it under the
        // same lock before its last look at the queue, so nothing is queued after that look
        // unnoticed.
        lock (_runLock)
        {
          if (IsQueueRunning)
          {
            SamplesToDownload.Enqueue(new SampleToDownload
            {
              Hash = hash,
              Data = dsd,
            });
            ++TotalFilesToDownload;
          }
        }
      }
    }
    #endregion Sample Queue Methods

    #region SampleFile Process
    /// <summary>
    /// Perform all the work in determining if the sample needs to be downloaded, and downloading it if so.
    /// This is wrapped in a task to allow for multiple downloads at once.
    /// NOTE: this has been constructed to not need to lock internal values, if anything needs to be changed please be aware
    /// that this method may fail if something is accessed in a non-thread safe manner.
    /// </summary>
    /// <param name="sample">the sample to download</param>
    /// <returns>what is the logical outcome, null indicates need to stop working.</returns>
    private async Task<CompletionStatus?> DownloadSampleFile(SampleToDownload sample)
    {
      try
      {
        // Throws RateLimitingException on HTTP 429 and ArgumentException on an empty hash, both
        // handled by the outer catches; null means the metadata request did not complete.
        var pPremiumSampleData = await GetMetaData(sample.Hash);
        if (pPremiumSampleData == null)
        {
          return CompletionStatus.Failed;
        }
        // The local target path comes from the server metadata and may then be shortened against
        // all paths in the collection.
        sample.Data.FilePath = PathTranslator.FromServerToLocal(pPremiumSampleData);
        ShortenLongSamplePath(sample.Data);
        var sf = new JalsatroFile { Path = sample.Data.FilePath, Url = pPremiumSampleData.Url, FileHash = pPremiumSampleData.FileHash, SasId = pPremiumSampleData.SasId, FileSize = pPremiumSampleData.FileSize };
        // Tri-state: null until a disk space check has returned a value, so the check normally
        // runs once; false stops the whole process.
        bool? canDownload = null;
        // check on disk, if good continue
        {
          // The verifier may call the callback with a path s; the callback copies that file to the
          // target when space allows and reports whether it did. Exceptions inside it are
          // swallowed, so a failed copy simply reads as false.
          bool fExists = await LocalSampleFileVerifier.GetExistsLocalAsync(
            sample.Data.FilePath,
            false,
            sf,
            s =>
            {
              try
              {
                try
                {
                  // The callback is synchronous, so the asynchronous check is blocked on here; a
                  // thrown check leaves canDownload null, which does not prevent the copy.
                  canDownload = CheckAvailableDiskSpaceAsync(new[] { sf.FileSize }).Result;
                }
                catch (Exception ex)
                {
                  LogHelper.ExceptionHandled(Log, "Disk space check.", ex);
                }
                if (canDownload != false && File.Exists(s) && DirectoryExtensions.EnsureDirectoryExists(Path.GetDirectoryName(sample.Data.FilePath)))
                {
                  File.Copy(s, sample.Data.FilePath);
                  return true;
                }
              }
              catch (Exception) { }

              return false;
            });
          
          // A file already present or copied into place counts as downloaded with no network
          // transfer.
          if (fExists)
          {
            DownloadDone();
            return CompletionStatus.Completed;
          }
        }
        // Runs the disk check only when the callback produced no result, for example when it was
        // never invoked or its check threw.
        if (!canDownload.HasValue)
        {
          try
          {
            canDownload = await CheckAvailableDiskSpaceAsync(new[] { sf.FileSize });
          }
          catch (Exception ex)
          {
            LogHelper.ExceptionHandled(Log, "Disk space check.", ex);
          }
        }
        // Returning null (the default of CompletionStatus?) makes RunSampleDownload and
        // RunQueueAsync stop the whole process instead of retrying, since further downloads would
        // not fit either.
        if (canDownload is false)
        {
          return default;
        }
        var download = CreateDownloadForSampleFile(sf);
        // Added so DownloadProgressChanged includes this operation's bytes; the handler is
        // detached afterwards whether or not the download threw.
        Files.Add(download);
        download.ProgressChanged += DownloadProgressChanged;
        CompletionStatus runStatus;
        try
        {
          // else download
          runStatus = await RunDownloadCommand(download, _cancel);
        }
        catch (Exception ex)
        {
          runStatus = CompletionStatus.Failed;
          LogHelper.ExceptionHandled(Log, "Download " + download.LocalPath, ex);
        }
        download.ProgressChanged -= DownloadProgressChanged;

        return runStatus;
      }
      catch (RateLimitingException e)
      {
        // Pausing before returning Failed delays the retry that RunSampleDownload queues, while
        // this task keeps holding its download slot.
        LogHelper.ExceptionHandled(Log, "Sample download", e);
        await Task.Delay(30000); // Wait 30 seconds.
        return CompletionStatus.Failed;
      }
      catch (Exception e)
      {
        // Any other error becomes Failed, which RunSampleDownload treats as retryable.
        LogHelper.ExceptionHandled(Log, "Sample download", e);
        return CompletionStatus.Failed;
      }
    }

    private async Task<CompletionStatus?> RunSampleDownload(SampleToDownload sample)
    {
      // The status decides the sample's fate: null stops everything, Completed is recorded,
      // Cancelled is dropped, and any other status requeues the same instance until its retries
      // are used up.
      var runStatus = await DownloadSampleFile(sample);
      switch (runStatus)
      {
        case null:	// there was an exception we should stop the whole process
          return null;
        case CompletionStatus.Completed:	// no exceptions and the downloads succeeded
          sample.Completed = true;
          _completions.Add(CompletionStatus.Completed);
          // Progress is recorded outcomes over the total, failures included; for example 3
          // outcomes of 12 files gives 0.25.
          UpdateProgress((double)_completions.Count / TotalFilesToDownload);
          try
          {
#pragma warning disable CS4014
            // Registers the file with the hash manager, whose data is saved whenever a completion
            // brings the outcome count to a multiple of 50 and once more at the end of
            // DoWorkAsync; failures here are logged and leave the Completed status in place.
            await HashManager2.Instance.AddFileAsync(sample.Data.FilePath, true, true);
            if (_completions.Count % 50 == 0)
            {
              LogHelper.LogOnError(HashManager2.Instance.SaveData(), Log);
            }

          MediatorFactory.GetMediator().BroadcastMessage("DownloadSampleComplete");
#pragma warning restore CS4014
          }
          catch (Exception e)
          {
            LogHelper.ExceptionHandled(Log, e);
          }

          break;
        default:
          if (runStatus != CompletionStatus.Cancelled)
          {
            // Reaching MaxRetries records Failed once; before that RetryCount is raised and the
            // sample goes to the back of the queue for the current or next RunQueueAsync pass.
            if (sample.RetryCount == MaxRetries)
              _completions.Add(CompletionStatus.Failed);
            else
            {
              ++sample.RetryCount;
              SamplesToDownload.Enqueue(sample);
            }
          }
          break;
      }
      return runStatus;
    }

    /// <summary>
    /// Wrapper to downloading files from the queue.
    /// NOTE: this can be waked up, though it can only wake another thread if all threads are in use.
    /// </summary>
    private async Task<bool?> RunQueueAsync()
    {
      // The concurrency limit is one more than the slot count: with 4 slots, initCount is 5 and
      // the loop waits only once five tasks are active.
      int initCount = QueueManager.Instance.TotalDownloadSlots;
      ++initCount;
      _activeItems.Clear(); // Could be anything other than 0 (like a finished task if an exception)
      // The loop ends when the queue is empty at that moment; tasks still running may requeue
      // retries afterwards, which the check at the end reports as incomplete.
      while (SamplesToDownload.Any())
      {
        SampleToDownload sample;
        if (SamplesToDownload.TryDequeue(out sample))
        {
          if (_cancel.IsCancellationRequested)
          {
            Status = CompletionStatus.Cancelled;
            return null;
          }
          // The task is stored before its continuation is attached, and the continuation removes
          // the entry only while it still holds this task; the key is the SampleToDownload
          // instance, so a requeued retry reuses the same key.
          var execTask = RunSampleDownload(sample);
          _activeItems.AddOrUpdate(sample, execTask, (s, t) => execTask);
          LogHelper.LogOnError(execTask.ContinueWith(t =>
          {
            ((ICollection<KeyValuePair<SampleToDownload, Task<CompletionStatus?>>>)_activeItems).Remove(new KeyValuePair<SampleToDownload, Task<CompletionStatus?>>(sample, execTask));
          }), Log);
          if (_activeItems.Count >= initCount)
          {	// wait on the collection to get down to less than our initial count.
            // Only the first finished task is inspected, not a drop below the limit; a null or
            // Cancelled outcome from any other task is caught at the latest by the final WhenAll.
            var task = await Task.WhenAny(_activeItems.Values);
            var result = task.Result;
            if (result == null)
            {   // if there was an exception
              Status = CompletionStatus.Failed;
              return null;
            }
            if (result == CompletionStatus.Cancelled)
            {   // or user cancelled
              Status = CompletionStatus.Cancelled;
              return null;
            }
          }
        }
      }

      if (_cancel.IsCancellationRequested)
      {
        Status = CompletionStatus.Cancelled;
        return null;
      }

      //Wait for all tasks to complete
      var finalResults = await Task.WhenAll(_activeItems.Values);
      if (finalResults.Any(r => r == null))
      {
        Status = CompletionStatus.Failed;
        return null;
      }
      if (_cancel.IsCancellationRequested || finalResults.Any(r => r == CompletionStatus.Cancelled))
      {
        Status = CompletionStatus.Cancelled;
        return null;
      }

      // Cleared under the lock so AddSamples stops queueing; anything it queued before this point
      // is caught by the check below.
      lock (_runLock)
      {
        IsQueueRunning = false;
      }
      bool? complete = true;
      if (SamplesToDownload.Any()) // we might have items enqueued while waiting for all active samples to finish...
        complete = false; // requires AddSamples to be locking.
      // False makes DoWorkAsync call this method again for retries or late additions; true means
      // every queued sample has been handled.
      return complete;
    }

    #endregion SampleFile Process

    #region OverridenMethods

    #region Do Work

    protected override async Task<bool> DoWorkAsync()
    {
      // Returns true only when every recorded outcome is Completed; an empty collection records
      // nothing, and All over an empty bag is true, so it also succeeds.
      LogHelper.AppEventDetail(Log, "Starting download for sample collection");

      _activeItems.Clear();	// shouldn't be anything in here
      while (_completions.Any())
        _completions.TryTake(out var _);	// make sure this is clear.
      // Null Status marks the process as running; DownloadProgressChanged ignores updates once a
      // final Status is set.
      Status = null;
      totalFileBytes = 0;
      if (completedFileBytes == 0)
        BeginExecutionStage("");
      // A fresh token source per run, shared by every download in it; RunDownloadCommand cancels
      // it when one download reports Cancelled.
      _cancel = new CancellationTokenSource();
      Files = new List<Jalsatro.Commands.DownloadOperation>();
      bool?
      complete = false;
      // Wait until all downloads have completed
      try
      {
        // Emptying the queue and setting IsQueueRunning together under the lock means later
        // AddSamples calls queue their hashes, while earlier ones sit in Data.SampleDatas and are
        // queued by the loop below.
        lock (_runLock)
        {
          while (SamplesToDownload.TryDequeue(out _)) { }
          IsQueueRunning = true;
        }
        foreach (var d in Data.SampleDatas)
        {
          // Every entry is queued again, including ones finished in earlier runs; those can be
          // satisfied by the local-file check in DownloadSampleFile.
          SamplesToDownload.Enqueue(new SampleToDownload { Hash = d.SampleHash, Data = d });
        }
        if (_cancel.IsCancellationRequested)
        {
          Status = CompletionStatus.Cancelled;
          return false;
        }
        _samples.Clear();
        _samples.Enqueue(new DataRateSample(DateTime.Now, 0));	// throw a 0 out there to get us started.
        // Repeats while RunQueueAsync returns false, meaning samples were queued during its final
        // wait; null ends the run with Status already set.
        while (complete is false)
        {
          complete = await RunQueueAsync();
        }
        if (complete == null) {
          return false;
        }
      }
      catch (Exception e)
      {
        LogHelper.ExceptionHandled(Log, "Sample DL", e);
        return false;
      }
      if (!_completions.All(cs => cs == CompletionStatus.Completed))
      {
        LogHelper.AppEventDetail(Log, "Sample Collection download did not succeed.");
        try
        {
          // Builds a summary such as "Completed=8,Failed=2" from the recorded outcomes; errors
          // while logging it are ignored.
          string message = string.Join(",", _completions.GroupBy(cs => cs).Select(grp => string.Format("{0}={1}", grp.Key, grp.Count())));
          LogHelper.AppEventDetail(Log, "CompletionStatus counts: {0}", message);
        }
        catch { }
        // A suspended process keeps whatever Status it already has.
        if (!IsSuspended)
        {
          // When the process is not suspended, the final status prefers Expired over Failed and
          // Failed over Cancelled, whichever appears among the recorded completions.
          if (_completions.Contains(CompletionStatus.Expired))
            Status = CompletionStatus.Expired;
          else if (_completions.Contains(CompletionStatus.Failed))
            Status = CompletionStatus.Failed;
          else
            Status = CompletionStatus.Cancelled;
        }
        BeginExecutionStage("");
        return false;
      }

      BeginExecutionStage("Completing");
      UpdateProgress(1);
      // Final save of the hash manager data, covering completions since the last periodic save.
      await HashManager2.Instance.SaveData();
      LogHelper.AppEventDetail(Log, "Sample Collection completed.");
      Status = CompletionStatus.Completed;
      return true;
    }

    private void ShortenLongSamplePath(DownloadSampleData data)
    {
      TrimSamplePaths(data, Data.SampleDatas);
    }
    /// <summary>
    /// Shortens the primary entry's path when it exceeds 259 characters or its last separator sits
    /// beyond index 247, e.g. a 270-character path. The collection's paths plus the primary are
    /// built into one folder tree and flattened to at most 247 characters, but only the primary's
    /// FilePath is rewritten.
    /// </summary>
    public static void TrimSamplePaths(DownloadSampleData primary, List<DownloadSampleData> sampleDatas)
    {
      int length = primary.FilePath.Length;
      int pos = primary.FilePath.LastIndexOfAny(new[] { '\\', '/' });
      if (length > 259 || pos > 247)
      {
        const int maxPathLength = 247;


        // Union drops duplicates by reference, so the primary appears once whether or not it is
        // already in the list.
        var psds = sampleDatas.Union(new[] { primary });
        var buildFolder = PathFolder.Build(psds, d => d.FilePath);
        var paths = PathFolder.GetAllFiles(buildFolder);
        var flatten = PathFolder.FlattenPaths(paths, maxPathLength);
        foreach (var path in flatten)
        {
          if (path.Data == primary)
          {
            path.Data.FilePath = path.GetFullPath();
          }
        }
      }
    }
    #endregion Do Work

    #region cleanup

    public override void Cleanup()
    {
      // Removes the file watcher exclusions collected in listExclusions.
      EndExclusions();
    }
    #endregion cleanup

    #region Status Change Events
    private void DownloadProgressChanged()
    {
      // Rate updates stop once the run has a final Status.
      if (Status != null)
        return;
      lock (_progressLock)
      {
        double byteRate = -1;	// -1 means no rate
        try
        {
          // Bytes done are summed over all started operations plus completedFileBytes; any
          // exception leaves byteRate at -1 and the stage rate unchanged.
          var done = Files.Sum(op => op.CompletedBytes) + completedFileBytes;
          byteRate = AddDataRateSample(done);
        }
        catch { }
        if (byteRate > 0)
        {
          CurrentStage.ByteTransferRate = byteRate;
        }
      }
    }

    /// <summary>
    /// Counts handled files, whether downloaded, found locally or failed; values below 1 are
    /// ignored, which RunDownloadCommand relies on to avoid counting a file twice.
    /// </summary>
    private void DownloadDone(int decrement = 1)
    {
      if (decrement < 1)
        return;
      TotalFilesDownloaded += decrement;
    }

    private void DecodeDone()
    {
    }
    #endregion Status Change Events
    #region Non-Overiden Methods
    protected virtual async Task<CompletionStatus> RunDownloadCommand(Jalsatro.Commands.DownloadOperation data, CancellationTokenSource cancel)
    {
      // countValue makes each call count exactly one file: if RunDownload throws, the finally
      // counts it; otherwise it is counted right after, set to 0, and the finally's
      // DownloadDone(0) does nothing.
      int countValue = 1;
      TempFile tempFile = null;
      try
      {
        DownloadOperationResult result = await OperationExecutionEngine.RunDownload(data, cancel.Token, PriorityId);

        DownloadDone(countValue);
        countValue = 0;
        // A null result is treated as Failed, with no temp file to dispose.
        var resultStatus = CompletionStatus.Failed;
        if (result != null)
        {
          tempFile = result.DownloadedFile;
          resultStatus = result.Status;
        }

        if (resultStatus != CompletionStatus.Completed)
        {
          if (resultStatus == CompletionStatus.Cancelled)
          {
            // A Cancelled download cancels the shared token, which stops the other downloads of
            // this run as well.
            if (!cancel.IsCancellationRequested)
            {
              Log.WarnFormat("Cancelling process from {0}", data);
              cancel.Cancel();
            }
          }
          return resultStatus;
        }
        if (!cancel.IsCancellationRequested && tempFile != null)
        {
          // Files with flac encoding are decoded from it; other files are decoded as flac only
          // when the encoding is supported and the file is found to be encoded, with DecodedHash
          // passed along in both cases.
          if (data.EncodingName == "flac")
          {
            await SampleEncoder.DecodeAsync(tempFile.Path, data.EncodingName, data.DecodedHash, _cancel.Token);
            DecodeDone();
          }
          else
          {
            bool canDecode = SampleEncoder.CheckEncodingSupport(tempFile.Path);
            if (canDecode)
              canDecode = await SampleEncoder.IsFileEncodedAsync(tempFile.Path);
            if (canDecode)
            {
              try
              {
                await SampleEncoder.DecodeAsync(tempFile.Path, "flac", data.DecodedHash, _cancel.Token);
              }
              catch (InvalidOperationException e)
              {
                // Not sure how or why we got here, but it's better to signal a checksum error instead of failing
                // as the checksum error is more descriptive to the users.
                LogHelper.ExceptionHandled(Log, "Attempted to decode un-encoded file for: " + tempFile.OriginalFile, e);
              }
              DecodeDone();
            }
          }
          // A cancellation during decoding leaves the temp file unmoved, and the finally disposes
          // it.
          if (cancel.IsCancellationRequested)
          {
            return CompletionStatus.Cancelled;
          }

          // Throws on failure, which the outer catch turns into Failed.
          CopyTempFileToFinalLocation(tempFile);
         
          // Keeps LocalPath pointing at where the file actually landed.
          if (data.LocalPath != tempFile.OriginalFile)
            data.LocalPath = tempFile.OriginalFile;
          try
          {
            // Releases this file from the disk check using its actual size on disk; failures here
            // are ignored.
            diskCheck.RemoveCheckSize(tempFile.OriginalFile, new FileInfo(tempFile.OriginalFile).Length);
          }
          catch { }
        }
        return resultStatus;
      }
      catch (Exception ex)
      {
        LogHelper.ExceptionHandled(Log, "File download " + data.LocalPath, ex);
        return CompletionStatus.Failed;
      }
      finally
      {
        DownloadDone(countValue);
        // Disposing the temp file runs on every path, including cancellation and errors.
        tempFile?.Dispose();
      }
    }

    private Jalsatro.Commands.DownloadOperation CreateDownloadForSampleFile(JalsatroFile s)
    {
      // Encoding fields are copied only when the file has an encoding; otherwise they are not set
      // here.
      var result = new Jalsatro.Commands.DownloadOperation { LocalPath = s.Path, Url = s.Url, FileHash = s.FileHash, TotalBytes = s.FileSize, SasId = s.SasId };
      if (s.Encoding != null)
      {
        result.EncodingName = s.Encoding.Name;
        result.DecodedFormat = s.Encoding.DecodedFormat;
        result.DecodedHash = s.Encoding.DecodedHash;
      }
      return result;
    }

    protected void CopyTempFileToFinalLocation(TempFile tempFile)
    {
      bool success;
      try
      {
        // The move is asked to overwrite an existing file at the final path. A thrown exception is
        // logged and rethrown, while a false result is logged and then raised as an IOException.
        success = tempFile.Move(true);
      }
      catch (Exception e)
      {
        LogHelper.ExceptionHandled(Log, "Move temp file.", e);
        throw;
      }

      if (!success)
      {
        try
        {
          Log.ErrorFormat("Failed to copy temp file to {0} from {1}.", Path.GetFileName(tempFile.OriginalFile), tempFile.Path);
        }
        catch(Exception e)
        {
          LogHelper.ExceptionHandled(Log,"Reporting temp file", e);
        }
        throw new IOException("Failed to move temp file to its final location.");
      }
    }

    private List<string> listExclusions;
    private long totalFileBytes;
    private long completedFileBytes;
    public string ActiveSampleFileName = "Samples";

    private void AddExclusions(IEnumerable<string> paths)
    {
      foreach (var path in paths)
        if (!listExclusions.Contains(path))
          listExclusions.Add(path);
    }
    private void BeginExclusions()
    {
      FileWatchingManager.AddFilePathExclusions(listExclusions.ToArray());
    }
    private void EndExclusions()
    {
      FileWatchingManager.RemoveFilePathExclusions(listExclusions.ToArray());
    }

    private async Task<PremiumSample> GetMetaData(string sampleHash)
    {
      // Only the empty string is rejected; the ArgumentException becomes Failed in
      // DownloadSampleFile.
      if (sampleHash == string.Empty)
      {
        throw new ArgumentException("Sample Hash cannot be empty");
      }
      using (var cancellation = new CancellationTokenSource())
      {
        DownloadSampleResult result = await OperationExecutionEngine.RunDownload(sampleHash, ApiClient, cancellation.Token);

        // HTTP 429 is raised as RateLimitingException so DownloadSampleFile can pause before the
        // retry.
        if ((int?)result.StatusCode == TooManyRequestsStatusCode)
        {
          Log.Debug("Request rate limited");
          throw new RateLimitingException("Too many API calls");
        }

        if (result.Status != CompletionStatus.Completed)
        {
          // A missing status code is logged as 0.
          Log.Error(string.Format("Download of project data failed with {0}.", (HttpStatusCode)(result.StatusCode ?? 0)));
          return null;
        }
        return result.Details.Sample;
      }
    }

    #endregion Non-Overiden Methods
    #endregion OverridenMethods
  }

  /// <summary>
  /// Queue entry for one sample; the same instance is requeued on retry, carrying its RetryCount,
  /// and serves as the _activeItems key.
  /// </summary>
  public class SampleToDownload
  {
    public string Hash { get; set; }
    public bool Completed { get; set; }
    public int RetryCount { get; set; }
    public DownloadSampleData Data { get; set; }
  }

  [Serializable]
  [DataContract]
  public class DownloadSampleData
  {
    public DownloadSampleData(string hash) { SampleHash = hash; }
    public DownloadSampleData() { }
    /// <summary>
    /// Only SampleHash is a DataMember, so data contract serialization does not persist FilePath or
    /// IsCompleted; FilePath is recomputed in DownloadSampleFile.
    /// </summary>
    [DataMember]
    public string SampleHash { get; set; }
    public string FilePath { get; set; }
    public bool IsCompleted { get; set; }
  }

  [Serializable]
  [DataContract]
  public class DownloadSampleCollectionData : Jalsatro.Commands.ProcessData
  {
    #region Constructors

    /// <summary>
    /// With initialize true the base initialization runs; this constructor does not create
    /// SampleDatas itself.
    /// </summary>
    public DownloadSampleCollectionData(bool initialize)
    {
      if (initialize)
      {
        base.Initialize();
      }
    }

    /// <summary>
    /// Used during deserialization
    /// </summary>
    public DownloadSampleCollectionData()
    {
      SampleDatas = new List<DownloadSampleData>();
    }

    #endregion Constructors

    #region Data Properties

    [DataMember]
    public List<DownloadSampleData> SampleDatas { get; set; }

    #endregion Data Properties
  }

  [Serializable]
  [DataContract]
  public class DownloadProjectData : Jalsatro.Commands.ProcessData
  {
    #region Constructors

    public DownloadProjectData(bool initialize)
    {
      if (initialize)
      {
        base.Initialize();
      }
    }

    /// <summary>
    /// Used during deserialization
    /// </summary>
    public DownloadProjectData()
    {
      ProjectUuid = Guid.Empty;
      RevisionUuid = Guid.Empty;
      CurrentUserName = string.Empty;
      ProjectType = Applications.AudioProjectType.None;
    }

    #endregion Constructors

    #region Data Properties

    [DataMember]
    public Guid ProjectUuid { get; set; }

    [DataMember]
    public Guid RevisionUuid { get; set; }

    [DataMember]
    public string CurrentUserName { get; set; }

    [DataMember]
    public Applications.AudioProjectType ProjectType { get; set; }

    #endregion Data Properties
  }
}
