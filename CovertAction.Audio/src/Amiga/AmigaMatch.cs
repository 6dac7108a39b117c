namespace CovertAction.Audio.Amiga;

/// <summary>
/// The number d0 a sound lookup routine returns — 0 exact match,
/// 1 probable match, 2 no match. Spec: AMIGA_SOUND.md (Sound lines).
/// </summary>
public enum AmigaMatch
{
    /// <summary>d0 = 0: exact match.</summary>
    Matched,

    /// <summary>d0 = 1: probable match.</summary>
    Probable,

    /// <summary>d0 = 2: no match.</summary>
    None,
}
