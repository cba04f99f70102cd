using System;
using System.Collections.Generic;

namespace Jalsatro
{
    /// <summary>
    /// The signed-in user as returned by a login; persisted with the application state.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public string Token { get; set; }
        public string SubKey { get; set; }
        public string UserChannel { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public long Id { get; set; }

        /// <summary>
        /// Valid once every field the token header and the user channel depend on is present.
        /// </summary>
        public static bool UserAuthenticationIsValid(UserInfo userInfo)
        {
            foreach (var missing in GetMissingAuthenticationFields(userInfo))
                return false;
            return true;
        }

        public static IEnumerable<string> GetMissingAuthenticationFields(UserInfo userInfo)
        {
            if (userInfo == null)
            {
                yield return nameof(UserInfo);
                yield break;
            }
            if (string.IsNullOrEmpty(userInfo.Token)) yield return nameof(Token);
            if (string.IsNullOrEmpty(userInfo.SubKey)) yield return nameof(SubKey);
            if (string.IsNullOrEmpty(userInfo.UserChannel)) yield return nameof(UserChannel);
            if (string.IsNullOrEmpty(userInfo.UserName)) yield return nameof(UserName);
            if (userInfo.Id <= 0) yield return nameof(Id);
        }
    }
}
