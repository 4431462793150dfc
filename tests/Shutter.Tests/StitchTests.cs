/*
 * Tests for Stitch, which lines up frames taken while a page scrolls. Each synthetic frame is
 * hashed row by row. Compare finds the shift and the fixed header and footer rows, or gives null
 * with a reason. Join builds one tall image from the frames and their steps.
 */
using Shutter.Core;
using Xunit;

namespace Shutter.Tests;

public sealed class StitchTests
{
    /// <summary>
    /// Each test frame is 64 pixels wide and 100 rows high.
    /// </summary>
    private const int W = 64, H = 100;

    // A window onto a tall page: `header` fixed rows, then page rows from `offset`, then `footer` fixed rows.
    // The page repeats every `period` rows (0: never); `bar` paints the right edge, where a scrollbar lives.
    private static byte[] Frame(int offset, int height = H, int header = 10, int footer = 10, int period = 0, int bar = -1)
    {
        // Each pixel takes 4 bytes, and the fourth byte is always 255.
        var px = new byte[height * W * 4];
        for (var y = 0; y < height; y++)
        {
            // Header rows are marked -1 and footer rows -2, so they stay the same in every frame.
            // For example, with offset 30, screen row 10 shows page row 30.
            var row = y < header ? -1 : y >= height - footer ? -2 : offset + y - header;
            if (period > 0 && row >= 0) row %= period;
            for (var x = 0; x < W; x++)
            {
                var i = (y * W + x) * 4;
                // The colours come from the page row and the column, so page rows differ from each
                // other while the header and footer rows repeat.
                px[i] = (byte)(row + x); px[i + 1] = (byte)(row >> 8); px[i + 2] = (byte)(row * 7); px[i + 3] = 255;
                // The last 24 columns are painted one grey, set by bar, which can differ between
                // frames.
                if (bar >= 0 && x >= W - 24) px[i] = px[i + 1] = px[i + 2] = (byte)bar;
            }
        }
        return px;
    }

    /// <summary>
    /// The row count comes from the byte length: 64 × 100 × 4 bytes gives 100 rows.
    /// </summary>
    private static ulong[] Hash(byte[] f) => Stitch.RowHashes(f, W, f.Length / (W * 4));

    [Fact]
    public void FindsTheKnownShiftWithHeaderAndFooterKeptOut()
    {
        var step = Stitch.Compare(Hash(Frame(0)), Hash(Frame(30)), out var problem);
        // The step records a shift of 30 rows with 10 header and 10 footer rows, and an empty
        // problem string means success.
        Assert.Equal(new Stitch.Step(30, 10, 10), step);
        Assert.Equal("", problem);
    }

    [Fact]
    public void IdenticalFramesGiveShiftZero() =>
        Assert.Equal(new Stitch.Step(0, 0, 0), Stitch.Compare(Hash(Frame(40)), Hash(Frame(40)), out _));

    [Fact]
    public void TheScrollbarEdgeIsIgnored() =>
        Assert.Equal(new Stitch.Step(30, 10, 10), Stitch.Compare(Hash(Frame(0, bar: 10)), Hash(Frame(30, bar: 90)), out _));

    [Theory]
    [InlineData("repeat", "repeats itself")]
    [InlineData("blank", "page changed while it scrolled")]
    [InlineData("jump", "scrolled further than one screen")]
    [InlineData("small", "too small to follow")]
    [InlineData("size", "not the same size")]
    public void UnfollowableFramesGiveNullAndTheReason(string kind, string reason)
    {
        var (a, b) = kind switch
        {
            "repeat" => (Frame(0, period: 8), Frame(3, period: 8)),     // fits at 3, 11, 19...
            "blank" => (Frame(0, period: 5), Frame(2, period: 5)),      // fits, but only 5 different rows: no evidence
            "jump" => (Frame(0), Frame(70)),                            // overlap of 10 rows, under the minimum of 12
            "small" => (Frame(0, header: 40, footer: 40), Frame(5, header: 40, footer: 40)),
            _ => (Frame(0), Frame(30, height: 90)),
        };
        Assert.Null(Stitch.Compare(Hash(a), Hash(b), out var problem));
        Assert.Contains(reason, problem);
    }

    [Fact]
    public void JoinRebuildsThePage()
    {
        byte[][] frames = [Frame(0), Frame(30), Frame(55)];
        var steps = new[] { Stitch.Compare(Hash(frames[0]), Hash(frames[1]), out _)!, Stitch.Compare(Hash(frames[1]), Hash(frames[2]), out _)! };
        // The steps come from comparing each frame with the one before. The total height is 100
        // plus the last frame's offset of 55, which is 155.
        var joined = Stitch.Join(frames, steps, W, H, out var total);
        Assert.Equal(H + 55, total);
        Assert.Equal(Frame(0, height: H + 55), joined);   // header, page rows 0..134, footer
    }
}
