using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Jalsatro.Commands
{
    [Serializable]
    [DataContract]
    [DebuggerDisplay("Download: {LocalPath}")]
    public class DownloadOperation : NetworkOperationData
    {
        /// <summary>
        /// These properties carry no DataMember, so they are not part of the data contract.
        /// </summary>
        public string LocalPath { get; set; }
        public string Url { get; set; }
        public string FileHash { get; set; }
        /// <summary>
        /// Denotes content should be decoded during the download process. Currently encoded with base64 and gzip
        /// </summary>
        public string EncodingName { get; set; }

        /// <summary>
        /// If the format is different than the currently encoded content, ie: original vs decoded, specifies the encoding name for the content after decoding.
        /// </summary>
        public string DecodedFormat { get; set; }

        /// <summary>
        /// If the current encodedFormat isn't the original, this property specifies the MD5 hash for that format.
        /// FileHash specifiesthe MD5 hash for the original encoding.
        /// </summary>
        public string DecodedHash { get; set; }

        /// <summary>
        /// SharedAccessSignature data
        /// </summary>
        public string SasId { get; set; }

        public override string ToString()
        {
            // May be null when no local path has been set.
            return LocalPath;
        }
    }
}
