/*
 * Watches every ready drive recursively for created, changed and renamed files with the given
 * extensions, and reports each event through the caller's callback. CreateForAllCurrentDrives
 * disposes any previous set, then creates one FileSystemWatcher per drive and extension. Each
 * watcher is kept in a static list, and a disposable that unhooks and disposes it is added to a
 * static CompositeDisposable. Events under the recycle bin and certain application report, crash,
 * data and backup folders are dropped; the rest are passed on as a path-and-time key. CloseAll
 * disposes the composite and any watchers still listed.
 */
using log4net;
using Jalsatro.Extensions;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.IO;
using System.Linq;
using Jalsatro;

namespace Jalsatro.WinClient.Business
{
	public class SystemWideFileWatcher
	{
		private static readonly ILog log = LogManager.GetLogger("SystemWideFileWatcher");
		/// <summary>
		/// Guards _allWatchers; a watcher's disposal removes it from the list under this same lock.
		/// </summary>
		private static readonly object _watchersLock = new object();
		private static readonly List<FileSystemWatcher> _allWatchers = new List<FileSystemWatcher>();
		/// <summary>
		/// Holds only the set from the latest call; calling again disposes the previous set first.
		/// </summary>
		private static CompositeDisposable _cleanup;

		public static IDisposable CreateForAllCurrentDrives(Action<KeyValuePair<string, bool>> processData, IEnumerable<string> extensions = null)
		{
			if (_cleanup != null)
				_cleanup.Dispose();
			_cleanup = new CompositeDisposable();

			// Failures inside this callback are logged and swallowed, so none escape the watcher's
			// event thread.
			Action<string, bool> onLogChange = (fullPath, isNew) =>
			                                   {
				                                   try
				                                   {
					                                   LogHelper.AppEventDetail(log,
					                                                            string.Format("Saw change or created on {0}", fullPath));

					                                   if(IsSystemChange(fullPath))
					                                   {
						                                   LogHelper.AppEventDetail(log, string.Format("Ignoring system change {0}", fullPath));
						                                   return;
					                                   }

					                                   // Time of day only, without the date; e.g. a change
					                                   // at 10:00 reports "C:\a\b.ext;360000000000".
					                                   var date = DateTime.Now.TimeOfDay;
					                                   LogHelper.AppEvent(log, "Recording change of {0} at {1}", fullPath, date);
					                                   // The key joins the path and tick count with ';'.
					                                   // The value tells whether the event was a creation
					                                   // or rename, as opposed to a change.
					                                   processData(new KeyValuePair<string, bool>(string.Format("{0};{1}", fullPath, date.Ticks),
					                                                                              isNew));
				                                   }
				                                   catch(Exception ex)
				                                   {
					                                   LogHelper.ExceptionHandled(log, "Failed to record change for " + fullPath, ex);
				                                   }
			                                   };

			FileSystemEventHandler logChange =
				(sender, e) => onLogChange(e.FullPath, e.ChangeType == WatcherChangeTypes.Created);
			// Renames always count as new and are reported under the new path.
			RenamedEventHandler logRename = (sender, e) => onLogChange(e.FullPath, true);

			// The drive list is fixed at this call, so drives that become ready later are not
			// watched.
			var drives = DriveInfo.GetDrives().Where(di => di.IsReady).ToList();

			lock(_watchersLock)
			{
				foreach(var drive in drives)
				{
					LogHelper.AppEvent(log, "Adding file watchers for {0}", drive.Name);

					// Null extensions fall back to ExternalProcess.AllSessionFileExtensions.
					foreach(var ext in extensions ?? ExternalProcess.AllSessionFileExtensions)
					{
						// A watcher that fails to start is logged, and the remaining watchers are
						// still created.
						try
						{
							var watcher = CreateWatcher(logChange, logRename, drive, ext);
							_allWatchers.Add(watcher);
							// Disposal unhooks the handlers, removes the watcher from the list
							// under the lock, then disposes it.
							var d = Disposable.Create(
							                          () =>
							                          {
								                          LogHelper.AppEvent(log, "Ending file watching for {0} on {1}", ext, watcher.Path);
								                          watcher.Created -= logChange;
								                          watcher.Changed -= logChange;
								                          watcher.Renamed -= logRename;
								                          lock(_watchersLock)
								                          {
									                          _allWatchers.Remove(watcher);
								                          }
								                          watcher.Dispose();
								                          watcher = null;
							                          });
							_cleanup.Add(d);
						}
						catch(Exception ex)
						{
							LogHelper.ExceptionHandled(log, "Filewatcher setup", ex);
						}
					}
				}
			}

			return _cleanup;
		}

		private static FileSystemWatcher CreateWatcher(FileSystemEventHandler logChange, RenamedEventHandler logRename, DriveInfo drive, string ext)
		{
			// The filter is "*" plus the extension, e.g. ".wav" becomes "*.wav", starting from the
			// drive root.
			var watcher = new FileSystemWatcher(drive.Name, "*" + ext);
			watcher.Created += logChange;
			watcher.Changed += logChange;
			watcher.Renamed += logRename;
			watcher.IncludeSubdirectories = true;
			// Selects which conditions raise Changed: writes, attributes, name, creation time and
			// size.
			watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Attributes | NotifyFilters.FileName |
			                       NotifyFilters.CreationTime | NotifyFilters.Size;
			// Events start only now, after every handler is attached.
			watcher.EnableRaisingEvents = true;
			return watcher;
		}

		/// <summary>
		/// Disposing the composite already removes its watchers from the list; that happens outside
		/// the lock because each removal takes it. The loop then disposes any watchers left over
		/// and ignores errors.
		/// </summary>
		public static void CloseAll()
		{
			if (_cleanup != null)
				_cleanup.Dispose();
			lock(_watchersLock)
			{
				_allWatchers.ForEach(fsw =>
				                     {
					                     try { fsw.Dispose(); }
					                     catch {}
					                     });
				_allWatchers.Clear();
			}
		}

		/// <summary>
		/// Case-sensitive substring checks against the recycle bin and a few application report,
		/// crash, data and backup folders.
		/// </summary>
		private static bool IsSystemChange(string filePath)
		{
			if(filePath.Contains(@"$Recycle.Bin"))
				return true;
			if(filePath.Contains(@"Ableton\Live Reports\"))
				return true;
			if(filePath.Contains(@"Preferences\Crash\"))
				return true;
			if(filePath.Contains(@"ProgramData\Ableton\"))
				return true;
			if(filePath.Contains(@"FL Studio ") && filePath.Contains(@"\Data\Backup\"))
				return true;
			return false;
		}
	}
}
