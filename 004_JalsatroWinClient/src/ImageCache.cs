/*
 * Keeps copies of image files in a folder under the system temp directory, maps caller keys to the
 * copied paths, and broadcasts each update through the mediator. AddOrUpdateAsync copies the
 * source to a new GUID-named file and registers it under a temporary key while copying, so a
 * concurrent cleanup treats it as in use. It then moves the path to the real key and schedules the
 * replaced file for deletion ten seconds later. CleanupAsync, started when the singleton is built,
 * deletes every file in the folder that no mapping points to. _folderLock guards the dictionary on
 * all of these paths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalsatro.Interfaces;
using System.IO;
using Jalsatro.Extensions;
using log4net;
using Courier;

namespace Jalsatro.WinClient
{
    public class ImageCache : IImageCache
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ImageCache));

        private const string ImageCacheFolder = "jalsatroImages";
        private const string TempFileKey = "NEWFILE";

        private static readonly string _baseFolder = Path.Combine(Path.GetTempPath(), ImageCacheFolder);
        private readonly Mediator _mediator;
        private object _folderLock = new object();

        /// <summary>
        /// The protected constructor starts a cleanup, so files left from earlier runs are removed.
        /// A failure there is only logged.
        /// </summary>
        public static ImageCache Instance = new ImageCache();
        protected ImageCache()
        {
            _mediator = MediatorFactory.GetMediator();
            CleanupAsync().ContinueWith(t =>
            {
                if (t.Exception != null)
                    LogHelper.ExceptionHandled(Log, t.Exception);
            });
        }

        public async Task CleanupAsync()
        {
            await Task.Run((System.Action)(() =>
            {
                _baseFolder.EnsureDirectoryExists();//First time run creates this location, otherwise it's used for cleanup.
                List<string> deleteList = new List<string>();
                //Only remove old images when we are sure they are no longer being sent by media.
                //(We could use a file locking approach instead...)
                lock (_folderLock)
                {
                    string[] localDirectoryFiles = Directory.GetFiles(_baseFolder);
                    // Paths are compared case-insensitively through ToLower, and null entries from
                    // failed copies are skipped. The list is built under the lock, but the files
                    // are deleted outside it.
                    deleteList.AddRange(localDirectoryFiles.Where(f => !_loadedImages.Any(kvp => kvp.Value != null && kvp.Value.ToLower() == f.ToLower())));//We should be deleting old images since new ones have taken their place...
                }
                foreach (string file in deleteList)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        //no biggie...
                    }
                }
            }));
        }

        private static string getNewFile(string extension)
        {
            _baseFolder.EnsureDirectoryExists();
            string result = Path.Combine(_baseFolder, System.Guid.NewGuid() + extension);
            return result;
        }

        private readonly Dictionary<string, string> _loadedImages = new Dictionary<string, string>();

        public async Task AddOrUpdateAsync(string key, string filePath, string extension)
        {
            // The GUID suffix keeps concurrent calls, even for the same key, from colliding on the
            // temporary entry.
            string tempKey = TempFileKey + System.Guid.NewGuid();
            string newFilePath = await Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(filePath))
                        return null;//Couldn't find the asset - can't cache.
                    string newFile;
                    lock (_folderLock)
                    {
                        newFile = getNewFile(extension);
                        _loadedImages.Add(tempKey, newFile);
                    }
                    File.Copy(filePath, newFile, true);
                    return newFile;
                }
                catch
                {
                    // A failed copy returns null, and null is still stored under the key and
                    // broadcast.
                    return null;
                }
            });

            lock (_folderLock)
            {
                // The old file's deletion is deferred so holders of the previous path have time to
                // switch. The temporary entry is removed in both branches.
                if (_loadedImages.ContainsKey(key))
                {
                    CleanupFileLater(_loadedImages[key]);
                    _loadedImages.Remove(tempKey);
                    _loadedImages[key] = newFilePath;
                }
                else
                {
                    _loadedImages.Remove(tempKey);
                    _loadedImages.Add(key, newFilePath);
                }
            }


            _mediator.BroadcastMessage(new CachedImageUpdate(key, newFilePath));
        }

        private void CleanupFileLater(string oldImage)
        {
            if (string.IsNullOrEmpty(oldImage))
                return;
            Task.Run(async () =>
            {
                // Fixed 10000 ms grace period. The delete helper swallows failures such as the
                // file still being open.
                await Task.Delay(10000);
                delete(oldImage);
            });
        }

        private static void delete(string oldImage)
        {
            try
            {
                File.Delete(oldImage);
            }
            catch {/*nevermind...*/}
        }

        /// <summary>
        /// Returns null both for an unknown key and for a key whose copy failed.
        /// </summary>
        public string Get(string key)
        {
            lock (_folderLock)
            {
                if (_loadedImages.ContainsKey(key))
                    return _loadedImages[key];
                return null;
            }
        }
    }
}
