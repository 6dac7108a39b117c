namespace CovertAction.Audio.Tandy;

/// <summary>
/// The Tandy 1000 SN76496-family sound chip: three square-wave tone
/// channels and one noise channel, each with its own attenuator, written
/// one byte per command.
/// </summary>
public interface ISoundChip
{
    /// <summary>
    /// Port 0xC0: one command byte (bit 7 set is a command).
    /// </summary>
    void Write(byte value);
}
