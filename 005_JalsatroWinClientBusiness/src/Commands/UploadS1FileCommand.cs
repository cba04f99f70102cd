/*
 * Uploads a PreSonus session file through the shared session-upload flow, posting it with
 * PostS1FileAsync and a timeout based on the file's size.
 */
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;

namespace Jalsatro.WinClient.Business.Commands
{
	public class UploadS1FileCommand
		: UploadSessionFileCommandBase
	{
		public UploadS1FileCommand(string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient)
			: base(AudioProjectType.PreSonus, localPath, relativePath, revision, apiClient)
		{

		}

		protected override async Task<ApiResponse<SessionUploadResponse>> UploadProject()
		{
			var response = await ApiClient.PostS1FileAsync(LocalPath, RelativePath, Revision, GetFileTimeout());
			return response;
		}
	}
}
