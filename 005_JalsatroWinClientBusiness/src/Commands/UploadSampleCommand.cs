using System.Diagnostics;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business.Commands
{
	/// <summary>
	///  Command to upload a Sample content from the revision data in the server to S3
	/// </summary>
	[DebuggerDisplay("Sample up: {CommandData.LocalPath}")]
	public class UploadSampleCommand
		: UploadFileCommandBase
	{
		/// <summary>
		/// Command data
		/// </summary>
		public UploadSampleData CommandData { get; private set; }

		protected override string FileName { get { return CommandData.DataFile.File_Name; } }

		/// <summary>
		/// Create the command
		/// </summary>
		/// <param name="commandData">File transfer data</param>
		/// <param name="priorityId"></param>
		/// <param name="apiClient"></param>
		public UploadSampleCommand(UploadSampleData commandData, IApiClient apiClient, string priorityId = null)
			: base(apiClient, priorityId)
		{
			CommandData = commandData;
			LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", CommandData.LocalPath, _logId, PriorityId);
		}

		private int GetTimeout()
		{
			// Timeout grows with the number of retries already made, with a 10-second floor,
			// returned in milliseconds.
			return CommandData.DataFile.File_Size.GetTimeoutSecondsForFileSize(RetryCount, 10)*1000;
		}

		protected override async Task<ApiResponse> PostUpload()
		{
			// Wrapper applies the hash, size and path overrides in CommandData before sending.
			var postData = new UploadSampleSendData(CommandData);
			var response = await ApiClient.PostSampleAsync(CommandData.ProjectUuid, CommandData.RevisionUuid, postData, GetTimeout(), _cancel.Token);
			return response;
		}


		public override string ToString()
		{
			return string.Format("UploadSample {1}: {0}", CommandData.LocalPath, _logId);
		}
	}
}
