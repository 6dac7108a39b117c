namespace CovertAction.Settings.Drawing;

/// <summary>The launcher's picture: ARGB pixels, row by row from the top. What is drawn is opaque; whatever
/// falls outside the canvas is cut off.</summary>
internal sealed class Canvas(int width, int height)
{
    private const uint Opaque = 0xFF000000;

    public int Width { get; } = width;
    public int Height { get; } = height;
    public uint[] Pixels { get; } = new uint[width * height];

    public void Clear(uint colour) => Array.Fill(Pixels, Opaque | colour);

    public void Fill(Rect area, uint colour)
    {
        var left = Math.Max(area.X, 0);
        var width = Math.Min(area.Right, Width) - left;
        for (var y = Math.Max(area.Y, 0); y < Math.Min(area.Bottom, Height) && width > 0; y++)
        {
            Pixels.AsSpan(y * Width + left, width).Fill(Opaque | colour);
        }
    }

    /// <summary>A border <paramref name="thickness"/> pixels wide just inside <paramref name="area"/>.</summary>
    public void Frame(Rect area, int thickness, uint colour)
    {
        Fill(area with { Height = thickness }, colour);
        Fill(area with { Y = area.Bottom - thickness, Height = thickness }, colour);
        Fill(area with { Width = thickness }, colour);
        Fill(area with { X = area.Right - thickness, Width = thickness }, colour);
    }

    /// <summary>Each pixel of <paramref name="area"/> set to the colour <paramref name="colour"/> gives for its
    /// place within the area (0, 0 at its top left).</summary>
    public void Paint(Rect area, Func<int, int, uint> colour)
    {
        for (var y = Math.Max(area.Y, 0); y < Math.Min(area.Bottom, Height); y++)
        {
            for (var x = Math.Max(area.X, 0); x < Math.Min(area.Right, Width); x++)
            {
                Pixels[y * Width + x] = Opaque | colour(x - area.X, y - area.Y);
            }
        }
    }

    /// <summary>The picture stretched over <paramref name="area"/> (each canvas pixel takes the nearest picture
    /// pixel), laid over what is there by the picture's own alpha times <paramref name="opacity"/>.</summary>
    public void Image(Image image, Rect area, double opacity = 1)
    {
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        for (var y = Math.Max(area.Y, 0); y < Math.Min(area.Bottom, Height); y++)
        {
            var row = (long)(y - area.Y) * image.Height / area.Height * image.Width;
            for (var x = Math.Max(area.X, 0); x < Math.Min(area.Right, Width); x++)
            {
                var source = image.Pixels[row + (long)(x - area.X) * image.Width / area.Width];
                var amount = (int)Math.Round((source >> 24) * opacity);
                ref var pixel = ref Pixels[y * Width + x];
                pixel = Opaque | Colours.Mix(pixel, source, amount);
            }
        }
    }
}
