using System;
using System.Buffers.Binary;
using System.IO;

namespace CovertAction.Content;

// An animation is a background, sprites that the program orders, moves and shows,
// and a program; one frame is one run of the program.

/// <summary>
/// A <c>PANx</c> file: an animation, its background and palette, its sprites, and
/// its program.
/// </summary>
public sealed class PanFile
{
    /// <summary>
    /// The image programs' places, in every animation there is.
    /// </summary>
    public const int ImagePlaces = 250;

    /// <summary>
    /// The colours a palette has.
    /// </summary>
    private const int PaletteColours = 16;

    /// <summary>
    /// The length of a palette block of the large form.
    /// </summary>
    private const int LargePaletteBlock = 774;

    /// <summary>
    /// An animation is no more than 640 pixels wide.
    /// </summary>
    private const int LargestWidth = 640;

    /// <summary>
    /// The largest height.
    /// </summary>
    private const int LargestHeight = 480;

    /// <summary>
    /// The palette block as the file has it.
    /// </summary>
    public byte[] PaletteBlock { get; private init; } = [];

    private PanFile(int width, int height, int delay, byte[] palette, byte[] background, PictureFile?[] images, byte[] program)
    {
        Width = width;
        Height = height;
        Delay = delay;
        Palette = palette;
        Background = background;
        Images = images;
        Program = program;
    }

    /// <summary>
    /// The animation's width.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Its height.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// How long a frame lasts.
    /// </summary>
    public int Delay { get; }

    /// <summary>
    /// The sixteen colours the animation is painted with.
    /// </summary>
    public byte[] Palette { get; }

    /// <summary>
    /// The background, <see cref="Width"/> × <see cref="Height"/>, in their places.
    /// </summary>
    public byte[] Background { get; }

    /// <summary>
    /// The pictures the sprites show; a place with none is <c>null</c>.
    /// </summary>
    public PictureFile?[] Images { get; }

    /// <summary>
    /// The frame program.
    /// </summary>
    public byte[] Program { get; }

    /// <summary>
    /// Whether the file has a palette block of its own.
    /// </summary>
    public bool HasPalette { get; private init; }

    /// <summary>
    /// The palette block's kind: 0 the sixteen colours, 1 none, 2 the large form.
    /// </summary>
    public int PaletteKind { get; private init; }

    /// <summary>
    /// The animation's X.
    /// </summary>
    public int X { get; private init; }

    /// <summary>
    /// Its Y.
    /// </summary>
    public int Y { get; private init; }

    /// <summary>
    /// The length of a frame, as the file gives it.
    /// </summary>
    public int FrameLength { get; private init; }

    /// <summary>
    /// The background's kind: 0 none, 1 a picture of its own, 2 a colour fill.
    /// </summary>
    public int BackgroundKind { get; private init; }

    /// <summary>
    /// The background's picture, when the background is one of its own.
    /// </summary>
    public PictureFile? BackgroundPicture { get; private init; }

    /// <summary>
    /// The colour a fill paints, when that is the background's kind.
    /// </summary>
    public int BackgroundColour { get; private init; }

    /// <summary>
    /// Reads an animation.
    /// </summary>
    /// <param name="file">The whole file.</param>
    /// <returns>The animation.</returns>
    public static PanFile Read(ReadOnlySpan<byte> file)
    {
        // The header is the five bytes "PANI" and 3, then a byte that must be 1. Seven bytes are
        // the least a file can have, because offset 6, the palette flag, is read before any other
        // length is known.
        if (file.Length < 7 || !file[..5].SequenceEqual("PANI\x03"u8) || file[5] != 1)
            throw new InvalidDataException("not an animation file (PANI)");
        try
        {
            int at = 6;
            byte[] palette = new byte[PaletteColours];
            // Without a palette block of kind 0 the palette stays as it starts: colour k maps to
            // k.
            for (var k = 0; k < PaletteColours; k++) palette[k] = (byte)k;
            bool hasPalette = file[at++] != 0;
            int paletteKind = 0;
            byte[] paletteBlock = [];
            if (hasPalette)
            {
                paletteKind = file[at++];
                // Kind 0 takes 17 bytes, of which only the first sixteen become the palette. Kind
                // 1 sets the flag but carries no bytes.
                int size = paletteKind switch
                {
                    0 => 17,
                    1 => 0,
                    2 => LargePaletteBlock,
                    _ => throw new InvalidDataException("an unknown kind of palette"),
                };
                // The raw block is kept whatever its kind; only kind 0 also feeds Palette.
                paletteBlock = file.Slice(at, size).ToArray();
                if (paletteKind == 0) file.Slice(at, PaletteColours).CopyTo(palette);
                at += size;
            }
            // Entry 0 is always 0, whatever the block gives for it.
            palette[0] = 0;

            // X and Y are signed words, so a stored 65535 reads as -1. Width and height are stored
            // less one, so a stored 639 means 640 pixels.
            short x = (short)Word(file, ref at), y = (short)Word(file, ref at);
            int width = Word(file, ref at) + 1, height = Word(file, ref at) + 1;
            // Checked before the background is allocated, which keeps it at most 640 × 480 = 307
            // 200 bytes.
            if (width > LargestWidth || height > LargestHeight)
                throw new InvalidDataException($"an animation of {width} by {height} pixels");
            // This one word becomes both Delay and FrameLength.
            int frameLength = Word(file, ref at);
            byte[] background = new byte[width * height];
            byte backgroundKind = file[at++];
            PictureFile? backgroundPicture = null;
            int backgroundColour = 0;
            switch (backgroundKind)
            {
                case 1:
                    // The picture's non-zero pixels go over the zeroed background, and the read
                    // position moves past the picture to an even offset.
                    backgroundPicture = Picture(file, ref at);
                    Paint(backgroundPicture, background, width, height);
                    break;
                case 2:
                    // The fill uses the first byte of the colour word, while the whole word is
                    // kept as BackgroundColour.
                    background.AsSpan().Fill(file[at]);
                    backgroundColour = Word(file, ref at);
                    break;
                case 0:
                    break;
                default:
                    throw new InvalidDataException("an unknown kind of background");
            }

            // All 250 presence words come before any picture; a non-zero word means the place has
            // one. The pictures then follow in place order, each starting at an even offset.
            var has = new bool[ImagePlaces];
            for (var i = 0; i < ImagePlaces; i++) has[i] = Word(file, ref at) != 0;
            var images = new PictureFile?[ImagePlaces];
            for (var i = 0; i < ImagePlaces; i++) images[i] = has[i] ? Picture(file, ref at) : null;

            // The program's size is stored in units of sixteen bytes, so a stored 3 means 48
            // bytes.
            int programSize = Word(file, ref at) * 16;
            if (programSize == 0) throw new InvalidDataException("an animation without a program");
            return new PanFile(width, height, frameLength, palette, background, images, file.Slice(at, programSize).ToArray())
            {
                HasPalette = hasPalette,
                PaletteKind = paletteKind,
                PaletteBlock = paletteBlock,
                X = x,
                Y = y,
                FrameLength = frameLength,
                BackgroundKind = backgroundKind,
                BackgroundPicture = backgroundPicture,
                BackgroundColour = backgroundColour,
            };
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("the animation file ends too early", ex);
        }
    }

    /// <summary>
    /// A copy of the animation whose background is a picture or a colour of its own,
    /// whose pictures are other ones and whose program is another.
    /// </summary>
    /// <param name="backgroundPicture">The background's picture, when the background
    /// is one; the old one is kept when there is none.</param>
    /// <param name="backgroundColour">The colour the background fills, when that is
    /// its kind.</param>
    /// <param name="images">The pictures, in every place.</param>
    /// <param name="program">The frame program, or <c>null</c> to keep this one's.</param>
    public PanFile With(
        PictureFile? backgroundPicture, int backgroundColour, PictureFile?[] images, byte[]? program)
    {
        // The count must be exactly 250, because the player looks up any image number below
        // ImagePlaces in Images.
        if (images.Length != ImagePlaces) throw new ArgumentException(
            $"an animation has {ImagePlaces} image places", nameof(images));
        // The copy keeps this animation's own background unchanged.
        byte[] background = (byte[])Background.Clone();
        if (BackgroundKind == 1 && backgroundPicture is not null)
        {
            // Cleared first because Paint skips colour 0; otherwise the old picture would show
            // through the new one's transparent pixels.
            Array.Clear(background);
            Paint(backgroundPicture, background, Width, Height);
        }
        else if (BackgroundKind == 2)
        {
            background.AsSpan().Fill((byte)backgroundColour);
        }
        // The palette, palette block and Delay are shared with this animation, not copied.
        return new PanFile(Width, Height, Delay, Palette, background, images, program ?? Program)
        {
            HasPalette = HasPalette,
            PaletteKind = PaletteKind,
            PaletteBlock = PaletteBlock,
            X = X,
            Y = Y,
            FrameLength = FrameLength,
            BackgroundKind = BackgroundKind,
            BackgroundPicture = BackgroundKind == 1 ? backgroundPicture ?? BackgroundPicture : null,
            BackgroundColour = BackgroundKind == 2 ? backgroundColour : BackgroundColour,
        };
    }

    /// <summary>
    /// A little-endian word at <paramref name="at"/>, which it moves past it.
    /// </summary>
    private static int Word(ReadOnlySpan<byte> file, ref int at)
    {
        // The position moves first, so the word is read from two bytes back. A word that reaches
        // past the end throws ArgumentOutOfRangeException.
        at += 2;
        return BinaryPrimitives.ReadUInt16LittleEndian(file[(at - 2)..]);
    }

    /// <summary>
    /// The picture at <paramref name="at"/>, which it moves past it, to an even
    /// place.
    /// </summary>
    private static PictureFile Picture(ReadOnlySpan<byte> file, ref int at)
    {
        PictureFile picture = PictureFile.Read(file[at..]);
        // Pictures are padded to an even length: a picture of 13 bytes moves the position by 14.
        at += (picture.Length + 1) & ~1;
        return picture;
    }

    /// <summary>
    /// Paints a picture into a page, skipping what it does not cover.
    /// </summary>
    private static void Paint(PictureFile picture, byte[] page, int width, int height)
    {
        // Clipped to both sizes. A larger picture is cut off at the right and bottom, and a
        // smaller one leaves the rest of the page as it was.
        var rows = Math.Min(picture.Height, height);
        var columns = Math.Min(picture.Width, width);
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < columns; x++)
            {
                // The source is indexed by the picture's own width and the page by the page's
                // width.
                byte colour = picture.Pixels[y * picture.Width + x];
                if (colour != 0) page[y * width + x] = colour;
            }
    }
}
