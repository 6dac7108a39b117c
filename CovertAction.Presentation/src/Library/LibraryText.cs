using CovertAction.Core;
using CovertAction.Platform;
using CovertAction.Msc;
using CovertAction.Core.Shared;

namespace CovertAction.Presentation.Library;

// The text of the library scenes and the messages that build up in the message buffer,
// ported from LIBRARY.C.
public sealed class LibraryText(
    ILibraryState state,
    ILibraryTextState text,
    Boundaries world,
    LibraryOutput output,
    IRandomSource random,
    OriginalBehaviour behaviour)
{
    private ILibraryState State { get; } = state;
    private ILibraryTextState Text { get; } = text;
    private Boundaries World { get; } = world;
    private LibraryOutput Output { get; } = output;
    private IRandomSource Random { get; } = random;
    private OriginalBehaviour Behaviour { get; } = behaviour;

    private const char TagMark = '*';
    private const int LineHeight = 8;
    private const int CharacterWidth = 8;
    private const int BottomLine = 192;

    private const int VariantTens = 5;
    private const int VariantUnits = 6;

    // ReadClearedText in LIBRARY.C: reads the entry of FILENAME that starts right after the line
    // reading "<tag>*"; after the last character of each line the variables of TOKENS are
    // replaced by the strings of REPLACEMENTS.
    public bool ReadClearedText(string fileName, string tag,
        IReadOnlyList<string> tokens, IReadOnlyList<string> replacements,
        int count, int skipEarlier = 0)
    {
        // A file that cannot be opened is reported the same way as a missing tag: the clearance
        // notice and the tag go into the message buffer, and the result is false.
        TextStream? file = TextStream.Open(World.Files, fileName);
        if (file is null)
        {
            AppendClearanceNotice(tag);
            return false;
        }

        string line = "";
        int length;
        // The first skipEarlier lines matching the tag are passed over, so a value of 2 reads the
        // entry behind the third such line.
        int toSkip = skipEarlier;
        do
        {
            length = file.ScanLine(ref line);
            if (toSkip > 0 && length != TextStream.EndOfFile && IsTagLine(line, tag))
            {
                toSkip--;
                // ScanLine leaves the text as it was on an empty line, so a skipped tag line is
                // cleared to keep the loop from stopping on it.
                line = "";
            }
        } while (!IsTagLine(line, tag) && length != TextStream.EndOfFile);

        bool found;
        if (length != TextStream.EndOfFile)
        {
            CopyEntry(file, line, tokens, replacements, count);
            found = true;
        }
        else
        {
            AppendClearanceNotice(tag);
            found = false;
        }

        file.Close();
        return found;
    }

    private bool IsTagLine(string line, string tag)
    {
        // With FixClueTagTrailingBlank set, a tag line with trailing blanks still matches.
        return line == tag
               || (Behaviour.FixClueTagTrailingBlank && line.TrimEnd(' ') == tag);
    }

    private void AppendClearanceNotice(string tag)
    {
        State.MessageText.Text += Text.ClearanceNotice;
        State.MessageText.Text += tag;
    }

    // Reads the entry line by line until the next tag line, handing the lines over to MsgAddStr.
    //
    // The original tested rVal == EOF with the returned length, which never happens, so an entry
    // that runs into the end of the file turns into reading negative indices before the buffer.
    private void CopyEntry(TextStream file, string line,
        IReadOnlyList<string> tokens, IReadOnlyList<string> replacements, int count)
    {
        // The lines right after the tag that still begin with the tag mark are skipped before
        // copying starts.
        do
        {
            if (file.ScanLine(ref line) == TextStream.EndOfFile && Behaviour.FixTextReaderPastEndOfFile)
                return;
        } while (line[0] == TagMark);

        // Each copied line gets its variables replaced and ends with the line separator. Copying
        // stops at the next line that begins with the tag mark.
        TextBuffer buffer = new(256) { Text = line };
        do
        {
            LibraryTexts.ReplaceTokens(buffer, tokens, replacements, count, Text.TokenTail);
            State.MessageText.Text += buffer.Text;
            State.MessageText.Text += Text.LineSeparator;
            // The replaced text is put back into line first because ScanLine leaves it unchanged
            // on an empty line.
            line = buffer.Text;
            if (file.ScanLine(ref line) == TextStream.EndOfFile && Behaviour.FixTextReaderPastEndOfFile)
                return;
            buffer.Text = line;
        } while (line[0] != TagMark);
    }

    // Lesen bis zum nächsten ende klammerung mit variablentausch.
    // ES WERDEN ALLE VARIABLEN ERSETZT.
    public bool ReadTextWithVars(string fileName, string tag, int skipEarlier = 0)
    {
        return ReadClearedText(fileName, tag, Text.VariableNames, Text.VariableValues.ToArray(),
            7, skipEarlier);
    }

    // Lesen bis zum nächsten ende klammerung mit variablentausch zufällige antwort.
    public void ReadRandomVariant(string fileName, TextBuffer tag, int variants)
    {
        // The drawn number is written as two decimal digits into positions 5 and 6 of the tag, so
        // 7 gives "07". The tag must be at least 7 characters long, and only numbers below 100
        // fit.
        int digits = GameLibrary.RandomBelow(Random, variants);
        tag[VariantUnits] = (char)C16.UChar(digits % 10 + '0');
        tag[VariantTens] = (char)C16.UChar(digits / 10 + '0');
        ReadTextWithVars(fileName, tag.Text);
    }

    // The width a text takes in the font of the prompt line.
    public int TextWidth(string line)
    {
        short font = State.Rp1.FontNr;
        int width = 0;
        foreach (char next in line)
            width = C16.Int(width + World.Graphics.CharWidth(font, next));
        return width;
    }

    public void DrawTextCentered(string line, int x, int y, int color)
    {
        // x is the centre: a text 40 pixels wide drawn at 160 starts at 140.
        Output.DrawTextFlag0(line, x - TextWidth(line) / 2, y, color);
    }

    // PrintWrappedText in LIBRARY.C: prints the message buffer starting at the given position, breaking
    // at the given width and below the given row; returns the row after the last printed line.
    public int DrawWrappedText(int columns, int x, int y, int color)
    {
        TextBuffer buffer = State.MessageText;
        int start = 0;
        int width = 0;
        int breakAt = 0;

        // A line breaks at a line feed, or once the summed width exceeds columns * 8. For example,
        // 30 columns allow 240 pixels.
        for (int position = 0; buffer.Length > position; position++)
        {
            width = C16.Int(width + World.Graphics.CharWidth(State.Rp1.FontNr, buffer[position]));
            if (buffer[position] is '\n' or ' ')
                breakAt = position;
            if (buffer[position] == '\n' || C16.Int(columns * CharacterWidth) < width)
            {
                // A zero is put at the last blank or line feed to end the drawn text there, then
                // the old character is put back.
                char kept = buffer[breakAt];
                buffer[breakAt] = '\0';
                Output.DrawTextFlag0(TextFrom(buffer, start), x, y, color);
                buffer[breakAt] = kept;
                y += LineHeight;
                width = 0;
                start = breakAt + 1;
                // Scanning goes on from the character after the break, because the loop's
                // increment comes after this.
                position = breakAt;
                // Nothing is drawn at or below row 192.
                if (y >= BottomLine)
                    break;
            }
        }
        // Text left over after the last break is drawn as one more line.
        if (width > 0 && y < BottomLine)
        {
            Output.DrawTextFlag0(TextFrom(buffer, start), x, y, color);
            y += LineHeight;
        }
        return y;
    }

    // The text the message buffer holds from the given position up to its terminator. The original
    // walks to that terminator no matter how it got there: nothing it appends leaves a buffer without
    // one, and the break positions are only ever over-greedy, never stale.
    private static string TextFrom(TextBuffer buffer, int start)
    {
        // A text with no zero byte behind start throws instead of being read past the buffer.
        int end = Array.IndexOf(buffer.Bytes, (byte)0, start);
        if (end < 0)
            throw new MemoryOverrunException(
                $"no end mark behind position {start} of a text of {buffer.Bytes.Length} bytes");
        return System.Text.Encoding.Latin1.GetString(buffer.Bytes, start, end - start);
    }

    public void TrimTextToWidth(int maxWidth)
    {
        TextBuffer buffer = State.MessageText;
        // Characters are cut from the end one at a time until the width fits. Cutting an empty
        // text throws.
        while (TextWidth(buffer.Text) > maxWidth)
        {
            if (buffer.Length == 0)
                throw new MemoryOverrunException("an empty text is cut in front of its buffer");
            buffer.Truncate(buffer.Length - 1);
        }
    }
}
