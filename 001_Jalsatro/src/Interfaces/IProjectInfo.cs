/*
 * Settable project path, collaboration flag and username.
 */
namespace Jalsatro.Interfaces
{
    public interface IProjectInfo
    {
        string Path { get; set; }
        bool Collaboration { get; set; }
        string Username { get; set; }
    }
}
