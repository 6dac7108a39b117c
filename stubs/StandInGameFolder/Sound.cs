// A STAND-IN for the original game's files, which can't be had here: the four sound drivers, each its name
// where CovertAction.Content's driver file looks for it and a data segment laid out as CovertAction.Content's driver files and CovertAction.Audio's drivers read
// it: the speaker's and the Tandy's a note for every sound and the theme as a short tune, the AdLib's one
// instrument, a note for every effect and the theme in every song, the Roland's set-up sending nothing.
using System.Buffers.Binary;

namespace CovertAction.StandIn;

/// <summary>The sound drivers of the stand-in folder.</summary>
public static class Sound
{
    /// <summary>Where the Roland driver's set-up messages lie, each ended by 0xFF; the stand-in's are all empty.</summary>
    const int RolandMessages = 0x1889, RolandMessagesEnd = 0x2d9f;

    /// <summary>The theme: each note in semitones above middle C, and its ticks (the drivers tick about 60 times a
    /// second).</summary>
    static readonly (int Note, int Ticks)[] Theme = [(0, 12), (3, 12), (7, 12), (12, 24)];

    /// <summary>Middle C's pitch in hertz.</summary>
    const double MiddleC = 261.63;

    /// <summary>An effect's note: its ticks, and its pitch in semitones above middle C.</summary>
    const int EffectTicks = 10, EffectNote = 12;

    /// <summary>The speaker driver's sounds (011 IbmSoundDriver, by command), each a list of notes of five words (a
    /// priority, the ticks, the noise's mask or the sweep's first divisor, the divisor or the sweep's other end, the
    /// glide each tick), a zero mask a rest of the first three, a zero word the list's end. The sounds of one note; the
    /// take-off's, whose repeats start at its second note; the teleprinter's click, a note and a rest whose mask and
    /// ticks the click variants replace; the theme's. DS:1104, no sound, stays empty.</summary>
    static readonly int[] SpeakerSounds = [80, 92, 126, 138, 166, 194, 206, 426, 578, 590, 602, 614, 642, 684, 696, 708,
        720, 732, 744, 756, 768, 780, 792, 804, 816, 828, 840, 922, 958, 970, 1062, 1092];
    const int TakeOff = 104, Teleprinter = 1074, ClickVariants = 1126, SpeakerTheme = 1134;

    /// <summary>A note's priority: a sound starts over one playing of no higher priority.</summary>
    const int Priority = 1;

    /// <summary>The timer's clock, which the speaker's divisor divides into its pitch.</summary>
    const double TimerClock = 1193182;

    /// <summary>The AdLib driver's instrument table (each a modulator, then a carrier of 22 bytes) and the carrier
    /// fields instrument 0 sets; the twelve F-numbers of C to B; each channel's modulator and carrier as indices
    /// into the chip's operator offsets (011 AdlibSoundDriver, 005 AdlibDriverFile).</summary>
    const int Instruments = 80, OperatorSize = 22, Attack = 0, Release = 3, Sustained = 4, Level = 6, Multiple = 9;
    const int NoteTable = 8234, ChannelOperators = 8262, OperatorOffsets = 8280, Channels = 9;

    /// <summary>The chip's sample rate, of which an F-number at block 4 is the pitch × 2^16.</summary>
    const double OplRate = 49716;

    /// <summary>The AdLib's tune events before the notes, its middle C (octave 4's C) and its full volume.</summary>
    const byte SetInstrument = 0xfc, SetVolume = 0xf9, AdlibMiddleC = 48, FullVolume = 63;

    /// <summary>The first voice's tune of each song (commands 2 and 39 to 43), and each effect's tune.</summary>
    static readonly int[] AdlibSongs = [1946, 6782, 7720, 3114, 5010, 5434];
    static readonly int[] AdlibEffects = [7842, 7856, 7870, 7884, 7892, 7902, 7910, 7918, 7938, 7962, 7970, 7978,
        7986, 7996, 8016, 8024, 8036, 8044, 8056, 8068, 8076, 8086, 8098, 8110, 8118, 8126, 8170, 8206, 8214];

    public static IEnumerable<(string Name, byte[] Contents)> Drivers()
    {
        var speaker = SpeakerSegment();
        var roland = new byte[Segments.Size];
        roland.AsSpan(RolandMessages..RolandMessagesEnd).Fill(0xff);
        yield return ("ASOUND.CA", Formats.Driver("Covert Adlib10-18-90", AdlibSegment()));
        yield return ("RSOUND.CA", Formats.Driver("RolandMT-32g15-10-90", roland));
        yield return ("ISOUND.CA", Formats.Driver("CovertActIBM10-12-90", speaker));
        // The Tandy's driver reads its segment in the speaker's layout.
        yield return ("TSOUND.CA", Formats.Driver("Tandy Covert10-09-90", speaker));
    }

    static double Pitch(int semitones) => MiddleC * Math.Pow(2, semitones / 12.0);

    static byte[] SpeakerSegment()
    {
        var segment = new byte[Segments.Size];
        // One note either way: as noise, divisors 1000 to about 2000; as a sweep, divisor 1000 held.
        int[] note = [Priority, EffectTicks, 1000, 1000, 0];
        foreach (int sound in SpeakerSounds)
        {
            Words(segment, sound, note);
        }
        Words(segment, TakeOff, [.. note, .. note]);
        Words(segment, Teleprinter, [.. note, Priority, EffectTicks, 0]);
        // The click's two variants: each its note's mask and its rest's ticks.
        Words(segment, ClickVariants, 1000, EffectTicks, 500, EffectTicks / 2);
        // Mask 1: the noise barely moves the divisor, a tone.
        int at = SpeakerTheme;
        foreach ((int pitch, int ticks) in Theme)
        {
            at = Words(segment, at, Priority, ticks, 1, (int)(TimerClock / Pitch(pitch)), 0);
        }
        return segment;
    }

    static byte[] AdlibSegment()
    {
        var segment = new byte[Segments.Size];
        // Instrument 0: a silent modulator over a carrier at full level that holds while keyed on.
        int carrier = Instruments + OperatorSize;
        (segment[carrier + Attack], segment[carrier + Release], segment[carrier + Sustained]) = (15, 15, 1);
        (segment[carrier + Level], segment[carrier + Multiple]) = (63, 1);
        for (int semitone = 0; semitone < 12; semitone++)
        {
            Words(segment, NoteTable + 2 * semitone, (int)Math.Round(Pitch(semitone) * (1 << 16) / OplRate));
        }
        for (int operatorIndex = 0; operatorIndex < 2 * Channels; operatorIndex++)
        {
            // Channel c's modulator is operator 2c and its carrier 2c + 1; the chip's modulators of channels 0 to 8
            // lie at 0, 1, 2, 8, 9, 10, 16, 17, 18, each carrier 3 past its modulator.
            int channel = operatorIndex / 2;
            segment[ChannelOperators + operatorIndex] = (byte)operatorIndex;
            segment[OperatorOffsets + operatorIndex] = (byte)(channel / 3 * 8 + channel % 3 + operatorIndex % 2 * 3);
        }
        foreach (int song in AdlibSongs)
        {
            Tune(segment, song, Theme);
        }
        foreach (int effect in AdlibEffects)
        {
            Tune(segment, effect, [(EffectNote, EffectTicks)]);
        }
        return segment;
    }

    /// <summary>An AdLib tune: instrument 0 at full volume, its notes, then a note of no ticks that ends it.</summary>
    static void Tune(byte[] segment, int at, (int Note, int Ticks)[] notes)
    {
        byte[] tune = [SetInstrument, 0, SetVolume, FullVolume,
            .. notes.SelectMany(n => new[] { (byte)(AdlibMiddleC + n.Note), (byte)n.Ticks }), 0, 0];
        tune.CopyTo(segment, at);
    }

    /// <summary>Little-endian words from <paramref name="at"/> on; returns where the next would go.</summary>
    static int Words(byte[] segment, int at, params int[] words)
    {
        foreach (int word in words)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(segment.AsSpan(at), (ushort)word);
            at += 2;
        }
        return at;
    }
}
