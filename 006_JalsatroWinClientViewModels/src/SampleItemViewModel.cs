/*
 * Row model for one sound sample file, with a bindable name, date, extension, path and play/copy
 * flags, plus three commands that stay disabled while IsLoading is set. Playing is not handled
 * here: the toggle command raises PlaySampleEvent so the owning list decides what plays. The other
 * commands copy the file to the clipboard as a file drop or open its folder. FilePath exposes
 * LocalPath for dragging.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.ViewModels
{
    public class SampleItemViewModel : BaseViewModel, IDragable
    {
        #region public members

        public string SampleName
        {
            get { return this.sampleName; }
            set
            {
                if (value == this.sampleName) return;
                this.sampleName = value;
                this.OnPropertyChanged("SampleName");
            }
        }

        public DateTime Updated
        {
            get { return this.updated; }
            set
            {
                if (value == this.updated) return;
                this.updated = value;
                this.OnPropertyChanged("Updated");
            }
        }

        public string FileExtension
        {
            get { return this.fileExtension; }
            set
            {
                if (value == this.fileExtension) return;
                this.fileExtension = value;
                this.OnPropertyChanged("FileExtension");
            }
        }

        public string LocalPath
        {
            get { return this.localPath; }
            set
            {
                if (value == this.localPath) return;
                this.localPath = value;
                this.OnPropertyChanged("LocalPath");
            }
        }

        public bool IsPlaying
        {
            get { return this.isPlaying; }
            set
            {
                if (value == this.isPlaying) return;
                this.isPlaying = value;
                this.OnPropertyChanged("IsPlaying");
            }
        }

        public bool IsCopied
        {
            get { return this.isCopied; }
            set
            {
                if (this.isCopied == value)
                {
                    return;
                }
                this.isCopied = value;
                this.OnPropertyChanged("IsCopied");
            }
        }

        public DelegateCommand ToggleSamplePlayCommand { get; set; }
        public DelegateCommand OpenFileLocationCommand { get; set; }
        public DelegateCommand CopyToClipboardCommand { get; set;}

        /// <summary>
        /// Starts with a no-op handler, so RaisePlaySample can invoke it with no subscribers and no
        /// null check.
        /// </summary>
        public event Action<SampleItemViewModel> PlaySampleEvent = e => {};

        #endregion

        #region Constructors

        public SampleItemViewModel()
        {
            // Each command carries a LogPackage naming the action, and each can execute only while
            // IsLoading is false.
            this.ToggleSamplePlayCommand = new DelegateCommand(this.OnToggleSamplePlay,
                                                               obj => !this.IsLoading,
                                                               new LogPackage("Play Sample", Log));
            this.OpenFileLocationCommand = new DelegateCommand(this.OnOpenFileLocation,
                                                               obj => !this.IsLoading,
                                                               new LogPackage("Open Sample in Explorer", Log));
            this.CopyToClipboardCommand = new DelegateCommand(this.OnCopyToClipboard,
                                                              obj => !this.IsLoading,
                                                              new LogPackage("Copy Sample to Clipboard", Log));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Puts the file on the clipboard as a one-entry file drop list and shows IsCopied for 1.5
        /// seconds. The finally clears the flag even if the clipboard call throws.
        /// </summary>
        private async void OnCopyToClipboard(object obj)
        {
            try
            {
                Clipboard.SetFileDropList(new StringCollection(){this.LocalPath});
                this.IsCopied = true;
                await Task.Delay(1500);
            }
            finally 
            {
                this.IsCopied = false;
            }
        }

        /// <summary>
        /// Public so that callers other than the toggle command can request play through the same
        /// event.
        /// </summary>
        public void RaisePlaySample()
        {
            this.PlaySampleEvent(this);
        }

        private void OnToggleSamplePlay(object obj)
        {
            this.RaisePlaySample();
        }

        private void OnOpenFileLocation(object obj)
        {
            // FilePath is LocalPath; a path without a directory part yields null, and nothing
            // opens.
            var containingFolder = Path.GetDirectoryName(this.FilePath);
            if (containingFolder == null)
            {
                return;
            }

            // Starts a process directly on the containing folder path.
            System.Diagnostics.Process.Start(containingFolder);
        }

        #endregion

        #region Private fields

        private string sampleName;
        private DateTime updated;
        private string fileExtension;
        private string localPath;
        private bool isPlaying;
        private bool isCopied;

        #endregion

        #region Implementation of IDragable

        /// <summary>
        /// Required by IDragable; always the same value as LocalPath.
        /// </summary>
        public string FilePath
        {
            get { return this.LocalPath; }
        }
        #endregion
    }
}
