namespace CovertAction.Audio;

/// <summary>
/// Which part of playback a sound belongs to: music, effects, or both.
/// </summary>
public enum SoundRole
{
    /// <summary>
    /// Both marks a sound that music and effects alike use.
    /// </summary>
    Music,
    Effect,
    Both,
}
