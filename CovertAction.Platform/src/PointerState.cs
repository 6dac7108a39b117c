namespace CovertAction.Platform
{
    /// <summary>
    /// The pointer in the original's 320x200 address space: its position, whether
    /// it is inside the scene, and the buttons held.
    /// </summary>
    public readonly record struct PointerState(int X, int Y, bool Inside, int Buttons);

    /// <summary>
    /// The driver's per-button bookkeeping: how many presses or releases arrived
    /// since it was last asked, and where the last one was.
    /// </summary>
    public readonly record struct PointerPresses(int Count, int X, int Y);

    /// <summary>
    /// The pointer as the mouse driver's interface presents it: a position inside
    /// the scene, whether one is, and two destructively consumed counters of
    /// button events.
    /// </summary>
    public interface IPointer
    {
        PointerState State { get; }
        /// <summary>
        /// Reading resets the count, so a button's events reach only the first caller to take them.
        /// </summary>
        PointerPresses TakePresses(int button);
        PointerPresses TakeReleases(int button);
    }
}
