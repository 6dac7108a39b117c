namespace CovertAction.Platform;

/// <summary>
/// The keyboard and joystick reads the original made through its low-level driver.
/// </summary>
public interface IInputDriver
{
    /// <summary>
    /// The sense is inverted: true means no key is waiting, unlike Kbhit.
    /// </summary>
    bool NoKeyWaiting();

    // The full scancode, make code and break bit included.
    int ReadKeyRaw();

    bool NumLock();

    void SetNumLock(bool on);

    void CalibrateJoystick();

    int ReadJoystickAxes();

    int ReadJoystickButtons();

    bool Kbhit();

    int Getch();
}
