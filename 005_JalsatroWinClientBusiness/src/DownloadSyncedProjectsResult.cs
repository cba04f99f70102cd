/*
 * Holds the outcome of fetching synced projects: the SyncedProjects data plus the optional HTTP
 * status code, which is handed to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class DownloadSyncedProjectsResult : NetworkOperationResult
    {
        public SyncedProjects SyncedProjects { get; private set; }

        public DownloadSyncedProjectsResult(SyncedProjects data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            SyncedProjects = data;
        }
    }
}
