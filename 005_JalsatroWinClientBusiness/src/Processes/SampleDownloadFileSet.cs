using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalsatro.Api.Models;

namespace Jalsatro.WinClient.Business.Processes
{
	/// <summary>
	/// Holds the samples a project needs: ones to fetch from the server and ones that can be copied
	/// from files already on disk.
	/// </summary>
	public class SampleDownloadFileSet
	{
		private readonly List<JalsatroFile> _downloads = new List<JalsatroFile>();
		private readonly Dictionary<JalsatroFile, Tuple<string, string>> _localSamples = new Dictionary<JalsatroFile, Tuple<string, string>>();
		public IEnumerable<JalsatroFile> Downloads { get { return _downloads; } } 

		public void AddDownload(JalsatroFile file)
		{
			_downloads.Add(file);
		}

		public void AddLocalCopy(JalsatroFile file, string existingFile, string samplePath)
		{
			// One pending copy per file; adding the same file again replaces its source and target
			// paths.
			_localSamples[file] = Tuple.Create(existingFile, samplePath);
		}

		/// <summary>
		/// Copies the samples that exist in the local project.
		/// For any samples that fail to copy, add to download list. 
		/// </summary>
		/// <returns>List of Files that failed to copy.</returns>
		public List<JalsatroFile> CopyLocalSamples()
		{
			var failureList = new List<JalsatroFile>();
			// Iterates over a snapshot because successful copies are removed from the dictionary
			// inside the loop.
			foreach (var localSample in _localSamples.ToList())
			{
				var copied = false;
				try
				{
					// A missing source file counts as a failure, so the sample falls through to
					// the download list.
					if (File.Exists(localSample.Value.Item1))
					{
						File.Copy(localSample.Value.Item1, localSample.Value.Item2, true);
						copied = true;
					}
				}
				catch (Exception)
				{
				}

				// Failed entries stay in the local-copy table and are also queued, so a second
				// call retries the copy and can queue the same file twice.
				if (!copied)
				{
					failureList.Add(localSample.Key);
					this.AddDownload(localSample.Key);
				}
				else
				{
					_localSamples.Remove(localSample.Key);
				}
			}
			return failureList;
		}
	}
}
