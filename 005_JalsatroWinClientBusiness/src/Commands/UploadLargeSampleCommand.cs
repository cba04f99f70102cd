/*
 * Uploads a sample in two stages: the file bytes go to S3 through a cached
 * ResumableAwsTransferUtility, and then PostSampleAsync tells the API that the upload is finished.
 * Temporary S3 credentials are requested from the API when they are missing or within 30 seconds
 * of expiry, and the old utility is then released. Once S3 reports completion, CommandData.S3Path
 * is set, so a retry from UploadFileCommandBase skips the S3 stage and repeats only the final
 * report. While the transfer runs, part progress is forwarded to CommandData.
 */
using log4net;

using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Amazon.S3.Transfer;

using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
    [DebuggerDisplay("Sample large up: {CommandData.LocalPath}")]
    public class UploadLargeSampleCommand : UploadFileCommandBase
    {
        public UploadLargeSampleCommand(UploadSampleData data, IApiClient apiClient, string priorityId = null) : base(apiClient, priorityId)
        {
            CommandData = data;
            LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", CommandData.LocalPath, _logId, PriorityId);
        }

        public UploadSampleData CommandData { get; private set; }

        protected override string FileName
        {
            get { return CommandData.DataFile.File_Name; }
        }

        protected override async Task<ApiResponse> PostUpload()
        {
            if (string.IsNullOrEmpty(CommandData.S3Path))
            {
                _cancel.Token.ThrowIfCancellationRequested();

                if (CommandData.AwsData != null)
                {
                    var expires = CommandData.AwsData.AwsExpiration.ToLocalTime();
                    
                    // For example, credentials that expire in 20 seconds are already past the
                    // 30-second margin, so they are dropped and new ones are fetched.
                    if (expires.AddSeconds(-30) <= DateTime.Now) // Avoid a tiny race condition at expiration boundaries
                    {
                        try
                        {
                            // The cached utility was built with the old credentials and would no
                            // longer match, so it is disposed, which aborts its unfinished S3
                            // upload.
                            AwsTransferFactory.ReleaseUtility(CommandData.AwsData, CommandData.FileToUploadPath);
                        }
                        catch (Exception e)
                        {
                            LogHelper.ExceptionHandled(Log, "Release transfer utility 1", e);
                        }
                        CommandData.AwsData = null;
                    }
                }
                if (CommandData.AwsData == null)
                {
                    var apiResponse = await ApiClient.PostSampleChunkedAsync(CommandData.UploadHash);
                    apiResponse.ThrowIfNotSucceeded();

                    CommandData.AwsData = apiResponse.Data;
                }

                var s3Data = CommandData.AwsData;

                Log.DebugFormat("Preparing S3 upload for {0} to {1} in bucket {2}", _logId, s3Data.S3Path, s3Data.S3Bucket);

                // An earlier attempt's utility is reused when credentials, bucket, path and file
                // all match, so parts that were already uploaded are not sent again.
                var s3Utility = AwsTransferFactory.GetTransferUtility(s3Data, CommandData.FileToUploadPath);

                _cancel.Token.ThrowIfCancellationRequested ();

                try
                {
                    // The handler is removed in finally because the utility can outlive this
                    // attempt in the factory's cache.
                    s3Utility.UploadProgress += FileUploadProgress;

                    await s3Utility.Upload(_cancel.Token);

                    if (s3Utility.IsCompleted)
                    {
                        CommandData.S3Path = s3Data.S3Path;
                      
                        CommandData.OnS3TransferCompleted();

                        try
                        {
                            AwsTransferFactory.ReleaseUtility(s3Data, CommandData.FileToUploadPath);
                        }
                        catch (Exception e)
                        {
                            LogHelper.ExceptionHandled(Log, "Release transfer utility 1", e);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("AWS ended without completion");
                    }
                }
                finally
                {
                    s3Utility.UploadProgress -= FileUploadProgress;
                }
            }

            Log.DebugFormat("Reporting upload completion for {0}", _logId);
            var sendData = new UploadSampleSendData(CommandData);
            // A new CancellationToken is passed here, so cancelling this command does not stop the
            // final report.
            return await ApiClient.PostSampleAsync(CommandData.ProjectUuid, CommandData.RevisionUuid, sendData, 5000, new System.Threading.CancellationToken());
        }

        private void FileUploadProgress(object sender, UploadProgressArgs e)
        {
            var transferred = e.TransferredBytes;
            // TransferredBytes is the running total built in OnUploadProgress, so parts finished
            // before a resume are included.
            CommandData.UpdateProgress(transferred);
        }
    }
}
