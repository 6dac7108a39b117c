using CovertAction.Platform;
using System.Linq;

namespace CovertAction.Presentation.Intro;

// The text cursor and teletype handling of the text screen.
public sealed class TextConsole(TextScreen page)
{
    private TextScreen Screen { get; } = page;

    // The colour change marker, and the carriage return and line feed of the teletype routine; the
    // colour of the hardware setup boots at bright white.
    private const char ColourChange = '\xFF';
    private const char CarriageReturn = '\r';
    private const char LineFeed = '\n';
    private const char DosStringEnd = '$';
    private const byte InitialColour = 15;

    // The size of the text page.
    private const int PageColumns = 80;
    private const int PageRows = 25;

    /// <summary>
    /// The colour carries over from one PrintAt call to the next.
    /// </summary>
    private byte _colour = InitialColour;

    public void SetCursor(int row, int column)
    {
        Screen.CursorRow = row;
        Screen.CursorColumn = column;
    }

    // PrintAt of INTRO.C: clears the spot, puts the text there in the written colour.
    public void PrintAt(int row, int column, string text)
    {
        SetCursor(row, column);
        for (int character = 0; character < text.Length; character++)
        {
            // The colour change marker makes the next character the new colour. A marker at the
            // end, or followed by a zero, ends the printing.
            if (text[character] == ColourChange)
            {
                int next = character + 1;
                character = next;
                if (next == text.Length || text[character] == 0)
                    return;
                _colour = (byte)text[character];
            }
            else
            {
                // The cell is first cleared to a blank in the current colour. Teletype then writes
                // only the character code, so the colour is kept.
                Screen.Put(Screen.CursorRow, Screen.CursorColumn, 32, _colour);
                Teletype(text[character]);
            }
        }
    }

    // PrintString of INTRO.C: the DOS way, up to and not including the dollar end mark.
    public void PrintString(string text)
    {
        foreach (char character in text.TakeWhile(c => c != DosStringEnd))
            Teletype(character);
    }

    // Teletype of INTRO.C: carriage return and line feed are taken apart from printables.
    private void Teletype(char character)
    {
        switch (character)
        {
            case LineFeed:
                Screen.CursorRow++;
                break;
            case CarriageReturn:
                Screen.CursorColumn = 0;
                break;
            default:
                Screen.Characters[Screen.CursorRow * PageColumns + Screen.CursorColumn] = (byte)character;
                // Writing past column 79 wraps to the start of the next row.
                if (++Screen.CursorColumn == PageColumns)
                {
                    Screen.CursorColumn = 0;
                    Screen.CursorRow++;
                }
                break;
        }
        // Reaching row 25 throws instead of writing outside the page.
        if (Screen.CursorRow == PageRows)
            throw new InvalidOperationException("The set-up screen printed below the last row of the text page.");
    }
}
