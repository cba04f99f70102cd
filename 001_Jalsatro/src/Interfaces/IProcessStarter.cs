namespace Jalsatro.Interfaces
{
    /// <summary>
    /// An interface for starting processes.
    /// </summary>
    public interface IProcessStarter
    {
        /// <summary>
        /// Returns an int for the started process.
        /// </summary>
        int StartProcess(string filePath);
    }
}
