// A STAND-IN for the MT-32 emulator binding (namespace Mt32emu) that CovertAction.Audio.Mt32's Mt32Synth calls. The emulator
// library and its binding can't be had here, and the synthesizer is a device, so this holds only the members
// Mt32Synth calls. It emulates nothing: without a control and a PCM ROM OpenSynth fails as the emulator does,
// so Mt32Synth.TryOpen returns null and the Roland choice falls back to the AdLib; with them it opens, takes
// the MIDI messages and renders silence.
namespace Mt32emu;

/// <summary>How the emulator shapes its analog output.</summary>
public enum AnalogOutputMode
{
    DigitalOnly,
    Coarse,
    Accurate,
    Oversampled,
}

/// <summary>A failure the emulator reports.</summary>
public sealed class Mt32EmuException(string message) : Exception(message);

/// <summary>What the emulator tells its host as it runs.</summary>
public interface IMt32ReportHandler
{
    void PrintDebug(string message);
    void OnErrorControlROM();
    void OnErrorPCMROM();
    void ShowLCDMessage(string message);
    void OnMIDIMessagePlayed();
    bool OnMIDIQueueOverflow();
    void OnMIDISystemRealtime(byte data);
    void OnDeviceReset();
    void OnDeviceReconfig();
    void OnNewReverbMode(byte mode);
    void OnNewReverbTime(byte time);
    void OnNewReverbLevel(byte level);
    void OnPolyStateChanged(byte partNumber);
    void OnProgramChanged(byte partNumber, string soundGroupName, string patchName);
}

/// <summary>The descriptions of the ROMs an opened synth runs on.</summary>
public sealed record Mt32RomInfo(string ControlRomDescription, string PcmRomDescription);

/// <summary>The emulator's library-wide calls.</summary>
public static class Mt32GlobalState
{
    public static string LibraryVersionText => "stand-in";

    public static AnalogOutputMode GetBestAnalogOutputMode(int sampleRate) => AnalogOutputMode.Accurate;
}

/// <summary>One emulated synth: ROMs are added, then it is opened at a rate and played.</summary>
public sealed class Mt32Context(IMt32ReportHandler reports) : IDisposable
{
    private readonly List<string> _roms = [];

    public AnalogOutputMode AnalogOutputMode { get; set; }

    public void AddRom(string path)
    {
        if (!File.Exists(path))
        {
            reports.PrintDebug("ROM not found: " + path);
            throw new Mt32EmuException("ROM file not found: " + path);
        }
        _roms.Add(path);
    }

    public void SetSampleRate(int sampleRate)
    {
    }

    public void OpenSynth()
    {
        if (_roms.Count < 2)
            throw new Mt32EmuException("no control and PCM ROMs added");
    }

    public Mt32RomInfo GetRomInfo() => _roms.Count < 2
        ? throw new Mt32EmuException("the synth is not open")
        : new Mt32RomInfo(Path.GetFileName(_roms[0]), Path.GetFileName(_roms[1]));

    public void PlayMessage(uint message)
    {
    }

    public void PlaySysex(ReadOnlySpan<byte> sysex)
    {
    }

    public void Render(Span<short> interleavedStereo) => interleavedStereo.Clear();

    public void Dispose()
    {
    }
}
