using System.Runtime.InteropServices;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Audio.Adlib;

/// <summary>
/// The port of the AdLib sound driver. It keeps the original's voices, tunes, instruments, engine,
/// airplane and gunfire behavior, while the writes to the chip go through <see cref="IOplChip"/>.
/// </summary>
public sealed class AdlibSoundDriver : ISoundProgram
{
    /// <summary>The divisor of the slow timer rate, about 61 Hz.</summary>
    public const int SlowDivisor = 19600;

    /// <summary>The divisor while noise is sounding, 300 Hz.</summary>
    public const int FastDivisor = 3976;

    /// <summary>The number of commands <see cref="Play"/> takes, 0 through 46.</summary>
    private const int Commands = 47;

    /// <summary>The number of tune voices, which are also the channels 0 through 6.</summary>
    private const int Voices = 7;

    /// <summary>The fast timer ticks the driver on every fifth interrupt.</summary>
    private const int InterruptsPerFastTick = 5;

    /// <summary>The countdown the slow timer starts from.</summary>
    private const int SlowInterruptsPerBiosTick = 3;

    /// <summary>The number of status reads while waiting for the card's timer.</summary>
    private const int DetectionReads = 200;

    private const ushort Ending = 1928;
    private const int Car1Engine = 18;
    private const int Car2Engine = 11;
    private const int PlaneEngine = 25;
    private const int PlaneWhine = 41;
    private const byte SingleShots = 33;
    private const byte Barrage = 47;
    /// <summary>
    /// Channels 7 and 8 lie past the seven tune voices, so the engine never shares a channel with a
    /// tune.
    /// </summary>
    private const int EngineChannel = 8;
    private const int WhineChannel = 7;
    private const ushort TakeOffFrequency = 8176;
    private const ushort LandedFrequency = 7584;
    private const ushort WhineFrequency = 6789;
    /// <summary>
    /// One above LandedFrequency, so a landing glide at gear 0 ends with the engine keyed off.
    /// </summary>
    private const ushort StopBelowFrequency = 7585;
    private const short GlideStep = 4;
    private const int GearFrequencies = 8853;
    private const ushort Shot = 3864;
    /// <summary>
    /// Shot + 1 is the length byte of the shot tune's first entry, because a note's length sits one
    /// byte after the note. A write here changes that entry's length for every later read, and the
    /// change outlasts Stop and Reset.
    /// </summary>
    private const ushort ShotLength = 3865;
    private const ushort ShotFollowUp = 4806;
    private const ushort Rhythm = 4914;
    private const int RhythmVariants = 8965;
    private const int SparsePatterns = 8869;
    private const int HeavyPatterns = 8885;
    private const int NoiseRandomSeed = 8230;
    private const int GunfireRandomSeed = 8835;
    private const int DeepTremoloFlag = 8258;
    private const int DeepVibratoFlag = 8259;
    private const int NoteSelectFlag = 8260;

    private readonly AdlibDriverFile _file;
    private readonly IOplChip _chip;
    private readonly ISoundTimer _timer;

    /// <summary>The driver's copy of what has been written to the chip, since reading a register back means nothing.</summary>
    private readonly byte[] _registers = new byte[256];

    /// <summary>The noise each of the nine channels makes while a note sounds on it.</summary>
    private readonly NoiseSweep[] _channelNoise = Enumerable.Range(0, 9)
        .Select(_ => new NoiseSweep(0, 0, 0, 0)).ToArray();

    private readonly Voice[] _voices = Enumerable.Range(0, Voices).Select(_ => new Voice()).ToArray();
    private readonly NoiseVoice _noiseA = new();
    private readonly NoiseVoice _noiseB = new();

    /// <summary>The options the driver file carries.</summary>
    private readonly bool _deepTremolo;
    private readonly bool _deepVibrato;
    private readonly bool _noteSelect;

    private int _channel;
    private bool _running;
    private TimerMode _timerMode;
    private bool _handlerSaved;
    private byte _countdown;
    private ushort _tickCount;
    private ushort _noiseRandom;

    private Engine _engine;
    private bool _car1Command;
    private byte _gear;
    private byte _gearCar1;
    private byte _gearCar2;
    private short _glideStep;
    private ushort _engineFrequency;
    private ushort _whineFrequency;
    private ushort _targetFrequency;
    private bool _plane;
    private byte _pausedNoiseA;
    private byte _pausedNoiseB;

    private bool _gunfireOn;
    private ushort _gunfireLevel;
    private ushort _gunfireIntensity;
    private ushort _previousLevel;
    private ushort _beat;
    private ushort _beatLength;
    private ushort _gunfireRandom;

    private enum Engine { None, Car1, Car2 }

    public AdlibSoundDriver(AdlibDriverFile file, IOplChip chip, ISoundTimer timer)
    {
        _file = file;
        _chip = chip;
        _timer = timer;
        // These are read once here. Later writes to the file at these offsets don't reach the
        // driver.
        _deepTremolo = file.Byte(DeepTremoloFlag) != 0;
        _deepVibrato = file.Byte(DeepVibratoFlag) != 0;
        _noteSelect = file.Byte(NoteSelectFlag) != 0;
        _noiseRandom = file.Word(NoiseRandomSeed);
        _gunfireRandom = file.Word(GunfireRandomSeed);
    }

    /// <summary>Creates the driver and the generator it writes to, wired together and driven by the clock.</summary>
    public static ClockedSoundDriver OnOpl(AdlibDriverFile file, int sampleRate, IClock clock,
        Action<SoundDeviceEvent>? watch = null) =>
        new(sampleRate, clock, timer =>
        {
            var synth = new Synthesis.OplSynth(sampleRate);
            return (new AdlibSoundDriver(file, WatchedDevice.Opl(synth, watch), timer), synth);
        }, watch);

    public bool CardDetected { get; private set; }

    public int ReadTickCount() => _tickCount;

    /// <summary>
    /// The engine on channels 7 and 8 is not counted, so a running engine still reads as quiet.
    /// </summary>
    public bool IsQuiet =>
        _voices.All(v => v.Ticks == 0) && _noiseA.Ticks == 0 && _noiseB.Ticks == 0;

    /// <summary>
    /// Sets the slow timer rate on the first start, asks the card whether it is there, and resets the
    /// driver.
    /// </summary>
    public void Start()
    {
        // Only the first Start, or the first after Stop, sets the rate. A later Start keeps the
        // current rate, fast included.
        if (!_handlerSaved)
        {
            _handlerSaved = true;
            // None comes first, since UseSlowTimer returns early when the mode already reads slow.
            _timerMode = TimerMode.None;
            UseSlowTimer();
        }

        // The card check: the timers reset, timer 1 started, and its expiry awaited.
        Write(0x04, 0x60);
        Write(0x04, 0x80);
        var beforeStatus = _chip.ReadStatus();
        Write(0x02, 0xff);
        Write(0x04, 0x21);
        var afterStatus = 0;
        // The reads give timer 1 time to expire. Only the last one counts.
        for (var i = 0; i < DetectionReads; i++) afterStatus = _chip.ReadStatus();
        // The timers are masked and the flags cleared again, so no timer is left running.
        Write(0x04, 0x60);
        Write(0x04, 0x80);
        // C0h is the IRQ and timer 1 flags. The card answers only if they were clear before the
        // start and set after it.
        CardDetected = (afterStatus & 0xe0) == 0xc0 && (beforeStatus & 0xe0) == 0;

        // Reset runs whether or not the card answered.
        Reset();
    }

    /// <summary>Stops everything and restores the BIOS rate.</summary>
    public void Stop()
    {
        StopAll();
        // A divisor of 0 counts as 65536 on the PC timer, about 18.2 Hz.
        _timer.SetInterruptDivisor(0);
        _timerMode = TimerMode.None;
        _handlerSaved = false;
    }

    /// <summary>The result is always false.</summary>
    public bool Play(int command, int parameter, int variant)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(command);
        // Commands 47 and up are ignored. Commands 22, 24 and 25 start nothing either.
        if (command >= Commands) return false;
        Carry(command, (ushort)parameter, (ushort)variant);
        return false;
    }

    /// <summary>The tunes a command starts, each with the voice it runs in; null for a command that starts none.</summary>
    private static (int Voice, ushort Tune)[]? TunesOf(int command) => command switch
    {
        2 => Song(1946, 2072, 2254, 2568, 2710, 2870, 3026),
        39 => Song(6782, 6896, 7010, 7202, 7324, 7456, 7588),
        40 => Song(7720, 7756, 7792, 7818, 1940, 1942, 1944),
        41 => Song(3114, 3326, 3404, 3468, 3512, 3662, 1936),
        42 => Song(5010, 5112, 5204, 5284, 5342, 5388, 1938),
        43 => Song(5434, 5506, 5684, 5940, 6064, 6380, 6606),
        3 => new[] { (3, (ushort)7842) },
        4 => new[] { (4, (ushort)7856) },
        5 => new[] { (3, (ushort)7884) },
        6 => new[] { (3, (ushort)7870) },
        7 => new[] { (5, (ushort)7962) },
        8 => new[] { (6, (ushort)7970) },
        9 => new[] { (3, (ushort)7892) },
        10 => new[] { (3, (ushort)8214) },
        11 => new[] { (3, (ushort)8016) },
        12 => new[] { (3, (ushort)8024) },
        13 => new[] { (4, (ushort)7902) },
        14 => new[] { (4, (ushort)7910) },
        15 => new[] { (4, (ushort)8036) },
        16 => new[] { (3, (ushort)8044) },
        17 => new[] { (3, (ushort)8056) },
        18 => new[] { (4, (ushort)7918) },
        19 => new[] { (5, (ushort)7978) },
        20 => new[] { (5, (ushort)7986) },
        21 => new[] { (5, (ushort)8068) },
        23 => new[] { (4, (ushort)7938) },
        28 => new[] { (3, (ushort)8076) },
        29 => new[] { (3, (ushort)7996) },
        30 => new[] { (4, (ushort)8086) },
        31 => new[] { (3, (ushort)8098) },
        32 => new[] { (4, (ushort)8206), (3, (ushort)8206) },
        33 => new[] { (3, (ushort)8110) },
        34 => new[] { (4, (ushort)8118) },
        45 => new[] { (4, (ushort)8126) },
        46 => new[] { (4, (ushort)8170) },
        _ => null
    };

    /// <summary>
    /// A tune's place in the list is its voice, so the first goes to voice 0.
    /// </summary>
    private static (int Voice, ushort Tune)[] Song(params ushort[] tunes) =>
        tunes.Select((tune, voice) => (voice, tune)).ToArray();

    /// <summary>Carries out one of the commands.</summary>
    private void Carry(int command, ushort parameter, ushort variant)
    {
        switch (command)
        {
            case 0:
                StopAll();
                break;
            case 1:
                EndTunes();
                break;
            case 26:
                SetEngineGear(car1: true, parameter);
                break;
            case 27:
                SetEngineGear(car1: false, parameter);
                break;
            case 35:
                TakeOff();
                break;
            case 36:
                Land();
                break;
            case 37:
                Pause();
                break;
            case 38:
                Resume();
                break;
            case 44:
                StartGunfire(parameter, variant);
                break;
            default:
                foreach (var (voice, tune) in TunesOf(command) ?? [])
                    StartVoice(_voices[voice], tune, following: 0);
                break;
        }
    }

    /// <summary>A new tune sets every aspect of the voice it runs in back to its default.</summary>
    private static void StartVoice(Voice voice, ushort tune, ushort following)
    {
        // Volume, instrument, note and the release and slide countdowns carry over. A tune sets
        // its own with events.
        voice.Bend = 0;
        voice.SlidePeriod = 255;
        voice.VolumeStep = 0;
        voice.Detune = 0;
        voice.Start = voice.Position = voice.InnerStart = voice.OuterStart = tune;
        voice.InnerRepeats = voice.OuterRepeats = 0;
        voice.EarlyRelease = 0;
        voice.FollowingTune = following;
        // One tick, so the first note is read on the next tick.
        voice.Ticks = 1;
    }

    /// <summary>Moves every voice to the ending tune.</summary>
    private void EndTunes()
    {
        // Only the position moves, so each voice finishes its current note and reads its next from
        // the ending tune.
        foreach (var voice in _voices)
            voice.Position = Ending;
    }

    /// <summary>Stops the engine and everything playing.</summary>
    private void StopAll()
    {
        _engine = Engine.None;
        _gearCar1 = _gearCar2 = _gear = 0;
        Reset();
    }

    /// <summary>The reset done on starting and on stopping: the gunfire, every voice, the noise, and then
    /// the chip (every register zeroed, then 20 written to register 01, which enables wave selection).</summary>
    private void Reset()
    {
        // _gunfireOn stays set, and with a zero level the next tick calls StopGunfire.
        _gunfireIntensity = _previousLevel = _gunfireLevel = 0;
        foreach (var voice in _voices)
            voice.Ticks = voice.Bend = voice.VolumeStep = 0;
        foreach (var noise in new[] { _noiseA, _noiseB })
        {
            // With both noise counts at 0, the next tick drops back to the slow rate.
            noise.Ticks = 0;
            noise.Frequency = noise.Step = noise.Mask = 0;
        }
        // Reset also ends a Pause.
        _running = true;
        for (var register = 0xff; register > 0; register--)
            Write(register, 0);
        Write(0x01, 0x20);
    }

    /// <summary>Writes a register and remembers what was written, since the reads back mean nothing.</summary>
    private void Write(int register, int value)
    {
        _registers[register] = (byte)value;
        _chip.Write(register, (byte)value);
    }

    /// <summary>
    /// The driver's timer handler. On its slow rate it ticks every time; on its fast rate it takes the
    /// noise every time and ticks on the fifth.
    /// </summary>
    public void TimerInterrupt()
    {
        switch (_timerMode)
        {
            case TimerMode.Slow:
                Tick();
                if (--_countdown != 0) break;
                _countdown = SlowInterruptsPerBiosTick;
                break;
            case TimerMode.Fast:
                NoiseStep();
                // Five interrupts at about 300 Hz make one tick at about 60 Hz, close to the slow
                // rate, so tempos hold across the switch.
                if (--_countdown != 0) break;
                _countdown = InterruptsPerFastTick;
                Tick();
                break;
        }
    }

    private void UseSlowTimer()
    {
        if (_timerMode == TimerMode.Slow) return;
        _timerMode = TimerMode.Slow;
        _countdown = SlowInterruptsPerBiosTick;
        _timer.SetInterruptDivisor(SlowDivisor);
    }

    private void UseFastTimer()
    {
        if (_timerMode == TimerMode.Fast) return;
        // The countdown carries over from the slow rate, so the first fast tick can come after
        // fewer than five interrupts.
        _timerMode = TimerMode.Fast;
        _timer.SetInterruptDivisor(FastDivisor);
    }

    /// <summary>
    /// Shakes the frequency of each sounding noise by a new random value.
    /// </summary>
    private void NoiseStep()
    {
        // Worked: from 0, adding 9248h gives 9248h, and rotating right by 3 gives 1249h.
        _noiseRandom = RotateRight(unchecked((ushort)(_noiseRandom + 0x9248)), 3);

        // Noise A adds the inverted value and noise B the value itself, each within its mask. A
        // mask of 0Fh adds 0 to 15.
        if (_noiseA.Ticks != 0)
            SetNoiseFrequency(_noiseA.Channel, (ushort)((~_noiseRandom & _noiseA.Mask) + _noiseA.Frequency));
        if (_noiseB.Ticks != 0)
            SetNoiseFrequency(_noiseB.Channel, (ushort)((_noiseRandom & _noiseB.Mask) + _noiseB.Frequency));
    }

    private static ushort RotateRight(ushort value, int count) =>
        (ushort)((value >> count) | (value << (16 - count)));

    /// <summary>
    /// The low eight bits, then the high bits with the keyed-on bit, 20h.
    /// </summary>
    private void SetNoiseFrequency(int channel, ushort frequency)
    {
        Write(0xa0 + channel, frequency & 0xff);
        Write(0xb0 + channel, (frequency >> 8) | 0x20);
    }

    /// <summary>
    /// It returns at once while paused; otherwise it takes the gunfire, the engine's glide, then every
    /// voice, drops back to the slow rate once both noises are done, and else steps the noises and
    /// silences a channel whose noise ran out.
    /// </summary>
    private void Tick()
    {
        if (!_running) return;
        _tickCount++;

        // Gunfire runs before the voices, so a voice it starts with Ticks 1 reads its first note
        // in this same tick.
        if (_gunfireOn)
            GunfireTick();
        if (_glideStep != 0)
            EngineGlide();

        VoicesTick();

        if (_noiseA.Ticks == 0 && _noiseB.Ticks == 0)
        {
            UseSlowTimer();
            return;
        }

        if (_noiseA.Ticks != 0)
        {
            // Step wraps in 16 bits, so FFFCh lowers the sweep by 4 per tick. NoiseStep's shake
            // rides on this base.
            _noiseA.Frequency += _noiseA.Step;
            // A channel the other noise still sounds on stays keyed.
            if (--_noiseA.Ticks == 0 && (_noiseB.Ticks == 0 || _noiseA.Channel != _noiseB.Channel))
                SilenceChannel(_noiseA.Channel);
        }
        if (_noiseB.Ticks != 0)
        {
            _noiseB.Frequency += _noiseB.Step;
            // A channel the other noise still sounds on stays keyed.
            if (--_noiseB.Ticks == 0 && (_noiseA.Ticks == 0 || _noiseB.Channel != _noiseA.Channel))
                SilenceChannel(_noiseB.Channel);
        }
    }

    /// <summary>Zeroes a channel's frequency registers, the keyed-on bit with them.</summary>
    private void SilenceChannel(int channel)
    {
        Write((byte)(0xa0 + channel), 0);
        Write((byte)(0xb0 + channel), 0);
    }

    /// <summary>Ticks every voice, each on its own channel.</summary>
    private void VoicesTick()
    {
        // Every chip helper writes to _channel, so the voices rely on it counting 0 to 6 in their
        // order here.
        _channel = 0;
        foreach (var voice in _voices)
            VoiceTick(voice);
    }

    private void VoiceTick(Voice voice)
    {
        if (voice.Ticks != 0)
        {
            // The key-off comes before the next note. With EarlyRelease 0 both counts end in one
            // tick, so the chip sees key off and then key on, which restarts the envelope.
            if (voice.ReleaseCountdown != 0 && --voice.ReleaseCountdown == 0)
                KeyOff();
            if (--voice.Ticks == 0)
                NextNote(voice);
        }
        // The bend applies every tick, after the note ends too. The byte is signed, so FEh lowers
        // the pitch by 2 per tick.
        if (voice.Bend != 0)
            BendPitch((sbyte)voice.Bend);
        if (voice.SlideCountdown != 0 && --voice.SlideCountdown == 0)
        {
            voice.SlideCountdown = voice.SlidePeriod;
            if (voice.VolumeStep != 0)
            {
                // VolumeStep wraps, so FFh lowers the volume by one each period. SetVolume keeps
                // only the low six bits.
                voice.Volume += voice.VolumeStep;
                SetVolume(voice.Volume);
            }
        }
        // Counted even for an idle voice, so voice i always addresses channel i.
        _channel++;
    }

    private void NextNote(Voice voice)
    {
        // Events are taken before the note. A tune must hold a note or rest between its events and
        // its End, or this loop never ends.
        while (_file.Byte(voice.Position) >= 0xf7)
            TuneEventAt(voice);

        voice.Note = _file.Byte(voice.Position);
        voice.Ticks = _file.Byte(voice.Position + 1);
        voice.Position = (ushort)(voice.Position + 2);

        // Note 0 is a rest for its length. Length 0 leaves Ticks at 0, so the voice reads nothing
        // further until StartVoice.
        if (voice.Note == 0 || voice.Ticks == 0)
        {
            KeyOff();
            return;
        }
        // Worked: length 12 with EarlyRelease 3 keys off after 9 ticks, leaving 3 ticks of
        // release. Equal values give 0, which never counts down. A larger EarlyRelease wraps, so
        // no release comes before the next note.
        voice.ReleaseCountdown = (byte)(voice.Ticks - voice.EarlyRelease);
        StartNote(voice.Note, voice.Volume, (sbyte)voice.Detune);
    }

    /// <summary>
    /// Carries out the event at a voice's position. None of them spends a tick.
    /// </summary>
    private void TuneEventAt(Voice voice)
    {
        var position = voice.Position;
        var parameter = _file.Byte(position + 1);
        switch ((TuneEvent)_file.Byte(position))
        {
            case TuneEvent.Detune:
                voice.Detune = parameter;
                voice.Position = (ushort)(position + 2);
                break;
            case TuneEvent.VolumeSlide:
                voice.SlidePeriod = parameter;
                voice.VolumeStep = _file.Byte(position + 2);
                voice.Position = (ushort)(position + 3);
                // The slide check follows in this same VoiceTick, so the first step comes right
                // after the note is read.
                voice.SlideCountdown = 1;
                break;
            case TuneEvent.Volume:
                voice.Volume = parameter;
                voice.Position = (ushort)(position + 2);
                SetVolume(voice.Volume);
                break;
            case TuneEvent.Bend:
                voice.Bend = parameter;
                voice.Position = (ushort)(position + 2);
                break;
            case TuneEvent.EarlyRelease:
                voice.EarlyRelease = parameter;
                voice.Position = (ushort)(position + 2);
                break;
            case TuneEvent.Instrument:
                voice.Instrument = parameter;
                voice.Position = (ushort)(position + 2);
                SetInstrument(voice.Instrument);
                break;
            case TuneEvent.End:
                // The tune starts over, or the following tune takes its place.
                if (voice.FollowingTune == 0)
                {
                    voice.Position = voice.Start;
                    break;
                }
                // FollowingTune is kept, so when the following tune ends it restarts itself. Voice
                // 1's barrage plays Shot once, then loops ShotFollowUp.
                voice.Start = voice.Position = voice.InnerStart = voice.OuterStart = voice.FollowingTune;
                break;
            case TuneEvent.OuterRepeat:
                OuterRepeat(voice, parameter);
                break;
            case TuneEvent.InnerRepeat:
                InnerRepeat(voice, parameter);
                break;
        }
    }

    private static void InnerRepeat(Voice voice, byte count)
    {
        if (voice.InnerRepeats == 0)
        {
            if (count == 0)
            {
                voice.Position = (ushort)(voice.Position + 2);
                // Once past the marker, the next inner section starts just after it, so sections
                // chain.
                voice.InnerStart = voice.Position;
                voice.InnerRepeats = 0;
                return;
            }
            // The count is taken as signed. A count of 2 plays the section three times in all: the
            // first pass, then two jumps back. Counts 80h to FFh sign-extend, so FFh gives 65535.
            voice.InnerRepeats = (ushort)(sbyte)count;
            voice.Position = voice.InnerStart;
        }
        else if (--voice.InnerRepeats == 0)
        {
            voice.Position = (ushort)(voice.Position + 2);
            voice.InnerStart = voice.Position;
        }
        else
        {
            voice.Position = voice.InnerStart;
        }
    }

    private static void OuterRepeat(Voice voice, byte count)
    {
        if (voice.OuterRepeats == 0)
        {
            if (count == 0)
            {
                voice.Position = (ushort)(voice.Position + 2);
                // Passing an outer marker restarts both sections after it, so an inner section
                // never reaches back across it.
                voice.InnerStart = voice.OuterStart = voice.Position;
                voice.InnerRepeats = voice.OuterRepeats = 0;
                return;
            }
            voice.OuterRepeats = (ushort)(sbyte)count;
            voice.Position = voice.OuterStart;
        }
        else if (--voice.OuterRepeats == 0)
        {
            voice.Position = (ushort)(voice.Position + 2);
            voice.InnerStart = voice.OuterStart = voice.Position;
        }
        else
        {
            voice.Position = voice.OuterStart;
        }
    }

    /// <summary>
    /// The channel's noise in the first free noise voice, else the second, with the fast timer; then the
    /// note, the volume and the keyed-on bit.
    /// </summary>
    private void StartNote(byte note, byte volume, sbyte detune)
    {
        var noise = _channelNoise[_channel];
        if (noise.Ticks != 0)
        {
            // If both noise voices are busy, noise B is taken over.
            var free = _noiseA.Ticks == 0 ? _noiseA : _noiseB;
            free.Channel = (byte)_channel;
            free.Ticks = noise.Ticks;
            free.Mask = noise.Mask;
            free.Frequency = noise.Frequency;
            free.Step = noise.Step;
            // While this noise runs, NoiseStep rewrites the channel's frequency from the noise's
            // own frequency on every interrupt. The pitch set below holds only until then.
            UseFastTimer();
        }

        SetNote(note, detune);
        SetVolume(volume);
        // Keyed on last, after pitch and volume, using the register copy SetNote just filled.
        Write(0xb0 + _channel, _registers[0xb0 + _channel] | 0x20);
    }

    private void SetNote(byte note, sbyte detune)
    {
        var frequency = (ushort)(detune + _file.NoteFrequency(note % 12));
        Write(0xa0 + _channel, frequency & 0xff);
        Write(0xb0 + _channel,
            (_registers[0xb0 + _channel] & 0x20) | (byte)(((note / 12) << 2) | (frequency >> 8)));
    }

    /// <summary>The carrier's attenuation is 3Fh minus the volume, the key-scale bits kept.</summary>
    private void SetVolume(byte volume)
    {
        var register = 0x40 + _file.OperatorOffset(_channel, true);
        // Worked: volume 40 (28h) gives attenuation 23 (17h).
        Write(register, (_registers[register] & 0xc0) | (0x3f - (volume & 0x3f)));
    }

    private void BendPitch(sbyte bend)
    {
        var low = 0xa0 + _channel;
        var high = low + 0x10;
        // The bend works on the 13-bit block and F-number value, so a bend past the 10-bit
        // F-number carries into the block bits. The 1Fh mask drops the keyed-on bit, and the write
        // puts it back.
        var frequency = (short)((((_registers[high] & 0x1f) << 8) + _registers[low] + bend) & 0x1fff);
        Write(low, frequency & 0xff);
        Write(high, (_registers[high] & 0x20) | (frequency >> 8));
    }

    /// <summary>
    /// Clears the channel's keyed-on bit.
    /// </summary>
    private void KeyOff()
    {
        var register = 0xb0 + _channel;
        Write(register, _registers[register] & ~0x20);
    }

    /// <summary>
    /// Keys the channel off and writes the instrument's two operators and its noise.
    /// </summary>
    private void SetInstrument(int number)
    {
        KeyOff();

        var instrument = _file.Instrument(number);
        WriteOperator(instrument.Modulator, carrier: false);
        // The table has nine entries, so channels 7 and 8 take instruments too. The noise starts
        // with the channel's next note.
        _channelNoise[_channel] = instrument.Noise;
        WriteOperator(instrument.Carrier, carrier: true);
    }

    private void WriteOperator(AdlibOperator op, bool carrier)
    {
        var offset = _file.OperatorOffset(_channel, carrier);
        // BDh and 08h are chip-wide and are rewritten with every operator. BDh keeps its low six
        // bits.
        Write(0xbd, _registers[0xbd] & 0x3f
            | (_deepTremolo ? 0x80 : 0) | (_deepVibrato ? 0x40 : 0));
        Write(0x08, _noteSelect ? 0x40 : 0);
        Write(0x40 + offset,
            (0x3f - (op.Level & 0x3f)) | (op.KeyScaleLevel << 6));
        // Both operators write C0h. The carrier is written last, so its feedback and connection
        // stay.
        Write(0xc0 + _channel,
            (op.Feedback << 1) | (op.FrequencyModulation == 0 ? 1 : 0));
        Write(0x60 + offset, (op.Attack << 4) | (op.Decay & 0x0f));
        Write(0x80 + offset, (op.Sustain << 4) | (op.Release & 0x0f));
        Write(0x20 + offset,
            (op.Tremolo != 0 ? 0x80 : 0) | (op.Vibrato != 0 ? 0x40 : 0)
            | (op.Sustained != 0 ? 0x20 : 0) | (op.KeyScaleRate != 0 ? 0x10 : 0)
            | (op.Multiple & 0x0f));
        Write(0xe0 + offset, op.Waveform & 0x03);
    }

    /// <summary>The two noises and the ticks stop, then 3Fh on registers 43h to 45h, 4Bh to 4Dh, and 53h to 55h.</summary>
    private void Pause()
    {
        _pausedNoiseA = _noiseA.Ticks;
        _pausedNoiseB = _noiseB.Ticks;
        _noiseA.Ticks = 0;
        _noiseB.Ticks = 0;
        // The timer rate is left as it is. With both noise counts at 0, NoiseStep writes nothing
        // while paused.
        _running = false;

        // These nine are the carrier operators of channels 0 to 8. ORing in 3Fh gives full
        // attenuation and keeps the key-scale bits, so notes stay keyed on but silent.
        foreach (var register in new[] { 0x43, 0x44, 0x45, 0x4b, 0x4c, 0x4d, 0x53, 0x54, 0x55 })
            Write(register, _registers[register] | 0x3f);
    }

    /// <summary>The seven tune voices' volumes back, 28h on 54h and 3Eh on 55h, then the noises and the ticks.</summary>
    private void Resume()
    {
        foreach (var (register, voice) in new[] { (0x43, 0), (0x44, 1), (0x45, 2), (0x4b, 3), (0x4c, 4), (0x4d, 5), (0x53, 6) })
            SetCarrierLevel(register, _voices[voice].Volume);
        // 28h and 3Eh give attenuations 17h and 01h, the levels SetEngineInstruments writes for
        // the whine and the car engine.
        SetCarrierLevel(0x54, 0x28);
        SetCarrierLevel(0x55, 0x3e);

        _noiseA.Ticks = _pausedNoiseA;
        _noiseB.Ticks = _pausedNoiseB;
        if (_noiseA.Ticks != 0 || _noiseB.Ticks != 0)
            UseFastTimer();
        _running = true;
    }

    private void SetCarrierLevel(int register, byte volume) =>
        Write(register, (_registers[register] & 0xc0) | (volume ^ 0x3f));

    /// <summary>
    /// Sets the gear of car 1 or car 2, and then either starts the engine or glides to the gear's
    /// frequency.
    /// </summary>
    private void SetEngineGear(bool car1, ushort gear)
    {
        var commanded = car1 ? Engine.Car1 : Engine.Car2;
        _car1Command = car1;
        var low = (byte)gear;

        void StartEngine()
        {
            // Gear 0 with no engine sounding starts nothing.
            if (low == 0) return;
            _engine = _car1Command ? Engine.Car1 : Engine.Car2;
            SetEngineInstruments();
            SetCarGear(low);
            GlideTo(gear);
        }

        if (_engine == Engine.None)
        {
            StartEngine();
            return;
        }
        if (_engine == commanded)
        {
            SetCarGear(low);
            if (_gear == 0)
                StartEngine();
            else
                GlideTo(gear);
            return;
        }

        EngineKeyOff();
        _engine = commanded;
        // This is the newly commanded car's last gear. SetEngineInstruments starts from its
        // frequency, and GlideTo then moves toward the new gear.
        _gear = car1 ? _gearCar1 : _gearCar2;
        if ((_gear | low) == 0)
        {
            // Both gears are at rest, so there is nothing to play.
            StartEngine();
            return;
        }
        SetEngineInstruments();
        SetCarGear(low);
        GlideTo(gear);
        _running = true;
    }

    private void SetCarGear(byte gear)
    {
        if (_car1Command) _gearCar1 = gear; else _gearCar2 = gear;
    }

    private void GlideTo(ushort gear)
    {
        // Two bytes per gear: gear 3 reads the word at 8853 + 6 = 8859.
        _targetFrequency = _file.Word(GearFrequencies + (unchecked((ushort)(gear * 2))) & 0xffff);
        ChooseGlide();
        _gear = (byte)gear;
    }

    /// <summary>The engine and whine instruments on channels 8 and 7 when flying, else the car's engine on
    /// channel 8, then the engine at its gear's frequency and the whine at a fixed one.</summary>
    private void SetEngineInstruments()
    {
        _channel = EngineChannel;
        if (_plane)
        {
            SetInstrument(PlaneEngine);
            _channel = WhineChannel;
            SetInstrument(PlaneWhine);
        }
        else
        {
            SetInstrument(_engine == Engine.Car1 ? Car1Engine : Car2Engine);
        }

        // This uses the gear from before the command. With _gear 0 the engine begins at the first
        // word and glides up.
        _engineFrequency = _file.Word(GearFrequencies + 2 * _gear);
        // The engine carrier's level: 01h, or 15h when flying.
        Write(0x55, ((_registers[0x55] & 0xc0) | 1) + (_plane ? 0x14 : 0));

        Write(0xa8, _engineFrequency & 0xff);
        Write(0xb8, (_engineFrequency >> 8) | 0x20);

        if (_plane)
        {
            _whineFrequency = WhineFrequency;
            Write(0x54, (_registers[0x54] & 0xc0) | 0x17);
            Write(0xa7, _whineFrequency & 0xff);
            Write(0xb7, (_whineFrequency >> 8) | 0x20);
        }
        // Engine commands end a Pause too, so the glide can run. The noise ticks Pause saved are
        // not brought back.
        _running = true;
    }

    /// <summary>Upward toward a higher target, downward toward a lower one.</summary>
    private void ChooseGlide()
    {
        _glideStep = (short)_targetFrequency > (short)_engineFrequency ? GlideStep
            : (short)_targetFrequency < (short)_engineFrequency ? unchecked((short)-GlideStep)
            : (short)0;
    }

    private void EngineGlide()
    {
        var high = 0xb8;
        var low = 0xa8;
        // The current frequency comes from the register copy, so any other write to A8h or B8h
        // moves the glide's start. The 1FFFh mask drops the keyed-on bit, which is 2000h once
        // shifted.
        var frequency = (ushort)(((_registers[high] << 8) + _registers[low] + _glideStep) & 0x1fff);
        _engineFrequency = frequency;

        Write(low, frequency & 0xff);
        Write(high, (frequency >> 8) | (_registers[high] & 0x20));

        // The glide stops only on an exact match, so the distance must be a multiple of 4. Takeoff
        // to landed is 8176 - 7584 = 592, which is 148 ticks.
        if (frequency == _targetFrequency)
        {
            _glideStep = 0;
            // At rest, the engine's keyed-on bit goes off.
            if (_gear == 0 && (short)_targetFrequency <= StopBelowFrequency)
                Write(high, _registers[high] & ~0x20);
        }
        _running = true;
    }

    private void EngineKeyOff()
    {
        Write(0xb8, _registers[0xb8] & ~0x20);
        _running = true;
    }

    private void TakeOff()
    {
        _plane = true;
        _gear = 5;
        _targetFrequency = TakeOffFrequency;
        SetEngineInstruments();
        // ChooseGlide compares with _engineFrequency, which SetEngineInstruments sets from gear
        // 5's word, so it must come after it.
        ChooseGlide();
    }

    /// <summary>The engine glides down and the whine is keyed off.</summary>
    private void Land()
    {
        _targetFrequency = LandedFrequency;
        ChooseGlide();
        Write(0xb7, _registers[0xb7] & ~0x20);
        _running = true;
        // The glide's end checks _gear, so gear 0 here lets the engine key off on reaching
        // LandedFrequency.
        _gear = 0;
        _engine = Engine.None;
        _plane = false;
    }

    /// <summary>Stores the gunfire's level and intensity and starts it.</summary>
    private void StartGunfire(ushort level, ushort intensity)
    {
        _gunfireLevel = level;
        _gunfireIntensity = intensity;
        _gunfireOn = true;
    }

    private void GunfireTick()
    {
        if (_gunfireLevel == 0 || _gunfireIntensity == 0)
        {
            StopGunfire();
            return;
        }

        NextGunfireRandom(carry: false);
        // Levels 4 and up are heavy. Only level 5 brings the barrage.
        if (_gunfireLevel >= 4)
            HeavyGunfire();
        else
            SparseGunfire();
        _previousLevel = _gunfireLevel;
    }

    /// <summary>The gunfire's three voices end.</summary>
    private void StopGunfire()
    {
        _gunfireOn = false;
        // Gunfire uses voices 0 to 2, the same ones a song plays in.
        _voices[0].Position = _voices[1].Position = _voices[2].Position = Ending;
        _previousLevel = 0;
    }

    private ushort NextGunfireRandom(bool carry)
    {
        var sum = _gunfireRandom + 28977u + (carry ? 1u : 0);
        // Worked: seed 40000 plus 28977 is 68977. Its low 16 bits, 3441, plus the carry 1 and a
        // tick count of 10 give 3452.
        _gunfireRandom = (ushort)((sum & 0xffff) + _tickCount + (sum >> 16));
        return _gunfireRandom;
    }

    private void SparseGunfire()
    {
        if (_previousLevel >= 4)
        {
            _voices[0].Position = Ending;
            EndShootingVoices();
        }
        KeepShooting();
        ChooseShotPause();
    }

    private void HeavyGunfire()
    {
        VaryRhythm();
        if (_beat == 0) _beat = _beatLength;
        --_beat;

        if (_gunfireLevel == 5)
        {
            StartBarrage();
            return;
        }
        if (_previousLevel == 5)
            EndShootingVoices();
        KeepShooting();
        ChooseShotPause();
    }

    /// <summary>The shooting voices end, and the rhythm goes back to single shots.</summary>
    private void EndShootingVoices()
    {
        _voices[1].Position = _voices[2].Position = Ending;
        SetRhythmInstrument(SingleShots);
    }

    private void SetRhythmInstrument(byte instrument)
    {
        // These are four fixed bytes of the driver file, not chip writes. They take effect only
        // when next read, and they outlast Stop and Reset.
        foreach (var location in RhythmInstrumentBytes)
            _file.SetByte(location, instrument);
    }

    private static readonly int[] RhythmInstrumentBytes =
        [0x1335, 0x134d, 0x1365, 0x137d];

    /// <summary>Starts the rhythm with a beat of 112 ticks, or picks its next variant as it ends.</summary>
    private void VaryRhythm()
    {
        var voice = _voices[0];
        if (voice.Ticks == 0 && voice.Bend == 0)
        {
            _beatLength = 112;
            _beat = 114;
            SetRhythmInstrument(SingleShots);
            StartVoice(voice, Rhythm, following: 0);
        }
        else if (voice.Ticks == 1 && voice.Bend == 0)
        {
            // Start changes here but Position does not, and only on a note's last tick, so the
            // rhythm plays on and its next End restarts at the chosen variant. The offset random &
            // 6 is 0, 2, 4 or 6, which picks one of four words from RhythmVariants.
            voice.Start = _file.Word(RhythmVariants + (_gunfireRandom & 6));
        }
    }

    private void StartBarrage()
    {
        // Set up only on entering level 5. Later ticks only pick a new pattern as voice 2 reaches
        // its last tick.
        if (_previousLevel != 5)
        {
            SetRhythmInstrument(Barrage);
            StartVoice(_voices[1], Shot, ShotFollowUp);
            StartVoice(_voices[2], Shot, following: 0);
            // With _beat at 0 the length would go below zero, so the full beat length is used.
            _file.SetByte(ShotLength, (byte)((short)(_beat - 1) < 0 ? _beatLength : (ushort)(_beat - 1)));
        }
        if (_voices[2].Ticks == 1)
            ChooseShotPattern();
    }

    private void KeepShooting()
    {
        // Voice 2 reaches 0 ticks only after a zero-length entry or a reset. Then the shot starts
        // again with a new pattern.
        if (_voices[2].Ticks != 0) return;
        StartVoice(_voices[2], Shot, following: 0);
        ChooseShotPattern();
    }

    private void ChooseShotPattern()
    {
        var index = (ushort)(_gunfireLevel - 1);
        var block = (ushort)(index << 4);
        var random = NextGunfireRandom(carry: (index & 0x1000) != 0);
        var address = _gunfireLevel == 1
            ? SparsePatterns + block + (random & 30)
            : HeavyPatterns + block + (random & 14);
        // Only Start changes, so the shot tune plays from its beginning and its End then jumps to
        // the chosen pattern. Level 1 picks one of 16 words at SparsePatterns. Level 3 with random
        // & 14 = 6 reads the word at 8885 + 32 + 6 = 8923.
        _voices[2].Start = _file.Word(address & 0xffff);
    }

    private void ChooseShotPause()
    {
        // The level is never 0 here, because GunfireTick stops the gunfire on a zero level first.
        var rate = (ushort)((((_gunfireRandom & 255) + 1) / _gunfireLevel) | 1);
        var pause = (_gunfireIntensity * 20) + rate;
        // Worked: low byte 99, level 2 and intensity 3 give (100 / 2) | 1 = 51, then 60 + 51 = 111
        // ticks for the shot entry. Intensity 13 alone gives 260, which is held at 255.
        _file.SetByte(ShotLength, (short)pause > 255 ? (byte)0xff : (byte)pause);
    }

    /// <summary>A tune voice, one channel each from zero to six.</summary>
    private sealed class Voice
    {
        public byte Ticks;
        public byte Bend;
        public byte VolumeStep;
        public byte Note;
        public byte Instrument;
        public byte Volume;
        public byte EarlyRelease;
        public byte ReleaseCountdown;
        public byte SlideCountdown;
        public byte SlidePeriod;
        public ushort Start;
        public ushort Position;
        public ushort InnerStart;
        public ushort OuterStart;
        public ushort InnerRepeats;
        public ushort OuterRepeats;
        public ushort FollowingTune;
        public byte Detune;
    }

    /// <summary>One of the two noise voices, each sweeping and shaking one channel's frequency.</summary>
    private sealed class NoiseVoice
    {
        public byte Channel;
        public byte Ticks;
        public ushort Mask;
        public ushort Frequency;
        public ushort Step;
    }

    /// <summary>The rate the driver's timer runs at.</summary>
    private enum TimerMode { None, Slow, Fast }

    /// <summary>The events a tune holds between its notes.</summary>
    private enum TuneEvent : byte
    {
        /// <summary>
        /// Tune bytes F7h and up are events, so note numbers stay below F7h.
        /// </summary>
        Detune = 0xf7,
        VolumeSlide = 0xf8,
        Volume = 0xf9,
        Bend = 0xfa,
        EarlyRelease = 0xfb,
        Instrument = 0xfc,
        End = 0xfd,
        OuterRepeat = 0xfe,
        InnerRepeat = 0xff
    }
}
