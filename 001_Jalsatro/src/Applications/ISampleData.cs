/*
 * Read-only description of a sample file: its absolute and relative paths, size, name and hash.
 */
namespace Jalsatro.Applications
{
    public interface ISampleData
    {
        string Absolute_Path { get; }
        string Relative_Path { get; }
        long File_Size { get; }
        string File_Name { get; }
        string File_Hash { get; }
    }
}
