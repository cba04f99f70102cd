/*
 * Uploads a locally saved project file and then the sample and amxd files it depends on.
 * Initialize works out the project name and type, makes a temporary copy of the project file and
 * records the project UUID. DoWorkAsync then runs a fixed sequence of phases: upload the project
 * file, build revision manifests, ask the server which files it needs, find and back up matching
 * local files, encode samples and upload everything concurrently. DoWorkAsync skips any phase
 * whose flag on Data is already set, and UpdateSavedState persists Data in the background after
 * each milestone. Encoding continuations and upload callbacks run on other threads, so progress
 * fields and the sample list are changed under _progressLock.
 */
using Courier;
using CommonServiceLocator;
using Jalsatro;
using Jalsatro.Api.Models;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.WinClient.Business.Commands;
using Jalsatro.WinClient.Business.Samples;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Business.Processes
{
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable, Justification = \"Reviewed. Suppression is OK here.\"")]
	public class UploadProjectProcess : CompositeProcessBase<UploadProjectData>
	{
		/// <summary>
		/// Number of dependencies per sample revision manifest, and the cap on entries listed in
		/// one log line; for example 250 dependencies give manifests of 100, 100 and 50.
		/// </summary>
		private const int SampleReportingBatchSize = 100;
		/// <summary>
		/// 20 * 1024 * 1024 = 20,971,520 bytes. Samples above this wait for all encoding to finish
		/// and then go through RunLargeUpload with byte-level progress.
		/// </summary>
		private const int LargeFileThreshold = 20 * 1024 * 1024;
		private Mediator _mediator;
		/// <summary>
		/// Created in Initialize and used by manifest loading and VerifyFile, so Initialize must
		/// run before DoWorkAsync.
		/// </summary>
		private SampleProcessor _sampleProcessor;
		/// <summary>
		/// Sum of TotalBytes of the large samples, set after encoding; while it is zero
		/// UploadProgressChanged does nothing.
		/// </summary>
		private long _combinedUploadSize;
		/// <summary>
		/// Static, so encoding work from every UploadProjectProcess instance goes through this one
		/// queue.
		/// </summary>
		private static readonly AsyncExecutionQueue EncodingQueue = new AsyncExecutionQueue();

		/// <summary>
		/// Resolved from the service locator on first access and cached in _mediator afterwards.
		/// </summary>
		protected Mediator Mediator { get { return _mediator = _mediator ?? ServiceLocator.Current.GetInstance<Mediator>(); } }

		/// <summary>
		/// Null here and passed unchanged to every OperationExecutionEngine call; a subclass can
		/// override it to supply a factory.
		/// </summary>
		internal virtual ExecutionCommandFactory CommandFactory { get { return null; } }

		public Action SaveData { get; set; }

		public UploadProjectProcess(UploadProjectData data)
			: base(data)
		{
			// By default the current Data is written through UploadProcessStateManager; callers
			// may replace this action.
			SaveData = () => UploadProcessStateManager.Instance.UpdateOperation(Data);
			ProjectData = Business.GetOrCreateProjectData(data.SourceProjectFilePath);
		}

		/// <summary>
		/// Fire-and-forget: returns before the save runs. Once Status has a value the save is
		/// skipped, so a late callback cannot overwrite a finished process. The changes text is
		/// used only for logging.
		/// </summary>
		public void UpdateSavedState(string changes = null)
		{
			try
			{
				Task.Run(() =>
				{
					if (Status.HasValue)
					{
						// Status is null while work is running (DoWorkAsync resets it) and is set
						// when the process ends.
						return;
					}

					if (changes != null)
					{
						// The path fills {0} and the changes text fills {1}.
						LogHelper.AppEventDetail(Log, "Updating upload state with {1} for {0}", Data.SourceProjectFilePath, changes);
					}

					SaveData.Invoke();
				}).LogOnError(Log, "Save upload state");
			}
			catch (Exception ex)
			{
				// Catches only failures raised while scheduling; errors inside the task are
				// handled by LogOnError.
				LogHelper.ExceptionHandled(Log, "Save upload state", ex);
			}
		}

		public override void Initialize()
		{
			base.Initialize();

			// Created before the file-existence check, so it is non-null even when the project
			// file is missing.
			_sampleProcessor = GetSampleProcessor();

			if (ExtendedPath.FileExists(Data.SourceProjectFilePath))
			{
				try
				{
					ProjectName = Path.GetFileNameWithoutExtension(Data.SourceProjectFilePath);
					var project = ExternalProcess.GetApplicationForFile(Data.SourceProjectFilePath);
					ProjectType = project.ProjectType;
				}
				catch (Exception)
				{
					//Couldn't get the project type from the file, try to figure it out from the file extension
					try
					{
						// Takes the text after the last dot, e.g. "C:\\work\\mix.v2.proj" gives
						// ".proj". A path with no dot gives "." followed by the whole path.
						var extension = "." + Data.SourceProjectFilePath.Split('.').LastOrDefault();
						ProjectType = ExternalProcess.GetApplicationForExtension(extension).ProjectType;
						// Takes the last path segment and removes the extension text from it, e.g.
						// "mix.v2.proj" becomes "mix.v2".
						ProjectName = Data.SourceProjectFilePath.Split('\\', '/').LastOrDefault()?.Replace(extension, string.Empty);
					}
					catch (Exception ex)
					{
						LogHelper.ExceptionHandled(Log, "Project upload data init", ex);
					}
				}

				var jalsatroDir = JalsatroDirectory.GetCurrentUserDotJalsatroDir();
				// The temp copy is made before the ProjectData check below, so it exists even when
				// initialization stops there.
				CopyProjectFileToTempFile(Data.SourceProjectFilePath, jalsatroDir);

				if (ProjectData == null)
				{
					// Without project data the project is withdrawn by broadcast and ProjectUuid
					// stays unset.
					MediatorFactory.GetMediator().BroadcastMessage("RemoveProject", Data.SourceProjectFilePath);
					Log.Error(string.Format("No project data found for {0}", ProjectName));
					return;
				}

				Data.ProjectUuid = ProjectData.ProjectUuid;

				// Persists the temp file path and project UUID chosen above.
				UpdateSavedState("Temp file path");
			}
			else
			{
				Log.Error(string.Format("{0} file not found on computer", Data.SourceProjectFilePath));
			}
		}

		public virtual SampleProcessor GetSampleProcessor()
		{
			return new SampleProcessor(Data.SourceProjectFilePath);
		}

		/// <summary>
		/// Checks free space for the file's size before copying. On any failure TempProjectFilePath
		/// falls back to the source path, so later steps always have a path to work with.
		/// </summary>
		protected virtual void CopyProjectFileToTempFile(string sourceFilePath, string targetDir)
		{
			try
			{
				var projectSize = new FileInfo(sourceFilePath).Length;
				if (!LocalDiskSpace.CheckSpace(targetDir, projectSize))
				{
					throw new IOException($"Not enough space is available to create temp copy of session file {sourceFilePath} of {projectSize}b");
				}

				Data.TempProjectFilePath = DirectoryExtensions.CreateTempFile(targetDir, sourceFilePath);
			}
			catch (Exception ex)
			{
				Data.TempProjectFilePath = sourceFilePath;
				LogHelper.ExceptionHandled(Log, "Temp file creation", ex);
			}
		}

		/// <summary>
		/// Deletes the temp copy when the source project has gone, so an abandoned upload leaves no
		/// copy behind.
		/// </summary>
		protected virtual bool ProjectFileStillExists()
		{
			if (!File.Exists(Data.SourceProjectFilePath))
			{
				CleanupTempFile();
				return false;
			}

			return true;
		}

		private void CleanupTempFile()
		{
			DirectoryExtensions.CleanupTempFile(Data.TempProjectFilePath, Data.SourceProjectFilePath);
		}

		protected override async Task<bool> DoWorkAsync()
		{
			LogHelper.AppEventDetail(Log, "Starting upload for {0}", Data.SourceProjectFilePath);

			// Clearing Status re-enables UpdateSavedState and UploadProgressChanged for this run.
			Status = null;
			_combinedUploadSize = 0;

			BeginExecutionStage("Processing", false, false);
			UpdateProgress(0);

			// A fresh token source for each run; every manifest load, encoding job and upload in
			// this run reads its token.
			_cancel = new CancellationTokenSource();

			if (!ProjectFileStillExists()) return false;

			if (!Data.ProjectUploaded)
			{
				LogHelper.AppEventDetail(Log, "Sending session file for {0}", Data.SourceProjectFilePath);

				BeginExecutionStage("Uploading project", true, true);
				// Throws if the project upload does not complete, so no later phase runs without
				// project and revision IDs.
				await SendProjectUpdateAsync();

				UpdateProjectData();
			}

			if (!Data.SampleListReceived)
			{
				// Null means no manifests were produced or loading was cancelled, and the run
				// fails.
				var manifests = await LoadManifestFiles<RevisionManifest, Sample>(LoadSamplesAsync);

				if(manifests == null) return false;

				var uploads = new List<UploadSampleData>();

				var last = manifests.LastOrDefault();
				foreach (var manifest in manifests)
				{
					// Only the final manifest is flagged as last; with 3 manifests, only the third
					// call passes true.
					var isLastBatch = (manifest == last);
					var batch = await CreateUploadItems<UploadSampleData, Sample>(() => GetNeededSamplesAsync(manifest, isLastBatch));

					if(batch == null) return false;
					uploads.AddRange(batch);
				}

				// Assigned only after every manifest has been queried.
				Data.SampleUploads = uploads;

				if (Data.SampleUploads.Any())
				{
					UpdateSavedState("Samples to upload");
				}
			}

			if (!Data.AmxdListReceived)
			{
				var manifests = await LoadManifestFiles<RevisionAmxdManifest, Amxd>(LoadAmxdsAsync);

				if(manifests == null) return false;
				var uploads = new List<UploadAmxdData>();

				foreach (var manifest in manifests)
				{
					var batch = await CreateUploadItems<UploadAmxdData, Amxd>(() => GetNeededAmxdsAsync(manifest));
					if(batch == null) return false;

					uploads.AddRange(batch);
				}

				Data.AmxdUploads = uploads;

				if (Data.AmxdUploads.Any())
				{
					UpdateSavedState("Amxds to upload");
				}
			}

			if (!Data.AllUploaded)
			{
				var results = new List<NetworkOperationResult>();
				if (!Data.SamplesUploaded)
				{
					// This count is taken before locating; files that cannot be found are removed,
					// so the next log line may show fewer.
					LogHelper.AppEventDetail(Log, "Finding {1} samples to upload for {0}", Data.SourceProjectFilePath, Data.SampleUploads.Count);
					await LocateSampleFilesToUploadAsync();

					LogHelper.AppEventDetail(Log, "Uploading {1} samples for {0}", Data.SourceProjectFilePath, Data.SampleUploads.Count);
					var sampleResults = await SendSamplesAsync();

					results.AddRange(sampleResults);
				}

				if (!Data.AmxdsUploaded)
				{
					LogHelper.AppEventDetail(Log, "Finding {1} amxds to upload for {0}", Data.SourceProjectFilePath, Data.AmxdUploads.Count);
					await LocateAmxdFilesToUploadAsync();

					LogHelper.AppEventDetail(Log, "Uploading {1} amxds for {0}", Data.SourceProjectFilePath, Data.AmxdUploads.Count);
					var amxdsResult = await SendAmxdsAsync();

					results.AddRange(amxdsResult);
				}

				// A run with no uploads has an empty list, and All over an empty list is true, so
				// the process completes.
				var status = results.Select(r => r.Status).ToList();
				if (!status.All(cs => cs == CompletionStatus.Completed))
				{
					Log.WarnFormat("Some uploads did not complete for {0}", Data.SourceProjectFilePath);

					if (!IsSuspended)
					{
						//If at least one failed, then the process has failed, otherwise they were all cancelled meaning we gave up
						Status = status.Contains(CompletionStatus.Failed) ? CompletionStatus.Failed : CompletionStatus.Cancelled;
					}

					// Logs every sample still listed in SampleUploads when the run ends
					// incomplete.
					foreach (var sample in Data.SampleUploads)
					{
						var data = sample.DataFile;
						Log.DebugFormat("Upload did not complete for sample {0} of {1}kb at {2}", data.File_Name, data.File_Size / 1024, data.Absolute_Path);
					}

					return false;
				}

				LogHelper.AppEventDetail(Log, "Samples uploaded for {0}", Data.SourceProjectFilePath);
			}

			BeginExecutionStage("Completing Upload", false, false);
			// Setting Status here also makes later UpdateSavedState calls and progress callbacks
			// no-ops.
			Status = CompletionStatus.Completed;
			UpdateProgress(1);

			LogHelper.AppEventDetail(Log, "Upload completed for {0}", Data.SourceProjectFilePath);

			return true;
		}

		protected virtual void UpdateProjectData()
		{
			Business.UploadCompleted(ProjectData, false);
		}

		/// <summary>
		/// Queries the server for needed files; a null answer becomes an empty list. Each needed
		/// file is wrapped with the current project and revision IDs via ConvertUploadData.
		/// </summary>
		private async Task<List<T>> CreateUploadItems<T, TData>(Func<Task<List<TData>>> getListToUpload)
			where T : UploadFileData<TData>, new()
			where TData : SupportingDataFile
		{
			LogHelper.AppEventDetail(Log, "Checking file to upload for {0}", Data.SourceProjectFilePath);

			var toUpload = await getListToUpload();
			if(toUpload == null) return new List<T>();

			LogHelper.AppEventDetail(Log, "{1} files to upload for {0}", Data.SourceProjectFilePath, toUpload.Count);

			return toUpload.Select(s => ConvertUploadData<T, TData>(s)).ToList();
		}

		/// <summary>
		/// Returns null for a null or empty result so DoWorkAsync can stop; otherwise it persists
		/// state and returns the manifests.
		/// </summary>
		private async Task<IEnumerable<T>> LoadManifestFiles<T, T2>(Func<Task<IEnumerable<T>>> loadFiles) where T : RevisionManifestBase<T2> where T2 : SupportingDataFile
		{
			LogHelper.AppEventDetail(Log, "Locating file data for {0}", Data.SourceProjectFilePath);

			var files = await loadFiles();

			if(files == null || !files.Any()) return null;

			UpdateSavedState("Revision manifest");

			return files;
		}

		protected virtual async Task<List<Sample>> GetNeededSamplesAsync(RevisionManifest manifest, bool isLastManifest)
		{
			// GetValueOrDefault sends Guid.Empty if no project UUID was recorded.
			var result = await OperationExecutionEngine.RunManifestUpload(Data.ProjectUuid.GetValueOrDefault(), manifest, ApiClient, isLastManifest, CommandFactory);
			return result.NeededFiles;
		}

		protected virtual async Task<List<Amxd>> GetNeededAmxdsAsync(RevisionAmxdManifest manifest)
		{
			var result = await OperationExecutionEngine.RunAmxdManifestUpload(Data.ProjectUuid.GetValueOrDefault(), manifest, ApiClient, CommandFactory);
			return result.NeededFiles;
		}

		protected override void FinalizeWork()
		{
		}

		/// <summary>
		/// The temp project copy is removed only after the project file was uploaded, so an
		/// interrupted run can still resume from it. Each sample's transfer utility is released in
		/// its own try, so one failure does not stop the rest.
		/// </summary>
		public override void Cleanup()
		{
			try
			{
				if (Data.ProjectUploaded)
				{
					CleanupTempFile();
				}
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, ex);
			}

			if (Data == null || Data.SampleUploads == null) return;

			foreach (var sampleData in Data.SampleUploads)
			{
				try
				{
					AwsTransferFactory.ReleaseUtility(sampleData);
				}
				catch (Exception ex)
				{
					LogHelper.ExceptionHandled(Log, ex);
				}
			}
		}

		private async Task<NetworkOperationResult[]> SendAmxdsAsync()
		{
			// ToList starts every amxd upload at once, before the stage changes.
			var commandCompletions = Data.AmxdUploads.Select(sample => CreateCommandForAmxdUpload(sample, _cancel.Token)).ToList();

			if (CurrentStage.Text != "Uploading")
			{
				BeginExecutionStage("Uploading", true, true);
			}

			return await Task.WhenAll(commandCompletions);
		}

		private List<UploadSampleData> GetLargeSamples()
		{
			return Data.SampleUploads.Where(IsLargeSample).ToList();
		}

		/// <summary>
		/// Each sample is queued for encoding, and its continuation adds one progress slice and
		/// then starts the upload. Small samples start uploading as soon as they are encoded. Large
		/// ones wait on filePreprocessing, which is released only after the last queued encoding
		/// finishes and _combinedUploadSize is known. Each commandStatus task is added before its
		/// continuation runs, so WhenAll covers every sample.
		/// </summary>
		private async Task<NetworkOperationResult[]> SendSamplesAsync()
		{
			BeginExecutionStage("Preparing audio files", false, false);
			Task encodingCompletions = Task.FromResult(0);
			var commandCompletions = new List<Task<NetworkOperationResult>>();

			// With 4 samples each encoded sample adds 0.25. With zero samples this is infinity,
			// but the loop never uses it.
			var progressSlice = (1.0 / Data.SampleUploads.Count);

			var filePreprocessing = new TaskCompletionSource<bool>();

			foreach (var sample in Data.SampleUploads)
			{
				var commandStatus = new TaskCompletionSource<NetworkOperationResult>();
				var encoderPrep = EncodeSample(sample);

				commandCompletions.Add(commandStatus.Task);
				// Runs whatever the encoding outcome, because EncodeSample logs its own errors and
				// its task ends normally.
				encoderPrep.ContinueWith(async t =>
				{
					lock (_progressLock)
					{
						if (!CurrentStage.IsQueued)
						{
							CurrentStage.ProgressPercentage += progressSlice;
						}
					}

					UpdateProgress(double.NaN);

					var upload = CreateCommandForSampleUpload(sample, _cancel.Token, filePreprocessing.Task);

					try
					{
						var result = await upload;
						// Mirrors the upload outcome (result, cancellation or exception) into
						// commandStatus, the task collected for WhenAll.
						commandStatus.TrySetResult(result);
					}
					catch (OperationCanceledException)
					{
						commandStatus.TrySetCanceled();
					}
					catch (Exception exception)
					{
						commandStatus.TrySetException(exception);
					}
				}).LogOnError(Log, "Upload sample queuing");

				// Holds the task of the most recently queued sample, which is the one awaited
				// below.
				encodingCompletions = encoderPrep;
			}

			await encodingCompletions;
			var largeSamples = GetLargeSamples();
			if (largeSamples.Any())
			{
				// For example, large samples of 30 MB and 50 MB give a combined size of 80 MB.
				_combinedUploadSize = largeSamples.Sum(su => su.TotalBytes);
				lock (_progressLock)
				{
					BeginExecutionStage("Uploading", false, true);
				}
			}

			// Releases the large uploads waiting in CreateCommandForSampleUpload; this must follow
			// the size calculation so their progress callbacks have a total to divide by.
			filePreprocessing.SetResult(true);

			if (CurrentStage.Text != "Uploading")
			{
				BeginExecutionStage("Uploading", true, true);
			}

			return await Task.WhenAll(commandCompletions);
		}

		/// <summary>
		/// When the file can be encoded, the upload is switched to the encoded output and its hash
		/// and size are recomputed from that file. Otherwise the backup path and the hash and size
		/// set during verification remain. Errors are logged, so the returned task always
		/// completes.
		/// </summary>
		private Task EncodeSample(UploadSampleData sampleData)
		{
			return EncodingQueue.Enqueue(() =>
			{
				try
				{
					var encoder = new SampleEncoder(sampleData.TempCopyPath, Path.GetFileName(sampleData.LocalPath));
					if (encoder.CanEncode)
					{
						LogHelper.AppEventDetail(Log, "Encoding {0} to {1}", sampleData.LocalPath, encoder.EncodedFilePath);

						sampleData.Metadata = encoder.EncodeSampleFile(_cancel.Token);
						sampleData.FileToUploadPath = encoder.EncodedFilePath;
						sampleData.UploadHash = sampleData.FileToUploadPath.GetFileHashDirect();
						sampleData.TotalBytes = new FileInfo(sampleData.FileToUploadPath).Length;

						LogHelper.AppEventDetail(Log, "Encoded {0} with {1} of {2}b {3}", sampleData.FileToUploadPath, sampleData.Metadata, sampleData.TotalBytes, sampleData.UploadHash);
						try
						{
							Log.Debug(File.ReadAllText(sampleData.Metadata));
						}
						catch
						{
							//Don't care if the metadata didn't write due to an encoding error
						}
					}
				}
				catch (Exception ex)
				{
					LogHelper.ExceptionHandled(Log, "Sample encoding", ex);
				}
			});
		}

		/// <summary>
		/// Runs the given upload and returns its status unchanged. On completion it marks the file
		/// done in Data under the lock, persists state, and reports success on a background task
		/// whose faults are logged.
		/// </summary>
		protected virtual async Task<NetworkOperationResult> CreateCommandForFileUpload<T, TData>(T data, Func<T, Task<NetworkOperationResult>> upload) where T : UploadFileData<TData> where TData : SupportingDataFile
		{
			var status = await upload(data);
			if (status.Status != CompletionStatus.Completed)
			{
				Log.ErrorFormat("File upload {0} did not complete successfully. {1}", data, status);
			}
			else
			{
				lock (_progressLock)
				{
					Data.UploadCompleted(data);
				}

				UpdateSavedState("File completed");

				Task.Run(() =>
				{
					MixpanelManager.Instance.UploadSuccessful(data.DataFile.File_Name, Path.GetExtension(data.DataFile.File_Name), ProjectName, Data.ProjectUuid.GetValueOrDefault(), Data.RevisionUuid.GetValueOrDefault(), ExternalProcess.GetReportingIdentifierForType(ProjectType));
				}).ContinueWith(t =>
				{
					LogHelper.ExceptionUnhandled(Log, t.Exception);
				}, TaskContinuationOptions.OnlyOnFaulted);
			}

			return status;
		}

		private static bool IsLargeSample(UploadSampleData sampleData)
		{
			// Strictly greater, so a file of exactly 20,971,520 bytes uses the normal upload path.
			return sampleData.TotalBytes > LargeFileThreshold;
		}

		/// <summary>
		/// Large samples first wait for preprocessing, then register progress handlers and use
		/// RunLargeUpload; other samples use RunUpload straight away. After a completed upload with
		/// metadata, the metadata file and the encoded file are deleted, and delete failures are
		/// ignored.
		/// </summary>
		protected virtual async Task<NetworkOperationResult> CreateCommandForSampleUpload(UploadSampleData sampleData, CancellationToken token, Task preprocessing)
		{
			Func<UploadSampleData, Task<NetworkOperationResult>> command = d => OperationExecutionEngine.RunUpload(d, ApiClient, token, PriorityId, CommandFactory);

			if (IsLargeSample(sampleData))
			{
				await preprocessing;

				command = d =>
				{
					LogHelper.AppEventDetail(Log, "Executing large file upload for {0} of {1}b", sampleData.LocalPath, sampleData.TotalBytes);

					// Handlers are attached inside the command, so they are added only when the
					// large upload actually runs.
					sampleData.S3TransferCompleted += () => UpdateSavedState("Large file uploaded");
					sampleData.ProgressChanged += UploadProgressChanged;

					return OperationExecutionEngine.RunLargeUpload(d, ApiClient, token, PriorityId, CommandFactory);
				};
			}

			var result = await CreateCommandForFileUpload<UploadSampleData, Sample>(sampleData, command);
			if (result.Status == CompletionStatus.Completed && !string.IsNullOrEmpty(sampleData.Metadata))
			{
				//cleanup metadata and encoded file
				try
				{
					File.Delete(sampleData.Metadata);
				}
				catch{}

				try
				{
					var encodedPath = sampleData.FileToUploadPath;
					// The original local file is never deleted, even if it was uploaded directly.
					if (encodedPath != sampleData.LocalPath)
					{
						File.Delete(encodedPath);
					}
				}
				catch{}
			}
			return result;
		}

		/// <summary>
		/// Ignored once the process has finished or no large samples exist.
		/// </summary>
		private void UploadProgressChanged()
		{
			if (Status.HasValue) return;
			if (_combinedUploadSize <= 0) return;

			lock (_progressLock)
			{
				var combinedComplete = 0.0;
				var dataRate = -1.0;
				try
				{
					var largeSamples = GetLargeSamples();
					// Sums bytes still outstanding. Example: total 80 MB with 20 MB outstanding
					// gives remaining 60 MB and a fraction of 0.75.
					var completed = largeSamples.Sum(su => su.TotalBytes - su.CompletedBytes);
					var remaining = _combinedUploadSize - completed;

					dataRate = AddDataRateSample(remaining);
					combinedComplete = (double)remaining / _combinedUploadSize;
				}
				catch
				{
					//Don't care can't currently be calculated
				}
				// Progress only moves forward, and the transfer rate is updated only together with
				// it and only when positive.
				if (combinedComplete > CurrentStage.ProgressPercentage)
				{
					CurrentStage.ProgressPercentage = combinedComplete;
					if (dataRate > 0)
					{
						CurrentStage.ByteTransferRate = dataRate;
					}
				}
			}

			UpdateProgress(double.NaN);
		}

		protected virtual async Task<NetworkOperationResult> CreateCommandForAmxdUpload(UploadAmxdData data, CancellationToken token)
		{
			return await CreateCommandForFileUpload<UploadAmxdData, Amxd>(data, d => OperationExecutionEngine.RunAmxdUpload(d, ApiClient, token, PriorityId, CommandFactory));
		}

		private async Task LocateSampleFilesToUploadAsync()
		{
			var missingSamples = new List<Sample>();
			// Iterates over a copy because VerifySampleForUpload removes missing samples from the
			// live list. A sample whose check throws is logged and stays in the list.
			foreach (var neededSample in Data.SampleUploads.ToArray())
			{
				try
				{
					await VerifySampleForUpload(missingSamples, neededSample);
				}
				catch (Exception ex)
				{
					LogHelper.ExceptionHandled(Log, ex);
				}
			}

			UpdateSavedState("Samples checked");

			if (missingSamples.Any())
			{
				ReportMissingFiles(missingSamples.Select(s => s.File_Name));
			}
		}

		private async Task LocateAmxdFilesToUploadAsync()
		{
			var missingAmxd = new List<Amxd>();
			foreach (var neededAmxd in Data.AmxdUploads.ToArray())
			{
				try
				{
					await VerifyAmxdForUpload(missingAmxd, neededAmxd);
				}
				catch (Exception ex)
				{
					LogHelper.ExceptionHandled(Log, ex);
				}
			}

			UpdateSavedState("Amxd checked");

			if (missingAmxd.Any())
			{
				ReportMissingFiles(missingAmxd.Select(s => s.File_Name));
			}
		}

		/// <summary>
		/// Resolves the sample's local path, checks that its hash matches the server's record and
		/// backs the file up. LocalPath, TempCopyPath and FileToUploadPath are then all set, with
		/// the last two pointing at the backup, or at the original path if the backup failed.
		/// Returns false when the file is not found, does not match, or an error occurs.
		/// </summary>
		private async Task<bool> VerifyFile<T>(UploadFileData<T> neededFile) where T : SupportingDataFile
		{
			try
			{
				var localPath = await _sampleProcessor.GetFullPathForSample(neededFile.DataFile);
				if (!string.IsNullOrEmpty(localPath))
				{
					if (await _sampleProcessor.FileMatchesSample(localPath, neededFile.DataFile.File_Hash))
					{
						var tempFile = await CreateSampleBackup(localPath);
						neededFile.LocalPath = localPath;
						neededFile.TempCopyPath = tempFile;
						neededFile.FileToUploadPath = tempFile;

						return true;
					}
				}
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Failed to locate file for upload: " + neededFile.LocalPath, ex);
			}

			return false;
		}

		private async Task VerifySampleForUpload(List<Sample> missingSamples, UploadSampleData neededSample)
		{
			if (!await VerifyFile(neededSample))
			{
				missingSamples.Add(neededSample.DataFile);
				lock (_progressLock)
				{
					Data.SampleUploads.Remove(neededSample);
				}
			}
			else
			{
				// Size and hash come from the server's record of the file; EncodeSample may
				// replace both.
				neededSample.TotalBytes = neededSample.DataFile.File_Size;
				neededSample.UploadHash = neededSample.DataFile.File_Hash;
			}
		}

		private async Task VerifyAmxdForUpload(List<Amxd> missingAmxd, UploadAmxdData neededAmxd)
		{
			if (!await VerifyFile(neededAmxd))
			{
				missingAmxd.Add(neededAmxd.DataFile);
				Data.AmxdUploads.Remove(neededAmxd);
			}
		}

		/// <summary>
		/// savedAt is taken after the upload returns. Null dependency maps from the response become
		/// empty maps, so later phases can enumerate them.
		/// </summary>
		private async Task SendProjectUpdateAsync()
		{
			var response = await UploadProjectFile();
			var savedAt = DateTime.Now;
			var projId = response.ProjectUuid;
			Data.ProjectUuid = projId;

			var revId = response.Uuid;
			Data.RevisionUuid = revId;

			Data.SessionDependencies = response.Dependencies ?? new Dictionary<string, SampleDependency>();
			Data.SessionMisc = response.Misc ?? new Dictionary<string, MiscDependency>();

			LogHelper.AppEvent(Log, "Upload posted {0}", Data.SourceProjectFilePath);
			// Lists at most SampleReportingBatchSize dependencies and misc entries, followed by
			// their full counts.
			LogHelper.AppEventDetail(Log, "project {0}:{1}; dep {4} {2} misc {5} {3}", Data.ProjectUuid, Data.RevisionUuid, string.Join(",", Data.SessionDependencies
				.Take(Math.Min(Data.SessionDependencies.Count, SampleReportingBatchSize))
				.Select(kvp => string.Format("{0} {1}kb at {2}", kvp.Value.Filename, kvp.Value.FileSize/1024, kvp.Value.AbsolutePath))), string.Join(",", Data.SessionMisc
				.Take(Math.Min(Data.SessionMisc.Count, SampleReportingBatchSize))
				.Select(kvp => string.Format("{0} {1}kb at {2}", kvp.Value.Filename, kvp.Value.FileSize/1024, kvp.Value.AbsolutePath))), Data.SessionDependencies.Count, Data.SessionMisc.Count);

			UpdateSavedState("Project IDs and Dependencies");

			await SendProjectUploadNotifications(savedAt, projId, revId);
		}

		/// <summary>
		/// A failure to mark the project as uploaded is logged, and the SaveSessionResult broadcast
		/// still goes out.
		/// </summary>
		protected virtual async Task SendProjectUploadNotifications(DateTime saveTime, Guid projectUuid, Guid revisionUuid)
		{
			try
			{
				await ProjectDataManager.Instance.SetUploadedAsync(projectUuid);
			}
			catch(Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Metadata update for " + projectUuid, ex);
			}

			Mediator.BroadcastMessage(new SaveSessionResult()
			{
				ProjectUuid = projectUuid,
				RevisionUuid = revisionUuid,
				ProjectName = Path.GetFileName(Data.SourceProjectFilePath),
				SaveTime = saveTime
			});
		}

		/// <summary>
		/// Builds one manifest per batch of dependencies, and the callback collects missing file
		/// names into missing. Zero dependencies still produce one batch with count 0, giving one
		/// empty manifest. An IOException stops the loop and returns the manifests built so far.
		/// Cancellation returns null.
		/// </summary>
		private async Task<IEnumerable<RevisionManifest>> LoadSamplesAsync()
		{
			var missing = new List<string>();
			var manifests = new List<RevisionManifest>();
			try
			{
				if (Data.SessionDependencies == null)
				{
					Data.SessionDependencies = new Dictionary<string, SampleDependency>();
				}

				BeginExecutionStage("Checking samples", false, false);
				var dependencies = Data.SessionDependencies.Values.ToList();
				var totalCount = dependencies.Count;
				var batches = (int)Math.Max(1, Math.Ceiling((double)totalCount / SampleReportingBatchSize));

				for (var batchIndex = 0; batchIndex < batches; batchIndex++)
				{
					if (_cancel.IsCancellationRequested)
					{
						return null;
					}

					lock (_progressLock)
					{
						if (!CurrentStage.IsQueued)
						{
							UpdateProgress((double)batchIndex / batches);
						}
					}

					// For 250 dependencies, batch 2 takes min(100, 250 - 200) = 50.
					var count = Math.Min(SampleReportingBatchSize, totalCount - (SampleReportingBatchSize * batchIndex));

					var manifest = await _sampleProcessor.CreateRevisionManifest(dependencies.Skip(SampleReportingBatchSize * batchIndex).Take(count), Data.RevisionUuid.GetValueOrDefault(), missing.AddRange, _cancel.Token);

					manifests.Add(manifest);
				}
			}
			catch (IOException exception)
			{
				Log.Error("Failed to load samples for revision manifest.", exception);
			}

			if (_cancel.IsCancellationRequested)
			{
				return null;
			}

			if (missing.Any())
			{
				ReportMissingFiles(missing);
			}

			return manifests;
		}

		/// <summary>
		/// Builds a single manifest for all misc dependencies, with ReportMissingFiles as the
		/// missing-file callback. An IOException yields an empty list, which LoadManifestFiles
		/// turns into null, so the run fails.
		/// </summary>
		private async Task<IEnumerable<RevisionAmxdManifest>> LoadAmxdsAsync()
		{
			var manifests = new List<RevisionAmxdManifest>();
			try
			{
				if (Data.SessionMisc == null)
				{
					Data.SessionMisc = new Dictionary<string, MiscDependency>();
				}

				var manifest = await _sampleProcessor.CreateRevisionAmxdManifest(Data.SessionMisc.Values, Data.RevisionUuid.GetValueOrDefault(), ReportMissingFiles, _cancel.Token);

				manifests.Add(manifest);
			}
			catch (IOException exception)
			{
				Log.Error("Failed to load amxds for revision manifest.", exception);
			}

			return manifests;
		}

		/// <summary>
		/// The analytics call is made outside the try. The log entry is posted without waiting, and
		/// FinishedWithWarning is always set.
		/// </summary>
		private void ReportMissingFiles(IEnumerable<string> missingPaths)
		{
			var missingSampleFilenames = missingPaths.ToArray();
			MixpanelManager.Instance.ErrorMissingSampleFile(Data.ProjectUuid.GetValueOrDefault(), Data.RevisionUuid.GetValueOrDefault(), missingSampleFilenames);
			try
			{
				Log.WarnFormat("Missing files: {0}", string.Join(",", missingSampleFilenames));
				var missingEntry = ClientLog.CreateEntry<MissingSampleLogEntry>();
				missingEntry.Files = missingSampleFilenames.ToList();
				missingEntry.AvailableDrives = DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).ToList();
				missingEntry.JalsatroPath = JalsatroDirectory.GetRootDir();
				missingEntry.JalsatroUserPath = JalsatroDirectory.GetCurrentUserDir();
				missingEntry.ProjectFile = Data.SourceProjectFilePath;
				// Uses the sample dependency count even when reporting missing amxds.
				missingEntry.TotalDependencies = Data.SessionDependencies.Count;
				ApiClient.PostLogAsync(missingEntry).LogOnError(Log, "Log samples");
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Logging", ex);
			}

			FinishedWithWarning = true;
		}

		/// <summary>
		/// Creates a new revision and uploads the project file. If the project was deleted and can
		/// be reset, or the server returned an error, it retries once; retry false prevents a
		/// second retry. Any result that is not Completed throws.
		/// </summary>
		protected virtual async Task<SessionUploadResponse> UploadProjectFile(bool retry = true)
		{
			var project = ProjectData;

			Business.CreateNewRevision(project);

			var relativePath = PathTranslator.FromLocalToRelativeServer(Data.SourceProjectFilePath);
			var revision = project.GetPendingRevision();

			var result = await OperationExecutionEngine.RunSessionUpload(Data.SourceProjectFilePath, relativePath, revision, ApiClient, CommandFactory);

			if (result.ProjectDeleted && retry)
			{
				var reset = await Business.ResetDeletedProject(project, Data.SourceProjectFilePath);
				// If the reset fails, execution falls through to the server-error and status
				// checks below.
				if (reset) return await UploadProjectFile(false);
			}

			if (result.IsServerError && retry)
			{
				return await UploadProjectFile(false);
			}

			if (result.Status != CompletionStatus.Completed)
			{
				Log.ErrorFormat("Project file upload did not complete for {0} with {1}", relativePath, result.Status);
				throw new InvalidOperationException("Project upload error.");
			}

			Task.Run(async () =>
			{
				var user = PersistableApplicationState.Instance.GetCurrentUserName();
				var owner = project.Owner;
				var saveLocation = PersistableApplicationState.Instance.GetSaveOutOfJalsatro() ? "ask_me" : "jalsatro_folder_only";
				MixpanelManager.Instance.SavedProject(user, revision, !revision.PreviousRevisionUuid.HasValue, ExternalProcess.GetReportingIdentifierForType(ProjectType), owner, saveLocation);
			}).ContinueWith(t =>
			{
				LogHelper.ExceptionUnhandled(Log, t.Exception);
			}, TaskContinuationOptions.OnlyOnFaulted);

			return result.Data;
		}

		public static string SampleCacheDirectory
		{
			get { return Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), "UploadCache"); }
		}

		private async Task<string> CreateSampleBackup(string filePath)
		{
			try
			{
				var sampleCache = SampleCacheDirectory;
				sampleCache.EnsureDirectoryExists();

				// Reuses an existing cached copy whose hash matches the source file instead of
				// copying again.
				var existing = await Task.Run(() =>
				{
					return sampleCache.GetExistingTempFiles(filePath).FirstOrDefault(f => f.GetFileHash() == filePath.GetFileHash());
				});
				if(existing != null) return existing;

				var projectSize = new FileInfo(filePath).Length;
				if (!LocalDiskSpace.CheckSpace(sampleCache, projectSize))
				{
					throw new IOException($"Not enough space is available to create temp copy of sample {filePath} of {projectSize}b");
				}

				return await GetSampleTempAsync(filePath, sampleCache);
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Backup sample for upload", ex);
				// Any failure returns the original path, so the upload reads the file in place.
				return filePath;
			}
		}

		protected virtual Task<string> GetSampleTempAsync(string filePath, string sampleCache)
		{
			return Task.Run(() => sampleCache.CreateTempFile(filePath));
		}

		/// <summary>
		/// Deletes only top-level files in the cache and ignores files that cannot be deleted. It
		/// is static, so it can run without an instance.
		/// </summary>
		public static void CleanSampleCache()
		{
			if(!Directory.Exists(SampleCacheDirectory)) return;

			foreach (var filePath in Directory.EnumerateFiles(SampleCacheDirectory))
			{
				try
				{
					File.Delete(filePath);
				}
				catch
				{
				}
			}
		}

		private T ConvertUploadData<T, TData>(TData dataFile)
			where T : UploadFileData<TData>, new()
			where TData : SupportingDataFile
		{
			// Missing IDs become Guid.Empty in the upload data.
			var projectUuid = Data.ProjectUuid.GetValueOrDefault();
			var revisionUuid = Data.RevisionUuid.GetValueOrDefault();

			Log.DebugFormat("Creating upload data for file {0} of {1}kb at {2}", dataFile.File_Name, dataFile.File_Size / 1024, dataFile.Absolute_Path);

			return new T
			{
				ProjectUuid = projectUuid,
				RevisionUuid = revisionUuid,
				DataFile = dataFile
			};
		}
	}
}
