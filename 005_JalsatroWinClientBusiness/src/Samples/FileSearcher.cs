/*
 * Searches every ready drive for files whose names match the file names of the requested paths,
 * and keeps only those that can be opened for reading. FindFileMatches normalizes the requested
 * paths and then searches the drives one at a time on a worker thread, using a single-name walk or
 * a multi-name walk. Every hit goes to a shared callback that records it. Once every requested
 * path has had an exact suffix match, that callback cancels the token, which stops the remaining
 * walks. Each walk first tries one recursive enumeration and falls back to a top-level listing
 * plus per-subfolder recursion when that throws. GetBestMatch separately picks among candidate
 * paths by comparing trailing directory segments.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalsatro;

namespace Jalsatro.WinClient.Business.Samples
{
	public class FileSearcher
	{
		static readonly ILog Log = LogManager.GetLogger("FileSearcher");

		IFileSystem _fileSystem;
		public IFileSystem FileSystem
		{
			// Falls back lazily to the real file system when nothing was assigned; assign another
			// implementation before searching to substitute it.
			get { return _fileSystem ?? (_fileSystem = new FileSystem()); }
			set { _fileSystem = value; }
		}

		/// <summary>
		/// Drives are awaited one after another. The returned list holds every readable name match,
		/// including ones that are not exact path matches, and may be cut short once cancellation
		/// fires.
		/// </summary>
		public async Task<List<string>> FindFileMatches(IEnumerable<string> filePaths)
		{
			var filesAllFound = new CancellationTokenSource();
			var files = new List<string>();
			// Paths with invalid characters are dropped silently, and forward slashes become
			// backslashes so the suffix test in takeResult fits Windows paths; e.g.
			// "Samples/kick.wav" becomes "Samples\kick.wav".
			var normalizedPaths = filePaths
				.Where(p => !p.Any(c => Path.GetInvalidPathChars().Contains(c)))
				.Select(p => p.Replace('/', '\\'))
				.ToList();
			// A separate copy that shrinks as exact matches arrive; when it empties, the whole
			// search is cancelled.
			var exactMatchesToFind = new List<string>(normalizedPaths);

			// Called from inside the walks on the worker thread; only one walk runs at a time, so
			// calls to this callback never overlap.
			Action<string> takeResult = s =>
			                            {
				                            bool canAccess;
				                            try
				                            {
					                            // A file that is found but cannot be opened is
					                            // logged and left out of the result.
					                            this.FileSystem.TryFileRead(s);
					                            canAccess = true;
				                            }
				                            catch(Exception ex)
				                            {
					                            Log.Warn(string.Format("Located but could not access sample {0}", s), ex);
					                            canAccess = false;
				                            }

				                            if(!canAccess)
					                            return;

				                            files.Add(s);

				                            // Suffix check against the full requested path, e.g.
				                            // "D:\Music\Samples\kick.wav" ends with
				                            // "Samples\kick.wav". A file that only shares the name
				                            // is still added, but it does not count as exact.
				                            var exactMatch =
					                            normalizedPaths.FirstOrDefault(
					                                                           p => s.EndsWith(p,
					                                                                           StringComparison.OrdinalIgnoreCase));
				                            if(exactMatch != null)
				                            {
					                            // Remove takes out one occurrence, so a requested
					                            // path listed twice needs two exact hits before the
					                            // list empties.
					                            exactMatchesToFind.Remove(exactMatch);
					                            if(!exactMatchesToFind.Any())
						                            filesAllFound.Cancel();
				                            }
			                            };

			// Only bare file names drive the disk search; the directory part is checked afterwards
			// by the suffix test.
			var fileNames = normalizedPaths.Select(Path.GetFileName).ToList();

			var drives = DriveInfo.GetDrives();
			foreach(var d in drives)
			{
				try
				{
					if(!d.IsReady)
						continue;

					var directory = d.RootDirectory.FullName;
					// Cancellation does not break this loop: later drives are still visited, and
					// their walks stop at the next cancellation check.
					await Task.Run(() =>
					               {
						               // A single name is used directly as the search pattern;
						               // several names need the multi-name walk, which filters a
						               // broader pattern.
						               if(fileNames.Count() == 1)
							               LocateAllFileMatches(directory, fileNames.FirstOrDefault(), takeResult,
							                                    filesAllFound.Token);
						               else
							               LocateAllMultiFileMatches(directory, fileNames, takeResult, filesAllFound.Token);
					               }
						);
				}
				catch(Exception ex)
				{
					// A failing drive is logged and the next drive is still searched.
					LogHelper.ExceptionHandled(Log, ex);
				}
			}

			return files;
		}

		/// <summary>
		/// With the default FileSystem, a drive root is never reported hidden, so roots are always
		/// searched.
		/// </summary>
		bool ShouldExclude(string folder)
		{
			// If we're checking the whole drive, these paths will throw exceptions
			if(folder == @"C:\Windows")
				return true;
			if(this.FileSystem.IsFolderHidden(folder))
				return true;
			return false;
		}

		/// <summary>
		/// Null or empty arguments end the walk silently.
		/// </summary>
		void LocateAllFileMatches(string folder, string fileName, Action<string> gatherFile, CancellationToken cancel)
		{
			if(string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fileName) || gatherFile == null)
				return;

			if(ShouldExclude(folder))
				return;

			// Fast path: a single recursive enumeration of the subtree. An access error anywhere
			// inside it throws and drops into the manual fallback, which can pass files already
			// gathered a second time.
			try
			{
				var files = FileSystem.GetDirectoryFiles(folder, fileName, true);
				foreach(var file in files)
				{
					if(cancel.IsCancellationRequested)
						break;
					gatherFile(file);
				}
				// Success covered the whole subtree, so no subfolder recursion is needed.
				return;
			}
			catch(Exception)
			{
			}

			try
			{
				if(cancel.IsCancellationRequested)
					return;

				// Fallback: top-level files only, then each subfolder separately, so one
				// unreadable subfolder does not hide the rest.
				var files = FileSystem.GetDirectoryFiles(folder, fileName, false);
				foreach(var file in files)
				{
					if(cancel.IsCancellationRequested)
						break;
					gatherFile(file);
				}
			}
			catch(Exception)
			{
			}

			try
			{
				var folders = FileSystem.GetDirectoryFolders(folder);
				foreach(var subfolder in folders)
				{
					if(cancel.IsCancellationRequested)
						break;

					try
					{
						// Each subfolder gets its own ShouldExclude check and its own
						// recursive-then-fallback attempt.
						LocateAllFileMatches(subfolder, fileName, gatherFile, cancel);
					}
					catch(Exception)
					{
						// Oh well, unlucky!
					}
				}
			}
			catch(Exception)
			{
				// Ok this folder is not accessible!
				// At least we got all exact judging by GetFiles above, just not the subfolders
			}
		}

		void LocateAllMultiFileMatches(string folder, IEnumerable<string> fileNames, Action<string> gatherFile,
		                               CancellationToken cancel)
		{
			if(string.IsNullOrEmpty(folder) || fileNames == null || !fileNames.Any() || gatherFile == null)
				return;

			if(ShouldExclude(folder))
				return;

			// Extensions are lower-cased and made distinct. One shared extension narrows the OS
			// pattern, e.g. kick.wav and snare.WAV give "*.wav"; otherwise "*.*" lists everything.
			var exts = fileNames.Select(f => Path.GetExtension(f).ToLower()).Distinct().ToList();
			var pattern = "*.*";
			if(exts.Count == 1)
				pattern = "*" + exts.Single();

			// This name-suffix test, not the pattern, decides a match; so "mykick.wav" also
			// matches a requested "kick.wav".
			Func<string, bool> filter = s => fileNames.Any(f => s.EndsWith(f, StringComparison.OrdinalIgnoreCase));
			try
			{
				var files = FileSystem.GetDirectoryFiles(folder, pattern, true).Where(filter);
				foreach(var file in files)
				{
					if(cancel.IsCancellationRequested)
						break;
					gatherFile(file);
				}
				return;
			}
			catch(Exception)
			{
			}

			try
			{
				if(cancel.IsCancellationRequested)
					return;

				var files = FileSystem.GetDirectoryFiles(folder, pattern).Where(filter);
				foreach(var file in files)
				{
					if(cancel.IsCancellationRequested)
						break;
					gatherFile(file);
				}
			}
			catch(Exception)
			{
			}

			try
			{
				var folders = FileSystem.GetDirectoryFolders(folder);
				foreach(var subfolder in folders)
				{
					if(cancel.IsCancellationRequested)
						break;

					try
					{
						LocateAllMultiFileMatches(subfolder, fileNames, gatherFile, cancel);
					}
					catch(Exception)
					{
						// Oh well, unlucky!
					}
				}
			}
			catch(Exception)
			{
				// Ok this folder is not accessible!
				// At least we got all exact judging by GetFiles above, just not the subfolders
			}
		}

		/// <summary>
		/// Narrows the candidates by matching ever longer trailing parts of absolutePath placed in
		/// front of fileName. When a step would eliminate every candidate, it returns the first
		/// survivor of the previous step.
		/// </summary>
		public static string GetBestMatch(string absolutePath, string fileName, IEnumerable<string> nameMatches)
		{
			var lowerMatches = nameMatches.Select(s => s.ToLower()).ToList();
			// No candidates give null, and one candidate is returned lower-cased; every result of
			// this method is lower-cased.
			if(lowerMatches.Count < 2)
				return lowerMatches.FirstOrDefault();
			// Directory segments run from the innermost outward; Skip(1) drops the last segment,
			// taken to be the file's own name. E.g. "C:\Proj\Drums\kick.wav" yields drums, proj,
			// c:.
			var segments = absolutePath.ToLower().Split('\\', '/').Reverse().Skip(1).ToList();
			var checkPath = fileName;
			foreach(var seg in segments)
			{
				if(lowerMatches.Count == 1)
					return lowerMatches.Single();
				// E.g. candidates "d:\a\drums\kick.wav" and "d:\b\snare\kick.wav" with segment
				// drums: checkPath "drums\kick.wav" keeps only the first, which is returned on the
				// next pass.
				checkPath = Path.Combine(seg, checkPath).ToLower();
				var matches = lowerMatches.Where(s => s.Contains(checkPath)).ToList();
				// No candidate contains the longer suffix, so the first of the current survivors
				// wins rather than nothing.
				if(!matches.Any())
					return lowerMatches.First();
				lowerMatches = matches;
			}
			// All segments used and ties remain: the first remaining candidate wins.
			if(lowerMatches.Any())
				return lowerMatches.First();
			return null;
		}
	}
}
