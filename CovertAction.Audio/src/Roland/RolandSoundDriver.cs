/*
 * Plays music and sound effects on a Roland MT-32 class module by interpreting tune byte code held
 * in a RolandDriverFile and writing MIDI bytes to an MPU-401 port. Start resets the MPU, switches
 * it to UART mode and sends the SysEx setup the first time it succeeds. Play maps command numbers
 * either to voice starts from the TunesOf table or to engine, plane, pause and gunfire actions.
 * Each tick advances a counter and the gunfire logic, then, unless paused, all eight voices. Each
 * voice reads notes and control events from its Position in the file and sends MIDI on its own
 * channel using running status. Gunfire varies its shots and rhythms by rewriting tune bytes and
 * voice start offsets.
 */
using CovertAction.Audio.Synthesis;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Audio.Roland;

/// <summary>
/// MT-32/CM-32L Roland driver program. It reads its tunes from the driver file and
/// sends the resulting MIDI bytes through the MPU-401 data port on each timer tick.
/// </summary>
public sealed class RolandSoundDriver : ISoundProgram
{
    /// <summary>Timer 0 setting while driving the Roland. 1.111MHz / 19600 = 56.689Hz.</summary>
    public const int TimerDivisor = 19600;

    /// <summary>
    /// Play ignores command numbers from this value up; 47 to 54 restart voices 0 to 7.
    /// </summary>
    const int Commands = 55;
    const int Voices = 8, ResetTries = 5;
    /// <summary>
    /// Terminator of the byte strings that SendSysEx reads from the file.
    /// </summary>
    const byte EndOfData = 0xFF;
    /// <summary>
    /// Ending is a tune offset that voices are redirected to when they are told to finish. Every
    /// SysEx message starts with the bytes at SysExHeader. DisplayText is the same offset as the
    /// first set-up message, and ResetChannels sends it again.
    /// </summary>
    const ushort Ending = 0x50, SysExHeader = 0x1889, DisplayText = 0x188F;
    const int LastStatusByte = 0x2D9C;
    const int TuneRandomSeed = 0x17F2, GunfireRandomSeed = 0x1815;
    const byte EngineChannel = 7, EnginePatch = 0;
    const byte PlanePatch = 12;
    const ushort Car1BaseNote = 43, Car2BaseNote = 48;
    const byte PlaneNote = 48, EngineVelocity = 105, PlaneVelocity = 100;
    /// <summary>
    /// Sentinel in _engineNote meaning no engine note is sounding.
    /// </summary>
    const ushort NoEngine = 0xFFFF;
    const ushort ShotTune = 0x08E6,
                 RhythmTune = 0x04BE,
                 RhythmGap = 0x04BF,
                 BarrageFollowUp = 0x087E;
    const byte SingleShotSound = 0x45, BarrageSound = 0x5F;
    const ushort ShotChoices = 0x1877,
                 FirstLevelRhythms = 0x1817,
                 Rhythms = 0x1827;
    const ushort ShotBeatLength = 0x70, FirstShotBeat = 0x72;
    const int HeavyLevel = 4, BarrageLevel = 5;
    const int ShotGapPerIntensity = 20;

    /// <summary>
    /// File offsets of SysEx message bodies, each ended by EndOfData, sent in this order by
    /// SendSetUp.
    /// </summary>
    static readonly ushort[] SetUpMessages =
    [
        0x188F, 0x18A7, 0x18C2, 0x19C6, 0x19FA, 0x1A81, 0x1B7B, 0x1C75, 0x1CFC, 0x1D83, 0x1DCE, 0x1E19,
        0x1E64, 0x1EEB, 0x1F42, 0x1FC9, 0x2050, 0x214A, 0x21A1, 0x2228, 0x22AF, 0x2306, 0x235D, 0x23E4,
        0x246B, 0x24F2, 0x25EC, 0x2673, 0x2736, 0x27BD, 0x2844, 0x289B, 0x28F2, 0x2979, 0x2A00, 0x2A87,
        0x2B0E, 0x2B59, 0x2C1C, 0x2C73, 0x2CCA, 0x2D51
    ];

    /// <summary>
    /// File offsets that SetShotSound overwrites with SingleShotSound or BarrageSound.
    /// </summary>
    static readonly ushort[] ShotSoundBytes = [0x08E9, 0x0901, 0x0919, 0x0931];

    readonly RolandDriverFile _file;
    readonly IMpu401 _mpu;
    readonly ISoundTimer _timer;
    /// <summary>
    /// Voices 0 to 6 play on MIDI channels 1 to 7, and voice 7 plays on channel 9.
    /// </summary>
    readonly Voice[] _voices = [.. Enumerable.Range(0, Voices).Select(_ => new Voice())];
    /// <summary>
    /// Four note slots per zero-based MIDI channel, indexed as 4 * channel + slot, for channels 0
    /// to 9. The value 0xFF marks an empty slot, and NotesOff stops at the first empty one.
    /// </summary>
    readonly byte[] _heldNotes = new byte[4 * 10];
    /// <summary>
    /// _tunesPlay gates VoicesTick. _setUpSent makes the SysEx setup go out once per instance.
    /// _handlersInstalled gates TimerInterrupt.
    /// </summary>
    bool _tunesPlay, _setUpSent, _handlersInstalled;
    ushort _tickCount;
    byte _lastStatus;
    ushort _tuneRandom, _gunfireRandom;
    ushort _engineBase, _previousEngineBase;
    ushort _gear, _engineNote = NoEngine, _previousGear;
    bool _gunfireOn;
    ushort _gunfireLevel, _gunfireIntensity, _previousLevel;
    ushort _beatCountdown, _beatLength;

    public RolandSoundDriver(RolandDriverFile file, IMpu401 mpu, ISoundTimer timer)
    {
        _file = file;
        _mpu = mpu;
        _timer = timer;
        // The running-status byte and both random seeds start from values stored in the driver
        // file. Because of this, the first SendRunningStatus compares against the stored byte and
        // not against zero.
        _lastStatus = file.Byte(LastStatusByte);
        _tuneRandom = file.Word(TuneRandomSeed);
        _gunfireRandom = file.Word(GunfireRandomSeed);
    }

    /// <summary>Builds a clocked driver whose MIDI bytes go to the given synthesizer.</summary>
    public static ClockedSoundDriver OnMidi(RolandDriverFile file, IMidiSynth synth, int sampleRate,
        IClock clock, Action<SoundDeviceEvent>? watch = null) =>
        new(sampleRate, clock, timer =>
        {
            var port = new MidiPort(synth);
            // The clocked driver passes in its timer, and the factory returns the new driver
            // together with the MidiPort so that both are owned by the ClockedSoundDriver.
            return (new RolandSoundDriver(file, WatchedDevice.Mpu(port, watch), timer), port);
        }, watch);

    public bool MpuFound { get; private set; }

    /// <summary>
    /// The counter is a ushort, so after 65535 ticks it wraps back to 0. It also feeds
    /// NextGunfireRandom.
    /// </summary>
    public int ReadTickCount() => _tickCount;

    /// <summary>
    /// Only the eight voices are checked, so an engine or plane note still sounding on channel 7
    /// does not count.
    /// </summary>
    public bool IsQuiet => _voices.All(v => v.Ticks == 0);

    public void Start()
    {
        ClearVoices();
        if (!_handlersInstalled)
        {
            _handlersInstalled = true;
            // The divisor is set only on the first Start after construction or after Stop.
            _timer.SetInterruptDivisor(TimerDivisor);
        }

        // Up to ResetTries reset commands are tried. UART mode and the setup are sent only when
        // one of them is acknowledged.
        MpuFound = ResetMpu();
        if (MpuFound)
        {
            SendCommand(MpuCommand.UartMode);
            // After the first successful call this does nothing, so a later Start resends neither
            // the SysEx messages nor the channel reset.
            SendSetUp();
        }
    }

    public void Stop()
    {
        ResetChannels();
        ResetMpu();
        // A divisor of 0 together with the cleared flag makes TimerInterrupt ignore later
        // interrupts. RunTick still ticks.
        _timer.SetInterruptDivisor(0);
        _handlersInstalled = false;
    }

    /// <summary>Carries out a sound command; always returns false.</summary>
    public bool Play(int command, int parameter, int variant)
    {
        // A negative command throws. Commands of 55 or more are silently ignored.
        ArgumentOutOfRangeException.ThrowIfNegative(command);
        if (command < Commands)
            Carry(command, (ushort)parameter, (ushort)variant);
        return false;
    }

    static (int Voice, ushort Tune)[] TunesOf(int command) => command switch
    {
        2 => [(0, 0x005E), (1, 0x00EE), (2, 0x019C), (3, 0x02CC), (4, 0x0354), (5, 0x03F4), (6, 0x0490)],
        39 => [(0, 0x12C4), (1, 0x1306), (2, 0x1382), (3, 0x13B8), (4, 0x13F0)],
        40 => [(0, 0x0946), (1, 0x0956), (7, 0x0966)],
        41 => [(0, 0x097C), (1, 0x0A5E), (2, 0x0AB2), (3, 0x0AF2), (4, 0x0B1C), (5, 0x0BB0)],
        42 => [(0, 0x0C82), (1, 0x0D3E), (2, 0x0DA6), (3, 0x0E04), (4, 0x0CDE), (7, 0x0E40)],
        43 => [(0, 0x0E7E), (1, 0x0EEC), (2, 0x0FE8), (3, 0x1158), (7, 0x11D8)],
        3 => [(3, 0x1464)],
        4 => [(4, 0x1472)],
        5 => [(3, 0x14AC)],
        6 => [(3, 0x1490)],
        7 => [(5, 0x1512)],
        8 => [(5, 0x151A)],
        9 => [(3, 0x14B4)],
        10 => [(3, 0x1562), (4, 0x1570)],
        11 => [(3, 0x15A2)],
        12 => [(3, 0x1594)],
        13 => [(4, 0x14BE)],
        14 => [(4, 0x14C6)],
        15 => [(4, 0x14CE)],
        16 => [(3, 0x14D6)],
        17 => [(3, 0x14DE)],
        18 => [(5, 0x14EC), (7, 0x1428)],
        19 => [(2, 0x1522)],
        20 => [(2, 0x152A)],
        22 => [(7, 0x14FC)],
        23 or 25 => [(1, 0x1508), (7, 0x1502)],
        24 => [(7, 0x1510)],
        28 => [(0, 0x1536), (4, 0x154C)],
        29 => [(0, 0x157E)],
        30 => [(0, 0x1586)],
        31 => [(0, 0x15AA)],
        32 => [(0, 0x15BC)],
        33 => [(3, 0x1480)],
        34 => [(4, 0x1488)],
        45 => [(0, 0x15BE)],
        46 => [(0, 0x15D6)],
        _ => null
    };

    void Carry(int command, ushort parameter, ushort variant)
    {
        switch (command)
        {
            case 0: ResetChannels(); break;
            case 1: EndTunes(); break;
            case 26: SetEngineGear(Car1BaseNote, parameter); break;
            case 27: SetEngineGear(Car2BaseNote, parameter); break;
            case 35: TakeOff(); break;
            case 36: Land(); break;
            case 37: Pause(); break;
            case 38: Resume(); break;
            case 44: StartGunfire(parameter, variant); break;
            // Play has already filtered out 55 and above, so this covers 47 to 54 and indexes
            // voices 0 to 7.
            case >= 47: RestartVoice(_voices[command - 47]); break;
            default:
                // A command with no entry in TunesOf, such as 21, starts nothing.
                foreach (var (voice, tune) in TunesOf(command) ?? [])
                    StartVoice(_voices[voice], tune, 0);
                break;
        }
    }

    bool ResetMpu()
    {
        for (int i = 0; i < ResetTries; i++)
            if (_mpu.Command((byte)MpuCommand.Reset)) return true;
        return false;
    }

    bool SendCommand(MpuCommand command) => _mpu.Command((byte)command);
    void Send(byte value) => _mpu.Send(value);

    enum Controller : byte { Volume = 7, Pan = 10, ResetAllControllers = 121, AllNotesOff = 123 }

    void Send(Controller controller, byte value) { Send((byte)controller); Send(value); }

    enum MpuCommand : byte { UartMode = 0x3F, Reset = 0xFF }

    /// <summary>MIDI status bytes; high nibble is the status, low nibble the MIDI channel (zero-based).</summary>
    enum MidiStatus : byte
    {
        NoteOn = 0x90, ControlChange = 0xB0, ProgramChange = 0xC0, PitchBend = 0xE0, EndOfExclusive = 0xF7,
    }

    /// <summary>
    /// Always sends the status byte and records it, so following bytes can rely on running status.
    /// </summary>
    void SendStatus(MidiStatus status, int channel) { _lastStatus = (byte)((byte)status | channel); Send(_lastStatus); }

    void SendRunningStatus(MidiStatus status, int channel)
    {
        byte statusByte = (byte)((byte)status | channel);
        // The status byte is sent only when it differs from the last one sent, as MIDI running
        // status allows.
        if (statusByte != _lastStatus) { Send(statusByte); _lastStatus = statusByte; }
    }

    void SendSysEx(ushort message)
    {
        // The header bytes are sent as they are and are not part of the checksum.
        for (ushort b = SysExHeader; _file.Byte(b) != EndOfData; b++)
            Send(_file.Byte(b));
        byte checksum = 0;
        for (ushort b = message; _file.Byte(b) != EndOfData; b++)
        {
            // The byte sum wraps modulo 256, which is harmless because only its low 7 bits are
            // used.
            checksum += _file.Byte(b);
            Send(_file.Byte(b));
        }
        // This is the Roland checksum, which makes the message bytes plus checksum sum to a
        // multiple of 128. For example, message bytes summing to 0x85 give a checksum of 0x7B, and
        // 0x85 + 0x7B = 0x100.
        Send((byte)(-checksum & 0x7F));
        Send((byte)MidiStatus.EndOfExclusive);
    }

    void SendSetUp()
    {
        if (_setUpSent) return;
        ResetChannels();
        foreach (ushort message in SetUpMessages)
            SendSysEx(message);
        _setUpSent = true;
    }

    void ResetChannels()
    {
        ClearVoices();
        // Channels 9 down to 1 are reset, including channel 8, which has no voice. Each gets an
        // explicit status byte, and the four controller pairs after it ride on that status.
        for (int channel = 9; channel >= 1; channel--)
        {
            SendStatus(MidiStatus.ControlChange, channel);
            Send(Controller.AllNotesOff, 0);
            Send(Controller.ResetAllControllers, 0);
            Send(Controller.Volume, 100);
            Send(Controller.Pan, 64);
        }
        SendSysEx(DisplayText);
    }

    void ClearVoices()
    {
        // _gunfireOn is left set here. Its next tick sees level zero and calls StopGunfire.
        _gunfireIntensity = _gunfireLevel = _previousLevel = 0;
        foreach (Voice voice in _voices)
            voice.Ticks = voice.BendStep = voice.VolumeStep = voice.PanStep = 0;
        _tunesPlay = true;
    }

    static void StartVoice(Voice voice, ushort tune, ushort following)
    {
        // Velocity and Program carry over from the previous tune. Ticks = 1 makes the next
        // VoiceTick read the tune at once.
        voice.BendStep = voice.VolumeStep = voice.PanStep = 0;
        voice.VolumePeriod = 0xFF; voice.Volume = 100;
        voice.Pan = voice.Bend = 64;
        voice.Start = voice.Position = voice.InnerStart = voice.OuterStart = tune;
        voice.OuterRepeats = voice.InnerRepeats = 0;
        voice.EarlyRelease = 0;
        voice.FollowingTune = following;
        voice.Ticks = 1;
    }

    /// <summary>Begin from its initial note while preserving the following-tune linkage.</summary>
    static void RestartVoice(Voice voice)
    {
        // Pan, its slide, volume, bend and FollowingTune are kept; only the position and repeat
        // state go back to the start.
        voice.BendStep = voice.VolumeStep = 0;
        voice.VolumePeriod = 0xFF;
        voice.Position = voice.InnerStart = voice.OuterStart = voice.Start;
        voice.OuterRepeats = voice.InnerRepeats = 0;
        voice.EarlyRelease = 0;
        voice.Ticks = 1;
    }

    void EndTunes()
    {
        // Only voices 0 to 6 are redirected, so voice 7 on channel 9 keeps playing. Each voice
        // finishes its current note first, because Position is read only when Ticks reaches zero.
        foreach (Voice voice in _voices.Take(7))
            voice.Position = Ending;
    }

    public void TimerInterrupt() { if (_handlersInstalled) Tick(); }

    public void RunTick() => Tick();

    void Tick()
    {
        _tickCount++;
        if (_gunfireOn) GunfireTick();
        NextTuneRandom();
        VoicesTick();
    }

    /// <summary>
    /// Adds 0x9248 and rotates the 16 bits right by 3. From 0, the sum 0x9248 rotates to 0x1249.
    /// </summary>
    void NextTuneRandom() => _tuneRandom = ushort.RotateRight((ushort)(_tuneRandom + 0x9248), 3);

    void VoicesTick()
    {
        if (!_tunesPlay) return;
        // Voice i plays on MIDI channel i + 1, and channel 8 is skipped.
        for (int channel = 0; channel < 7; channel++)
            VoiceTick(_voices[channel], channel + 1);
        VoiceTick(_voices[7], 9);
    }

    void VoiceTick(Voice voice, int channel)
    {
        // A voice with Ticks of 0 is idle and reads nothing, but its slides still run below.
        if (voice.Ticks != 0)
        {
            // The release is handled before the note length. A ReleaseCountdown of 0 means there
            // is no pending release.
            if (voice.ReleaseCountdown != 0 && --voice.ReleaseCountdown == 0)
                NotesOff(channel);
            if (--voice.Ticks == 0)
                ReadTune(voice, channel);
        }
        Slide(voice, channel);
    }

    void ReadTune(Voice voice, int channel)
    {
        while (true)
        {
            ushort at = voice.Position;
            byte tuneEvent = _file.Byte(at);
            // Bytes below 242 are a note number followed by a length. Bytes 242 to 255 are events,
            // read until a note or chord ends this tick.
            if (tuneEvent < 242) { StartNote(voice, channel); return; }
            if (ReadEvent(voice, channel, (TuneEvent)tuneEvent, at)) return;
        }
    }

    enum TuneEvent : byte
    {
        RandomByte = 242, PanSlide = 243, Pan = 244, Chord = 245, Volume = 246, Bend = 247,
        VolumeSlide = 248, Velocity = 249, BendSlide = 250, EarlyRelease = 251, Program = 252,
        End = 253, OuterRepeat = 254, InnerRepeat = 255
    }

    /// <summary>True when a chord was started, which ends reading for this tick.</summary>
    bool ReadEvent(Voice voice, int channel, TuneEvent tuneEvent, ushort at)
    {
        byte Operand(int offset) => _file.Byte(at + offset);
        switch (tuneEvent)
        {
            case TuneEvent.RandomByte:
                // Layout: opcode, count n, n choice bytes, then an offset byte. The target offset
                // is measured from the byte just after the event.
                sbyte choiceCount = (sbyte)Operand(1);
                NextTuneRandom();
                // The mask picks the index from the low bits of the new random value. For example,
                // with n = 4 and random bits ending in 10, index is 2.
                sbyte index = (sbyte)((byte)(choiceCount - 1) & _tuneRandom);
                sbyte writeOffset = (sbyte)Operand(2 + choiceCount);
                // Writes the chosen byte into the tune data itself, so a later read of that spot
                // plays the choice.
                _file.SetByte(at + 3 + choiceCount + writeOffset, Operand(2 + index));
                voice.Position = (ushort)(at + choiceCount + 3);
                return false;
            case TuneEvent.PanSlide:
                voice.PanPeriod = Operand(1);
                voice.PanStep = Operand(2);
                // A zero step turns the slide off and re-centres the pan at 64.
                if (voice.PanStep == 0) SetPan(channel, 64);
                // With a countdown of 1, the first slide step happens on the very next Slide call.
                voice.PanCountdown = 1;
                voice.Position += 3;
                return false;
            case TuneEvent.Pan:
                voice.Pan = Operand(1);
                SetPan(channel, voice.Pan);
                voice.Position += 2;
                return false;
            case TuneEvent.Chord:
                sbyte heldNotes = (sbyte)Operand(1);
                int held = 0;
                for (; held < heldNotes; held++)
                {
                    _heldNotes[4 * channel + held] = Operand(2 + held);
                    NoteOn(channel, _heldNotes[4 * channel + held], voice.Velocity);
                }
                // Unused slots of this channel are marked empty so that NotesOff stops after the
                // chord's notes.
                for (; held < 4; held++) _heldNotes[4 * channel + held] = 0xFF;
                voice.Ticks = Operand(2 + heldNotes);
                // The release comes EarlyRelease ticks before the chord ends, read as a signed
                // value. For example, a length of 10 with EarlyRelease 2 gives a countdown of 8.
                voice.ReleaseCountdown = (byte)(voice.Ticks - (sbyte)voice.EarlyRelease);
                voice.Position += (ushort)(heldNotes + 3);
                return true;
            case TuneEvent.Volume:
                voice.Volume = Operand(1);
                voice.Position += 2;
                SetVolume(channel, voice.Volume);
                return false;
            case TuneEvent.Bend:
                voice.Bend = Operand(1);
                voice.Position += 2;
                SetBend(channel, voice.Bend);
                return false;
            case TuneEvent.VolumeSlide:
                voice.VolumePeriod = Operand(1);
                voice.VolumeStep = Operand(2);
                voice.VolumeCountdown = 1;
                voice.Position += 3;
                return false;
            case TuneEvent.Velocity:
                voice.Velocity = Operand(1);
                voice.Position += 2;
                return false;
            case TuneEvent.BendSlide:
                voice.BendPeriod = Operand(1);
                voice.BendStep = Operand(2);
                voice.BendTicks = Operand(3);
                voice.BendCountdown = 1;
                voice.Position += 4;
                return false;
            case TuneEvent.EarlyRelease:
                voice.EarlyRelease = Operand(1);
                voice.Position += 2;
                return false;
            case TuneEvent.Program:
                voice.Program = Operand(1);
                voice.Position += 2;
                ProgramChange(channel, Operand(1));
                return false;
            case TuneEvent.End:
                // Without a following tune the voice loops back to its start. With one, the
                // following tune becomes the new start, so later loops repeat that tune instead.
                if (voice.FollowingTune == 0) voice.Position = voice.Start;
                else voice.Start = voice.OuterStart = voice.InnerStart = voice.Position = voice.FollowingTune;
                return false;
            case TuneEvent.OuterRepeat:
                if (voice.OuterRepeats == 0)
                {
                    // A count of 0 marks the loop start just past the event. A nonzero count jumps
                    // back and is then counted down on each return. A count of 3 plays the section
                    // 4 times: once before the count is loaded, then three more.
                    if (Operand(1) == 0) { voice.Position += 2; voice.OuterStart = voice.Position; voice.InnerRepeats = voice.OuterRepeats = 0; }
                    else { voice.OuterRepeats = (ushort)(sbyte)Operand(1); voice.Position = voice.OuterStart; }
                }
                else if (--voice.OuterRepeats == 0) { voice.Position += 2; voice.OuterStart = voice.InnerStart = voice.Position; }
                else voice.Position = voice.OuterStart;
                return false;
            default: // InnerRepeat
                if (voice.InnerRepeats == 0)
                {
                    // Same scheme as OuterRepeat, but it only touches InnerStart, so an inner loop
                    // can sit inside an outer one.
                    if (Operand(1) == 0) { voice.Position += 2; voice.InnerStart = voice.Position; voice.InnerRepeats = 0; }
                    else { voice.InnerRepeats = (ushort)(sbyte)Operand(1); voice.Position = voice.InnerStart; }
                }
                else if (--voice.InnerRepeats == 0) { voice.Position += 2; voice.InnerStart = voice.Position; }
                else voice.Position = voice.InnerStart;
                return false;
        }
    }

    void StartNote(Voice voice, int channel)
    {
        voice.Note = _file.Byte(voice.Position);
        voice.Ticks = _file.Byte(voice.Position + 1);
        voice.Position += 2;
        // A note number or length of 0 is a rest that releases the channel's held notes. Because
        // Position has already moved past the pair, reading continues there on the next read.
        if (voice.Note == 0 || voice.Ticks == 0)
        {
            NotesOff(channel);
            return;
        }
        voice.ReleaseCountdown = (byte)(voice.Ticks - (sbyte)voice.EarlyRelease);
        // A negative EarlyRelease makes the countdown outlast the note, so the note is not
        // released. A following note of the same pitch then sounds on without a new note-on.
        if ((sbyte)voice.EarlyRelease >= 0 || _heldNotes[4 * channel] != voice.Note)
            NoteOn(channel, voice.Note, voice.Velocity);
        // Only slot 0 is updated, and the other slots keep whatever a chord left there.
        _heldNotes[4 * channel] = voice.Note;
    }

    void Slide(Voice voice, int channel)
    {
        if (voice.VolumeStep != 0 && --voice.VolumeCountdown == 0)
        {
            voice.VolumeCountdown = voice.VolumePeriod;
            // The byte addition wraps, so a step of 0xFF lowers the volume by 1 each period.
            voice.Volume += voice.VolumeStep;
            SetVolume(channel, voice.Volume);
        }
        if (voice.BendStep != 0)
        {
            if (--voice.BendCountdown == 0)
            {
                voice.BendCountdown = voice.BendPeriod;
                voice.Bend += voice.BendStep;
                SetBend(channel, voice.Bend);
            }
            // BendTicks limits how many ticks the bend slide lasts, counted every tick and not
            // only when the bend changes.
            if (--voice.BendTicks == 0) voice.BendStep = 0;
        }
        if (voice.PanStep != 0 && --voice.PanCountdown == 0)
        {
            voice.PanCountdown = voice.PanPeriod;
            voice.Pan += voice.PanStep;
            SetPan(channel, voice.Pan);
        }
    }

    void NotesOff(int channel)
    {
        for (int held = 0; held < 4 && _heldNotes[4 * channel + held] != 0xFF; held++)
        {
            // Uses note-on with velocity 0 as the note-off, so running status can stay on NoteOn.
            SendRunningStatus(MidiStatus.NoteOn, channel);
            Send(_heldNotes[4 * channel + held]);
            Send(0);
            _heldNotes[4 * channel + held] = 0xFF;
        }
    }

    void NoteOn(int channel, byte note, byte velocity)
    {
        SendRunningStatus(MidiStatus.NoteOn, channel);
        Send(note);
        Send(velocity);
    }

    void ProgramChange(int channel, byte program)
    {
        SendRunningStatus(MidiStatus.ProgramChange, channel);
        Send(program);
    }

    void SetVolume(int channel, byte volume)
    {
        SendRunningStatus(MidiStatus.ControlChange, channel);
        Send(Controller.Volume, volume);
    }

    void SetBend(int channel, byte bend)
    {
        SendRunningStatus(MidiStatus.PitchBend, channel);
        // Sends the pitch-bend LSB as 0 and the MSB as the value, so 64 is the centre.
        Send(0);
        Send(bend);
    }

    void SetPan(int channel, byte pan)
    {
        SendRunningStatus(MidiStatus.ControlChange, channel);
        Send(Controller.Pan, pan);
    }

    /// <summary>Stops the tunes and silences every voice channel.</summary>
    void Pause()
    {
        _tunesPlay = false;
        foreach (int channel in VoiceChannels())
        {
            // An explicit status is sent because _lastStatus may not match this channel.
            SendStatus(MidiStatus.ControlChange, channel);
            Send(Controller.Volume, 0);
            Send(Controller.AllNotesOff, 0);
        }
    }

    /// <summary>Each voice's stored volume is sent again before the tunes play on.</summary>
    void Resume()
    {
        int voice = 0;
        foreach (int channel in VoiceChannels())
        {
            SendStatus(MidiStatus.ControlChange, channel);
            // The voice index walks in step with VoiceChannels, so channel 9 gets voice 7's
            // volume.
            Send(Controller.Volume, _voices[voice++].Volume);
        }
        _tunesPlay = true;
    }

    static int[] VoiceChannels() => [1, 2, 3, 4, 5, 6, 7, 9];

    /// <summary>Plays the car engine note for the gear; gear zero silences it.</summary>
    void SetEngineGear(ushort baseNote, ushort gear)
    {
        _engineBase = baseNote;
        _gear = gear;
        if (gear == 0)
        {
            // A note-off is sent only if an engine note is actually sounding.
            if (_engineNote != NoEngine)
            {
                SendStatus(MidiStatus.NoteOn, EngineChannel);
                Send((byte)_engineNote);
                Send(0);
            }
            // With _previousGear left at 0, the next nonzero gear always counts as a change and
            // resends the engine patch.
            _engineNote = _engineBase = NoEngine;
        }
        else if (_engineBase != _previousEngineBase || gear != _previousGear)
        {
            // The engine patch is sent only when starting from gear 0, which includes the very
            // first call.
            if (_previousGear == 0)
            {
                SendStatus(MidiStatus.ProgramChange, EngineChannel);
                Send(EnginePatch);
            }
            SendStatus(MidiStatus.NoteOn, EngineChannel);
            if (_engineNote != NoEngine) { Send((byte)_engineNote); Send(0); }
            // The note rises two semitones per gear. Car1 in gear 3 plays 43 + 6 = 49, and Car2 in
            // gear 2 plays 48 + 4 = 52.
            _engineNote = (ushort)(2 * _gear + _engineBase);
            Send((byte)_engineNote);
            Send(EngineVelocity);
        }
        _previousGear = _gear;
        _previousEngineBase = _engineBase;
    }

    /// <summary>Patch 12, note 48, velocity 100.</summary>
    void TakeOff()
    {
        // This shares MIDI channel 7 with the engine and with voice 6.
        SendStatus(MidiStatus.ProgramChange, EngineChannel);
        Send(PlanePatch);
        SendStatus(MidiStatus.NoteOn, EngineChannel);
        Send(PlaneNote);
        Send(PlaneVelocity);
    }

    /// <summary>Releases the plane note; no program is sent.</summary>
    void Land()
    {
        SendStatus(MidiStatus.NoteOn, EngineChannel);
        Send(PlaneNote);
        Send(0);
    }

    void StartGunfire(ushort level, ushort intensity)
    {
        _gunfireLevel = level;
        _gunfireIntensity = intensity;
        // GunfireTick runs from the next tick onward. A level or intensity of 0 stops it there.
        _gunfireOn = true;
    }

    void GunfireTick()
    {
        if (_gunfireLevel == 0 || _gunfireIntensity == 0)
        {
            StopGunfire();
            return;
        }
        // The random state advances every tick, whichever branch follows.
        NextGunfireRandom(false);
        if (_gunfireLevel >= HeavyLevel) HeavyGunfire(); else LightGunfire();
        _previousLevel = _gunfireLevel;
    }

    void StopGunfire()
    {
        _gunfireOn = false;
        // Redirects the shot and rhythm voices 0 to 2 to the ending tune.
        foreach (Voice voice in _voices.Take(3))
            voice.Position = Ending;
        _previousLevel = 0;
    }

    ushort NextGunfireRandom(bool carry)
    {
        // The first carry-out is added back in along with the tick count. For example, 0x9000 +
        // 0x7131 = 0x10131, which gives 0x0131 + 1, and with tick count 5 the result is 0x0137.
        int sum = _gunfireRandom + 0x7131 + (carry ? 1 : 0);
        sum = (sum & 0xFFFF) + _tickCount + (sum >> 16);
        _gunfireRandom = (ushort)sum;
        return _gunfireRandom;
    }

    void LightGunfire()
    {
        // When dropping from a heavy level, the shot and barrage voices are ended and the
        // single-shot sound is restored.
        if (_previousLevel >= HeavyLevel) { EndShots(); EndBarrage(); }
        KeepRhythm();
        ChooseShotGap();
    }

    void HeavyGunfire()
    {
        KeepShooting();
        // The beat countdown reloads from _beatLength when it reaches 0, then counts down once per
        // heavy tick.
        if (_beatCountdown == 0) _beatCountdown = _beatLength;
        _beatCountdown--;
        // Levels 4 and 6 or more take this branch, and only level 5 plays the barrage.
        if (_gunfireLevel != BarrageLevel)
        {
            // When leaving a barrage for a non-barrage heavy level, the barrage voices are ended.
            if (_previousLevel != HeavyLevel && _previousLevel == BarrageLevel) EndBarrage();
            KeepRhythm();
            ChooseShotGap();
            return;
        }
        if (_previousLevel != BarrageLevel)
        {
            SetShotSound(BarrageSound);
            StartVoice(_voices[1], RhythmTune, BarrageFollowUp);
            StartVoice(_voices[2], RhythmTune, 0);
            var countdown = (short)(_beatCountdown - 1);
            // The rhythm gap is set to the beat countdown minus 1. For example, a countdown of 5
            // gives a gap of 4, and a countdown of 0 gives -1, so _beatLength is used instead.
            SetRhythmGap((byte)(countdown < 0 ? _beatLength : (ushort)countdown));
        }
        // A Ticks value of 1 means voice 2 reads its next event on its coming tick, so its next
        // start is chosen just before that.
        if (_voices[2].Ticks == 1) ChooseRhythm();
    }

    void KeepShooting()
    {
        Voice shot = _voices[0];
        // The value is 0 only when the shot voice is idle with no bend slide, and 1 when it is on
        // its last tick with no bend slide.
        int combined = shot.Ticks | shot.BendStep << 8;
        if (combined == 0)
        {
            _beatLength = ShotBeatLength;
            _beatCountdown = FirstShotBeat;
            SetShotSound(SingleShotSound);
            StartVoice(shot, ShotTune, 0);
        }
        else if (combined == 1)
        {
            // Masking with 6 gives an even offset from 0 to 6, which picks one of four words.
            // Because an End event without a following tune resumes from Start, this choice takes
            // effect at the next loop.
            shot.Start = _file.Word(ShotChoices + (_gunfireRandom & 6));
        }
    }

    void EndShots() => _voices[0].Position = Ending;

    void EndBarrage()
    {
        _voices[1].Position = _voices[2].Position = Ending;
        SetShotSound(SingleShotSound);
    }

    void SetShotSound(byte sound)
    {
        // Patches the tune data so the shot tunes play the given byte.
        foreach (ushort operand in ShotSoundBytes)
            _file.SetByte(operand, sound);
    }

    void KeepRhythm()
    {
        // A new rhythm is started only when voice 2 is idle.
        if (_voices[2].Ticks != 0) return;
        StartVoice(_voices[2], RhythmTune, 0);
        ChooseRhythm();
    }

    void ChooseRhythm()
    {
        int block = (_gunfireLevel - 1) << 4;
        // The carry passed in is set only when bit 12 of level minus 1 is set.
        ushort random = NextGunfireRandom(((_gunfireLevel - 1) & 0x1000) != 0);
        // Level 1 picks one of 16 words from FirstLevelRhythms. Each higher level picks one of 8
        // words in its own 16-byte block of Rhythms. For example, level 3 with random 0x1237 reads
        // Rhythms + 32 + 6.
        int progression = _gunfireLevel == 1 ? FirstLevelRhythms + block + (random & 0x1E)
                                             : Rhythms + block + (random & 0x0E);
        _voices[2].Start = _file.Word(progression & 0xFFFF);
    }

    void ChooseShotGap()
    {
        // The low random byte plus 1 is divided by the level and made odd. For example, 59 at
        // level 2 gives 60 / 2 = 30, and 30 | 1 = 31.
        ushort random = (ushort)(((_gunfireRandom & 0xFF) + 1) / _gunfireLevel | 1);
        short gap = (short)unchecked((ushort)(_gunfireIntensity * ShotGapPerIntensity + random));
        // The gap is capped at 255. For example, intensity 3 with 31 gives 91, while intensity 13
        // gives 291, which is capped to 255.
        SetRhythmGap(gap <= 0xFF ? (byte)gap : (byte)0xFF);
    }

    /// <summary>
    /// RhythmGap is one byte past the start of RhythmTune, so this rewrites tune data that the
    /// rhythm voices read.
    /// </summary>
    void SetRhythmGap(byte gap) => _file.SetByte(RhythmGap, gap);

    sealed class Voice
    {
        /// <summary>
        /// Ticks counts down the current note's length, and 0 means idle. The Step fields are
        /// per-period changes, where 0 means no slide.
        /// </summary>
        public byte Ticks, BendStep, VolumeStep, PanStep;
        public byte Note, Program, Velocity, EarlyRelease, ReleaseCountdown;
        public byte VolumeCountdown, BendCountdown, PanCountdown;
        public byte Volume, Bend, Pan;
        public byte VolumePeriod, BendPeriod, PanPeriod, BendTicks;
        /// <summary>
        /// These are file offsets: the tune start, the read position, and the restart points of the
        /// inner and outer repeats.
        /// </summary>
        public ushort Start, Position, InnerStart, OuterStart;
        public ushort InnerRepeats, OuterRepeats, FollowingTune;
    }
}
