/*
 * Pairs a boolean flag with a task that completes when the flag is cleared, so callers can await
 * the inactive state. Set reactivates the flag and swaps in a fresh task source if the old task
 * already finished. Clear deactivates the flag and completes the current task, while Cancel
 * deactivates it and cancels the task. Callers should read Awaiter after the latest Set, because a
 * task obtained earlier stays completed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Jalsatro
{
    /* This is a helper class that acts as a true / false value,
     * but can await changes of itself to true.
     */
    public class ManualAwaiter : INotifyPropertyChanged
    {
        public ManualAwaiter(bool isActive = true)
        {
            _isActive = isActive;
            if(!_isActive)
            {
                // Starting inactive means there is nothing to wait for, so the task is completed
                // at once.
                _taskSource.TrySetResult(true);
            }
        }

        bool _isActive;

        public bool IsActive
        {
            get
            {
                return _isActive;
            }

            set
            {
                if (_isActive == value)
                    return;

                _isActive = value;
                OnPropertyChanged();
            }
        }

        TaskCompletionSource<bool> _taskSource = new TaskCompletionSource<bool>();
        public Task<bool> Awaiter
        {
            get { return _taskSource.Task; }
        }

        public void Set()
        {
            // A still-pending task is kept, so waiters from before a repeated Set still see the
            // later Clear.
            if (_taskSource == null || _taskSource.Task.IsCompleted)
            {
                _taskSource = new TaskCompletionSource<bool>();
            }
            IsActive = true;
        }

        public void Clear()
        {
            IsActive = false;
            _taskSource.TrySetResult(true);
        }

        public void Cancel()
        {
            IsActive = false;
            _taskSource.TrySetCanceled();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
