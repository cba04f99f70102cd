/*
 * Settable record of a sample's URL, path, SasId, file hash and file size.
 */
namespace Jalsatro.Interfaces
{
    public interface IPremiumSample
    {
        string Url { get; set; }
        string Path { get; set; }
        string SasId { get; set; }
        string FileHash { get; set; }
        long FileSize { get; set; }
    }
}
