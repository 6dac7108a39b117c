using System;

namespace CovertAction.Audio;

/// <summary>
/// A device that can produce interleaved 16-bit stereo samples via <see cref="Render"/>,
/// instead of submitting them to audio hardware. This is how playback tests capture
/// audio deterministically: submission is rate-throttled and depends on the device
/// clock, so no recorder could replay that; a synth renders exactly the samples asked
/// for.
/// </summary>
public interface ISoundSynth
{
    /// <summary>Writes the next samples into <paramref name="interleavedStereo"/> (left/right interleaved) and advances the device clock by them.</summary>
    void Render(Span<short> interleavedStereo);
}
