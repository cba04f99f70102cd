/*
 * Short-lived S3 upload credentials, their expiry time, and the target bucket and path, as
 * returned by PostSampleChunkedAsync.
 */
using System;

namespace Jalsatro.Api.Models
{
    public class AwsUpload
    {
        public DateTime AwsExpiration { get; set; }
        public string AwsKey { get; set; }
        public string AwsSecret { get; set; }
        public string AwsToken { get; set; }
        public string S3Bucket { get; set; }
        public string S3Path { get; set; }
    }
}
