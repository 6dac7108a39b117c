namespace CovertAction.Audio.Synthesis;

/// <summary>An OPL3 FM synthesizer, emulated one sample at a time.</summary>
/// <remarks>
/// <para>The chip is eighteen two-operator channels, nine on each of its two register banks; in OPL3 mode
/// pairs of them can be linked into four-operator channels and each channel can reach the left output, the
/// right output or both. An operator is a sine looked up as a logarithm and turned back through an
/// exponential table, with its attenuation added in the logarithmic domain.</para>
/// <para>The rhythm section is an approximation: its instruments take phases derived from two operators and
/// a shared noise bit.</para>
/// </remarks>
public sealed class Opl3
{
    /// <summary>The chip's sample rate: its master clock divided by 288.</summary>
    public const double SampleRate = 14_318_180.0 / 288.0;

    /// <summary>
    /// The ceiling of the envelope and of an operator's summed attenuation; Operate silences
    /// anything at or past it.
    /// </summary>
    private const int MaxAttenuation = 511;

    /// <summary>A quarter sine as a negative base-2 logarithm; see <see cref="BuildLogSine"/>.</summary>
    private static readonly ushort[] LogSine = BuildLogSine();

    /// <summary>The exponential that turns the logarithm back; see <see cref="BuildExponent"/>.</summary>
    private static readonly ushort[] Exponent = BuildExponent();

    /// <summary>
    /// Twice the frequency multiple, so that register value 0 can mean one half; values 11, 13 and
    /// 15 repeat 10, 12 and 14.
    /// </summary>
    private static readonly int[] MultiplierTimesTwo =
        [1, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 20, 24, 24, 30, 30];

    /// <summary>The key-scale level by the top four bits of a channel's frequency number.</summary>
    private static readonly int[] KeyScaleLevelBase =
        [0, 32, 40, 45, 48, 51, 53, 55, 56, 58, 59, 60, 61, 62, 63, 64];

    /// <summary>
    /// Shifts for the register's top two bits; 8 means no key scaling, which Advance tests for.
    /// </summary>
    private static readonly int[] KeyScaleShift = [8, 1, 2, 0];

    /// <summary>The envelope increments over eight ticks, by the two low bits of the effective rate.</summary>
    private static readonly byte[,] EnvelopeSteps =
    {
        { 0, 1, 0, 1, 0, 1, 0, 1 },
        { 0, 1, 0, 1, 1, 1, 0, 1 },
        { 0, 1, 1, 1, 0, 1, 1, 1 },
        { 0, 1, 1, 1, 1, 1, 1, 1 },
    };

    /// <summary>
    /// From the low five bits of an operator register to an operator within its bank; −1 marks
    /// offsets with none, and offsets from 22 up have none either.
    /// </summary>
    private static readonly int[] OperatorAt = [0, 1, 2, 3, 4, 5, -1, -1, 6, 7, 8, 9, 10, 11, -1, -1, 12, 13, 14, 15, 16, 17];

    private readonly Operator[] _operators = new Operator[36];

    private readonly Channel[] _channels = new Channel[18];
    /// <summary>
    /// Both banks, indexed by the nine-bit register number.
    /// </summary>
    private readonly byte[] _registers = new byte[512];
    private uint _envelopeClock;
    private uint _lfoClock;
    private bool _opl3;
    private bool _waveformSelect;
    private bool _noteSelect;
    private bool _deepTremolo;
    private bool _deepVibrato;
    private bool _rhythm;
    private int _fourOperator;
    private byte _status;
    /// <summary>
    /// A linear-feedback register at zero would stay at zero, so it starts at 1.
    /// </summary>
    private uint _noise = 1;

    public Opl3()
    {
        for (var slot = 0; slot < _operators.Length; slot++)
            _operators[slot] = new();

        for (var global = 0; global < 18; global++)
        {
            var chip = global / 9;
            var local = global % 9;
            // Local channels 0 to 8 take their modulators from register offsets 0, 1, 2, 8, 9, 10,
            // 16, 17 and 18, and the carrier is three operators on: channel 4 uses operators 7 and
            // 10.
            var slot = chip * 18 + OperatorAt[local % 3 + local / 3 * 8];
            _channels[global] = new(_operators[slot], _operators[slot + 3]);
            _operators[slot].Channel = _channels[global];
            _operators[slot + 3].Channel = _channels[global];
        }
    }

    /// <summary>Whether the chip is in OPL3 mode rather than OPL2 compatibility.</summary>
    public bool Opl3Mode => _opl3;

    /// <summary>The top bits of the status register once a timer has overflowed; the chip keeps no timers.</summary>
    public byte Status => _status;

    /// <summary>The last value written to a register.</summary>
    public byte RegisterValue(int register) => _registers[register & 0x1FF];

    public void Write(int register, byte value)
    {
        // Bit 8 selects the bank.
        register &= 0x1FF;
        var chip = register >> 8;
        var offset = register & 0xFF;

        // OPL2 has 256 registers and ignores the other chip's 256, except for the bit switching OPL3 on.
        if (chip != 0 && !_opl3 && offset != 0x05)
            return;

        // Stored before decoding, so RegisterValue reports every write and UpdateKeys reads the
        // rhythm bits just written to 0xBD.
        _registers[register] = value;

        if (chip == 0)
        {
            switch (offset)
            {
                case 0x01:
                    _waveformSelect = (value & 0x20) != 0;
                    return;

                case 0x04:
                    if ((value & 0x80) != 0)
                        _status = 0;   // Reset, which clears the overflow flags without touching the masks.
                    else
                    {
                        // With no timers to run, starting an unmasked timer flags it as overflowed
                        // at once: bits 7 and 6 for timer 1, bits 7 and 5 for timer 2.
                        if ((value & 0x01) != 0 && (value & 0x40) == 0) _status |= 0xC0;
                        if ((value & 0x02) != 0 && (value & 0x20) == 0) _status |= 0xA0;
                    }
                    return;

                case 0x05 or 0x06 or 0x07:
                    // Not modelled.
                    return;

                case 0x08:
                    _noteSelect = (value & 0x40) != 0;
                    return;

                case 0xBD:
                    _deepTremolo = (value & 0x80) != 0;
                    _deepVibrato = (value & 0x40) != 0;
                    _rhythm = (value & 0x20) != 0;
                    UpdateKeys();
                    return;

                default:
                    // The operator and channel registers, handled below for both chips.
                    break;
            }
        }
        else
        {
            switch (offset)
            {
                case 0x04:
                    // Bits 0 to 2 pair channels 0 to 2 with channels 3 to 5 on the first bank;
                    // bits 3 to 5 do the same on the second.
                    _fourOperator = value & 0x3F;
                    return;

                case 0x05:
                    _opl3 = (value & 0x01) != 0;
                    return;
            }
        }

        // The operator registers.
        if (offset is >= 0x20 and <= 0x95 or >= 0xE0)
        {
            // Covers 0x20 to 0x95 and 0xE0 to 0xFF; the offset's top three bits pick the register
            // group below.
            var operatorOffset = offset & 0x1F;
            if (operatorOffset >= OperatorAt.Length || OperatorAt[operatorOffset] < 0)
                return;

            var slot = _operators[chip * 18 + OperatorAt[operatorOffset]];

            switch (offset & 0xE0)
            {
                case 0x20:
                    slot.Tremolo = (value & 0x80) != 0;
                    slot.Vibrato = (value & 0x40) != 0;
                    slot.Sustained = (value & 0x20) != 0;
                    slot.KeyScaleRate = (value & 0x10) != 0;
                    slot.Multiplier = MultiplierTimesTwo[value & 0x0F];
                    return;

                case 0x40:
                    slot.KeyScaleLevel = KeyScaleShift[value >> 6];
                    // Six bits in steps of four units: 63 is 252.
                    slot.TotalLevel = (value & 0x3F) << 2;
                    return;

                case 0x60:
                    slot.AttackRate = value >> 4;
                    slot.DecayRate = value & 0x0F;
                    return;

                case 0x80:
                    // Steps of 16 units, except that 15 reaches 496 rather than 240.
                    slot.SustainLevel = value >> 4 == 0x0F ? 0x1F << 4 : (value >> 4) << 4;
                    slot.ReleaseRate = value & 0x0F;
                    return;

                default:
                    slot.Waveform = value & 0x07;
                    return;
            }
        }

        if (offset is >= 0xA0 and <= 0xA8 || offset is >= 0xB0 and <= 0xB8 || offset is >= 0xC0 and <= 0xC8)
        {
            // The ranges above keep the low nibble at 0 to 8.
            var channel = _channels[chip * 9 + (offset & 0x0F)];

            switch (offset & 0xF0)
            {
                case 0xA0:
                    // A ten-bit F-number: its low eight bits here, its top two from 0xB0.
                    channel.Number = (channel.Number & 0x300) | value;
                    return;

                case 0xB0:
                    channel.Number = (channel.Number & 0xFF) | ((value & 0x03) << 8);
                    channel.Block = (value >> 2) & 0x07;
                    channel.KeyOn = (value & 0x20) != 0;
                    // Every channel's keys are re-evaluated, but SetKey acts only on a change, so
                    // the other channels are untouched.
                    UpdateKeys();
                    return;

                default:
                    channel.Feedback = (value >> 1) & 0x07;
                    channel.Additive = (value & 0x01) != 0;
                    channel.Left = (value & 0x10) != 0;
                    channel.Right = (value & 0x20) != 0;
                    return;
            }
        }
    }

    /// <summary>Keys every operator; with rhythm on, the rhythm channels also take keys from the rhythm register.</summary>
    private void UpdateKeys()
    {
        // Rhythm bits: 0x10 bass drum, 0x08 snare drum, 0x04 tom-tom, 0x02 top cymbal, 0x01 high
        // hat; each is ORed with its channel's own key-on.
        var rhythmKeys = _registers[0xBD];

        for (var global = 0; global < 18; global++)
        {
            var channel = _channels[global];
            var modulator = channel.KeyOn;
            var carrier = channel.KeyOn;

            if (_rhythm && global >= 6 && global <= 8)
                switch (global)
                {
                    case 6:
                        modulator |= (rhythmKeys & 0x10) != 0;
                        carrier |= (rhythmKeys & 0x10) != 0;
                        break;

                    case 7:
                        modulator |= (rhythmKeys & 0x01) != 0;   // The high hat.
                        carrier |= (rhythmKeys & 0x08) != 0;   // The snare drum.
                        break;

                    default:
                        modulator |= (rhythmKeys & 0x04) != 0;   // The tom-tom.
                        carrier |= (rhythmKeys & 0x02) != 0;   // The top cymbal.
                        break;
                }

            channel.Modulator.SetKey(modulator);
            channel.Carrier.SetKey(carrier);
        }
    }

    /// <summary>Advances the chip by one sample and sums its channels into a left and a right output; in OPL2
    /// mode both get every channel.</summary>
    public void Generate(out int left, out int right)
    {
        _envelopeClock++;
        _lfoClock++;

        // The noise bit: a 23-bit linear-feedback register, shifted every sample, that the rhythm section reads.
        _noise = (_noise & 1) != 0 ? (_noise >> 1) ^ 0x40_0181u : _noise >> 1;

        // The tremolo LFO is a 3.7 Hz triangle, four times deeper for the deep setting.
        var lfo = (int)((_lfoClock >> 6) % 210);
        var tremoloCounter = lfo < 105 ? lfo : 209 - lfo;
        var tremoloPosition = _deepTremolo ? tremoloCounter >> 2 : tremoloCounter >> 4;   // In attenuation steps.

        // The vibrato LFO steps every 1024 samples through eight positions.
        var vibrato = (int)(_lfoClock >>> 10) & 0x07;

        // Every operator advances, the second bank's too in OPL2 mode, so phases and envelopes
        // keep running while unheard.
        foreach (var slot in _operators)
            slot.Advance(_envelopeClock, vibrato, _deepVibrato, _noteSelect);

        left = 0;
        right = 0;

        for (var global = 0; global < 18; global++)
        {
            // In OPL2 mode the second chip's registers are not addressable, and its channels are dead.
            if (global >= 9 && !_opl3)
                break;

            var channel = _channels[global];
            var local = global % 9;

            // A four-operator pair is sounded from its first channel; the second channel adds nothing of its own.
            if (_opl3 && (uint)(local - 3) <= 2 && (_fourOperator & (1 << (local - 3 + 3 * (global / 9)))) != 0)
                continue;

            int output;

            // Channels 0 to 2 lead a pair, with the channel three on as its second half.
            if (_opl3 && (uint)local <= 2 && (_fourOperator & (1 << (local + 3 * (global / 9)))) != 0)
            {
                var second = _channels[global + 3];
                output = FourOperator(channel, second, tremoloPosition);
            }
            else if (_rhythm && global >= 6 && global <= 8)
            {
                // Only the first bank's channels 6 to 8 become rhythm; the second bank's stay
                // melodic.
                output = Rhythm(global, tremoloPosition);
            }
            else
            {
                output = TwoOperator(channel, tremoloPosition);
            }

            // OPL2 mode ignores the Left and Right bits.
            if (!_opl3 || channel.Left) left += output;
            if (!_opl3 || channel.Right) right += output;
        }
    }

    /// <summary>The modulator's feedback: the sum of its last two outputs, shifted down by the channel's feedback
    /// setting.</summary>
    private int FeedbackOf(Channel channel) =>
        channel.Feedback == 0 ? 0 : (channel.Modulator.Previous + channel.Modulator.Output) >> (9 - channel.Feedback);

    /// <summary>One two-operator channel: the modulator's output is the carrier's phase or the pair's sum.</summary>
    private int TwoOperator(Channel channel, int tremolo)
    {
        // Feedback 7 shifts the last two outputs' sum down by 2, feedback 1 by 8; the output is
        // remembered before the carrier runs, so the next sample's feedback sees it.
        var modulator = Operate(channel.Modulator, channel.Modulator.PhaseIndex + FeedbackOf(channel), tremolo);
        channel.Modulator.Remember(modulator);

        return channel.Additive
            ? modulator + Operate(channel.Carrier, channel.Carrier.PhaseIndex, tremolo)
            : Operate(channel.Carrier, channel.Carrier.PhaseIndex + modulator, tremolo);
    }

    /// <summary>Two channels as one chain of four operators, their two connection bits choosing the algorithm.</summary>
    private int FourOperator(Channel first, Channel second, int tremolo)
    {
        var modulator = Operate(first.Modulator, first.Modulator.PhaseIndex + FeedbackOf(first), tremolo);
        first.Modulator.Remember(modulator);

        var firstCarrier = first.Carrier;
        var secondModulator = second.Modulator;
        var secondCarrier = second.Carrier;

        // 0 chains all four; 1 adds the first modulator to a chain of three; 2 adds two chains of
        // two; 3 adds the first modulator, a chain of two and the last carrier alone.
        return ((first.Additive ? 1 : 0) | (second.Additive ? 2 : 0)) switch
        {
            0 => Operate(secondCarrier, secondCarrier.PhaseIndex
                + Operate(secondModulator, secondModulator.PhaseIndex
                    + Operate(firstCarrier, firstCarrier.PhaseIndex + modulator, tremolo), tremolo), tremolo),

            1 => modulator
                + Operate(secondCarrier, secondCarrier.PhaseIndex
                    + Operate(secondModulator, secondModulator.PhaseIndex
                        + Operate(firstCarrier, firstCarrier.PhaseIndex, tremolo), tremolo), tremolo),

            2 => Operate(firstCarrier, firstCarrier.PhaseIndex + modulator, tremolo)
                + Operate(secondCarrier, secondCarrier.PhaseIndex
                    + Operate(secondModulator, secondModulator.PhaseIndex, tremolo), tremolo),

            _ => modulator
                + Operate(secondModulator, secondModulator.PhaseIndex + Operate(firstCarrier, firstCarrier.PhaseIndex, tremolo), tremolo)
                + Operate(secondCarrier, secondCarrier.PhaseIndex, tremolo),
        };
    }

    /// <summary>Three channels and five instruments of percussion.</summary>
    /// <remarks>The bass drum is an ordinary two-operator channel; the high hat, snare drum and top cymbal take
    /// phases derived from the high hat's and top cymbal's operators and the noise bit, and the tom-tom runs at
    /// its own phase.</remarks>
    private int Rhythm(int global, int tremolo)
    {
        var hatModulator = _channels[7].Modulator;
        var cymbal = _channels[8].Carrier;
        var hatPhase = hatModulator.PhaseIndex;
        var cymbalPhase = cymbal.PhaseIndex;

        // ^ binds tighter than |, so phase bits 2 and 7 are XORed before bit 3 is ORed in.
        var hatNoise = ((((hatPhase >> 2) ^ (hatPhase >> 7) | (hatPhase >> 3)) & 1) != 0)
            || (((cymbalPhase >> 3) ^ (cymbalPhase >> 5)) & 1) != 0;
        var noise = (_noise & 1) != 0;

        switch (global)
        {
            // The bass drum: two operators like any other, at double level.
            case 6:
            {
                var bassDrum = _channels[6];
                var output = Operate(bassDrum.Modulator, bassDrum.Modulator.PhaseIndex + FeedbackOf(bassDrum), tremolo);
                bassDrum.Modulator.Remember(output);

                return (bassDrum.Additive
                    ? Operate(bassDrum.Carrier, bassDrum.Carrier.PhaseIndex, tremolo)
                    : Operate(bassDrum.Carrier, bassDrum.Carrier.PhaseIndex + output, tremolo)) * 2;
            }

            // The high hat and the snare drum.
            case 7:
            {
                // The high hat's phase is one of four fixed values picked by the two bits, never
                // its operator's own, but it still goes through Operate, so its envelope and level
                // apply.
                var highHatPhase = hatNoise ? noise ? 0x2D0 : 0x234 : noise ? 0x34 : 0xD0;
                // Bit 8 of the high hat's phase picks the snare's half-cycle, and the noise bit
                // flips it.
                var snarePhase = ((hatPhase & 0x100) != 0 ? 0x200 : 0x100) ^ (noise ? 0x100 : 0);

                return (Operate(hatModulator, highHatPhase, tremolo)
                    + Operate(_channels[7].Carrier, snarePhase, tremolo)) * 2;
            }

            // The tom-tom and the top cymbal.
            default:
            {
                var tom = _channels[8].Modulator;

                return (Operate(tom, tom.PhaseIndex, tremolo)
                    + Operate(cymbal, hatNoise ? 0x300 : 0x100, tremolo)) * 2;
            }
        }
    }

    private int Operate(Operator op, int phase, int tremolo)
    {
        // The sum can pass 511, since each term is bounded on its own; anything at or past it is
        // silent.
        var attenuation = op.Envelope + op.TotalLevel + op.KeyScaleAttenuation + (op.Tremolo ? tremolo : 0);
        if (attenuation >= MaxAttenuation)
            return 0;

        // Eight waveforms in OPL3 mode, the first four in OPL2 with waveform select on, otherwise
        // only the sine.
        var waveform = _opl3 ? op.Waveform : _waveformSelect ? op.Waveform & 0x03 : 0;

        // Masking wraps any phase, negative sums from modulation included, into ten bits; one
        // attenuation unit is eight log units, a thirty-second of a doubling.
        return Wave(waveform, phase & 0x3FF, attenuation << 3);
    }

    /// <summary>One operator's waveform at a ten-bit phase and an attenuation in the log table's units.</summary>
    internal static int Wave(int waveform, int phase, int attenuation)
    {
        var sign = false;
        int log;

        // 0 is a sine, 1 its positive half, 2 both halves made positive, 3 the rising quarter of
        // each half, 4 a double-speed sine in the first half, 5 that with both halves positive.
        switch (waveform)
        {
            case 0:
                sign = (phase & 0x200) != 0;
                log = Quarter(phase);
                break;

            case 1:
                if ((phase & 0x200) != 0)
                    return 0;
                log = Quarter(phase);
                break;

            case 2:
                log = Quarter(phase);
                break;

            case 3:
                if ((phase & 0x100) != 0)
                    return 0;
                log = LogSine[phase & 0xFF];
                break;

            case 4:
                if ((phase & 0x200) != 0)
                    return 0;
                sign = (phase & 0x100) != 0;
                log = Quarter(phase << 1);
                break;

            case 5:
                if ((phase & 0x200) != 0)
                    return 0;
                log = Quarter(phase << 1);
                break;

            // A square wave, and then a logarithmic sawtooth.
            case 6:
                sign = (phase & 0x200) != 0;
                log = 0;
                break;

            default:
                sign = (phase & 0x200) != 0;
                log = (sign ? ~phase & MaxAttenuation : phase & MaxAttenuation) << 3;
                break;
        }

        log += attenuation;

        // An operator that reads as zero at its original resolution is at full attenuation.
        if (log >= 0x1A00)
            return 0;

        // The log's low eight bits index the exponential table, and the bits above them are how far to shift
        // the result down.
        var magnitude = (Exponent[~log & 0xFF] | 0x400) << 1 >> (log >> 8);

        return sign ? -magnitude : magnitude;
    }

    /// <summary>A quarter of a cycle read forwards or backwards, which is all the remaining shapes want.</summary>
    private static int Quarter(int phase) => (phase & 0x100) == 0
        ? LogSine[phase & 0xFF]
        : LogSine[(~phase) & 0xFF];

    /// <summary>A quarter sine as −log2 in 256ths, sampled at the middle of each of its 256 steps.</summary>
    private static ushort[] BuildLogSine()
    {
        var table = new ushort[256];
        for (var i = 0; i < table.Length; i++)
            table[i] = (ushort)Math.Round(-Math.Log2(Math.Sin((i + 0.5) * Math.PI / 512d)) * 256d);
        return table;
    }

    /// <summary>2^(x/256) − 1 in 1024ths, for each of the 256 fractions x.</summary>
    private static ushort[] BuildExponent()
    {
        var table = new ushort[256];
        for (var i = 0; i < table.Length; i++)
            table[i] = (ushort)Math.Round((Math.Pow(2d, i / 256d) - 1d) * 1024d);
        return table;
    }

    /// <summary>A channel's registers, and its two operators.</summary>
    private sealed class Channel(Operator modulator, Operator carrier)
    {
        public Operator Modulator { get; } = modulator;

        public Operator Carrier { get; } = carrier;

        public int Number { get; set; }

        public int Block { get; set; }

        public bool KeyOn { get; set; }

        public int Feedback { get; set; }

        public bool Additive { get; set; }

        /// <summary>
        /// Both sides stay on until the channel's 0xC0 register is written, and only OPL3 mode
        /// reads them.
        /// </summary>
        public bool Left { get; set; } = true;

        public bool Right { get; set; } = true;
    }

    /// <summary>One operator: a phase generator, an envelope and the registers that drive them.</summary>
    private sealed class Operator
    {
        /// <summary>
        /// A 20-bit phase accumulator; PhaseIndex takes its top ten bits.
        /// </summary>
        private uint _phase;
        private bool _key;
        /// <summary>
        /// An operator starts released and at full attenuation, so it is silent until keyed.
        /// </summary>
        private Stage _stage = Stage.Release;

        public Channel Channel { get; set; } = null!;

        public bool Tremolo { get; set; }

        public bool Vibrato { get; set; }

        public bool Sustained { get; set; }

        public bool KeyScaleRate { get; set; }

        /// <summary>
        /// 1 is register value 0, half the base frequency.
        /// </summary>
        public int Multiplier { get; set; } = 1;

        /// <summary>
        /// Matches register value 0: no key scaling.
        /// </summary>
        public int KeyScaleLevel { get; set; } = 8;

        public int TotalLevel { get; set; }

        public int AttackRate { get; set; }

        public int DecayRate { get; set; }

        public int SustainLevel { get; set; }

        public int ReleaseRate { get; set; }

        public int Waveform { get; set; }

        public int KeyScaleAttenuation { get; private set; }

        public int Envelope { get; private set; } = MaxAttenuation;

        /// <summary>The top ten bits of the phase.</summary>
        public int PhaseIndex => (int)(_phase >> 10);

        public int Output { get; private set; }

        public int Previous { get; private set; }

        public void Remember(int output)
        {
            Previous = Output;
            Output = output;
        }

        /// <summary>A key-on restarts the phase and the attack; a key-off starts the release.</summary>
        public void SetKey(bool on)
        {
            // Only edges act: a key held on does not restart, and the attack begins from the
            // envelope's current level.
            if (on && !_key)
            {
                _phase = 0;
                _stage = Stage.Attack;
            }
            else if (!on && _key)
            {
                _stage = Stage.Release;
            }
            _key = on;
        }

        /// <summary>Advances the phase and the envelope by one sample.</summary>
        public void Advance(uint clock, int vibratoPosition, bool deepVibrato, bool noteSelect)
        {
            var number = Channel.Number;
            var block = Channel.Block;

            // F-number 0x3FF at block 7 gives 64 × 4 − 32 = 224 before the key-scale shift; a
            // result of zero or less counts as none.
            var keyScale = KeyScaleLevelBase[number >> 6] * 4 - ((8 - block) << 5);
            KeyScaleAttenuation = keyScale <= 0 || KeyScaleLevel == 8 ? 0 : keyScale >> KeyScaleLevel;

            if (Vibrato)
            {
                // The depth comes from the F-number's top three bits: none, half, full, half over
                // positions 0 to 3, negated over 4 to 7, and halved again unless deep.
                var range = (number >> 7) & 0x07;
                var depth = (vibratoPosition & 0x03) switch
                {
                    0 => 0,
                    1 or 3 => range >> 1,
                    _ => range,
                };
                if (!deepVibrato)
                    depth >>= 1;
                number += vibratoPosition >= 4 ? -depth : depth;
            }

            // Multiplier is doubled, so the halving puts it back: F-number 0x200 at block 4 with a
            // multiple of 1 adds 8192 a sample, one 20-bit cycle per 128 samples, about 388 Hz.
            _phase = (_phase + (uint)(((number << block) >> 1) * Multiplier)) & 0xFFFFF;

            // A sustained operator holds in sustain; an unsustained one already falls there at its
            // release rate.
            var rate = _stage switch
            {
                Stage.Attack => AttackRate,
                Stage.Decay => DecayRate,
                Stage.Sustain => Sustained ? 0 : ReleaseRate,
                _ => ReleaseRate,
            };

            var step = 0;
            if (rate != 0)
            {
                // Block times two plus one F-number bit, so 0 to 15; without key-scale rate only
                // its top two bits count.
                var keyScaleRate = (block << 1) | ((number >> (noteSelect ? 8 : 9)) & 1);
                // Rate 15 with a key scale of 15 gives 75, capped to 63.
                var effective = Math.Min(63, rate * 4 + (KeyScaleRate ? keyScaleRate : keyScaleRate >> 2));
                var shift = effective >> 2;
                var fraction = effective & 3;

                // Below shift 12 the envelope moves on one sample in 2^(12 − shift), every fourth
                // at shift 10; from 12 up it moves every sample by a larger step.
                if (shift < 12)
                {
                    var period = 12 - shift;
                    if (((int)clock & ((1 << period) - 1)) == 0)
                        step = EnvelopeSteps[fraction, (int)(clock >> period) & 7];
                }
                else
                {
                    step = EnvelopeSteps[fraction, (int)clock & 7] << (shift - 12);
                }

                // Rates from 60 up skip the attack.
                if (_stage == Stage.Attack && effective >= 60)
                    Envelope = 0;
            }

            switch (_stage)
            {
                case Stage.Attack:
                    if (Envelope == 0)
                    {
                        _stage = Stage.Decay;
                        return;
                    }
                    if (step != 0)
                    {
                        // ~Envelope is −Envelope − 1, so each step is a fraction of the remaining
                        // distance and at least one: 511 with step 1 falls by 64 to 447.
                        Envelope += (~Envelope * step) >> 3;
                        if (Envelope <= 0)
                        {
                            Envelope = 0;
                            _stage = Stage.Decay;
                        }
                    }
                    break;

                case Stage.Decay:
                    // The check comes before the step, so the stage changes on the sample after
                    // the level is reached.
                    if (Envelope >= SustainLevel)
                    {
                        _stage = Stage.Sustain;
                        return;
                    }
                    Envelope = Math.Min(MaxAttenuation, Envelope + step);
                    break;

                default:
                    Envelope = Math.Min(MaxAttenuation, Envelope + step);
                    break;
            }
        }
    }

    private enum Stage
    {
        Attack,
        Decay,
        Sustain,
        Release,
    }
}
