namespace CovertAction.Settings.Drawing;

/// <summary>A rectangle of canvas pixels: its top left corner and its size.</summary>
internal readonly record struct Rect(int X, int Y, int Width, int Height)
{
    /// <summary>The first column past the rectangle.</summary>
    public int Right => X + Width;

    /// <summary>The first row past the rectangle.</summary>
    public int Bottom => Y + Height;

    /// <summary>The rectangle shrunk by <paramref name="by"/> on every side; a negative amount grows it.</summary>
    public Rect Inset(int by) => new(X + by, Y + by, Width - 2 * by, Height - 2 * by);

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
