/*
 * Base class for upload commands. Subclasses supply PostUpload and FileName, and ExecuteAsync runs
 * PostUpload with retries, stores the HTTP status as Result, and throws on failure unless the
 * status is Conflict. A failed attempt is repeated every 5 seconds, up to ten times, unless the
 * command was cancelled or the server answered Conflict.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Api;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
    public abstract class UploadFileCommandBase : SimpleCommandBase, ICommandResult<NetworkOperationResult>
    {
        private const int RetryIntervalMs = 5000;
        private const int MaxRetries = 10;

        /// <summary>
        /// Counts retries over the whole command. Subclasses can read it, as UploadAmxdCommand does
        /// to lengthen its timeout.
        /// </summary>
        public int RetryCount { get; private set; }

        public IApiClient ApiClient { get; private set; }

        public override TransferDirection Direction
        {
            get { return TransferDirection.Upload; }
        }

        private readonly string _priorityId;

        public override string PriorityId
        {
            get { return _priorityId; }
        }

        public NetworkOperationResult Result { get; protected set; }

        protected abstract string FileName { get; }

        protected abstract Task<ApiResponse> PostUpload();

        protected UploadFileCommandBase(IApiClient apiClient, string priorityId = null)
        {
            _priorityId = priorityId;
            RetryCount = 0;
            ApiClient = apiClient;
        }

        private async Task<ApiResponse> UploadAsync()
        {
            var response = await PostUpload();

            if (!response.IsSuccess())
            {
                if(response.GetHttpStatus() == HttpStatusCode.Conflict || _cancel.IsCancellationRequested) return response;

                // The post-increment allows a retry while the count was below 10, so at most 10
                // retries follow the first attempt. After that, the failed response is returned.
                if (RetryCount++ < MaxRetries)
                {
                    Log.WarnFormat("Retrying upload of {3}:{0} attempt {1} of {2}", FileName, RetryCount, MaxRetries, _logId);
                    await Task.Delay(RetryIntervalMs);

                    return await UploadAsync();
                }
            }
            return response;
        }

        public override async Task ExecuteAsync()
        {
            var response = await UploadAsync();
            Result = new NetworkOperationResult(response.GetHttpStatus());

            // A Conflict is recorded in Result but not thrown, so callers read it from the result
            // instead of catching an exception.
            if (response.GetHttpStatus() != HttpStatusCode.Conflict)
            {
                response.ThrowIfNotSucceeded();
            }
        }
    }
}
