/*
 * Tests ThreadSafeProperty<T>: a value written on one thread is read on another, both directly and
 * through the implicit conversion to T. The upgradeable read lock keeps concurrent increments from
 * being lost, and disposal can be repeated, after which reading Value throws.
 */
using System;
using System.Linq;
using System.Synchronization;
using System.Threading.Tasks;
using Xunit;

namespace GitHub.Core.Tests
{
    public class ThreadSafePropertyTests
    {
        [Fact]
        public async Task Value_SetOnOneThreadIsReadOnAnother()
        {
            using var property = new ThreadSafeProperty<string>("first");
            await Task.Run(() => property.Value = "second");
            Assert.Equal("second", property.Value);
            string value = property;
            Assert.Equal("second", value);
        }

        [Fact]
        public async Task UpgradeableReadLock_LosesNoUpdateAndIsHeldOnlyUntilExit()
        {
            using var property = new ThreadSafeProperty<int>(0);
            var threads = Enumerable.Range(0, 4).Select(_ => Task.Run(() =>
            {
                for (var i = 0; i < 1000; i++)
                {
                    property.EnterUpgradeableReadLock();
                    Assert.True(property.IsUpgradeableReadLockHeld);
                    property.Value = property.Value + 1;
                    property.ExitUpgradeableReadLock();
                    // The held flag is true only between enter and exit on this thread.
                    Assert.False(property.IsUpgradeableReadLockHeld);
                }
            })).ToArray();
            await Task.WhenAll(threads);
            // Four tasks × 1000 increments = 4000 when no increment is lost.
            Assert.Equal(4000, property.Value);
        }

        [Fact]
        public void Dispose_CanBeRepeatedAndReleasesTheLock()
        {
            var property = new ThreadSafeProperty<int>(1);
            property.Dispose();
            property.Dispose();
            // The second Dispose must not throw; only the later use of Value does.
            Assert.Throws<ObjectDisposedException>(() => property.Value);
        }
    }
}
