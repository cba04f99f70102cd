/*
 * Lets the sample processor treat files that exist only by name as present. Paths registered
 * through AddVirtualFile count as existing, and their drive roots join the ready drives. Sizes are
 * random, and hashes and SAS ids are random hex strings, each cached per path so repeated lookups
 * agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.WinClient.Business.Samples;

namespace Jalsatro.WinClient.Business.Simulation
{
    public class SimulationSampleProcessor : SampleProcessor
    {
        private readonly List<string> _virtualFiles = new List<string>();

        public SimulationSampleProcessor(string projectFilePath)
            : base(projectFilePath)
        { }

        protected override bool FileExists(string fullPath)
        {
            // Stored paths are lowercase with backslashes, so the lookup lowercases fullPath to
            // match before falling back to the real disk.
            return _virtualFiles.Contains(fullPath.ToLower()) || base.FileExists(fullPath);
        }

        protected override IEnumerable<DriveInfo> GetReadyDrives()
        {
            // Each distinct root of a virtual path, such as Q:\ from Q:\temp\samples\a.mp3,
            // becomes a DriveInfo, so that drive counts as ready.
            return base.GetReadyDrives().Union(_virtualFiles.Select(Path.GetPathRoot).Distinct().Select(s => new DriveInfo(s)));
        }

        public void AddVirtualFile(string filePath) 
        {
            _virtualFiles.Add(filePath.Replace('/', '\\').ToLower());
        }

        protected override long GetFileSize(string fullPath)
        {
            // The path is ignored: GetSize(1.0, true) draws 75 to 124 units of 1500 bytes, which
            // is 112,500 to 186,000 bytes.
            return SimulationUtils.GetSize(1.0d, true);
        }

        private Random _rand = new Random();
        private Dictionary<string, string> _hashes = new Dictionary<string, string>();

        protected override string GetHash(string fullPath)
        {
            if (_hashes.ContainsKey(fullPath))
                return _hashes[fullPath];

            var hash = GetRandomHexId();

            _hashes[fullPath] = hash;
            return hash;
        }

        Dictionary<string, string> _sases = new Dictionary<string, string>();

        protected override async Task<string> GetSasId(string fullPath)
        {
            if (_sases.ContainsKey(fullPath))
                return _sases[fullPath];

            var sas = "a-" + GetRandomHexId();

            _sases[fullPath] = sas;
            return sas;
        }

        private static string GetRandomHexId()
        {
            // Two GUIDs with the hyphens removed give 64 lowercase hex characters.
            return string.Format("{0}{1}", Guid.NewGuid(), Guid.NewGuid()).ToLower().Replace("-", string.Empty);
        }
    }
}
