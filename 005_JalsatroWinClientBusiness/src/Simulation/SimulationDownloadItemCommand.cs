/*
 * Simulates a file download with no network traffic: progress advances in fixed 250-byte steps on
 * a timer, and then the local file named by the operation's Url is copied into a temp file. If
 * SimulationFileLibrary marks the Url as expired, the download returns Forbidden, which
 * ExecuteAsync turns into ExpiredCommandException.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Jalsatro.Commands;
using Jalsatro.WinClient.Business.Commands;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationDownloadItemCommand : DownloadFileCommand
    {
        private static readonly Random _rand = new Random();
        private readonly bool _slow;

        public SimulationDownloadItemCommand(DownloadOperation data, string priorityId = null, bool slow = false) 
            : base(data, priorityId)
        {
            _slow = slow;
        }

        public long BytesReceived { get; private set; }

        public override async Task ExecuteAsync()
        {
            var tempFile = TempFileManager.Instance.CreateTempFile(CommandData.LocalPath);
            var status = await RunDownload(tempFile.Path);

            // Result is set before the throw, so the result and its temp file stay reachable even
            // when the command fails as expired.
            Result = new DownloadOperationResult(tempFile, status);

            if (status == HttpStatusCode.Forbidden)
                throw new ExpiredCommandException();
        }

        private async Task<HttpStatusCode> RunDownload(string path)
        {
            while (CommandData.TotalBytes > BytesReceived)
            {
                _cancel.Token.ThrowIfCancellationRequested();

                // Slow mode waits 400 ms per step instead of 75, so a 1000-byte file takes four
                // steps: about 1.6 s rather than 0.3 s.
                await Task.Delay(_slow ? 400 : 75);

                BytesReceived = Math.Min(BytesReceived + 250, CommandData.TotalBytes);

                // this is a simulation of an expired file, never actually hit this line of code when real code is running.
                if (SimulationFileLibrary.IsExpired(CommandData.Url))
                    return HttpStatusCode.Forbidden;

                CommandData.UpdateProgress(BytesReceived);
            }

            // Here Url is a local file path, as built by SimulationDownloadProcess, so the copy is
            // a plain disk copy.
            System.IO.File.Copy(CommandData.Url, path);

            return HttpStatusCode.OK;
        }
    }

}
