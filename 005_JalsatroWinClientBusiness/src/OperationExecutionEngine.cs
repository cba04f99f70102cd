namespace Jalsatro.WinClient.Business
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Jalsatro.WinClient.Business.Commands;
    using Jalsatro.Api;
    using Jalsatro.Commands;
    using Jalsatro.Api.Models;
    using Jalsatro.Interfaces;
    using System.Threading.Tasks;
    using System.Threading;

    /// <summary>
    /// Every Run method builds a command through the factory, which falls back to the shared
    /// instance when none is given, and hands it to ExecuteCommand; the caller always receives a
    /// result carrying a final status rather than an exception.
    /// </summary>
    public class OperationExecutionEngine
    {
        /// <summary>
        /// Download a samples metadata from the Web api
        /// </summary>
        public static async Task<DownloadOperationResult> RunDownload(DownloadOperation data, CancellationToken cancelToken, 
            string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateDownloadFileCommand(data, priorityId);
            // Cancelling the token cancels the queued command, which lets ExecuteCommand end with
            // a Cancelled status instead of waiting for the command to finish.
            cancelToken.Register(command.Cancel);
            
            // The default result is used only when the command ends without a result of its own.
            return await ExecuteCommand(command, () => new DownloadOperationResult(null, null));
        }

        /// <summary>
        /// Download a Revision File list from the Web api
        /// </summary>
        public static async Task<DownloadProjectResult> RunDownload(Guid projectUuid, Guid revisionUuid, IApiClient apiClient, CancellationToken cancelToken, 
            string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateDownloadProjectCommand(projectUuid, revisionUuid, apiClient, priorityId);
            cancelToken.Register(command.Cancel);

            return await ExecuteCommand(command, () => new DownloadProjectResult(null, null));
        }

        /// <summary>
        /// Download sample audio data from the web service
        /// </summary>
        public static async Task<DownloadSampleResult> RunDownload(string sampleHash, IApiClient apiClient, CancellationToken cancelToken, 
            string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateDownloadSampleCommand(sampleHash, apiClient, priorityId);
            cancelToken.Register(command.Cancel);

            return await ExecuteCommand(command, () => new DownloadSampleResult(null, null));
        }

        /// <summary>
        /// Download a plugin from a url
        /// </summary>
        public static async Task<DownloadPluginResult> RunDownload(Uri pluginUrl, IApiClient apiClient, CancellationToken cancelToken, 
            string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateDownloadPluginCommand(pluginUrl, apiClient, priorityId);
            cancelToken.Register(command.Cancel);

            return await ExecuteCommand(command, () => new DownloadPluginResult(null, null));
        }

        /// <summary>
        /// Uploads sample audio data to a Web Api
        /// </summary>
        public static async Task<NetworkOperationResult> RunUpload(UploadSampleData data, IApiClient apiClient, 
            CancellationToken cancelToken, string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateUploadSampleCommand(data, apiClient, priorityId);
            cancelToken.Register(command.Cancel);
            
            // Passing true queues the upload behind the network wrapper.
            return await ExecuteCommand(command, () => new NetworkOperationResult(null), true);
        }

        /// <summary>
        /// Uploads large sample audio data to a Web Api
        /// </summary>
        public static async Task<NetworkOperationResult> RunLargeUpload(UploadSampleData data, IApiClient apiClient, 
            CancellationToken cancelToken, string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateUploadLargeSampleCommand(data, apiClient, priorityId);
            cancelToken.Register(command.Cancel);

            return await ExecuteCommand(command, () => new NetworkOperationResult(null), true);
        }

        /// <summary>
        /// Uploads a manifest to a Web Api
        /// </summary>
        public static async Task<ManifestUploadResult> RunManifestUpload(Guid projectUuid, RevisionManifest manifest, IApiClient apiClient, bool isLast,
            ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            // This call registers no cancellation token, so once queued the manifest upload runs
            // until the command completes or fails.
            var result = await ExecuteCommand(factory.CreateUploadManifestCommand(projectUuid, manifest, apiClient, isLast), () => new ManifestUploadResult(null, null));

            return result;
        }

        /// <summary>
        /// Uploads a non amxd file to a Web Api 
        /// </summary>
        public static async Task<SessionUploadResult> RunSessionUpload(string fileToUpload, string relativePath, PersistedRevision revision, IApiClient apiClient, 
            ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            // As with manifests, a session upload has no cancellation token and does not wait for
            // the network.
            var result = await ExecuteCommand(factory.CreateUploadSessionCommand(fileToUpload, relativePath, revision, apiClient), () => new SessionUploadResult(null, null));

            return result;
        }

        /// <summary>
        /// Uploads a manifest to a Web Api
        /// </summary>
        public static async Task<AmxdManifestUploadResult> RunAmxdManifestUpload(Guid projectUuid, RevisionAmxdManifest manifest, IApiClient apiClient,
            ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var result = await ExecuteCommand(factory.CreateUploadAmxdManifestCommand(projectUuid, manifest, apiClient), () => new AmxdManifestUploadResult(null, null));

            return result;
        }

        /// <summary>
        /// Uploads all amxds to the Web Api
        /// </summary>
        public static async Task<NetworkOperationResult> RunAmxdUpload(UploadAmxdData data, IApiClient apiClient, 
            CancellationToken cancelToken, string priorityId = null, ExecutionCommandFactory factory = null)
        {
            factory = factory ?? ExecutionCommandFactory.Instance;

            var command = factory.CreateUploadAmxdCommand(data, apiClient, priorityId);
            cancelToken.Register(command.Cancel);

            return await ExecuteCommand(command, () => new NetworkOperationResult(null), true);
        }

        /// <summary>
        /// Executes a new queueable command.
        /// </summary>
        /// <typeparam name="T">The type of the command</typeparam>
        /// <typeparam name="TResult">The type of the result</typeparam>
        /// <param name="command">The command to execute</param>
        /// <param name="defaultResult">A delegate to be invoked if the resuLt is null after executing</param>
        /// <param name="useNetworkWrapper">Whether the command waits for the network before running</param>
        /// <returns>A task containing the result of the queued operation</returns>
        private static async Task<TResult> ExecuteCommand<T, TResult>(T command, Func<TResult> defaultResult, bool useNetworkWrapper=false) 
            where T : SimpleCommandBase, ICommandResult<TResult>
            where TResult : NetworkOperationResult
        {
            // The result stays null until the command completes normally; the catch blocks leave
            // it unset.
            TResult result = default(TResult);
            CompletionStatus status;

            // Only uploads of samples, large samples and devices pass true here, so only those are
            // wrapped to wait for the network; the wrapper is what goes into the queue, while
            // status and result are still read from the inner command.
            IQueuedCommand c = useNetworkWrapper == false ?
                (IQueuedCommand)command :
                new NetworkSensitiveCommandDecorator((IQueuedCommand)command);

            try
            {
                QueueManager.Instance.Enqueue(c);
                status = await command.Completed;
                result = command.Result;
            }
            catch (OperationCanceledException)
            {
                status = CompletionStatus.Cancelled;
                // The command is taken out of the queue on cancellation so it does not stay queued
                // after its caller has stopped waiting for it.
                QueueManager.Instance.Remove(c);
            }
            catch (Exception)
            {
                // A failed command may still have recorded its own status; only when it has none
                // is the outcome reported as Failed.
                status = command.Status ?? CompletionStatus.Failed;
                QueueManager.Instance.Remove(c);
            }

            // The result is never null past this point: a result the command set before failing is
            // kept, and the caller's default is built only when the command produced none, so
            // SetFinalStatus below cannot be called on null.
            result = result ?? command.Result ?? defaultResult();

            result.SetFinalStatus(status);

            return result;
        }
    }
}
