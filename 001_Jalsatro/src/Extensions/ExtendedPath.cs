/*
 * Wraps file and directory operations so they keep working past 247 characters.
 * VerifyLongPathPrefix puts the \\?\ prefix on any path longer than MaxPath, and the existence
 * checks, full-path lookup, handle opening, directory creation and file copy or move then call
 * NativeAccess with that form, while FileExists and ReadAllBytes send shorter paths through
 * ordinary System.IO. When a NativeAccess call reports failure, the last Win32 error is read at
 * once and thrown as a Win32Exception reading "Error code action: system message."
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace Jalsatro.Extensions
{
    public class ExtendedPath
    {
        //for tests and enabling extra-long paths
        private const int MaxPath = 247;

        //prepending this to short paths somehow allows us to access exceptionally long ones
        private const string LongPathPrefix = @"\\?\";



        //Sample usage with a file that is too long
        public async static Task ExecuteForLongFilePathAsync(string finalFileName, Func<string, Task> executeOnTempPath)
        {
            string tempFileName;

            // Path.GetTempFileName creates an empty file under the temp folder and returns its
            // short path, so the callback writes where the length limit does not apply; if the
            // callback throws, the await rethrows it and no move is attempted.
            tempFileName = Path.GetTempFileName();
            //empty file located temporarily
            await executeOnTempPath.Invoke(tempFileName);

            //Move tmp file to final file name - bypassing MAX_PATH
            await System.Threading.Tasks.Task.Run(() =>
            {
                // The move runs on the thread pool; only the destination gets the prefix, since
                // the temp path is short, and a false return becomes an exception that surfaces
                // through the awaited task.
                if (!NativeAccess.MoveFile(tempFileName, VerifyLongPathPrefix(finalFileName)))
                {
                    // The error code is read right after the failed call, before any other call
                    // can replace it; the second Win32Exception exists only to get the system text
                    // for that code.
                    var err = Marshal.GetLastWin32Error();
                    var win32Exception = new Win32Exception(err);
                    throw new Win32Exception(err, $"Error {err} moving file to '{finalFileName}': {CheckAddDotEnd(win32Exception.Message)}");
                }
            });
        }



        public static bool FileExists(string filePath)
        {
            // Paths under 247 characters use File.Exists; a path of exactly 247 takes the native
            // branch but is not prefixed, because VerifyLongPathPrefix only adds the prefix above
            // 247.
            if (filePath.Length < MaxPath)
            {
                return File.Exists(filePath);
            }
            else
            {
                filePath = VerifyLongPathPrefix(filePath);
                NativeAccess.WIN32_FILE_ATTRIBUTE_DATA fileAttr = new NativeAccess.WIN32_FILE_ATTRIBUTE_DATA();
                return (NativeAccess.GetFileAttributesEx(filePath,
                    0, ref fileAttr) &&
                    fileAttr.dwFileAttributes != (FileAttributes)(-1) &&
                    (fileAttr.dwFileAttributes & FileAttributes.Directory) == 0);
            }
        }

        public static bool DirectoryExists(string directoryPath)
        {
            // Unlike FileExists there is no short-path branch: every path goes through the native
            // attribute query, and the directory bit must be set.
            directoryPath = VerifyLongPathPrefix(directoryPath);
            NativeAccess.WIN32_FILE_ATTRIBUTE_DATA fileAttr = new NativeAccess.WIN32_FILE_ATTRIBUTE_DATA();
            return (NativeAccess.GetFileAttributesEx(directoryPath,
                0, ref fileAttr) &&
                fileAttr.dwFileAttributes != (FileAttributes)(-1) &&
                (fileAttr.dwFileAttributes & FileAttributes.Directory) != 0);
        }

        public static FileStream OpenRead(string path)
        {
            var handle = CreateFileHandle(path,
                NativeAccess.CreationDisposition.OpenExisting,
                NativeAccess.FileAccess.GenericRead,
                NativeAccess.FileShare.Read);
            // The FileStream takes the handle, so disposing the stream closes it; while it is
            // open, others may only open the file for reading.
            return new FileStream(handle, System.IO.FileAccess.Read);
        }

        public static byte[] ReadAllBytes(string path)
        {
            using (FileStream fs = path.Length < MaxPath ?
                new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read) :
                OpenRead(path))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        public static void CreateDirectory(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath)) throw new ArgumentNullException("directoryPath");
            string basePart;
            string[] childParts;
            // For C:\a\b the drive part is C: and the parts are a and b, so C:\a is checked and
            // made before C:\a\b; a path with no drive letter gets an empty base and is rebuilt
            // from its first part.
            SplitFolderPath(directoryPath, out basePart, out childParts);
            string currPath = basePart;
            foreach (var part in childParts)
            {
                currPath = CombinePaths(currPath, part);
                if (!DirectoryExists(currPath))
                {
                    CreateDirectoryCore(currPath);
                }
            }
        }

        public static string CombinePaths(string path1, string path2)
        {
            // An empty part yields the other part unchanged. Otherwise exactly one separator (a
            // backslash on Windows) joins the two.
            if (string.IsNullOrEmpty(path1)) return path2;
            if (string.IsNullOrEmpty(path2)) return path1;
            // For C:\a\ and \b the trims give C:\a and b, joined as C:\a\b.
            return string.Format(@"{0}{2}{1}", path1.TrimEnd('\\', Path.DirectorySeparatorChar), path2.TrimStart('\\', Path.DirectorySeparatorChar), Path.DirectorySeparatorChar);
        }

        public async static Task<string> GetTempCopyAsync(string longFileName)
        {
            // Paths that IsLongPath rejects are returned as they are, so the caller gets back
            // either its own path or a new temp copy.
            if (!IsLongPath(longFileName)) return longFileName;
            string tempFileName = Path.GetTempFileName();
            await Task.Run(() =>
            {
                // Overwrite is allowed here because GetTempFileName has already created the empty
                // target file.
                if (!NativeAccess.CopyFile(VerifyLongPathPrefix(longFileName),
                    tempFileName, false))
                {
                    var err = Marshal.GetLastWin32Error();
                    var win32Exception = new Win32Exception(err);
                    throw new Win32Exception(err, $"Error {err} copying file '{longFileName}': {CheckAddDotEnd(win32Exception.Message)}");
                }
            });
            return tempFileName;
        }

        public static bool IsLongPath(string filePath)
        {
            // A path of 248 characters, or one already starting with \\?\, counts as long; exactly
            // 247 does not.
            if (filePath.Length > MaxPath) return true;
            if (filePath.StartsWith(LongPathPrefix)) return true;
            return false;
        }

        /// <summary>
        /// Checks for both local notations (fileNamesAreLong) and when full path combines shit and it's longer than the max path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsLongPathOfAnyForm(string filePath)
        {
            if (IsLongPath(filePath))
                return true;
            try
            {
                // Catches relative paths that are short as written but exceed the limit once
                // resolved against the current directory; only PathTooLongException is caught, so
                // other path errors propagate.
                Path.GetFullPath(filePath);
            }
            catch (PathTooLongException)
            {
                return true;
            }
            return false;
        }

        public static string GetFullPath(string path)
        {
            path = VerifyLongPathPrefix(path);
            StringBuilder buffer = new StringBuilder();
            // The first call, with a zero-size buffer, returns the length needed; that sizes the
            // buffer for the second call, whose zero or negative result is treated as failure.
            int bufferSize = NativeAccess.GetFullPathName(
                path, 0, buffer, IntPtr.Zero);
            buffer.Length = bufferSize;
            bufferSize = NativeAccess.GetFullPathName(path, buffer.Length,
                buffer, IntPtr.Zero);
            if (bufferSize <= 0)
            {
                var err = Marshal.GetLastWin32Error();
                var win32Exception = new Win32Exception(err);
                throw new Win32Exception(err, $"Error {err} getting full path for '{path}': {CheckAddDotEnd(win32Exception.Message)}");
            }
            return buffer.ToString();
        }

        private static SafeFileHandle CreateFileHandle(string filePath,
            NativeAccess.CreationDisposition creationDisposition,
            NativeAccess.FileAccess fileAccess,
            NativeAccess.FileShare fileShare)
        {
            filePath = VerifyLongPathPrefix(filePath);
            var handle = NativeAccess.CreateFile(filePath,
                fileAccess,
                fileShare,
                IntPtr.Zero,
                creationDisposition,
                0,
                IntPtr.Zero);
            // The error is captured straight after CreateFile and used only if the handle turns
            // out invalid.
            var err = Marshal.GetLastWin32Error();
            if (handle.IsInvalid)
            {
                var win32Exception = new Win32Exception(err);
                throw new Win32Exception(err, $"Error {err} creating file handle for file path '{filePath}': {CheckAddDotEnd(win32Exception.Message)}");
            }
            return handle;
        }

        private static string VerifyLongPathPrefix(string path)
        {
            // Null or empty passes through, an existing prefix is kept so repeated calls never
            // double it, and only paths over 247 characters gain the prefix.
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith(LongPathPrefix))
            {
                return path;
            }
            else
            {
                if (path.Length > MaxPath)
                {
                    return LongPathPrefix + path;
                }
                return path;
            }
        }

        private static void CreateDirectoryCore(string directoryPath)
        {
            directoryPath = VerifyLongPathPrefix(directoryPath);
            if (!NativeAccess.CreateDirectory(directoryPath, IntPtr.Zero))
            {
                int num = Marshal.GetLastWin32Error();
                var w32Exception = new Win32Exception(num);
                throw new Win32Exception(num, $"Error {num} creating directory '{directoryPath}': {CheckAddDotEnd(w32Exception.Message)}");
            }
        }

        private static string CheckAddDotEnd(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return ".";
            text = text.Trim();
            if (!text.EndsWith("."))
                return text + ".";
            return text;
        }

        private static string ForceRemoveLongPathPrefix(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith(LongPathPrefix))
            {
                return path.Substring(LongPathPrefix.Length);
            }
            return path;
        }

        /// <summary>
        /// Splits a directory path into the drive part and then the individual parts of the path
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="basePart"></param>
        /// <param name="childParts"></param>
        private static void SplitFolderPath(string directoryPath, out string basePart, out string[] childParts)
        {
            // The prefix must go first: GetDrive on \\?\C:\x finds a backslash before the colon
            // and would return an empty drive.
            directoryPath = ForceRemoveLongPathPrefix(directoryPath);
            basePart = GetDrive(directoryPath);
            var sansBase = directoryPath.Substring(basePart.Length);
            childParts = sansBase.Trim(new[] {'\\'})
                .Split(new[] {'\\'}, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string GetDrive(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            int indProb = path.IndexOf(':'); // does path look like C:\...
            int indSep = path.IndexOf('\\');
            // The colon must sit after index 0 with no backslash before it: C:\x gives C:, while
            // x\C: or a path with no colon gives an empty string.
            if (indProb <= 0 || (indSep >= 0 && indSep <= indProb))
                return string.Empty;                // invalid path (relative, doesn't have drive letter...)
            return path.Substring(0, indProb + 1);  // extract C:

        }

        public static void DirectoryCopy(string source, string destination, bool recursive)
        {
            if (!DirectoryExists(source))
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                    + source);
            }
            if (!DirectoryExists(destination))
            {
                CreateDirectory(destination);
            }

            // Get the file contents of the directory to copy.
            var dir = new DirectoryInfo(VerifyLongPathPrefix(source));

            // Files are copied before subdirectories, and a file already at the target throws, so
            // the copy stops partway with the earlier files and folders left in place.
            foreach (var file in dir.GetFiles())
            {
                //copy each file into it's new directory.
                var targetFilePath = CombinePaths(destination, file.Name);
                // The native copy takes paths past MAX_PATH, and throws if the target file already
                // exists.
                if (!NativeAccess.CopyFile(VerifyLongPathPrefix(file.FullName), VerifyLongPathPrefix(targetFilePath), true))
                {
                    var err = Marshal.GetLastWin32Error();
                    var win32Exception = new Win32Exception(err);
                    throw new Win32Exception(err, $"Error {err} copying file '{file.FullName}': {CheckAddDotEnd(win32Exception.Message)}");
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (!recursive) return;

            // file.FullName and subDir.FullName can already carry the prefix because the
            // DirectoryInfo was built from a prefixed source, and VerifyLongPathPrefix leaves such
            // paths unchanged rather than doubling it.
            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                var temppath = CombinePaths(destination, subDir.Name);
                DirectoryCopy(subDir.FullName, temppath, true);
            }
        }

        public static string GetDirectoryName(string filePath)
        {
            // Purely string work: C:\a\b.txt gives C:\a, C:\a\ gives C:\a, and a name with no
            // backslash gives an empty string.
            var pathParts = filePath.Split('\\');
            return string.Join("\\", pathParts.Take(pathParts.Count() - 1));
        }
    }
}
