/*
 * Command that stores a plugin URI and an API client, reports its transfer direction as download,
 * and exposes a DownloadPluginResult through ICommandResult.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Api;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
    public class DownloadPluginCommand : SimpleCommandBase, ICommandResult<DownloadPluginResult>
    {
        private readonly Uri pluginUri;
        private readonly IApiClient apiClient;
        /// <summary>
        /// The setter is protected, so only this class or a subclass can fill the result.
        /// </summary>
        public DownloadPluginResult Result { get; protected set; }

        public DownloadPluginCommand(Uri pluginUri, IApiClient apiClient, string priorityId)
        {
            this.pluginUri = pluginUri;
            this.apiClient = apiClient;
        }

        public override async Task ExecuteAsync()
        {
        }

        public override TransferDirection Direction { get { return TransferDirection.Download; } }
    }
}
