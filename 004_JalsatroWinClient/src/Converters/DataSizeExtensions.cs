namespace Jalsatro.WinClient.Converters
{
    public static class DataSizeExtensions
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// The size for people to read, e.g. 1288490188 gives "1.2 GB".
        /// </summary>
        public static string GetAsDataSize(this long bytes)
        {
            double size = bytes;
            var unit = 0;
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{size:0.#} {Units[unit]}";
        }
    }
}
