using log4net;
using Jalsatro.Extensions;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Jalsatro
{
    /// <summary>
    /// Manages the handling of loading a DLL into native memory.
    /// </summary>
    public class DynamicDllLoader
    {
        /// <summary>
        /// The Log Manager object for logging activity of this class.
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger("DynamicDllInvoker");

        /// <summary>
        /// The storage of the computed path for loading DLLs.
        /// </summary>
        private static string _path = null;

        /// <summary>
        /// Sets the DLL directory to fetch DLLs from.
        /// </summary>
        /// <param name="path">The path to set as the DLL directory.</param>
        /// <returns>Whether or not the directory was successfully set.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string path);

        /// <summary>
        /// Loads a dynamic link library into native memory.
        /// </summary>
        /// <param name="fileName">The file name of the DLL to load.</param>
        /// <returns>The handle to the library.</returns>
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Gets the platform base path string.
        /// </summary>
        /// <returns>The platform base path string.</returns>
        private static string GetPlatformBasePath()
        {
            // We don't care if multiple threads set this at the same time favor speed there.
            if (_path == null)
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                var entryAssembly = Assembly.GetEntryAssembly();
                // Without an entry assembly, for example under a test host, the path falls back to
                // this assembly's location.
                var path = entryAssembly != null ? entryAssembly.Location : new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                var root = Path.GetDirectoryName(path);

                // Native DLLs are expected in a subfolder named after the platform string, beside
                // the executable.
                var platform = NativeAccess.GetPlatformString();

                Log.InfoFormat("Setting up dynamic loading for platform {0} in {1}", platform, root);

                // Set once and reused; the result is computed again only while it is still null.
                _path = Path.Combine(root, platform);
            }

            return _path;
        }

        /// <summary>
        /// Sets the unmanaged DLL directory to the platform directory, logging if that fails.
        /// </summary>
        private static void SetUnmanagedDllDirectory()
        {
            var path = GetPlatformBasePath();
            // SetDllDirectory affects the whole process's search path for later native loads,
            // including DllImport loads by plain name.
            if (!SetDllDirectory(path))
            {
                Log.ErrorFormat("Failed to set directory {0} as default DLL load location.", path);
            }
        }

        /// <summary>
        /// Initializes the <see cref="DynamicDllLoader" /> class.
        /// </summary>
        static DynamicDllLoader()
        {
            // Running this here means any call into the class, even the empty Initialize, sets the
            // DLL directory first.
            SetUnmanagedDllDirectory();
        }

        /// <summary>
        /// Basic initializer for all Dll Importing.
        /// </summary>
        public static void Initialize() { }

        /// <summary>
        /// Loads a dynamic link library into memory.
        /// </summary>
        /// <param name="dllName">The file name of the DLL to find in the base path.</param>
        /// <param name="throwIfNotFound">Whether or not to throw if the DLL is not found</param>
        /// <returns>Whether or not the initialization succeeded. False if failure and this is not set to throw.</returns>
        public static bool Initialize(string dllName, bool throwIfNotFound = true)
        {
            var fullPath = Path.Combine(GetPlatformBasePath(), dllName);
            try
            {
                // Loading by full path ensures that a later DllImport by the same name binds to
                // this module already in memory.
                if (LoadLibrary(fullPath) == IntPtr.Zero)
                {
                    // This must be read straight after LoadLibrary, before any other call that
                    // could overwrite the last error.
                    var errno = Marshal.GetLastWin32Error();
                    throw new DllNotFoundException(String.Format("DLL {0} could not be located in {1}. Error {2}.", dllName, fullPath, errno));
                }

                Log.InfoFormat("Loaded DLL {0}", fullPath);

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Loading failed for DLL " + fullPath, e);
                if (throwIfNotFound)
                {
                    // Both the DllNotFoundException above and any marshalling error are logged
                    // first and then rethrown unchanged.
                    throw;
                }

                return false;
            }
        }
    }
}
