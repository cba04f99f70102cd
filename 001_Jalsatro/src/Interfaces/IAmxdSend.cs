/*
 * Describes an amxd item to send by its local path, file hash and file size.
 */
namespace Jalsatro.Interfaces
{
    public interface IAmxdSend
    {
        string LocalPath { get; }
        string FileHash { get; }
        long FileSize { get; }
    }
}
