/*
 * Read-only description of a sample to send: local, absolute, relative and S3 paths, name, size,
 * hash, sample rate, duration, SasId and metadata text.
 */
using Jalsatro.Interfaces;

namespace Jalsatro.Interfaces
{
    public interface ISampleSend
    {
        string LocalPath { get; }
        string AbsolutePath { get; }
        string RelativePath { get; }
        long FileSize { get; }
        string FileName { get; }
        string FileHash { get; }
        int SampleRate { get; }
        string SasId { get; }
        string Metadata { get; }
        long Duration { get; }
        string S3Path { get; }
    }
}
