namespace CovertAction.Host.Sdl;

/// <summary>
/// Where the 4:3 picture goes in the renderer's output, with black bars on the sides or above and
/// below, and where a point of the window falls in the game's 320×200.
/// </summary>
internal static class PictureLayout
{
    private const int GameWidth = 320;
    private const int GameHeight = 200;

    /// <summary>
    /// The largest 4:3 rectangle the output holds, centred. For example, 1920×1080 gives a
    /// 1440×1080 picture at 240,0; 800×800 gives 800×600 at 0,100.
    /// </summary>
    public static (int X, int Y, int Width, int Height) Place(int width, int height)
    {
        // Wider than 4:3: the height decides and bars stand left and right.
        if ((long)width * 3 > (long)height * 4)
        {
            int w = height * 4 / 3;
            return ((width - w) / 2, 0, w, height);
        }
        int h = width * 3 / 4;
        return (0, (height - h) / 2, width, h);
    }

    /// <summary>
    /// A point in window coordinates as a game pixel, and whether it lies on the picture. The
    /// window's points are scaled to the output's pixels first (a high-density display has more
    /// pixels than points). The software renderer's output is the window's own surface, and the
    /// window's points are taken as they are.
    /// </summary>
    public static (int X, int Y, bool Inside) ToGame((int X, int Y, int Width, int Height) place,
        (int Width, int Height) output, (int Width, int Height) window, float x, float y, bool software)
    {
        double px = x, py = y;
        if (!software && window.Width > 0 && window.Height > 0)
        {
            px = x * (double)output.Width / window.Width;
            py = y * (double)output.Height / window.Height;
        }
        if (place.Width <= 0 || place.Height <= 0) return (0, 0, false);
        // Floor, so a point just left of the picture is -1, not 0, and reads as outside.
        int gameX = (int)Math.Floor((px - place.X) * GameWidth / place.Width);
        int gameY = (int)Math.Floor((py - place.Y) * GameHeight / place.Height);
        bool inside = gameX is >= 0 and < GameWidth && gameY is >= 0 and < GameHeight;
        return (gameX, gameY, inside);
    }
}
