/*
 * Wraps an mt32emu context as an IMidiSynth. TryOpen finds the ROMs, builds and opens a context,
 * and hands it to a new instance. That instance forwards short messages, sysex and rendering
 * straight to the context and disposes it with itself. All emulator reports go to QuietReports,
 * which ignores them.
 */
using CovertAction.Audio.Synthesis;
using Mt32emu;

namespace CovertAction.Audio.Mt32;

public sealed class Mt32Synth : IMidiSynth
{
    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    readonly Mt32Context _context;

    Mt32Synth(Mt32Context context, string description)
    {
        _context = context;
        Description = description;
    }

    /// <summary>Loads the control ROM and PCM ROM for <paramref name="module"/> found under <paramref name="romFolder"/>
    /// and opens the emulator at <paramref name="sampleRate"/>. Returns null with <paramref name="message"/>
    /// set when the ROMs are missing or the emulator cannot be opened.</summary>
    public static Mt32Synth? TryOpen(string romFolder, RolandModule module,
        int sampleRate, out string? message)
    {
        var roms = Mt32Roms.Find(romFolder, module, out message);
        if (roms is null)
            return null; // message already says why
        // Declared outside the try so the catch can dispose a context whose setup failed partway.
        Mt32Context? context = null;
        try
        {
            context = new(new QuietReports());
            // Find returns the control ROM first and the PCM ROM second, and they are added in
            // that order.
            foreach (var rom in roms)
                context.AddRom(rom);
            // The output mode and sample rate are set before OpenSynth, so the synth opens with
            // them.
            context.AnalogOutputMode = Mt32GlobalState.GetBestAnalogOutputMode(sampleRate);
            context.SetSampleRate(sampleRate);
            context.OpenSynth();
            var info = context.GetRomInfo();
            // On success the message becomes Description; the folder shown is taken from the
            // control ROM path.
            message = $"{info.ControlRomDescription} / {info.PcmRomDescription} ({Path.GetDirectoryName(roms[0])}), " +
                $"mt32emu {Mt32GlobalState.LibraryVersionText}";
            return new(context, message);
        }
        catch (Exception ex) when (ex is Mt32EmuException or IOException or DllNotFoundException or BadImageFormatException)
        {
            // Only emulator errors, I/O errors, missing native libraries or badly formatted native
            // libraries reach here; context is still null if its constructor threw.
            context?.Dispose();
            message = "MT-32 emulation unavailable: " + ex.Message;
            return null;
        }
    }

    public string Description { get; }

    public void PlayShortMessage(uint message) => _context.PlayMessage(message);
    public void PlaySysex(ReadOnlySpan<byte> sysex) => _context.PlaySysex(sysex);
    public void Render(Span<short> interleavedStereo) => _context.Render(interleavedStereo);
    public void Dispose() => _context.Dispose();
}

/// <summary>Discards every report from the emulator.</summary>
internal sealed class QuietReports : IMt32ReportHandler
{
    public void PrintDebug(string message) { }
    public void OnErrorControlROM() { }
    public void OnErrorPCMROM() { }
    public void ShowLCDMessage(string message) { }
    public void OnMIDIMessagePlayed() { }
    /// <summary>
    /// This is the only handler that returns a value, and it always answers false.
    /// </summary>
    public bool OnMIDIQueueOverflow() => false;
    public void OnMIDISystemRealtime(byte data) { }
    public void OnDeviceReset() { }
    public void OnDeviceReconfig() { }
    public void OnNewReverbMode(byte mode) { }
    public void OnNewReverbTime(byte time) { }
    public void OnNewReverbLevel(byte level) { }
    public void OnPolyStateChanged(byte partNumber) { }
    public void OnProgramChanged(byte partNumber, string soundGroupName, string patchName) { }
}
