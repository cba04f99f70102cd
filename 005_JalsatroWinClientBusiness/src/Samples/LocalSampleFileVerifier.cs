/*
 * Decides whether a sample file on disk matches a JalsatroFile record, reuses a matching copy
 * known to HashManager2, and maps relative sample paths under a save folder.
 * CheckExistingSampleFile compares SAS ids for FLAC-encoded samples and file hashes for all
 * others, and registers matches with HashManager2. GetExistsLocalAsync builds on it: first check
 * the target path, then copy from a known local path, and otherwise optionally delete the
 * mismatched target. ResolveSamplePath rejects absolute or dot-segment paths and creates the
 * intermediate folders.
 */
using log4net;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro;

namespace Jalsatro.WinClient.Business.Samples
{
	public class LocalSampleFileVerifier
	{
		static readonly ILog Log = LogManager.GetLogger("LocalSampleFileVerifier");

		/// <summary>
		/// A missing file gives false, and any failure while reading ids or hashes counts as no
		/// match.
		/// </summary>
		public static async Task<bool> CheckExistingSampleFile(string samplePath, bool isFlacEncoded, JalsatroFile sample)
		{
			if(!ExtendedPath.FileExists(samplePath))
				return false;

			bool localFileMatches = false;
			if(isFlacEncoded)
			{
				try
				{
					// With no SasId on the record, a FLAC sample never counts as matching.
					if(!string.IsNullOrEmpty(sample.SasId))
					{
						string sasId = await samplePath.GetFileSasIdAsync();

						// A null SAS id from the file is accepted as a match with no further
						// checks.
						if (sasId == null)
						{
							localFileMatches = true;
						}
						else
						{
							// A match is either an identical id starting with "a-" or an id whose
							// text after its first two characters equals the decoded hash. An id
							// shorter than two characters throws in Substring and ends up as no
							// match.
							bool uuidMatch = sample.SasId.StartsWith("a-") && sasId == sample.SasId;
							bool hashMatch = sasId.Substring(2) == sample.Encoding.DecodedHash;
							localFileMatches = uuidMatch | hashMatch;
						}
					}
				}
				catch(Exception ex)
				{
					LogHelper.ExceptionHandled(Log, "Existing sample SAS check", ex);
					localFileMatches = false;
				}
			}
			else
			{
				try
				{
					string hash = await samplePath.GetFileHashAsync();

					// Exact, case-sensitive string equality of hashes.
					localFileMatches = hash == sample.FileHash;
				}
				catch(Exception ex)
				{
					LogHelper.ExceptionHandled(Log, "Existing sample hash check", ex);
					localFileMatches = false;
				}
			}

			if(localFileMatches)
			{
				try
				{
					// A registration failure is logged but does not change the result.
					await HashManager2.Instance.AddFileAsync(samplePath);
				}
				catch(Exception ex)
				{
					LogHelper.ExceptionHandled(Log, "Adding hash", ex);
				}
			}

			return localFileMatches;
		}

		/// <summary>
		/// The sense is inverted: true means the file is missing, differs, or could not be checked.
		/// False means the file is present and its hash equals the record's, or the record has no
		/// hash to compare.
		/// </summary>
		public static bool CheckExistingFile(JalsatroFile sf, string localPath)
		{
			try
			{
				if(!ExtendedPath.FileExists(localPath))
					return true;
				if(!string.IsNullOrWhiteSpace(sf.FileHash))
					//returns false if hashes match
					return localPath.GetFileHash(false) != sf.FileHash;
				return false;
			}
			catch(Exception ex)
			{
				LogHelper.ExceptionHandled(Log, "Existing file check", ex);
			}

			return true;
		}

		/// <summary>
		/// Runs on a worker thread and returns true when the target already matches. Otherwise it
		/// returns copyFromLocal's result when a known local file exists, and false in every other
		/// case.
		/// </summary>
		public static async Task<bool> GetExistsLocalAsync(string samplePath, bool isFlacEncoded, JalsatroFile sample, Func<string, bool> copyFromLocal, bool deleteOnCollision = true)
		{
			return await Task.Run(async () =>
			               {
				               if(await CheckExistingSampleFile(samplePath, isFlacEncoded, sample))
					               return true;

				               try
				               {
					               var ext = Path.GetExtension(samplePath);
								   // The lookup key follows the same split as the check: SasId for
								   // FLAC and FileHash otherwise, each with the target's
								   // extension.
								   var path = isFlacEncoded
									   ? HashManager2.Instance.GetExistingDecodedSamplePath(sample.SasId, ext)
									   : HashManager2.Instance.GetExistingSamplePath(sample.FileHash, ext);
					               if(!string.IsNullOrEmpty(path))
					               {
						               Log.DebugFormat("Sample found in {0}", path);
						               if(File.Exists(path))
							               return copyFromLocal(path);
					               }
				               }
				               catch(Exception ex)
				               {
					               LogHelper.ExceptionHandled(Log, "Copying existing local sample for " + samplePath, ex);
				               }

				               // Reached when no known local file exists or the copy attempt
				               // threw; the mismatched target is removed unless the caller opts
				               // out.
				               if(deleteOnCollision)
				               {
					               try
					               {
						               if(File.Exists(samplePath))
							               File.Delete(samplePath);
					               }
					               catch(Exception ex)
					               {
						               Log.Warn("Unmatched local sample file could not be deleted.", ex);
					               }
				               }
				               return false;
			               });
		}

		/// <summary>
		/// Throws ArgumentException for rooted paths or paths with dot segments. Otherwise it
		/// creates each folder named before the last '/' and returns the combined path.
		/// </summary>
		public static string ResolveSamplePath(string saveFolder, string sampleRawPath)
		{
			if(!IsRelativeBelowFolder(sampleRawPath))
				throw new ArgumentException("Sample path must be relative to the save folder.", nameof(sampleRawPath));

			// Only '/' separates folders in this loop; a backslash stays inside a segment.
			var pathSegments = sampleRawPath.Split('/');

			if(pathSegments.Length > 1)
			{
				string directory = saveFolder;
				for(int i = 0; i < pathSegments.Length - 1; i++)
				{
					directory = ExtendedPath.CombinePaths(directory, pathSegments[i]);
					if(!ExtendedPath.DirectoryExists(directory))
						ExtendedPath.CreateDirectory(directory);
				}
			}

			var localPath = ExtendedPath.CombinePaths(saveFolder, sampleRawPath);

			try
			{
				// Ensures the full parent path, including folders written with backslashes; a
				// failure here is only logged.
				DirectoryExtensions.EnsureDirectoryExists(Path.GetDirectoryName(localPath));
			}
			catch(Exception ex)
			{
			    LogHelper.ExceptionHandled(Log, ex);
			}

			return localPath;
		}

		private static bool IsRelativeBelowFolder(string rawPath)
		{
			// Any colon rejects the path, in addition to rooted paths.
			if(rawPath.IndexOf(':') >= 0 || Path.IsPathRooted(rawPath))
				return false;
			// Rejects segments made only of dots and spaces, e.g. "..", ". " or "...", while empty
			// segments from doubled separators pass.
			return !rawPath.Split('/', '\\').Any(s => s.Length > 0 && s.TrimEnd('.', ' ').Length == 0);
		}
	}
}
