namespace CovertAction.Msc;

/// The Microsoft C 4.0 pseudorandom sequence.
public sealed class MscRandom(uint state = 1) : IRandomSource
{
    private const uint Multiplier = 214013;
    private const uint Increment = 2531011;
    public uint State { get; set; } = state;

    /// Uses the upper 15 bits, as rand() does.
    public int Rand()
    {
        // uint arithmetic wraps modulo 2^32. From state 1 the new state is 2745024.
        State = State * Multiplier + Increment;
        // That state gives 41; results range from 0 to 32767.
        return (int)(State >>> 16 & 0x7FFF);
    }

    /// Only the low sixteen bits of the seed count.
    public void Srand(int seed) => State = unchecked((ushort)seed);
}
