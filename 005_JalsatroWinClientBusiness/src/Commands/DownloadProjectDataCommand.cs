/*
 * Fetches one project revision from the API and exposes its data as a DownloadProjectResult.
 * Result is built before the status check, so the response data is kept even when the request
 * fails. A failure is logged and then raised by ThrowIfNotSucceeded.
 */
using System;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
	public class DownloadProjectDataCommand : SimpleCommandBase, ICommandResult<DownloadProjectResult>
	{
		private readonly IApiClient _apiClient;
		protected readonly Guid _projectUuid;
		protected readonly Guid _revisionUuid;
		private string _priorityId;

		public DownloadProjectResult Result { get; protected set; }

		public DownloadProjectDataCommand(Guid projectUuid, Guid revisionUuid, IApiClient apiClient, string priorityId)
		{
			_projectUuid = projectUuid;
			_revisionUuid = revisionUuid;
			_apiClient = apiClient;
			_priorityId = priorityId;
			LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", _projectUuid, _logId, _priorityId);
		}

		public override async Task ExecuteAsync()
		{
			var response = await _apiClient.RetrieveProjectAsync(_projectUuid, _revisionUuid);
			Result = new DownloadProjectResult(response.Data);
			if (!response.IsSuccess())
			{
				Log.ErrorFormat("Download failed for project {0}:{1}", _projectUuid, _revisionUuid);
			}
			// Throws for any unsuccessful response after Result has already been set.
			response.ThrowIfNotSucceeded();
		}

		public override TransferDirection Direction { get { return TransferDirection.Download; } }

		public override string PriorityId
		{
			get { return _priorityId; }
		}

		public override string ToString()
		{
			return string.Format("DownloadProject {2}: {0}:{1}", _projectUuid, _revisionUuid, _logId);
		}
	}
}
