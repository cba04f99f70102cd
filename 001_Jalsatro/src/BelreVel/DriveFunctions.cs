using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelreVel
{
    public static class DriveFunctions
    {
        /// <summary>
        /// The fixed drives of this machine that are ready to be read.
        /// </summary>
        public static IEnumerable<DriveInfo> GetReadyLocalDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList();
        }
    }
}
