/*
 * Fixes how MediaTime reads durations and writes them back. It reads unit suffixes, clock forms
 * and bare seconds, and it writes hours:minutes:seconds.
 */
using DalsaTia;
using Xunit;

namespace DalsaTia.Tests;

public class MediaTimeTests
{
    /// <summary>
    /// A comma counts as the decimal point, so "1,5m" is 1.5 × 60 = 90. "1:02:03" is 3600 + 120 + 3
    /// = 3723, and the two-part "2:05" is minutes:seconds, 125.
    /// </summary>
    [Theory]
    [InlineData("500ms", 0.5)]
    [InlineData("90s", 90)]
    [InlineData("1,5m", 90)]
    [InlineData("2h", 7200)]
    [InlineData("1:02:03", 3723)]
    [InlineData("2:05", 125)]
    [InlineData(" 90 ", 90)]
    public void TryParse_reads_units_clock_forms_and_bare_seconds(string text, double seconds)
    {
        Assert.True(MediaTime.TryParse(text, out var value));
        Assert.Equal(seconds, value.TotalSeconds, 3);
    }

    /// <summary>
    /// Failure covers a field out of range (75), too many parts and negatives with or without a
    /// unit, and the out value is then zero.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1:75")]
    [InlineData("1:2:3:4")]
    [InlineData("-5")]
    [InlineData("-5s")]
    [InlineData("abc")]
    public void TryParse_refuses_unreadable_and_out_of_range_text(string text)
    {
        Assert.False(MediaTime.TryParse(text, out var value));
        Assert.Equal(TimeSpan.Zero, value);
    }

    [Fact]
    public void Format_truncates_clamps_and_does_not_wrap_hours()
    {
        // 90.9 s drops its fraction to 1:30, a negative clamps to zero, and 26 hours is not
        // wrapped into days.
        Assert.Equal("0:01:30", MediaTime.Format(TimeSpan.FromSeconds(90.9)));
        Assert.Equal("0:00:00", MediaTime.Format(TimeSpan.FromSeconds(-5)));
        Assert.Equal("26:00:00", MediaTime.Format(TimeSpan.FromHours(26)));
    }

    [Fact]
    public void Normalize_shows_a_readable_time_back_and_empties_the_rest()
    {
        Assert.Equal("0:01:30", MediaTime.Normalize("90"));
        Assert.Equal("", MediaTime.Normalize("soon"));
    }
}
