/*
 * Turns WAV and AIFF samples into FLAC files and back, using an external utility process first and
 * a direct call into an unmanaged library when that fails. Both directions submit their work to
 * one static queue shared by every instance. The constructor decides whether a file can be encoded
 * and where the output goes. EncodeSampleFile then copies the source to a temp folder, encodes it
 * and returns the metadata path. DecodeAsync renames the encoded file aside, decodes it back to
 * the original path, checks the result against an expected hash and renames the file back if that
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Jalsatro.Extensions;
using BelreVel;

namespace Jalsatro.WinClient.Business.Samples
{
    public class SampleEncoder
    {
        private static readonly ILog Log = LogManager.GetLogger("SampleEncoder");

        /// <summary>
        /// Static, so encode and decode work from every instance goes through this one queue.
        /// </summary>
        private static readonly AsyncExecutionQueue SasQueue = new AsyncExecutionQueue();

        private readonly string _localPath;
        private readonly string _originalFileName;

        /// <summary>
        /// Stays null unless CanEncode is true; the output keeps the original file name but sits in
        /// the user's dot directory.
        /// </summary>
        public string EncodedFilePath { get; private set; }

        public bool CanEncode { get; private set; }
        
        public SampleEncoder(string localPath, string originalFileName)
        {
            _originalFileName = originalFileName;
            _localPath = localPath;

            // Support is judged from the extension of the local path, while the output name comes
            // from the original file name.
            CanEncode = CheckEncodingSupport(_localPath);

            if (CanEncode)
            {
                EncodedFilePath = GetEncodedFilePath(_originalFileName);
            }
        }

        /// <summary>
        /// The match ignores case, so "take1.WAV" gives ".wav" and passes, while "take1.mp3" fails.
        /// A path with no extension yields an empty string and also fails; null comes back only for
        /// a null path.
        /// </summary>
        public static bool CheckEncodingSupport(string localPath)
        {
            var extension = Path.GetExtension(localPath);

            if (extension == null)
            {
                return false;
            }

            string[] encodingExts = { ".wav", ".aif", ".aiff" };

            if (!encodingExts.Contains(extension.ToLower()))
            {
                return false;
            }

            return true;
        }
        
        private static string GetEncodedFilePath(string decodedFileName)
        {
            return Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), decodedFileName);
        }

        
        /// <summary>
        /// Encode the sample file to FLAC
        /// </summary>
        /// <returns>Metadata file path used for flac overhead</returns>
        public string EncodeSampleFile(CancellationToken token)
        {
            // Callers get null both here and when encoding produced no output file.
            if (!CanEncode)
            {
                return null;
            }

            // The encoder reads from a temp copy under the "Temp" subfolder, not from the user's
            // file.
            string copyDest = Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), "Temp", _originalFileName);

            LogHelper.AppEventDetail(Log, "Copying for encoding {0} to {1}", _localPath, copyDest);

            try
            {
                long sizeFrom = new FileInfo(_localPath).Length;

                // The space check uses the source size; the IOException it raises is caught below
                // like any other copy failure.
                if (!LocalDiskSpace.CheckSpace(copyDest, sizeFrom))
                {
                    throw new IOException(String.Format("Not enough space is available to create temp encoding copy of sample {0} of {1}b", _localPath, sizeFrom));
                }

                DirectoryExtensions.EnsureDirectoryExists(Path.GetDirectoryName(copyDest), false);

                File.Copy(_localPath, copyDest, true);
            }
            catch (Exception exCopy)
            {
                Log.Warn("Failed to create temp copy. Falling back to original for encoding.", exCopy);
                // Any copy failure makes the rest of the method encode the original file in place.
                copyDest = _localPath;
            }

            // For example, "take1.wav" gives "take1.sas" in the dot directory; this path is what a
            // successful call returns.
            string metadataFilePath = Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), Path.GetFileNameWithoutExtension(_originalFileName) + ".sas");
            // For example, "C:\a\b.wav" becomes "C:/a/b.wav"; the same string goes to both the
            // external utility and the library fallback.
            string decodedPath = copyDest.Replace('\\', '/');

            var workTask = SasQueue.Enqueue(c =>
            {
                // Work that was queued but cancelled before it started does nothing.
                if (c.IsCancellationRequested)
                    return;
                
                bool successExec = false;

                try
                {
                    var encodeArgs = ExternalFunctions.GenerateArgsEncode(decodedPath, EncodedFilePath, metadataFilePath);

                    using (var process = ExternalFunctions.CreateUtilityProcess(encodeArgs))
                    {
                        // Cancellation kills the running process; errors are swallowed because the
                        // process may exit at the same moment.
                        c.Register(() =>
                        {
                            try
                            {
                                if (process != null && !process.HasExited)
                                {
                                    process.Kill();
                                }
                            }
                            catch
                            {
                            }
                        });

                        // ReadToEnd returns only once the process closes its error stream, so the
                        // 30-second wait below mostly covers the time after that.
                        string errOutput = process.StandardError.ReadToEnd();

                        // timeout in ms
                        successExec = process.WaitForExit(30000);

                        if (!String.IsNullOrEmpty(errOutput))
                        {
                            Log.ErrorFormat("External encode errors: {0}", errOutput);
                        }

                        // A process still running after the timeout is killed, and successExec
                        // stays false.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }

                        if (c.IsCancellationRequested)
                            return;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Encode " + decodedPath, ex);
                }

                // The library fallback runs after a timeout, a missing output file or a caught
                // exception, unless the work was cancelled.
                if (!successExec || !File.Exists(EncodedFilePath))
                {
                    if (c.IsCancellationRequested)
                        return;

                    // fallback to calling the unmanaged DLL directly
                    LibSasInterop.EncodeRawToFlac(decodedPath, EncodedFilePath, metadataFilePath);
                }
            }, token);

            // Waits at most ten minutes. If that runs out, the method goes on and the file check
            // below decides the result.
            workTask.Wait(TimeSpan.FromMinutes(10));

            // Faults are rethrown as the task's AggregateException, except after cancellation.
            if (workTask.Exception != null && !token.IsCancellationRequested)
            {
                throw workTask.Exception;
            }

            if (!File.Exists(EncodedFilePath))
            {
                return null;
            }

            return metadataFilePath;
        }
        
        /// <summary>
        /// Decodes flac file
        /// </summary>
        private static async Task<bool> DecodeFlacSampleAsync(string encodedFile, string decodedFile, string decodedHash, CancellationToken token)
        {
            LogHelper.AppEventDetail(Log, "Decoding FLAC sample {0} to {1}", encodedFile, decodedFile);

            try
            {
                // Exceptions that escape the queued work, such as a library fallback failure,
                // reach the outer catch and give false.
                await SasQueue.Enqueue(c =>
                {
                    if (c.IsCancellationRequested)
                        return;
                    
                    bool successExec = false;

                    try
                    {
                        var decodeArgs = ExternalFunctions.GenerateArgsDecode(encodedFile, decodedFile);

                        using (var process = ExternalFunctions.CreateUtilityProcess(decodeArgs))
                        {
                            c.Register(() =>
                            {
                                try
                                {
                                    if (process != null && !process.HasExited)
                                    {
                                        process.Kill();
                                    }
                                }
                                catch
                                {
                                }
                            });

                            string errOutput = process.StandardError.ReadToEnd();

                            // timeout in ms
                            successExec = process.WaitForExit(30000);

                            if (!String.IsNullOrEmpty(errOutput))
                            {
                                // Only the first 200 characters of the error output are logged.
                                Log.ErrorFormat("External decode errors: {0}", errOutput.Substring(0, Math.Min(200, errOutput.Length)));
                            }

                            if (!process.HasExited)
                            {
                                process.Kill();
                            }

                            if (c.IsCancellationRequested)
                                return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(Log, "Decode " + encodedFile, ex);
                    }

                    if (!successExec || !File.Exists(decodedFile))
                    {
                        if (c.IsCancellationRequested)
                            return;

                        // fallback to calling the unmanaged DLL directly
                        LibSasInterop.DecodeFromFlac(encodedFile, decodedFile);
                    }
                }, token);

            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Decode sample", ex);
                return false;
            }

            bool createdFile = false;

            // After cancellation the result is false, even if a decoded file exists.
            if (token.IsCancellationRequested)
                return createdFile;

            try
            {
                // Success means the decoded file exists and, when a hash is given, its SAS id
                // equals "a-" plus that hash; for hash "abc" the id must be "a-abc".
                createdFile = File.Exists(decodedFile) && (String.IsNullOrEmpty(decodedHash) || await decodedFile.GetFileSasIdAsync() == "a-" + decodedHash);

                if (createdFile)
                {
                    // The encoded copy is removed only on success. If this delete throws,
                    // createdFile is already true and the method still reports success.
                    File.Delete(encodedFile);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Decode check", ex);
            }

            return createdFile;
        }

        /// <summary>
        /// Decodes original sample (flac or other format)
        /// </summary>
        public static async Task DecodeAsync(string path, string encodingName, string decodedHash, CancellationToken token)
        {
            try
            {
                // The input is moved aside under the encoding extension so that the decoded output
                // can be written to the original path.
                var encodedFilePath = path.ChangeExtension(encodingName);

                // A leftover file at the target is deleted first, because File.Move fails when the
                // destination exists.
                if (File.Exists(encodedFilePath))
                {
                    File.Delete(encodedFilePath);
                }

                File.Move(path, encodedFilePath);

                if (!await DecodeFlacSampleAsync(encodedFilePath, path, decodedHash, token))
                {
                    try
                    {
                        // The rename back is best effort; its failure is ignored so the decode
                        // error below is the one raised.
                        File.Move(encodedFilePath, path);
                    }
                    catch
                    {
                    }

                    throw new InvalidOperationException("FLAC decoding failed for " + path);
                }
            }
            catch (Exception ex)
            {
                // Once cancelled, every failure, including the one thrown above, is swallowed and
                // the method returns normally.
                if (token.IsCancellationRequested)
                    return;

                Log.Error("Sample decode failure", ex);
                throw;
            }
        }

        /// <summary>
        /// Check metadata to see if file is SAS fingerprinted
        /// </summary>
        public static async Task<bool> IsFileEncodedAsync(string filePath)
        {
            // A file counts as encoded only when its stored id starts with "f-" and equals "f-"
            // plus its current hash. For hash "abc" the id must be "f-abc", so a file changed
            // after being tagged fails this check.
            string sasId = await filePath.GetFileSasIdAsync();

            if (sasId != null && sasId.StartsWith("f-"))
            {
                var hash = await filePath.GetFileHashAsync();

                if (sasId == "f-" + hash)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
