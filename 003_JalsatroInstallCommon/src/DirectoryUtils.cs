/*
 * Computes a relative path between two existing file-system entries through the Windows
 * PathRelativePathTo call, telling it whether each side is a directory or a file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalsatro.Install.Common
{
	/// <summary>
	/// Directory utility functions for path operations.
	/// </summary>
	public static class DirectoryUtils
	{
		[DllImport("shlwapi.dll", SetLastError = true)]
		private static extern int PathRelativePathTo(StringBuilder pszPath, string pszFrom, int dwAttrFrom, string pszTo, int dwAttrTo);

		private const int FILE_ATTRIBUTE_DIRECTORY = 16;
		private const int FILE_ATTRIBUTE_NORMAL = 128;

		public static string GetPathRelativeTo(this string toPath, string basePath)
		{
			// Both paths must exist; otherwise GetPathAttribute throws FileNotFoundException
			// before the native call is made.
			int fromAttr = GetPathAttribute(basePath);
			int toAttr = GetPathAttribute(toPath);

			var path = new StringBuilder(260); // MAX_PATH
			// A zero return means no relative path could be formed, for example for paths on
			// different drives.
			if (PathRelativePathTo(path, basePath, fromAttr, toPath, toAttr) == 0)
			{
				throw new ArgumentException("Paths must have a common prefix");
			}
			return path.ToString();
		}

		private static int GetPathAttribute(string path)
		{
			var di = new DirectoryInfo(path);
			if (di.Exists)
			{
				return FILE_ATTRIBUTE_DIRECTORY;
			}
			var fi = new FileInfo(path);
			if (fi.Exists)
			{
				return FILE_ATTRIBUTE_NORMAL;
			}
			throw new FileNotFoundException();
		}
	}
}
