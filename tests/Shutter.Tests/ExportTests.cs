/*
 * Tests for Export: how name patterns expand, how text is cleaned for use in file names, and how a
 * free path is chosen in a folder. The shared Row was created at 2024-03-05 14:07:09 local time,
 * and the counter passed in is 7.
 */
using Shutter.Core;
using Xunit;

namespace Shutter.Tests;

public sealed class ExportTests
{
    private static readonly CaptureRow Row = new()
    {
        Created = new DateTimeOffset(new DateTime(2024, 3, 5, 14, 7, 9)).ToUnixTimeMilliseconds(),
        App = "Excel", Mode = Modes.Scroll, Title = "Report", Width = 1920, Height = 1080,
    };

    /// <summary>
    /// Placeholder names ignore case, and an unknown or unclosed one is kept as written. For
    /// {counter}, the width defaults to 4 digits. From the cases, -3 gives 1 digit, 12 gives 9, and
    /// a width that is not a number falls back to 4.
    /// </summary>
    [Theory]
    [InlineData("{date}", "2024-03-05")]
    [InlineData("{time}", "14-07-09")]
    [InlineData("{app} {mode}", "Excel Scrolling (best effort)")]
    [InlineData("{title} {width}x{height}", "Report 1920x1080")]
    [InlineData("{DATE}", "2024-03-05")]
    [InlineData("{date:yyyyMMdd}", "20240305")]
    [InlineData("{time:HH.mm}", "14.07")]
    [InlineData("{date:%}", "2024-03-05")]      // a format .NET rejects falls back
    [InlineData("{counter}", "0007")]
    [InlineData("{counter:2}", "07")]
    [InlineData("{counter:-3}", "7")]
    [InlineData("{counter:12}", "000000007")]
    [InlineData("{counter:x}", "0007")]
    [InlineData("a {nope} {app}", "a {nope} Excel")]
    [InlineData("{app", "{app")]
    public void PlaceholdersExpand(string pattern, string expected) =>
        Assert.Equal(expected, Export.Name(pattern, Row, 7));

    /// <summary>
    /// Control characters and slashes become spaces, runs of spaces collapse to one, and leading or
    /// trailing dots and spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("a/b\0c\u0001d\te", "a b c d e")]
    [InlineData("  ..name..  ", "name")]
    [InlineData("a  /  b", "a b")]
    public void CleanReplacesInvalidCharactersAndTrims(string text, string expected) =>
        Assert.Equal(expected, Export.Clean(text));

    [Fact]
    public void CleanCapsAndTrimsAgainAfterTheCut()
    {
        Assert.Equal(new string('x', 60), Export.Clean(new string('x', 80)));
        // The cut at 60 leaves 59 x's followed by a dot, and the trim that follows removes the
        // dot.
        Assert.Equal(new string('x', 59), Export.Clean(new string('x', 59) + ".yyy"));
    }

    [Fact]
    public void EachValueIsCappedAt60AndTheNameAt140()
    {
        var row = new CaptureRow { Created = Row.Created, Title = new string('t', 100) };
        Assert.Equal(new string('t', 60) + " end", Export.Name("{title} end", row, 1));
        // Each value is cut to 60 characters, so the three titles give 180, and the whole name is
        // then cut to 140.
        Assert.Equal(new string('t', 140), Export.Name("{title}{title}{title}", row, 1));
    }

    /// <summary>
    /// When nothing is left after cleaning, the name falls back to "Shutter" followed by the date
    /// and time.
    /// </summary>
    [Theory]
    [InlineData("{app}")]       // empty value
    [InlineData(" / .. ")]      // only characters that are cleaned away
    public void EmptyResultFallsBackToATimestampedName(string pattern) =>
        Assert.Equal("Shutter 2024-03-05 14-07-09", Export.Name(pattern, new CaptureRow { Created = Row.Created }, 1));

    [Fact]
    public void FreePathNumbersDuplicatesFromTwo()
    {
        var dir = Directory.CreateTempSubdirectory("shutter-free-").FullName;
        try
        {
            var paths = new List<string>();
            for (var i = 0; i < 3; i++)
            {
                paths.Add(Export.FreePath(dir, "shot", "png"));
                // Creating each file makes its name taken, so the next call has to number the
                // name.
                File.WriteAllText(paths[^1], "");
            }
            Assert.Equal(new[] { "shot.png", "shot (2).png", "shot (3).png" }, paths.Select(Path.GetFileName));
            Assert.All(paths, p => Assert.Equal(dir, Path.GetDirectoryName(p)));
        }
        finally { Directory.Delete(dir, true); }
    }
}
