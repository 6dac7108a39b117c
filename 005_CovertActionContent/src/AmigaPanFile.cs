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
        AmigaPanImage? background, int backgroundColour, AmigaPanImage[] images, byte[] program)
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

    /// <summary>The animation's images.</summary>
    public AmigaPanImage[] Images { get; }

    /// <summary>Everything after the last image: the animation's command stream.</summary>
    public byte[] Program { get; }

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
