using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Jalsatro.Install.Common
{
	public static class DelayedFileDeleter
	{
		private static readonly List<string> _filesToDelete = new List<string>();
		/// <summary>
		/// The returned handler is meant to run at shutdown; it deletes the files queued so far in
		/// one hidden cmd process.
		/// </summary>
		public static EventHandler GetCleanupAction()
		{
			return (_, e) =>
			{
				if (!_filesToDelete.Any())
				{
					return;
				}

				var startInfo = new ProcessStartInfo();
				//Ping is abused to produce a 3s delay before deletion, then delete files and nothing else
				var arguments = _filesToDelete.Aggregate("/C ping 1.1.1.1 -n 1 -w 3000 > Nul & Del", (s, f) => s + $" \"{f}\"");
				startInfo.Arguments = arguments;
				startInfo.WindowStyle = ProcessWindowStyle.Hidden;
				startInfo.CreateNoWindow = true;
				startInfo.FileName = "cmd.exe";
				Process.Start(startInfo);
			};
		}

		/// <summary>
		/// Marks a file to be deleted after the installer shuts down
		/// </summary>
		public static void DeleteFile(string file)
		{
			// Duplicates and files already gone are skipped, so Del never receives them.
			if (_filesToDelete.Contains(file) || !File.Exists(file))
			{
				return;
			}
			_filesToDelete.Add(file);
		}
	}
}
