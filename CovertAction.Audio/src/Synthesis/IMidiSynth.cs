using System;

namespace CovertAction.Audio.Synthesis;

/// <summary>
/// A General MIDI synth: the hardware sound-bank synth in the original. The
/// source of truth for the messages CovertAction sends is
/// <c>docs/ORIGINAL_MIDI.md</c>. Where a backend could not honor a message
/// exactly, the deviation is stated there, not left to the reader figuring
/// it out.
/// </summary>
public interface IMidiSynth : IDisposable
{
    /// <summary>Play a channel message (note on/off, program change, controller, etc.) packed little-endian as status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16.</summary>
    void PlayShortMessage(uint message);

    /// <summary>Play a System Exclusive message (F0 ... F7).</summary>
    void PlaySysex(ReadOnlySpan<byte> sysex);

    /// <summary>
    /// Pull the next interleaved 16-bit stereo samples. Real-time like any
    /// sound API, read at the hardware rate. Not deterministic by design —
    /// for exact playback capture, see each backend's notes.
    /// </summary>
    void Render(Span<short> interleavedStereo);
}
