/*
 * Keeps one object of type T in a file named state.cache in the per-user, per-assembly isolated
 * store, written and read with DataContractSerializer. Load falls back to a freshly constructed T
 * when the file is missing, empty or unreadable, and deletes content that fails to deserialize so
 * later loads start from defaults. Save overwrites the whole file, Reset deletes it and DataExists
 * checks for it. Each member opens the store itself, so the file is the only state shared between
 * calls.
 */
using System;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using log4net;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    /// <summary>
    /// Saves and loads class/model state.
    /// </summary>
    public class BinarySerializationToIsolatedStoragePersister<T> : IPersisterWithReset<T> where T : new()
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(BinarySerializationToIsolatedStoragePersister<T>));

        private const string StateFileName = "state.cache";

        public T Load()
        {
            // Starts from a new T so that the missing-file, empty-file and bad-content paths all
            // return defaults rather than null.
            var loaded = new T(); // Setup to just load generic defaults, so initial state when new user

            IsolatedStorageFile isolatedStorage;
            try
            {
                isolatedStorage = IsolatedStorageFile.GetUserStoreForAssembly();

                if (!isolatedStorage.FileExists(StateFileName)) return loaded;
            }
            catch (IsolatedStorageException e)
            {
                _log.Error("Failed to load persisted settings", e);
                return loaded;
            }

            try
            {
                // OpenOrCreate can create an empty file here; the length check then leaves the
                // defaults in place instead of handing zero bytes to the serializer.
                using (var f = isolatedStorage.OpenFile(StateFileName, System.IO.FileMode.OpenOrCreate))
                {
                    if (f.Length > 0)
                    {
                        var serializer = new DataContractSerializer(typeof(T));
                        loaded = (T)serializer.ReadObject(f);
                        _log.Info("Loaded persisted settings.");
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                // Only I/O errors get one retry after a 100 ms pause; deserialization failures
                // from the first attempt go straight to the general catch below.
                _log.Error("Failed to load persisted settings. Retrying.", e);
                try
                {
                    Task.Delay(100).Wait();
                    using (var f = isolatedStorage.OpenFile(StateFileName, System.IO.FileMode.OpenOrCreate))
                    {
                        if (f.Length > 0)
                        {
                            var serializer = new DataContractSerializer(typeof(T));
                            loaded = (T)serializer.ReadObject(f);
                            _log.Info("Loaded persisted settings on retry.");
                        }
                    }
                }
                catch (System.IO.IOException e2)
                {
                    _log.Error("Failed to load persisted settings", e2);
                    // A second I/O failure returns default(T), which is null for reference types,
                    // unlike the other failure paths that return a new T.
                    return default(T);
                }
                catch (Exception e2)
                {
                    _log.Error("Failed to deserialize persisted settings", e2);
                    // Content that opens but does not deserialize is deleted, and loaded is still
                    // the fresh T, so the caller gets defaults.
                    isolatedStorage.DeleteFile(StateFileName);
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to deserialize persisted settings", e);
                isolatedStorage.DeleteFile(StateFileName);
            }
            return loaded;
        }

        public void Reset()
        {
            try
            {
                var isolatedStorage = IsolatedStorageFile.GetUserStoreForAssembly();
                if (isolatedStorage.FileExists(StateFileName)) isolatedStorage.DeleteFile(StateFileName);
            }
            catch (IsolatedStorageException e)
            {
                _log.Error("Failed to reset persisted settings", e);
            }
        }

        public void Save(T t)
        {
            try
            {
                // FileMode.Create truncates any earlier state, so each save replaces the whole
                // file. Only isolated-storage errors are caught and logged; serialization errors
                // from WriteObject reach the caller.
                using (var f = IsolatedStorageFile.GetUserStoreForAssembly().OpenFile(StateFileName, System.IO.FileMode.Create))
                {
                    var serializer = new DataContractSerializer(typeof(T));
                    serializer.WriteObject(f, t);
                }
            }
            catch (IsolatedStorageException e)
            {
                _log.Error("Failed to save persisted settings", e);
            }
        }

        public bool DataExists
        {
            get
            {
                try
                {
                    var isolatedStorage = IsolatedStorageFile.GetUserStoreForAssembly();
                    return isolatedStorage.FileExists(StateFileName);
                }
                catch (IsolatedStorageException e)
                {
                    // Store errors are logged and reported as no data.
                    _log.Error("Failed to load persisted settings", e);
                    return false;
                }
            }
        }
    }
}
