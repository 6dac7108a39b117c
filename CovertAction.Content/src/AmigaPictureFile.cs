namespace CovertAction.Content;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

/// <summary>An Amiga picture: a head of six bytes, one or two palettes of sixteen colours, then the coded stream of its pixels.</summary>
public sealed class AmigaPictureFile
{
    /// <summary>
    /// The six head bytes are the palette count in byte 0 and the width and height as big-endian
    /// words at bytes 2 and 4; byte 1 is never read.
    /// </summary>
    const int HeadBytes = 6;
    const int ColoursPerPalette = 16;
    /// <summary>
    /// Each side is capped so a damaged head cannot ask for a huge buffer: at most 2048 × 2048, or
    /// 4,194,304 pixels.
    /// </summary>
    const int LargestSide = 2048;

    AmigaPictureFile(int width, int height, byte[] pixels, ushort[] colours)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
        Colours = colours;
    }

    public int    Width   { get; }
    public int    Height  { get; }

    /// <summary>The pixels row by row, <c>Width</c> bytes to a row, each an index into <see cref="Colours"/>.</summary>
    public byte[] Pixels  { get; }
    public ushort[] Colours { get; }

    /// <summary>The picture cut down to its upper-left <paramref name="width"/> by <paramref name="height"/> pixels.</summary>
    public AmigaPictureFile Crop(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > Width || height > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                $"{width} x {height} does not fit a picture of {Width} x {Height}");
        }

        // Source rows are Width apart and result rows width apart; cropping 320 × 200 to 288 × 200
        // drops the last 32 bytes of each row.
        var pixels = new byte[width * height];

        for (var y = 0; y < height; y++)
        {
            Pixels.AsSpan(y * Width, width).CopyTo(pixels.AsSpan(y * width));
        }

        // The crop shares this picture's Colours array rather than copying it.
        return new AmigaPictureFile(width, height, pixels, Colours);
    }

    /// <summary>The upper-left <paramref name="windowWidth"/> by <paramref name="windowHeight"/> pixels of the picture, placed in the upper-left corner of a <paramref name="width"/> by <paramref name="height"/>-pixel canvas, the rest of the canvas left at zero.</summary>
    /// <remarks>Zero pixels of the window's first row and first column are then given the colour of the nearest pixel beside them that is not zero.</remarks>
    /// <param name="adjusted">Set to how many pixels the fill changed, for the caller to report what it set aside.</param>
    public AmigaPictureFile OnCanvas(int windowWidth, int windowHeight, int width, int height, out int adjusted)
    {
        if (windowWidth <= 0 || windowHeight <= 0 || windowWidth > Width || windowHeight > Height ||
            windowWidth > width || windowHeight > height)
        {
            throw new ArgumentOutOfRangeException(nameof(windowWidth),
                $"a window of {windowWidth} x {windowHeight} does not fit a picture of {Width} x {Height} on a canvas of {width} x {height}");
        }

        var pixels = new byte[width * height];

        for (var y = 0; y < windowHeight; y++)
        {
            Pixels.AsSpan(y * Width, windowWidth).CopyTo(pixels.AsSpan(y * width));
        }

        // The row is filled before the column, so a corner pixel filled by the row already counts
        // as a holder when the column is filled.
        adjusted = 0;
        FillHoles(pixels, 0, 1, windowWidth, ref adjusted);
        // The column's step is the canvas width, not Width, because the pixels are already on the
        // canvas.
        FillHoles(pixels, 0, width, windowHeight, ref adjusted);

        return new AmigaPictureFile(width, height, pixels, Colours);
    }

    /// <summary>Gives each zero pixel of a line the value of the nearest pixel that is not zero, the one to its left tried before the one to its right at each distance.</summary>
    static void FillHoles(byte[] canvas, int start, int step, int count, ref int adjusted)
    {
        // The holders are read from a copy made before the first of them is written, so a pixel the fill has already written is never the colour a later pixel is given from.
        var line = new byte[count];

        for (var i = 0; i < count; i++)
        {
            line[i] = canvas[start + (i * step)];
        }

        for (var i = 0; i < count; i++)
        {
            if (line[i] != 0)
            {
                continue;
            }

            // A line with no pixel that is not zero stays all zeros and adds nothing to adjusted.
            for (var reach = 1; reach < count; reach++)
            {
                var value = i - reach >= 0 && line[i - reach] != 0 ? line[i - reach]
                          : i + reach <  count && line[i + reach] != 0 ? line[i + reach]
                          : (byte)0;

                if (value != 0)
                {
                    canvas[start + (i * step)] = value;
                    adjusted++;
                    break;
                }
            }
        }
    }

    /// <summary>The same picture with its left half and its right half exchanged.</summary>
    public AmigaPictureFile SwapHalves()
    {
        if (Width % 2 != 0)
        {
            throw new InvalidOperationException($"a picture {Width} pixels wide has no two halves");
        }

        var half = Width / 2;
        var pixels = new byte[Pixels.Length];

        for (var y = 0; y < Height; y++)
        {
            // Rows keep their place; in a picture 320 wide, columns 0–159 move to 160–319 and
            // back.
            Pixels.AsSpan(y * Width, half).CopyTo(pixels.AsSpan((y * Width) + half));
            Pixels.AsSpan((y * Width) + half, half).CopyTo(pixels.AsSpan(y * Width));
        }

        return new AmigaPictureFile(Width, Height, pixels, Colours);
    }

    /// <summary>The same picture with a region of it copied to another place, the rest left as it was.</summary>
    public AmigaPictureFile MoveRegion(int sourceX, int sourceY, int width, int height, int targetX, int targetY)
    {
        if (width <= 0 || height <= 0 || sourceX < 0 || sourceY < 0 || targetX < 0 || targetY < 0 ||
            sourceX + width > Width || targetX + width > Width ||
            sourceY + height > Height || targetY + height > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                $"moving {width} x {height} from ({sourceX}, {sourceY}) to ({targetX}, {targetY}) does not fit a picture of {Width} x {Height}");
        }

        // The copy starts from a clone so pixels outside the target keep their values. Reading
        // from the untouched Pixels means an overlapping source and target never read pixels
        // already moved.
        var pixels = (byte[])Pixels.Clone();

        for (var row = 0; row < height; row++)
        {
            Pixels.AsSpan(((sourceY + row) * Width) + sourceX, width)
                  .CopyTo(pixels.AsSpan(((targetY + row) * Width) + targetX));
        }

        return new AmigaPictureFile(Width, Height, pixels, Colours);
    }

    public static AmigaPictureFile Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeadBytes)
        {
            throw new InvalidDataException("an Amiga picture starts with a head of six bytes");
        }

        // The first byte is how many palettes of sixteen colours follow the head.
        var palettes = data[0];

        if (palettes is not (1 or 2))
        {
            throw new InvalidDataException($"an Amiga picture with {palettes} palettes");
        }

        var width  = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        var height = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);

        if (width > LargestSide || width == 0 || height > LargestSide || height == 0)
        {
            throw new InvalidDataException($"a picture of {width} by {height} pixels");
        }

        var colourCount = ColoursPerPalette * palettes;
        // The stream starts after two bytes per colour: at 38 with one palette, or at 6 + 64 = 70
        // with two.
        var stream      = HeadBytes + (2 * colourCount);

        // At least two bytes of stream must follow the palette.
        if (data.Length < stream + 2)
        {
            throw new InvalidDataException("the picture ends inside its palette");
        }

        var colours = new ushort[colourCount];

        for (var i = 0; i < colourCount; i++)
        {
            colours[i] = BinaryPrimitives.ReadUInt16BigEndian(data[(HeadBytes + (2 * i))..]);
        }

        // The bytes of the stream are swapped in pairs before it is decoded.
        var swapped = data[stream..].ToArray();

        // An odd last byte has no partner and stays where it is.
        for (var i = 0; i + 1 < swapped.Length; i += 2)
        {
            (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
        }

        var pixels = PictureFile.DecodeStream(swapped, width, height, palettes == 1);

        // Every pixel must index a colour that exists: below 16 with one palette, below 32 with
        // two.
        if (pixels.Any(pixel => pixel >= colourCount))
        {
            throw new InvalidDataException("a pixel names a colour the picture does not have");
        }

        return new AmigaPictureFile(width, height, pixels, colours);
    }
}
