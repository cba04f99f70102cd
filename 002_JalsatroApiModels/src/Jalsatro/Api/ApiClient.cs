/*
 * Wraps a RestSharp client for a REST service, covering login, plugin leases, projects and
 * revisions, session file uploads, sample and amxd uploads, plugin reports and client logs. Each
 * call returns an ApiResponse holding the status code, raw body, any transport exception and, for
 * typed calls, the deserialized data. Initialize must run before any request, because it builds
 * the RestClient from the root URL and needs the machine id from the shared application state.
 * Login stores the user info, including the token, in that application state, and BuildRestRequest
 * reads it back for the Authorization header. Every response goes through ValidateResponse, which
 * signs the user out on a 401.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using RestSharp;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.Network;
using BelreVel;

namespace Jalsatro.Api
{
#pragma warning disable 1591 // missing xml document

    /// <summary>
    /// It takes a machine-ID, api root, and username/password. It logs in and retrieves a token
    /// It uses the token to make authenticated API calls.
    /// </summary>
    [Serializable]
    public class ApiClient : IApiClient
    {
        /// <summary>
        /// Set only by the constructors and checked for being non-empty and absolute in Initialize.
        /// </summary>
        private readonly string _apiRoot;
        /// <summary>
        /// Stays null until Initialize runs, so Initialize must come before any request method.
        /// </summary>
        private RestClient _apiClient;

        /// <summary>
        /// Kept out of serialization; only the logger is excluded, while the other instance fields
        /// are serialized with the object.
        /// </summary>
        [NonSerialized]
        protected ILog log = LogManager.GetLogger("ApiClient");

        /// <summary>
        /// Becomes true only after Initialize has passed its checks and built the client, and is
        /// never reset.
        /// </summary>
        public bool Initialized { get; private set; }
        /// <summary>
        /// Read live from the application state on each access, so login, Logout and a 401 seen in
        /// ValidateResponse all change it at once.
        /// </summary>
        public bool Authenticated
        {
            get { return _applicationState.IsAuthenticated; }
        }

        #region Route Paths

        /// <summary>
        /// Placeholders in braces are filled by UrlSegment parameters of the same name added to the
        /// request. PremiumSamplesPath is the exception: RetrieveSampleAsync fills it by string
        /// replacement.
        /// </summary>
        private const string LoginPath = "/v2/auth";
        /// <summary>
        /// A token abc gives the header value Token token="abc".
        /// </summary>
        private const string TokenHeaderFormat = "Token token=\"{0}\"";
        private const string LogoutPath = "/v2/tokens";
        private const string SamplesPath = "v2/samples";
        private const string PremiumSamplesPath = "v2/premium/samples/{file_hash}";
        private const string SamplesChunkedPath = "v2/samples/chunked";
        private const string RevisionPath = "/v2/projects/{project_uuid}/revisions/{revision_uuid}";
        private const string AlsPath = "/v2/als";
        private const string FlpPath = "/v2/flp";
        private const string CprPath = "/v2/cpr";
        private const string S1Path = "/v2/s1";
        private const string RevisionSampleManifestPath = "v2/projects/{uuid}/samples";
        private const string HealthPath = "/health";
        private const string SessionPath = "/session";
        private const string ActivityPath = "/v2/feed";
        private const string MachineInstallationPath = "/v2/machine/{machine_uuid}/installation";
        private const string RevisionAmxdManifestPath = "v2/projects/{uuid}/amxd";
        private const string AmxdPath = "v2/amxd";
        private const string LogPath = "v2/logs";

        private const string ProjectsPath = "v2/projects";


        private const string PluginLeasesPath = "/v2/plugin_leases";
        private const string PluginLeasesLicensePath = "/v2/plugin_leases/{uuid}/license";
        /// <summary>
        /// This route carries its platform query string inside the resource path, unlike the
        /// updater routes, which add platform as a request parameter.
        /// </summary>
        public const string PluginLeaseInstallPath = "/v2/plugin_leases/{uuid}/installer?platform=windows";
        public const string PluginUpdatersPath = "/v2/plugin_leases/{uuid}/updaters";
        public const string PluginUpdaterUrlPath = "/v2/plugin_leases/{uuid}/updaters/{version}/download";
        public const string PostPluginReportPath = "/v2/plugins/{plugin_name}/plugin_reports";
        #endregion

        /// <summary>
        /// Shared state that supplies the machine id, the stored user info with its token, and the
        /// latest version.
        /// </summary>
        private readonly IApplicationState _applicationState;

        /// <summary>
        /// Read again on every use, so a machine id changed in the application state shows up in
        /// request parameters. The X-Source header keeps the value captured in BuildRestClient.
        /// </summary>
        private string MachineId
        {
            get { return _applicationState.GetMachineId(); }
        }

        /// <summary>
        /// Filled once per process by the static constructor. Only OsVersion is used here, in the
        /// user agent.
        /// </summary>
        private static readonly string Platform;
        private static readonly string OsVersion;
        /// <summary>
        /// Sent as client_version with session file uploads and placed in the user agent.
        /// </summary>
        private readonly string BuildVersion;

        /// <summary>
        /// Takes the root URL from the server settings and the build version from the caller.
        /// </summary>
        public ApiClient(IApplicationState applicationState, string version)
        {
            _apiRoot = JalsatroServer.ApiRoot;
            _applicationState = applicationState;
            BuildVersion = version;
        }

        /// <summary>
        /// Takes the root URL explicitly and reads the build version from the application state's
        /// latest version.
        /// </summary>
        public ApiClient(IApplicationState applicationState, string apiRoot, string apiAuthRoot)
        {
            _apiRoot = apiRoot;
            _applicationState = applicationState;
            BuildVersion = _applicationState.GetLatestVersion();
        }

        /// <summary>
        /// Runs once, before the first ApiClient is used; the tuple's first item is the platform
        /// and its second is the OS version.
        /// </summary>
        static ApiClient()
        {
            var tup = Diagnostics.GetModernOSVersion();
            Platform = tup.Item1;
            OsVersion = tup.Item2;
        }

        /// <summary>
        /// Rejects an empty or non-absolute root before building the client. Initialized stays
        /// false if any check throws, including the machine-id check in BuildRestClient.
        /// </summary>
        public void Initialize()
        {
            if (String.IsNullOrEmpty(_apiRoot))
                throw new Exception("ApiRoot is empty");
            if (!Uri.IsWellFormedUriString(_apiRoot, UriKind.Absolute))
                throw new UriFormatException("ApiRoot is not well formed");
            _apiClient = BuildRestClient(_apiRoot);
            Initialized = true;
        }

        /// <summary>
        /// Clears the stored user info before logging in, so Authenticated is false during the
        /// attempt. A failed login therefore leaves the user signed out.
        /// </summary>
        public async Task<ApiResponse<Authentication>> LoginAsync(string username, string password)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    _applicationState.SetUserInfo(null);
                    return ExecuteLogin(username, password);
                });
        }

        /// <summary>
        /// Posts the credentials as parameters, not through BuildRestRequest, so no token header is
        /// sent. This call also does not go through ValidateResponse, so a 401 here does not
        /// broadcast an auth failure. User info is stored only when the body reports success and
        /// has every required field.
        /// </summary>
        private ApiResponse<Authentication> ExecuteLogin(string username, string password, bool retry = true)
        {
            var request = new RestRequest(LoginPath) { RequestFormat = DataFormat.Json };
            request.AddParameter("login", username, ParameterType.GetOrPost);
            request.AddParameter("password", password, ParameterType.GetOrPost);
            // Runs synchronously; LoginAsync supplies the background thread.
            var response = _apiClient.Post<Authentication>(request);
            var status = response.StatusCode;
            if (response.Data != null && response.Data.Success)
            {
                var userInfo = new UserInfo
                {
                    Token = response.Data.AuthToken,
                    SubKey = response.Data.SubKey,
                    UserChannel = response.Data.UserChannel,
                    UserName = response.Data.Username,
                    Email = response.Data.Email,
                    Id = response.Data.Id
                };

                if (UserInfo.UserAuthenticationIsValid(userInfo))
                {
                    _applicationState.SetUserInfo(userInfo);
                }
                else
                {
                    log.WarnFormat("Login received invalid user info response: {0}",
                        string.Join(",", UserInfo.GetMissingAuthenticationFields(userInfo)));
                    // The recursive call passes retry as false, so there is at most one extra
                    // attempt.
                    if (retry)
                    {
                        // A retry fixes an occasional bug that returns a 200 result but with missing
                        // identification fields in the body. Thus, treat it as an error by overriding the
                        // status to BadRequest.
                        return ExecuteLogin(username, password, false);
                    }
                    // For example, a 200 with a missing id on both attempts returns StatusCode
                    // 400, while Data still holds the parsed body. If Data is null or Success is
                    // false, the server's status passes through unchanged.
                    status = HttpStatusCode.BadRequest;
                }
            }
            return new ApiResponse<Authentication>
            {
                StatusCode = (int)status,
                Body = response.Content,
                Data = response.Data
            };
        }

        /// <summary>
        /// Only clears local state and makes no network call, so it always reports 200.
        /// </summary>
        public ApiResponse Logout()
        {
            _applicationState.SetUserInfo(null);
            return new ApiResponse { StatusCode = 200, Body = "magic" };
        }

        #region REST Calls

        /// <summary>
        /// On a GET, plain AddParameter values become query string entries, so machine_id travels
        /// in the URL here and in the other lease calls.
        /// </summary>
        public async Task<ApiResponse<PluginLeases>> GetPluginLeasesAsync()
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(PluginLeasesPath, true);
                    request.AddParameter("machine_id", MachineId);
                    return CallService(c => c.Get<PluginLeases>(request),PluginLeasesPath);
                });
        }

        public async Task<ApiResponse<PluginLeasesInstall>> GetPluginLeaseUrlAsync(string leasePluginUuid)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(PluginLeaseInstallPath, true);
                    // The lease uuid is upper-cased before it is placed in the URL.
                    request.AddParameter("uuid", leasePluginUuid.ToUpper(), ParameterType.UrlSegment);
                    return CallService(c => c.Get<PluginLeasesInstall>(request),PluginLeaseInstallPath);
                });
        }

        public async Task<ApiResponse<PluginLicense>> GetPluginLeaseLicenseAsync(string uuid)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(PluginLeasesLicensePath, true);
                    request.AddParameter("machine_id", MachineId);
                    request.AddParameter("uuid", uuid.ToUpper(), ParameterType.UrlSegment);
                    return CallService(c => c.Get<PluginLicense>(request), PluginLeasesLicensePath);
                });
        }

        public async Task<ApiResponse<PluginUpdater>> GetPluginLeaseUpdaters(string leasePluginUuid)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(PluginUpdatersPath, true);
                    request.AddParameter("machine_id", MachineId);
                    // The platform is fixed to windows, matching the platform in the install
                    // route.
                    request.AddParameter("platform", "windows");
                    request.AddParameter("uuid", leasePluginUuid, ParameterType.UrlSegment);
                    return CallService(c => c.Get<PluginUpdater>(request), PluginUpdatersPath);
                });
        }

     
        public async Task<ApiResponse<PluginUpdaterUrl>> GetPluginLeaseUpdaterUrl(string uuid, string version)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(PluginUpdaterUrlPath, true);
                    request.AddParameter("machine_id", MachineId);
                    request.AddParameter("platform", "windows"); 
                    request.AddParameter("uuid", uuid.ToUpper(), ParameterType.UrlSegment);
                    request.AddParameter("version", version, ParameterType.UrlSegment);
                    return CallService(c => c.Get<PluginUpdaterUrl>(request), PluginUpdaterUrlPath);
                });
        }
      
        /// <summary>
        /// Asks only for the first page with up to 1000 entries; projects beyond that are not
        /// fetched by this method.
        /// </summary>
        public async Task<ApiResponse<SyncedProjects>> GetSyncedProjectsAsync()
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(ProjectsPath, true);
                    request.AddQueryParameter("page", "1");
                    request.AddQueryParameter("per_page", "1000");

                    return CallService(c => c.Get<SyncedProjects>(request), ProjectsPath);
                });
        }

        public async Task<ApiResponse<ProjectDetails>> RetrieveProjectAsync(Guid projectUuid, Guid revisionUuid)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(RevisionPath, true);
                    // Guids are sent upper-cased in URL segments, as in the other project routes.
                    request.AddParameter("project_uuid", projectUuid.ToString().ToUpper(), ParameterType.UrlSegment);
                    request.AddParameter("revision_uuid", revisionUuid.ToString().ToUpper(), ParameterType.UrlSegment);

                    return CallService(c => c.Get<ProjectDetails>(request), RevisionPath);
                });
        }

        public async Task<ApiResponse<PremiumSampleParent>> RetrieveSampleAsync(string sampleHash)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    // The hash is inserted into the path verbatim. The expanded path is also
                    // handed to CallService, so the log shows the concrete URL.
                    var path = PremiumSamplesPath.Replace("{file_hash}", sampleHash);
                    var request = BuildRestRequest(path, true);

                    return CallService(c => c.Get<PremiumSampleParent>(request), path);
                });
        }

        /// <summary>
        /// Needs no authentication, so it works while signed out. When signed in, BuildRestRequest
        /// still attaches the token.
        /// </summary>
        public ApiResponse<Health> GetHealth()
        {
            var request = BuildRestRequest(HealthPath, false);
            return CallService(c => c.Get<Health>(request), HealthPath);
        }

        /// <summary>
        /// Throws AuthenticationException from BuildRestRequest when nobody is signed in.
        /// </summary>
        public ApiResponse<Session> GetSession()
        {
            var request = BuildRestRequest(SessionPath, true);
            return CallService(c => c.Get<Session>(request), SessionPath);
        }

        public async Task<ApiResponse<Session>> GetSessionAsync()
        {
            // Moves the synchronous GetSession onto a background task; its exceptions surface when
            // the task is awaited.
            return await Task.Factory.StartNew(() => GetSession());
        }

        /// <summary>
        /// Reads the whole file into memory as a multipart field named by fileType, with the file
        /// name taken from the relative path. The file is read a second time to compute its hash.
        /// The mtime is the last write time converted to UTC ISO text, and the timeout applies only
        /// to this request.
        /// </summary>
        private void SetSessionFileRequestParameters(RestRequest request, string localPath, string relativePath, PersistedRevision revision, int timeout, string fileType)
        {
            var fileInfo = new FileInfo(localPath);
            request.AddParameter("project_uuid", revision.ProjectUuid.ToString().ToUpper());
            request.AddFile(fileType, File.ReadAllBytes(localPath),
                PathTranslator.GetFileNameFromRelative(relativePath));
            var mTime = fileInfo.LastWriteTime.ToUTCInIsoFormat();
            request.AddParameter("mtime", mTime);
            request.AddParameter("client_version", BuildVersion);
            request.AddParameter("uuid", revision.RevisionUuid.ToString().ToUpper());
            request.AddParameter("previous_revision", revision.PreviousRevisionUuid.ToString().ToUpper());
            var fileHash = localPath.GetFileHash();
            request.AddParameter("hash", fileHash);
            request.AddParameter("path", relativePath);
            request.AddParameter("machine_id", MachineId);
            request.Timeout = timeout;
        }

        /// <summary>
        /// The four session file uploads differ only in route and multipart field name; the S1
        /// variant uses song.
        /// </summary>
        public async Task<ApiResponse<SessionUploadResponse>> PostAlsFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(AlsPath, true);
                    SetSessionFileRequestParameters(request, localPath, relativePath, revision, timeout, "als");
                    return CallService(c => c.Post<SessionUploadResponse>(request), AlsPath);
                });
        }

        public async Task<ApiResponse<SessionUploadResponse>> PostFlpFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(FlpPath, true);
                    SetSessionFileRequestParameters(request, localPath, relativePath, revision, timeout, "flp");
                    return CallService(c => c.Post<SessionUploadResponse>(request), FlpPath);
                });
        }

        public async Task<ApiResponse<SessionUploadResponse>> PostCprFileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout)
        {
            return await Task.Factory
               .StartNew(() =>
               {
                   var request = BuildRestRequest(CprPath, true);
                   SetSessionFileRequestParameters(request, localPath, relativePath, revision, timeout, "cpr");
                   return CallService(c => c.Post<SessionUploadResponse>(request), CprPath);
               });
        }

        public async Task<ApiResponse<SessionUploadResponse>> PostS1FileAsync(string localPath, string relativePath, PersistedRevision revision, int timeout)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(S1Path, true);
                    SetSessionFileRequestParameters(request, localPath, relativePath, revision, timeout, "song");
                    return CallService(c => c.Post<SessionUploadResponse>(request), S1Path);
                });
        }

        /// <summary>
        /// Adds completed=1 only when isLastSet is true, marking the final batch of the manifest.
        /// The manifest itself is serialized as the JSON body.
        /// </summary>
        public async Task<ApiResponse<List<Sample>>> PostRevisionSampleManifestAsync(Guid projectUuid, RevisionManifest manifest, bool isLastSet)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(RevisionSampleManifestPath, true);
                    request.AddParameter("uuid", projectUuid.ToString().ToUpper(), ParameterType.UrlSegment);
                    if (isLastSet)
                    {
                        request.AddParameter("completed", 1, ParameterType.QueryString);
                    }
                    request.AddBody(manifest);
                    return CallService(c => c.Post<List<Sample>>(request), RevisionSampleManifestPath);
                });
        }

        /// <summary>
        /// Sends only the file hash; the AwsUpload response is returned for the caller to use.
        /// </summary>
        public async Task<ApiResponse< AwsUpload>> PostSampleChunkedAsync(string fileHash)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(SamplesChunkedPath, true);
                    request.AddParameter("file_hash", fileHash);
                    return CallService(c => c.Post<AwsUpload>(request), SamplesChunkedPath);
                });
        }

        /// <summary>
        /// Uses the callback-based PostRequestAsync so the upload can be cancelled. Exceptions
        /// thrown while building the request, such as a missing login, end up on the returned task.
        /// </summary>
        public async Task<ApiResponse> PostSampleAsync(Guid projectUuid, Guid revisionUuid, ISampleSend sample, int timeout, CancellationToken token)
        {
            var request = BuildRestRequest(SamplesPath, true);
           request.AddParameter("revision_uuid", revisionUuid.ToString().ToUpper());
            request.AddParameter("project_uuid", projectUuid.ToString().ToUpper());
            request.AddParameter("file_size", sample.FileSize);
            request.AddParameter("duration", sample.Duration);
            request.AddParameter("sample_rate", sample.SampleRate);
            request.AddParameter("file_hash", sample.FileHash);
            // The file name must have an extension: kick.wav gives wav, since Substring(1) drops
            // the dot.
            request.AddParameter("format", Path.GetExtension(sample.FileName).Substring(1));
            request.AddParameter("sas_id", sample.SasId);
            request.Timeout = timeout;

            // When S3Path is set, only that path is sent and no file body is attached; otherwise
            // the local file goes up as the sample field.
            if (!String.IsNullOrEmpty(sample.S3Path))
            {
                request.AddParameter("s3path", $"{ sample.S3Path}");
            }
            else 
            {
                request.AddFile("sample", sample.LocalPath);
            }

            if (!String.IsNullOrEmpty(sample.Metadata))
            {
                // This AddFile overload takes a file path, so Metadata must name a readable file.
                request.AddFile("metadata", sample.Metadata);
            }

            return await PostRequestAsync(request, token);

        }

        public async Task<ApiResponse<List<Amxd>>> PostRevisionAmxdManifestAsync(Guid projectUuid, RevisionAmxdManifest manifest)
        {
            return await Task.Factory
             .StartNew(() =>
             { 
                 var request = BuildRestRequest(RevisionAmxdManifestPath, true);
                 request.AddParameter("uuid", projectUuid.ToString().ToUpper(), ParameterType.UrlSegment);
                 request.AddBody(manifest);
                 return CallService(c => c.Post<List<Amxd>>(request), RevisionAmxdManifestPath);
             });
        }

        /// <summary>
        /// Same callback path as PostSampleAsync, with the local amxd file always attached.
        /// </summary>
        public async Task<ApiResponse> PostAmxdAsync(Guid projectUuid, Guid revisionUuid, IAmxdSend amxd, int timeout, CancellationToken token)
        {
            var request = BuildRestRequest(AmxdPath, true);
            request.AddParameter("revision_uuid", revisionUuid.ToString().ToUpper());
            request.AddParameter("project_uuid", projectUuid.ToString().ToUpper());
            request.AddParameter("file_size", amxd.FileSize);
            request.AddParameter("file_hash", amxd.FileHash);
            request.Timeout = timeout;
            request.AddFile("amxd", amxd.LocalPath);
            return await PostRequestAsync(request, token);
        }

        /// <summary>
        /// Reads the whole plugin binary and base64-encodes it into the JSON body, which makes the
        /// payload about four thirds of the file size. The default token means the request cannot
        /// be cancelled.
        /// </summary>
        public async Task<ApiResponse> PostPluginReport(string pluginName, string lease_uuid, string pluginPath)
        {
            var request = BuildRestRequest(PostPluginReportPath, true);
            request.AddParameter("plugin_name", pluginName, ParameterType.UrlSegment);
            byte[] byteArray = File.ReadAllBytes(pluginPath);
            var params1 = new
            {
                machine_id = MachineId,
                lease_uuid = lease_uuid,
                binary_payload = Convert.ToBase64String(byteArray)
            };
            request.AddBody(params1);

            return await PostRequestAsync(request, default(CancellationToken));
        }

        /// <summary>
        /// Sends description and a post flag of 1 or 0, taken from isStarred, as parameters on a
        /// PATCH to the revision URL.
        /// </summary>
        public async Task<ApiResponse> PatchRevisionAsync(Guid projectUuid, Guid revisionUuid, string description, bool isStarred)
        {
            return await Task.Factory
                .StartNew(() =>
                {
                    var request = BuildRestRequest(RevisionPath, true);
                    request.AddParameter("revision_uuid", revisionUuid.ToString().ToUpper(), ParameterType.UrlSegment);
                    request.AddParameter("project_uuid", projectUuid.ToString().ToUpper(), ParameterType.UrlSegment);
                    request.AddParameter("description", description);
                    request.AddParameter("post", isStarred ? 1 : 0);

                    return CallService(c => c.Patch(request), RevisionPath);
                });
        }

        /// <summary>
        /// Passes logDetails as false, so the feed's URL and body are not sent to the network
        /// detail log; only the start and status lines are logged.
        /// </summary>
        public ApiResponse<List<ActivityInfo>> GetUsersActivityFeed()
        {
            var request = BuildRestRequest(ActivityPath, true);
            return CallService(c => c.Get<List<ActivityInfo>>(request), ActivityPath, false);
        }

        /// <summary>
        /// The machine id goes into the URL segment, and the report file is attached under the
        /// field name installation.json.
        /// </summary>
        public async Task<ApiResponse> ReportMachineInstallationAsync(string reportFilePath)
        {
            return await Task.Run(() =>
             {
                 var request = BuildRestRequest(MachineInstallationPath, true);
                 request.AddParameter("machine_uuid", MachineId, ParameterType.UrlSegment);
                 request.AddFile("installation.json", reportFilePath);
                 return CallService(c => c.Post(request), MachineInstallationPath);
             });
        }

        /// <summary>
        /// The log entry is serialized as the JSON body of the post.
        /// </summary>
        public async Task<ApiResponse> PostLogAsync(ClientLogEntry entry)
        {
            return await Task.Run(() =>
            {
                var request = BuildRestRequest(LogPath, true);
                request.AddBody(entry);
                return CallService(c => c.Post(request), LogPath);
            });
        }

        #endregion

        #region Request/Response Helpers

        /// <summary>
        /// Build the rest request, adding the token header when authenticated
        /// </summary>
        private RestRequest BuildRestRequest(string resourcePath, bool requiresAuthentication)
        {
            // Throws before building anything when authentication is required but missing, and
            // logs which user info fields are absent. When authentication is not required but the
            // user is signed in, the token header is still added.
            if (requiresAuthentication && !this.Authenticated)
            {
                log.WarnFormat("Logged in user missing: {0}", 
                    string.Join(",", UserInfo.GetMissingAuthenticationFields(this._applicationState.GetUserInfo())));
                throw new System.Security.Authentication.AuthenticationException("Cannot make an API call without first being authenticated");
            }
            var request = new RestRequest(resourcePath) { RequestFormat = DataFormat.Json };
            if (this.Authenticated)
                request.AddHeader("Authorization", string.Format(TokenHeaderFormat, _applicationState.GetUserInfo().Token));
            return request;
        }

        /// <summary>
        /// Bridges RestSharp's callback-style PostAsync to a Task through a TaskCompletionSource.
        /// An exception from GetApiResult, such as the AuthenticationException raised on a 401,
        /// faults the task instead of being lost on the callback thread.
        /// </summary>
        private Task<ApiResponse> PostRequestAsync(RestRequest request, CancellationToken token)
        {
            log.InfoFormat("Issuing call to {0}", SamplesPath);
            LogHelper.NetworkOperationDetail(log, "PostAsync", _apiClient.BaseUrl.ToString());
            var completion = new TaskCompletionSource<ApiResponse>();
            var asyncHandle = _apiClient.PostAsync(request,
                (response, handle) => {
                try
                {
                    completion.SetResult(GetApiResult(response));
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            });
            // Cancelling the token aborts the in-flight request through its handle; a default
            // token never fires.
            token.Register(asyncHandle.Abort);

            return completion.Task;
        }

        /// <summary>
        /// Does the same job as the non-generic CallService for the callback path: it logs,
        /// validates and wraps the response without typed data.
        /// </summary>
        private ApiResponse GetApiResult(IRestResponse response)
        {
            log.InfoFormat("{0} returned {1}", SamplesPath, response.StatusCode);
            LogHelper.NetworkOperationDetail(log, "Response", 
                (response.ResponseUri != null ? response.ResponseUri.ToString() : "<>"), 
                response.Content);
            this.ValidateResponse(response);
            return new ApiResponse
            {
                Body = response.Content,
                StatusCode = (int)response.StatusCode,
                Exception = response.ErrorException
            };
        }

        /// <summary>
        /// Runs the supplied RestSharp call synchronously on the current thread and uses the
        /// delegate's method name as the logged operation label. A 401 throws from
        /// ValidateResponse; other statuses come back in the ApiResponse.
        /// </summary>
        private ApiResponse CallService(Func<RestClient, IRestResponse> call, string path)
        {
            log.InfoFormat("Issuing call to {0}", path);
            LogHelper.NetworkOperationDetail(log, (call.Method != null ? call.Method.Name : "UNKNOWN"), _apiClient.BaseUrl.ToString());
            var response = call(_apiClient);
            log.InfoFormat("{0} returned {1}", path, response.StatusCode);
            LogHelper.NetworkOperationDetail(log, "Response", 
                (response.ResponseUri != null ? response.ResponseUri.ToString() : "<>"), 
                response.Content);
            this.ValidateResponse(response);
            return new ApiResponse
            {
                Body = response.Content,
                StatusCode = (int)response.StatusCode,
                Exception = response.ErrorException
            };
        }

        /// <summary>
        /// Typed variant that also copies the deserialized Data. Its log lines prefix the API root
        /// to the path, and logDetails controls only the detailed request and response logging.
        /// </summary>
        private ApiResponse<TResp> CallService<TResp>(Func<RestClient, IRestResponse<TResp>> call, string path, bool logDetails = true) 
        {
            log.InfoFormat("Issuing call to {0}{1}", _apiRoot, path);
            if (logDetails)
            {
                LogHelper.NetworkOperationDetail(log, (call.Method != null ? call.Method.Name : "UNKNOWN"), _apiClient.BaseUrl.ToString());
            }
            var response = call(_apiClient);
            log.InfoFormat("{0}{1} returned {2}", _apiRoot, path, response.StatusCode);
            if (logDetails)
            {
                LogHelper.NetworkOperationDetail(log, "Response", (response.ResponseUri != null ? response.ResponseUri.ToString() : "<>"), response.Content);
            }
            this.ValidateResponse(response);
            return new ApiResponse<TResp>
            {
                Body = response.Content,
                StatusCode = (int)response.StatusCode,
                Data = response.Data,
                Exception = response.ErrorException
            };
        }

        /// <summary>
        /// On a 401 it clears the user info, broadcasts AuthFailure and throws. Later authenticated
        /// requests then fail in BuildRestRequest until the next login. Any other status of 400 or
        /// above is only logged, and the caller still gets a normal ApiResponse.
        /// </summary>
        private void ValidateResponse(IRestResponse restResponse)
        {
            if (restResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                _applicationState.SetUserInfo(null);
                MediatorFactory.GetMediator().BroadcastMessage("AuthFailure");
                throw new System.Security.Authentication.AuthenticationException("The REST call returned an unauthorized response");
            }

            if ((int)restResponse.StatusCode >= 400)
            {
                log.ErrorFormat("API Call Error: {0}\n {1}\n headers {{\n\t{2}\n}}", restResponse.StatusCode,
                    restResponse.ResponseUri,
                    string.Join(",\n\t", restResponse.Headers.Select(p => p.ToString())));
                // Masks the Authorization parameter so the token never reaches the log; it appears
                // as Authorization=***.
                log.ErrorFormat("Failed Request params {{\n\t{0}\n}}", string.Join(",\n\t",
                     restResponse.Request.Parameters.Select(p =>
                         string.Equals(p.Name, "Authorization", StringComparison.OrdinalIgnoreCase) ? p.Name + "=***" : p.ToString())));
            }
            
            // A transport failure with no HTTP status is only logged here; the caller sees it
            // through ApiResponse.Exception.
            if (restResponse.ErrorException != null || restResponse.ErrorMessage != null)
            {
                log.ErrorFormat("{0} failed with {1}", restResponse.ResponseUri, restResponse.ErrorMessage);
            }
        }

        /// <summary>
        /// The machine id must already be set, because it goes into X-Source on every request.
        /// Example user agent: "Jalsatro Windows 10 (1.2.3) (en-US)".
        /// </summary>
        private RestClient BuildRestClient(string rootUrl)
        {
            // Default headers and the user agent set here apply to every request made through this
            // client. A blank machine id throws, which makes Initialize fail and leaves
            // Initialized false.
            var apiClient = new RestClient(rootUrl);
            var machineId = _applicationState.GetMachineId();
            if (string.IsNullOrWhiteSpace(machineId))
                throw new NullReferenceException("MachineId has not been set on ApplicationState");

            var currentUiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            var userAgent = string.Format("Jalsatro Windows {0} ({1}) ({2})", OsVersion, BuildVersion, currentUiCulture);

            apiClient.UserAgent = userAgent;
            apiClient.AddDefaultHeader("Accept", "application/json");
            apiClient.AddDefaultHeader("Content-Type", "application/json");
            apiClient.AddDefaultHeader("X-Source", machineId);

            return apiClient;
        }

        #endregion
    }
#pragma warning restore 1591 // missing xml document
}
