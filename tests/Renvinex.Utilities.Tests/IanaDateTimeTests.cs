/*
 * Checks that IanaDateTime steps whole local days in Europe/London, so a local midnight stays a
 * local midnight across a clock change.
 */
using System;
using Renvinex.Utilities.Iana;
using Xunit;

namespace Renvinex.Utilities.Tests
{
    public class IanaDateTimeTests
    {
        [Fact]
        public void NextAndPreviousDayOfALocalMidnightAcrossADaylightSavingChangeAreLocalMidnights()
        {
            // 2024-10-27 lasts 25 hours in London and 2024-03-31 lasts 23.
            var autumn = new IanaDateTime(2024, 10, 27, DateTimeKind.Local, "Europe/London");
            // Adding 24 hours would give 27 Oct 23:00 here and 30 Mar 23:00 below. The expected
            // dates show each step follows the local day length, 25 and 23 hours.
            Assert.Equal(new DateTime(2024, 10, 28), autumn.NextDay().ToLocalTime());
            var spring = new IanaDateTime(2024, 4, 1, DateTimeKind.Local, "Europe/London");
            Assert.Equal(new DateTime(2024, 3, 31), spring.PreviousDay().ToLocalTime());
        }
    }
}
