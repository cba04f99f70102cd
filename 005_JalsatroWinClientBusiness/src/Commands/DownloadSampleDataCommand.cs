/*
 * Fetches one sample by its hash through the API client and stores the returned data and HTTP
 * status as the command result. ExecuteAsync sets Result before it checks for success, so after a
 * failed download the status can still be read when ThrowIfNotSucceeded raises.
 */
using System.Net;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Api;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
    public class DownloadSampleDataCommand : SimpleCommandBase, ICommandResult<DownloadSampleResult>
    {
        private readonly IApiClient _apiClient;
        protected readonly string _sampleHash;
        private string _priorityId;

        public DownloadSampleResult Result { get; protected set; }

        public DownloadSampleDataCommand(string sampleHash, IApiClient apiClient, string priorityId)
        {
            _sampleHash = sampleHash;
            _apiClient = apiClient;
            _priorityId = priorityId;
            // _logId is not declared in this class; it ties this creation entry to later log lines
            // and to ToString.
            LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", _sampleHash, _logId, _priorityId);
        }

        public override async Task ExecuteAsync()
        {
            var response = await _apiClient.RetrieveSampleAsync(_sampleHash);
            Result = new DownloadSampleResult(response.Data, (HttpStatusCode)response.StatusCode);
            if (!response.IsSuccess())
            {
                Log.ErrorFormat("Download failed for sample {0}", _sampleHash);
            }
            response.ThrowIfNotSucceeded();
        }

        public override TransferDirection Direction { get { return TransferDirection.Download; } }

        /// <summary>
        /// Returns the priority id given to the constructor unchanged, which may be null.
        /// </summary>
        public override string PriorityId
        {
            get { return _priorityId; }
        }

        public override string ToString()
        {
            return string.Format("DownloadSample {1}: {0}", _sampleHash, _logId);
        }
    }
}
