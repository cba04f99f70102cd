using System.Diagnostics;
using System.Net;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Result of a network command: the HTTP status received and the command's final status.
    /// </summary>
    [DebuggerDisplay("{Status} {StatusCode}")]
    public class NetworkOperationResult
    {
        public NetworkOperationResult(HttpStatusCode? statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode? StatusCode { get; }

        public CompletionStatus Status { get; private set; }

        public void SetFinalStatus(CompletionStatus status)
        {
            Status = status;
        }
    }
}
