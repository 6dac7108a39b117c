using System;
using CovertAction.Platform;

namespace CovertAction.Drivers;

/// <summary>
/// The mouse for a host with a pointer of its own: where the device sits and what it has
/// done, scaled into the mouse driver units the scenes read.
/// </summary>
public sealed class HostMouseDriver : IMouseDriver
{
    private IPointer pointer;

    /// <summary>
    /// The mouse driver counts twice horizontally: scene coordinates run to 639.
    /// </summary>
    private const int UnitsPerPixel = 2;

    private const int MaxX = 639;
    private const int MaxY = 199;

    private int _minX;
    private int _maxX;
    private int _minY;
    private int _maxY;

    public HostMouseDriver(IPointer pointer)
    {
        this.pointer = pointer;
        _maxX = MaxX;
        _maxY = MaxY;
    }

    public bool Installed => true;

    public void Reset()
    {
        _minX = 0;
        _maxX = MaxX;
        _minY = 0;
        _maxY = MaxY;
    }

    public void ShowCursor()
    {
    }

    public void HideCursor()
    {
    }

    public MouseStatus GetStatus()
    {
        PointerState state = pointer.State;
        (int x, int y) = Units(state.X, state.Y);
        return new MouseStatus(state.Buttons & 3, x, y);
    }

    /// <summary>
    /// The position always follows the host pointer, so this has no effect.
    /// </summary>
    public void SetPosition(int x, int y)
    {
    }

    public MouseButtonEvents ButtonPresses(int button)
    {
        return Events(pointer.TakePresses(button));
    }

    public MouseButtonEvents ButtonReleases(int button)
    {
        return Events(pointer.TakeReleases(button));
    }

    public void SetHorizontalRange(int minimum, int maximum)
    {
        // The bounds may come in either order: (300, 100) keeps 100 to 300.
        int lower = Math.Min(minimum, maximum);
        int higher = Math.Max(minimum, maximum);
        _minX = lower;
        _maxX = higher;
    }

    public void SetVerticalRange(int minimum, int maximum)
    {
        int lower = Math.Min(minimum, maximum);
        int higher = Math.Max(minimum, maximum);
        _minY = lower;
        _maxY = higher;
    }

    private MouseButtonEvents Events(PointerPresses presses)
    {
        (int x, int y) = Units(presses.X, presses.Y);
        // The button bits are read now, not as they stood at the press, but the position is the
        // one from the press.
        return new MouseButtonEvents(pointer.State.Buttons & 3, presses.Count, x, y);
    }

    private (int X, int Y) Units(int pixelX, int pixelY)
    {
        // Only X is doubled, then each is clamped. Pixel 100 becomes 200, and pixel 320 gives 640,
        // which is held at 639 by default.
        return (Math.Clamp(pixelX * UnitsPerPixel, _minX, _maxX), Math.Clamp(pixelY, _minY, _maxY));
    }
}
