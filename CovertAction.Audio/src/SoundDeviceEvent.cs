namespace CovertAction.Audio;

/// <summary>
/// One operation a sound driver made on its device or its timer, as a watcher sees it.
/// </summary>
/// <param name="Kind">What was done.</param>
/// <param name="Value">What was written: the OPL register, the MIDI or chip byte, the MPU command, the speaker's
/// or the timer's divisor; zero where the operation writes nothing.</param>
/// <param name="Data">The value written to the OPL register; zero for every other kind.</param>
public readonly record struct SoundDeviceEvent(SoundDeviceEventKind Kind, int Value = 0, int Data = 0);
