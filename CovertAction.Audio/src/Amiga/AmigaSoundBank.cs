namespace CovertAction.Audio.Amiga;

/// <summary>
/// The Amiga's sound effects, read out of the game's sound bank.
/// </summary>
/// <remarks>
/// The file begins with a header of two counts, then the effect records, then the sample records,
/// and then the samples' data.
/// </remarks>
public sealed class AmigaSoundBank
{
    // A 4-byte header: the effect count, then the sample count.
    private const int HeaderSize = 4;

    // Per effect: the distances to its left and its right sample records, then its priority.
    private const int EffectRecordSize = 10;

    // Per sample: the period, the offset of its data from its own record, then the repeat count.
    private const int SampleRecordSize = 8;

    // The field before each sample's data, whose second word is the byte count.
    private const int LengthFieldSize = 4;

    private AmigaSoundBank(IReadOnlyList<AmigaEffect> effects, IReadOnlyList<AmigaSample> samples, int end)
    {
        Effects = effects;
        Samples = samples;
        this.End = end;
    }

    /// <summary>The effects, in the table's own order.</summary>
    public IReadOnlyList<AmigaEffect> Effects { get; }

    /// <summary>
    /// Every sample record, in the file's order.
    /// </summary>
    public IReadOnlyList<AmigaSample> Samples { get; }

    /// <summary>Where the records and the samples' data end.</summary>
    public int End { get; }

    /// <summary>Reads a bank out of the bytes of the sound bank file, whatever the file is called.</summary>
    /// <param name="file">A whole sound bank; the counts are the ones the file declares.</param>
    /// <exception cref="InvalidDataException">A count or an offset points outside the file or at no record.</exception>
    public static AmigaSoundBank Parse(byte[] file)
    {
        if (file.Length < HeaderSize)
            throw new InvalidDataException("too short for a sound bank");

        int effectCount = ReadWord(file, 0);
        int sampleCount = ReadWord(file, 2);
        // The sample records follow the effect records; with 3 effects they begin at 4 + 3 × 10 =
        // 34.
        int sampleTable = HeaderSize + effectCount * EffectRecordSize;
        // Both counts are 16-bit, so this sum cannot overflow an int.
        if (sampleTable + sampleCount * SampleRecordSize > file.Length)
            throw new InvalidDataException("the records run past the end of the file");

        // The data runs at least to the end of the records, and on to the end of the last sample.
        int end = sampleTable + sampleCount * SampleRecordSize;
        List<AmigaSample> samples = new(sampleCount);
        for (int i = 0; i < sampleCount; i++)
        {
            int record = sampleTable + i * SampleRecordSize;
            // The data offset is signed and is counted from the start of the sample record, not
            // from its own field.
            int extra = record + ReadInt(file, record + 2);
            if (extra < 0 || extra + LengthFieldSize > file.Length)
                throw new InvalidDataException($"sample {i} starts outside the file");

            // Only the second word of the length field is read; the first is skipped.
            int bytes = ReadWord(file, extra + 2);
            int at = extra + LengthFieldSize;
            if (at + bytes > file.Length)
                throw new InvalidDataException($"sample {i} runs past the end of the file");

            // Only whole words are kept, so an odd count loses its last byte.
            sbyte[] data = Array.ConvertAll(file[at..(at + (bytes & ~1))], b => (sbyte)b);
            samples.Add(new AmigaSample(ReadWord(file, record), ReadWord(file, record + 6), data));
            // The end takes in an odd last byte even though the data dropped it.
            end = Math.Max(end, at + bytes);
        }

        // Samples are read first so that each effect can name one by its index.
        List<AmigaEffect> effects = new(effectCount);
        for (int i = 0; i < effectCount; i++)
        {
            int record = HeaderSize + i * EffectRecordSize;

            AmigaSample SampleAt(int distance)
            {
                // A record only ever names one of the sample records.
                int index = (record + distance - sampleTable) / SampleRecordSize;
                // The first test is needed because division rounds towards zero, so a distance 1
                // to 7 bytes short of the table would still give index 0. From a record at 4, a
                // distance of 30 with the table at 34 names sample 0.
                if (record + distance < sampleTable || (record + distance - sampleTable) % SampleRecordSize != 0 || index >= samples.Count)
                    throw new InvalidDataException($"effect {i} names a sample record that is not there");

                return samples[index];
            }

            effects.Add(new AmigaEffect(
                Priority: ReadWord(file, record + 8),
                Left: SampleAt(ReadInt(file, record)),
                Right: SampleAt(ReadInt(file, record + 4))));
        }

        return new AmigaSoundBank(effects, samples, end);
    }

    /// <summary>
    /// Big-endian and unsigned, 0 to 65535.
    /// </summary>
    private static int ReadWord(byte[] file, int at) => (file[at] << 8) | file[at + 1];

    /// <summary>
    /// Big-endian; the top byte carries the sign.
    /// </summary>
    private static int ReadInt(byte[] file, int at) =>
        (file[at] << 24) | (file[at + 1] << 16) | (file[at + 2] << 8) | file[at + 3];
}
