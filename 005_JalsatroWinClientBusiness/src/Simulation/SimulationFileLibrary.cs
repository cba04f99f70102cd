/*
 * Builds a fixed pool of throwaway temporary files for simulated runs and hands them out at
 * random. The static constructor runs once, on first use of the class, and writes 27 files whose
 * sizes are drawn at random around each scale. GetSampleFile picks from the whole pool and
 * GetSessionFile only from files under 1000 bytes. A separate list tracks expired urls, and each
 * Expire call is used up by one IsExpired check.
 */
#pragma warning disable 1591

namespace Jalsatro.WinClient.Business.Simulation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Provides access to anonymous temporary files for testing.
    /// </summary>
    public static class SimulationFileLibrary
    {
        private static readonly Random _rand;
        private static readonly List<string> _files;
        private static readonly List<string> _expired;

        static SimulationFileLibrary()
        {
            _rand = new Random();
            _files = new List<string>();
            _expired = new List<string>();

            CreateFile(0.5);
            CreateFile(100);
            CreateFile(5);

            CreateFile(40);
            CreateFile(4);
            CreateFile(20);
            CreateFile(0.3);
            CreateFile(15);
            CreateFile(25);
            CreateFile(8);
            CreateFile(33);
            CreateFile(0.8);
            CreateFile(0.75);
            CreateFile(0.25);
            CreateFile(11);
            CreateFile(7);
            CreateFile(7.5);
            CreateFile(12);
            CreateFile(3.2);
            CreateFile(2.2);
            CreateFile(4.2);
            CreateFile(2.7);
            CreateFile(3);
            CreateFile(1);
            CreateFile(1.1);
            CreateFile(1.05);
            CreateFile(1.4);
        }

        private static void CreateFile(double scale)
        {
            var size = GetSize(scale);

            CreateDummyFile(size);
        }

        private static void CreateDummyFile(long size)
        {
            var file = Path.GetTempFileName();

            var data = new byte[size];
            var label = Encoding.ASCII.GetBytes("This file is " + size + " bytes");
            // The ASCII label overwrites the start of the zero-filled buffer. The smallest
            // possible size, 190 bytes, is longer than the label.
            for (var i = 0; i < label.Length; i++) data[i] = label[i];

            File.WriteAllBytes(file, data);

            _files.Add(file);
        }

        public static string GetSampleFile()
        {
            var idx = _rand.Next(_files.Count);
            return _files[idx];
        }

        public static string GetSessionFile()
        {
            // Small files always exist. Scales 0.25 to 0.8 give at most 990 bytes, so the random
            // pick never runs on an empty set.
            var small = _files.Where(s => new FileInfo(s).Length < 1000);
            var idx = _rand.Next(small.Count());
            return small.ElementAt(idx);
        }

        private static long GetSize(double targetMegs)
        {
            // Size is scale × 750 to scale × 1250 bytes in steps of 10. For scale 1, Next(75, 125)
            // returns 75 to 124, giving 750 to 1240 bytes. For scale 0.25, the bounds are 19 and
            // 32, giving 190 to 310 bytes.
            var minRange = (int)Math.Ceiling(targetMegs * 75);
            var maxRange = (int)Math.Ceiling(targetMegs * 125);

            return _rand.Next(minRange, maxRange) * 10L;
        }

        public static void Expire(string url)
        {
            _expired.Add(url);
        }

        public static bool IsExpired(string url)
        {
            // Remove both tests and consumes the entry, so one Expire call makes IsExpired return
            // true once.
            return _expired.Remove(url);
        }
    }
}
