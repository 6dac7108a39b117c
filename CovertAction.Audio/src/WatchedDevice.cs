using CovertAction.Audio.Adlib;
using CovertAction.Audio.Roland;
using CovertAction.Audio.Speaker;
using CovertAction.Audio.Tandy;

namespace CovertAction.Audio;

/// <summary>
/// Devices that pass every write on to the device behind them and report it to a watcher as a
/// <see cref="SoundDeviceEvent"/>. With no watcher the device itself is handed back.
/// </summary>
public static class WatchedDevice
{
    /// <summary>An FM chip whose register writes are reported; status reads are not.</summary>
    public static IOplChip Opl(IOplChip chip, Action<SoundDeviceEvent>? watch) =>
        watch is null ? chip : new WatchedOpl(chip, watch);

    /// <summary>An MPU-401 whose commands and data bytes are reported.</summary>
    public static IMpu401 Mpu(IMpu401 mpu, Action<SoundDeviceEvent>? watch) =>
        watch is null ? mpu : new WatchedMpu(mpu, watch);

    /// <summary>A speaker whose tone starts, divisors and gate changes are reported.</summary>
    public static ISpeaker Speaker(ISpeaker speaker, Action<SoundDeviceEvent>? watch) =>
        watch is null ? speaker : new WatchedSpeaker(speaker, watch);

    /// <summary>A Tandy sound chip whose command bytes are reported.</summary>
    public static ISoundChip Chip(ISoundChip chip, Action<SoundDeviceEvent>? watch) =>
        watch is null ? chip : new WatchedChip(chip, watch);

    private sealed class WatchedOpl(IOplChip chip, Action<SoundDeviceEvent> watch) : IOplChip
    {
        public void Write(int register, byte value)
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.OplRegister, register, value));
            chip.Write(register, value);
        }

        public byte ReadStatus() => chip.ReadStatus();
    }

    private sealed class WatchedMpu(IMpu401 mpu, Action<SoundDeviceEvent> watch) : IMpu401
    {
        public bool Command(byte command)
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.MpuCommand, command));
            return mpu.Command(command);
        }

        public void Send(byte value)
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.MidiByte, value));
            mpu.Send(value);
        }
    }

    private sealed class WatchedSpeaker(ISpeaker speaker, Action<SoundDeviceEvent> watch) : ISpeaker
    {
        public void StartTone()
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.SpeakerTone));
            speaker.StartTone();
        }

        public void SetDivisor(ushort divisor)
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.SpeakerDivisor, divisor));
            speaker.SetDivisor(divisor);
        }

        public void Connect()
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.SpeakerOn));
            speaker.Connect();
        }

        public void Disconnect()
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.SpeakerOff));
            speaker.Disconnect();
        }
    }

    private sealed class WatchedChip(ISoundChip chip, Action<SoundDeviceEvent> watch) : ISoundChip
    {
        public void Write(byte value)
        {
            watch(new SoundDeviceEvent(SoundDeviceEventKind.ChipByte, value));
            chip.Write(value);
        }
    }
}
