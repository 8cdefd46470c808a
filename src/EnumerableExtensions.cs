using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OneDrive {
    public static class EnumerableExtensions {
        /// <summary>
        /// Runs action on each item with at most concurrency calls in progress at once, and stops
        /// starting new items after the first failure.
        /// </summary>
        public static async Task ForEachAsync<T>( this IEnumerable<T> source, Func<T, Task> action, int concurrency, CancellationToken cancellationToken = default(CancellationToken), bool configureAwait = false ) {
            if (source == null) {
                throw new ArgumentNullException(nameof(source));
            }
            if (action == null) {
                throw new ArgumentNullException(nameof(action));
            }
            if (concurrency <= 0) {
                throw new ArgumentOutOfRangeException(nameof(concurrency) + "は1以上の必要があります");
            }
            using (var semaphore = new SemaphoreSlim(concurrency, concurrency)) {
                Action<Task> throwIfFaulted = null;
                int exceptionCount = 0;
                var tasks = new List<Task>();
                foreach (T item in source) {
                    cancellationToken.ThrowIfCancellationRequested();
                    await semaphore.WaitAsync(cancellationToken).ConfigureAwait(configureAwait);
                    // Items already started keep running; only new items are held back once a
                    // failure has been counted. The count is read once a slot is free, after the
                    // failing item has counted itself.
                    if (exceptionCount > 0) {
                        break;
                    }
                    var task = action(item);
                    if (throwIfFaulted == null) {
                        // A failure is counted before its slot is released, and the slot is
                        // released before the fault is rethrown, so a failing item never blocks
                        // the items waiting for a slot.
                        throwIfFaulted = t => {
                            if (t.IsFaulted) {
                                Interlocked.Increment(ref exceptionCount);
                            }
                            semaphore.Release();
                            if (t.IsFaulted) {
                                throw t.Exception;
                            }
                        };
                    }
                    var continuation = task.ContinueWith(throwIfFaulted);
                    tasks.Add(continuation);
                }
                // Waits on the continuations, so a fault shows up as the AggregateException
                // rethrown inside throwIfFaulted.
                await Task.WhenAll(tasks.ToArray()).ConfigureAwait(configureAwait);
            }
        }
    }
}
