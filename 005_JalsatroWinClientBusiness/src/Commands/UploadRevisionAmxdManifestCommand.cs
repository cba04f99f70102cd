/*
 * Posts a RevisionAmxdManifest for the project. It first logs each listed file's name, size in
 * whole kilobytes (integer division by 1024) and absolute path, then stores the returned data and
 * HTTP status as an AmxdManifestUploadResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
	public class UploadRevisionAmxdManifestCommand
		: UploadRevisionManifestCommandBase<Amxd, AmxdManifestUploadResult>
	{
		protected readonly RevisionAmxdManifest _manifest;

		public UploadRevisionAmxdManifestCommand(Guid projectUuid, RevisionAmxdManifest manifest, IApiClient client)
			: base(client, projectUuid)
		{
			_manifest = manifest;
		}

		protected override async Task<ApiResponse<List<Amxd>>> PostManifestAsync(IApiClient client)
		{
			Log.DebugFormat("Posting {0} revision amxd manifest with: {1}", _logId,
				string.Join(",", _manifest.Amxd_Files.Select(s => string.Format("{0} {1}kb at {2}",
					s.File_Name,
					s.File_Size / 1024,
					s.Absolute_Path
					))));
			var response = await client.PostRevisionAmxdManifestAsync(_projectUuid, _manifest);
			// Result is set before the base ExecuteAsync throws on failure, so a failed post still
			// leaves a result to inspect.
			Result = new AmxdManifestUploadResult(response.Data, response.GetHttpStatus());
			return response;
		}
	}
}
