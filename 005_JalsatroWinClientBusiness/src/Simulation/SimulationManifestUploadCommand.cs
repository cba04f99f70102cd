/*
 * Stands in for the sample manifest upload. It waits one second, honours cancellation, and then
 * reports an OK result without contacting the API client.
 */
namespace Jalsatro.WinClient.Business.Simulation
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    using Jalsatro.Api;
    using Jalsatro.Api.Models;
    using Jalsatro.WinClient.Business.Commands;

    public class SimulationManifestUploadCommand : UploadRevisionManifestCommand
    {
        public SimulationManifestUploadCommand(Guid projectUuid, RevisionManifest manifest, IApiClient client)
            : base(projectUuid, manifest, client, true)
            { }

        public async override Task ExecuteAsync()
        {
            await Task.Delay(1000);

            // Cancellation is checked only after the delay, so a cancel during the wait still
            // surfaces here as OperationCanceledException.
            _cancel.Token.ThrowIfCancellationRequested();

            // Every sample of the manifest is passed as the result's failures list, alongside HTTP
            // 200.
            var failures = _manifest.Samples.ToList();

            this.Result = new ManifestUploadResult(failures, HttpStatusCode.OK);
        }
    }
}
