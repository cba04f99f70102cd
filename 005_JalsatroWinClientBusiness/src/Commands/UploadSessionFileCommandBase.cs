/*
 * Shared flow for uploading a session file. A subclass performs the post in UploadProject, then
 * ExecuteAsync wraps the returned data and HTTP status in a SessionUploadResult. It marks
 * ProjectDeleted when the server answers 409 with the error "project deleted", and finally throws
 * for any unsuccessful response. GetFileTimeout gives subclasses a timeout in milliseconds based
 * on the file's length.
 */
using System.IO;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business.Commands
{
	public abstract class UploadSessionFileCommandBase
		: SimpleCommandBase, ICommandResult<SessionUploadResult>
	{
		public bool DeletedError { get; private set; }

		public SessionUploadResult Result { get; private set; }

		public PersistedRevision Revision { get; private set; }

		public string LocalPath { get; private set; }

		public string RelativePath { get; private set; }

		public AudioProjectType ProjectType { get; private set; }

		public IApiClient ApiClient { get; private set; }

		protected UploadSessionFileCommandBase(AudioProjectType projectType, string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient)
		{
			ProjectType = projectType;
			LocalPath = localPath;
			RelativePath = relativePath;
			Revision = revision;
			ApiClient = apiClient;
			LogHelper.AppEventDetail(Log, "Created for {0} as {1}", LocalPath, _logId);
		}

		public override async Task ExecuteAsync()
		{
			var response = await UploadProject();
			Result = new SessionUploadResult(response.Data, response.GetHttpStatus());
			// Only a 409 whose body error is exactly "project deleted" sets the flag. Any other
			// conflict is just thrown below.
			if (response.HasStatus(System.Net.HttpStatusCode.Conflict))
			{
				var values = response.GetBodyValues();
				if (values.ContainsKey("error") && values["error"] == "project deleted")
				{
					Log.WarnFormat("Existing Project {1} has been deleted on server. {0}",_logId, RelativePath);
					Result.ProjectDeleted = true;
				}
			}
			// Result and its ProjectDeleted flag are already set, so a caller that catches this
			// exception can still check them.
			response.ThrowIfNotSucceeded();
		}

		protected abstract Task<ApiResponse<SessionUploadResponse>> UploadProject();

		/// <summary>
		/// Passes the file length to GetTimeoutSecondsForFileSize with multiplier 3 and a floor of
		/// 60 seconds, then converts the seconds to milliseconds.
		/// </summary>
		protected int GetFileTimeout()
		{
			try
			{
				var length = new FileInfo(LocalPath).Length;
				const int leastTimeout = 60;
				var retryMultiplier = 3;

				var timeout = length.GetTimeoutSecondsForFileSize(retryMultiplier, leastTimeout) * 1000;
				Log.DebugFormat("Using timeout {0} for file of {1}b {2}", timeout, length, _logId);
				return timeout;
			}
			catch
			{
				// If the file cannot be read, for example because it is missing, the timeout falls
				// back to 60 seconds.
				return 60000;
			}
		}

		public override string ToString()
		{
			return string.Format("UploadSession {1}: {0}", LocalPath, _logId);
		}

		public override TransferDirection Direction { get { return TransferDirection.Upload; } }
	}
}
