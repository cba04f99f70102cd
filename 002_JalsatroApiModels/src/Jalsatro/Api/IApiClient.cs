/*
 * Declares the client's server operations: login and session checks, uploads of session files,
 * sample and Amxd manifests and their files, revision edits, reports, logs, synced projects and
 * plugin lease lookups. Every member returns an ApiResponse, typed with Data where a body model
 * comes back, so callers check the outcome with the ApiExtensions helpers. Most members are async.
 * Logout, GetHealth, GetSession and GetUsersActivityFeed run synchronously, and GetSession also
 * has an async form.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Jalsatro.Api.Models;
using Jalsatro.Interfaces;

namespace Jalsatro.Api
{
    public interface IApiClient
    {
        Task<ApiResponse<Authentication>> LoginAsync(string username, string password);
        ApiResponse Logout();
        Task<ApiResponse<ProjectDetails>> RetrieveProjectAsync(Guid projectUuid, Guid revisionUuid);
        Task<ApiResponse<PremiumSampleParent>> RetrieveSampleAsync(string sampleHash);
        ApiResponse<Health> GetHealth();
        ApiResponse<Session> GetSession();
        Task<ApiResponse<Session>> GetSessionAsync();
        /// <summary>
        /// The four session-file uploads share one signature (local path, relative path, persisted
        /// revision and timeout), and each returns a SessionUploadResponse.
        /// </summary>
        Task<ApiResponse<SessionUploadResponse>> PostAlsFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout);
        Task<ApiResponse<SessionUploadResponse>> PostFlpFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout);
        Task<ApiResponse<SessionUploadResponse>> PostCprFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout);
        Task<ApiResponse<SessionUploadResponse>> PostS1FileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout);
        /// <summary>
        /// Sends a revision's sample manifest and gets back a list of Sample records; the caller
        /// passes isLastSet on each call.
        /// </summary>
        Task<ApiResponse<List<Sample>>> PostRevisionSampleManifestAsync(Guid projectUuid, RevisionManifest manifest, bool isLastSet);
        Task<ApiResponse<AwsUpload>> PostSampleChunkedAsync(string fileHash);
        /// <summary>
        /// Only the sample and Amxd file posts take a CancellationToken, and both return an untyped
        /// ApiResponse.
        /// </summary>
        Task<ApiResponse> PostSampleAsync(Guid projectUuid, Guid revisionUuid, ISampleSend sample, int timeout, CancellationToken token);
        Task<ApiResponse<List<Amxd>>> PostRevisionAmxdManifestAsync(Guid projectUuid, RevisionAmxdManifest manifest);
        Task<ApiResponse> PostAmxdAsync(Guid projectUuid, Guid revisionUuid, IAmxdSend amxd, int timeout, CancellationToken token);
        Task<ApiResponse> PatchRevisionAsync(Guid projectUuid, Guid revisionUuid, string description, bool isStarred);
        Task<ApiResponse> PostPluginReport(string pluginName, string leaseUuid, string pluginFilePath);
        ApiResponse<List<ActivityInfo>> GetUsersActivityFeed();
        Task<ApiResponse> ReportMachineInstallationAsync(string reportFilePath);
        Task<ApiResponse> PostLogAsync(ClientLogEntry entry);
        Task<ApiResponse<SyncedProjects>> GetSyncedProjectsAsync();
        Task<ApiResponse<PluginLeases>> GetPluginLeasesAsync();
        Task<ApiResponse<PluginLeasesInstall>> GetPluginLeaseUrlAsync(string leasePluginUuid);
        Task<ApiResponse<PluginLicense>> GetPluginLeaseLicenseAsync(string uuid);
        Task<ApiResponse<PluginUpdater>> GetPluginLeaseUpdaters(string leasePluginUuid);
        Task<ApiResponse<PluginUpdaterUrl>> GetPluginLeaseUpdaterUrl(string uuid, string versionNumber);
    }
}
