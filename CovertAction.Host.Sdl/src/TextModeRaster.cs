using CovertAction.Platform;

namespace CovertAction.Host.Sdl;

/// <summary>The displayed frame drawn from the character screen. It has 80×25 cells of 9×16 pixels,
/// 720×400 in all. The ninth column repeats the eighth for the line-drawing glyphs 0xC0–0xDF and is
/// background elsewhere. The cursor and blinking attributes follow the frame count.</summary>
public static class TextModeRaster
{
    public const int CellWidth = 9;
    public const int CellHeight = 16;
    public const int Width = 720;
    public const int Height = 400;
    /// <summary>
    /// One frame is about 14.27 ms, roughly 70.09 frames a second. The cursor toggles about every
    /// 114 ms and blinking about every 228 ms.
    /// </summary>
    private const double FrameMilliseconds = 14.26818480152955;

    /// <summary>The cursor shows for 8 frames and hides for 8.</summary>
    public static bool CursorPhase(long milliseconds)
        => (long)(milliseconds / FrameMilliseconds) / 8 % 2 == 0;

    /// <summary>Blinking characters show for 16 frames and hide for 16.</summary>
    public static bool BlinkPhase(long milliseconds)
        => (long)(milliseconds / FrameMilliseconds) / 16 % 2 == 0;

    /// <summary>
    /// pixels is row-major, 720 values a line, and needs at least 720·400 = 288,000 entries or
    /// Slice throws.
    /// </summary>
    public static void Render(TextScreen screen, TextFont font, long milliseconds, Span<uint> pixels)
    {
        bool cursorOn = screen.CursorVisible && CursorPhase(milliseconds);
        bool blinkOn = BlinkPhase(milliseconds);
        for (int row = 0; row < 25; row++)
        {
            for (int column = 0; column < 80; column++)
            {
                int cell = row * 80 + column;
                byte character = screen.Characters[cell];
                byte attribute = screen.Attributes[cell];
                uint foreground = Colours[attribute & 15];
                // Only bits 4–6 choose the background, so there are eight background colours. Bit
                // 7 is the blink flag.
                uint background = Colours[attribute >> 4 & 7];
                // A blinking cell in its off phase shows only its background.
                bool hidden = (attribute & 0x80) != 0 && !blinkOn;
                bool lineGraphics = character >= 0xC0 && character <= 0xDF;
                for (int scanline = 0; scanline < CellHeight; scanline++)
                {
                    int bits = hidden ? 0 : font.Row(character, scanline);
                    // The cursor fills scanlines 13 and 14 and is drawn even over a hidden
                    // blinking cell.
                    if (cursorOn && row == screen.CursorRow && column == screen.CursorColumn
                        && scanline is 13 or 14)
                        bits = 0xFF;
                    Span<uint> line = pixels.Slice(
                        (row * CellHeight + scanline) * Width + column * CellWidth, CellWidth);
                    for (int x = 0; x < 8; x++)
                        line[x] = (bits & 0x80 >> x) != 0 ? foreground : background;
                    // The ninth pixel copies bit 0, the eighth pixel, so box-drawing lines join
                    // across cells.
                    line[8] = lineGraphics && (bits & 1) != 0 ? foreground : background;
                }
            }
        }
    }

    /// <summary>The sixteen text-mode colours as ARGB.</summary>
    public static readonly uint[] Colours =
    {
        0xFF000000, 0xFF0000AA, 0xFF00AA00, 0xFF00AAAA,
        0xFFAA0000, 0xFFAA00AA, 0xFFAA5500, 0xFFAAAAAA,
        0xFF555555, 0xFF5555FF, 0xFF55FF55, 0xFF55FFFF,
        0xFFFF5555, 0xFFFF55FF, 0xFFFFFF55, 0xFFFFFFFF,
    };
}
