/*
 * Simulates a normal sample upload without calling the API. It waits 200 ms for each 200,000 bytes
 * of TotalBytes, stops early on cancellation, and then reports OK. No progress is sent to
 * CommandData, so callers see only the final result.
 */
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Commands;
using Jalsatro.WinClient.Business.Commands;
using System;
using System.Net;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationSampleUploadCommand : UploadSampleCommand
    {
        public long BytesReceived { get; private set; }

        public SimulationSampleUploadCommand(UploadSampleData commandData, IApiClient apiClient, string priorityId = null) 
            : base(commandData, apiClient, priorityId)
        {  }

        public override async Task ExecuteAsync()
        {
            while (CommandData.TotalBytes > BytesReceived)
            {
                _cancel.Token.ThrowIfCancellationRequested();

                await Task.Delay(200);

                BytesReceived = Math.Min(BytesReceived + 200000, CommandData.TotalBytes);
            }

            Result = new NetworkOperationResult(HttpStatusCode.OK);
        }
    }
}
