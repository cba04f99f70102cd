/*
 * Persists one object of type T as a JSON file at a fixed path, using one
 * DataContractJsonSerializer per instance. Load returns a new T when the file is absent. Save
 * writes the object directly, while Prepare and the byte-array Save let serialization and writing
 * happen as separate steps.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using Jalsatro.Interfaces;

namespace Jalsatro
{
    public class JsonSerializationPersister<T> : IPersisterWithReset<T> where T : new()
    {
        private readonly string filePath;
        private readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

        public JsonSerializationPersister(string filePath)
        {
            this.filePath = filePath;
        }

        public T Load()
        {
            if (!File.Exists(filePath)) return new T();
            
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        public byte[] Prepare(T t)
        {
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, t);
                return stream.ToArray();
            }
        }

        public void Save(byte[] content)
        {
            // FileMode.Create truncates an existing file, so the bytes fully replace earlier
            // content.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                stream.Write(content, 0, content.Length);
            }
        }

        public void Save(T t)
        {
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                serializer.WriteObject(stream, t);
            }
        }

        public void Reset()
        {
            // File.Delete does not throw when the file is already gone, so Reset can be called
            // repeatedly.
            File.Delete(filePath);
        }

        public bool DataExists
        {
            get { return File.Exists(filePath); }
        }
    }
}
