using System.Diagnostics;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    /// <summary>
    /// Represents the abstraction of the runtime starting an external process.
    /// </summary>
    public class ProcessStarter : IProcessStarter
    {
        /// <summary>
        /// Starts the specified file path.
        /// </summary>
        /// <param name="filePath">The file path of the item to start.</param>
        /// <returns>The process ID of the program started.</returns>
        public int StartProcess(string filePath)
        {
            using (var process = new Process())
            {
                // UseShellExecute opens documents and audio files with their associated program,
                // not only executables.
                var startInfo = new ProcessStartInfo(filePath) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal };
                process.StartInfo = startInfo;
                process.Start();
                try
                {
                    // Id throws when no new process was started, for example when the shell handed
                    // the file to an existing one; -1 is returned then.
                    return process.Id;
                }
                catch
                {
                    return -1;
                }
            }
        }
    }
}
