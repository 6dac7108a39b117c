namespace CovertAction.Audio.Amiga;

/// <summary>
/// The sound bank the Amiga player keeps resident for one part of the
/// game. Spec: AMIGA_SOUND.md.
/// </summary>
public enum AmigaBank
{
    /// <summary>
    /// Each value names the part of the game whose bank stays resident.
    /// </summary>
    Game,

    Tac,

    Code,

    Bug,

    Chase,
}
