/*
 * Tests for the display helpers: file sizes, recent times, mode names and the tag list split.
 */
using System.Globalization;
using Shutter.Core;
using Xunit;

namespace Shutter.Tests;

public sealed class FormatTests
{
    /// <summary>
    /// Sizes below 1024 are shown as bytes. Above that, three figures are kept: 1.50, 10.0 and 100.
    /// TB is the largest unit, so 2048 TB stays in TB. The expected text takes the current
    /// culture's decimal separator.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.50 KB")]
    [InlineData(10_240, "10.0 KB")]
    [InlineData(102_400, "100 KB")]
    [InlineData(5.5 * 1024 * 1024 * 1024, "5.50 GB")]
    [InlineData(2048.0 * 1024 * 1024 * 1024 * 1024, "2048 TB")]
    public void SizeUsesUnitsAndThreeFigures(double bytes, string expected) =>
        Assert.Equal(expected.Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator), Fmt.Size(bytes));

    [Theory]
    [InlineData(0, "Today, 09:05")]
    [InlineData(1, "Yesterday, 09:05")]
    public void WhenNamesRecentDays(int daysAgo, string expected)
    {
        // Today and yesterday are named, and the time is shown on a 24-hour clock.
        var t = DateTime.Today.AddDays(-daysAgo).AddHours(9).AddMinutes(5);
        Assert.Equal(expected, Fmt.When(new DateTimeOffset(t).ToUnixTimeMilliseconds()));
    }

    [Theory]
    [InlineData(Modes.Import, "Opened picture")]
    [InlineData(Modes.Screen, "Full screen")]
    [InlineData("mystery", "mystery")]
    public void ModeNames(string key, string expected) => Assert.Equal(expected, Modes.Name(key));

    [Theory]
    [InlineData("a, ,b", "a|b")]
    public void TagListTrimsAndDropsEmptyEntries(string tags, string expected) =>
        Assert.Equal(expected, string.Join('|', new CaptureRow { Tags = tags }.TagList));
}
