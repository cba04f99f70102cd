/*
 * Holds the outcome of a file download: the downloaded TempFile plus the optional HTTP status
 * code, which is passed on to NetworkOperationResult.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Commands;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Dn Result: {Status} {StatusCode}")]
    public class DownloadOperationResult : NetworkOperationResult
    {
        public TempFile DownloadedFile { get; private set; }

        public DownloadOperationResult(TempFile data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            DownloadedFile = data;
        }
    }
}
