/*
 * Demonstrates the shared property and the task wait helpers: four tasks add to one guarded
 * counter, then timed waits run on a finished task and an unfinished one, and a faulted task's
 * exception is printed with its inner exception.
 */
using System;
using System.Linq;
using System.Synchronization;
using System.Synchronization.Tasks.Extensions;
using System.Threading;
using System.Threading.Tasks;

namespace GitHub.Core.Example
{
    public static class Program
    {
        public static void Main()
        {
            using (var total = new ThreadSafeProperty<int>(0))
            {
                var adders = Enumerable.Range(1, 4).Select(n => Task.Run(() =>
                {
                    for (var i = 0; i < 250; i++)
                    {
                        // Holding the upgradeable lock across both the read and the write keeps
                        // another adder from slipping in between, so with no lost updates the
                        // total is 250 × (1+2+3+4) = 2500.
                        total.EnterUpgradeableReadLock();
                        total.Value = total.Value + n;
                        total.ExitUpgradeableReadLock();
                    }
                })).ToArray();
                Task.WaitAll(adders);
                Console.WriteLine($"Total after 4 threads added 1..4 250 times each: {total.Value}");
            }

            Console.WriteLine($"Finished task within 5000 ms: {Task.Run(() => Thread.Sleep(100)).WaitForCompletion(5000)}");
            Console.WriteLine($"Never-finishing task within 200 ms: {new TaskCompletionSource().Task.WaitForCompletion(200)}");

            try
            {
                Task.Run(() => throw new InvalidOperationException("The input could not be parsed.")).WaitForCompletionAndCheckStatus(5000, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Faulted task: {ex.GetType().Name}: {ex.Message}");
                // The null-conditional guards against an exception that carries no inner one.
                Console.WriteLine($"  inner: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}");
            }
        }
    }
}
