using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalsatro.WinClient.Business.Processes
{
    /// <summary>
    /// The bytes transferred by a process at a moment.
    /// </summary>
    public class DataRateSample
    {
        public DataRateSample(DateTime time, double bytes)
        {
            Time = time;
            Bytes = bytes;
        }

        public DateTime Time { get; }

        public double Bytes { get; }
    }

    public static class DataRateSampleExtensions
    {
        /// <summary>
        /// Bytes per second between the oldest and the newest sample; -1 while that cannot be told.
        /// </summary>
        public static double GetCurrentTransferRate(this IEnumerable<DataRateSample> samples)
        {
            var ordered = samples.OrderBy(s => s.Time).ToList();
            if (ordered.Count < 2) return -1;
            var seconds = (ordered.Last().Time - ordered.First().Time).TotalSeconds;
            return seconds > 0 ? (ordered.Last().Bytes - ordered.First().Bytes) / seconds : -1;
        }
    }
}
