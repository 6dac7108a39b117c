using System.Buffers.Binary;

namespace CovertAction.Content;

/// <summary>One operator of an AdLib instrument, field by field in the order the driver's table holds them.</summary>
public sealed record AdlibOperator(byte Attack, byte Decay, byte Sustain, byte Release, byte Sustained, byte KeyScaleRate, byte Level,
    byte KeyScaleLevel, byte Waveform, byte Multiple, byte Feedback, byte Tremolo, byte Vibrato, byte FrequencyModulation);

/// <summary>The noise sweep an instrument carries: its tick count, mask, frequency and step.</summary>
public sealed record NoiseSweep(byte Ticks, ushort Mask, ushort Frequency, ushort Step);

/// <summary>One instrument of the driver's table: its modulator and carrier operators and its noise sweep.</summary>
public sealed record AdlibInstrument(int Number, AdlibOperator Modulator, AdlibOperator Carrier, NoiseSweep Noise);

/// <summary>The AdLib sound driver ASOUND.CA, held as the data segment of its executable image.</summary>
public sealed class AdlibDriverFile
{
    /// <summary>The number of instruments in the driver's table.</summary>
    public const int Instruments = 42;

    // where the driver's name stands in the image
    const int NameOffset = 16;

    // the image word holding the data segment's paragraph
    const int DataSegmentWord = 42;
    /// <summary>
    /// Each instrument holds a modulator block and then a carrier block of 22 bytes each, so it
    /// takes 44 bytes. All table offsets count from the start of the data segment.
    /// </summary>
    const int InstrumentTable = 80;
    const int InstrumentSize = 44;
    const int OperatorSize = 22;
    /// <summary>
    /// The gaps leave 28 bytes of note words before the channel table, and 18 bytes, two per
    /// channel, before the operator offset table.
    /// </summary>
    const int NoteTable = 8234;
    const int ChannelOperatorTable = 8262;
    const int OperatorOffsetTable = 8280;

    /// <summary>
    /// This is the image from the data segment's first byte on, so every offset used here is
    /// DS-relative.
    /// </summary>
    readonly byte[] _data;

    private static ReadOnlySpan<byte> Name => "Covert Adlib10-18-90"u8;

    private AdlibDriverFile(byte[] data) => _data = data;

    /// <summary>Reads ASOUND.CA and keeps the driver's data segment from its executable image.</summary>
    public static AdlibDriverFile Read(ReadOnlySpan<byte> file)
    {
        byte[] image = Executable.Read(file).Image;
        // A 44-byte image covers the name at bytes 16 to 35 and the segment word at bytes 42 and
        // 43, so neither read below runs past the end.
        if (image.Length < DataSegmentWord + 2 || !image.AsSpan(NameOffset, Name.Length).SequenceEqual(Name))
            throw new InvalidDataException("not the AdLib sound driver (ASOUND.CA)");

        // the data segment's paragraph, turned into a byte offset into the image
        int start = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(DataSegmentWord)) * 16;
        var driver = new AdlibDriverFile(image[start..]);
        // At least 8298 bytes must follow the segment start.
        driver.Word(8296);   // fails early if the data segment is too short
        return driver;
    }

    /// <summary>One byte of the driver's globals.</summary>
    public byte Byte(int offset)
    {
        // An out-of-range offset becomes an InvalidDataException that names the DS offset in hex,
        // so a short file reports where it ended.
        if (offset < 0 || offset >= _data.Length)
            throw new InvalidDataException($"ASOUND.CA ends before DS:{offset:x4}");
        return _data[offset];
    }

    /// <summary>One little-endian word of the driver's globals.</summary>
    public ushort Word(int offset)
    {
        if (offset < 0 || offset + 2 > _data.Length)
            throw new InvalidDataException($"ASOUND.CA ends before DS:{offset:x4}");
        return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(offset));
    }

    /// <summary>Overwrite one byte of the driver's globals.</summary>
    public void SetByte(int offset, byte value)
    { _ = Byte(offset); _data[offset] = value; }

    /// <summary>One instrument of the driver's table.</summary>
    public AdlibInstrument Instrument(int number)
    {
        // Instrument n starts 44 bytes after instrument n − 1; number 2 starts at 80 + 88 = 168.
        int at = InstrumentTable + number * InstrumentSize;
        // The noise sweep sits in bytes 14 to 21 of the modulator block, after its 14 operator
        // fields. The same bytes of the carrier block are not read.
        return new AdlibInstrument(number, Operator(at), Operator(at + OperatorSize),
            new NoiseSweep(Byte(at + 14), Word(at + 16), Word(at + 18), Word(at + 20)));
    }

    /// <summary>
    /// The 14 fields are consecutive bytes, in the same order as the record's parameters.
    /// </summary>
    private AdlibOperator Operator(int at) => new AdlibOperator(Byte(at), Byte(at + 1), Byte(at + 2), Byte(at + 3),
        Byte(at + 4), Byte(at + 5), Byte(at + 6), Byte(at + 7), Byte(at + 8), Byte(at + 9), Byte(at + 10), Byte(at + 11),
        Byte(at + 12), Byte(at + 13));

    /// <summary>One entry of the driver's note table.</summary>
    public ushort NoteFrequency(int semitone) => Word(NoteTable + 2 * semitone);

    /// <summary>Where the driver addresses the modulator or carrier operator of one channel.</summary>
    public int OperatorOffset(int channel, bool carrier)
        => Byte(OperatorOffsetTable + (sbyte)Byte(ChannelOperatorTable + 2 * channel + (carrier ? 1 : 0)));
}
