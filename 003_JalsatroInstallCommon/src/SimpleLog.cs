/*
 * Appends timestamped text lines to a per-user log file that several processes can share. The
 * static constructor fixes the folder and the process id once. Each instance binds a class name to
 * a file, uses a named mutex with the same name, and trims the file when it passes the size limit.
 * Every public call funnels into LogMessage, which takes the mutex and calls WriteToFile. No level
 * tag is written, so Info, Warn, Error and Debug lines look alike.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalsatro.Extensions;

namespace Jalsatro.Install.Common
{
    public class SimpleLog : ISimpleLog
    {
        /// <summary>
        /// The limit is in kilobytes: 5 * 1024 = 5120 KB. It is compared with the file length as
        /// 5120 * 1024 = 5,242,880 bytes.
        /// </summary>
        private const int MaxLogFileKb = 5 * 1024;
        private static readonly string FileFolder;
        private static readonly string ProcId;

        private readonly string _logFilePath;
        private readonly string _className;
        private readonly Mutex _logLock;

        static SimpleLog()
        {
            ProcId = Process.GetCurrentProcess().Id.ToString();
            FileFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalsatroSettings");
            FileFolder.EnsureDirectoryExists();
        }

        public SimpleLog(string className, string fileName = "log-install.txt")
        {
            // A named mutex is visible to other processes, so instances in any process that log to
            // the same file name share one lock.
            _logLock = new Mutex(false, fileName);
            _className = className;
            _logFilePath = Path.Combine(FileFolder, fileName);

            // Trimming runs without the mutex. Any failure is swallowed, so a failed trim never
            // stops construction.
            try
            {
                var fi = new FileInfo(_logFilePath);
                if (!fi.Exists) return;
                if (fi.Length <= MaxLogFileKb * 1024) return;

                // Only the second half of the lines is kept: 1000 lines keep the last 500, and
                // 1001 lines skip 500 and keep 501. File.Replace swaps the temp copy in, moves the
                // old contents to tmp2, and tmp2 is then deleted.
                string[] allLines = File.ReadAllLines(_logFilePath);
                string tmp1 = Path.GetTempFileName();
                File.WriteAllLines(tmp1, allLines.Skip(allLines.Length / 2));
                string tmp2 = Path.GetTempFileName();
                File.Replace(tmp1, _logFilePath, tmp2);
                File.Delete(tmp2);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void LogMessage(string message, params object[] args)
        {
            // The time is taken before waiting on the mutex, so the line records when the call was
            // made, in UTC.
            DateTime now = DateTime.UtcNow;
            bool lockTaken = false;

            try
            {
                try
                {
                    // If the lock is not taken within 5 seconds, lockTaken stays false and the
                    // write goes ahead without the lock.
                    lockTaken = _logLock.WaitOne(millisecondsTimeout: 5000);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex, whose previous owner exited while holding it, is still
                    // acquired by this thread, so it must be released.
                    lockTaken = true;
                }

                WriteToFile(message, args, now);
            }
            catch (Exception)
            {
                // One retry covers a transient failure such as another writer holding the file. If
                // the retry also fails, the line is dropped.
                try
                {
                    WriteToFile(message, args, now);
                }
                catch (Exception)
                {
                    //ignored
                }
            }
            finally
            {
                // Only the owning thread may call ReleaseMutex, hence the guard.
                if (lockTaken)
                    _logLock.ReleaseMutex();
            }
        }

        private void WriteToFile(string message, object[] args, DateTime now)
        {
            string time = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // For example, process 4120, class Setup and message "Copied {0}" with arg a.dll give
            // "4120 <time> Setup:Copied a.dll". The message is always a composite format string,
            // so literal braces must be doubled even when args is empty.
            string log = $"{ProcId} {time} {_className}:{string.Format(message, args)}";
            File.AppendAllLines(_logFilePath, new[] { log });
        }

        public void AppEvent(string message, params object[] args)
        {
            LogMessage(message, args);
        }

        public void AppEventDetail(string message, params object[] args)
        {
            LogMessage(message, args);
        }

        public void Info(string message)
        {
            LogMessage(message);
        }

        public void Warn(string message)
        {
            LogMessage(message);
        }

        public void Error(string message)
        {
            LogMessage(message);
        }

        /// <summary>
        /// The message becomes the error detail, so these overloads write "Handled" lines rather
        /// than a plain line.
        /// </summary>
        public void Warn(string message, Exception ex)
        {
            ExceptionHandled(message, ex);
        }

        public void Error(string message, Exception ex)
        {
            ExceptionHandled(message, ex);
        }

        public void Debug(string message)
        {
            LogMessage(message);
        }

        public void DebugFormat(string message, params object[] args)
        {
            LogMessage(message, args);
        }

        public void InfoFormat(string message, params object[] args)
        {
            LogMessage(message, args);
        }

        public void ExceptionHandled(Exception ex)
        {
            ExceptionHandled("{0}", ex);
        }

        public void ExceptionHandled(string errorDetail, Exception ex)
        {
            // ex is formatted through ToString, which includes its type, message and stack trace.
            // A null errorDetail becomes "Error". ex must be non-null because InnerException is
            // read next. Only one level of inner exception is written, indented with a tab.
            LogMessage("Handled {0}: {1}", errorDetail ?? "Error", ex);

            if (ex.InnerException != null)
                LogMessage("\tHandled inner {0}: {1}", errorDetail ?? "Error", ex.InnerException);
        }
    }
}
