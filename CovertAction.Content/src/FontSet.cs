namespace CovertAction.Content;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>A file of fonts: a count, a table of where each font's pictures begin, and the rows of each character read as big-endian sixteen-bit words.</summary>
public sealed class FontSet
{
    readonly byte[] _file;

    public FontSet(byte[] file)
    {
        // The table is a count word followed by one little-endian word per font; three fonts need
        // 8 bytes.
        if (file.Length < 2 || file.Length < 2 + (2 * BinaryPrimitives.ReadUInt16LittleEndian(file)))
        {
            throw new InvalidDataException("the font file is shorter than its table of fonts");
        }

        _file  = file;
        Count  = BinaryPrimitives.ReadUInt16LittleEndian(file);
    }

    public int Count { get; }

    /// <summary>A font by its number, one to <see cref="Count"/>; any other number has none.</summary>
    public Face? Font(int number)
    {
        // The cast makes a negative number wrap high, so -1 becomes 65535 and returns null.
        var fontNumber = (ushort)number;

        if (fontNumber == 0 || fontNumber > Count)
        {
            return null;
        }

        // Word 0 is the count, so font n's entry is at byte 2n.
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(_file.AsSpan(2 * fontNumber));

        return new Face(_file, offset);
    }

    public readonly struct Face
    {
        /// <summary>
        /// ~7 through ~1 are -8 through -1: the eight bytes just before the pictures. The width
        /// table ends at -9.
        /// </summary>
        const int FirstCharacterAt = ~7, LastCharacterAt = ~6, BytesPerRowAt = ~5,
                  FixedWidthAt     = ~4, RowsAt          = ~3, PaddingColumnsAt = ~2,
                  PaddingRowsAt    = ~1, WidthOfLastCharacterAt  = -9;

        readonly byte[] _file;
        readonly int    _pictures;

        internal Face(byte[] file, int pictures)
        {
            _file     = file;
            _pictures = pictures;
        }

        public byte FirstCharacter => _file[_pictures + FirstCharacterAt];
        public byte LastCharacter  => _file[_pictures + LastCharacterAt];

        /// <summary>How many rows the font's characters have.</summary>
        public sbyte Rows => (sbyte)_file[_pictures + RowsAt];

        /// <summary>The rows left between lines.</summary>
        public sbyte PaddingRows => (sbyte)_file[_pictures + PaddingRowsAt];

        /// <summary>The space left after each character.</summary>
        public byte PaddingColumns => _file[_pictures + PaddingColumnsAt];

        /// <summary>Zero unless this font sets every character the same width.</summary>
        public byte FixedWidth => _file[_pictures + FixedWidthAt];

        int BytesPerRow => _file[_pictures + BytesPerRowAt];

        int Characters => LastCharacter - FirstCharacter + 1;

        byte IndexOf(byte character) => (byte)(character - FirstCharacter);

        /// <summary>How many columns a character takes, the padding after it as well. A font without a fixed width keeps a table of each character's width just ahead of its pictures.</summary>
        public byte Advance(byte character)
        {
            // The width table has one byte per character, the last character at -9. With
            // characters 32 to 126, character 32 is at -9 - 94 = -103.
            var width = FixedWidth != 0 ? FixedWidth : _file[_pictures + WidthOfLastCharacterAt - (Characters - 1) + IndexOf(character)];

            return (byte)(width + PaddingColumns);
        }

        /// <summary>The sixteen bits of one row of one character, the most significant of them the leftmost column.</summary>
        /// <remarks>
        /// A row of the font holds that row of every character in turn, so the rows of one character lie a whole font row apart.
        /// </remarks>
        /// <param name="character">One of those the font sets.</param>
        /// <param name="row">Counted from the top.</param>
        public ushort RowBits(byte character, int row)
        {
            var characters = Characters;
            var rowBytes   = BytesPerRow;
            // With 95 characters of 2 bytes a row, row 3 of the tenth character is at pictures + 9
            // × 2 + 3 × 190.
            var offset     = _pictures + (IndexOf(character) * rowBytes) + (row * (characters * rowBytes));

            return BinaryPrimitives.ReadUInt16BigEndian(_file.AsSpan(offset, 2));
        }
    }
}
