/*
 * Holds the outcome of a project download: the ProjectDetails received plus the optional HTTP
 * status code, which is handed to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class DownloadProjectResult : NetworkOperationResult
    {
        public ProjectDetails Details { get; private set; }

        public DownloadProjectResult(ProjectDetails data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            Details = data;
        }
    }
}
