/*
 * Keeps one process-wide list of ResumableAwsTransferUtility instances, so that repeated upload
 * attempts for the same file, bucket, object path and credentials reuse one utility and can resume
 * its parts. GetTransferUtility adds an instance on the first request, and ReleaseUtility removes
 * and disposes every matching instance.
 */
using System.Collections.Generic;
using System.Linq;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
    public class AwsTransferFactory
    {
        /// <summary>
        /// Shared by all callers; an entry stays here until ReleaseUtility removes it.
        /// </summary>
        private static readonly List<ResumableAwsTransferUtility> _activeTransfers = new List<ResumableAwsTransferUtility>();

        public static ResumableAwsTransferUtility GetTransferUtility(AwsUpload s3Data, string fileToUploadPath)
        {
            var utility = _activeTransfers.FirstOrDefault(t => t.Matches(s3Data, fileToUploadPath));
            if (utility == null)
            {
                utility = new ResumableAwsTransferUtility(s3Data, fileToUploadPath);
                _activeTransfers.Add(utility);
            }
            return utility;
        }

        public static void ReleaseUtility(UploadSampleData sample)
        {
            ReleaseUtility(sample.AwsData, sample.FileToUploadPath);
        }

        public static void ReleaseUtility(AwsUpload s3Data, string fileToUploadPath)
        {
            // ToList takes a snapshot of the matches, so removing from the list inside the loop
            // does not break the enumeration. Dispose errors are swallowed, so each remaining
            // match is still released.
            foreach (var utility in _activeTransfers.Where(t => t.Matches(s3Data, fileToUploadPath)).ToList())
            {
                _activeTransfers.Remove(utility);

                try
                {
                    utility.Dispose();
                }
                catch (System.Exception)
                {
                    
                }
            }
        }
    }
}
