/*
 * Draws the title frame on the text screen, asks for the drivers in the rows below it, and stores
 * the answers in the shared state as signed bytes. ShowTitle fills the same fields without asking
 * and then holds the title for a number of frames. HardwareSetupMenu asks for sound and controls
 * with AskForDigit, clearing the question rows between questions. Both start with Clear and
 * DrawTitle, then end with the wait texts.
 */
using CovertAction.Presentation.Library;
using CovertAction.Core.Shared;
using CovertAction.Core.Intro;
using CovertAction.Platform;

namespace CovertAction.Presentation.Intro;

// The hardware set-up on the text screen of the introduction, ported from INTRO.C: the title screen, the
// set-up menu and the choice of the graphics and sound drivers.
public sealed class HardwareSetup
{
    private IntroState State { get; }
    private SharedState Shared { get; }
    private Boundaries World { get; }

    private TextScreen Screen { get; }
    /// <summary>
    /// The console keeps the current colour between its PrintAt calls, so a colour change inside
    /// one text also applies to the texts printed after it.
    /// </summary>
    private readonly TextConsole _console;

    // Where the original's screens put their texts, in 25-line rows of 80 bytes each.
    private const int FrameTopRow = 1;
    private const int GraphicsPromptRow = 13;
    private const int FirstGraphicsRow = 15;
    private const int GraphicsAnswerColumn = 49;
    private const int SoundPromptRow = 12;
    private const int FirstSoundRow = 14;
    private const int MenuColumn = 27;
    private const int FirstControlRow = 13;
    private const int ColourRow = 13;
    private const int WaitRow = 16;
    private const int WaitColumn = 29;
    private const int AnswerRow = 13;
    private const int AnswerColumn = 50;
    private const int QuestionTop = 12;
    private const int QuestionBlankRows = 12;
    private const int GraphicsBlankTop = 13;
    private const int GraphicsBlankRows = 10;
    private const int GraphicsSecondTop = 11;
    private const int GraphicsSecondRows = 2;

    /// <summary>
    /// An index into GraphicsLetters. Both ShowTitle and the menu use it for the graphics driver,
    /// and no key is read for that choice.
    /// </summary>
    private const int McgaChoice = 1;
    /// <summary>
    /// The control menu's first entry (digit 1, index 0) sets Joystick to 1, and any other entry
    /// sets it to 0.
    /// </summary>
    private const int JoystickChoice = 0;

    /// <summary>
    /// The number of WaitForFrame calls that ShowTitle makes before it returns.
    /// </summary>
    public const int TitleFrames = 140;

    public HardwareSetup(IntroState state, SharedState shared, Boundaries world, TextScreen page)
    {
        State = state;
        Shared = shared;
        World = world;
        Screen = page;
        _console = new TextConsole(Screen);
    }

    // DisplayTitle of INTRO.C: the title screen with the chosen graphics and sound driver and the joystick
    // flag, held for the waiting time.
    public void ShowTitle(char soundLetter, bool joystick)
    {
        Screen.Clear();
        DrawTitle();
        _console.PrintAt(ColourRow, 0, State.WaitColour);
        _console.PrintAt(WaitRow, WaitColumn, State.OneMoment);
        Shared.GfxDriver = (sbyte)State.GraphicsLetters[McgaChoice];
        Shared.SndDriver = (sbyte)soundLetter;
        Shared.Joystick = (sbyte)(joystick ? 1 : 0);
        for (int frame = 0; frame < TitleFrames; frame++)
            World.Timer.WaitForFrame();
    }

    // HardwareSetup of INTRO.C: asks for the graphics and sound drivers and for joystick or keys.
    public void HardwareSetupMenu()
    {
        Screen.Clear();
        DrawTitle();

        PrintGraphicsQuestion();
        // The graphics driver is set right after the question is drawn, without reading a key.
        Shared.GfxDriver = (sbyte)State.GraphicsLetters[McgaChoice];
        // Blanks twelve rows from row 12, so the next question starts on a clear area.
        BlankQuestionRows();

        _console.PrintAt(SoundPromptRow, 0, State.SoundPrompt);
        for (int choice = 0; choice < State.SoundChoices.Length; choice++)
            _console.PrintAt(FirstSoundRow + choice, MenuColumn, $"{choice + 1}{State.SoundChoices[choice]}");
        // AskForDigit gives a 0-based index, so the digit 2 selects SoundLetters[1].
        Shared.SndDriver = (sbyte)State.SoundLetters[AskForDigit(State.SoundChoices.Length)];
        BlankQuestionRows();

        // Unlike the sound and graphics entries, the control entries get no digit prefix here.
        for (int choice = 0; choice < State.ControlChoices.Length; choice++)
            _console.PrintAt(FirstControlRow + choice, MenuColumn, State.ControlChoices[choice]);
        Shared.Joystick = (sbyte)(AskForDigit(State.ControlChoices.Length) == JoystickChoice ? 1 : 0);
        BlankQuestionRows();

        _console.PrintAt(ColourRow, 0, State.WaitColour);
        _console.PrintAt(WaitRow, WaitColumn, State.OneMoment);
    }

    private void PrintGraphicsQuestion()
    {
        // Prints BlankRow repeatedly from row 13 and then from row 11, before the prompt is
        // written.
        _console.SetCursor(GraphicsBlankTop, 0);
        for (int row = 0; row < GraphicsBlankRows; row++)
            _console.PrintString(State.BlankRow);
        _console.SetCursor(GraphicsSecondTop, 0);
        for (int row = 0; row < GraphicsSecondRows; row++)
            _console.PrintString(State.BlankRow);

        _console.PrintAt(GraphicsPromptRow, 0, State.GraphicsPrompt);
        _console.PrintString(State.BlankRow);
        for (int choice = 0; choice < State.GraphicsChoices.Length; choice++)
            _console.PrintAt(FirstGraphicsRow + choice, MenuColumn, $"{choice + 1}{State.GraphicsChoices[choice]}");
        // Leaves the cursor at the answer column of the prompt row.
        _console.SetCursor(GraphicsPromptRow, GraphicsAnswerColumn);
    }

    // AskForDigit of INTRO.C: asks until one of the shown digits is given; gives its index from 0.
    private int AskForDigit(int choices)
    {
        char key;
        do
        {
            _console.SetCursor(AnswerRow, AnswerColumn);
            // Only the low byte of the raw key is kept. The loop repeats until a digit from 1 to
            // choices arrives. For example, with 3 choices it accepts '1' to '3', and '3' gives 2.
            key = (char)(World.Input.ReadKeyRaw() & 0xFF);
        } while (key < '1' || key >= '1' + choices);
        return key - '1';
    }

    private void DrawTitle()
    {
        // TitleColour goes first at row 0, column 0, so any colour change in it applies to the
        // frame rows.
        _console.PrintAt(0, 0, State.TitleColour);
        string[] rows =
        [
            State.TopFrame,
            State.BorderRow, State.TitleRows[0],
            State.BorderRow, State.TitleRows[1],
            State.BorderRow, State.TitleRows[2],
            State.TitleRows[3], State.BorderRow,
            State.BottomFrame
        ];
        // The ten frame rows start at FrameTopRow, so they fill rows 1 to 10.
        for (int row = 0; row < rows.Length; row++)
            _console.PrintAt(FrameTopRow + row, 0, rows[row]);
    }

    private void BlankQuestionRows()
    {
        _console.SetCursor(QuestionTop, 0);
        for (int row = 0; row < QuestionBlankRows; row++)
            _console.PrintString(State.BlankRow);
    }
}
