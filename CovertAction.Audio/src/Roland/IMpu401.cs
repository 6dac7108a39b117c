namespace CovertAction.Audio.Roland;

/// <summary>
/// The MPU-401 interface in UART mode: a command port and a data port.
/// A host implementation bridges this to a General MIDI synth; bytes the
/// driver sends through <see cref="Send"/> are offered to the synth.
/// Spec: AUDIO.md, DEVICES.md.
/// </summary>
public interface IMpu401
{
    /// <summary>
    /// Command port write. False when the interface does not acknowledge
    /// the command.
    /// </summary>
    bool Command(byte command);

    /// <summary>Data port write: one byte of the MIDI stream.</summary>
    void Send(byte value);
}
