namespace CovertAction.Host.Sdl;

/// <summary>The text mode's glyph rows. The built-in 8×16 VGA font is embedded in the assembly.</summary>
public sealed class TextFont
{
    public const int GlyphHeight = 16;
    /// <summary>256 characters × 16 scanlines × 1 byte. Row k of character n is byte 16·n + k.</summary>
    public const int ByteLength = 4096;

    private readonly byte[] _rows;
    private static TextFont? _builtin;

    private TextFont(byte[] rows)
    {
        _rows = rows;
    }

    /// <summary>One scanline of a glyph. Bit 7 is the leftmost of the eight pixels.</summary>
    public byte Row(byte character, int row) => _rows[character * GlyphHeight + row];

    /// <summary>The VGA 8×16 font. It is loaded once from the embedded base64 resource.</summary>
    public static TextFont Builtin => _builtin ??= LoadEmbedded();

    /// <summary>
    /// Throws InvalidDataException when the resource is absent or decodes to the wrong size.
    /// </summary>
    private static TextFont LoadEmbedded()
    {
        using Stream bytes = typeof(TextFont).Assembly.GetManifestResourceStream(
            typeof(TextFont).Namespace + ".vga-8x16.b64")
            ?? throw new InvalidDataException("The built-in text font is missing from the assembly.");
        using var reader = new StreamReader(bytes, System.Text.Encoding.ASCII);
        byte[] font = Convert.FromBase64String(reader.ReadToEnd().Trim());
        // 4096 = 256·16, so Row(255, 15) reads byte 4095, the last one. Any character with a row
        // in 0–15 stays in range.
        if (font.Length != ByteLength)
            throw new InvalidDataException("The built-in text font is not 4096 bytes.");
        return new TextFont(font);
    }
}
