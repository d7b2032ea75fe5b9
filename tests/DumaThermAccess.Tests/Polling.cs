using System;
using System.Threading;
using Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DumaThermAccess.Tests
{
    /// <summary>
    /// Waits against a deadline for what the simulated board reports on its 1 s status cycle.
    /// </summary>
    internal static class Polling
    {
        internal static bool Until(Func<bool> condition)
        {
            Timing deadline = new Timing(15000);
            while (!condition())
            {
                if (deadline.TimeExpired) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Waits until a move just queued has run and ended, so where it went can be read.
        /// </summary>
        internal static void ThroughMove(Func<DeviceState> queryState)
        {
            Assert.True(Until(() => queryState() == DeviceState.Moving));
            Assert.True(Until(() => queryState() == DeviceState.Idle));
        }
    }
}
