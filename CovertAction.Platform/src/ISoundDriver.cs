namespace CovertAction.Platform;

/// <summary>
/// The sound driver's entry points: PlaySound by effect code, with an optional parameter or a mode
/// and variant.
/// </summary>
public interface ISoundDriver
{
    /// <summary>
    /// This form plays the effect alone; the overloads below add a parameter or a mode and variant.
    /// </summary>
    void PlaySound(int effect);

    void PlaySound(int effect, int parameter);

    void PlaySound(int effect, int mode, int variant);
}
