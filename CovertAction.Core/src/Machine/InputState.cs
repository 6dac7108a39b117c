/*
 * Holds raw joystick and mouse readings as shorts, along with a nine-entry JoystickDirTable that
 * starts all zero.
 */
namespace CovertAction.Core.Machine;

/// <summary>Shared SYS1.SRC input/idle-counter state.</summary>
public sealed class InputState
{
    public short JoystickRaw { get; set; }

    public short MouseButtons { get; set; }

    public short MouseX { get; set; }

    public short MouseY { get; set; }

    public short MousePressCount { get; set; }

    public short[] JoystickDirTable { get; } = new short[9];
}
