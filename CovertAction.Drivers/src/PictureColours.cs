using System;
using System.Collections.Generic;

namespace CovertAction.Drivers;

/// <summary>
/// The pictures' colours: each twelve-bit colour is given a palette entry from 128
/// upward, and once all 128 are taken, the nearest colour already given.
/// </summary>
public sealed class PictureColours
{
    public const int First = 128, Capacity = 128;

    private readonly byte[] _palette;
    private readonly Dictionary<int, byte> _given = [];
    private readonly List<int> _colours = [];

    public PictureColours(byte[] palette) => _palette = palette;

    public int Count => _colours.Count;

    /// <summary>
    /// The palette index holding this colour, given at most once. Past the capacity
    /// the nearest colour already given is returned instead.
    /// </summary>
    public byte Entry(int rgb)
    {
        // Only the low twelve bits count: four each for red, green and blue.
        rgb &= 0xFFF;
        if (_given.TryGetValue(rgb, out byte index))
            return index;
        // Past 128 colours no new entry is made; the nearest one is chosen and remembered.
        if (_colours.Count >= Capacity)
            return NearestGiven(rgb);

        // Entries run from 128 to 255, in the order colours first appear.
        byte made = (byte)(First + _colours.Count);
        _colours.Add(rgb);
        _given[rgb] = made;
        // 15 widens to 63 and 8 to 34, by repeating the top two bits.
        _palette[made * 3] = Widen(rgb >> 8 & 0xF);
        _palette[made * 3 + 1] = Widen(rgb >> 4 & 0xF);
        _palette[made * 3 + 2] = Widen(rgb & 0xF);
        return made;
    }

    /// <summary>A new picture starts with a clean slate.</summary>
    public void Reset()
    {
        // The palette bytes stay as they are; entries from 128 are simply handed out again.
        _given.Clear();
        _colours.Clear();
    }

    /// <summary>Four bits widened to the DAC's six.</summary>
    private static byte Widen(int fourBits) => (byte)((fourBits << 2) | (fourBits >> 2));

    /// <summary>
    /// The given colour minimising the sum of differences squared, the earliest
    /// index winning a tie. The index is memoised so the same colour falls to the
    /// same neighbour every time.
    /// </summary>
    private byte NearestGiven(int rgb)
    {
        int best = 0, bestDistance = int.MaxValue;
        for (int i = 0; i < _colours.Count; i++)
        {
            int given = _colours[i];
            int dr = (rgb >> 8 & 0xF) - (given >> 8 & 0xF), dg = (rgb >> 4 & 0xF) - (given >> 4 & 0xF), db = (rgb & 0xF) - (given & 0xF);
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance) { best = i; bestDistance = distance; }
        }
        byte index = (byte)(First + best);
        _given[rgb] = index;
        return index;
    }
}
