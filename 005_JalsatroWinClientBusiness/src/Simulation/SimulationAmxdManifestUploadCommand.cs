/*
 * Stands in for the Amxd manifest upload. It waits one second, honours cancellation, and then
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

    public class SimulationAmxdManifestUploadCommand : UploadRevisionAmxdManifestCommand
    {
        public SimulationAmxdManifestUploadCommand(Guid projectUuid, RevisionAmxdManifest manifest, IApiClient client)
            : base(projectUuid, manifest, client)
        { }

        public async override Task ExecuteAsync()
        {
            await Task.Delay(1000);

            // Cancellation is checked only after the delay, so a cancel during the wait still
            // surfaces here as OperationCanceledException.
            _cancel.Token.ThrowIfCancellationRequested();

            // Every Amxd entry of the manifest is passed as the result's failures list, alongside
            // HTTP 200.
            var failures = _manifest.Amxd_Files.ToList();

            this.Result = new AmxdManifestUploadResult(failures, HttpStatusCode.OK);
        }
    }
}
