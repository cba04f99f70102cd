/*
 * Persists pending process records of type T as files in a folder, keyed by each record's Id, so
 * queued operations can be reloaded later. The persister is built lazily for the current folder.
 * When the user data directory changes, the folder is recomputed and the persister is dropped, so
 * the next access rebuilds it for the new location. Two singletons use it: one keeps download
 * operations under QueueDown, the other keeps upload operations under QueueUp. DummyResponse
 * builds an HttpWebResponse with a chosen status code and no network traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.Api;
using log4net;

namespace Jalsatro.WinClient.Business
{
    public class ProcessStateManager<T>
        where T : ProcessData
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger("ProcessStateManager");

        /// <summary>
        /// Null means not yet built, or dropped after a directory change; always read it through
        /// Persister, never directly.
        /// </summary>
        private ITypeAndObjectPersister<T> _persister;
        private string _persistenceFolder;
        private ITypeAndObjectPersister<T> Persister
        {
            get
            {
                // A lazy rebuild makes every later save, load or removal use the folder that is
                // current at that moment.
                if (_persister == null)
                {
                    _persister = new TypeAndObjectPersister<T>(_persistenceFolder);
                }
                return _persister;
            }
        }

        protected ProcessStateManager(string folderName)
        {
            _persister = null;
            _persistenceFolder = Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), folderName);
            _persistenceFolder.EnsureDirectoryExists();
            // The handler resets both the path and the persister together; resetting only the path
            // would leave an old persister writing to the previous folder.
            JalsatroDirectory.JalsatroDirectoryChanged += (sender, e) =>
            {
                _persister = null;
                _persistenceFolder = Path.Combine(JalsatroDirectory.GetCurrentUserDotJalsatroDir(), folderName);
                _persistenceFolder.EnsureDirectoryExists();
            };
        }

        /// <summary>
        /// An injected persister takes its folder from the persister itself and is never reset on
        /// directory changes, because this constructor does not subscribe to the event.
        /// </summary>
        public ProcessStateManager(ITypeAndObjectPersister<T> persister)
        {
            _persister = persister;
            _persistenceFolder = persister.DirectoryPath;
        }

        public void UpdateOperation(T operation)
        {
            // An update writes only when a record with this Id already exists, so an update
            // arriving after removal does not bring the operation back.
            SaveOperation(operation, false);
        }

        public void SaveOperation(T operation, bool create = true)
        {
            // When create is true the operation is always written; otherwise it is written only if
            // a record with its Id already exists.
            if (create || Persister.Exists(operation.Id))
            {
                Log.AppEvent("Storing operation {0}", operation.Id);
                Persister.Save(operation, operation.Id);
            }
        }

        public IEnumerable<T> LoadOperations()
        {
            List<T> loadedOperations = new List<T>();

            DirectoryInfo directoryInfo = new DirectoryInfo(_persistenceFolder);
            // Lists the folder directly rather than asking the persister, and uses each file name
            // as the Id to load.
            FileInfo[] files = directoryInfo.GetFiles(); 
            if (files.Length > 0)
            {
                Log.AppEvent("Reloading {0} items", files.Length);
                foreach (FileInfo file in files)
                {
                    var item = Persister.Load(file.Name);
                    // A file that loads as null is deleted, so unreadable entries are dropped
                    // rather than retried on the next reload.
                    if (item == null)
                    {
                        Persister.Remove(file.Name);
                    }
                    else
                    {
                        loadedOperations.Add(item);
                    }
                }
            }
            return loadedOperations;
        }

        public void RemoveOperation(T operation)
        {
            if (operation == null)
            {
                return;
            }

            RemoveOperation(operation.Id);
        }

        public void RemoveOperation(string id)
        {
            Log.AppEvent("Removing operation {0}", id);
            // Failures are logged and swallowed, so callers never see an exception from removal;
            // the Exists check below logs any record that is still present.
            try
            {
                Persister.Remove(id);
            }
            catch (Exception e)
            {
                Log.ExceptionHandled("RemoveOperation", e);
            }

            if (Persister.Exists(id))
            {
                Log.AppEventDetail("Failed to remove operation {0}", id);
            }
        }

        internal void CleanupAllPersistedQueue()
        {
            try
            {
                // Returns without doing anything when the call reports false for the folder.
                if (!Persister.DirectoryPath.EnsureDirectoryExists(true))
                    return;

                var di = new DirectoryInfo(Persister.DirectoryPath);
                // Removes the records one by one through the persister, using file names as Ids,
                // and leaves the folder itself in place.
                foreach (var routeFile in di.GetFiles())
                {
                    if(Persister != null)
                    Persister.Remove(routeFile.Name);
                }
            }
            catch (Exception e)
            {
                Log.ExceptionHandled(e);
            }
        }
    }

    public class DownloadProcessStateManager : ProcessStateManager<WinClient.Business.Processes.DownloadProjectData>
    {
        public static DownloadProcessStateManager Instance { get; private set; }
        static DownloadProcessStateManager()
        {
            Instance = new DownloadProcessStateManager();
        }

        /// <summary>
        /// Private, so the only instance is the static Instance, stored under the QueueDown
        /// subfolder.
        /// </summary>
        private DownloadProcessStateManager()
            : base("QueueDown")
        {
        }
    }

    public class UploadProcessStateManager : ProcessStateManager<WinClient.Business.Processes.UploadProjectData>
    {
        public static UploadProcessStateManager Instance { get; private set; }
        static UploadProcessStateManager()
        {
            Instance = new UploadProcessStateManager();
        }

        /// <summary>
        /// Private, so the only instance is the static Instance, stored under the QueueUp
        /// subfolder.
        /// </summary>
        private UploadProcessStateManager()
            : base("QueueUp")
        {
        }
    }
    public class DummyResponse : HttpWebResponse
    {
        /// <summary>
        /// Builds the response through HttpWebResponse's serialization constructor: it fills in the
        /// named fields that constructor reads, with the given status code, an empty header set,
        /// zero content length and a localhost URI.
        /// </summary>
        public static DummyResponse GetForStatus(HttpStatusCode status)
        {            
            var info = new System.Runtime.Serialization.SerializationInfo(typeof(HttpWebResponse), new System.Runtime.Serialization.FormatterConverter());
            info.AddValue("m_HttpResponseHeaders", new WebHeaderCollection());
            info.AddValue("m_Uri", new Uri("http://localhost"));
            info.AddValue("m_Certificate", new System.Security.Cryptography.X509Certificates.X509Certificate());
            info.AddValue("m_Version", new Version());
            info.AddValue("m_StatusCode", (int)status);
            info.AddValue("m_ContentLength", 0);
            info.AddValue("m_Verb", "GET");
            info.AddValue("m_StatusDescription", status.ToString());
            info.AddValue("m_MediaType", "");
            
            return new DummyResponse(info, new System.Runtime.Serialization.StreamingContext());
        }
        protected DummyResponse(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
