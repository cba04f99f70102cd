/*
 * Carries the result of a login: a success flag and message, the token, the user identity fields
 * and a password reset link.
 */
namespace Jalsatro.Api.Models
{
    public class Authentication
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string AuthToken { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string UserChannel { get; set; }
        public string SubKey { get; set; }
        public long Id { get; set; }
        public string PasswordResetUrl { get; set; }
    }
}
