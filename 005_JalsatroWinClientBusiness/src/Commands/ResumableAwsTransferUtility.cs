/*
 * Uploads one local file to S3 as a multipart upload that can be resumed. The first Upload call
 * starts the upload and splits the file into parts, and later calls on the same instance skip
 * parts that already have an ETag. Two worker tasks claim unfinished parts from a shared list
 * under _segmentLock, and each failed part is retried until it exceeds MaxRetryCount. After both
 * workers finish, all parts are committed in one request and IsCompleted is set. Dispose aborts an
 * unfinished upload, and AwsTransferFactory calls Matches to find an instance to reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using log4net;
using Jalsatro.Api;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Commands
{
    public class ResumableAwsTransferUtility : IDisposable
    {
        /// <summary>
        /// Temporary key, secret and session token taken from an AwsUpload. Value equality lets
        /// Matches reject a cached utility once different credentials are supplied.
        /// </summary>
        private struct AwsTempCredential
        {
            public string Key { get; set; }
            public string Secret { get; set; }
            public string Token { get; set; }

            public AwsTempCredential(string key, string secret, string token)
            {
                Key = key;
                Secret = secret;
                Token = token;
            }

            public static AwsTempCredential FromUpload(AwsUpload data)
            {
                return new AwsTempCredential(data.AwsKey, data.AwsSecret, data.AwsToken);
            }

            public bool Equals(AwsTempCredential other)
            {
                return String.Equals(Key, other.Key) && String.Equals(Secret, other.Secret) && String.Equals(Token, other.Token);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                return obj is AwsTempCredential && Equals((AwsTempCredential) obj);
            }

            /// <summary>
            /// Combines the three string hashes with the multiplier 397. A null field contributes
            /// 0, which agrees with Equals, because Equals treats two nulls as equal.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = (Key != null ? Key.GetHashCode() : 0);
                    hashCode = (hashCode*397) ^ (Secret != null ? Secret.GetHashCode() : 0);
                    hashCode = (hashCode*397) ^ (Token != null ? Token.GetHashCode() : 0);
                    return hashCode;
                }
            }

            public static bool operator ==(AwsTempCredential left, AwsTempCredential right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(AwsTempCredential left, AwsTempCredential right)
            {
                return !left.Equals(right);
            }
        }

        /// <summary>
        /// One part of the multipart upload: its part number, its byte range in the file, and the
        /// ETag that S3 returned, which marks the part as done.
        /// </summary>
        private class UploadSegment
        {
            public int PartNumber { get; set; }
            public long FilePosition { get; set; }
            public long PartSize { get; set; }
            public PartETag ETag { get; set; }

            public int RetryCount { get; set; }

            public bool Failed
            {
                // With MaxRetryCount at 5, a part counts as failed on its sixth error, when
                // RetryCount reaches 6.
                get { return RetryCount > MaxRetryCount; }
            }

            public bool IsCompleted
            {
                get { return ETag != null; }
            }
        }

        /// <summary>
        /// The default part size is 5 MiB. InitializeSegments reads PartSize, so a different size
        /// has to be set before the first Upload call.
        /// </summary>
        private const long DefaultChunkSize = (5 * 1024 * 1024);
        private const int MaxRetryCount = 5;

        private static readonly ILog Log = LogManager.GetLogger("ResumableAwsTransferUtility");

        /// <summary>
        /// Created lazily by GetS3Client from the credentials captured at construction, then reused
        /// for every request of this upload.
        /// </summary>
        private AmazonS3Client _s3Client;
        private readonly long _contentLength;

        /// <summary>
        /// Bytes uploaded so far. Each Upload call recomputes it from the completed parts, and
        /// OnUploadProgress adds to it under _progressLock.
        /// </summary>
        private long _completedBytes;
        /// <summary>
        /// Id returned by InitiateMultipartUpload; every part upload, the completion request and
        /// the abort refer to it.
        /// </summary>
        private string _uploadId;

        private readonly object _segmentLock = new object();
        private readonly object _progressLock = new object();
        private readonly List<UploadSegment> _segments = new List<UploadSegment>();
        /// <summary>
        /// Parts currently claimed by a worker, so that the other worker picks a different part.
        /// </summary>
        private readonly List<UploadSegment> _running = new List<UploadSegment>();

        private AwsTempCredential _credentials;

        public AwsUpload Settings { get; private set; }
        public string FilePath { get; private set; }
        public long PartSize { get; set; }
        public bool IsCompleted { get; private set; }

        public ResumableAwsTransferUtility(AwsUpload upload, string filePath)
        {
            FilePath = filePath;
            Settings = upload;
            _credentials = AwsTempCredential.FromUpload(Settings);
            // The file length is read once here, and both the part layout and the progress total
            // are computed from it.
            _contentLength = new System.IO.FileInfo(FilePath).Length;
            PartSize = DefaultChunkSize;
        }

        private AmazonS3Client GetS3Client()
        {
            if (_s3Client == null)
            {
                // Session credentials include the temporary token, so this client works only while
                // those credentials are valid. UploadLargeSampleCommand replaces the utility when
                // expiry is near.
                var credential = new SessionAWSCredentials(_credentials.Key, _credentials.Secret, _credentials.Token);
                _s3Client = new AmazonS3Client(credential, new AmazonS3Config { RegionEndpoint = RegionEndpoint.USWest1, UseAccelerateEndpoint = true});
            }
            return _s3Client;
        }

        private static void ValidateResponse(AmazonWebServiceResponse response)
        {
            if (!response.HttpStatusCode.IsSuccess())
            {
                Log.Error("Multi-part upload request failure");
                throw new WebException("AWS multi-part upload error", WebExceptionStatus.ProtocolError);
            }
        }

        private void InitializeSegments()
        {
            var client = GetS3Client();
            var initiate = new InitiateMultipartUploadRequest {BucketName = Settings.S3Bucket, Key = Settings.S3Path};
            var response = client.InitiateMultipartUpload(initiate);
            if (!response.HttpStatusCode.IsSuccess())
            {
                throw new WebException("AWS multi-part initiation error", WebExceptionStatus.ProtocolError);
            }
            
            _uploadId = response.UploadId;

            long pos = 0; int part = 1;
            while (pos < _contentLength)
            {
                var size = PartSize;
                // A part takes all the remaining bytes whenever fewer than two part sizes remain,
                // so no part after the first is smaller than PartSize. With 12 MiB and 5 MiB
                // parts: at 0, 12 MiB remain, which is not under 10, so part 1 is 5 MiB; at 5 MiB,
                // 7 MiB remain, which is under 10, so part 2 takes all 7. A file under 10 MiB
                // gives a single part, and an empty file gives none.
                if (_contentLength - pos < 2 * size)
                {
                    size = _contentLength - pos;
                }

                var chunk = new UploadSegment { PartNumber = part, PartSize = size, FilePosition = pos };
                _segments.Add(chunk);

                pos += size;
                part ++;
            }            
        }

        public async Task Upload(CancellationToken cancel)
        {
            // A completed instance returns at once, so calling Upload again does not repeat the
            // upload.
            if(IsCompleted) return;

            // An empty part list means this is the first call, so the upload is started on S3 and
            // the part list is built.
            if (!_segments.Any())
            {
                lock (_segmentLock)
                {
                    InitializeSegments();
                }
            }
            else
            {
                // We're resuming, so reset any error counters.
                // Some errors may be transient on the client end (like disk-full)
                foreach (var segment in _segments)
                {
                    segment.RetryCount = 0;
                }
            }

            // Override the total size in the case of resumable transfers.
            _completedBytes = _segments.Sum(us => us.IsCompleted ? us.PartSize : 0);

            // The two workers run in parallel. Each keeps claiming parts until none is free or
            // some part has failed for good, so at most two parts upload at once.
            var uploaders = new[]
            {
                Task.Run(() => UploadNextSegment(cancel)),
                Task.Run(() => UploadNextSegment(cancel))
            };

            await Task.WhenAll(uploaders);
            // After a cancellation the workers stop early with parts unfinished, so this throws
            // before the commit; the instance keeps its part list for a later resume.
            cancel.ThrowIfCancellationRequested();

            // This is done sequentially and at the end to ensure better error recovery.
            var complete = new CompleteMultipartUploadRequest
            {
                BucketName = Settings.S3Bucket,
                Key = Settings.S3Path,
                UploadId = _uploadId
            };
            // Parts are committed in the order _segments was built, which is ascending part
            // number.
            complete.AddPartETags(_segments.Select(us => us.ETag));
            var completeResponse = GetS3Client().CompleteMultipartUpload(complete);
            ValidateResponse(completeResponse);


            // Check if we're running in a staging environment
            if (DeploymentDetector.GetDeploymentEnvironment() == "staging")
            {
                // Verify the stored file is what we intended
                var metadataResponse = GetS3Client().GetObjectMetadata(Settings.S3Bucket, Settings.S3Path);
                // The stored object's ETag is compared with the one returned by the completion
                // only when DeploymentDetector reports "staging". A mismatch or a failed lookup
                // throws and leaves IsCompleted false.
                if (!metadataResponse.HttpStatusCode.IsSuccess() || (metadataResponse.ETag != completeResponse.ETag))
                {
                    throw new WebException("AWS multi-part upload failed to place file", WebExceptionStatus.ProtocolError);
                }
            }

            // This is set last, so any earlier throw leaves the instance resumable and makes
            // Dispose abort the upload.
            IsCompleted = true;
        }

        /// <summary>
        /// The object may be stored in a non-US region, the location field contains the correct path to the file.
        /// </summary>
        /// <param name="s3Path">anything.wav</param>
        /// <param name="reportedLocation">https://bucketname.s3-us-west-1.amazonaws.com/anything.wav</param>
        /// <returns>https://bucketname.s3-us-west-1.amazonaws.com/anything.wav</returns>
        public static string BuildApiFileUri(string s3Path, string reportedLocation)
        {
            var baseUri = new Uri(new Uri(reportedLocation, UriKind.Absolute).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped));

            Uri fullPath;
            string stringPath = null;
            if (Uri.TryCreate(baseUri, s3Path, out fullPath))
            {
                stringPath = fullPath.AbsoluteUri;
            }
            return stringPath;
        }

        /// <summary>
        /// Claims the least-retried unfinished part that no worker holds, uploads that byte range
        /// of the file, records its ETag and reports progress, then calls itself to take the next
        /// part. Returns when cancelled, when no part is free, or when any part has failed for
        /// good. It rethrows only the error that makes its own part fail for good.
        /// </summary>
        private void UploadNextSegment(CancellationToken cancel)
        {
            UploadSegment next = null;
            try
            {
                if (cancel.IsCancellationRequested) return;

                // If any segment is permanently failed, stop
                if (_segments.Any(us => us.Failed)) return;

                lock (_segmentLock)
                {
                    // Ordering by RetryCount sends parts with fewer failures first, so a part that
                    // just failed waits behind fresh ones.
                    next = _segments.OrderBy(us => us.RetryCount).FirstOrDefault(us => !us.IsCompleted && !_running.Contains(us));
                    if (next == null)
                    {
                        return;
                    }

                    _running.Add(next);
                }

                var result = GetS3Client().UploadPart(new UploadPartRequest
                {
                    BucketName = Settings.S3Bucket,
                    Key = Settings.S3Path,
                    UploadId = _uploadId,
                    PartNumber = next.PartNumber,
                    PartSize = next.PartSize,
                    FilePosition = next.FilePosition,
                    FilePath = FilePath
                });
                ValidateResponse(result);

                Log.DebugFormat("Completed part {0} of {1}", next.PartNumber, _segments.Count);

                // The ETag is what marks the part as completed, both for the workers and for the
                // byte total that Upload recomputes on resume.
                next.ETag = new PartETag(result.PartNumber, result.ETag);
                OnUploadProgress(next.PartSize);
            }
            catch(Exception)
            {
                next.RetryCount ++;
                if (next.Failed)
                {
                    throw;
                }

                Log.WarnFormat("Segment upload error. Will retry {0} more times.", (MaxRetryCount - next.RetryCount));
            }
            finally
            {
                // The part is released whether it succeeded or failed, so either worker can pick a
                // failed part again.
                if (next != null)
                {
                    lock (_segmentLock)
                    {
                        _running.Remove(next);
                    }
                }
            }

            // Try to find another one and keep going
            UploadNextSegment(cancel);
        }

        public event EventHandler<UploadProgressArgs> UploadProgress;

        /// <summary>
        /// Adds the part's size to the running total and raises UploadProgress with the part's
        /// bytes, the total so far and the file length. This runs on a worker thread, so handlers
        /// run there too.
        /// </summary>
        private void OnUploadProgress(long transferred)
        {
            lock (_progressLock)
            {
                _completedBytes += transferred;
            }

            var args = new UploadProgressArgs(transferred, _completedBytes, _contentLength, FilePath);

            if (UploadProgress != null)
            {
                UploadProgress(this, args);
            }
        }

        /// <summary>
        /// When the upload did not finish, the multipart upload is aborted on S3, which discards
        /// the parts already sent. Abort errors are ignored so that the client is still disposed.
        /// </summary>
        public void Dispose()
        {
            if (!IsCompleted)
            {
                try
                {
                    _s3Client.AbortMultipartUpload(new AbortMultipartUploadRequest
                    {
                        BucketName = Settings.S3Bucket,
                        Key = Settings.S3Path,
                        UploadId = _uploadId
                    });
                } catch(Exception){}
            }

            if (_s3Client != null)
            {
                _s3Client.Dispose();
            }
        }

        public bool Matches(AwsUpload upload, string filePath)
        {
            // A cached utility is reused only when the file path, bucket, object path and
            // temporary credentials are all exactly the same.
            return FilePath == filePath &&
                   _credentials == AwsTempCredential.FromUpload(upload) &&
                   upload.S3Bucket == Settings.S3Bucket &&
                   upload.S3Path == Settings.S3Path;
        }
    }
}
