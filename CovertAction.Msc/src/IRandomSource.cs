namespace CovertAction.Msc;

/// A source of pseudorandom numbers.
public interface IRandomSource
{
    /// <summary>
    /// Each call advances the sequence by one step.
    /// </summary>
    int Rand();
    /// <summary>
    /// Restarts the sequence from a starting point derived from the seed.
    /// </summary>
    void Srand(int seed);
}
