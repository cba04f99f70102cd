/*
 * Parses one scan result from text fields in a fixed order: operation type, encoded path, file
 * time, file count and byte count.
 */
using System.Collections.Generic;
using System.Linq;
using BelreVel;

namespace Jalsatro.WinClient.Business
{
    public struct ScanSearchResult
    {
        public string OperationType { get; }

        public long? FileTime { get; }

        public string FullPath { get; }

        public int? FileCount { get; }

        public long? ByteCount { get; }

        public bool IsValid { get; }

        public ScanSearchResult(IEnumerable<string> dataParts) : this()
        {
            // Null or empty input leaves IsValid false and every other property null.
            if (dataParts == null || !dataParts.Any())
            {
                return;
            }

            // Any non-empty input counts as valid; missing or unparsable later fields just stay
            // null.
            IsValid = true;

            OperationType = dataParts.ElementAtOrDefault(0);

            var bytes = dataParts.ElementAtOrDefault(1);
            if (!string.IsNullOrWhiteSpace(bytes))
            {
                // The path field is decoded with ByteArrayStringToString; a blank field leaves
                // FullPath null.
                FullPath = bytes.ByteArrayStringToString();
            }

            long fileTime;
            if (long.TryParse(dataParts.ElementAtOrDefault(2), out fileTime))
            {
                FileTime = fileTime;
            }

            int fileCount;
            if (int.TryParse(dataParts.ElementAtOrDefault(3), out fileCount))
            {
                FileCount = fileCount;
            }

            long byteCount;
            if (long.TryParse(dataParts.ElementAtOrDefault(4), out byteCount))
            {
                ByteCount = byteCount;
            }
        }
    }
}
