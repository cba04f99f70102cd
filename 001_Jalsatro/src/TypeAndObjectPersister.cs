/*
 * Stores each object in its own file under DirectoryPath as two lines: the runtime type's
 * assembly-qualified name, then its JSON from DataContractJsonSerializer. Load reads both lines
 * back, and Deserialize rebuilds the object as that stored type before casting to T, so derived
 * types survive a round trip. Save writes through a temporary file, and Remove retries deletion.
 */
using System;
using System.Threading;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    /// <summary>
    /// JSON file-based serializer that stores class type with object so it can load objects into appropriate classes.
    /// </summary>
    public class TypeAndObjectPersister<T> : ITypeAndObjectPersister<T>
    {
        public string DirectoryPath { get; private set; }

        /// <summary>
        /// Setup object to write and read from the given directory.
        /// </summary>
        public TypeAndObjectPersister() { }
        public TypeAndObjectPersister(string directoryPath)
        {
            DirectoryPath = directoryPath;
            DirectoryPath.EnsureDirectoryExists(false);
        }

        public T Load(string fileName)
        {
            if (!DirectoryPath.EnsureDirectoryExists()) return default(T);

            var path = Path.Combine(DirectoryPath, fileName);

            string typeName;
            string serializedObject;

            using (var reader = new StreamReader(path))
            {
                typeName = reader.ReadLine();
                // The serializer's default output has no line breaks, so the JSON fits on the
                // second line; a file with only one line yields null and then default(T).
                serializedObject = reader.ReadLine();
            }

            return Deserialize(typeName, serializedObject);
        }

        /// <summary>
        /// Unserialize object back into proper type.
        /// </summary>
        public T Deserialize(string typeName, string serializedObject)
        {
            if (serializedObject == null) return default(T);
            // A type name that cannot be resolved makes Type.GetType return null, which the
            // serializer constructor rejects with an exception.
            var serializer = new DataContractJsonSerializer(Type.GetType(typeName));

            using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(serializedObject)))
            {
                return (T)serializer.ReadObject(memStream);
            }
        }

        public void Save(T obj, string fileName)
        {
            DirectoryPath.EnsureDirectoryExists(false);
            // The content is written to a temporary file first and then copied over the target, so
            // the target is touched only after the whole text is written; a failure to delete the
            // temporary copy is ignored.
            var temp = Path.GetTempFileName();
            var path = Path.Combine(DirectoryPath, fileName);

            using (var writer = new StreamWriter(temp))
            {
                var type = obj.GetType();
                writer.WriteLine(type.AssemblyQualifiedName);
                var serializedObject = SerializeObject(obj);
                writer.WriteLine(serializedObject);
            }

            File.Copy(temp, path, true);

            try { File.Delete(temp); }
            catch { }
        }

        public void Remove(string fileName)
        {
            if (!DirectoryPath.EnsureDirectoryExists()) return;
            var filePath = Path.Combine(DirectoryPath, fileName);

            Action removeAction = () => File.Delete(filePath);

            ExecuteWithRetry(removeAction);
        }

        public bool Exists(string fileName)
        {
            if (!DirectoryPath.EnsureDirectoryExists()) return false;
            return File.Exists(Path.Combine(DirectoryPath, fileName));
        }

        public string SerializeObject(T obj)
        {
            // Uses the object's runtime type rather than T, so members of derived types are
            // written and match the type name Save stores.
            var serializer = new DataContractJsonSerializer(obj.GetType());

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, obj);
                stream.Position = 0;

                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static void ExecuteWithRetry(Action action, int retryCount = 5)
        {
            for (var retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    action.Invoke();
                }
                catch
                {
                    // With the default five attempts, the waits after failures are 100, 600, 1100,
                    // 1600 and 2100 ms; if all five fail, the last exception is swallowed.
                    Thread.Sleep(100 + (500 * retry));
                    continue;
                }
                break;
            }
        }
    }
}
