/*
 * Integer helpers: a random draw scaled as n * Rand() >> 15, clamping, a sign taken after cutting
 * the value to 16 bits, and distances that count the larger axis gap twice plus the smaller, so
 * gaps of 3 and 1 give 7.
 */
using CovertAction.Core.Records;
using CovertAction.Msc;

namespace CovertAction.Core.Shared;

public static class GameLibrary
{
    public static int RandomBelow(IRandomSource random, int n)
        => n * random.Rand() >> 15;

    /// <summary>
    /// When lo exceeds hi, every value comes back as hi.
    /// </summary>
    public static int Clamp(int value, int lo, int hi)
        => value < lo ? (lo > hi ? hi : lo) : value > hi ? hi : value;

    public static int Sign(int value)
        => Math.Sign(unchecked((short)value));

    public static int KeyDistance(int keyA, int keyB)
    {
        int rowDelta = Math.Abs((keyA & 15) - (keyB & 15));
        int colDelta = Math.Abs((keyA >> 4 & 15) - (keyB >> 4 & 15));
        return 2 * Math.Max(rowDelta, colDelta) + Math.Min(rowDelta, colDelta);
    }

    public static int CityDistance(
        IReadOnlyList<City> cities,
        int cityA,
        int cityB)
    {
        int dx = Math.Abs(cities[cityA].GeoX - cities[cityB].GeoX);
        int dy = Math.Abs(cities[cityA].GeoY - cities[cityB].GeoY);
        return 2 * Math.Max(dx, dy) + Math.Min(dx, dy);
    }
}
