namespace Shutter.Core;

/// <summary>
/// Joins a scrolling capture into one picture.
///
/// The page is scrolled by a fixed amount and photographed each time.  This works out, from nothing
/// but the pixels, how far down the page the new picture is showing, and takes only the strip of it
/// that has not been seen before.
///
/// Each row is reduced to a <b>64-bit hash</b> over its columns, so comparing two pictures is a
/// comparison of hash arrays.  Rows that are the same at the top and bottom of both pictures are the
/// fixed part of the page (a header or footer) and are kept out of the match.
///
/// <para>
/// Every shift is tried.  A shift fits when all of the overlapping rows match exactly and the
/// overlap shows enough different rows to be evidence.  If more than one shift fits, the join is
/// ambiguous and nothing is returned.
/// </para>
/// </summary>
public static class Stitch
{
    /// <summary>One hash per row; the right edge is skipped because that is where scrollbars live.</summary>
    public static ulong[] RowHashes(byte[] bgra, int width, int height)
    {
        // At least 24 columns are left out; at width 1920 that is 96, so 1824 are hashed.
        var skip = Math.Max(24, width / 20);
        var usable = Math.Max(1, width - skip);
        var rows = new ulong[height];
        for (var y = 0; y < height; y++)
        {
            // FNV-1a 64-bit offset basis and prime.
            const ulong Basis = 14695981039346656037UL, Prime = 1099511628211UL;
            var h = Basis;
            var off = y * width * 4;
            for (var x = off; x < off + usable * 4; x += 4)
            {
                // Only blue, green and red are hashed; the alpha byte is skipped.
                h = (h ^ bgra[x]) * Prime;
                h = (h ^ bgra[x + 1]) * Prime;
                h = (h ^ bgra[x + 2]) * Prime;
            }
            rows[y] = h;
        }
        return rows;
    }

    public sealed record Step(int Shift, int Header, int Footer);

    /// <summary>
    /// How far down the page <paramref name="after"/> has moved relative to <paramref name="before"/>.
    /// Returns <c>null</c> when the two pictures do not look like the same page moved by a finite,
    /// guessable amount, and a step with a shift of 0 when they are identical (which means the wheel
    /// did nothing).
    /// </summary>
    public static Step? Compare(ulong[] before, ulong[] after, out string? problem)
    {
        problem = "";
        var n = before.Length;
        if (after.Length != n) { problem = "the pictures are not the same size"; return null; }

        // What does not change between the two, and what does, with the fixed part taken off the
        // front and back so that it cannot join anything.
        var start = 0;
        while (start < n && before[start] == after[start]) start++;
        if (start == n) return new Step(0, 0, 0);

        var back = 0;
        while (back < n - start && before[n - 1 - back] == after[n - 1 - back]) back++;

        var dynamica = n - start - back;                // rows in which the page really changes
        // For 400 changing rows, minOverlap is 50 and shifts 1 to 350 are tried.
        var minOverlap = Math.Max(12, dynamica / 8);    // and at least this much of it, or the match is chance
        if (dynamica < 24) { problem = "the part that scrolls is too small to follow"; return null; }

        var shift = -1;
        // Shift s means row start+k of after shows what row start+s+k of before showed; the upper
        // bound keeps at least minOverlap rows overlapping.
        for (var s = 1; s <= dynamica - minOverlap; s++)
        {
            var overlap = dynamica - s;

            var matches = true;
            for (var k = 0; k < overlap; k++)
                if (before[start + s + k] != after[start + k]) { matches = false; break; }
            if (!matches) continue;

            // Six different row hashes in the overlap are required; counting stops once six are
            // found.
            var seen = new HashSet<ulong>();
            for (var k = 0; k < overlap && seen.Count < 6; k++) seen.Add(after[start + k]);
            if (seen.Count < 6) continue;               // a blank area matches with anything: not evidence

            // Scanning goes on after a fit only to find a second one, which makes the whole
            // comparison fail.
            if (shift >= 0)
            {
                problem = "the page repeats itself, so the pictures fit together in more than one way";
                return null;
            }
            shift = s;
        }

        if (shift < 0)
        {
            problem = "the page changed while it scrolled, or scrolled further than one screen at a time";
            return null;
        }
        return new Step(shift, start, back);
    }

    /// <summary>Stitches the frames into one tall picture, top to bottom.</summary>
    public static byte[] Join(IReadOnlyList<byte[]> frames, IReadOnlyList<Step> steps, int width, int height, out int totalHeight)
    {
        // The smallest footer of all steps is used throughout, so rows that changed in any step
        // are never treated as fixed.
        var footer = steps.Count == 0 ? 0 : steps.Min(s => s.Footer);
        var stride = width * 4;
        totalHeight = height + steps.Sum(s => s.Shift);
        var output = new byte[(long)totalHeight * stride];

        // First picture: from its top down to where the footer begins.
        var y = height - footer;
        Buffer.BlockCopy(frames[0], 0, output, 0, y * stride);
        for (var i = 0; i < steps.Count; i++)
        {
            var shift = steps[i].Shift;
            // The strip just above the footer is what this frame newly shows: height 1000, footer
            // 50, shift 300 copies rows 650 to 949.
            Buffer.BlockCopy(frames[i + 1], (height - footer - shift) * stride, output, y * stride, shift * stride);
            y += shift;
        }
        if (footer > 0)
            Buffer.BlockCopy(frames[^1], (height - footer) * stride, output, y * stride, footer * stride);

        return output;
    }
}
