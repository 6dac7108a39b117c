/*
 * Runs the electronics puzzle for phone taps or car tracers. BugInit reads the hand-off state,
 * sets the difficulty and time limit, loads the sprite sheets and builds a random board from wire
 * pixels in the board picture. It then repeats PuzzleInputStep until DoneFlag is set and writes
 * the results back to shared state. Each chip swap re-propagates power along the wires (PowerWire)
 * and recounts terminals, which can end the puzzle. A newly working phone tap calls
 * GatherIntelligence, which raises intel on persons and activities and reveals clues through
 * dossiers and popups. All mutable state lives in ElectronicsState, which the Library helpers
 * built in the constructor share.
 */
using System;
using CovertAction.Core;
using CovertAction.Core.Electronics;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Platform;
using CovertAction.Presentation.Library;

namespace CovertAction.Presentation.Electronics;

/// <summary>
/// Circuit board wiretapping and tracing.
/// </summary>
public sealed class ElectronicsWorkbench
{
    /// <summary>
    /// Puzzle state shared with every Library helper. Apart from the lazily built dossier helper,
    /// the workbench keeps no mutable state of its own.
    /// </summary>
    private readonly ElectronicsState state;
    private readonly Boundaries world;
    private readonly SharedState shared;
    private readonly OriginalBehaviour behaviour;

    public ElectronicsWorkbench(ElectronicsState state, SharedState shared
        , Boundaries world, OriginalBehaviour behaviour)
    {
        this.state = state;
        this.world = world;
        this.shared = shared;
        this.behaviour = behaviour;
        // Output and Input are created first because Menus, Text and Screens take them as
        // arguments.
        Output = new LibraryOutput(state, world);
        Input = new LibraryInput(state, world);
        Menus = new LibraryMenus(state, shared, world, Output, Input, null, null, null, null, null);
        Text = new LibraryText(state, state, world, Output, state.Random, behaviour);
        Screens = new LibraryScreens(state, state, world, Output, Input, Text, null);
        Pictures = new LibraryPictures(world);
        // The quit-prompt lambda reads Menus when it is called, so HandOff uses whatever Menus is
        // at that time.
        HandOff = new LibraryHandOff(state, shared, world,
            (text, x, y) => Menus.QuitPrompt(text, x, y));
    }

    public LibraryHandOff HandOff { get; }

    public LibraryPictures Pictures { get; }

    public LibraryOutput Output { get; }

    public LibraryInput Input { get; }

    public LibraryMenus Menus { get; }

    public LibraryText Text { get; }

    public LibraryScreens Screens { get; }

    /// <summary>
    /// Shows text through the quit prompt at the given position. The prompt's return value is
    /// dropped.
    /// </summary>
    public void MessageBox(string text, int x, int y)
    {
        Menus.QuitPrompt(text, x, y);
    }

    public void MessageBoxDefault(string text)
    {
        Menus.QuitPrompt(text, 0, 0);
    }

    /// <summary>
    /// Loads the face sprites, then the bug sheet into buffer 2, and cuts the puzzle images into
    /// PuzzleImages. Slots 0-31 hold the 8×8 wire pieces and slots 32-43 hold the 16×16 chips. The
    /// board colour map must be set before the sheet is loaded.
    /// </summary>
    public void LoadBugsPic()
    {
        world.Graphics.BeginImageCuts();
        Pictures.LoadFacesPic(state.Sprite, state.FacesWomenName, state.FacesMenName);
        world.Graphics.SetColorMaps(state.BoardColorMap, state.BoardColorMap);
        Pictures.LoadPictureSwapped(state.BugsSheetName, 2);
        // Cut wire graphics in 2×16 grid
        for (int p = 0; p < 2; p++)
        {
            // Row p of the grid is cut at sheet y = 8p + 16. DrawWireCell uses indices b, 16+b and
            // 24+b, that is, the first eight of row 0 and both halves of row 1.
            for (int x = 0; x < 16; x++)
            {
                // For example, p=1 and x=3 fill index 19 with the piece at (24,24).
                state.PuzzleImages[(p * 16) + x] =
                    world.Graphics.CutImage(2, x * 8, (p * 8) + 16, 8, 8);
            }
        }
        // Cut chip graphics (row y=0)
        const int Chips = 12;
        for (int i = 0; i < Chips; i++)
        {
            // Chip type i sits at sheet x = 16i. DrawChipSlot adds 32 to the low six bits of a
            // chip value, so chip types 0-11 land here.
            state.PuzzleImages[32 + i] = world.Graphics.CutImage(2, i * 16, 0, 16, 16);
        }
        world.Graphics.EndImageCuts();
    }

    public void DrawPuzzleImage(int n, int x, int y)
    {
        // Draws to Rp1 only. Callers supply pixel coordinates.
        world.Graphics.DrawImagePort(state.Rp1, x, y, state.PuzzleImages[n]);
    }

    /// <summary>
    /// A board cell's low eight bits mark which of the eight directions the wire leaves by, and bit
    /// 0x100 marks it as powered. dir is the direction the signal travelled to enter the cell, so
    /// opp is the side it came in from. For example, dir 2 gives opp 6.
    /// </summary>
    public void DrawWireCell(int col, int row, int dir)
    {
        short bits = state.Board[col][row];
        int opp = ((dir + 4) & 7);
        for (int b = 0; b < 8; b++)
        {
            if ((bits & (1 << b)) != 0)
            {
                bool powered = (bits & 0x100) != 0;
                int img;
                // Unpowered segments use images 0-7. A powered segment facing back toward the
                // source uses 16+b, and every other powered segment uses 24+b.
                if (!powered)
                {
                    img = b;
                }
                else if (opp == b)
                {
                    img = 16 + b;
                }
                else
                {
                    img = 24 + b;
                }
                DrawPuzzleImage(img, col * 8, row * 8);
            }
        }
    }

    /// <summary>
    /// Copies the slot background from the sprite sheet. The highlighted version sits at x 17 and
    /// the plain one at x 1, and both are 14×19. A chip value of -1 leaves the slot empty. Only the
    /// low six bits choose the chip picture.
    /// </summary>
    public void DrawChipSlot(int chip, int x, int y, bool selected)
    {
        world.Graphics.CopyRect(state.RpSprite, (selected ? 17 : 1), 55, 14, 19,
                              state.Rp1, x + 1, y - 1);
        if (chip != -1)
        {
            DrawPuzzleImage((chip & 0x3F) + 32, x, y);
        }
    }

    /// <summary>
    /// Walks a wire from cell (col,row), entered along dir, and sets or clears the powered bit on
    /// each cell it reaches. At a fork, the first outgoing branch (other than the side it came in
    /// from) continues the loop, and each further branch is walked by a recursive call. The walk
    /// stops at an empty cell or where no branch leads on.
    /// </summary>
    public void PowerWire(int col, int row, int dir, bool powered)
    {
        while (dir != -1)
        {
            short bits = state.Board[col][row];
            if (bits == 0)
            {
                return;
            }
            // Keeps the eight direction bits and replaces only the powered bit. bits still holds
            // the value from before this write, which is what the branch scan below uses.
            state.Board[col][row] = (short)((bits & 0xFF) + (powered ? 0x100 : 0));
            DrawWireCell(col, row, dir);
            int opp = ((dir + 4) & 7);
            int forked = -1;
            for (int b = 0; b < 8; b++)
            {
                if (b != opp && (bits & (1 << b)) != 0)
                {
                    if (forked == -1)
                    {
                        forked = b;
                    }
                    else
                    {
                        PowerWire(state.BUGMoveX[b] + col, state.BUGMoveY[b] + row, b, powered);
                    }
                }
            }
            dir = forked;
            if (forked != -1)
            {
                // BUGMoveX and BUGMoveY give the cell step for each of the eight directions.
                col += state.BUGMoveX[forked];
                row += state.BUGMoveY[forked];
            }
            // This animates the spreading power by one tick and one vsync per cell. It is skipped
            // while TickCount is 0 or only one second remains. Because of that guard, the nested
            // AdvanceTimer cannot be the call that takes TimeLeft to zero.
            if (state.TickCount != 0 && state.TimeLeft > 1)
            {
                AdvanceTimer(1);
                Output.WaitVsync(1);
            }
        }
    }

    /// <summary>
    /// Every tick bumps TickCount and cycles the palette through 0-3. Every eighth tick takes one
    /// second off TimeLeft and redraws the clock. For example, going from TickCount 15 to 16 drops
    /// TimeLeft by one and selects palette 0.
    /// </summary>
    public void AdvanceTimer(int ticks)
    {
        for (int t = 0; t < ticks; t++)
        {
            state.TickCount++;
            if ((state.TickCount % 8) == 0)
            {
                state.TimeLeft--;
                DrawTimer();
                if (state.TimeLeft == 0)
                {
                    // Time ran out, so BugStatusMessage shows the result screen. Its draw argument
                    // is false on the first tick of this call unless the behaviour flag is set, so
                    // AdvanceTimer(1) evaluates the board without repowering wires.
                    BugStatusMessage(behaviour.FixPuzzleTimeOutEvaluation || t != 0);
                }
            }
            SelectPalette(state.TickCount & 3);
        }
    }

    /// <summary>
    /// The cursor starts on slot (3,2). MoveCursor keeps it within columns 0-5 and rows 0-4.
    /// </summary>
    private const int StartCol = 3, StartRow = 2, LastCursorCol = 5, LastCursorRow = 4;
    private const int SwapSound = 28;
    // Extended-key codes returned by Input.ReadKey (scan code in the high byte);
    // the rest are ASCII or joystick directions 1-8.
    private const int KeyPgUp = 0x4900, KeyRight = 0x4D00, KeyPgDn = 0x5100;
    private const int KeyEnd = 0x4F00, KeyLeft = 0x4B00, KeyHome = 0x4700;
    private const int KeyUp = 0x4800, KeyDown = 0x5000;
    private const int KeyQuit = 0x1000, KeyPause = 0x1900, KeySound = 0x1F00;
    private const int Escape = 27, CarriageReturn = 13, Space = 32;
    /// <summary>
    /// The joystick directions run clockwise from up. HandleKey pairs each one with a keypad key.
    /// </summary>
    private const int DirUp = 1, DirUpRight = 2, DirRight = 3, DirDownRight = 4;
    private const int DirDown = 5, DirDownLeft = 6, DirLeft = 7, DirUpLeft = 8;
    /// <summary>
    /// The hit grid starts 8 pixels above and left of slot (0,0), which sits at (40,8), so its
    /// origin is (32,0). Cells are 32 pixels, matching the slot spacing in SlotPosition.
    /// </summary>
    private static readonly HitArea SlotGrid = new HitArea(
        SlotPosition(0, 0).X - 8, SlotPosition(0, 0).Y - 8, 32, 32);
    private const int ClockX = 256, ClockY = 184, ClockWidth = 48, ClockHeight = 9;
    private const int ClockTextX = 260, ClockTextY = 185;
    private const int Black = 0, Grey = 7;
    /// <summary>
    /// TimeLeft counts seconds, and DrawTimer splits it into hours, minutes and seconds.
    /// </summary>
    private const int SecondsPerHour = 3600, SecondsPerMinute = 60;

    /// <summary>
    /// Re-evaluates the board after a change. It redraws the carried chip at (152,177) and
    /// propagates chip signals. With draw set, it repowers the wires and recounts the terminals.
    /// Any alarm ends the puzzle with no phones. Reaching the phone target or running out of time
    /// shows the result.
    /// </summary>
    public void BugStatusMessage(bool draw)
    {
        world.Graphics.FillRect(state.Rp1, 154, 177, 12, 16, 8);
        DrawPuzzleImage((state.CarriedChip & 0x3F) + 32, 152, 177);
        if (draw && state.TickCount == 0)
        {
            // The first drawn evaluation, while no tick has yet been counted, powers the source
            // wire that starts in cell (7,20) heading in direction 0.
            PowerWire(7, 20, 0, true);
        }
        // With a null callback, PropagateSignals only evaluates. BuildCircuitBoard relies on this
        // to test chip layouts without drawing.
        CircuitRules.PropagateSignals(state,
            draw ? (x, y, signal) => PowerWire(x, y, 2, signal != 0) : null);
        if (draw)
        {
            DrawTerminals();
        }
        state.Rp1.BPen = 1;
        if (state.AlarmCount != 0)
        {
            SelectPalette(0);
            Output.DoSound(30);
            state.MessageText.Text = state.StrAlarm;
            Menus.QuitPrompt(state.MessageText, 100, 81);
            state.ResultPhones = 0;
            state.DoneFlag = 1;
        }
        if (CircuitRules.PhoneTarget(state) <= state.PhonesOk || state.TimeLeft == 0)
        {
            ShowResult();
        }
    }

    /// <summary>
    /// Redraws the ten terminals in two columns: even i at x 266, odd i at x 290, and y = 16i.
    /// PhonesOk is recounted from zero here, counting each unflagged terminal that has no alarm.
    /// Alarms are counted only on flagged terminals.
    /// </summary>
    private void DrawTerminals()
    {
        state.PhonesOk = 0;
        for (int i = 0; i < 10; i++)
        {
            int x = 266 + ((i % 2 == 1) ? 24 : 0);
            int y = i * 16;
            // Each terminal picture is 12 wide, 16 high; left column at x,
            // right column at x+24.
            void Draw(int pictureX)
            {
                world.Graphics.CopyRect(state.RpSprite, pictureX, 32, 12, 16, state.Rp1, x, y);
            }
            bool alarm = state.Pin[13][i] != 0;
            if (state.TerminalFlags[i])
            {
                Draw(alarm ? 18 : 2);
                if (alarm)
                {
                    state.AlarmCount++;
                }
            }
            else
            {
                // Just before CountWorkingPhone raises BestPhones, PhonesOk equals BestPhones. So
                // this sound plays when a terminal first goes past the best count reached so far.
                if (state.PhonesOk == state.BestPhones && !alarm)
                {
                    Output.DoSound(29); // PhoneCutSound
                }
                if (state.Mode == ElectronicsMode.PhoneTaps)
                {
                    Draw(alarm ? 34 : 50);
                    // Finding a new phone that's working (and no alarm even)
                    // may show a bit of intelligence.
                    if (!alarm && CountWorkingPhone()
                        && (state.Status & Options.Practice) == 0)
                    {
                        WiretapRevealClue(8);
                    }
                }
                if (state.Mode == ElectronicsMode.CarTracer)
                {
                    Draw(alarm ? 66 : 82);
                    // Each newly working car tracer updates the completion percentage.
                    if (!alarm && CountWorkingPhone())
                    {
                        ComposeTracerProgress();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts one more working terminal. It returns true only when the count goes past the previous
    /// best, which it then records, so redrawing the same board yields no repeat rewards. For
    /// example, with BestPhones 2, counts 1 and 2 return false and count 3 returns true, setting
    /// BestPhones to 3.
    /// </summary>
    private bool CountWorkingPhone()
    {
        state.PhonesOk++;
        if (state.PhonesOk <= state.BestPhones)
        {
            return false;
        }
        state.BestPhones = state.PhonesOk;
        return true;
    }

    private void ComposeTracerProgress()
    {
        // Car-tracer mode talks in percentages (20 per tracer fitted).
        world.Graphics.CopyRect(state.Rp1, 0, 0, 320, 200, state.RpBack, 0, 0);
        state.MessageText.Text = state.StrCarTracer
            + (20 * state.PhonesOk) + state.StrPercentComplete;
        world.Graphics.CopyRect(state.RpBack, 0, 0, 320, 200, state.Rp1, 0, 0);
    }

    /// <summary>
    /// Builds and shows the final message, then records ResultPhones and sets DoneFlag so the
    /// BugInit loop stops. A nonzero TimeLeft counts as success.
    /// </summary>
    private void ShowResult()
    {
        TextBuffer text = state.MessageText;
        if (state.TimeLeft != 0)
        {
            if (state.Mode == ElectronicsMode.PhoneTaps)
            {
                // Everything done, safely - the tap's reward.
                if ((state.Status & Options.Practice) == 0)
                {
                    // The completion reward is stronger than a single phone's 8. BaseLevel 2 gives
                    // strength 32.
                    WiretapRevealClue(C16.Int(state.BaseLevel << 4));
                }
                text.Text = state.StrTapsCompleted;
            }
            else
            {
                text.Text = state.StrTracerInstalled;
            }
            Output.DoSound(46); // SuccessSound
        }
        else
        {
            text.Text = state.StrTimeExpired;
            if (state.Mode == ElectronicsMode.PhoneTaps)
            {
                // Ran out of time mid-tap: count what actually got bugged.
                text.Text = text.Text + state.PhonesOk + state.StrPhonesTapped;
            }
        }
        // Appends the alarm count, or StrNo when there were none, before the alarms label.
        text.Text = text.Text + (state.AlarmCount != 0
            ? state.AlarmCount.ToString() : state.StrNo) + state.StrAlarms;
        state.Rp1.BPen = 15;
        Menus.QuitPrompt(text, 100, 81);
        state.ResultPhones = state.PhonesOk;
        state.DoneFlag = 1;
    }

    /// <summary>
    /// Writes the time left as two-digit fields into characters 0-1, 3-4 and 6-7 of ClockStr and
    /// keeps the characters between them. For example, 330 seconds gives 0 hours, 5 minutes and 30
    /// seconds, so digits 00, 05 and 30.
    /// </summary>
    public void DrawTimer()
    {
        int hours = state.TimeLeft / SecondsPerHour;
        int rest = state.TimeLeft - (SecondsPerHour * hours);
        int minutes = rest / SecondsPerMinute;
        int seconds = rest - (SecondsPerMinute * minutes);
        char[] clock = state.ClockStr.ToCharArray();
        if (clock.Length < "hh:mm:ss".Length)
        {
            throw new InvalidOperationException(
                "the clock text \"" + state.ClockStr + "\" is shorter than hh:mm:ss");
        }
        (clock[0], clock[1]) = TwoDigits(hours);
        (clock[3], clock[4]) = TwoDigits(minutes);
        (clock[6], clock[7]) = TwoDigits(seconds);
        state.ClockStr = new string(clock);
        world.Graphics.FillRect(state.Rp1, ClockX, ClockY, ClockWidth, ClockHeight, Black);
        state.Rp1.BPen = Black;
        Output.DrawText(state.ClockStr, ClockTextX, ClockTextY, Grey);
    }

    /// <summary>
    /// Returns the tens digit and the units digit. 7 gives '0','7'. Values over 99 do not fit in
    /// two digits.
    /// </summary>
    private static (char, char) TwoDigits(int value)
    {
        return ((char)(byte)((value / 10) + '0'), (char)(byte)((value % 10) + '0'));
    }

    /// <summary>
    /// Escape ends the puzzle with the phones counted so far and no result screen. Enter, Space and
    /// the joystick button swap chips. Keypad keys and joystick directions map to the eight cursor
    /// moves. Unlisted keys are ignored.
    /// </summary>
    private void HandleKey(int key)
    {
        switch (key)
        {
            case Escape:
                // Give up - we won't be so lucky next time.
                state.ResultPhones = state.PhonesOk;
                state.DoneFlag = 1;
                return;
            case CarriageReturn:
            case Space:
                SwapChip();
                break;
            case DirUp:
            case KeyUp:
                MoveCursor(0, -1);
                break;
            case DirUpRight:
            case KeyPgUp:
                MoveCursor(1, -1);
                break;
            case DirRight:
            case KeyRight:
                MoveCursor(1, 0);
                break;
            case DirDownRight:
            case KeyPgDn:
                MoveCursor(1, 1);
                break;
            case DirDown:
            case KeyDown:
                MoveCursor(0, 1);
                break;
            case DirDownLeft:
            case KeyEnd:
                MoveCursor(-1, 1);
                break;
            case DirLeft:
            case KeyLeft:
                MoveCursor(-1, 0);
                break;
            case DirUpLeft:
            case KeyHome:
                MoveCursor(-1, -1);
                break;
            case KeyQuit:
                AskToQuit();
                break;
            case KeySound:
                // Plays sound 0 while sound is still enabled, then flips the option bit.
                if ((state.Status & Options.Sound) != 0)
                {
                    Output.DoSound(0);
                }
                state.Status ^= Options.Sound;
                break;
            case KeyPause:
                Pause();
                break;
        }
    }

    // Which circuit-board slot a mouse position lies on: columns 0-5, rows 0-4
    // (top to bottom), else -1.
    public static int SlotAt(int x, int y)
    {
        // SlotAt is passed to Input.ReadPointer, and the slot index it returns comes back as
        // PointerEvent.Choice.
        if (PointerHit.Cell(x, y, SlotGrid, 6, 5) is not (int col, int row))
        {
            return -1;
        }
        return (row * 6) + col;
    }

    /// <summary>
    /// Pointing moves the cursor to the slot under the pointer. Accepting also swaps as if Enter
    /// were pressed. Cancel behaves like Escape. A negative Choice, meaning off the grid, is
    /// ignored.
    /// </summary>
    private void HandlePointer(PointerEvent pointed)
    {
        switch (pointed.Action)
        {
            case PointerAction.Point:
            case PointerAction.Accept:
                if (pointed.Choice >= 0)
                {
                    MoveCursorTo(pointed.Choice % 6, pointed.Choice / 6);
                    if (pointed.Action == PointerAction.Accept)
                    {
                        HandleKey(CarriageReturn);
                    }
                }
                break;
            case PointerAction.Cancel:
                HandleKey(Escape);
                break;
        }
    }

    // Moves the cursor straight to a slot for a pointer.
    private void MoveCursorTo(int col, int row)
    {
        // Converts the target into a relative move so MoveCursor's redraw and clamping apply.
        // Staying on the same slot skips the redraw.
        if (col != state.CursorCol || row != state.CursorRow)
        {
            MoveCursor(col - state.CursorCol, row - state.CursorRow);
        }
    }

    /// <summary>
    /// Swaps the carried chip with the chip in the cursor slot, unless the slot is locked with bit
    /// 0x40. The slot stores the former carried chip with 0x80 set. For example, carrying 5 in
    /// front of slot 0x83 leaves 3 carried and the slot at 0x85.
    /// </summary>
    private void SwapChip()
    {
        // swap candidate chip with one where cursor is
        int col = state.CursorCol;
        int row = state.CursorRow;
        short oldChip = state.BUGchip[col][row];
        // (Locked chips = gray.)
        if ((oldChip & 0x40) != 0)
        {
            return;
        }
        // These are the same coordinates as SlotPosition: 32·col + 40 and 32·row + 8.
        int x = (0x20 * col) + 0x28;
        int y = (0x20 * row) + 8;
        // A slot without the 0x80 bit first costs 10 ticks, which is a little over one clock
        // second.
        if ((oldChip & 0x80) == 0)
        {
            DrawChipSlot(oldChip, x, y, true);
            AdvanceTimer(10);
        }
        int next = state.CarriedChip;
        state.CarriedChip = (short)(state.BUGchip[col][row] & 0x3F);
        state.BUGchip[col][row] = (short)(next + 0x80);
        DrawChipSlot(next + 0x80, x, y, true);
        Output.DoSound(SwapSound);
        // Every swap re-evaluates and redraws the board, which may end the puzzle.
        BugStatusMessage(true);
    }

    private void MoveCursor(int dx, int dy)
    {
        // The puzzle's cursor takes a little more care to move
        // (clip to 0,0 / 5,4 respectively).
        DrawSlot(state.CursorCol, state.CursorRow, false);
        // Unhighlights the old slot before the cursor changes and highlights the new one after.
        state.CursorCol = C16.Int(GameLibrary.Clamp(dx + state.CursorCol, 0, 5));
        state.CursorRow = C16.Int(GameLibrary.Clamp(dy + state.CursorRow, 0, 4));
        DrawSlot(state.CursorCol, state.CursorRow, true);
    }

    private void DrawSlot(int col, int row, bool selected)
    {
        short chip = state.BUGchip[col][row];
        (int x, int y) = SlotPosition(col, row);
        // A slot that is zero or lacks bit 0x80 is drawn empty.
        DrawChipSlot(chip == 0 || (chip & 0x80) == 0 ? -1 : chip, x, y, selected);
    }

    // Screen position of a circuit-board slot: x = 32·col + 40, y = 32·row + 8.
    private static (int X, int Y) SlotPosition(int col, int row)
    {
        return (32 * col + 40, 32 * row + 8);
    }

    /// <summary>
    /// Saves the screen before the prompt. A prompt result of 1 clears NextModule and throws
    /// ProgramExitException, which leaves the BugInit loop. Any other answer restores the screen.
    /// </summary>
    private void AskToQuit()
    {
        world.Graphics.CopyRect(state.Rp1, 0, 0, 320, 200, state.RpBack, 0, 0);
        state.Rp1.BPen = 15;
        if (Menus.QuitPrompt(state.StrQuitConfirm, 80, 81) == 1)
        {
            ShutdownSound();
            shared.NextModule = -1; // LeaveGame
            throw new ProgramExitException(0);
        }
        world.Graphics.CopyRect(state.RpBack, 0, 0, 320, 200, state.Rp1, 0, 0);
    }

    /// <summary>
    /// Saves the screen, blanks it, shows the paused text in pause mode and waits for one key
    /// before restoring the screen.
    /// </summary>
    private void Pause()
    {
        world.Graphics.CopyRect(state.Rp1, 0, 0, 320, 200, state.RpBack, 0, 0);
        world.Graphics.FillRect(state.Rp1, 0, 0, 320, 200, Black);
        state.Menu.MenuPauseMode = true;
        // Use the quit prompt as a "click any key" plate.
        Menus.QuitPrompt(state.StrPaused, 128, 81);
        Input.ReadKey();
        world.Graphics.CopyRect(state.RpBack, 0, 0, 320, 200, state.Rp1, 0, 0);
    }

    /// <summary>
    /// Handles one frame of play. It spends one tick, then takes a joystick direction or button, a
    /// waiting key, or pointer input, in that order. A joystick action waits 20 vsyncs instead of
    /// 5, which slows repeated movement.
    /// </summary>
    public void PuzzleInputStep()
    {
        AdvanceTimer(1);
        int arrow = -1;
        bool pumping = false;
        if ((state.Status & Options.Joystick) != 0)
        {
            int joyX = 0, joyY = 0;
            arrow = Input.ReadJoystickDir(ref joyX, ref joyY);
            if (Input.JoystickButtonDown(0))
            {
                // The button counts as Enter. Flushing the input keeps the same press from also
                // being read as a key.
                arrow = CarriageReturn;
                Input.FlushInput();
            }
            if (arrow != -1)
            {
                pumping = true;
            }
        }
        if (!world.Input.NoKeyWaiting() || arrow != -1)
        {
            int key = arrow;
            if (key == -1)
            {
                key = Input.ReadKey();
            }
            HandleKey(key);
        }
        else if (Input.PointerOn)
        {
            HandlePointer(Input.ReadPointer(SlotAt));
        }
        Output.WaitVsync(pumping ? 20 : 5);
    }

    /// <summary>
    /// Builds a random board. ChipTypeLimit is 2·Diff + 6, kept within 0-11, so Diff 2 allows 10.
    /// Chips are placed again until the terminals can be assigned. The board is then drawn with the
    /// cursor on its start slot.
    /// </summary>
    public void BuildCircuitBoard()
    {
        state.ChipTypeLimit = (short)GameLibrary.Clamp((2 * state.Diff) + 6, 0, 11);
        // Read wire image off board screen.
        ReadWiresFromPicture();
        // Lay out wires and reset all signals.
        CircuitRules.LayOutWires(state);
        CircuitRules.ResetSignals(state);
        // Pick and position random chips.
        while (true)
        {
            CircuitRules.PlaceRandomChips(state);
            // Evaluates without drawing so AssignTerminals can judge this placement.
            BugStatusMessage(false);
            // If a complete solution found, reveal chips, lock them, draw them, exit.
            if (CircuitRules.AssignTerminals(state))
            {
                CircuitRules.RevealChips(state);
                CircuitRules.LockChips(state);
                // With the behaviour flag off, the first layout that assigns terminals is kept and
                // the carried chip is chosen afterwards. With it on, the carried chip is chosen
                // first, and CircuitSolver must find a win within a limit of 4000, or the whole
                // placement is tried again.
                if (!behaviour.FixUnsolvableCircuitBoard)
                {
                    break;
                }
                state.CarriedChip = CircuitRules.RandomChipType(state);
                if (CircuitSolver.CanBeWon(state, 4000))
                {
                    break;
                }
            }
        }
        DrawBoardChips();
        if (!behaviour.FixUnsolvableCircuitBoard)
        {
            state.CarriedChip = CircuitRules.RandomChipType(state);
        }
        // Clears the signals left over from testing so the drawn evaluation starts from an
        // unpowered board.
        CircuitRules.ResetSignals(state);
        BugStatusMessage(true);
        state.CursorCol = StartCol;
        state.CursorRow = StartRow;
        DrawSlot(state.CursorCol, state.CursorRow, true);
    }

    /// <summary>
    /// Rebuilds the board's direction bits from picture buffer 0 in 40×25 cells of 8 pixels. For
    /// each direction, it samples the pixel two steps from the cell centre at (8x+4, 8y+4) and sets
    /// that direction's bit if the pixel has the wire colour. The wire colour is 3 in CGA and 10
    /// otherwise. For example, cell (1,2) is sampled around (12,20).
    /// </summary>
    private void ReadWiresFromPicture()
    {
        int wireColour = state.CGA ? 3 : 10;
        for (int x = 0; x < 40; x++)
        {
            for (int y = 0; y < 25; y++)
            {
                int bx = (8 * x) + 4;
                int by = (8 * y) + 4;
                int b = 0;
                for (int i = 0; i < 8; i++)
                {
                    if (wireColour == world.Graphics.GetPixel(0,
                        (2 * state.BUGMoveX[i]) + bx, (2 * state.BUGMoveY[i]) + by))
                    {
                        b += (1 << i);
                    }
                }
                state.Board[x][y] = (short)b;
            }
        }
    }

    /// <summary>
    /// Draws columns 0-6 and rows 0-5. Locked slots have colours 2 and 3 recoloured to 8 and get a
    /// vertical line in colour 8 on each side. Placed chips are drawn unhighlighted.
    /// </summary>
    private void DrawBoardChips()
    {
        for (int i = 0; i < 7; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                short chip = state.BUGchip[i][j];
                (int x, int y) = SlotPosition(i, j);
                if ((chip & 0x40) != 0)
                {
                    world.Graphics.RecolorRect(state.Rp1, x - 1, y - 3, 18, 23, 2, 8);
                    world.Graphics.RecolorRect(state.Rp1, x - 1, y - 3, 18, 23, 3, 8);
                    Output.DrawLine(x, y - 3, x, y + 16, 8);
                    Output.DrawLine(x + 15, y - 3, x + 15, y + 16, 8);
                }
                if ((chip & 0x80) != 0)
                {
                    DrawChipSlot(chip, x, y, false);
                }
            }
        }
    }

    /// <summary>
    /// Shows intelligence from a tap. The screen is saved, the popup is centred at (160,100), and
    /// the popup colour maps are used. Diff is temporarily set to BaseLevel, the difficulty before
    /// the board adjustment, so clue strength follows the campaign level. Then Diff, the palette,
    /// the colour maps and the screen are restored.
    /// </summary>
    public void WiretapRevealClue(int strength)
    {
        world.Graphics.CopyRect(state.Rp1, 0, 0, 320, 200, state.RpBack, 0, 0);
        // Nice bluish tint.
        SelectPalette(4);
        state.PopupAnchorX = 160;
        state.PopupAnchorY = 100;
        short boardDifficulty = state.Diff;
        state.Diff = state.BaseLevel;
        world.Graphics.SetColorMaps(state.ColorMapA, state.ColorMapB);
        // Passes AtLoc as the tapped organisation and InCity as the tapped city. showText 1 also
        // sets CodedFlag, which DrawIntelPopup reads.
        GatherIntelligence((int)state.AtLoc
            , state.InCity, strength, 1);
        world.Graphics.SetColorMaps(state.BoardColorMap, state.BoardColorMap);
        // Return to the board's difficulty level.
        state.Diff = boardDifficulty;
        SelectPalette(state.TickCount & 3);
        world.Graphics.CopyRect(state.RpBack, 0, 0, 320, 200, state.Rp1, 0, 0);
    }

    /// <summary>
    /// Whenever the player taps a correct number, the difficulty gives the chance
    /// of gaining a clue about the items that person is currently storing.
    /// Returns the number of clues gained (mainly for debugging).
    /// </summary>
    public int GatherIntelligence(int tapOrg, int tapCity, int strength, int showText)
    {
        // CodedFlag is set before the strength check, so it changes even when nothing is gathered.
        int counter = 0;
        state.CodedFlag = (short)showText;
        if (strength <= 0) { return 0; }
        for (int member = 0; member < state.Nperson; member++)
        {
            Person subject = state.Ps[member];
            // Persons with Face 0 are skipped. For the others, the climate key distances from the
            // tapped organisation and city drive how much intel grows. Only persons with clues
            // already, or with either distance 0, can have messages revealed or gain knowledge
            // bits.
            if (subject.Face != 0)
            {
                int org = subject.Org;
                int city = subject.Loc;
                int distanceHq = GameLibrary.KeyDistance(state.Org[tapOrg].Climate, state.Org[org].Climate);
                int distanceLocation = GameLibrary.KeyDistance(state.Ct[tapCity].Climate, state.Ct[city].Climate);
                int castDivisor = GrowFile(subject, distanceHq, distanceLocation, strength);
                counter += GrowCastFiles(member, castDivisor, tapOrg, tapCity);
                if (subject.Clues != 0 || distanceHq == 0 || distanceLocation == 0)
                {
                    ushort bits = (ushort)subject.Clues;
                    bits = RevealMessages(member, bits, distanceHq + distanceLocation);
                    bits = GrowKnowledge(subject, org, city, bits, tapOrg, tapCity);
                    // A change in the clue bits means something new was learned. The bits are
                    // passed on to FindOrCreatePerson, and the change counts as one clue.
                    if ((ushort)subject.Clues != bits)
                    {
                        // found an intercept relating to this person
                        CampaignLibrary.FindOrCreatePerson(state.Ps, state.Nperson, state.Pl, state.Random,
                            org, city, (short)bits, true, RevealPersonFacts, behaviour);
                        counter++;
                    }
                }
            }
        }
        if (counter == 0 && showText != 0)
        {
            // No clues about anyone having previously been generated,
            // and we can see text descriptions of the clues.
            ShowSingleClue();
        }
        return counter;
    }

    /// <summary>
    /// Raises the person's Intel and returns the divisor used for activity files. With plausibility
    /// p = strength + 1, divisor_city = ((dOrg+2)(dCity+2)·256)/p and the gain is f²/(Intel/2 + f +
    /// 1), where f = (10000/(Diff+2))/divisor_city. For example, distances 0 and 0, strength 8 and
    /// Diff 1 give divisor_city 113, f 29 and Intel 0→28, and the function returns ((3·6)·64)/9 =
    /// 128.
    /// </summary>
    private int GrowFile(Person subject, int orgDistance, int cityDistance, int strength)
    {
        short plausibility = C16.Int(strength + 1);
        short divisor_city = C16.LoWord(C16.LDiv(
            C16.LShl(C16.Int((orgDistance + 2) * (cityDistance + 2)), 8), plausibility));
        short divisor_nocity = C16.LoWord(C16.LDiv(
            C16.LShl(C16.Int((orgDistance + 3) * (cityDistance + 6)), 6), plausibility));
        short difficultyFactor = C16.Div(C16.Div((short)10000, C16.Int(state.Diff + 2)), divisor_city);
        subject.Intel += C16.LoWord(C16.LDiv(
            C16.LMul(difficultyFactor, difficultyFactor),
            C16.Int(C16.Div(subject.Intel, (short)2) + difficultyFactor + 1)));
        C16.Div((short)2500, C16.Int(subject.Intel + 1));
        return divisor_nocity;
    }

    /// <summary>
    /// Adds (5000/(Diff+3))/castDivisor to the Intel of each started activity by this person. An
    /// activity counts as started when its Chron is not -1 and not past ChronTime. Cast clues are
    /// then revealed while Intel·(Cover+2) exceeds 32·(known bits+2)², until all five low clue bits
    /// are set. For example, Diff 1 with divisor 128 adds 9, and with no bits known and Cover 2,
    /// Intel must pass 32.
    /// </summary>
    private int GrowCastFiles(int person, int castDivisor, int tapOrg, int tapCity)
    {
        int counter = 0;
        for (int i = 0; i < state.NACTIVITY; i++)
        {
            Activity activity = state.Ac[i];
            Activity2 activity2 = state.Ac2[i];
            if (activity.Who == person
                && activity2.Chron <= state.ChronTime
                && activity2.Chron != -1)
            {
                activity2.Intel += C16.Div(
                    C16.Div((short)5000, C16.Int(state.Diff + 3))
                    , C16.Int(castDivisor));
                int bitCount = state.BitCount[activity.Clued & 31];
                while (C16.Int(activity2.Intel * (activity.Cover + 2))
                    > ((bitCount + 2) * (bitCount + 2)) << 5
                    && (activity.Clued & 31) != 31)
                {
                    counter += RevealCastClue(i, tapOrg, tapCity);
                    bitCount = state.BitCount[activity.Clued & 31];
                }
            }
        }
        return counter;
    }

    /// <summary>
    /// For each synopsis about this person, random fact bits (1, 2, 4 or 8) are revealed while
    /// Cover·Intel/96 exceeds twice the known facts plus estimate, until all four facts are known.
    /// estimate grows by one per synopsis, so each later message about the same person needs more
    /// intel. The first needs a value above 2.
    /// </summary>
    private ushort RevealMessages(int person, ushort bits, int distance)
    {
        Person subject = state.Ps[person];
        // showing less from many distant sources rather than all or nothing
        int estimate = 2;
        for (int x = 0; x < state.NextSyn; x++)
        {
            Synopsis synopsis = state.Sn[x];
            if (synopsis.Who == person)
            {
                Event plotEvent = state.Ev[(int)synopsis.Data];
                while (C16.Div((C16.Int(state.Ac[(int)plotEvent.Act].Cover
                    * subject.Intel)), (short)96)
                    > 2 * state.BitCount[synopsis.Clues & 15] + estimate
                    && (synopsis.Clues & 15) != 15)
                {
                    short flag = (short)(1 << GameLibrary.RandomBelow(state.Random, 4));
                    if ((synopsis.Clues & flag) == 0)
                    {
                        // show active persons' full name and origins
                        ShowSuspectDossier(person, 0, 0);
                        // When the event's low twelve status bits are set, the chosen fact is
                        // shown in full. Otherwise only the heading is composed, and the receiver,
                        // organisation and city facts are marked known at once.
                        if ((plotEvent.Status & 0x0fff) != 0)
                        {
                            ShowMessageFact(person, x, plotEvent, (MessageFacts)flag, 0x200, 0x800);
                        }
                        else
                        {
                            // composes line, but doesn't leave it visible
                            ComposeMessageHeading(person, x, plotEvent, (MessageFacts)flag, 0x200, 0x800);
                            // leave all facts not in the text box uncovered
                            synopsis.Clues |= 2 + 4 + 8;
                            Screens.WaitForKey();
                        }
                        synopsis.Clues |= flag;
                        short mask = C16.Shl((short)1, plotEvent.Act);
                        // reveal entire message if message is easy
                        if ((subject.Rknown & mask) == 0)
                        {
                            // The full message is marked known when the event status is zero in
                            // its low twelve bits. It is also marked known at Diff 0 with distance
                            // 0 once all four facts are known. This sets the act's Rknown bit and
                            // bit 16 in the returned bits, and clears bit 16 on the person's own
                            // clues (−17 is every bit but 16), so the caller sees a change.
                            if ((state.Diff < 1 && distance == 0 && (synopsis.Clues & 15) == 15)
                                || (plotEvent.Status & 0x0fff) == 0)
                            {
                                subject.Rknown |= mask; // set "full English" bit
                                bits |= 16;
                                subject.Clues &= -17;
                                // prevent further GrowIntelligence() here;
                                synopsis.Clues |= 15;   // this also helps LaunchCampaign
                            }
                        }
                    }
                }
                estimate++;
                // If the event has any of the 0x0f00 status bits and the receiver, organisation or
                // city fact is known, the second person (Who2) is created with the name and
                // organisation facts known. The city fact is added when Loc2 is that person's
                // location.
                if ((plotEvent.Status & 0x0f00) != 0 && (synopsis.Clues & 14) != 0)
                {
                    // If second operative identified, and known to be same city,
                    // reveal that person.
                    Person second = state.Ps[synopsis.Who2];
                    CampaignLibrary.FindOrCreatePerson(state.Ps, state.Nperson, state.Pl, state.Random
                      , second.Org, second.Loc
                      , synopsis.Clues & (2 + 4)
                      , false, RevealPersonFacts, behaviour);
                    if (synopsis.Loc2 == second.Loc)
                    {
                        CampaignLibrary.FindOrCreatePerson(state.Ps, state.Nperson, state.Pl, state.Random
                          , second.Org, second.Loc
                          , synopsis.Clues & 8
                          , false, RevealPersonFacts, behaviour);
                    }
                }
            }
        }
        return bits;
    }

    /// <summary>
    /// Builds the heading in MessageText. Meeting notes replace the coded-message label when both
    /// status bits are set. Then come new or additional information, the person's name, the message
    /// log entry, and the date when that fact is included. The month is Ncase mod 12 and the day is
    /// Time/1440 + 1, so Time 2900 gives day 3.
    /// </summary>
    private void ComposeMessageHeading(int person, int index, Event plotEvent, MessageFacts fact, int coded, int meeting)
    {
        IntelligenceTexts texts = state.IntelTexts;
        Synopsis synopsis = state.Sn[index];
        TextBuffer text = state.MessageText;
        text.Text = "";
        if ((plotEvent.Status & coded) != 0)
        {
            text.Text = texts.CodedMessage;
        }
        if ((plotEvent.Status & meeting) != 0)
        {
            text.Text = texts.MeetingNotes;
        }
        text.Text += (synopsis.Clues == 0)
            ? texts.NewInformation : texts.AdditionalInformation;
        CampaignLibrary.AppendPersonName(text, state.Ps, state.Org, state.Names, person);
        text.Text += texts.AfterName;
        AppendMsgLogEntry(index);
        text.Text += texts.Learned;
        if ((fact & MessageFacts.Date) != 0)
        {
            text.Text = text.Text + texts.On + state.MonthNames[(int)C16.Rem(state.Pl.Ncase, (short)12)]
                + texts.BeforeDay + ((C16.Div(synopsis.Time, (short)1440) + 1).ToString());
        }
    }

    /// <summary>
    /// Adds the chosen receiver fact to the heading. Revealing the receiver also sets bit 2 on that
    /// person's clues. The text is shown in a framed box, and after a key the fact is recorded and
    /// the person's dossier is shown. Bit 16 is set on the person's clues last.
    /// </summary>
    private void ShowMessageFact(int person, int index, Event plotEvent, MessageFacts fact, int coded, int meeting)
    {
        IntelligenceTexts texts = state.IntelTexts;
        Synopsis synopsis = state.Sn[index];
        TextBuffer text = state.MessageText;
        ComposeMessageHeading(person, index, plotEvent, fact, coded, meeting);
        short second = synopsis.Who2;
        if ((fact & MessageFacts.Receiver) != 0)
        {
            // Reveal this second person's name parts
            state.Ps[second].Clues |= 2;
            CampaignLibrary.AppendPersonName(text, state.Ps, state.Org, state.Names, second);
        }
        if ((fact & MessageFacts.ReceiverOrg) != 0)
        {
            text.Text = text.Text + texts.OfThe + state.Org[state.Ps[second].Org].Name;
        }
        if ((fact & MessageFacts.ReceiverCity) != 0)
        {
            text.Text = text.Text + texts.In + state.Ct[synopsis.Loc2].Name;
        }
        text.Text += texts.LineEnd;
        Output.DrawFramedBox(16, 96, 264, 48, state.CGA ? 4 : 3);
        state.Rp1.BPen = 3;
        Text.DrawWrappedText(32, 20, 100, 11);
        Screens.WaitForKey();
        // Show summary screen of person now.
        synopsis.Clues |= (short)fact;
        // Add details simply by displaying a full name summary in a new dossier.
        ShowSuspectDossier(person, 0, 0);
        Screens.WaitForKey();
        state.Ps[person].Clues |= 16;
    }

    /// <summary>
    /// Adds knowledge bits, within mask 0x070F, while 25 per known bit stays below Intel. A
    /// matching tapped organisation grants bit 4 and a matching tapped city grants bit 8, each
    /// returning at once. Other bits are drawn at random from the unset ones in the mask. For
    /// example, bits 2 with Intel 60 gain one bit (25&lt;60), then another (50&lt;60), then stop
    /// (75). A bits value of 0 returns unchanged.
    /// </summary>
    private ushort GrowKnowledge(Person subject, int org, int city, ushort bits, int tapOrg, int tapCity)
    {
        while (bits != 0
            && (state.BitCount[(bits & 0x070F) >> 8] + state.BitCount[bits & 15]) * 25
            < subject.Intel
            && (bits & 0x070F) != 0x070F)
        {
            if (tapOrg == org && (bits & 4) == 0) { return (ushort)(bits | 4); }
            if (tapCity == city && (bits & 8) == 0) { return (ushort)(bits | 8); }
            int flag;
            do
            {
                // Retries until the random bit is inside the mask and not yet set.
                flag = 1 << GameLibrary.RandomBelow(state.Random, 12);
            } while ((flag & bits & 0x070F) != 0 || (flag & 0x070F) == 0);
            bits |= (ushort)flag;
        }
        return bits;
    }

    /// <summary>
    /// Shows one small clue about the person behind a random activity. The draw is RandomBelow(8 −
    /// Diff), so a higher Diff removes later cases. Diff 4 allows only cases 0-3: the city, the
    /// organisation, the face, or the name. The remaining cases link an organisation to a city
    /// through Clue.
    /// </summary>
    private void ShowSingleClue()
    {
        // Corresponds to ShowClue; this is one of the random weak tidbits.
        TextBuffer text = state.MessageText;
        void Clue(int org, int city)
        {
            // Records the link only when it is plausible, not already clued for that city, and the
            // organisation is present there. In that case it adds the location link, marks the
            // organisation clued and names its building in that city. Otherwise the text is cut to
            // nothing so no popup appears.
            short orgBit = C16.Shl((short)1, org);
            if (IntelligenceRules.OrgLinkPlausible(state, state.AtLoc, org, city)
                && (state.Ct[city].OrgClues & orgBit) == 0
                && IntelligenceRules.OrgPresence(state, city, org) != 0)
            {
                state.Ct[city].OrgClues |= orgBit;
                CampaignLibrary.AddLink(state.Lc, state.Ct, state.Nloc, org, city, 12, out int newLinks);
                state.Nloc = (short)newLinks;
                state.Org[org].Clues |= 1;
                text.Text = state.Org[org].Name;
                // find corresponding building type
                CampaignLibrary.AppendBuildingType(text, state.BuildingKinds,
                    (c, o) => IntelligenceRules.OrgPresence(state, c, o), city, org);
                text.Text = text.Text + state.IntelTexts.BuildingIn + state.Ct[city].Name;
                // A PopupFace of −2 makes DrawIntelPopup show the building picture instead of a
                // portrait.
                state.PopupFace = -2;
            }
            else
            {
                text.Truncate(0);
            }
        }
        text.Text = state.IntelTexts.Empty;
        short who = state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who;
        Person subject = state.Ps[who];
        state.PopupFace = -1;
        switch (GameLibrary.RandomBelow(state.Random, 8 - state.Diff))
        {
            case 0:
                text.Text = state.Ct[subject.Loc].Name;
                state.Active[subject.Loc]++;
                break;
            case 1:
                text.Text = state.Org[subject.Org].Name;
                state.OrgCounters[subject.Org]++;
                state.Org[subject.Org].Clues |= 1;
                break;
            case 2:
                text.Text = state.IntelTexts.FaceOnly;
                state.PopupFace = subject.Face;
                break;
            case 3:
                short oldClues = subject.Clues;
                // Sets the name bit just long enough for AppendPersonName, then restores the old
                // clues, so the name is shown without being recorded.
                subject.Clues |= 2;
                text.Text = "";
                CampaignLibrary.AppendPersonName(text, state.Ps, state.Org, state.Names, who);
                subject.Clues = oldClues;
                break;
            case 4:
            case 6:
                Clue(state.AtLoc, state.Ps[
                    state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who].Loc);
                break;
            case 5:
            case 7:
                Clue(state.Ps[
                    state.Ac[GameLibrary.RandomBelow(state.Random, state.NACTIVITY)].Who].Org, state.InCity);
                break;
        }
        // A first character of 0, such as after Truncate(0) in Clue, means there is nothing to
        // show.
        if (text[0] != 0)
        {
            DrawIntelPopup();
            Screens.WaitForKey();
        }
    }

    /// <summary>
    /// Places the popup frame at x 31 and y 49, clamped to [anchor−146, anchor] and [anchor−102,
    /// anchor]. The anchor (160,100) gives (31,49). Text is drawn twice, at x offsets 20 and 19 in
    /// colours 3 and 5. When CodedFlag is 1, a random pulse line drawn up to x 130 replaces the
    /// plain outline.
    /// </summary>
    public void DrawIntelPopup()
    {
        int left = GameLibrary.Clamp(31, state.PopupAnchorX - 146,
            state.PopupAnchorX);
        int top = GameLibrary.Clamp(49, state.PopupAnchorY - 102,
            (int)state.PopupAnchorY);
        world.Graphics.DrawImagePort(state.Rp1, left, top, state.PopupFrameImage);
        if (state.PopupFace > -1)
        {
            Screens.DrawPortrait(state.PopupFace, left + 58, top + 24);
        }
        if (state.PopupFace == -2)
        {
            world.Graphics.DrawImagePort(state.Rp1, left + 62, top + 10, state.BuildingImage);
        }
        state.Rp1.BPen = 11;
        int bottom = top + 67;
        Text.DrawWrappedText(14, left + 20, bottom, 3);
        Text.DrawWrappedText(14, left + 19, bottom, 5);
        if (state.CodedFlag != 1)
        {
            Output.DrawRectOutline(left + 13, top + 10, 120, 78, 15);
        }
        else
        {
            int y0 = top + 64;
            int y1 = top + 48;
            int x = 16;
            // Each pass draws a flat run of 2-17 pixels along y0, then a 4-pixel pulse up to y1
            // and back down. This repeats until x reaches 114.
            do
            {
                int dx = GameLibrary.RandomBelow(state.Random, 16) + 2;
                int xx = left + x;
                Output.DrawLine(xx, y0, dx + xx, y0, 15);
                x += dx;
                xx = left + x;
                Output.DrawLine(xx, y0, xx, y1, 15);
                Output.DrawLine(xx, y1, xx + 4, y1, 15);
                x += 4;
                xx = left + x;
                Output.DrawLine(xx, y0, xx, y1, 15);
            } while (x < 114);
            Output.DrawLine(left + x, y0, left + 130, y0, 15);
        }
    }

    /// <summary>
    /// Built on first use and then reused.
    /// </summary>
    public LibraryDossiers Dossiers
        => _dossiers ??= new LibraryDossiers(
            state, state, state, state.Dossier, Output, Text, Screens, state, state.Random);

    private LibraryDossiers? _dossiers;

    // Shared dossier support; see LibraryDossiers.
    private int RevealCastClue(int member, int tapOrg, int tapCity)
        => Dossiers.RevealCastClue(member, tapOrg, tapCity, null) ? 1 : 0;

    private void ShowSuspectDossier(int person, int x, int y)
        => Dossiers.ShowSuspectDossier(person, x, y);

    /// <summary>
    /// Appends the log entry for synopsis index message to MessageText, using the dossier's name,
    /// word and number tables.
    /// </summary>
    private void AppendMsgLogEntry(int message)
    {
        CampaignLibrary.AppendMsgLogEntry(
            state.MessageText, state, state.Dossier.Names, state.Dossier.Words,
            state.Dossier.NumberText, message);
    }

    /// <summary>
    /// Copies MenuPauseMode into Dossier.Paused before the call and back after it, and does the
    /// same around each prompt the dossier raises. This way a pause changed on either side carries
    /// over.
    /// </summary>
    private void RevealPersonFacts(int person, int knownBefore)
    {
        // Takes care of pause display.
        state.Dossier.Paused = C16.Bool(state.Menu.MenuPauseMode);
        Dossiers.RevealPersonFacts(person, knownBefore, (n, x, y) =>
        {
            state.Menu.MenuPauseMode = state.Dossier.Paused != 0;
            Menus.QuitPrompt(state.MessageText, x, y);
            state.Dossier.Paused = C16.Bool(state.Menu.MenuPauseMode);
        });
        state.Menu.MenuPauseMode = state.Dossier.Paused != 0;
    }

    /// <summary>
    /// Palettes 0-3 are cycled each tick. Palette 4 is used for intelligence popups and on exit.
    /// </summary>
    public void SelectPalette(int n)
    {
        world.Graphics.SetPalette(state.Palettes[n]);
    }

    /// <summary>
    /// Entry point. It reads the hand-off state, saves the campaign difficulty in BaseLevel, and
    /// sets Diff from the skill bits (bits 6-7 of SkillBits). The time limit is 10 − Alert/5
    /// minutes, kept within 2-10, so Alert 20 gives 360 seconds. Car tracer mode (module 12) halves
    /// it. After loading, seeding and building the board, it runs PuzzleInputStep until DoneFlag is
    /// set.
    /// </summary>
    public void BugInit()
    {
        state.StartMark = 1;
        HandOff.ReadEnvState(state.HandOff.StrEnvSveRead);
        state.BaseLevel = state.Diff; // used to limit clue-gathering power
        // The hardest levels require all skills to succeed.
        int skillState = (shared.SkillBits >> 6) & 3;
        state.Diff = CircuitRules.BoardDifficulty(state.Diff, skillState, behaviour);
        int remainingMinutes = GameLibrary.Clamp(10 - (shared.Alert / 5), 2, 10);
        state.TimeLeft = (short)(remainingMinutes * SecondsPerMinute);
        if (shared.NextModule == 12) // CarTracerPart
        {
            state.Mode = ElectronicsMode.CarTracer;
            state.TimeLeft /= 2;
        }
        shared.NextModule = -1;
        state.Rp1.FontNr = 1;
        state.Rp1.BPen = 15;
        world.Graphics.SetColorMaps(state.BoardColorMap, state.BoardColorMap);
        LoadPopupPictures();
        LoadBugsPic();
        world.Graphics.SetColorMaps(state.BoardColorMap, state.BoardColorMap);
        Pictures.LoadPictureSwapped(state.BoardSheetName, 0);
        // Seeds the random generator from the timer before the board is built, so chip placement
        // varies between runs.
        state.RandomSeed = LibraryRandom.SeedRandom(state.Random, world.Timer);
        BuildCircuitBoard();
        Input.FlushInput();
        Input.BeginPointer();
        do
        {
            PuzzleInputStep();
        } while (state.DoneFlag == 0);
        bool returnToMenus = (state.Status & Options.Practice) != 0;
        // Hands back five times the phones counted as Person and the alarm count as Value.
        // Practice returns to module 17, otherwise to module 0.
        shared.Person = (sbyte)(5 * state.ResultPhones);
        shared.Value = (sbyte)state.AlarmCount;
        shared.NextModule = returnToMenus ? (sbyte)17 : (sbyte)0;
        HandOff.WriteEnvState(state.HandOff.StrEnvSve);
        Output.DoSound(0);
        ShutdownSound();
        SelectPalette(4);
        Menus.CheckForDisk(returnToMenus ? 1 : 2, 1);
    }

    /// <summary>
    /// Cuts the 146×102 and 72×61 pictures from the popup sheet into PopupPictures. The 146 and 102
    /// match the offsets DrawIntelPopup clamps against.
    /// </summary>
    private void LoadPopupPictures()
    {
        world.Graphics.BeginImageCuts();
        Pictures.LoadPictureSwapped(state.PopupSheetName, 2);
        state.PopupPictures[0] = world.Graphics.CutImage(2, 0, 0, 146, 102);
        state.PopupPictures[1] = world.Graphics.CutImage(2, 200, 0, 72, 61);
        world.Graphics.EndImageCuts();
    }

    public static void ShutdownSound() { }

    /// <summary>
    /// The fact bits match the low four bits of a synopsis's Clues. AllButDate (2+4+8) is the set
    /// marked when only a heading is composed.
    /// </summary>
    [Flags]
    private enum MessageFacts : short
    {
        Date = 1,
        Receiver = 2,
        ReceiverOrg = 4,
        ReceiverCity = 8,
        All = 15,
        AllButDate = 14,
    }
}
