using System.Collections.Generic;
using BelreVel;

namespace Jalsatro.Tests
{
    /// <summary>
    /// Runs BelreVel.exe as the app does and collects its standard output lines.
    /// </summary>
    internal static class Utility
    {
        public static List<string> Run(string args)
        {
            var lines = new List<string>();
            using (var process = ExternalFunctions.CreateUtilityProcess(args))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lines.Add(line);
                process.WaitForExit();
            }
            return lines;
        }
    }
}
