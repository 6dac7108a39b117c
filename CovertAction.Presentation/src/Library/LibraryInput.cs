using CovertAction.Core.Shared;
using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// The library's keyboard, joystick and mouse operations: key reads with the cursor-block translations, input flushing,
/// joystick polling with the direction table and the two buttons, the mouse driver's calls, and the pointer reads the
/// screens share.
/// </summary>
public sealed class LibraryInput
{
    /// <summary>
    /// Axis readings are signed bytes; only a reading strictly beyond ±96 counts as pushed, so 97
    /// gives 1 and -96 gives 0.
    /// </summary>
    private const int StickThreshold = 96;

    /// <summary>
    /// Values from the direction table. The three up codes become the Up key and the three down
    /// codes the Down key; any other value gives -1.
    /// </summary>
    private const int DirectionUpRight = 2;

    private const int DirectionUp = 1;

    private const int DirectionUpLeft = 8;

    private const int DirectionDownRight = 4;

    private const int DirectionDown = 5;

    private const int DirectionDownLeft = 6;

    /// <summary>
    /// A driver column of 300 is pixel 150.
    /// </summary>
    private const int MouseUnitsPerPixel = 2;

    // Raw key codes mapped onto the cursor block's codes.
    private static readonly Dictionary<int, int> CursorBlockKeys = new()
    {
        [0x4800] = 0x4800,
        [0x487E] = 0x4800,
        [0x4900] = 0x4900,
        [0xF400] = 0x4D00,
        [0x4D00] = 0x4D00,
        [0x5100] = 0x5100,
        [0x5000] = 0x5000,
        [0x5060] = 0x5000,
        [0x4F00] = 0x4F00,
        [0x4B00] = 0x4B00,
        [0x4B7C] = 0x4B00,
        [0x4700] = 0x4700,
        [0x475C] = 0x4700,
        [0x4838] = 0x4838,
        [0x4939] = 0x4939,
        [0x4D36] = 0x4D36,
        [0x4D46] = 0x4D36,
        [0x5133] = 0x5133,
        [0x5032] = 0x5032,
        [0x4F31] = 0x4F31,
        [0x4B34] = 0x4B34,
        [0x4B43] = 0x4B34,
        [0x4737] = 0x4737,
    };

    private ILibraryState _state;
    private Boundaries _world;

    /// <summary>
    /// The pointer's last position in pixels; ReadPointer reports a Point only when this changes.
    /// </summary>
    private (int X, int Y) _pointerSeen;

    public LibraryInput(ILibraryState state, Boundaries world)
    {
        _state = state;
        _world = world;
    }

    /// <summary>
    /// Reads one key: cursor-block codes are translated through the table, an extended key without ASCII comes back whole,
    /// any other key as its ASCII code.
    /// </summary>
    public int ReadKey()
    {
        var raw = _world.Input.ReadKeyRaw() & 0xFFFF;
        // The table is checked first, so 0x4838 comes back whole instead of as its low byte 0x38.
        if (CursorBlockKeys.TryGetValue(raw, out var cursor)) return cursor;
        var low = raw & 0xFF;
        // A zero low byte returns the whole code, so 0x3B00 gives 0x3B00, while 0x1C0D gives 13.
        return low == 0 ? raw : low;
    }

    /// <summary>
    /// Drains the pending keys, then, with the mouse option on, waits for both joystick buttons to be released.
    /// </summary>
    public void FlushInput()
    {
        while (!_world.Input.NoKeyWaiting()) ReadKey();

        // This busy-waits while either button is held, and exits at once when the option is off.
        do { } while (((_state.Status & Options.Joystick) != 0) && (JoystickButtonDown(0) || JoystickButtonDown(1)));
    }

    /// <summary>
    /// Polls the joystick as a key: an upward direction gives the Up code, a downward one the Down code; the first button
    /// gives Return and the second Escape, each overriding what came before. -1 when nothing is pressed or the option is off.
    /// </summary>
    public int PollJoystickKey()
    {
        if ((_state.Status & Options.Joystick) == 0) return -1;
        var dirx = 0;
        var diry = 0;
        // Only the direction code is used here; the axis values are thrown away.
        var key = ReadJoystickDir(ref dirx, ref diry) switch
        {
            DirectionUp or DirectionUpRight or DirectionUpLeft => Keys.Up,
            DirectionDownRight or DirectionDown or DirectionDownLeft => Keys.Down,
            _ => -1,
        };
        if (JoystickButtonDown(0)) key = Keys.Return;
        // The second button is checked last, so with both held the result is 27.
        if (JoystickButtonDown(1)) key = Keys.Esc;
        return key;
    }

    /// <summary>
    /// Reads the axes, folds each onto minus one, zero or one at the threshold of ±96, and returns the direction table's
    /// entry for the pair; -1 when the option is off.
    /// </summary>
    public int ReadJoystickDir(ref int dx, ref int dy)
    {
        if ((_state.Status & Options.Joystick) == 0) return -1;
        // The low byte is the x axis and the high byte the y axis, each a signed byte; the raw
        // word is also stored in the state.
        var word = _state.Input.JoystickRaw = (short)_world.Input.ReadJoystickAxes();
        dx = Pushed((sbyte)word);
        dy = Pushed((sbyte)(word >> 8));
        // With dx and dy each in -1..1 the index runs from 0 to 8, and the centre is 4; for
        // example dx 1 and dy -1 give 6. The table needs at least nine entries.
        return _state.Input.JoystickDirTable[4 + (3 * dx) + dy];
    }

    private static int Pushed(int axis) => axis > StickThreshold ? 1 : axis < -StickThreshold ? -1 : 0;

    /// <summary>Whether the given joystick button is held: its bit, counted from bit 4, reads clear.</summary>
    public bool JoystickButtonDown(int button) => (C16.Sar((short)_world.Input.ReadJoystickButtons(), (sbyte)button + 4) & 1) == 0;

    /// <summary>Resets the mouse driver.</summary>
    public void MouseReset() => _world.Mouse.Reset();

    /// <summary>Shows the mouse cursor.</summary>
    public void MouseShowCursor() => _world.Mouse.ShowCursor();

    /// <summary>Hides the mouse cursor.</summary>
    public void MouseHideCursor() => _world.Mouse.HideCursor();

    /// <summary>
    /// Reads the mouse's buttons, column and row into the library state and returns the row.
    /// </summary>
    public int MouseGetStatus()
    {
        var status = _world.Mouse.GetStatus();
        _state.Input.MouseButtons = (short)status.Buttons;
        _state.Input.MouseX = (short)status.X;
        return _state.Input.MouseY = (short)status.Y;
    }

    /// <summary>Moves the mouse cursor.</summary>
    public void MouseSetPosition(int x, int y) => _world.Mouse.SetPosition(x, y);

    /// <summary>Reads the given button's presses into the library state and returns the row of the last one.</summary>
    public int MouseButtonPress(int button) => Keep(_world.Mouse.ButtonPresses(button));

    /// <summary>Reads the given button's releases into the library state and returns the row of the last one.</summary>
    public int MouseButtonRelease(int button) => Keep(_world.Mouse.ButtonReleases(button));

    /// <summary>Sets the mouse's horizontal and vertical bounds.</summary>
    public void MouseSetRange(int xmin, int ymin, int xmax, int ymax)
    {
        _world.Mouse.SetHorizontalRange(xmin, xmax);
        _world.Mouse.SetVerticalRange(ymin, ymax);
    }

    /// <summary>Whether a mouse driver is installed.</summary>
    public bool PointerOn => _world.Mouse.Installed;

    /// <summary>
    /// Discards the pending presses of both buttons and notes the pointer's current position.
    /// </summary>
    public void BeginPointer()
    {
        if (!PointerOn) return;
        // Reading the presses clears their counts, so clicks made before the screen began are
        // dropped.
        _world.Mouse.ButtonPresses(0);
        _world.Mouse.ButtonPresses(1);
        _pointerSeen = PointerPixel(_world.Mouse.GetStatus());
    }

    /// <summary>
    /// Reads the pending pointer events: a right press cancels, a left press accepts the choice under it, and a move onto a
    /// choice points at it. Nothing when there is no mouse.
    /// </summary>
    public PointerEvent ReadPointer(Func<int, int, int> choiceAt)
    {
        if (!PointerOn) return PointerEvent.Nothing;
        // A right press wins, and the left queue is drained too, so a left click made at the same
        // time is not accepted on the next read.
        if (_world.Mouse.ButtonPresses(1).Count > 0)
        {
            _world.Mouse.ButtonPresses(0);
            return new(PointerAction.Cancel, -1);
        }
        var press = _world.Mouse.ButtonPresses(0);
        if (press.Count > 0)
        {
            // The press column is halved like PointerPixel, so it is in pixels.
            var x = press.X / 2;
            var y = press.Y;
            // Recording the accepted spot keeps the next read from reporting a Point for the same
            // position.
            _pointerSeen = (x, y);
            return new(PointerAction.Accept, choiceAt(x, y));
        }
        var point = PointerPixel(_world.Mouse.GetStatus());
        if (point == _pointerSeen) return PointerEvent.Nothing;
        _pointerSeen = point;
        var choice = choiceAt(point.X, point.Y);
        // Moving onto no choice still updates the position but reports nothing.
        return choice >= 0 ? new(PointerAction.Point, choice) : PointerEvent.Nothing;
    }

    /// <summary>
    /// Maps the pending pointer events onto keys: Space for a left press, Escape for a right press, -1 otherwise.
    /// </summary>
    public int ReadPointerKey() => ReadPointer(static (_, _) => -1).Action switch
    {
        PointerAction.Accept => Keys.Space,
        PointerAction.Cancel => Keys.Esc,
        _ => -1,
    };

    /// <summary>
    /// Whether the left button is held, and the cursor position in pixels, for the dragging screens.
    /// </summary>
    public (bool Held, int X, int Y) ReadPointerHold()
    {
        if (!PointerOn) return (false, 0, 0);
        var status = _world.Mouse.GetStatus();
        var (x, y) = PointerPixel(status);
        // Bit 0 of the status buttons is the left button.
        return ((status.Buttons & 1) != 0, x, y);
    }

    /// <summary>Whether the right button has been pressed since the last read.</summary>
    public bool ReadPointerRightPress() => PointerOn && _world.Mouse.ButtonPresses(1).Count > 0;

    /// <summary>Whether the pointer chase is enabled and a mouse is present.</summary>
    public bool ChasePointerOn => _world.MouseChase && PointerOn;

    /// <summary>Reads a pending click in pixels, the right button first; null when there is none.</summary>
    public PointerClick? ReadPointerClick()
    {
        if (!PointerOn) return null;
        var right = _world.Mouse.ButtonPresses(1);
        if (right.Count > 0)
        {
            // The left queue is drained as well, so a simultaneous left click is not returned by
            // the next call.
            _world.Mouse.ButtonPresses(0);
            return new(true, right.X / 2, right.Y);
        }
        var left = _world.Mouse.ButtonPresses(0);
        return left.Count > 0 ? new(false, left.X / 2, left.Y) : null;
    }

    // The driver counts two horizontal units per pixel.
    private static (int X, int Y) PointerPixel(MouseStatus status) => (status.X / MouseUnitsPerPixel, status.Y);

    // Stores a button read's buttons, count, column and row in the library state and returns the row.
    private int Keep(MouseButtonEvents events)
    {
        _state.Input.MouseButtons = (short)events.Buttons;
        _state.Input.MousePressCount = (short)events.Count;
        _state.Input.MouseX = (short)events.X;
        return _state.Input.MouseY = (short)events.Y;
    }
}
