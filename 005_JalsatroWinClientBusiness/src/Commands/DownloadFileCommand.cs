/*
 * Downloads one URL into a temporary file created for the command's local path, records download
 * progress on the DownloadOperation, and stores the temp file and any HTTP status as the Result.
 * RunDownloadAsync turns the event-based web client into an awaitable task by way of a
 * TaskCompletionSource. The completion handler sorts each finish into one of these outcomes:
 * succeeded, expired (403), connection reset, cancelled or failed. A reset deletes the partial
 * file, waits up to 20 seconds for the network and then calls RunDownloadAsync again. A network
 * status change arms a timeout that cancels the client, and each progress event pushes that
 * deadline back. Stopping the command also cancels the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
	/// <summary>
	/// Command to download a single file and update the status of the file according to the progress of the transfer
	/// </summary>
	[DebuggerDisplay("File dn: {CommandData.LocalPath}")]
	public class DownloadFileCommand 
		: SimpleCommandBase, ICommandResult<DownloadOperationResult>
	{
		/// <summary>
		/// Assigned by the using block in RunDownloadAsync so that EndDownload can cancel the
		/// download in flight; after the block ends it still refers to the disposed client.
		/// </summary>
		private IWebClient _client;
		private INetworkDetector _networkDetector;
		private readonly string _priorityId;
		/// <summary>
		/// Null until the network status changes; StartTimeoutCancellation creates it and
		/// ResetTimeout disposes it and sets it back to null.
		/// </summary>
		private CancellationTokenSource _timeoutSource;
		/// <summary>
		/// Shared by every recursive RunDownloadAsync call and never reset, so the command retries
		/// at most three times over its whole life.
		/// </summary>
		private int _retryCount;
		IFactory<IWebClient> webClientFactory;
		/// <summary>
		/// -1 means FileSizeScale has not been computed yet.
		/// </summary>
		int _fileSizeScale = -1;

		/// <summary>
		/// Creates the command
		/// </summary>
		/// <param name="commandData">Information about the file to be downloaded</param>
		/// <param name="priorityId">Pool to execute this task in</param>
		public DownloadFileCommand(DownloadOperation commandData, string priorityId = null)
		{
			_priorityId = priorityId;
			CommandData = commandData;
			LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", CommandData.LocalPath, _logId, _priorityId);
		}

		/// <summary>
		/// Resolved from the ServiceLocator on first access and then cached.
		/// </summary>
		public INetworkDetector NetworkDetector
		{
			get
			{
				if(_networkDetector==null)
				{
					_networkDetector = ServiceLocator.Current.GetInstance<INetworkDetector>();
				}
				return _networkDetector;
			}
		}
		public IFactory<IWebClient> WebClientFactory
		{
			get
			{
				if (webClientFactory == null) webClientFactory = ServiceLocator.Current.GetInstance<IFactory<IWebClient>>();
				return webClientFactory;
			}
		}

		public DownloadOperation CommandData { get; private set; }
		public DownloadOperationResult Result { get; protected set; }

		/// <summary>
		/// Start the file downloading and reporting progress
		/// </summary>
		/// <returns></returns>
		public override async Task ExecuteAsync()
		{
			HttpStatusCode? result;
			try
			{
				// A failure to create the directory is only logged; the download still goes ahead
				// into the temp file.
				Path.GetDirectoryName(CommandData.LocalPath).EnsureDirectoryExists();
			}
			catch (Exception ex)
			{
				LogHelper.ExceptionHandled(Log, ex);
			}
			// The data is written to a temp file rather than to LocalPath, and that temp file is
			// handed on through Result.
			var tempFile = TempFileManager.Instance.CreateTempFile(CommandData.LocalPath);
			result = await RunDownloadAsync(tempFile.Path, CommandData.Url);
			Log.DebugFormat("Download execution returned status {0} for {1}", result, _logId);
			Result = new DownloadOperationResult(tempFile, result);
			// Result is assigned before this throw, so callers that catch ExpiredCommandException
			// can still read the temp file and the status.
			if (result == HttpStatusCode.Forbidden)
			{
				throw new ExpiredCommandException();
			}
		}

		protected override void StopExecution()
		{
			base.StopExecution();
			EndDownload();
		}

		/// <summary>
		/// Only cancels the client. The DownloadFileCompleted handler then decides whether the
		/// finish counts as a user cancel, a timeout or an error.
		/// </summary>
		private void EndDownload()
		{
			if (_client != null)
			{
				Log.DebugFormat("Cancelling download client for {0}", _logId);
				_client.CancelAsync();
			}
		}

		public override TransferDirection Direction { get { return TransferDirection.Download; } }

		public override string PriorityId
		{
			get { return _priorityId; }
		}

		protected async Task<HttpStatusCode?> RunDownloadAsync(string path, string downloadUrl)
		{
			try
			{
				// Each recursive call subscribes here and unsubscribes in its own finally block,
				// so the handler is never attached twice at once.
				NetworkDetector.NetworkStatusChanged += StartTimeoutCancellation;
				DownloadCompletionState result;
				using (_client = WebClientFactory.Create())
				{
					var tcs = new TaskCompletionSource<DownloadCompletionState>();

					var targetAddress = new Uri(downloadUrl);
					_client.DownloadFileCompleted += (sender, args) =>
					{
						// Both flags are read before ResetTimeout disposes the timeout source.
						var timedOut = _timeoutSource != null && _timeoutSource.IsCancellationRequested;
						var cancelled = _cancel != null && _cancel.IsCancellationRequested;
						var async = args.Cancelled;
						ResetTimeout();
						// A user stop takes priority over errors and timeouts. The task is
						// cancelled, so the await in RunDownloadAsync throws instead of returning
						// a state.
						if (cancelled)
						{
							tcs.SetCanceled();
							return;
						}
						// args.Cancelled is also true when the timeout token cancelled the client,
						// so a network-stall timeout is retried like any other error.
						if (args.Error != null || timedOut || async)
						{
							var code = GetErrorCode(args.Error as WebException);
							if (code == HttpStatusCode.Forbidden)
							{
								tcs.SetResult(DownloadCompletionState.Expired);
								return;
							}
							// Retries happen while _retryCount is 0, 1 and 2; the fourth failure
							// falls through to SetException.
							if (_retryCount < 3)
							{
								Log.WarnFormat("Download {2} timed out or failed. Retrying {1} for {0}", downloadUrl, _retryCount, _logId);
								if (args.Error != null)
								{
									Log.Warn(_logId, args.Error);
								}
								_retryCount++;
								tcs.SetResult(DownloadCompletionState.ConnectionReset);
								return;
							}
							// A timeout or cancel carries no Error, so a TimeoutException quoting
							// FileSizeScale seconds is raised in its place.
							tcs.SetException(args.Error ?? new TimeoutException(string.Format("WebClient download took longer than the expected {0} seconds.", FileSizeScale)));
							return;
						}

						tcs.SetResult(DownloadCompletionState.Succeeded);
					};

					_client.DownloadProgressChanged += (sender, e) =>
					{
						// Any progress means data is still flowing, so the pending timeout is
						// restarted.
						DelayCancellation();
						if (CommandData.TotalBytes == 0)
						{
							CommandData.TotalBytes = e.TotalBytesToReceive;
						}
						CommandData.UpdateProgress(e.BytesReceived);
					};

					_client.DownloadDataCompleted += (sender, e) => SetFinalFileSize(e.Result.Length);

					_client.DownloadFileAsync(targetAddress, path);
					result = await tcs.Task;
				}

				// Retries the same path from scratch: the partial file is deleted, progress is
				// reset to 0, and the network is polled once a second for up to 20 seconds. The
				// retry starts even if the network is still unavailable.
				if (result == DownloadCompletionState.ConnectionReset)
				{
					Log.WarnFormat("Download ConnectionReset. Restarting {0}.", _logId);
					File.Delete(path);
					CommandData.UpdateProgress(0);
					int counter = 0;
					while (counter < 20 && !NetworkDetector.IsNetworkAvailable)
					{
						await Task.Delay(1000);
						counter++;
					}
					return await RunDownloadAsync(path, downloadUrl);
				}

				if (result == DownloadCompletionState.Expired)
				{
					return HttpStatusCode.Forbidden;
				}

				// Null means the download succeeded.
				return null;
			}
			catch (WebException webEx)
			{
				// Only a 403 is turned into a return value; GetErrorCode returns null for every
				// other WebException, so those are rethrown.
				var httpCode = GetErrorCode(webEx);
				if (httpCode == null) throw;
				return httpCode.Value;
			}
			finally
			{
				NetworkDetector.NetworkStatusChanged -= StartTimeoutCancellation;
				ResetTimeout();
			}
		}

		/// <summary>
		/// Returns Forbidden only for a 403 response. It returns null for a null exception or for
		/// any other status.
		/// </summary>
		private HttpStatusCode? GetErrorCode(WebException webEx)
		{
			if (webEx != null)
			{
				using (var response = new WrappedWebResponse(webEx))
				{
					if (response.StatusCode == HttpStatusCode.Forbidden)
					{
						Log.Warn("Download request forbidden. Finishing " + _logId + " as expired.", webEx);
						return response.StatusCode;
					}
				}
			}
			return null;
		}

		private void StartTimeoutCancellation(object sender, EventArgs e)
		{
			// Only the first network change arms a timeout; later changes are ignored until
			// ResetTimeout clears the source.
			if (_timeoutSource == null)
			{
				Log.WarnFormat("Network interruption during download. Beginning timeout wait for {0} {1}", _logId, this);
				_timeoutSource = new CancellationTokenSource();
				// When the token fires, EndDownload cancels the client, and the completion handler
				// then sees timedOut as true.
				_timeoutSource.Token.Register(EndDownload);
				DelayCancellation();
			}
		}

		/// <summary>
		/// Any exception from disposing the source is swallowed.
		/// </summary>
		public void ResetTimeout()
		{
			try
			{
				if (_timeoutSource != null)
				{
					_timeoutSource.Dispose();
					_timeoutSource = null;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Restarts the countdown at FileSizeScale seconds. It does nothing unless a timeout has
		/// been armed, and any exception from a source disposed at the same time is swallowed.
		/// </summary>
		private void DelayCancellation()
		{
			try
			{
				if (_timeoutSource != null) _timeoutSource.CancelAfter(TimeSpan.FromSeconds(FileSizeScale));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Allows about one second per 10 MiB, with a minimum of 20 seconds. For example,
		/// 524,288,000 bytes / 10240 / 1024 gives 50 seconds, while 100 MiB gives 10, which is
		/// raised to 20. The value is cached, so later changes to TotalBytes do not alter it.
		/// </summary>
		public int FileSizeScale
		{
			get
			{
				if (_fileSizeScale < 0)
				{
					var fileSizeBlocks = CommandData.TotalBytes / 10240 / 1024;
					_fileSizeScale = Math.Max(20, (int)fileSizeBlocks);
				}
				return _fileSizeScale;
			}
		}

		/// <summary>
		/// Update the expected downloaded file size to the actual
		/// </summary>
		/// <param name="length"></param>
		protected void SetFinalFileSize(long length)
		{
			// Sets the total to the actual length and reports progress as complete.
			CommandData.TotalBytes = length;
			CommandData.UpdateProgress(length);
		}

		public override string ToString()
		{
			return string.Format("DownloadFile {2}: {0} expectedSize={1}", CommandData.LocalPath, CommandData.TotalBytes, _logId);
		}
	}
}

namespace Jalsatro.WinClient.Business
{
	/// <summary>
	/// The outcome the DownloadFileCompleted handler passes back to RunDownloadAsync.
	/// </summary>
	public enum DownloadCompletionState
	{
		None,
		Succeeded,
		ConnectionReset,
		Expired
	}
}
