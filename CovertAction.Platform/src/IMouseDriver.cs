namespace CovertAction.Platform
{
    /// <summary>
    /// The Microsoft mouse driver interrupt (INT 33H).
    /// </summary>
    public interface IMouseDriver
    {
        /// <summary>
        /// The calls follow the INT 33H functions; Installed below tells whether any device stands
        /// behind them.
        /// </summary>
        void Reset();
        void ShowCursor();
        void HideCursor();
        MouseStatus GetStatus();
        void SetPosition(int x, int y);
        /// <summary>
        /// Counts run since the previous ask, so an immediate second call reports zero.
        /// </summary>
        MouseButtonEvents ButtonPresses(int button);
        MouseButtonEvents ButtonReleases(int button);
        void SetHorizontalRange(int minimum, int maximum);
        void SetVerticalRange(int minimum, int maximum);

        /// <summary>
        /// False on a host with no pointing device.
        /// </summary>
        bool Installed => false;
    }

    /// <summary>
    /// The driver's reply to the status call: the button mask and the pointer
    /// position.
    /// </summary>
    public readonly record struct MouseStatus(int Buttons, int X, int Y);

    /// <summary>
    /// The driver's count of one button's presses or releases since it was last
    /// asked, with the pointer position of the last one.
    /// </summary>
    public readonly record struct MouseButtonEvents(int Buttons, int Count, int X, int Y);
}
