namespace CovertAction.Platform;

/// <summary>
/// The pointer the game reads: its state and the button presses and releases since the last take.
/// </summary>
public interface IPointer
{
    PointerState State { get; }

    // 0 = left, 1 = right.
    PointerPresses TakePresses(int button);

    /// <summary>
    /// Uses the same button numbering as TakePresses: 0 left, 1 right.
    /// </summary>
    PointerPresses TakeReleases(int button);
}
