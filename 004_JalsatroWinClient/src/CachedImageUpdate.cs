namespace Jalsatro.WinClient
{
    /// <summary>
    /// Tells that the cached image for a key is now at a new file.
    /// </summary>
    public class CachedImageUpdate
    {
        public CachedImageUpdate(string key, string path)
        {
            Key = key;
            Path = path;
        }

        public string Key { get; }

        public string Path { get; }
    }
}
