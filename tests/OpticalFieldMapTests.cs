/*
 * Pins down OpticalFieldMap's job-status rules: which status names it accepts, which status moves
 * it allows, and how it writes and reads timestamps to the minute.
 */
using System;
using OpticalPlugin.Data;
using Xunit;

namespace OpticalPlugin.Tests
{
    public class OpticalFieldMapTests
    {
        [Fact]
        public void Status_is_valid_after_trimming_in_any_case()
        {
            Assert.True(OpticalFieldMap.IsValidStatus(" inlab "));
            Assert.False(OpticalFieldMap.IsValidStatus("Shipped"));
            Assert.False(OpticalFieldMap.IsValidStatus(" "));
        }

        [Fact]
        public void Transitions_follow_the_workflow_rules()
        {
            // An empty status may move to Ordered, and Cancelled and Delivered block the moves
            // tried here. Staying in the same status passes in any case, and a ready job may go
            // back to Ordered.
            Assert.True(OpticalFieldMap.CanTransition("", "Ordered"));
            Assert.False(OpticalFieldMap.CanTransition("Ordered", "Shipped"));
            Assert.False(OpticalFieldMap.CanTransition("Cancelled", "Ordered"));
            Assert.False(OpticalFieldMap.CanTransition("Delivered", "Cancelled"));
            Assert.True(OpticalFieldMap.CanTransition("delivered", "Delivered"));
            Assert.True(OpticalFieldMap.CanTransition("ReadyForPickup", "Ordered"));
        }

        [Fact]
        public void Timestamps_format_and_parse_to_the_minute()
        {
            // The stamp is twelve digits, year through minute, with the seconds dropped. Parsing
            // therefore returns the minute at zero seconds, and a dashed form is rejected.
            string stamp = OpticalFieldMap.FormatTimestamp(new DateTime(2026, 12, 15, 14, 7, 59));

            Assert.Equal("202612151407", stamp);
            Assert.True(OpticalFieldMap.TryParseTimestamp(stamp, out var parsed));
            Assert.Equal(new DateTime(2026, 12, 15, 14, 7, 0), parsed);
            Assert.False(OpticalFieldMap.TryParseTimestamp("2026-12-15 14:07", out _));
            Assert.Equal("", OpticalFieldMap.FormatDateKey(null));
        }
    }
}
