/*
 * Lets callers wait until the queue behind QueueManager.Instance stops processing, through the
 * task exposed as QueueIdle. The constructor checks whether the queue is active and builds the
 * ManualAwaiter from that. If the queue is active, it also subscribes to ProcessingCompleted. An
 * optional timeout later cancels the awaiter if it is still active.
 */
namespace Jalsatro
{
    using System;
    using System.Threading.Tasks;

    public class ActivityStatus
    {
        private readonly ManualAwaiter _awaiter;

        /// <summary>
        /// Waits for the queue to stop processing before this task completes unless canceled.
        /// </summary>
        public Task QueueIdle
        {
            get { return this._awaiter.Awaiter; }
        }

        public ActivityStatus(int timeoutMs = 0)
        {
            QueueManager.Instance.RefreshActivityStatus();

            if (QueueManager.Instance.IsActive)
            {
                this._awaiter = new ManualAwaiter(true);
                QueueManager.Instance.ProcessingCompleted += this.QueueCompleted;
            }
            else
            {
                this._awaiter = new ManualAwaiter(false);
            }
            this.SetTimeout(timeoutMs);
        }

        private async void SetTimeout(int timeout)
        {
            // A timeout of zero or less schedules nothing, so the wait is bounded only by the
            // queue.
            if (timeout > 0)
            {
                await Task.Delay(timeout);
                if (this._awaiter.IsActive)
                {
                    this._awaiter.Cancel();
                }
            }
        }

        private async void QueueCompleted(object sender, EventArgs e)
        {
            // Unsubscribing before the delay keeps completions raised during that second from
            // running this handler again.
            QueueManager.Instance.ProcessingCompleted -= this.QueueCompleted;
            
            // IsActive is checked only after this pause, so work that restarts within the second
            // keeps the awaiter waiting and the handler resubscribes.
            await Task.Delay(1000);

            if (!QueueManager.Instance.IsActive)
            {
                this._awaiter.Clear();
            }
            else
            {
                QueueManager.Instance.ProcessingCompleted += this.QueueCompleted;
            }
        }
    }
}
