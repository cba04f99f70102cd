namespace Jalsatro
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using Jalsatro.Interfaces;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;

    /// <summary>
    /// Saves and loads one object of type T as JSON in a single file, upgrading versioned data on
    /// load.
    /// </summary>
    public class JsonNetSerializationPersister<T> : IPersisterWithReset<T> where T : new()
    {
        internal class SerializerSettings
        {
            internal static readonly JsonSerializerSettings Settings;
            static SerializerSettings()
            {
                Settings = new JsonSerializerSettings
                {
                    ContractResolver = new Resolver()
                };
            }

            /// <summary>
            /// Maps property names to the file's camelCase names, with fixed renames for names that
            /// differ, e.g. "UserChannel" becomes "channel" and "Modified" becomes "modified".
            /// </summary>
            private class Resolver : DefaultContractResolver
            {
                protected override string ResolvePropertyName(string propertyName)
                {
                    switch (propertyName)
                    {
                        case "MachineId":
                            return "machineID";
                        case "IsTransferDisabled":
                            return "syncPaused";
                        case "IsSaveOutOfJalsatroOn":
                            return "saveOutsideJalsatroFolder";
                        case "IgnoredOutOfJalsatroDirectories":
                            return "syncIgnoreDirectories";
                        case "IsAutoSync":
                            return "autoSync";
                        case "SubKey":
                            return "subkey";
                        case "UserName":
                            return "username";
                        case "UserChannel":
                            return "channel";
                        default:
                            // An empty name would make Substring(0, 1) throw, so it is returned
                            // unchanged.
                            if (propertyName == "") return propertyName;

                            var theRest = "";
                            if (propertyName.Length > 1)
                            {
                                theRest = propertyName.Substring(1);
                            }
                            return propertyName.Substring(0, 1).ToLower() + theRest;
                    }
                }

                protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
                {
                    var prop = base.CreateProperty(member, memberSerialization);

                    bool serialize = true;
                    // These names are matched after ResolvePropertyName, so they must be in the
                    // camelCase form; matching properties are never read or written.
                    switch (prop.PropertyName)
                    {
                        case "latestVersion":
                        case "hasLoggedIn":
                        case "jalsatroFolder":
                        case "defaultIgnoresSet":
                        case "disableExplorerFavorite":
                        case "isStartupDisabled":
                        case "lastUpdateRejectionTime":
                            serialize = false;
                            break;
                    }

                    if (!serialize)
                    {
                        prop.ShouldDeserialize = _ => false;
                        prop.ShouldSerialize = _ => false;
                    }

                    return prop;
                }
            }
        }

        private readonly string _filePath;
        private readonly bool _indent;
        private readonly object _writeLock = new object();

        public JsonNetSerializationPersister(string filePath, bool indent = true)
        {
            this._indent = indent;
            this._filePath = filePath;
        }

        #region IPersister<T> Members

        public T Load()
        {
            if (File.Exists(this._filePath) == false)
            {
                // A missing file returns default(T) (null for classes), so callers must handle
                // null rather than an empty object.
                return default(T);
            }

            var loaded = JsonConvert.DeserializeObject<T>(File.ReadAllText(this._filePath), SerializerSettings.Settings);

            IVersionedData versionedData = loaded as IVersionedData;
            // UpgradeData runs only on load; the raised Version is written back only by the next
            // Prepare.
            if (versionedData != null && versionedData.Version < versionedData.GetLatestVersion())
            {
                versionedData.UpgradeData();
            }

            return loaded;
        }

        /// <summary>
        /// Serializes an instance of the class to a specified serializable string for performant transfer to another thread.
        /// </summary>
        /// <param name="t">An instance of the typed class</param>
        /// <returns>A serialized string</returns>
        public string Prepare(T t)
        {
            // Saving always stamps the latest version, so data once saved is not upgraded again on
            // its next load.
            IVersionedData versionedData = t as IVersionedData;
            if (versionedData != null)
            {
                versionedData.Version = versionedData.GetLatestVersion();
            }
            return JsonConvert.SerializeObject(t, this._indent ? Formatting.Indented : Formatting.None, SerializerSettings.Settings);
        }

        /// <summary>
        /// Saves the serialized data into the persister file.
        /// </summary>
        /// <param name="content">Serialized data to save</param>
        public void Save(string content)
        {
            // don't save unless we can read it back in
            JsonConvert.DeserializeObject<T>(content);

            /* This version writes to a temp file and then does a file copy.
             * The decent file system will ensure the copy is secure and won't
             * write out a partial file during a crash or power outage.
             */

            var tempPath = Path.GetTempFileName();
            
            File.WriteAllText(tempPath, content);
            Directory.CreateDirectory(Path.GetDirectoryName(this._filePath));

            // The lock serializes copies onto the target file within this instance; separate
            // instances for the same path do not share it.
            lock (this._writeLock)
            {
                File.Copy(tempPath, this._filePath, true);
            }

            // cleanup the temp file
            try { File.Delete(tempPath); }
            catch (Exception) { }
        }

        /// <summary>
        /// Combines the convenience of Prepare/Save
        /// </summary>
        /// <param name="t"></param>
        public void Save(T t)
        {
            var content = this.Prepare(t);
            this.Save(content);
        }

        /// <summary>
        /// Async version of Save(T t)
        /// </summary>
        /// <param name="t"></param>
        public async Task SaveAsync(T t)
        {
            var content = this.Prepare(t);
            await Task.Run(() => this.Save(content));
        }

        public void Reset()
        {
            /* Reset will be called when this data does not match the version
             * recorded on the server. Therefore, we'll remove this file and
             * allow it to be re-created with the default values. */

            File.Delete(this._filePath);
        }

        #endregion IPersister<T> Members

        public bool DataExists => File.Exists(this._filePath);
    }
}
