/*
 * Shows a sample download as a row with downloaded and total file counts as text, refreshed from
 * the process on each of its progress events.
 */
using System.Linq;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public class DownloadSampleItemViewModel : TransferItemViewModelBase
    {
        private readonly DownloadSampleProcess downloadSample;

        private string downloadedCount;

        private string totalCount;

        public DownloadSampleItemViewModel(DownloadSampleProcess downloadSample) : base(downloadSample)
        {
            this.downloadSample = downloadSample;
            // Starts from the number of samples in the process data; the first progress event
            // replaces it with the process's own total.
            TotalCount = downloadSample.Data.SampleDatas.Count().ToString();
            DownloadedCount = "0";

            downloadSample.ProgressChanged += DownloadSampleOnProgressChanged;
        }

        private void DownloadSampleOnProgressChanged()
        {
            // Both counts are re-read together on every event; for example 3 of 10 files gives
            // DownloadedCount "3" and TotalCount "10".
            TotalCount = downloadSample.TotalFilesToDownload.ToString();
            DownloadedCount = downloadSample.TotalFilesDownloaded.ToString();
        }

        public override string TransferType
        {
            get
            {
                return "Download";
            }
        }

        public string FileName
        {
            get
            {
                return downloadSample.ActiveSampleFileName;
            }
        }

        public string DownloadedCount
        {
            get
            {
                return downloadedCount;
            }
            set
            {
                // The comparison is on the text, so a repeated count raises no change.
                if (value == downloadedCount)
                {
                    return;
                }

                downloadedCount = value;
                OnPropertyChanged();
            }
        }

        public string TotalCount
        {
            get
            {
                return totalCount;
            }
            set
            {
                if (value == totalCount)
                {
                    return;
                }

                totalCount = value;
                OnPropertyChanged();
            }
        }
    }
}
