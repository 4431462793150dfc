namespace Shutter.Core;

/// <summary>A rectangle in physical screen pixels. Right and Bottom are exclusive; equal by value.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public long Area => IsEmpty ? 0 : (long)Width * Height;

    /// <summary>The edges put in order, and the span between them: 10 to 10 is 0 wide, and a right edge left of
    /// the left one gives the same rectangle as the two swapped.</summary>
    public static PixelRect FromEdges(int left, int top, int right, int bottom) =>
        new(Math.Min(left, right), Math.Min(top, bottom), Math.Abs(right - left), Math.Abs(bottom - top));

    /// <summary>The overlap of the two; empty when they do not overlap.</summary>
    public PixelRect Intersect(PixelRect other)
    {
        int left = Math.Max(X, other.X), top = Math.Max(Y, other.Y);
        int right = Math.Min(Right, other.Right), bottom = Math.Min(Bottom, other.Bottom);
        return right > left && bottom > top ? new(left, top, right - left, bottom - top) : default;
    }

    public PixelRect Inflate(int by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
