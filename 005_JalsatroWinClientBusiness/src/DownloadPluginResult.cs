/*
 * Holds the outcome of a plugin download: the Plugin received plus the optional HTTP status code,
 * which is handed to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class DownloadPluginResult : NetworkOperationResult
    {
        public Plugin Plugin { get; private set; }

        public DownloadPluginResult(
            Plugin data,
            HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            Plugin = data;
        }
    }
}
