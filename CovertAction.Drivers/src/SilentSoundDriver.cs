using CovertAction.Platform;

namespace CovertAction.Drivers;

/// <summary>
/// Plays nothing: for running the game without a sound card.
/// </summary>
public sealed class SilentSoundDriver : ISoundDriver
{
    /// <summary>
    /// All three overloads ignore their arguments and return at once.
    /// </summary>
    public void PlaySound(int effect) { }
    public void PlaySound(int effect, int parameter) { }
    public void PlaySound(int effect, int mode, int variant) { }
}
