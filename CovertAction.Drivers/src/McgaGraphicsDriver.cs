using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using CovertAction.Content;
using CovertAction.Core.Graphics;
using CovertAction.Platform;

namespace CovertAction.Drivers;

/// <summary>
/// 320×200 in 256 colours, entirely in memory: eight pages as plain bytes, page 0
/// being the screen. Pages 1 and 2 have buffers of their own; the others share the
/// screen's until they are given one.
/// </summary>
public sealed class McgaGraphicsDriver : IGraphicsDriver
{
    public const int Width = 320;
    public const int Height = 200;
    private const int PageSize = Width * Height;
    public const int PageCount = 8;

    public byte[] Palette { get; } = new byte[3 * 256];

    public PictureColours PictureColours { get; }

    private const byte Black = 0;
    private readonly FontSet _fonts;
    private readonly byte[] _defaultColours;

    public McgaGraphicsDriver(FontSet fonts, byte[] defaultColours)
    {
        _fonts = fonts;
        _defaultColours = defaultColours;
        PictureColours = new PictureColours(Palette);

        // Eight pages; every page without a buffer of its own shares the screen's.
        byte[] buffer = new byte[PageSize];
        // Pages 0 and 3-7 are the same array, so drawing on any of them draws on the screen until
        // SetPageBuffer gives that page a buffer of its own.
        Pages = [buffer, new byte[PageSize], new byte[PageSize], buffer, buffer, buffer, buffer, buffer];
        // The screen's buffer is first in the list, so buffer number 1 means it; SetPageBuffer
        // subtracts one to index the list.
        _buffers.Add(buffer);
        DrawPage = buffer;
    }

    public byte[][] Pages { get; }

    /// <summary>
    /// The screen — page 0, whether or not it is the page being drawn on.
    /// </summary>
    public ReadOnlySpan<byte> Screen => Pages[0];
    public byte[] DrawPage { get; set; }
    public byte Color { get; set; }
    public PixelOperation LineOperation { get; set; }
    public byte Border { get; set; }
    public ushort LineOriginX { get; set; }
    public ushort LineOriginY { get; set; }

    public byte[] Traits { get; init; } = new byte[10];

    public void CopyColours(Span<uint> colours)
    {
        // The DAC holds six bits a component; widened to eight by repeating its top two.
        static uint Widen(byte sixBits) => (uint)(((sixBits & 63) << 2) | ((sixBits & 63) >> 4));
        // For example, 63 becomes 252 | 3 = 255 and 32 becomes 128 | 2 = 130. Each entry is packed
        // as 0x00RRGGBB.
        for (int i = 0; i < 256; i++)
            colours[i] = (Widen(Palette[i * 3]) << 16) | (Widen(Palette[i * 3 + 1]) << 8) | Widen(Palette[i * 3 + 2]);
    }

    private static int RowStart(int row)
    {
        // Only rows 0-199 have a start; any other row throws rather than wrapping.
        if (row is < 0 or >= Height)
            throw new ArgumentOutOfRangeException(nameof(row), row, "a row outside the screen");
        return row * Width;
    }

    /// <summary>
    /// A page by its number, taken as an unsigned word and not validated.
    /// </summary>
    private byte[] Page(int number) => Pages[(ushort)number];

    /// <summary>
    /// Whether an access at this distance from a page's start, taken as an unsigned
    /// word, lands on the page.
    /// </summary>
    private static bool OnPage(int at) => (ushort)at < PageSize;

    /// <summary>One byte, written only when it falls on the page.</summary>
    private static void Put(byte[] page, int at, byte colour)
    {
        // Offsets are taken modulo 65,536. So -1 becomes 65,535 and is dropped, but -1,600 becomes
        // 63,936 and lands on the page.
        if (OnPage(at))
            page[(ushort)at] = colour;
    }

    /// <summary>
    /// Where a fill's row starts; row 200, just below the screen, starts at 40960.
    /// </summary>
    private static int FillRowStart(int row) => row == Height ? RowBelowTheScreen : RowStart(row);

    /// <summary>
    /// Where a copy's pixels are read from; rows -2 and -1 read from the page's start.
    /// </summary>
    private static int SourceRowStart(int row) => row is -2 or -1 ? 0 : RowStart(row);

    public void ResetScreen(int flags)
    {
        // The defaults replace the palette; unless bit 7 is set, the screen is
        // cleared and the picture colours are forgotten.
        _defaultColours.CopyTo(Palette, 0);
        if ((flags & 0x80) == 0)
        {
            Array.Clear(Pages[0]);
            PictureColours.Reset();
        }
    }

    public void SetPalette(ReadOnlySpan<byte> palette)
    {
        // Entry 16 names the border: the last of the sixteen pens holding that value.
        byte wanted = palette[16];
        // When no pen holds the wanted value, Border keeps its previous value.
        int last = palette[..16].LastIndexOf(wanted);
        if (last >= 0)
            Border = (byte)last;
        // Each pen takes the three-byte default colour its entry names, so palette must hold at
        // least 17 entries.
        for (int pen = 0; pen < 16; pen++)
            _defaultColours.AsSpan(palette[pen] * 3, 3).CopyTo(Palette.AsSpan(pen * 3));
    }

    public void SetPaletteEntry(int index, int colour)
        => _defaultColours.AsSpan((ushort)colour * 3, 3).CopyTo(Palette.AsSpan((ushort)index * 3));

    public void SetColorMaps(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
    }

    public void SelectDisplayPage(int page)
    {
    }

    private const int ScreenBuffer = 1;
    private const int RowBelowTheScreen = 40960;

    public void ShowPage(int page)
    {
        // Page 0 is the screen itself. A page sharing the screen's buffer copies onto itself.
        if ((ushort)page != 0)
            Page(page).CopyTo(Pages[0], 0);
    }

    public void CopyRect(RasterPort source, int x, int y, int width, int height, RasterPort target,
        int targetX, int targetY)
    {
        byte[] from = Page(source.PageNr);
        byte[] to = Page(target.PageNr);
        // Source rows -2 and -1 read from the page's start; every other row must be on the screen.
        int at = SourceRowStart((short)(source.YBgn + y)) + (short)(source.XBgn + x);
        int dest = RowStart((short)(target.YBgn + targetY)) + (short)(target.XBgn + targetX);
        ushort columns = (ushort)width, rows = (ushort)height;
        // The copy loop tests after its body, so an empty rectangle has to leave here.
        if (columns == 0 || rows == 0)
            return;
        do
        {
            for (int i = 0; i < columns; i++)
                if (OnPage(dest + i))
                    to[(ushort)(dest + i)] = (ushort)(at + i) < from.Length ? from[ushort.MaxValue & (at + i)] : Black;
            at += Width;
            dest += Width;
        } while (--rows != 0);
    }

    public void RecolorRect(RasterPort port, int x, int y, int width, int height, int from, int to)
    {
        byte[] page = Page(port.PageNr);
        int at = RowStart((short)(y + port.YBgn)) + (short)(x + port.XBgn);
        ushort row = (ushort)height;
        // The loops test after their bodies, so an empty rectangle has to leave here.
        if ((ushort)width == 0 || row == 0)
            return;
        do
        {
            ushort column = (ushort)width;
            int p = at;
            do
            {
                // Only pixels equal to the low byte of from change; positions off the page are
                // skipped.
                if (OnPage(p) && page[ushort.MaxValue & p] == (byte)from)
                    page[ushort.MaxValue & p] = (byte)to;
                p++;
            } while (--column != 0);
            at += Width;
        } while (--row != 0);
    }

    public int GetPixel(int page, int x, int y) => Page(page)[(ushort)(RowStart((short)y) + x)];

    public void PutPicLine(ReadOnlySpan<byte> line, int page, int y, int x, int count)
    {
        byte[] buffer = Page(page);
        int at = RowStart((short)y) + (short)x;
        // The count is rounded up to whole words.
        for (int i = 0, end = ((ushort)count + 1) / 2 * 2; i < end; i++)
            Put(buffer, at + i, line[i]);
    }

    public void FillPage(int page, int color) => Array.Fill(Page(page), (byte)color);

    /// <summary>
    /// Reads a signed little-endian word at byte offset what, so with ten Traits bytes what may be
    /// at most 8.
    /// </summary>
    public int PageFlipActive(int what)
        => BinaryPrimitives.ReadInt16LittleEndian(Traits.AsSpan((ushort)what));

    /// <summary>A fresh 64,000-byte buffer, or the screen's when none is wanted.</summary>
    public int AllocPageBuffer(int wanted)
    {
        if ((ushort)wanted == 0)
            return ScreenBuffer;
        _buffers.Add(new byte[PageSize]);
        // The count after adding is the new buffer's number, counting from one: the first call
        // returns 2.
        return _buffers.Count;
    }

    public void SetPageBuffer(int page, int buffer) => Pages[(ushort)page] = _buffers[(ushort)buffer - 1];
    public void FreePageBuffer(int page)
    {
    }

    /// <summary>
    /// For every row with a span: the pixels from that row's left edge up to
    /// and including its right edge, from the source page to the same place
    /// in the target.
    /// </summary>
    public void CopySpans(int sourcePage, int targetPage, int firstRow, int lastRow,
        ReadOnlySpan<ushort> leftEdges, ReadOnlySpan<ushort> rightEdges)
    {
        // A first row that is negative as a signed word copies nothing.
        if ((short)firstRow < 0) return;
        byte[] source = Page(sourcePage), target = Page(targetPage);
        ushort row = (ushort)firstRow;
        do
        {
            ushort left = leftEdges[row], right = rightEdges[row];
            // A row whose right edge is below its left is empty, as every row is after
            // ClearEdgeTables (left 65,535, right 0).
            if (right >= left)
            {
                // Row 200 is allowed here through FillRowStart; rows past it throw.
                int at = FillRowStart(row) + left;
                for (int x = 0; x <= right - left; x++)
                    if (OnPage(at + x)) target[(ushort)(at + x)] = source[(ushort)(at + x)];
            }
            // The test comes after the row, so firstRow is copied even when it lies past lastRow.
            row++;
        } while (row <= (ushort)lastRow);
    }

    /// <summary>
    /// Copies a page onto the screen pixel by pixel, in the order a 16-bit shift
    /// register visits them, raising <see cref="FrameShown"/> every 533 pixels.
    /// </summary>
    public void DissolvePageOntoScreen(int page)
    {
        if ((ushort)page == 0)
            return;

        byte[] source = Page(page), target = Pages[0];
        ushort bits = 1;
        const int frameEvery = 533;
        // A 16-bit Galois shift register with taps 0xB400 passes through every non-zero word once
        // in 65,535 steps. The inner loop skips values above 64,000, so the 64,000 passes each
        // visit a distinct value from 1 to 64,000, covering the page exactly once and ending back
        // at 1.
        for (int passes = 1; passes <= PageSize; passes++)
        {
            do
            {
                bool feedback = (bits & 1) != 0;
                bits >>= 1;
                if (feedback)
                    bits ^= 0xB400;
            } while (bits > PageSize);
            // The register is never zero, so bits - 1 stays within 0-63,999.
            target[bits - 1] = source[bits - 1];
            // 64,000 / 533 gives 120 frame events, the last after pass 63,960; the final 40 pixels
            // raise none.
            if (passes % frameEvery == 0)
                FrameShown?.Invoke();
        }
    }

    public Action? FrameShown { get; set; }


    /// <summary>
    /// A row is charged its full width plus four bytes when checked, and its kept pixels plus four
    /// once stored. An image starts at four.
    /// </summary>
    private const int ImageMemory = 65520, ImageRowOverhead = 4, RowSkipAndCount = 4;
    private bool _imageMemoryFull;

    /// <summary>The image being built and the bytes it uses, between calls.</summary>
    private (int Width, int Height, List<ImageRow> Rows, int UsedBytes)? _building;

    public bool BeginImageCuts()
    {
        _imageMemoryFull = false;
        _building = null;
        return true;
    }

    public void EndImageCuts() { }

    /// <summary>
    /// Always reports 0x7FFF free, whatever has been built.
    /// </summary>
    public int ImageMemoryFree() => 0x7FFF;

    /// <summary>
    /// Once the memory has filled, no image is built until BeginImageCuts clears the flag.
    /// </summary>
    public void BeginImageBuild(int width, int height)
        => _building = _imageMemoryFull
            ? null
            : ((ushort)width, (ushort)height, [], ImageRowOverhead);

    /// <summary>Records one row of the image begun by <see cref="BeginImageBuild"/>.</summary>
    public void AddImageRow(ReadOnlySpan<byte> pixels)
    {
        if (_building is not (var width, var height, var rows, var used))
            return;

        // A row that might not fit is dropped, and the image memory counts as full.
        if (width + RowSkipAndCount + used > ImageMemory)
        {
            // Each dropped row also lowers the height by one. Since used no longer grows, every
            // later row of this image is dropped the same way.
            _building = (width, height - 1, rows, used);
            _imageMemoryFull = true;
            return;
        }

        // Only the run from the first to the last non-zero pixel is kept.
        int nonzero = pixels[..width].IndexOfAnyExcept((byte)0);
        // An all-zero row keeps no pixels and skips the whole width. For 0,0,5,0,7,0 the skip is 2
        // and the pixels are 5,0,7, costing 4 + 3 bytes.
        ReadOnlySpan<byte> row = nonzero < 0
            ? []
            : pixels.Slice(nonzero, pixels[..width].LastIndexOfAnyExcept((byte)0) + 1 - nonzero);
        rows.Add(new ImageRow(nonzero < 0 ? width : nonzero, row.ToArray()));
        _building = (width, height, rows, used + RowSkipAndCount + row.Length);
    }

    public Image? FinishImageBuild()
    {
        // Null when the build was refused because the memory was full.
        Image? image = _building is (var width, var height, var rows, _)
            ? new Image(width, height, rows)
            : null;
        _building = null;
        return image;
    }

    public Image CutImage(int page, int x, int y, int width, int height)
    {
        BeginImageBuild(width, height);
        if (_building is (var cutWidth, var cutHeight, _, _) && cutWidth > 0 && cutHeight > 0)
        {
            // The page number is taken as a signed word and its magnitude used.
            byte[] source = Page(int.Abs((short)page));
            int at = RowStart((short)y) + (short)x;
            for (int row = 0; row < cutHeight; row++)
            {
                AddImageRow(source.AsSpan(at, cutWidth));
                at += Width;
            }
        }
        return FinishImageBuild()!;
    }

    public void DrawImagePort(RasterPort port, int x, int y, Image image)
    {
        if (image is null || image.Width <= 0 || image.Height <= 0)
            return;
        // Nothing is clipped here: the top row must be on the screen, and pixels past the page's
        // end are dropped.
        DrawImage(port, (short)x, (short)y, image, 0, 0, 0, 0);
    }

    public ImageArea DrawImageUntracked(RasterPort port, int x, int y, Image image)
    {
        if (image is null || image.Width <= 0 || image.Height <= 0)
            return default;

        short left = (short)x, top = (short)y;
        int skipTop = 0, skipLeft = 0, skipBottom = 0, skipRight = 0;

        if (top < 0)
        {
            skipTop = -top;
            if (skipTop >= image.Height)
                return default;
        }
        if (port.Length1 < 0 || top > port.Length1)
            return default;
        // Length1 and Width1 are the port's last row and column. With top 190, height 20 and
        // Length1 199, ten rows are skipped.
        skipBottom = Math.Max(0, top + image.Height - 1 - port.Length1);

        if (left < 0)
        {
            skipLeft = -left;
            if (skipLeft >= image.Width)
                return default;
        }
        if (port.Width1 < 0 || left > port.Width1)
            return default;
        skipRight = Math.Max(0, left + image.Width - 1 - port.Width1);

        DrawImage(port, left, top, image, skipTop, skipLeft, skipBottom, skipRight);
        // The rectangle actually drawn, in port coordinates; default when nothing shows.
        return new(left + skipLeft, top + skipTop,
                   image.Width - skipLeft - skipRight, image.Height - skipTop - skipBottom);
    }

    public void DrawImageTracked(RasterPort port, int x, int y, Image image)
        => Tracked.Track(port, DrawImageUntracked(port, x, y, image));

    public void DrawImageToBackground(RasterPort port, int x, int y, Image image)
    {
        ImageArea area = DrawImageUntracked(port, x, y, image);
        Tracked.Track(port, area);
        Tracked.TrackOtherKind(port, area);
    }

    public void RestoreTrackedSpans(int sourcePage, int targetPage)
    {
        CopySpans(sourcePage, targetPage, Tracked.FirstRow(targetPage), Tracked.LastRow(targetPage),
            Tracked.Left(targetPage), Tracked.Right(targetPage));
        // Clearing afterwards keeps the same spans from being restored a second time.
        Tracked.Clear(targetPage);
    }

    public void ClearSpanTracking() { Tracked.Clear(0); Tracked.Clear(1); }

    public SpanTracker Tracked { get; } = new();

    private void DrawImage(RasterPort port, int x, int y, Image image, int top, int left, int bottom, int right)
    {
        byte[] page = Page(port.PageNr);
        // drawWidth is the column each row stops before; left clipping instead starts each row at
        // a later column.
        int drawWidth = image.Width - right, drawHeight = image.Height - top - bottom;
        if (drawWidth <= 0 || drawHeight <= 0)
            return;

        // The first row drawn is image row top, so the address already steps past the skipped
        // rows.
        int at = RowStart((short)(y + port.YBgn + top)) + (short)(x + port.XBgn);
        for (int row = top; row < top + drawHeight; row++)
        {
            ImageRow picture = image.Rows[row];
            for (int column = Math.Max(picture.Skip, left), last = Math.Min(picture.Skip + picture.Pixels.Length, drawWidth); column < last; column++)
            {
                // A zero pixel draws nothing.
                byte colour = picture.Pixels[column - picture.Skip];
                if (colour != Black)
                    Put(page, at + column, colour);
            }
            at += Width;
        }
    }

    public void FillRect(RasterPort port, int x, int y, int width, int height, int color)
    {
        SelectPage(port.PageNr);
        short first = (short)(y + port.YBgn);
        short rows = (short)height;
        // The edge tables hold 220 rows; a fill that would index past them throws instead.
        if (rows < 0 || first < 0 || first >= EdgeTableRows || first + rows > EdgeTableRows)
            throw new ArgumentOutOfRangeException(nameof(height),
                $"a fill of {rows} rows from row {first} overruns the original's edge tables");

        // Every row starts empty: left 65,535 and right 0.
        ClearEdgeTables();
        ushort left = (ushort)(x + port.XBgn);
        for (short row = first; row < first + rows; row++)
        {
            _leftEdges[row] = left;
            _rightEdges[row] = (ushort)(left + width - 1);
        }
        SetColor(color);
        FillSpans(first, first + rows - 1, _leftEdges, _rightEdges);
        EndDrawing();
    }

    private const int EdgeTableRows = 220;
    private readonly ushort[] _leftEdges = new ushort[EdgeTableRows];
    private readonly ushort[] _rightEdges = new ushort[EdgeTableRows];
    private readonly List<byte[]> _buffers = [];

    private void ClearEdgeTables()
    {
        Array.Fill(_leftEdges, ushort.MaxValue);
        Array.Clear(_rightEdges);
    }

    public void SelectPage(int page) => DrawPage = Page(page);

    public void SetColor(int color)
    {
        // The low byte is the colour, bits 8 and 9 the pixel operation.
        Color = (byte)color;
        LineOperation = (PixelOperation)((color >> 8) & 3);
    }

    public void EndDrawing() { }

    /// <summary>
    /// Fills every row from its left edge to its right edge. A row whose edges
    /// meet at column 0 or at the line's right edge is skipped.
    /// </summary>
    public void FillSpans(int firstRow, int lastRow, ReadOnlySpan<ushort> leftEdges,
        ReadOnlySpan<ushort> rightEdges)
    {
        if ((short)firstRow < 0) return;
        ushort row = (ushort)firstRow;
        do
        {
            ushort left = leftEdges[row], right = rightEdges[row];
            bool clampedLine = right == left;
            // LineRight is whatever the last BeginLine set, or 319 before any call.
            if (!(right < left || (clampedLine && (left == 0 || left == LineRight))))
            {
                int at = FillRowStart(row) + left;
                for (int count = right - left + 1; count > 0; count--)
                    Put(DrawPage, at++, Color);
            }
            row++;
        } while (row <= (ushort)lastRow);
    }

    /// <summary>
    /// A line clipped to the port, drawn on the port's page.
    /// </summary>
    public void DrawLinePort(RasterPort port, int x1, int y1, int x2, int y2, int color)
    {
        BeginLine(port);
        SetColor(color);
        (short X1, short Y1, short X2, short Y2)? clipped = LineClipper.Clip((short)x1, (short)y1, (short)x2, (short)y2, port.Width1, port.Length1);
        if (clipped is (var cx, var cy, var ex, var ey))
            Line(cx, cy, ex, ey);
        EndDrawing();
    }

    public void BeginLine(RasterPort port)
    {
        LineOriginX = (ushort)port.XBgn;
        LineOriginY = (ushort)port.YBgn;
        LineRight = (ushort)port.Width1;
        SelectPage(port.PageNr);
    }

    /// <summary>The right edge of the port lines are drawn in.</summary>
    public ushort LineRight { get; set; } = Width - 1;

    /// <summary>Bresenham: step along the longer axis, the other when the error goes non-negative.</summary>
    public void Line(int x1, int y1, int x2, int y2)
    {
        ushort X1 = (ushort)(x1 + LineOriginX), Y1 = (ushort)(y1 + LineOriginY);
        ushort X2 = (ushort)(x2 + LineOriginX), Y2 = (ushort)(y2 + LineOriginY);
        // Lines always run left to right; only the vertical step may be negative.
        if (X1 > X2)
            (X1, X2, Y1, Y2) = (X2, X1, Y2, Y1);
        // The start row must be on the screen, or RowStart throws.
        int at = RowStart(Y1) + X1;
        int widthDelta = (ushort)(X2 - X1), heightDelta = (short)(Y2 - Y1), step = 1, rowStep = Width;
        if (heightDelta < 0)
        {
            rowStep = -Width;
            heightDelta = -heightDelta;
        }
        // When both deltas are equal, the horizontal axis is major.
        var (major, minor, axisStep, sideStep) = widthDelta < heightDelta
            ? (heightDelta, widthDelta, rowStep, step)
            : (widthDelta, heightDelta, step, rowStep);

        // Starting the error at minus half the major length centres each minor step. From (0,0) to
        // (4,2) this plots (0,0), (1,1), (2,1), (3,2), (4,2): major + 1 points.
        int error = -((major + 1) >> 1);
        for (int n = major; ; n--)
        {
            Plot(at);
            if (n == 0) break;
            at += axisStep;
            error += minor;
            if (error >= 0)
            {
                error -= major;
                at += sideStep;
            }
        }
    }

    private void Plot(int at)
    {
        // Plain, or AND, OR and XOR with the value already in the buffer.
        byte value = LineOperation switch
        {
            PixelOperation.And => (byte)(DrawPage[at] & Color),
            PixelOperation.Or => (byte)(DrawPage[at] | Color),
            PixelOperation.Xor => (byte)(DrawPage[at] ^ Color),
            _ => Color,
        };
        Put(DrawPage, at, value);
    }

    /// <summary>
    /// The width a font gives a character, in columns: zero above 127 and outside
    /// the font's range of characters.
    /// </summary>
    public int CharWidth(int font, char character)
    {
        // Only the character's low byte counts. A stored advance of 254 comes back as -2.
        byte code = (byte)character;
        if (code >= 128 || _fonts.Font(font) is not { } face || code < face.FirstCharacter || code > face.LastCharacter)
            return 0;
        // The advance is signed.
        return (sbyte)face.Advance(code);
    }

    /// <summary>
    /// Draws text in the port's font; a character of 128-255 switches the pen colour
    /// to the character minus 128. Returns the column the text ends at.
    /// </summary>
    public int DrawString(RasterPort port, int x, int y, string text)
    {
        int written = x - port.XBgn;
        if (text.Length == 0 || _fonts.Font(port.FontNr) is not { } face)
            return (short)written;
        if (face.FixedWidth != 0)
            throw new NotSupportedException("fonts of fixed width are not reconstructed: the game's FONTS.CV has none");

        // Grey mode is a draw mode whose low byte is exactly 1; any odd mode adds the padding
        // rows.
        bool grey = (byte)port.DrawMode == 1;
        sbyte cellRows = (sbyte)((port.DrawMode & 1) != 0 ? face.Rows + face.PaddingRows : face.Rows);
        if (ClipRows((short)y, cellRows, port.Length1) is not (var row, var firstRow, var rowCount))
            return (short)written;

        byte[] page = Page(port.PageNr);
        byte foreground = (byte)port.APen, background = (byte)port.BPen;
        int at = RowStart((short)(row + port.YBgn)) + (short)(x + port.XBgn);
        written = x;
        for (int index = 0; index < text.Length; index++)
        {
            byte code = (byte)text[index];
            if (code >= 128)
            {
                // A colour code changes the pen and takes no column.
                foreground = (byte)(code & 0x7F);
                continue;
            }
            byte columns = face.Advance(code);
            // Padding columns are trimmed except after the last character, and never in grey mode,
            // where the background fills them.
            byte drawn = grey ? columns :
                           index == text.Length - 1 ? columns : (byte)(columns - face.PaddingColumns);
            DrawGlyph(page, at, face, code, firstRow, rowCount, drawn, foreground,
                grey ? background : null);
            at += columns;
            written += columns;
        }
        // The last pen colour chosen stays in APen, and its high byte is kept.
        port.APen = (short)((port.APen & 0xFF00) | foreground);
        return (short)written;
    }

    /// <summary>
    /// The screen row the first source row lands on and how many of a cell's rows
    /// remain; null when the cell misses the port entirely.
    /// </summary>
    private static (int Row, int FirstRow, int RowCount)? ClipRows(short y, int cellRows, short lastWindowRow)
    {
        if (lastWindowRow < 0)
            return null;
        int row = y, firstRow = 0, rowCount = cellRows;
        if (row < 0)
        {
            firstRow = -row;
            rowCount -= firstRow;
            row = 0;
            if (rowCount <= 0)
                return null;
        }
        if (row > lastWindowRow)
            return null;
        // For y -3 and an eight-row cell: row 0, first row 3, five rows. For row 196 with eight
        // rows and last row 199, the overhang of 4 leaves four rows.
        int overhang = row + rowCount - 1 - lastWindowRow;
        return (row, firstRow, overhang > 0 ? rowCount - overhang : rowCount);
    }

    private static void DrawGlyph(byte[] page, int at, FontSet.Face face, byte code, int firstRow,
        int rowCount, byte columns, byte foreground, byte? background)
    {
        byte rowsLeft = (byte)rowCount;
        int row = firstRow;
        do
        {
            ushort rowBits = face.RowBits(code, row);
            int x = at;
            byte columnsLeft = columns;
            do
            {
                // Bit 15 is the leftmost column. Past sixteen columns the bits are all zero, so
                // only the background, if any, is drawn.
                if ((rowBits & 0x8000) != 0)
                    Put(page, x, foreground);
                else if (background is { } fill)
                    Put(page, x, fill);
                rowBits <<= 1;
                x++;
            } while (--columnsLeft != 0);
            at += Width;
            row++;
        } while (--rowsLeft != 0);
    }
}
