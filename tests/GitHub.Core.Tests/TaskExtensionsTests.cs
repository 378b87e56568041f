/*
 * Checks the two task wait helpers: WaitForCompletion reports through its boolean whether a task
 * finished in time, while WaitForCompletionAndCheckStatus throws for timeouts, faults and
 * cancellation. WhenBlocked completes a TaskCompletionSource from a pool thread only after the
 * test thread has entered its wait. That way the tests cover a task finishing during the wait
 * rather than one that was already done. The 60000 ms timeouts only put a limit on a test that
 * would otherwise hang.
 */
using System;
using System.Synchronization.Tasks.Extensions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GitHub.Core.Tests
{
    public class TaskExtensionsTests
    {
        /// <summary>
        /// Runs <paramref name="action"/> on another thread once the calling thread is blocked in a wait.
        /// </summary>
        private static void WhenBlocked(Action action)
        {
            // Captured before Task.Run, because inside the lambda CurrentThread would be the pool
            // thread.
            var waiter = Thread.CurrentThread;
            Task.Run(() =>
            {
                // ThreadState is a flags value, so the WaitSleepJoin bit is tested with a mask,
                // and the action runs only once the waiter is blocked.
                SpinWait.SpinUntil(() => (waiter.ThreadState & ThreadState.WaitSleepJoin) != 0);
                action();
            });
        }

        [Fact]
        public void WaitForCompletion_ReturnsWhetherTheTaskCompletedInTime()
        {
            // A task that is already done counts as completed, whatever its outcome.
            Assert.True(Task.FromException(new InvalidOperationException()).WaitForCompletion(1000));
            Assert.False(new TaskCompletionSource().Task.WaitForCompletion(10));
        }

        [Fact]
        public void WaitForCompletion_ReturnsTrueWhenTheTaskIsCanceledWhileWaitedOn()
        {
            var source = new TaskCompletionSource();
            WhenBlocked(() => source.SetCanceled());
            // Cancellation during the wait still counts as completion, so the result is true.
            Assert.True(source.Task.WaitForCompletion(60000));
        }

        [Fact]
        public void WaitForCompletion_ThrowsForACanceledTokenANullTaskAndAFaultWhileWaitedOn()
        {
            var never = new TaskCompletionSource().Task;
            Assert.Throws<OperationCanceledException>(() => never.WaitForCompletion(new CancellationToken(true)));
            Assert.Throws<ArgumentNullException>(() => ((Task)null).WaitForCompletion(1000));

            var source = new TaskCompletionSource();
            var fault = new InvalidOperationException("broken");
            WhenBlocked(() => source.SetException(fault));
            // A fault that arrives during the wait throws an AggregateException wrapping the same
            // instance, unlike the already-faulted task in the first test, which returns true.
            var thrown = Assert.Throws<AggregateException>(() => source.Task.WaitForCompletion(60000));
            Assert.Same(fault, thrown.InnerException);
        }

        [Fact]
        public void WaitForCompletionAndCheckStatus_ReturnsForASucceededTaskAndTimesOutForAnUnfinishedOne()
        {
            Task.Run(() => { }).WaitForCompletionAndCheckStatus(60000, CancellationToken.None);
            // Here an unfinished task gives a TimeoutException instead of false.
            Assert.Throws<TimeoutException>(() => new TaskCompletionSource().Task.WaitForCompletionAndCheckStatus(10, CancellationToken.None));
        }

        [Fact]
        public void WaitForCompletionAndCheckStatus_ThrowsTheFaultWhetherDoneBeforeOrWhileWaitedOn()
        {
            var fault = new InvalidOperationException("broken");
            var thrown = Assert.Throws<AggregateException>(() => Task.FromException(fault).WaitForCompletionAndCheckStatus(CancellationToken.None));
            Assert.Same(fault, thrown.InnerException);

            var source = new TaskCompletionSource();
            WhenBlocked(() => source.SetException(fault));
            thrown = Assert.Throws<AggregateException>(() => source.Task.WaitForCompletionAndCheckStatus(60000, CancellationToken.None));
            Assert.Same(fault, thrown.InnerException);
        }

        [Fact]
        public void WaitForCompletionAndCheckStatus_ThrowsOperationCanceledWithTheGivenTokenForACanceledTask()
        {
            var token = new CancellationTokenSource().Token;
            var source = new TaskCompletionSource();
            source.SetCanceled();
            var thrown = Assert.Throws<OperationCanceledException>(() => source.Task.WaitForCompletionAndCheckStatus(token));
            // The exception carries the token passed to the call, not one taken from the task
            // source.
            Assert.Equal(token, thrown.CancellationToken);
        }
    }
}
