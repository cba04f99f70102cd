using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalsatro.WinClient.Utility
{
    /// <summary>
    /// Remembers, in the settings folder, the day each named operation last ran.
    /// </summary>
    public static class DailyOperationTracker
    {
        private static readonly string TrackerFile = Path.Combine(JalsatroDirectory.SettingsFolderPath, "daily-operations.txt");

        /// <summary>
        /// True if the operation already ran today; otherwise records today and returns false.
        /// </summary>
        public static bool CheckRunToday(string operation)
        {
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            var runs = File.Exists(TrackerFile)
                ? File.ReadAllLines(TrackerFile).Select(l => l.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
            string lastRun;
            if (runs.TryGetValue(operation, out lastRun) && lastRun == today)
                return true;
            runs[operation] = today;
            Directory.CreateDirectory(JalsatroDirectory.SettingsFolderPath);
            File.WriteAllLines(TrackerFile, runs.Select(r => r.Key + "=" + r.Value));
            return false;
        }
    }
}
