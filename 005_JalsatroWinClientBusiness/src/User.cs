/*
 * Holds a user's numeric id, username, bio, avatar URL, location and email.
 */
namespace Jalsatro.WinClient.Business
{
    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Bio { get; set; }
        public string AvatarUrl { get; set; }
        public string Location { get; set; }
        public string Email { get; set; }
    }
}
