/*
 * Tallies the disk space that pending work will need on each drive root and compares those totals
 * with free space. Each instance adds itself to a static list when created and leaves it on
 * Dispose. Totals are summed across every registered instance, so one check also counts the
 * others' demands. Paths are reduced to their root with Directory.GetDirectoryRoot before they are
 * used as keys.
 */
namespace Jalsatro
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class LocalDiskSpace : IDisposable
    {
        private readonly Dictionary<string, long> _requiredSpace = new Dictionary<string, long>();

        private static readonly List<LocalDiskSpace> _activeChecks = new List<LocalDiskSpace>();

        public const long MegaByte = 1048576;
        /// <summary>
        /// 100 × 1,048,576 = 104,857,600 bytes.
        /// </summary>
        public const long DiskWarningThreshold = MegaByte * 100;

        public LocalDiskSpace()
        {
            _activeChecks.Add(this);
        }

        public static Dictionary<string, long> AllRequiredDriveSpace()
        {
            var dic = new Dictionary<string, long>();
            // For example, one instance needing 500 bytes on C:\ and another needing 300 bytes
            // gives 800 for C:\.
            foreach (var active in _activeChecks)
            {
                foreach (var kvp in active._requiredSpace)
                {
                    if (!dic.ContainsKey(kvp.Key))
                    {
                        dic.Add(kvp.Key, 0);
                    }
                    dic[kvp.Key] += kvp.Value;
                }
            }
            return dic;
        }

        public static long GetAvailableDriveSpace(string path)
        {
            try
            {
                var driveLetter = new DriveInfo(Directory.GetDirectoryRoot(path));
                return driveLetter.AvailableFreeSpace;
            }
            catch (Exception)
            {
                // Any failure is treated as unlimited space, so CheckSpace passes and the drive is
                // never flagged.
                return long.MaxValue;
            }
        }

        public static bool CheckSpace(string path, long neededBytes)
        {
            // Strictly greater: free space exactly equal to the need counts as insufficient.
            return GetAvailableDriveSpace(path) > neededBytes;
        }

        public static long GetFolderTotalBytes(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return 0;
            }
            
            var info = new DirectoryInfo(folderPath);
            // Sums the length of every file in all subfolders; a folder with no files gives 0.
            return info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
        }

        /// <summary>
        /// For each drive currently checked on by all instances of this class, determine the sum of requested space.
        /// Then return a list of DriveInfos for those instances where sufficient space is not available.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<DriveInfo> GetOverCapacityDrives()
        {
            // An instance with no requirements of its own reports nothing, even when other
            // instances overcommit a drive.
            if (!_requiredSpace.Any())
            {
                return new DriveInfo[0];
            }

            // The query is deferred, so totals and free space are read when the result is
            // enumerated, not when this method returns.
            return AllRequiredDriveSpace()
                .Where(kvp => !CheckSpace(kvp.Key, kvp.Value))
                .Select(kvp =>
                    {
                        try
                        {
                            return new DriveInfo(kvp.Key);
                        }
                        catch (Exception)
                        {
                            // Roots that DriveInfo rejects are left out of the result.
                            return null;
                        }
                    }
                )
                .Where(d => d != null);
        }

        /// <summary>
        /// Returns how much more space is needed at this path than is currently available.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public long GetSizeDiffForDrive(string path)
        {
            var totalSpaceNeeded = GetSizeForDrive(path);
            var availableDriveSpace = GetAvailableDriveSpace(path);

            // Positive means a shortfall and negative means spare space. Needing 5 GB with 3 GB
            // free gives 2 GB. A failed free-space lookup returns long.MaxValue, which makes the
            // result hugely negative.
            return totalSpaceNeeded - availableDriveSpace;
        }

        public long GetSizeForDrive(string path)
        {
            var drive = Directory.GetDirectoryRoot(path);
            // Returns 0 when no instance tracks this root; keys are compared ordinally.
            return AllRequiredDriveSpace().Where(kvp => kvp.Key == drive).Select(kvp => kvp.Value).FirstOrDefault();
        }

        public void AddBytesToCheck(string path, long neededBytes)
        {
            var drive = Directory.GetDirectoryRoot(path);
            if (this._requiredSpace.ContainsKey(drive))
            {
                // Adding 200 and then 300 for paths on the same root leaves 500.
                this._requiredSpace[drive] += neededBytes;
            }
            else
            {
                this._requiredSpace.Add(drive, neededBytes);
            }
        }

        public void RemoveCheckSize(string path, long usedBytes)
        {
            var drive = Directory.GetDirectoryRoot(path);
            if (this._requiredSpace.ContainsKey(drive))
            {
                // An untracked drive is ignored. A tracked one keeps its entry even when the total
                // reaches zero or below.
                this._requiredSpace[drive] -= usedBytes;
            }
        }

        public void Clear()
        {
            this._requiredSpace.Clear();
        }

        public void Dispose()
        {
            // Only unregisters from the shared list; this instance's own requirements are left in
            // place.
            _activeChecks.Remove(this);
        }
    }
}
