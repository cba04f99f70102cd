/*
 * Uploads a Cubase project file for a revision through PostCprFileAsync, passing the timeout from
 * GetFileTimeout. The base class is given the Cubase project type.
 */
using Jalsatro.Api;

namespace Jalsatro.WinClient.Business.Commands
{
    public class UploadCprFileCommand : UploadSessionFileCommandBase
    {
        public UploadCprFileCommand(string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient)
            : base(Applications.AudioProjectType.Cubase, localPath, relativePath, revision, apiClient)
        {
        }

        protected override async System.Threading.Tasks.Task<ApiResponse<Api.Models.SessionUploadResponse>> UploadProject()
        {
            return await ApiClient.PostCprFileAsync (LocalPath, RelativePath, Revision, GetFileTimeout ());
        }
    }
}
