/*
 * Stands in for the project data download. After a one-second delay it sets a result whose project
 * details carry only the base command's project and revision ids, and it makes no API call.
 */
namespace Jalsatro.WinClient.Business.Simulation
{
    using System;
    using System.Threading.Tasks;

    using Jalsatro.Api;
    using Jalsatro.Api.Models;
    using Jalsatro.WinClient.Business.Commands;

    public class SimulationDownloadProjectDataCommand : DownloadProjectDataCommand
    {
        public SimulationDownloadProjectDataCommand(Guid projectUuid, Guid revisionUuid, IApiClient apiClient, string priorityId)
            : base(projectUuid, revisionUuid, apiClient, priorityId)
        {
        }

        public async override Task ExecuteAsync()
        {
            await Task.Delay(1000);

            // Fields of ProjectDetails other than Uuid and RevisionUuid keep their defaults.
            this.Result = new DownloadProjectResult(new ProjectDetails() { Uuid = _projectUuid, RevisionUuid = _revisionUuid });
        }
    }
}
