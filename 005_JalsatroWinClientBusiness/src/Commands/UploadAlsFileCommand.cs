/*
 * Uploads an Ableton session file through the shared session-upload flow, posting it with
 * PostAlsFileAsync and a timeout based on the file's size.
 */
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;

namespace Jalsatro.WinClient.Business.Commands
{
	public class UploadAlsFileCommand
		: UploadSessionFileCommandBase
	{
		public UploadAlsFileCommand(string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient)
			: base(AudioProjectType.Ableton, localPath, relativePath, revision, apiClient)
		{

		}

		protected override async Task<ApiResponse<SessionUploadResponse>> UploadProject()
		{
			var response = await ApiClient.PostAlsFileAsync(LocalPath, RelativePath, Revision, GetFileTimeout());
			return response;
		}
	}
}
