/*
 * Uploads an Amxd file by posting its local path, hash and size to the API for a project revision.
 * The timeout grows with the file size and with each retry. Retries, conflict handling and the
 * result come from UploadFileCommandBase.
 */
using log4net;

using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Jalsatro.Api;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
    [DebuggerDisplay("Amxd up: {CommandData.LocalPath}")]
    public class UploadAmxdCommand : UploadFileCommandBase
    {
        public UploadAmxdData CommandData { get; private set; }

        protected override string FileName
        {
            get { return CommandData.DataFile.File_Name; }
        }

        public UploadAmxdCommand(UploadAmxdData commandData, IApiClient apiClient, string priorityId = null)
            : base(apiClient, priorityId)
        {
            CommandData = commandData;
            LogHelper.AppEventDetail(Log, "Created for {0} as {1} from {2}", CommandData.LocalPath, _logId, PriorityId);
        }

        private int GetTimeoutSeconds()
        {
            // Allows 2^(2+RetryCount) seconds per MiB, with a floor of 10 seconds. A 3 MiB file
            // gets 12 s on the first attempt and 24 s after one retry; a 0.5 MiB file gets the 10
            // s floor.
            var sizeMb = CommandData.DataFile.File_Size / 1024.0 / 1024.0;
            var perMbSeconds = Math.Pow(2, 2 + RetryCount);
            return (int) Math.Max(10, Math.Ceiling(perMbSeconds * sizeMb));
        }

        protected override async Task<ApiResponse> PostUpload()
        {
            var timeout = GetTimeoutSeconds();

            var sendData = new UploadAmxdSend(CommandData);
            return await ApiClient.PostAmxdAsync(CommandData.ProjectUuid, CommandData.RevisionUuid, sendData, timeout*1000, _cancel.Token); //*1000 to convert to ms
        }

        public override string ToString()
        {
            return string.Format("UploadAmxd {1}: {0}", CommandData.LocalPath, _logId);
        }
    }
}
