/*
 * Implements IFileSystem over System.IO with lazy file and folder enumeration, a hidden-folder
 * test and a check that a file can be opened.
 */
using System.Collections.Generic;
using System.IO;

namespace Jalsatro.WinClient.Business.Samples
{
	public class FileSystem : IFileSystem
	{
		public IEnumerable<string> GetDirectoryFiles(string path, string pattern, bool all = false)
		{
			return System.IO.Directory.EnumerateFiles(path, pattern, all ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
		}

		public IEnumerable<string> GetDirectoryFolders(string path)
		{
			return System.IO.Directory.EnumerateDirectories(path);
		}

		public bool IsFolderHidden(string folder)
		{
			var d = new DirectoryInfo(folder);
			// A hidden folder with no parent, i.e. a drive root, is reported as not hidden.
			return (d.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden && d.Parent != null;
		}

		public void TryFileRead(string s)
		{
			// Throws when the file cannot be opened for reading; the stream is closed at once
			// without reading.
			using (System.IO.File.OpenRead(s))
			{
				// Allow normal dispose
			}
		}
	}
}
