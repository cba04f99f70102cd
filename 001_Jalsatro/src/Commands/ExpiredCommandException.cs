using System;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Thrown by a command whose data (such as a signed download URL) has expired.
    /// </summary>
    public class ExpiredCommandException : Exception
    {
        public ExpiredCommandException() : base("The command has expired.")
        {
        }
    }
}
