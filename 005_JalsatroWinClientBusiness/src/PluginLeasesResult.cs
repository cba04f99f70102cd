/*
 * Holds the outcome of a plugin leases request: the PluginLeases data plus the optional HTTP
 * status code, which is handed to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class PluginLeasesResult : NetworkOperationResult
    {
        public PluginLeases PluginLeases { get; private set; }

        public PluginLeasesResult(PluginLeases data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            PluginLeases = data;
        }
    }
}
