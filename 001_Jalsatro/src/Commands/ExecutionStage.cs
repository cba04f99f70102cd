using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Progress and status for one stage of a command, raising change notifications for UI binding.
    /// </summary>
    public class ExecutionStage : INotifyPropertyChanged
    {
        public bool IsIndeterminate { get; private set; }
        public bool IsQueued { get; private set; }

        private double _progressPercentage;
        public double ProgressPercentage
        {
            get { return _progressPercentage; }
            set
            {
                // Exact double comparison; any change, however small, raises a notification.
                if (_progressPercentage == value) {
                    return;
                }

                _progressPercentage = value;
                OnPropertyChanged(nameof(ProgressPercentage));
            }
        }

        private double _byteTransferRate;
        public double ByteTransferRate
        {
            get { return _byteTransferRate; }
            set
            {
                if (_byteTransferRate == value) {
                    return;
                }
                // IsTransferring depends on this rate, so its change is announced too.
                _byteTransferRate = value;
                OnPropertyChanged(nameof(ByteTransferRate));
                OnPropertyChanged(nameof(IsTransferring));
            }
        }

        /// <summary>
        /// Zero or negative rates count as not transferring.
        /// </summary>
        public bool IsTransferring => ByteTransferRate > 0;

        private string _text;
        public string Text {
            get { return _text; }
            set {
                if (_text == value) {
                    return;
                }
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        private string _description;
        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value)
                {
                    return;
                }
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public Exception Error { get; set; }

        public ExecutionStage(bool isIndeterminate = false, bool isQueued = false)
        {
            IsIndeterminate = isIndeterminate;
            IsQueued = isQueued;

            // Text and Description start empty rather than null, so bindings never see null before
            // the first update.
            _progressPercentage = 0.0;
            _text = string.Empty;
            _description = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
