/*
 * Holds the outcome of a sample download: the PremiumSampleParent received plus the optional HTTP
 * status code, which is handed to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class DownloadSampleResult : NetworkOperationResult
    {
        public PremiumSampleParent Details { get; private set; }

        public DownloadSampleResult(PremiumSampleParent data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            Details = data;
        }
    }
}
