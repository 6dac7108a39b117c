namespace CovertAction.Audio.Speaker;

/// <summary>
/// The stock PIT-channel-2 PC speaker on port 0x61. The driver programs
/// channel 2 for a square wave and gates it through bit 0 (timer gate) and
/// bit 1 (speaker data); a host implementation drives an audio output from
/// that.
/// </summary>
public interface ISpeaker
{
    /// <summary>Start a tone on the speaker.</summary>
    void StartTone();

    /// <summary>Program PIT channel 2 with a 16-bit mode-3 (square wave) divisor.</summary>
    void SetDivisor(ushort divisor);

    /// <summary>Start the square wave: set bits 0 and 1 of the port.</summary>
    void Connect();

    /// <summary>Stop the square wave: clear bits 0 and 1 of the port.</summary>
    void Disconnect();
}
