/*
 * Base for classes that keep their data in a named subfolder of the root dot directory. DataFolder
 * resolves and creates that folder on first use and caches it. When the root directory changes,
 * the cache is cleared, and after one second subclasses receive ProcessNewFolder with the change
 * details.
 */
using log4net;
using Jalsatro.Extensions;
using System;
using System.IO;

namespace Jalsatro.WinClient.Business
{
	public abstract class MetadataManagerBase
	{
		protected static readonly ILog Log = LogManager.GetLogger("MetadataManager");
		private string _dataFolder;

		public string DataFolder
		{
			get
			{
				var subfolderName = GetDataFolderName();
				_dataFolder = SetupFolder(_dataFolder, subfolderName);
				return _dataFolder;
			}
			// A value set here replaces the computed folder until the next root directory change
			// clears it.
			set
			{
				_dataFolder = value;
				_dataFolder.EnsureDirectoryExists();
			}
		}

		protected abstract string GetDataFolderName();

		protected MetadataManagerBase()
		{
			JalsatroDirectory.JalsatroDirectoryChanged += async (sender, e) =>
			{
				_dataFolder = null;
				await System.Threading.Tasks.Task.Delay(1000);
				await ProcessNewFolder(e);
			};
		}

		private string SetupFolder(string dataFolder, string subFolderName)
		{
			if (dataFolder == null)
			{
				dataFolder = Path.Combine(GetDotDirectory(), subFolderName);
				dataFolder.EnsureDirectoryExists();
			}
			return dataFolder;
		}

		protected virtual string GetDotDirectory()
		{
			return JalsatroDirectory.GetRootDotJalsatroDir();
		}

		protected virtual async System.Threading.Tasks.Task ProcessNewFolder(JalsatroDirectoryChangedEventArgs e) { }
	}
}
