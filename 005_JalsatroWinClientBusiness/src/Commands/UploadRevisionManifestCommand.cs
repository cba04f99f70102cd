/*
 * Posts a sample RevisionManifest for the project, logging each sample's name, size in whole
 * kilobytes and absolute path first. The isLastSet flag is passed to the API, and the returned
 * samples and HTTP status are stored as a ManifestUploadResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
	public class UploadRevisionManifestCommand
		: UploadRevisionManifestCommandBase<Sample, ManifestUploadResult>
	{
		protected readonly RevisionManifest _manifest;
		/// <summary>
		/// Passed unchanged to PostRevisionSampleManifestAsync; what it means is decided by the API
		/// client.
		/// </summary>
		private readonly bool _isLastSet;

		public UploadRevisionManifestCommand(Guid projectUuid, RevisionManifest manifest, IApiClient client, bool isLastSet)
			: base(client, projectUuid)
		{
			_isLastSet = isLastSet;
			_manifest = manifest;
		}

		protected override async Task<ApiResponse<List<Sample>>> PostManifestAsync(IApiClient client)
		{
			Log.DebugFormat("Posting {0} revision manifest with: {1}", _logId,
				string.Join(",", _manifest.Samples.Select(s => string.Format("{0} {1}kb at {2}",
					s.File_Name,
					s.File_Size/1024,
					s.Absolute_Path
					))));
			var response = await client.PostRevisionSampleManifestAsync(_projectUuid, _manifest, _isLastSet);
			// Assigned before the base class throws on failure, so callers can still read the HTTP
			// status.
			Result = new ManifestUploadResult(response.Data, response.GetHttpStatus());
			return response;
		}
	}
}
