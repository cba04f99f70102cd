/*
 * A command-line utility whose first argument picks one mode: encoding or decoding audio through
 * LibSasInterop, watching all current drives for saved session files, scanning a folder tree for
 * session files or Serum plugin DLLs, or registering a protocol handler. Results are written to
 * standard output as pipe-separated lines, with paths hex-encoded by
 * UnicodeStringToByteArrayString. Main configures log4net before any mode runs. The static
 * constructor hooks global exception handlers, which log only once Log has been set. The project
 * scan stops the process when "exit" is read from standard input.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CSharpTest.Net.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Jalsatro;
using Jalsatro.Extensions;
using BelreVel;
using Jalsatro.WinClient.Business;
using Jalsatro.Install.Common;
using Process = System.Diagnostics.Process;

namespace BelreVel
{
    class Program
    {
        /// <summary>
        /// Stays null until Main configures logging, so anything that logs before then must check
        /// for null.
        /// </summary>
        private static ILog Log;

        private static readonly object _fileLock = new object();

        /// <summary>
        /// Runs before Main, so the handlers are attached before any task starts, even though Log
        /// is still null at that point.
        /// </summary>
        static Program()
        {
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += DomainUnhandledException;
        }

        private static void Main(string[] args)
        {
            try
            {
                var rootCmd = args.FirstOrDefault();

                // Stores the mode name without its leading or trailing slashes or dashes, so
                // "/encode" becomes "encode", and an empty args array gives "other".
                GlobalContext.Properties["UtilFunction"] = (rootCmd ?? "other").Trim('/','\\','-');
                BasicConfigurator.Configure();
                Log = LogManager.GetLogger("BelreVel");

                LogHelper.AppEvent(Log, "Starting with args: {0}", string.Join(",", args));

                // Mode names are compared exactly and case-sensitively, so "/Encode" falls through
                // to the unknown-arguments branch.
                if (rootCmd == "/encode") // Encode from RAW to Lossless
                {
                    try
                    {
                        Encode(args);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Encode error", ex);
                    }
                }
                else if (rootCmd == "/decode") // Decode from Lossless to RAW
                {
                    try
                    {
                        Decode(args);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Decode error", ex);
                    }
                }
                else if (rootCmd == "/watch") // Watch for changes in sessions
                {
                    // Console.Read blocks until input arrives; only then are the returned watchers
                    // disposed, followed by CloseAll.
                    var watchers = RunFileWatching(args);
                    Console.Read();
                    watchers.Dispose();
                    SystemWideFileWatcher.CloseAll();
                }
                else if (rootCmd == "/projectscan")
                {
                    // A background reader ends the whole process with Environment.Exit once a line
                    // equals "exit", even in the middle of a scan.
                    Task.Run(() =>
                    {
                        string exitCmd = null;
                        while (exitCmd != "exit")
                        {
                            exitCmd = Console.ReadLine();
                        }
                        Console.WriteLine("Ending utility process");
                        Environment.Exit(0);
                    });

                    // Both counters grow for every file visited, not only for matches, so the
                    // progress figures cover the whole tree.
                    long fileCount = 0;
                    long sizeScanned = 0;
                    var extensions = ExternalProcess.AllSessionFileExtensions;
                    FindFile.AllFilesIn(args.ElementAtOrDefault(1),
                        e =>
                        {
                            fileCount++;
                            sizeScanned += e.Length;
                            // Matching files always report; a non-matching file reports progress
                            // only when it is every 517th file visited, so the 1034th file emits a
                            // Progress line unless it matches, in which case it emits Found.
                            if (extensions.Contains(e.Extension))
                            {
                                OnFoundFile(e, fileCount, sizeScanned);
                            }
                            else if (fileCount % 517 == 0)
                            {
                                UpdateFileCount(e, fileCount, sizeScanned);
                            }
                        });
                }
                else if (rootCmd == "/pluginscan")
                {
                    // Contains on a string array uses ordinal equality, so "serum.dll" would not
                    // match.
                    var serumPlugins = new[] {"Serum.dll", "Serum_x64.dll"};

                    FindFile.AllFilesAndFoldersIn(args.ElementAtOrDefault(1),
                        e =>
                        {
                            if (serumPlugins.Contains(e.Name))
                            {
                                OnFoundFile(e); // No file count or size information
                            }
                        });
                }
                else if (rootCmd == "/protocols")
                {
                    // The handler is registered only with admin rights; otherwise the mode just
                    // logs an error and does nothing.
                    if (InstallManager.IsRunningAsAdmin())
                    {
                        Log.Debug("Running as admin for protocol setup");
                        var protoPath = args.ElementAtOrDefault(1);
                        Log.DebugFormat("Setting protocol for: {0}", protoPath);
                        InstallManager.AddProtocolHandler(protoPath);
                    }
                    else
                    {
                        Log.Error("Attempting protocol setup without permissions");
                    }
                }
                else
                {
                    Log.ErrorFormat("Unknown arguments: [{0}]", string.Join(" ", args));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Utility error", ex);
            }
        }

        /// <summary>
        /// Builds "Found|hexpath|filetime" and appends "|count" and "|size" only when nonzero; with
        /// count 3 and size 1200 it prints "Found|&lt;hex&gt;|&lt;filetime&gt;|3|1200". A zero size
        /// drops its field even while the count is present.
        /// </summary>
        private static void OnFoundFile(FindFile.FileFoundEventArgs e, long fileCount = 0, long fileSize = 0)
        {
            var startTime = e.LastWriteTimeUtc;
            var foundPathString = e.FullPath.UnicodeStringToByteArrayString();
            var fileCountStr = fileCount > 0 ? $"|{fileCount}" : "";
            var fileSizeStr = fileSize > 0 ? $"|{fileSize}" : "";
            Console.WriteLine($"Found|{foundPathString}|{startTime.ToFileTimeUtc()}{fileCountStr}{fileSizeStr}");
        }

        private static void UpdateFileCount(FindFile.FileFoundEventArgs e, long fileCount, long fileSize)
        {
            var foundPathString = e.FullPath.UnicodeStringToByteArrayString();
            // The "-" takes the timestamp's place, so the count and size sit in the same positions
            // as in a Found line.
            Console.WriteLine($"Progress|{foundPathString}|-|{fileCount}|{fileSize}");
        }

        private static void Encode(string[] args)
        {
            // Arguments 1 to 3 are source, destination and codec; any that are missing come
            // through as null.
            var sourcePath = args.ElementAtOrDefault(1);
            var destPath = args.ElementAtOrDefault(2);
            var codecName = args.ElementAtOrDefault(3);
            LogHelper.AppEvent(Log, "Encoding {0} to {1} with {2}", sourcePath, destPath, codecName);
            LibSasInterop.EncodeRawToFlac(sourcePath, destPath, codecName);
        }

        private static void Decode(string[] args)
        {
            var sourcePath = args.ElementAtOrDefault(1);
            var destPath = args.ElementAtOrDefault(2);
            // The placeholders are swapped so the message names the destination first.
            LogHelper.AppEvent(Log, "Decoding to {1} from {0}", sourcePath, destPath);
            LibSasInterop.DecodeFromFlac(sourcePath, destPath);
        }

        private static IDisposable RunFileWatching(string[] args)
        {
            var baseFolderOverride = args.ElementAtOrDefault(1);
            var currentUserFolderOverride = args.ElementAtOrDefault(2);
            // The folder overrides are applied before the watchers are created; missing arguments
            // pass null.
            JalsatroDirectory.SetBaseFolderOverride(baseFolderOverride);
            JalsatroDirectory.SetCurrentUserFolderOverride(currentUserFolderOverride);
           
            return SystemWideFileWatcher.CreateForAllCurrentDrives(data =>
            {
                var fullDataKey = data.Key;
                // The key holds the path followed by ";" and a suffix, and the cut at the last ";"
                // keeps only the path, so "C:\x\song.als;als" gives "C:\x\song.als".
                var extensionIndex = fullDataKey.LastIndexOf(";", StringComparison.InvariantCulture);
                var actualFilePath = fullDataKey.Substring(0, extensionIndex);
                LogHelper.AppEvent(Log, "Standard output of external change: {0}", actualFilePath);
                // This is a case-sensitive substring test, so any path containing the root
                // directory text is skipped.
                if (actualFilePath.Contains(JalsatroDirectory.GetRootDir()))
                {
                    // Ignore changes inside Jalsatro's own root directory
                    return;
                }
                LogHelper.AppEvent(Log, "Notifying of Out of Jalsatro save.");
                var actualFilePathHex = actualFilePath.UnicodeStringToByteArrayString();

                Console.WriteLine($"NewSaveLocation|{actualFilePathHex}");
            }, null);
        }

        #region Global Exception Management

        static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (Log != null)
            {
                // Logs the aggregate exception and its first inner exception, then each inner
                // exception on its own line.
                Log.FatalFormat("Task Exception {0}\n{1}", e.Exception, e.Exception.InnerException);
                foreach (var inner in e.Exception.InnerExceptions)
                    Log.FatalFormat("\tAggregate Inner {0}", inner);
            }
        }

        static void DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Log != null)
                Log.FatalFormat("Domain Exception {0}", e.ExceptionObject);
        }

        #endregion 
    }
}
