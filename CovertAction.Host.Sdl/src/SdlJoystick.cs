using CovertAction.Platform;
using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// The first gamepad or joystick SDL finds, read as the PC's joystick port: the left stick (or the
/// d-pad) as the stick, the pad's South and East buttons (a joystick's first two) as switches one
/// and two. It starts SDL's gamepad and joystick subsystems itself.
/// </summary>
internal sealed class SdlJoystick : IDisposable
{
    private const uint Subsystems = SdlNative.InitGamepad | SdlNative.InitJoystick;
    private readonly bool _started;
    private nint _gamepad;
    private nint _joystick;

    public SdlJoystick()
    {
        _started = SdlNative.SDL_InitSubSystem(Subsystems);
        Refresh();
    }

    /// <summary>The device's name, or null with none attached.</summary>
    public string? Description { get; private set; }

    /// <summary>Whether an SDL event is a stick being attached or removed.</summary>
    public static bool IsDeviceEvent(uint type) => type is SdlNative.EventJoystickAdded or SdlNative.EventJoystickRemoved;

    /// <summary>Lets go of a device that has gone and takes the first one attached, if any.</summary>
    public void Refresh()
    {
        if (!_started) return;
        if (_gamepad != 0 && !SdlNative.SDL_GamepadConnected(_gamepad)) Close();
        if (_joystick != 0 && !SdlNative.SDL_JoystickConnected(_joystick)) Close();
        if (_gamepad != 0 || _joystick != 0) return;
        foreach (uint id in SdlNative.Joysticks())
        {
            // A device SDL knows as a gamepad is read through its gamepad mapping.
            if (SdlNative.SDL_IsGamepad(id)) _gamepad = SdlNative.SDL_OpenGamepad(id);
            else _joystick = SdlNative.SDL_OpenJoystick(id);
            if (_gamepad == 0 && _joystick == 0) continue;
            Description = SdlNative.Text(_gamepad != 0 ? SdlNative.SDL_GetGamepadName(_gamepad) : SdlNative.SDL_GetJoystickName(_joystick)) ?? "joystick";
            return;
        }
    }

    /// <summary>
    /// Whether a pad button is held: an SDL gamepad button, or from KeyBindings.TriggerBase on, a
    /// trigger axis pressed past KeyBindings.TriggerPressed. A joystick's buttons count by number.
    /// </summary>
    public bool IsDown(int button)
    {
        if (_gamepad != 0)
            return button >= KeyBindings.TriggerBase
                ? SdlNative.SDL_GetGamepadAxis(_gamepad, button - KeyBindings.TriggerBase) >= KeyBindings.TriggerPressed
                : SdlNative.SDL_GetGamepadButton(_gamepad, button);
        return _joystick != 0 && button < KeyBindings.TriggerBase && SdlNative.SDL_GetJoystickButton(_joystick, button);
    }

    /// <summary>The port's reading now, or none with no device attached.</summary>
    public JoystickReading Read()
    {
        if (_gamepad != 0)
        {
            double x = Axis(SdlNative.SDL_GetGamepadAxis(_gamepad, SdlNative.GamepadAxisLeftX));
            double y = Axis(SdlNative.SDL_GetGamepadAxis(_gamepad, SdlNative.GamepadAxisLeftY));
            // The d-pad pushes the stick all the way.
            if (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonDpadLeft)) x = -1;
            if (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonDpadRight)) x = 1;
            if (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonDpadUp)) y = -1;
            if (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonDpadDown)) y = 1;
            int buttons = (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonSouth) ? 1 : 0)
                | (SdlNative.SDL_GetGamepadButton(_gamepad, SdlNative.GamepadButtonEast) ? 2 : 0);
            return JoystickReading.FromStick(x, y, buttons);
        }
        if (_joystick != 0)
        {
            double x = SdlNative.SDL_GetNumJoystickAxes(_joystick) > 0 ? Axis(SdlNative.SDL_GetJoystickAxis(_joystick, 0)) : 0;
            double y = SdlNative.SDL_GetNumJoystickAxes(_joystick) > 1 ? Axis(SdlNative.SDL_GetJoystickAxis(_joystick, 1)) : 0;
            int buttons = (SdlNative.SDL_GetJoystickButton(_joystick, 0) ? 1 : 0) | (SdlNative.SDL_GetJoystickButton(_joystick, 1) ? 2 : 0);
            return JoystickReading.FromStick(x, y, buttons);
        }
        return JoystickReading.None;
    }

    /// <summary>SDL's -32768..32767 as -1..+1.</summary>
    private static double Axis(short value) => Math.Max(-1.0, value / 32767.0);

    private void Close()
    {
        if (_gamepad != 0) SdlNative.SDL_CloseGamepad(_gamepad);
        if (_joystick != 0) SdlNative.SDL_CloseJoystick(_joystick);
        _gamepad = _joystick = 0;
        Description = null;
    }

    public void Dispose()
    {
        Close();
        if (_started) SdlNative.SDL_QuitSubSystem(Subsystems);
    }
}
