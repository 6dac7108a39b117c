using CovertAction.Audio.Roland;

namespace CovertAction.Audio.Synthesis;

/// <summary>An MPU-401 in UART mode that plays its own notes.</summary>
public sealed class MidiPort(
    IMidiSynth synth      // Where the notes go.
) : IMpu401, ISoundSynth
{
    private readonly MidiStream _stream = new(synth);

    /// <inheritdoc/>
    public bool Command(byte command) => true;

    /// <inheritdoc/>
    public void Send(byte value) => _stream.Add(value);

    /// <inheritdoc/>
    public void Render(Span<short> interleavedStereo) => synth.Render(interleavedStereo);
}
