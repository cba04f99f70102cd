/*
 * Supplies log4net helpers: a process-wide session id, a settable default logger, extension
 * methods that format app events, user actions, network operations and exceptions, and lookup of
 * the log files next to the executing assembly. The static constructor runs before any member is
 * used and publishes the process id as the session id. Every extension method writes nothing when
 * the log is null, so callers can pass DefaultLog before it is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using System.IO;

namespace Jalsatro
{
    public static class LogHelper
    {
        private static readonly int _sessionId;

        private static ILog _defaultLog = null;

        // String array of log file names. This needs to be full list of Jalsatro log files.
        public static readonly string[] LogFileNames = new[]
        {
            "log-file.txt",
            "log-install.txt",
            "log-utility-watch.txt",
            "log-utility-encode.txt",
            "log-utility-decode.txt",
            "pubnub-messaging.log",
            "network-trace.log",
            "log-install.txt.1",
            "log-install.txt.2",
            "log-install.txt.3",
            "log-install.txt.4",
            "log-install.txt.5"
        };

        public static int SessionId { get { return _sessionId; } }

        static LogHelper()
        {
            // The process id serves as the session id, and storing it in GlobalContext makes it
            // available to log4net as the global property "session".
            _sessionId = Process.GetCurrentProcess().Id;
            log4net.GlobalContext.Properties["session"] = _sessionId;
        }

        /// <summary>
        /// Returns ILog that is set up with <see cref="SetDefaultLog"/>. Useful for extension methods.
        /// </summary>
        public static ILog DefaultLog
        {
            get
            {
                return _defaultLog;
            }
        }

        /// <summary>
        /// Sets an ILog that can be accessed via <see cref="DefaultLog"/> for extension method usage.
        /// </summary>
        public static void SetDefaultLog(ILog defaultLog)
        {
            // Only the first non-null logger sticks and later calls are ignored, while passing
            // null leaves the slot open for a later call.
            if (_defaultLog == null) _defaultLog = defaultLog;
        }

        public static void AppEvent(this ILog log, string message, params object[] args)
        {
            // The message always goes through string.Format, so literal braces in it must be
            // doubled even when no args are passed.
            if (log != null) log.InfoFormat("{0}:{1}", SessionId, string.Format(message, args));
        }

        public static void AppEventDetail(this ILog log, string message, params object[] args)
        {
            // With no args the message is logged verbatim, so text such as "{id}" is not parsed as
            // a format item; with args it is formatted as in AppEvent.
            if (args.Any())
            {
                if (log != null) log.DebugFormat("{0}:{1}", SessionId, string.Format(message, args));
            }
            else
            {
                if (log != null) log.DebugFormat("{0}:{1}", SessionId, message);
            }
        }

        public static void UserInput(this ILog log, string action, string target)
        {
            // A null target falls back to the single-argument overload, so the entry reads "User
            // action: X" rather than ending in " on ".
            if (target == null)
            {
                UserInput(log, action);
                return;
            }

            if (log != null) log.InfoFormat("User action: {0} on {1}", action, target);
        }

        public static void UserInput(this ILog log, string action)
        {
            if (log != null) log.InfoFormat("User action: {0}", action);
        }

        public static void NetworkOperation(this ILog log, string action, string server)
        {
            if (log != null) log.InfoFormat("{0} on {1}", action, server);
        }

        public static void NetworkOperation(this ILog log, string action, string server, string data)
        {
            // data must be non-null; text longer than 15000 characters is cut to its first 15000,
            // so a 20000-character payload logs 15000.
            if (data.Length > 15000) data = data.Substring(0, 15000);
            if (log != null) log.InfoFormat("{0} on {1} with {2}", action, server, data);
        }

        public static void NetworkOperationDetail(this ILog log, string action, string server)
        {
            if (log != null) log.DebugFormat("{0} on {1}", action, server);
        }

        public static void NetworkOperationDetail(this ILog log, string action, string server, string data)
        {
            if (data.Length > 15000) data = data.Substring(0, 15000);
            if (log != null) log.DebugFormat("{0} on {1} with {2}", action, server, data);
        }

        /// <summary>
        /// Log an exception that we know about and are handling
        /// </summary>
        public static void ExceptionHandled(this ILog log, Exception ex)
        {
            ExceptionHandled(log, null, ex);
        }

        /// <summary>
        /// ExceptionHandled with an abreviated message
        /// </summary>
        public static void ExceptionHandled(this ILog log, string errorDetail, Exception ex)
        {
            // A null errorDetail becomes "Error", giving "Handled Error". The inner exception gets
            // its own tab-indented entry, and ex itself must not be null.
            if (log != null) log.Error(string.Format("Handled {0}", errorDetail ?? "Error"), ex);
            if (ex.InnerException != null && log != null)  log.Error(string.Format("\tHandled inner {0}", errorDetail ?? "Error"), ex.InnerException);
        }

        /// <summary>
        /// Log an exception that we don't know about and how the app behave differently from what user expects
        /// </summary>
        public static void ExceptionUnhandled(this ILog log, Exception ex)
        {
            ExceptionUnhandled(log, null, ex);
        }

        /// <summary>
        /// ExceptionUnhandled with an abreviated message
        /// </summary>
        public static void ExceptionUnhandled(this ILog log, string errorDetail, Exception ex)
        {
            if (log != null) log.Fatal(string.Format("Unhandled {0}", errorDetail ?? "Error"), ex);
            if (ex.InnerException != null && log != null) log.Fatal(string.Format("\tUnhandled inner {0}", errorDetail ?? "Error"), ex.InnerException);
        }

        public static void LogOnError(this Task task, ILog log, string errorDetail = null)
        {
            // The continuation runs only for faulted tasks; t.Exception is an AggregateException,
            // so its first wrapped exception is what ExceptionHandled logs as the inner entry.
            task.ContinueWith(t => { if (log != null) log.ExceptionHandled(errorDetail, t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns the last 4kb of lines of the log file.
        /// </summary>
        public static string GetRecentLogLines()
        {
            // Uses the first existing path in LogFileNames order, normally log-file.txt; if no
            // listed file exists the result is an empty string.
            var logPath = GetLogFilePaths().FirstOrDefault();
            if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath)) return string.Empty;

            var sb = new StringBuilder();
            try
            {
                // Reads from a temporary copy rather than the live log file. Any failure is
                // swallowed and whatever lines were gathered so far are returned.
                var tempPath = System.IO.Path.GetTempFileName();
                File.Copy(logPath, tempPath, true);

                using (StreamReader sr = new StreamReader(tempPath))
                {
                    // For files over 4096 bytes the read starts 4096 bytes before the end, so the
                    // first returned line may be only part of a line.
                    if (sr.BaseStream.Length > 4096)
                        sr.BaseStream.Seek(-4096, System.IO.SeekOrigin.End);

                    while (sr.ReadLine() is string line) sb.AppendLine(line);
                }
            }
            catch (Exception)
            {
                // We don't know how to handle the exception, so ignore it
            }

            return sb.ToString();
        }

        public static IEnumerable<string> GetLogFilePaths()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Paths are resolved against the executing assembly's directory and filtered to
            // existing files, keeping LogFileNames order; ToList fixes the result at call time.
            return LogFileNames.Select(f => Path.Combine(path, f)).Where(File.Exists).ToList();
        }
    }
}
