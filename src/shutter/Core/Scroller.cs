/*
 * Captures one tall image of a scrolling area. It grabs a settled frame, scrolls, grabs again, and
 * asks Stitch to measure the shift between the row hashes of consecutive frames, then joins the
 * collected strips. When no scroll action is given, it centres the pointer on the area, turns the
 * wheel at each step and restores the pointer afterwards. Capture ends at the frame or height cap,
 * when a frame does not move, or on cancellation or a failed comparison.
 */
using System.Windows.Media.Imaging;

namespace Shutter.Core;

public static class Scroller
{
    public record Result(BitmapSource? Image, string? Problem, int Frames);

    /// <summary>
    /// These caps bound the loop, and the height can overshoot MaxHeight by up to one shift because
    /// it is checked before the shift is added.
    /// </summary>
    public const int MaxHeight = 30_000;
    public const int MaxFrames = 80;

    public static async Task<Result> Run(PixelRect area, Func<Task>? scroll, IProgress<string>? progress, CancellationToken cancel)
    {
        Native.POINT? restore = null;
        if (scroll is null)
        {
            restore = Screens.Cursor();
            Native.SetCursorPos(area.X + area.Width / 2, area.Y + area.Height / 2);
            await Task.Delay(120, cancel);
            scroll = () => { Native.Wheel(-120); return Task.CompletedTask; };
        }

        try
        {
            var frames = new List<byte[]> { await Still(area, cancel) };
            var steps = new List<Stitch.Step>();
            var hashes = Stitch.RowHashes(frames[0], area.Width, area.Height);
            var total = area.Height;

            while (frames.Count < MaxFrames && total < MaxHeight)
            {
                cancel.ThrowIfCancellationRequested();
                await scroll();
                await Task.Delay(140, cancel);
                var img = await Still(area, cancel);
                var h = Stitch.RowHashes(img, area.Width, area.Height);

                var step = Stitch.Compare(hashes, h, out var problem);
                if (step is null) return new Result(null, problem, frames.Count);
                if (step.Shift == 0) break;             // the page did not move: that is the end

                frames.Add(img);
                steps.Add(step);
                // Each shift is measured against the previous frame, not the first, which matches
                // how Join adds the shifts in order.
                hashes = h;
                total += step.Shift;
                progress?.Report($"{total:N0} px so far");
            }

            if (steps.Count == 0)
                return new Result(null, "nothing moved when the wheel was turned (the pointer has to be over something that scrolls)", 1);

            var joined = Stitch.Join(frames, steps, area.Width, area.Height, out var height);
            return new Result(Pix.From(joined, area.Width, height), "", frames.Count);
        }
        catch (OperationCanceledException) { return new Result(null, "cancelled", 0); }
        finally { if (restore is { } p) Native.SetCursorPos(p.X, p.Y); }
    }

    /// <summary>Two identical reads in a row, so that a frame captured mid-animation cannot be what gets stitched.</summary>
    private static async Task<byte[]> Still(PixelRect area, CancellationToken cancel)
    {
        var last = Pix.Bytes(Pix.Grab(area));
        for (var tries = 0; tries < 12; tries++)
        {
            await Task.Delay(70, cancel);
            var now = Pix.Bytes(Pix.Grab(area));
            // Returns once two consecutive grabs match byte for byte; after 12 retries that still
            // differ, the latest grab is used anyway.
            if (now.AsSpan().SequenceEqual(last)) return now;
            last = now;
        }
        return last;
    }
}
