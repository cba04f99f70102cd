/*
 * Disposable web-client contract with async file download, progress and completion events,
 * cancellation, a task-based string download, and synchronous file and string downloads.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Jalsatro.Interfaces
{
    public interface IWebClient : IDisposable
    {
        void CancelAsync();
        event AsyncCompletedEventHandler DownloadFileCompleted;
        event System.Net.DownloadProgressChangedEventHandler DownloadProgressChanged;
        event System.Net.DownloadDataCompletedEventHandler DownloadDataCompleted;
        void DownloadFileAsync(Uri uri, string path);
        Task<string> DownloadStringTaskAsync(string updateUri);
        void DownloadFile(string requestString, string file);
        string DownloadString(string url);
    }
}
