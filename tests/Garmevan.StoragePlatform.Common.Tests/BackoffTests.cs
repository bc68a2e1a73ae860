/*
 * Times SPCommsManager's progressive backoff to check that repeated failures of a key wait, that
 * each key counts apart and that a success resets the count.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Garmevan.StoragePlatform.Common.Tests
{
    /// <summary>Progressive backoff of a caller's failed attempts (<see cref="SPCommsManager"/>).</summary>
    public class BackoffTests
    {
        private class Comms : SPCommsManager
        {
            public Comms() : base(null)
            {
            }

            /// <summary>
            /// Returns how long one ProgressiveBackoff call took, so any delay it imposes shows as
            /// elapsed time.
            /// </summary>
            public TimeSpan Attempt(string key, bool success)
            {
                var watch = Stopwatch.StartNew();
                ProgressiveBackoff(key, success);
                return watch.Elapsed;
            }
        }

        [Fact]
        public void RepeatedFailuresWaitAndASuccessClearsTheCount()
        {
            var comms = new Comms();

            Assert.True(comms.Attempt("a@1.2.3.4", false) < TimeSpan.FromMilliseconds(500));
            Assert.True(comms.Attempt("b@1.2.3.4", false) < TimeSpan.FromMilliseconds(500));   // another caller counts apart
            // The second failure of the same key waits at least 950 ms.
            Assert.True(comms.Attempt("a@1.2.3.4", false) >= TimeSpan.FromMilliseconds(950));
            comms.Attempt("a@1.2.3.4", true);
            // After the success, a failure of that key counts as a first one again and does not
            // wait.
            Assert.True(comms.Attempt("a@1.2.3.4", false) < TimeSpan.FromMilliseconds(500));
        }
    }
}
