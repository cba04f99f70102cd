/*
 * Gives a display name for a user who may be missing: the Username, or the literal "N/A" when the
 * user is null.
 */
using System.Runtime.Remoting.Messaging;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.Extensions
{
    internal static class HelperExtensions
    {
        public static string GetUsername(this User user)
        {
            if (user == null)
            {
                return "N/A";
            }

            return user.Username;
        }
    }
}
