using CovertAction.Msc;
using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// Seeds the random source from the timer and returns the seed.
/// </summary>
public static class LibraryRandom
{
	public static short SeedRandom(IRandomSource random, IGameTimer timer)
	{
		// Only the low 15 bits are kept, so the seed is never negative. For example, 0x12345 gives
		// 0x2345.
		short seed = (short)(timer.Time() & 0x7FFF);
		random.Srand(seed);
		return seed;
	}
}
