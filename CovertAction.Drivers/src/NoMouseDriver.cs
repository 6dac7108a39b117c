/*
 * A mouse driver that does nothing: each command is ignored and each query returns its type's
 * default value, so every answer is the same on every call.
 */
using CovertAction.Platform;

namespace CovertAction.Drivers;

/// <summary>
/// For installations without one — the game runs without.
/// </summary>
public sealed class NoMouseDriver : IMouseDriver
{
    public void Reset() { }
    public void ShowCursor() { }
    public void HideCursor() { }
    /// <summary>
    /// The default status has every field at zero, false or null.
    /// </summary>
    public MouseStatus GetStatus() => default;
    public void SetPosition(int x, int y) { }
    public MouseButtonEvents ButtonPresses(int button) => default;
    public MouseButtonEvents ButtonReleases(int button) => default;
    public void SetHorizontalRange(int minimum, int maximum) { }
    public void SetVerticalRange(int minimum, int maximum) { }
}
