/*
 * Holds the outcome of a session upload: the server's response, a settable flag for a deleted
 * project, and a check for a 500 status.
 */
using System.Diagnostics;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business
{
    [DebuggerDisplay("Up Result: {Status} {StatusCode}")]
    public class SessionUploadResult : NetworkOperationResult
    {
        public SessionUploadResponse Data { get; private set; }

        public bool ProjectDeleted { get; set; }

        public SessionUploadResult(SessionUploadResponse data, HttpStatusCode? statusCode = null)
            : base(statusCode)
        {
            Data = data;
        }

        public bool IsServerError
        {
            // True only for 500; any other server error status yields false.
            get { return StatusCode == HttpStatusCode.InternalServerError; }
        }
    }
}
