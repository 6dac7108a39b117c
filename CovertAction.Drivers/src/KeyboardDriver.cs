using System;
using CovertAction.Platform;

namespace CovertAction.Drivers;

public sealed partial class KeyboardDriver : IInputDriver
{
    private HostLink link;
    private readonly Axis _x;
    private readonly Axis _y;
    private bool _numLock;

    // Getch hands out the second half of an arrow key next time.
    private int? _waiting;
    private int? _scanCodeToCome;

    /// <summary>
    /// The most a joystick count can be.
    /// </summary>
    private const int LoopTurns = 65535;

    private const int FullDeflection = 127;

    public KeyboardDriver(HostLink link)
    {
        this.link = link;
        _x = new Axis();
        _y = new Axis();
        _numLock = true;
    }

    public bool NoKeyWaiting()
    {
        return !KeyWaiting();
    }

    public int ReadKeyRaw()
    {
        while (!KeyWaiting())
        {
            link.Host.Clock.Sleep(1);
        }

        // KeyWaiting is relied on to leave the key in _waiting. Clearing it means each key is read
        // only once.
        int next = _waiting!.Value;
        _waiting = null;
        return next;
    }

    public bool Kbhit()
    {
        return KeyWaiting();
    }

    /// <summary>
    /// Nought for an extended key, whose scan code is handed out at the next call.
    /// </summary>
    public int Getch()
    {
        if (_scanCodeToCome is { } scanCode)
        {
            _scanCodeToCome = null;
            return scanCode;
        }

        int key = ReadKeyRaw();
        int character = key & 0xFF;

        // The low byte is the character and the high byte the scan code. 0x4B00 gives 0 now and
        // 0x4B at the next call.
        if ((key & 0xFF) == 0)
        {
            _scanCodeToCome = key >> 8 & 0xFF;
        }

        return character;
    }

    /// <summary>
    /// Takes where each stick is now as its centre, with no travel yet either way.
    /// </summary>
    public void CalibrateJoystick()
    {
        (ushort xCount, ushort yCount) = MeasureJoystick();
        SetAxisCentre(_x, xCount);
        SetAxisCentre(_y, yCount);
    }

    /// <summary>
    /// Each axis as a signed byte: the horizontal one in the low byte, the vertical one
    /// in the high byte.
    /// </summary>
    public int ReadJoystickAxes()
    {
        (ushort xCount, ushort yCount) = MeasureJoystick();
        // Each byte is two's complement: x -64 and y 64 give 0x40C0.
        return ScaleAxis(_x, xCount) & 0xFF | (ScaleAxis(_y, yCount) & 0xFF) << 8;
    }

    public int ReadJoystickButtons()
    {
        return link.Host.Input.ReadJoystick().Buttons;
    }

    private (ushort XCount, ushort YCount) MeasureJoystick()
    {
        // Counts are held to 0..65535 so they fit the axis fields.
        static ushort Turns(int count) => (ushort) Math.Clamp(count, 0, LoopTurns);

        JoystickReading reading = link.Host.Input.ReadJoystick();
        return (Turns(reading.XCount), Turns(reading.YCount));
    }

    private static void SetAxisCentre(Axis axis, ushort position)
    {
        // With no travel yet, the first reading off centre either way is full deflection and sets
        // that span, so Fraction is only reached with a span above nought.
        axis.Centre = position;
        axis.Lowest = position;
        axis.Highest = position;
    }

    /// <summary>
    /// A count scaled by how far it is from the centre, out of the furthest the stick has
    /// gone that way; a new furthest counts as full deflection.
    /// </summary>
    private static int ScaleAxis(Axis axis, ushort position)
    {
        if (position == axis.Centre)
        {
            return 0;
        }

        int product;
        if (position < axis.Centre)
        {
            int span = axis.Centre - position;
            if (position <= axis.Lowest)
            {
                axis.Lowest = position;
                axis.SpanBelow = (ushort) span;
                return -FullDeflection;
            }

            product = -(int) (Fraction(span, axis.SpanBelow) >> 1);
        }
        else
        {
            int span = position - axis.Centre;
            if (position >= axis.Highest)
            {
                axis.Highest = position;
                axis.SpanAbove = (ushort) span;
                return FullDeflection;
            }

            product = (int) (Fraction(span, axis.SpanAbove) >> 1);
        }

        // With span 100 and distance 50, 16,384 here gives 64. The shift floors, so below centre a
        // result can be one further out: 1 of 3 gives 42 above and -43 below.
        return product >> 8;
    }

    /// <summary>
    /// Of a distance, out of the furthest the stick has been from the centre that way.
    /// </summary>
    private static uint Fraction(int distance, ushort span)
    {
        // distance << 16 may pass int's range, but the uint cast keeps the bits, so 40,000 gives
        // 2,621,440,000 before dividing.
        return (uint) (distance << 16) / span;
    }

    public bool ArrowKeysWalk { get; set; }

    public bool NumLock()
    {
        return _numLock;
    }

    public void SetNumLock(bool on)
    {
        _numLock = on;
    }

    /// <summary>
    /// One stick's centre and the furthest it has gone either way.
    /// </summary>
    private sealed class Axis
    {
        public ushort Centre;
        public ushort Lowest;
        public ushort Highest;
        public ushort SpanBelow;
        public ushort SpanAbove;
    }
}
