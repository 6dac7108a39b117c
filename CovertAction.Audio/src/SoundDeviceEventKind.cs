namespace CovertAction.Audio;

/// <summary>
/// Categorizes one sound-device operation.
/// </summary>
public enum SoundDeviceEventKind
{
    /// <summary>
    /// Kinds cover OPL, MPU-401, Tandy chip, speaker and interrupt-timer operations.
    /// </summary>
    OplRegister,
    MidiByte,
    MpuCommand,
    ChipByte,
    SpeakerTone,
    SpeakerDivisor,
    SpeakerOn,
    SpeakerOff,
    TimerRate,
    TimerTick,
    TimerTickEnd,
}
