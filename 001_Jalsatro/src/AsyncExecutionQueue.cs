/*
 * Runs queued actions one at a time by chaining each onto the previous item's task in _tail. Each
 * item's continuation first reports how the previous item ended, raising Error for a fault or
 * ItemCancelled for a cancellation. It then runs its own action, so one failure does not stop the
 * queue. The async overloads block inside the continuation until their task finishes, which keeps
 * items strictly in order.
 */
namespace Jalsatro
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class AsyncExecutionQueue : IDisposable
    {
        public class ErrorEventArgs : EventArgs
        {
            public static readonly ErrorEventArgs Empty = new ErrorEventArgs();
            public Exception Exception { get; set; }
            public Task FailedTask { get; set; }
        }

        public class ItemCancelledEventArgs : EventArgs
        {
            public static readonly ItemCancelledEventArgs Empty = new ItemCancelledEventArgs();
            public Task CancelledTask { get; set; }
        }

        /// <summary>
        /// Starts as an already completed task, so the first enqueued item runs at once.
        /// </summary>
        private Task _tail;
        private readonly object _queueLock = new object();

        public AsyncExecutionQueue()
        {
            this._tail = Task.FromResult(true);
        }

        /// <summary>
        /// The outcome reported inside the continuation belongs to the previous item. This item's
        /// own failure is seen through the returned task or when the next item runs.
        /// </summary>
        public Task Enqueue(Action<CancellationToken> action, CancellationToken cancel)
        {
            // Lock needed if more than one producer--which is likely
            lock (this._queueLock)
            {
                // Append asynchronous work to the end of the queue
                this._tail = this._tail.ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // The continuation is created without a token, so a cancelled previous
                        // item usually ends Faulted with an OperationCanceledException rather than
                        // Canceled. This test still routes it to ItemCancelled instead of Error.
                        if (t.Exception != null && t.Exception.InnerExceptions.OfType<OperationCanceledException>().Any())
                        {
                            OnItemCancelled(new ItemCancelledEventArgs { CancelledTask = t });
                        }
                        else
                        {
                            OnError(new ErrorEventArgs { Exception = t.Exception, FailedTask = t });
                        }
                    }
                    else if (t.IsCanceled)
                    {
                        OnItemCancelled(new ItemCancelledEventArgs { CancelledTask = t });
                    }
                    t.Dispose(); // This task's no longer needed: all its continuations are hooked

                    // Failing or not, allow the queue to continue
                    cancel.ThrowIfCancellationRequested();
                    // Runs only if the token was not yet cancelled. Otherwise the exception thrown
                    // just above ends this item, and the next item reports it through
                    // ItemCancelled.
                    action(cancel);
                });
            }
            return this._tail;
        }

        public Task Enqueue(Action action)
        {
            return this.Enqueue((CancellationToken ct) => action(), CancellationToken.None);
        }

        public Task EnqueueAsync(Func<CancellationToken, Task> asyncAction, CancellationToken cancel = default(CancellationToken))
        {
            // GetResult blocks the continuation's thread until the async work completes, so the
            // next item cannot start early. It rethrows the task's exception unwrapped.
            return this.Enqueue(ct => asyncAction(ct).GetAwaiter().GetResult(), cancel);
        }

        public Task EnqueueAsync(Func<Task> asyncAction)
        {
            return this.Enqueue(() => asyncAction().GetAwaiter().GetResult());
        }

        public void Dispose()
        {
            lock (this._queueLock)
            {
                if (this._tail != null)
                {
                    // Task.Dispose throws on a task that has not finished, so only a completed
                    // tail is disposed.
                    if (this._tail.IsCompleted)
                    {
                        this._tail.Dispose();
                    }
                    this._tail = null;
                }
            }
        }

        /// <summary>
        /// Error and ItemCancelled are raised on the thread running the continuation, not on the
        /// thread that enqueued the item.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;
        protected virtual void OnError(ErrorEventArgs e)
        {
            this.Error?.Invoke(this, e);
        }
        public event EventHandler<ItemCancelledEventArgs> ItemCancelled;
        protected virtual void OnItemCancelled(ItemCancelledEventArgs e)
        {
            this.ItemCancelled?.Invoke(this, e);
        }
    }
}
