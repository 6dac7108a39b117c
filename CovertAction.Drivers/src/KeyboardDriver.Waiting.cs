using CovertAction.Platform;

namespace CovertAction.Drivers;

public sealed partial class KeyboardDriver
{
    /// <summary>
    /// True while a key waits, which is left in _waiting until ReadKeyRaw takes it. Like the
    /// clock's polling, every ask keeps the screen shown and the host pumped, since the game parts
    /// spin on NoKeyWaiting.
    /// </summary>
    private bool KeyWaiting()
    {
        if (_waiting is not null)
        {
            return true;
        }

        link.PresentIfChangedOrDue();
        link.Pump();
        if (!link.Host.Input.TryReadKey(out int key))
        {
            return false;
        }

        // A grey arrow walks as a keypad key when arrows walk, and a keypad key is a digit while
        // Num Lock is on.
        _waiting = HostKeys.ResolveKeypad(HostKeys.ResolveArrow(key, ArrowKeysWalk), _numLock);
        return true;
    }
}
