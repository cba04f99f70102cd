/*
 * Shared flow for posting a revision manifest. ExecuteAsync calls the subclass's PostManifestAsync
 * with the client given at construction, then throws if the response did not succeed. The base
 * class never sets Result; each subclass fills it from its own response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business.Commands
{
	public abstract class UploadRevisionManifestCommandBase<TData, TResult> 
		: SimpleCommandBase, ICommandResult<TResult> where TData : SupportingDataFile where TResult : ManifestUploadResultBase<TData>
	{
		private readonly IApiClient _client;
		
		protected readonly Guid _projectUuid;

		public TResult Result { get; protected set; }

		/// <summary>
		/// Implementations must set Result themselves, before returning, for the result to be
		/// available even when ExecuteAsync then throws.
		/// </summary>
		protected abstract Task<ApiResponse<List<TData>>> PostManifestAsync(IApiClient client);

		public override TransferDirection Direction { get { return TransferDirection.Upload; } }

		protected UploadRevisionManifestCommandBase(IApiClient client, Guid projectUuid)
		{
			_client = client;
			_projectUuid = projectUuid;
			LogHelper.AppEventDetail(Log, "Created for {0} as {1}", _projectUuid, _logId);
		}

		public override async Task ExecuteAsync()
		{
			var response = await PostManifestAsync(_client);
			response.ThrowIfNotSucceeded();
		}

		public override string ToString()
		{
			return string.Format("UploadManifest {1}: {0}", _projectUuid, _logId);
		}
	}
}
