namespace CovertAction.Settings.Drawing;

/// <summary>Sums on 0xAARRGGBB colours, each byte on its own.</summary>
internal static class Colours
{
    /// <summary><paramref name="a"/> moved towards <paramref name="b"/> by <paramref name="amount"/> of 255.</summary>
    public static uint Mix(uint a, uint b, int amount)
    {
        amount = Math.Clamp(amount, 0, 255);
        uint mixed = 0;
        for (var shift = 0; shift < 32; shift += 8)
        {
            var from = (int)(a >> shift) & 255;
            var to = (int)(b >> shift) & 255;
            mixed |= (uint)(from + (to - from) * amount / 255) << shift;
        }
        return mixed;
    }

    /// <summary>The colour darkened towards black by a negative <paramref name="factor"/>, or lightened towards
    /// white by a positive one (-0.25: a quarter darker); its alpha kept.</summary>
    public static uint Shade(uint colour, double factor)
    {
        var shaded = colour & 0xFF000000;
        for (var shift = 0; shift < 24; shift += 8)
        {
            var channel = (colour >> shift) & 255;
            var value = factor < 0 ? channel * (1 + factor) : channel + (255 - channel) * factor;
            shaded |= (uint)Math.Clamp((int)Math.Round(value), 0, 255) << shift;
        }
        return shaded;
    }
}
