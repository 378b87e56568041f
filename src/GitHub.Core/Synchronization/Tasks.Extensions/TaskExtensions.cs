using System.Threading;
using System.Threading.Tasks;

namespace System.Synchronization.Tasks.Extensions
{
    /// <summary>
    /// Provides extensions for the <see cref="Task"/> class.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// When called for a failed or canceled <see cref="Task"/>, the relevant exceptions are thrown.
        /// </summary>
        /// <param name="task">The <see cref="Task"/> whose status will be checked.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to use while checking the status of <paramref name="task"/>.</param>
        private static void CheckStatus(this Task task, CancellationToken token)
        {
            // CheckStatus is private and is reached only after the wait has ended, so by then the
            // task is normally complete.
            if (task is null)
            {
                throw new ArgumentNullException(paramName: nameof(task));
            }
            // Faulted is tested before canceled. task.Exception is the task's own
            // AggregateException, thrown as it is with all inner exceptions rather than only the
            // first.
            if (task.IsFaulted)
            {
                throw task.Exception;
            }
            if (task.IsCanceled)
            {
                // The exception carries the token passed in, not the one the task was canceled
                // with, so callers can match it against their own token.
                throw new OperationCanceledException(token);
            }
        }
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in an 
        /// <see cref="T:System.Int32"/> that represents the number of milliseconds 
        /// to wait, and a <see cref="CancellationToken"/>. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param> 
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before timing out.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> to observe while waiting for <paramref name="task"/> to complete.</param>
        /// <returns><c>true</c> if the task completed execution within the allotted time; 
        /// otherwise, <c>false</c>.</returns>
        public static bool WaitForCompletion(this Task task, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                throw new ArgumentNullException(paramName: nameof(task));
            }
            // A task that has already finished returns true even if it faulted or was canceled.
            // Wait is skipped, so any failure surfaces only through CheckStatus.
            if (task.IsCompleted)
            {
                return true;
            }
            try
            {
                // Returns false only when the timeout elapses, and Timeout.Infinite (-1) waits
                // without limit. Cancellation of cancellationToken throws
                // OperationCanceledException, which is not caught here.
                return task.Wait(millisecondsTimeout, cancellationToken);
            }
            catch (AggregateException ex)
            {
                // A canceled task makes Wait throw an AggregateException. Exactly one inner
                // TaskCanceledException counts as completion and returns true. Any other
                // exception, or a second TaskCanceledException, is rethrown with its original
                // stack.
                var isCanceled = false;
                foreach (var innerException in ex.InnerExceptions)
                {
                    if (!(innerException is TaskCanceledException) || isCanceled)
                    {
                        throw;
                    }
                    isCanceled = true;
                }
                if (isCanceled)
                {
                    return true;
                }
                // Reached only when InnerExceptions is empty.
                throw;
            }
        }
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in an 
        /// <see cref="T:System.Int32"/> that represents the number of milliseconds 
        /// to wait. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param> 
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before timing out.</param>
        /// <returns><c>true</c> if the task completed execution within the allotted time; 
        /// otherwise, <c>false</c>.</returns>
        public static bool WaitForCompletion(this Task task, int millisecondsTimeout) => task.WaitForCompletion(millisecondsTimeout, CancellationToken.None);
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in a <see cref="CancellationToken"/>. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> to observe while waiting for <paramref name="task"/> to complete.</param>
        /// <remarks>The caller will be blocked until <paramref name="task"/> completes successfully or raises an exception.</remarks>
        public static void WaitForCompletion(this Task task, CancellationToken cancellationToken) => task.WaitForCompletion(Timeout.Infinite, cancellationToken);
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution.
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param>
        /// <remarks>The caller will be blocked until <paramref name="task"/> completes successfully or raises an exception.</remarks>
        public static void WaitForCompletion(this Task task) => task.WaitForCompletion(Timeout.Infinite, CancellationToken.None);

        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in an 
        /// <see cref="T:System.Int32"/> that represents the number of milliseconds 
        /// to wait, and a <see cref="CancellationToken"/>. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param> 
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before timing out.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> to observe while waiting for <paramref name="task"/> to complete.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to use while checking the status of <paramref name="task"/>.</param>
        public static void WaitForCompletionAndCheckStatus(this Task task, int millisecondsTimeout, CancellationToken cancellationToken, CancellationToken token)
        {
            // False means only that the timeout elapsed. A canceled wait, or a fault other than a
            // single cancellation, throws from inside the call instead.
            if (!task.WaitForCompletion(millisecondsTimeout, cancellationToken))
            {
                throw new TimeoutException("The specified task has not completed within the specified interval.");
            }
            // Runs for tasks that finished or were canceled. A canceled task becomes an
            // OperationCanceledException tagged with token, while cancellationToken only governs
            // the wait.
            task.CheckStatus(token);
        }
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in an 
        /// <see cref="T:System.Int32"/> that represents the number of milliseconds 
        /// to wait. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param> 
        /// <param name="millisecondsTimeout">The number of milliseconds to wait before timing out.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to use while checking the status of <paramref name="task"/>.</param>
        public static void WaitForCompletionAndCheckStatus(this Task task, int millisecondsTimeout, CancellationToken token) => task.WaitForCompletionAndCheckStatus(millisecondsTimeout, CancellationToken.None, token);
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution, passing in a <see cref="CancellationToken"/>. 
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> to observe while waiting for <paramref name="task"/> to complete.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to use while checking the status of <paramref name="task"/>.</param>
        public static void WaitForCompletionAndCheckStatus(this Task task, CancellationToken cancellationToken, CancellationToken token) => task.WaitForCompletionAndCheckStatus(Timeout.Infinite, cancellationToken, token);
        /// <summary>
        /// Waits for the <see cref="Task"/> to complete execution.
        /// </summary>
        /// <param name="task">The <see cref="Task"/> that represents the operation to wait for.</param>
        /// <param name="token">The <see cref="CancellationToken"/> to use while checking the status of <paramref name="task"/>.</param>
        /// <remarks>The caller will be blocked until <paramref name="task"/> completes successfully or raises an exception.</remarks>
        public static void WaitForCompletionAndCheckStatus(this Task task, CancellationToken token) => task.WaitForCompletionAndCheckStatus(Timeout.Infinite, CancellationToken.None, token);
    }
}
