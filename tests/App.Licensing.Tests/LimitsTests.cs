/*
 * Tests the limit features. These are the usage record shared through a product key, the timers of
 * ActivationRecord, the release and tick handlers, a named instance semaphore, and path trust.
 * Each test that uses a record gets a fresh temporary path, so records never leak between tests.
 */
using System;
using System.Threading;
using Xunit;

namespace App.Licensing.Tests
{
    public class LimitsTests
    {
        /// <summary>
        /// One validation key is made once and shared by every test in the class.
        /// </summary>
        private static readonly string Key = TestKeys.NewValidationKey();

        private static ActivationClient NewClient(string productKey)
        {
            ActivationClient client = new ActivationClient(string.Empty, Key);
            client.ProductKey = productKey;
            return client;
        }

        [Fact]
        public void TheUsageRecordCountsPersistsAndResets()
        {
            string path = TestKeys.TempPath();
            ActivationClient first = NewClient(path);
            first.Counters.Update();
            first.Counters.Update();
            // The += reads Elapsed, which loads the file, and then sets 7, which saves it.
            first.Counters.Elapsed += 7;

            // The second client reads the file the first one wrote, so it sees 2 and 7 without
            // writing anything itself.
            ActivationClient second = NewClient(path);
            Assert.Equal(2, second.Counters.UsageCount);
            Assert.Equal(7, second.Counters.Elapsed);
            Assert.False(second.Counters.IsShared);
            Assert.True(second.Counters.ThreadCount > 0);

            // Reset through the second client writes zeros, and the first client sees them because
            // its getters reload the file.
            second.Reset();
            Assert.Equal(0, first.Counters.UsageCount);
            Assert.Equal(0, first.Counters.Elapsed);
        }

        [Fact]
        public void TheUsageRecordKnowsAnotherMachine()
        {
            string path = TestKeys.TempPath();
            NewClient(path).Counters.Update();
            ActivationClient other = NewClient(path);
            // With HashEnabled set, the test expects this client's machine id to differ from the
            // one the first client stored.
            other.HashEnabled = true;

            Assert.True(other.Counters.IsShared);
            other.Reset();
            Assert.False(other.Counters.IsShared);
            // After Reset the file holds the hashed id, so a plain client now counts as sharing
            // the record.
            Assert.True(NewClient(path).Counters.IsShared);
        }

        [Fact]
        public void AOneShotTimerFiresOnce()
        {
            int count = 0;
            // The test expects a zero second argument to give a single callback after the 10 ms
            // first delay.
            using (new ActivationRecord(10u, 0u, delegate { Interlocked.Increment(ref count); }))
            {
                SpinWait.SpinUntil(() => count > 0, 5000);
                // The extra wait gives a wrong second callback time to appear before the count is
                // checked.
                Thread.Sleep(200);
            }
            Assert.Equal(1, count);
        }

        [Fact]
        public void APeriodicTimerFiresUntilDisposed()
        {
            int count = 0;
            ActivationRecord record = new ActivationRecord(10u, 10u, delegate { Interlocked.Increment(ref count); });
            SpinWait.SpinUntil(() => count >= 3, 5000);
            record.Dispose();
            // Waiting before taking the count lets callbacks already running at Dispose finish;
            // the next 300 ms must add none.
            Thread.Sleep(200);
            int stopped = count;
            Thread.Sleep(300);

            Assert.True(stopped >= 3);
            Assert.Equal(stopped, count);
        }

        [Fact]
        public void TheSessionAndCapacityHandlersRaiseTheirEvents()
        {
            ActivationClient client = NewClient(TestKeys.TempPath());
            int released = 0, expired = 0;
            client.Released += delegate { released++; };
            client.Expired += delegate { expired++; };

            client.OnReleased(null, EventArgs.Empty);
            client.OnTick(null, EventArgs.Empty);

            Assert.Equal(1, released);
            Assert.Equal(1, expired);
            Assert.Equal(LicenseState.ReleasedState | LicenseState.ExpiredState, client.Result & (LicenseState.ReleasedState | LicenseState.ExpiredState));
            // On a fresh path Elapsed starts at 0, so one tick is expected to add exactly
            // DefaultInterval.
            Assert.Equal(ActivationClient.DefaultInterval, client.Counters.Elapsed);
        }

        [Fact]
        public void AnInstanceSlotIsRefusedUntilReleased()
        {
            // A GUID name keeps this one-slot semaphore from being shared with anything else.
            NamedEvent slots = new NamedEvent(1, 1, Guid.NewGuid().ToString("N"));
            Assert.True(slots.WaitOne(0, true));
            Assert.False(slots.WaitOne(0, true));
            // Release returns the count before the release, which is 0 because the only slot was
            // taken.
            Assert.Equal(0, slots.Release(1));
            Assert.True(slots.WaitOne(0, true));
            slots.Close();
        }

        [Fact]
        public void PathTrustFollowsItsBranches()
        {
            // Null, the empty string and the library's own assembly file must all count as
            // trusted.
            Assert.True(ActivationClient.IsPathTrusted(null));
            Assert.True(ActivationClient.IsPathTrusted(string.Empty));
            Assert.True(ActivationClient.IsPathTrusted(typeof(ActivationClient).Assembly.Location));
        }
    }
}
