// A STAND-IN for the original game's files, which can't be had here: the plainest file of each format the
// game reads, as the project's own readers (005 Content, 003 Library) read them. Pictures and animations are
// blank, fonts draw every character as a box, sound drivers hold a note for each sound and a short theme.
using System.Buffers.Binary;
using System.Text;

namespace CovertAction.StandIn;

/// <summary>The file formats of the stand-in game folder.</summary>
public static class Formats
{
    /// <summary>The start-up bytes of a Microsoft C program, which 005 Executable looks for at the entry.</summary>
    static readonly byte[] StartUp = [0xb4, 0x30, 0xcd, 0x21, 0x3c, 0x02, 0x73, 0x02, 0xcd, 0x20, 0xbf];

    /// <summary>An MZ executable around an image, entered at offset 0, unpacked.</summary>
    public static byte[] Mz(byte[] image)
    {
        const int header = 32;
        var file = new byte[header + image.Length];
        int length = file.Length;
        file[0] = (byte)'M';
        file[1] = (byte)'Z';
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), (ushort)(length % 512));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)((length + 511) / 512));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(8), header / 16);
        // Entry offset 0 of segment 0: not 16, so the program is not taken as packed.
        image.CopyTo(file, header);
        return file;
    }

    /// <summary>A game part's program: the start-up code naming the data segment at paragraph 1, then the segment.</summary>
    public static byte[] PartProgram(byte[] dataSegment)
    {
        var image = new byte[16 + dataSegment.Length];
        StartUp.CopyTo(image, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(StartUp.Length), 1);
        dataSegment.CopyTo(image, 16);
        return Mz(image);
    }

    /// <summary>A driver: its name at image offset 16, its data segment's paragraph at 42, the segment from paragraph 4.</summary>
    public static byte[] Driver(string name, byte[] dataSegment)
    {
        var image = new byte[64 + dataSegment.Length];
        Encoding.Latin1.GetBytes(name, image.AsSpan(16));
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(42), 4);
        dataSegment.CopyTo(image, 64);
        return Mz(image);
    }

    /// <summary>MGRAPHIC.EXE: the 128 colours of six bits each at DS:128; the sixteen first are the usual sixteen.</summary>
    public static byte[] GraphicsDriver()
    {
        var segment = new byte[128 + 128 * 3];
        for (int colour = 0; colour < 128; colour++)
        {
            int at = 128 + 3 * colour;
            if (colour < 16)
            {
                // Low bits blue, green, red; the fourth makes it bright; brown has half its green.
                int bright = (colour & 8) != 0 ? 21 : 0;
                segment[at] = (byte)(((colour & 4) != 0 ? 42 : 0) + bright);
                segment[at + 1] = (byte)(colour == 6 ? 21 : ((colour & 2) != 0 ? 42 : 0) + bright);
                segment[at + 2] = (byte)(((colour & 1) != 0 ? 42 : 0) + bright);
            }
            else
            {
                // The rest a grey ramp.
                segment[at] = segment[at + 1] = segment[at + 2] = (byte)((colour - 16) * 63 / 111);
            }
        }
        return Driver("MGRAPHIC.EXE", segment);
    }

    /// <summary>FONTS.CV: three fonts of characters 32 to 127, eight rows of two bytes, five columns and one after;
    /// every character but the space a box.</summary>
    public static byte[] Fonts()
    {
        const int first = 32, last = 127, characters = last - first + 1, rows = 8, rowBytes = 2;
        // A blank row follows the last: an odd draw mode draws a cell with the row between lines.
        int block = characters + 8 + (rows + 1) * characters * rowBytes;
        var file = new byte[8 + 3 * block];
        BinaryPrimitives.WriteUInt16LittleEndian(file, 3);
        for (int font = 0; font < 3; font++)
        {
            int start = 8 + font * block;
            int pictures = start + characters + 8;
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2 + 2 * font), (ushort)pictures);
            // The width table, one byte a character, ends just before the eight bytes of the font's header.
            file.AsSpan(start, characters).Fill(5);
            file[pictures - 8] = first;
            file[pictures - 7] = last;
            file[pictures - 6] = rowBytes;
            file[pictures - 5] = 0; // no fixed width: the table above holds it
            file[pictures - 4] = rows;
            file[pictures - 3] = 1; // a column after each character
            file[pictures - 2] = 1; // a row between lines
            for (int code = first + 1; code <= last; code++)
            {
                for (int row = 1; row < rows - 2; row++)
                {
                    // The top and bottom rows of the box are whole, the rows between only its sides.
                    ushort bits = row is 1 or rows - 3 ? (ushort)0xf000 : (ushort)0x9000;
                    int at = pictures + (code - first) * rowBytes + row * characters * rowBytes;
                    BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(at), bits);
                }
            }
        }
        return file;
    }

    /// <summary>A blank picture (format 7, colour 0 everywhere), its rows run-length packed into 9-bit codes.</summary>
    public static byte[] Picture(int width, int height)
    {
        int bytes = (width + 1) / 2 * height;
        // The run-length layer: a zero, then the escape 144 and a count repeat it (count 1 is 256 times).
        var runs = new List<byte> { 0 };
        int left = bytes - 1;
        for (; left >= 256; left -= 256)
        {
            runs.Add(144);
            runs.Add(1);
        }
        if (left == 255)
        {
            runs.Add(0);
            left--;
        }
        if (left > 0)
        {
            runs.Add(144);
            runs.Add((byte)(left + 1));
        }
        // Every code a literal byte in nine bits: with the largest width nine the table starts over before it
        // would widen.
        var codes = new byte[(runs.Count * 9 + 7) / 8];
        for (int i = 0; i < runs.Count; i++)
        {
            for (int bit = 0; bit < 9; bit++)
            {
                if ((runs[i] >> bit & 1) != 0)
                {
                    int at = i * 9 + bit;
                    codes[at / 8] |= (byte)(1 << (at % 8));
                }
            }
        }
        var file = new byte[7 + codes.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(file, 7);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)height);
        file[6] = 9;
        codes.CopyTo(file, 7);
        return file;
    }

    /// <summary>The operation that ends an animation's program (003 LibraryAnimation's Op.End).</summary>
    const byte EndProgram = 21;

    /// <summary>A blank animation: "PANI", version 3, no palette, no background, no pictures, a program that ends at once.</summary>
    public static byte[] Animation(int width = 320, int height = 200)
    {
        var file = new List<byte>("PANI"u8.ToArray()) { 3, 1, 0 };
        void Word(int value)
        {
            file.Add((byte)value);
            file.Add((byte)(value >> 8));
        }
        Word(0);
        Word(0);
        Word(width - 1);
        Word(height - 1);
        Word(1); // a frame's length
        file.Add(0); // no background
        for (int place = 0; place < 250; place++)
        {
            Word(0);
        }
        Word(1); // sixteen bytes of program
        file.Add(EndProgram);
        file.AddRange(new byte[15]);
        return [.. file];
    }

    /// <summary>A text file of tagged entries: each tag's line, its lines, and a line of the tag mark after the last.</summary>
    public static byte[] Text(IEnumerable<(string Tag, string Text)> entries)
    {
        var text = new StringBuilder();
        foreach ((string tag, string lines) in entries)
        {
            text.Append(tag).Append("\r\n");
            text.Append(lines.Replace("\n", "\r\n")).Append("\r\n");
        }
        text.Append("*\r\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>A world file: the cities' records of 34 bytes (a name of 12 first), then the organisations' of 36
    /// (a name of 20 from byte 6); each record's further bytes from the record and
    /// the record.</summary>
    public static byte[] World(IReadOnlyList<(string Name, byte[] Record)> cities, IReadOnlyList<(string Name, byte[] Record)> orgs)
    {
        var file = new byte[4 + 34 * cities.Count + 36 * orgs.Count];
        BinaryPrimitives.WriteUInt16LittleEndian(file, (ushort)cities.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), (ushort)orgs.Count);
        for (int i = 0; i < cities.Count; i++)
        {
            int at = 4 + 34 * i;
            cities[i].Record.CopyTo(file, at);
            Encoding.Latin1.GetBytes(cities[i].Name, file.AsSpan(at, 11));
        }
        for (int i = 0; i < orgs.Count; i++)
        {
            int at = 4 + 34 * cities.Count + 36 * i;
            orgs[i].Record.CopyTo(file, at);
            Encoding.Latin1.GetBytes(orgs[i].Name, file.AsSpan(at + 6, 19));
        }
        return file;
    }

    /// <summary>An archive: a count, then 24 bytes a file (a name of 12, its size at 16, its place at 20), then the files.</summary>
    public static byte[] Archive(IReadOnlyList<(string Name, byte[] Contents)> files)
    {
        int at = 2 + 24 * files.Count;
        var archive = new byte[at + files.Sum(f => f.Contents.Length)];
        BinaryPrimitives.WriteUInt16LittleEndian(archive, (ushort)files.Count);
        for (int i = 0; i < files.Count; i++)
        {
            var record = archive.AsSpan(2 + 24 * i, 24);
            Encoding.Latin1.GetBytes(files[i].Name, record[..12]);
            BinaryPrimitives.WriteUInt32LittleEndian(record[16..], (uint)files[i].Contents.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(record[20..], (uint)at);
            files[i].Contents.CopyTo(archive, at);
            at += files[i].Contents.Length;
        }
        return archive;
    }
}
