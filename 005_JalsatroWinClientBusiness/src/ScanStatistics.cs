/*
 * Holds scan progress data: an immutable status snapshot for reporting, and a mutable statistics
 * object. The statistics object records drives, totals and timing from its construction until
 * Finish is called.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.WinClient.Business
{
    public struct ScanStatusUpdate
    {
        public int ScannedCount { get; }

        public double CompletionPercentage { get; }

        public string CurrentFile { get; }

        public int ProjectsFound { get; }

        public ScanStatusUpdate(int scannedCount, double completionPercentage, string currentFile, int projectsFound)
        {
            ScannedCount = scannedCount;
            CompletionPercentage = completionPercentage;
            // A null file name is stored as an empty string, so CurrentFile is never null.
            CurrentFile = currentFile ?? string.Empty;
            ProjectsFound = projectsFound;
        }

        /// <summary>
        /// Uses -1 as the scanned count, so it can be told apart from a snapshot with zero files
        /// scanned.
        /// </summary>
        public static readonly ScanStatusUpdate Reset = new ScanStatusUpdate(-1, 0, string.Empty, 0);
    }

    public class ScanStatistics
    {
        /// <summary>
        /// Taken when the object is constructed.
        /// </summary>
        public DateTime StartTime { get; } = DateTime.Now;

        public DateTime EndTime { get; private set; } = DateTime.MinValue;

        private readonly List<string> _drivesScanned = new List<string>();

        public IEnumerable<string> DrivesScanned => _drivesScanned;

        public int ProjectsFound { get; set; } = 0;

        public int FilesScanned { get; private set; } = 0;

        public long BytesScanned { get; private set; } = 0L;

        public TimeSpan RunDuration
        {
            get
            {
                // Reports zero until Finish sets EndTime, then the span from construction to
                // Finish.
                if (EndTime == DateTime.MinValue)
                {
                    return TimeSpan.Zero;
                }

                return EndTime - StartTime;
            }
        }

        public void AddDrive(string driveRoot) => _drivesScanned.Add(driveRoot);

        /// <summary>
        /// Both updates replace the total instead of adding to it, so callers pass running totals.
        /// </summary>
        public void UpdateFilesScanned(int totalCount) => FilesScanned = totalCount;

        public void UpdateBytesScanned(long totalBytes) => BytesScanned = totalBytes;

        public void Finish() => EndTime = DateTime.Now;        
    }
}
