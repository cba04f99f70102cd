/*
 * Subclass of WebException carrying a settable WrappedWebResponse that hides the base Response.
 */
using System.Net;

namespace Jalsatro
{
    public class TestWebException : WebException
    {
        public WrappedWebResponse Response { get; set; }
    }
}
