/*
 * Uploads an FL Studio project file. It then rewrites the AbsolutePath of each dependency the
 * server returns, in place, so that special-folder keys and environment variables become local
 * paths before the caller sees the response.
 */
using System;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using static Jalsatro.Extensions.ExternalProcess;

namespace Jalsatro.WinClient.Business.Commands
{
	public class UploadFlpFileCommand
		: UploadSessionFileCommandBase
	{
		public UploadFlpFileCommand(string localPath, string relativePath, PersistedRevision revision, IApiClient apiClient)
			: base(AudioProjectType.FlStudio, localPath, relativePath, revision, apiClient)
		{

		}

		protected override async Task<ApiResponse<SessionUploadResponse>> UploadProject()
		{
			var response = await ApiClient.PostFlpFileAsync(LocalPath, RelativePath, Revision, GetFileTimeout());

			if (response.Data != null && response.Data.Dependencies != null)
			{
				foreach (var i in response.Data.Dependencies)
				{
					var sample = i.Value;
					string sampleUnixPath = sample.AbsolutePath;

					foreach (var undoSpecialFolder in FlStudio.GetSpecialFolders())
					{
						// A path starting with a special-folder key has that key replaced by the
						// folder's value. If the key is followed by a backslash, the value's
						// trailing backslash is trimmed so the separator is not doubled.
						if (sampleUnixPath.StartsWith(undoSpecialFolder.Key))
						{
							string replace = undoSpecialFolder.Value;
							if (sample.AbsolutePath.Contains(string.Format(@"{0}\", undoSpecialFolder.Key)))
							{
								replace = replace.TrimEnd(new[] { '\\' });
							}
							// Replace swaps every occurrence of the key, not just the prefix, and
							// always works from the path as it was before this loop.
							sample.AbsolutePath = sampleUnixPath.Replace(undoSpecialFolder.Key, replace);
						}
					}

					sampleUnixPath = sample.AbsolutePath;
					// Paths that still start with % are expanded against this process's
					// environment variables.
					if (sampleUnixPath.StartsWith("%"))
					{
						sample.AbsolutePath = Environment.ExpandEnvironmentVariables(sampleUnixPath);
					}
				}
			}
			return response;
		}
	}
}
