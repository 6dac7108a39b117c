using System.Buffers.Binary;
using CovertAction.Audio;
using CovertAction.Audio.Adlib;
using CovertAction.Audio.Mt32;
using CovertAction.Audio.Roland;
using CovertAction.Audio.Speaker;
using CovertAction.Audio.Synthesis;
using CovertAction.Audio.Tandy;
using CovertAction.Content;
using CovertAction.Platform;

namespace CovertAction.Tests;

public class AudioTests
{
    const int Rate = 44100;

    sealed class StillClock : IClock
    {
        public long Milliseconds => 0;
        public long UnixSeconds => 0;
        public void Sleep(int milliseconds) { }
    }

    /// <summary>A driver file: an MZ executable whose image names the driver at byte 16 and holds its data
    /// segment from paragraph 4 on.</summary>
    internal static byte[] DriverFile(string name, byte[] segment)
    {
        var file = new byte[32 + 64 + segment.Length];
        file[0] = (byte)'M'; file[1] = (byte)'Z';
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), (ushort)(file.Length % 512));
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(4), (ushort)((file.Length + 511) / 512));
        file[8] = 2;
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(file, 32 + 16);
        file[32 + 42] = 4;
        segment.CopyTo(file, 96);
        return file;
    }

    internal static void Words(byte[] segment, int at, params ushort[] words)
    {
        foreach (var word in words)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(segment.AsSpan(at), word);
            at += 2;
        }
    }

    /// <summary>The speaker drivers' command 3, one noise note, and command 5, one sweep note: each at
    /// divisor 1000 for 20 ticks.</summary>
    static byte[] SpeakerSegment()
    {
        var segment = new byte[1200];
        Words(segment, 138, 1, 20, 0x0f, 1000, 0);
        Words(segment, 194, 1, 20, 1000, 1000, 0);
        return segment;
    }

    /// <summary>How far apart the highest and lowest samples rendered over the given seconds lie: zero is
    /// silence, a level held still.</summary>
    static int Swing(IPcmSource source, double seconds)
    {
        var samples = new short[(int)(Rate * seconds) * 2];
        source.Render(samples);
        return samples.Max() - samples.Min();
    }

    /// <summary>A command's sound, then the swing once command 0 has stopped it and 0.2 seconds have passed.</summary>
    static (int Sound, int Stopped) SoundThenStop(ClockedSoundDriver driver, int command)
    {
        driver.PlaySound(command);
        int sound = Swing(driver, 0.1);
        driver.PlaySound(0);
        Swing(driver, 0.2);
        return (sound, Swing(driver, 0.1));
    }

    [Fact]
    public void SpeakerDriverSoundsACommandAndStops()
    {
        var file = SpeakerDriverFile.Read(DriverFile("CovertActIBM10-12-90", SpeakerSegment()));
        var driver = IbmSoundDriver.OnSpeaker(file, Rate, new StillClock());
        Assert.Equal(0, Swing(driver, 0.05));
        var (sound, stopped) = SoundThenStop(driver, 5);
        Assert.True(sound > 2000);
        Assert.Equal(0, stopped);
    }

    [Fact]
    public void AdlibDriverSoundsACommandAndStops()
    {
        var segment = new byte[9000];
        // Instrument 0: a silent modulator over a carrier at full level that holds while keyed on.
        segment[80 + 22] = 15; segment[80 + 22 + 3] = 15; segment[80 + 22 + 4] = 1;
        segment[80 + 22 + 6] = 63; segment[80 + 22 + 9] = 1; segment[80 + 13] = 1;
        Words(segment, 8234, 343);
        byte[] operators = [0, 3, 1, 4, 2, 5, 8, 11, 9, 12, 10, 13, 16, 19, 17, 20, 18, 21];
        for (int i = 0; i < 18; i++)
        {
            segment[8262 + i] = (byte)i;
            segment[8280 + i] = operators[i];
        }
        // Command 3's tune in voice 3: the instrument, full volume, C of octave 4 for 100 ticks, the end.
        new byte[] { 0xfc, 0, 0xf9, 63, 48, 100, 0, 0 }.CopyTo(segment, 7842);
        var file = AdlibDriverFile.Read(DriverFile("Covert Adlib10-18-90", segment));
        var driver = AdlibSoundDriver.OnOpl(file, Rate, new StillClock());
        Assert.Equal(0, Swing(driver, 0.05));
        // Stopped, the chip holds a still level: every register zeroed keeps the envelope and stops the phase.
        var (sound, stopped) = SoundThenStop(driver, 3);
        Assert.True(sound > 2000);
        Assert.Equal(0, stopped);
    }

    [Fact]
    public void TandyDriverSoundsACommandAndStops()
    {
        byte[] segment = TandyDriverFile.Segment(DriverFile("Tandy Covert10-09-90", SpeakerSegment()));
        var driver = TandySoundDriver.OnChip(segment, Rate, new StillClock());
        var (sound, stopped) = SoundThenStop(driver, 3);
        Assert.True(sound > 2000);
        Assert.Equal(0, stopped);

        // A second pause keeps the first one's silence for the resume to give back; fixed, the sound returns.
        foreach (var fix in new[] { false, true })
        {
            driver = TandySoundDriver.OnChip(segment, Rate, new StillClock(), fix);
            foreach (var command in new[] { 3, 37, 37, 38 })
                driver.PlaySound(command);
            Assert.Equal(fix, Swing(driver, 0.1) > 2000);
        }
    }

    [Fact]
    public void TimerInterruptsAtTheDivisorsRate()
    {
        int ticks = 0;
        var rates = new List<int>();
        var file = SpeakerDriverFile.Read(DriverFile("CovertActIBM10-12-90", SpeakerSegment()));
        var driver = IbmSoundDriver.OnSpeaker(file, Rate, new StillClock(), e =>
        {
            if (e.Kind == SoundDeviceEventKind.TimerTick) ticks++;
            if (e.Kind == SoundDeviceEventKind.TimerRate) rates.Add(e.Value);
        });
        // A new divisor takes effect once the period in progress ends, so each rate is counted after that.
        Swing(driver, 0.1);
        ticks = 0;
        Swing(driver, 1);
        // 1,193,182 / 19600 is 60.9 a second.
        Assert.Equal([IbmSoundDriver.SlowDivisor], rates);
        Assert.InRange(ticks, 60, 61);
        // The sweep's trill takes the fast timer, 1,193,182 / 3976, 300.1 a second.
        driver.PlaySound(5);
        Swing(driver, 0.05);
        ticks = 0;
        Swing(driver, 0.25);
        Assert.Equal(IbmSoundDriver.FastDivisor, rates[^1]);
        Assert.InRange(ticks, 74, 76);
    }

    sealed class Level(short value) : IPcmSource
    {
        public void Render(Span<short> interleavedStereo) => interleavedStereo.Fill(value);
    }

    [Fact]
    public void MixerSumsAndSaturates()
    {
        var samples = new short[4];
        new PcmMixer(new Level(1000), new Level(-3000)).Render(samples);
        Assert.All(samples, s => Assert.Equal(-2000, s));
        new PcmMixer(new Level(30000), new Level(10000)).Render(samples);
        Assert.All(samples, s => Assert.Equal(short.MaxValue, s));
        new PcmMixer(new Level(-30000), new Level(-10000)).Render(samples);
        Assert.All(samples, s => Assert.Equal(short.MinValue, s));
    }

    sealed class MidiRecorder : IMidiSynth
    {
        public readonly List<uint> Messages = [];
        public void PlayShortMessage(uint message) => Messages.Add(message);
        public void PlaySysex(ReadOnlySpan<byte> sysex) { }
        public void Render(Span<short> interleavedStereo) => interleavedStereo.Clear();
        public void Dispose() { }
    }

    [Fact]
    public void RolandDriverBytesReachTheMidiPort()
    {
        var segment = new byte[0x2da0];
        // Every SysEx the set-up sends, and its header, is empty.
        segment.AsSpan(0x1889).Fill(0xff);
        var file = RolandDriverFile.Read(DriverFile("RolandMT-32g15-10-90", segment));
        var synth = new MidiRecorder();
        const uint AllNotesOffOnChannel9 = 0xb9 | 123 << 8;
        var driver = RolandSoundDriver.OnMidi(file, synth, Rate, new StillClock());
        Assert.Single(synth.Messages, AllNotesOffOnChannel9);
        driver.PlaySound(0);
        Assert.Equal(2, synth.Messages.Count(m => m == AllNotesOffOnChannel9));
        // Gear 0 with no engine note playing has no note to end, so nothing goes out.
        int sent = synth.Messages.Count;
        driver.PlaySound(26, 0);
        Assert.Equal(sent, synth.Messages.Count);
    }

    [Fact]
    public void Mt32WithoutRomsSaysSo()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Null(Mt32Synth.TryOpen(folder, RolandModule.Mt32, Rate, out string? message));
            Assert.Contains("no MT-32 control and PCM ROM files", message);
            Assert.Null(Mt32Synth.TryOpen(Path.Combine(folder, "none"), RolandModule.Cm32l, Rate, out message));
            Assert.Contains("not found", message);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
