/*
 * The profile returned by the session calls: numeric id, username, avatar URL, bio and location.
 */
namespace Jalsatro.Api.Models
{
    public class Session
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string AvatarUrl { get; set; }
        public string Bio { get; set; }
        public string Location { get; set; }
    }
}
