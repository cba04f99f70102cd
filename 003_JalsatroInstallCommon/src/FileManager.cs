/*
 * Switches an installation over to newly downloaded files, and removes installations. The download
 * folder is the directory of the running assembly. CopyToMainInstall copies its root files and the
 * files of each immediate subfolder into PrimaryInstallLocation. SetConfigUpdateUrl edits the
 * UpdateUrl setting in the main executable's config in that same download folder, so the new URL
 * reaches the install only if it is set before copying. CleanUpFolders deletes the install and the
 * publisher's local application data folder, handing files it cannot remove to DelayedFileDeleter.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
namespace Jalsatro.Install.Common
{
	public class FileManager
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(FileManager));

		private static string PrimaryAppExe => PrimaryApplicationIdentity.ProductAppName + ".exe";

		private static int Pid => Process.GetCurrentProcess().Id;

		public FileManager(string primaryInstallLocation)
		{
			PrimaryInstallLocation = primaryInstallLocation;
		}

		public string PrimaryInstallLocation { get; private set; }

		public bool HasExistingInstallation
		{
			get
			{
				if (!Directory.Exists(PrimaryInstallLocation))
				{
					return false;
				}

				// An installation counts as existing only if the product executable is present,
				// not merely the folder.
				var lastInstalledApp = Path.Combine(PrimaryInstallLocation, PrimaryAppExe);
				return File.Exists(lastInstalledApp);
			}
		}

		/// <summary>
		/// Copies only the files directly inside downloadFolder, overwriting existing targets, and
		/// returns true when an error left a target missing.
		/// </summary>
		public static bool CopyAllFiles(string downloadFolder, string targetFolder)
		{
			if (!Directory.Exists(targetFolder))
			{
				Log.Debug("Creating " + targetFolder);
				Directory.CreateDirectory(targetFolder);
			}

			var hasErrors = false;
			foreach (var file in Directory.GetFiles(downloadFolder))
			{
				if (file == null)
				{
					continue;
				}

				var targetFile = "";
				try
				{
					targetFile = Path.Combine(targetFolder, Path.GetFileName(file));
					Log.Info($"\tCopying {file} to {targetFile}");

					File.Copy(file, targetFile, true);
				}
				catch (Exception e)
				{
					Log.Error("Failed to copy file " + file, e);
					// A failed copy over an existing target leaves the old file in place and is
					// not counted as an error. If Path.Combine itself failed, targetFile stays
					// empty, so it counts as missing.
					if (!File.Exists(targetFile))
					{
						hasErrors = true;
					}
				}
			}

			return hasErrors;
		}

		/// <summary>
		/// Copy files from update folder to main installation folder in 
		/// order to switch over.
		/// </summary>
		/// <returns>The new installation folder upon success, <see cref="string.Empty"/> if no updates to copy, or <c>null</c> if failure.</returns>
		public string CopyToMainInstall()
		{
			var hasErrors = false;

			var downloadFolder = GetDownloadFolder();
			Log.Info($"Copying from {downloadFolder} to {PrimaryInstallLocation}");
			if (string.IsNullOrEmpty(downloadFolder) || string.IsNullOrEmpty(PrimaryInstallLocation))
			{
				return string.Empty;
			}

			// Copy the root files...
			hasErrors = CopyAllFiles(downloadFolder, PrimaryInstallLocation);

			// Copy subfolders...
			foreach (var folder in Directory.GetDirectories(downloadFolder))
			{
				// The last path segment names the subfolder, so "C:\dl\plugins" is copied into
				// PrimaryInstallLocation\plugins; files nested deeper than that are not copied.
				var rootFolder = folder.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
				if (string.IsNullOrWhiteSpace(rootFolder))
				{
					Log.Debug("Could not get subfolder for " + folder);
					continue;
				}

				var errorState = CopyAllFiles(folder, Path.Combine(PrimaryInstallLocation, rootFolder));

				// The error flags are OR-ed, so one failing folder makes the whole result null.
				hasErrors |= errorState;
			}

			if (hasErrors)
			{
				return null;
			}

			return PrimaryInstallLocation;
		}

		/// <summary>
		/// After file installation, modifies new configuration file.
		/// </summary>
		/// <param name="updateUrl">The url to update from for the next time.</param>
		/// <returns>Whether setting the value was successful.</returns>
		public bool SetConfigUpdateUrl(string updateUrl)
		{
			var downloadFolder = GetDownloadFolder();
			Log.Info($"Modifying update url in {downloadFolder} to: {updateUrl}");
			if (string.IsNullOrEmpty(updateUrl))
			{
				return false;
			}

			try
			{
				var config = ConfigurationManager.OpenExeConfiguration(Path.Combine(downloadFolder, PrimaryAppExe));
				Log.Debug("Updating " + config.FilePath);
				// A missing UpdateUrl key yields a null setting, and the exception that follows is
				// caught below, returning false.
				config.AppSettings.Settings["UpdateUrl"].Value = updateUrl;
				config.Save(ConfigurationSaveMode.Modified);

				return true;
			}
			catch (Exception e)
			{
				Log.Error("Error updating main app configuration.", e);
				return false;
			}
		}

		internal static string GetDownloadFolder()
		{
			var thisLocation = Assembly.GetExecutingAssembly().Location;

			Log.Debug($"Locating download folder for {Pid} as {thisLocation}");
			// Somewhat hacky, but we are in the same folder as the actual install.
			return Path.GetDirectoryName(thisLocation);
		}

		private static void DeleteAllPossible(string folderToDelete)
		{
			Log.Debug("Deleting folder " + folderToDelete);
			try
			{
				if (Directory.Exists(folderToDelete))
				{
					// A recursive delete is tried first. If it throws, files are deleted one by
					// one so that as much as possible is removed, and failures are only logged.
					Directory.Delete(folderToDelete, true);
				}
			}
			catch
			{
				Log.Info("Failed to delete " + folderToDelete);
				Log.Debug("Deleting files from " + folderToDelete);
				foreach (var file in Directory.GetFiles(folderToDelete, "*", SearchOption.AllDirectories))
				{
					try
					{
						if (File.Exists(file))
						{
							File.Delete(file);
						}
					}
					catch
					{
						Log.Info("Failed to delete " + file);
					}
				}
			}
		}

		public void CleanUpFolders()
		{
			var localUserAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PrimaryApplicationIdentity.PublisherName);
			var foldersToDelete = new[]
									  {
										  PrimaryInstallLocation,
										  localUserAppFolder,
									  };
			foreach (var folderToDelete in foldersToDelete)
			{
				DeleteAllPossible(folderToDelete);
			}

			// Files left in either folder are listed once and queued with DelayedFileDeleter,
			// which deletes them when its cleanup action runs.
			var filesRemaining = foldersToDelete
				.Where(Directory.Exists)
				.SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories))
				.Distinct()
				.ToList();
			Log.Debug("Files remaining to delete: " + filesRemaining.Count());

			foreach (var source in filesRemaining)
			{
				if (File.Exists(source))
				{
					Log.Info("Marking for delayed deletion: " + source);
					DelayedFileDeleter.DeleteFile(source);
				}
			}
		}
	}
}
