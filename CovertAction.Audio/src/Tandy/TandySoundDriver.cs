using CovertAction.Audio.Speaker;
using CovertAction.Audio.Synthesis;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Audio.Tandy;

/// <summary>
/// The Tandy sound driver (TSOUND.CA). It plays the speaker driver's commands, sounds and timer
/// (<see cref="IbmSoundDriver"/>), read from its own data segment in the speaker driver's layout, on tone
/// channel 0 of the SN76496 chip in place of the speaker: the speaker's divisor becomes the channel's period,
/// connecting the speaker the channel's full level and disconnecting it silence.
/// </summary>
/// <remarks>
/// The chip has no gate that holds a tone, so a pause keeps the channel's level and a resume gives it back.
/// </remarks>
public sealed class TandySoundDriver : ISoundProgram
{
    /// <summary>The chip's attenuation that silences a channel.</summary>
    private const int Silent = 15;

    private const int PauseCommand = 37;
    private const int ResumeCommand = 38;

    private readonly IbmSoundDriver _driver;
    private readonly ChipTone _tone;
    private readonly bool _fixSecondPause;
    private bool _paused;
    private int _heldAttenuation = Silent;

    /// <param name="segment">TSOUND.CA's data segment (<see cref="TandyDriverFile.Segment"/>).</param>
    /// <param name="chip">The chip the driver writes to.</param>
    /// <param name="timer">The interrupt timer the driver sets.</param>
    /// <param name="fixSecondPause">True fixes the original's second pause (<see cref="Play"/>).</param>
    public TandySoundDriver(byte[] segment, ISoundChip chip, ISoundTimer timer, bool fixSecondPause = false)
    {
        _tone = new ChipTone(chip);
        _driver = new IbmSoundDriver(SpeakerDriverFile.FromSegment(segment), _tone, timer);
        _fixSecondPause = fixSecondPause;
    }

    /// <summary>Creates the driver and the chip it writes to, wired together and driven by the clock.</summary>
    public static ClockedSoundDriver OnChip(byte[] segment, int sampleRate, IClock clock, bool fixSecondPause = false,
        Action<SoundDeviceEvent>? watch = null) =>
        new(sampleRate, clock, timer =>
        {
            var voice = new Sn76496Voice(sampleRate);
            return (new TandySoundDriver(segment, WatchedDevice.Chip(voice, watch), timer, fixSecondPause), voice);
        }, watch);

    public bool IsQuiet => _driver.IsQuiet;

    /// <summary>Silences all four channels, then starts as the speaker driver does.</summary>
    public void Start()
    {
        _tone.SilenceAll();
        _paused = false;
        _driver.Start();
    }

    public void Stop() => _driver.Stop();

    /// <summary>
    /// Carries out a command as the speaker driver does. A pause keeps the tone's level before silencing it,
    /// and the resume after it gives that level back.
    /// </summary>
    public bool Play(int command, int parameter, int variant)
    {
        if (command == PauseCommand)
        {
            // A second pause before the resume keeps the silence the first one left, so the resume
            // leaves the tone silent until its next note. Fixed, the second pause keeps the first one's
            // level.
            if (!(_paused && _fixSecondPause))
                _heldAttenuation = _tone.Attenuation;
            _paused = true;
        }

        bool started = _driver.Play(command, parameter, variant);

        // The speaker driver's resume connects the tone at full level; the level the pause kept
        // replaces it.
        if (command == ResumeCommand && _paused)
        {
            _paused = false;
            if (_tone.Attenuation != _heldAttenuation)
                _tone.SetAttenuation(_heldAttenuation);
        }

        return started;
    }

    public void TimerInterrupt() => _driver.TimerInterrupt();

    /// <summary>Tone channel 0 of the chip, standing where the speaker stands for the speaker driver.</summary>
    private sealed class ChipTone(ISoundChip chip) : ISpeaker
    {
        /// <summary>The channel's attenuation as last written.</summary>
        public int Attenuation { get; private set; } = Silent;

        /// <summary>Nothing: the chip's tone counters run freely, with no gate to restart.</summary>
        public void StartTone()
        {
        }

        /// <summary>
        /// The chip's tone is its clock over 32 periods, the speaker's the timer's clock over one divisor, and
        /// the chip's clock is three times the timer's, so the period is the divisor × 3 / 32, within the
        /// chip's ten bits.
        /// </summary>
        public void SetDivisor(ushort divisor)
        {
            int period = Math.Clamp(((divisor == 0 ? 0x10000 : divisor) * 3 + 16) / 32, 1, 0x3FF);
            // A latch byte with the low four bits, then a data byte with the high six.
            chip.Write((byte)(0x80 | (period & 0xF)));
            chip.Write((byte)(period >> 4));
        }

        public void Connect() => SetAttenuation(0);

        public void Disconnect() => SetAttenuation(Silent);

        public void SetAttenuation(int attenuation)
        {
            Attenuation = attenuation;
            chip.Write((byte)(0x90 | attenuation));
        }

        /// <summary>Silences the three tone channels and the noise channel.</summary>
        public void SilenceAll()
        {
            for (int channel = 0; channel < 4; channel++)
                chip.Write((byte)(0x90 | (channel << 5) | Silent));
            Attenuation = Silent;
        }
    }
}
