/*
 * Creates uniquely named temporary files in a per-user Temp data folder and moves them to their
 * intended destinations. TempFileManager is a replaceable singleton built on MetadataManagerBase;
 * it hands out TempFile objects that pair a GUID-named path with the original target. CleanupAsync
 * empties that folder. TempFile.Move puts the temp file at the original path, and Dispose deletes
 * whatever remains at the temp path.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;
using Jalsatro;
using JalsatroDirectory = Jalsatro.JalsatroDirectory;

namespace Jalsatro.WinClient.Business
{
	public class TempFileManager : MetadataManagerBase
	{
		/// <summary>
		/// Reset swaps in a fresh instance; callers holding the old one keep using it.
		/// </summary>
		public static TempFileManager Instance = new TempFileManager();

		public static void Reset()
		{
			Instance = new TempFileManager();
		}

		public async Task CleanupAsync()
		{
			await Task.Run(() =>
			               {
				               // Deletes only top-level files, and a file that cannot be deleted
				               // is logged and skipped; Directory.GetFiles throws if the folder is
				               // missing.
				               var oldTempFiles = Directory.GetFiles(DataFolder);
				               foreach(var file in oldTempFiles)
				               {
					               try
					               {
						               File.Delete(file);
					               }
					               catch(Exception ex)
					               {
						               LogHelper.ExceptionHandled(Log, "Temp cleanup", ex);
					               }
				               }
			               });
		}

		public TempFile CreateTempFile(string filePath)
		{
			string tempFile = GetNewTempFile(Path.GetExtension(filePath));
			LogHelper.AppEventDetail(Log, "Creating temp file {0} for {1}", tempFile, filePath);
			return new TempFile(tempFile, filePath);
		}

		string GetNewTempFile(string extension)
		{
			// E.g. ".wav" gives "<guid>.wav"; only the name is produced, and no file is created.
			string filename = Guid.NewGuid() + extension;
			DirectoryExtensions.EnsureDirectoryExists(DataFolder, false);
			return Path.Combine(DataFolder, filename);
		}

		protected override string GetDataFolderName()
		{
			return "Temp";
		}

		protected override string GetDotDirectory()
		{
			return JalsatroDirectory.GetCurrentUserDotJalsatroDir();
		}
	}

	public class TempFile : IDisposable
	{
		string _originalFile;

		public string Path { get; private set; }
		public string OriginalFile => _originalFile;

		public TempFile(string tempFilePath, string originalFile)
		{
			_originalFile = originalFile;
			Path = tempFilePath;
		}

		/// <summary>
		/// Returns true only when the original path now exists and the temp file is gone.
		/// </summary>
		public bool Move(bool renameOnCollision = false)
		{
			if(File.Exists(Path))
			{
				try
				{
					DirectoryExtensions.EnsureDirectoryExists(System.IO.Path.GetDirectoryName(_originalFile));

					// An existing target is left alone unless renameOnCollision is set; then a new
					// name from CreateTempFileName replaces OriginalFile.
					if(!File.Exists(_originalFile))
					{
						File.Move(Path, _originalFile);
					}
					else if(renameOnCollision)
					{
						var newName = DirectoryExtensions.CreateTempFileName(System.IO.Path.GetDirectoryName(OriginalFile), OriginalFile);

						_originalFile = newName;
						File.Move(Path, _originalFile);
					}
				}
				catch
				{
					// Replace the old with the new, rename/move can be fairly volatile
				}

				// The temp file is still here when the move threw or the target existed without
				// renaming; it is then copied over the target, overwriting it, and deleted.
				if(File.Exists(Path))
				{
					File.Copy(Path, _originalFile, true);
					File.Delete(Path);
				}
			}

			return File.Exists(_originalFile) && !File.Exists(Path);
		}

		public void Dispose()
		{
			try
			{
				// Deleting a path already moved away does not throw; any other error is ignored.
				File.Delete(Path);
			}
			catch
			{
			}
		}
	}
}
