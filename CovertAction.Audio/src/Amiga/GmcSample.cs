namespace CovertAction.Audio.Amiga;

/// <summary>
/// One instrument of a GMC tune.
/// </summary>
/// <param name="Data">Signed 8-bit PCM.</param>
/// <param name="Volume">The instrument's own level, out of 64.</param>
/// <param name="LoopLength">
/// The loop's length in bytes at the <em>end</em> of the sample.  Zero means the sample is played
/// once and then silence.
/// </param>
public sealed record GmcSample(sbyte[] Data, int Volume, int LoopLength)
{
    /// <summary>Where a loop begins, which is all of the sample for one that does not loop.</summary>
    public int LoopStart => Data.Length - LoopLength;

    /// <summary>True when the sample repeats over its loop rather than ending there.</summary>
    public bool Loops => LoopLength > 0;
}
