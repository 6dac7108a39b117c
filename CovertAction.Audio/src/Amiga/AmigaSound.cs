namespace CovertAction.Audio.Amiga;

/// <summary>
/// One of the Amiga's effects, read from its own sample data.
/// </summary>
/// <remarks>
/// An effect is two voices, one for the left channel and one for the right.
/// </remarks>
/// <param name="Priority">
/// The effect's priority, as the bank gives it.
/// </param>
/// <param name="Left">The voice played down the left channel.</param>
/// <param name="Right">The voice played down the right channel.</param>
public sealed record AmigaEffect(int Priority, AmigaSample Left, AmigaSample Right);

/// <summary>
/// One voice's worth of one of the Amiga's effects.
/// </summary>
/// <param name="Period">Paula's period number for this voice; the rate it runs at is <c>3546895 / Period</c> hertz.</param>
/// <param name="Repeats">
/// How many times the sample is played.  0 means it is played for as long as the effect is.
/// </param>
public sealed record AmigaSample(int Period, int Repeats, sbyte[] Data)
{
    /// <summary>True when the voice plays for as long as the effect does.</summary>
    public bool Endless => Repeats == 0;

    /// <summary>
    /// The passes after the first one, or 0 for a voice that is <see cref="Endless"/>.
    /// </summary>
    public int Passes => Endless ? 0 : Math.Max(Repeats - 1, 0);
}
