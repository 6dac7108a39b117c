using System.Buffers.Binary;

namespace CovertAction.Content;

/// <summary>One image of an Amiga loading screen: its size and its pixels, which index the palette.</summary>
public sealed record AmigaPanImage(int Width, int Height, byte[] Pixels);

/// <summary>One Amiga loading screen: its position and size, delay, palette, background, images and animation program.</summary>
public sealed class AmigaPanFile
{
    const string Mark = "ANIMAM";
    const int ColourCount = 32;
    const int HeadBytes = 80;
    const int ImagePlaces = 250;
    const int LargestSide = 640;
    const int ImageHeadBytes = 32;

    private AmigaPanFile(int x, int y, int width, int height, int delay, ushort[] colours, int backgroundKind,
        AmigaPanImage? background, int backgroundColour, AmigaPanImage?[] images, byte[] program)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Delay = delay;
        Colours = colours;
        BackgroundKind = backgroundKind;
        Background = background;
        BackgroundColour = backgroundColour;
        Images = images;
        Program = program;
    }

    /// <summary>The horizontal position of the animation.</summary>
    public int X { get; }

    /// <summary>The vertical position of the animation.</summary>
    public int Y { get; }

    /// <summary>The loaded animation's width.</summary>
    public int Width { get; }

    /// <summary>The loaded animation's height.</summary>
    public int Height { get; }

    /// <summary>The animation's delay.</summary>
    public int Delay { get; }

    /// <summary>The palette's colour words.</summary>
    public ushort[] Colours { get; }

    /// <summary>The kind of background.</summary>
    public int BackgroundKind { get; }

    /// <summary>The background picture, if any.</summary>
    public AmigaPanImage? Background { get; }

    /// <summary>The background colour.</summary>
    public int BackgroundColour { get; }

    /// <summary>The animation's images, one place each of the 250; a place with none is null.</summary>
    public AmigaPanImage?[] Images { get; }

    /// <summary>Everything after the last image: the animation's command stream.</summary>
    public byte[] Program { get; }

    /// <summary>
    /// Reads an Amiga animation: the head (the mark, the position, size and delay as words, then the
    /// 32 colours), a word for the kind of background followed by its colour word (kind 2) or its
    /// image (kind 1), the images, each an SPRH chunk whose head gives its place, width and height,
    /// and last AMPG, after which the program runs to the end of the file.
    /// </summary>
    public static AmigaPanFile Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeadBytes || !file.StartsWith(System.Text.Encoding.ASCII.GetBytes(Mark)))
            throw new InvalidDataException("not an Amiga animation (ANIMAM)");
        // The images' coded pixels are stored with the bytes of each word swapped, as in the
        // Amiga's pictures; every chunk starts at an even offset, so one swapped copy serves all.
        byte[] swapped = file.ToArray();
        for (int i = 0; i + 1 < swapped.Length; i += 2) (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);
        try
        {
            int at = Mark.Length;
            int x = (short)Word(file, ref at), y = (short)Word(file, ref at);
            int width = Word(file, ref at), height = Word(file, ref at), delay = Word(file, ref at);
            if (width is 0 or > LargestSide || height is 0 or > LargestSide)
                throw new InvalidDataException($"an Amiga animation of {width} by {height} pixels");
            var colours = new ushort[ColourCount];
            for (int i = 0; i < ColourCount; i++) colours[i] = (ushort)Word(file, ref at);
            int backgroundKind = Word(file, ref at);
            AmigaPanImage? background = null;
            int backgroundColour = 0;
            switch (backgroundKind)
            {
                case 0:
                    break;
                case 1:
                    background = Image(file, swapped, NextChunk(file, at), out at, out _);
                    break;
                case 2:
                    backgroundColour = Word(file, ref at);
                    break;
                default:
                    throw new InvalidDataException("an unknown kind of background");
            }
            var images = new AmigaPanImage?[ImagePlaces];
            for (at = NextChunk(file, at); file[at..].StartsWith("SPRH"u8); at = NextChunk(file, at))
            {
                var image = Image(file, swapped, at, out at, out int place);
                if (place >= ImagePlaces || images[place] is not null)
                    throw new InvalidDataException($"an image in place {place}");
                images[place] = image;
            }
            // NextChunk found AMPG: the program follows its tag.
            return new AmigaPanFile(x, y, width, height, delay, colours, backgroundKind, background,
                backgroundColour, images, file[(at + 4)..].ToArray());
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            throw new InvalidDataException("the Amiga animation ends too early", ex);
        }
    }

    /// <summary>
    /// The SPRH chunk at <paramref name="at"/>: its head (the tag, then the place, width and height
    /// as words) and the coded pixels after it, one colour index to a pixel.
    /// <paramref name="end"/> is where the coded pixels end, rounded up to even.
    /// </summary>
    private static AmigaPanImage Image(ReadOnlySpan<byte> file, byte[] swapped, int at, out int end, out int place)
    {
        if (!file[at..].StartsWith("SPRH"u8)) throw new InvalidDataException("an image (SPRH) is missing");
        int head = at + 4;
        place = Word(file, ref head);
        int width = Word(file, ref head), height = Word(file, ref head);
        if (width is 0 or > LargestSide || height is 0 or > LargestSide)
            throw new InvalidDataException($"an image of {width} by {height} pixels");
        byte[] pixels = PictureFile.DecodeStream(swapped.AsSpan(at + ImageHeadBytes), width, height, false, out int used);
        if (pixels.Any(pixel => pixel >= ColourCount))
            throw new InvalidDataException("a pixel names a colour the animation does not have");
        end = at + ImageHeadBytes + used;
        return new AmigaPanImage(width, height, pixels);
    }

    /// <summary>
    /// Finds the next SPRH or AMPG tag at an even distance of up to 16 bytes from where an image
    /// ends, so up to 16 bytes of padding are skipped. Anything else throws.
    /// </summary>
    private static int NextChunk(ReadOnlySpan<byte> file, int from)
    {
        // Nine positions are probed, from + 0 to from + 16. The loop also stops once fewer than
        // four bytes remain for a tag.
        for (int at = from; at <= from + 16 && at + 4 <= file.Length; at += 2)
            if (file[at..].StartsWith("SPRH"u8) || file[at..].StartsWith("AMPG"u8)) return at;
        throw new InvalidDataException("the next chunk (SPRH or AMPG) does not follow an image");
    }

    /// <summary>
    /// Words here are big-endian, unlike the AdLib driver's. The position moves past the word
    /// before it is read, so it has already advanced when a read past the end throws.
    /// </summary>
    private static int Word(ReadOnlySpan<byte> file, ref int at)
    { at += 2; return BinaryPrimitives.ReadUInt16BigEndian(file[(at - 2)..]); }
}
