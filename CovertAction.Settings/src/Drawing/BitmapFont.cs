using System.Text;

namespace CovertAction.Settings.Drawing;

/// <summary>
/// The launcher's text: a PC font of 256 characters in code page 437, 8 by 16 pixels each (16 bytes a
/// character, one a row, its top bit the leftmost pixel). Every character is 8 pixels wide, so text is
/// measured without the font. Characters the code page lacks are written with ones it has ("…" as "...").
/// </summary>
internal sealed class BitmapFont(byte[] glyphs)
{
    private const int CellWidth = 8;
    private const int CellHeight = 16;

    /// <summary>Code page 437's characters 1 to 31 and 128 to 255.</summary>
    private const string Low = " ☺☻♥♦♣♠•◘○◙♂♀♪♫☼►◄↕‼¶§▬↨↑↓→←∟↔▲▼";
    private const string High = "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";

    private static readonly Dictionary<char, byte> Codes = Build();

    /// <summary>Stand-ins for the characters the code page does not have.</summary>
    private static readonly Dictionary<char, string> Replacements = new()
    {
        ['©'] = "(c)", ['…'] = "...", ['‹'] = "<", ['›'] = ">", ['×'] = "x",
        ['—'] = "-", ['–'] = "-", ['‘'] = "'", ['’'] = "'", ['“'] = "\"", ['”'] = "\"",
    };

    private static Dictionary<char, byte> Build()
    {
        var codes = new Dictionary<char, byte>();
        for (var code = 1; code < 32; code++) codes[Low[code]] = (byte)code;
        for (var code = 32; code < 128; code++) codes[(char)code] = (byte)code;
        for (var code = 128; code < 256; code++) codes[High[code - 128]] = (byte)code;
        return codes;
    }

    /// <summary>The text as it is drawn: each character one the font has.</summary>
    private static string Shown(string? text)
    {
        var shown = new StringBuilder();
        foreach (var c in text ?? "")
        {
            if (Codes.ContainsKey(c)) shown.Append(c);
            else shown.Append(Replacements.TryGetValue(c, out var stand) ? stand : "?");
        }
        return shown.ToString();
    }

    /// <summary>Draws the text with its top left at (x, y), each font pixel <paramref name="scale"/> pixels
    /// square; bold draws each character again one font pixel to the right.</summary>
    public void Draw(Canvas canvas, string text, int x, int y, uint colour, int scale = 1, bool bold = false)
    {
        foreach (var c in Shown(text))
        {
            var glyph = Codes[c] * CellHeight;
            for (var row = 0; row < CellHeight; row++)
            {
                // Nine columns, the ninth for bold's spill past the cell; each run of set pixels is filled at once.
                var bits = glyphs[glyph + row] << 1;
                if (bold) bits |= bits >> 1;
                for (var column = 0; column < CellWidth + 1; column++)
                {
                    var run = column;
                    while (run < CellWidth + 1 && (bits & (0x100 >> run)) != 0) run++;
                    if (run > column)
                    {
                        canvas.Fill(new Rect(x + column * scale, y + row * scale, (run - column) * scale, scale), colour);
                        column = run;
                    }
                }
            }

            x += CellWidth * scale;
        }
    }

    /// <summary>The width of the text drawn at <paramref name="scale"/>, bold not counted.</summary>
    public static int Measure(string text, int scale = 1) => Shown(text).Length * CellWidth * scale;

    public static int LineHeight(int scale = 1) => CellHeight * scale;

    /// <summary>The text as it is drawn, cut to fit <paramref name="width"/> pixels where it is longer: its
    /// end replaced by "...", or with <paramref name="fromEnd"/> its start (a path keeps its last folders).</summary>
    public static string Fit(string? text, int width, bool fromEnd = false, int scale = 1)
    {
        var shown = Shown(text);
        var room = Math.Max(0, width / (CellWidth * scale));
        if (shown.Length <= room)
        {
            return shown;
        }

        if (room <= 3)
        {
            return "..."[..room];
        }

        return fromEnd ? "..." + shown[^(room - 3)..] : shown[..(room - 3)] + "...";
    }

    /// <summary>The text as it is drawn, in lines of at most <paramref name="width"/> pixels, broken between
    /// words (a word longer than a line is broken where the line ends).</summary>
    public static List<string> Wrap(string text, int width)
    {
        var room = Math.Max(1, width / CellWidth);
        var lines = new List<string>();
        var line = "";
        foreach (var word in Shown(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            if (line.Length > 0 && line.Length + 1 + rest.Length <= room)
            {
                line += " " + rest;
                continue;
            }

            if (line.Length > 0)
            {
                lines.Add(line);
            }

            for (; rest.Length > room; rest = rest[room..])
            {
                lines.Add(rest[..room]);
            }

            line = rest;
        }

        if (line.Length > 0)
        {
            lines.Add(line);
        }

        return lines;
    }
}
