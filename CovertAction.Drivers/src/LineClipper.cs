using System;

namespace CovertAction.Drivers;

/// <summary>
/// Clips a line to the screen, from nought to the right edge and nought to the bottom edge,
/// in 16-bit arithmetic.
/// </summary>
public static class LineClipper
{
    [Flags]
    private enum Outside
    {
        Nowhere = 0,
        Right = 1,
        Below = 2,
        Above = 4,
        Left = 8
    }

    /// <summary>
    /// A line's run and rise, both halved when either does not fit in 16 bits.
    /// </summary>
    private readonly record struct Slope(short Across, short Down)
    {
        // Half of each, for rounding the quotients.
        public short HalfAcross => (short) (Across >> 1);

        public short HalfDown => (short) (Down >> 1);
    }

    public static (short, short, short, short)? Clip(
        short x1, short y1, short x2, short y2, short right, short bottom)
    {
        var (aX, aY) = (x1, y1);
        var (bX, bY) = (x2, y2);
        var aOutside = Where(aX, aY, right, bottom);
        var bOutside = Where(bX, bY, right, bottom);

        // The end that lies inside comes first.
        if (bOutside == Outside.Nowhere)
        {
            if (aOutside == Outside.Nowhere)
            {
                return (x1, y1, x2, y2);
            }

            (aX, aY, bX, bY) = (bX, bY, aX, aY);
            (aOutside, bOutside) = (bOutside, aOutside);
        }

        // Both ends lie beyond the same side, so none of the line is on screen.
        if ((aOutside & bOutside) != 0)
        {
            return null;
        }

        // One slope serves both ends, since swapping the ends flips both signs and leaves the
        // ratio unchanged.
        var slope = SlopeBetween((aX, aY), (bX, bY));
        var c = MoveOntoEdge((aX, aY), (bX, bY), bOutside, slope, right, bottom);
        if (c is null)
        {
            return null;
        }

        var (cX, cY) = c.Value;
        // Only the outside end moves when the other is already inside.
        if (aOutside == Outside.Nowhere)
        {
            return (aX, aY, cX, cY);
        }

        var d = MoveOntoEdge((bX, bY), (aX, aY), aOutside, slope, right, bottom);
        if (d is null)
        {
            return null;
        }

        var (dX, dY) = d.Value;
        return (cX, cY, dX, dY);
    }

    private static Outside Where(short x, short y, short right, short bottom)
    {
        return (x < 0 ? Outside.Left : Outside.Nowhere)
            | (x > right ? Outside.Right : 0)
            | (y < 0 ? Outside.Above : 0)
            | (y > bottom ? Outside.Below : 0);
    }

    private static Slope SlopeBetween((short X, short Y) from, (short X, short Y) to)
    {
        int across = to.X - from.X;
        int down = to.Y - from.Y;

        // Halving both keeps the ratio: a run of 40,000 and a rise of 100 become 20,000 and 50.
        if (across != (short) across || down != (short) down)
        {
            across >>= 1;
            down >>= 1;
        }

        return new Slope((short) across, (short) down);
    }

    private static (short X, short Y)? MoveOntoEdge(
        (short X, short Y) anchor, (short X, short Y) end, Outside endOutside, Slope slope,
        short right, short bottom)
    {
        short edgeY;

        if ((endOutside & (Outside.Right | Outside.Left)) != 0)
        {
            // The end is off the left or the right: it is brought onto that side.
            short edgeX = end.X < 0 ? (short) 0 : right;
            // From (10, 10) towards (330, 50) with right 319, 309 × 40 / 320 = 38.625 rounds to
            // 39, giving (319, 49).
            short y = (short) (RoundedQuotient((short) (edgeX - anchor.X) * slope.Down,
                                    slope.Across, slope.HalfAcross)
                + anchor.Y);

            if (y >= 0 && y <= bottom)
            {
                return (edgeX, y);
            }

            // It climbs steeply enough to have left by the top or the bottom instead,
            // and is brought in there.
            edgeY = y < 0 ? (short) 0 : BottomOrTop(end.Y, bottom);
        }
        else
        {
            // The end is only above or below, so it goes onto that edge.
            edgeY = BottomOrTop(end.Y, bottom);
        }

        short x = (short) (RoundedQuotient((short) (edgeY - anchor.Y) * slope.Across,
                               slope.Down, slope.HalfDown)
            + anchor.X);

        // A line passing outside a corner meets neither edge in range and is dropped.
        return x >= 0 && x <= right ? (x, edgeY) : null;
    }

    private static short BottomOrTop(short y, short bottom)
    {
        return y > bottom ? bottom : (short) 0;
    }

    /// <summary>
    /// A quotient rounded by weighing its remainder against half the divisor. Where the
    /// divisor is nought or the quotient does not fit in 16 bits, a fixed large value of the
    /// quotient's sign is taken in its place.
    /// </summary>
    private static short RoundedQuotient(int product, short divisor, short halfDivisor)
    {
        bool negative = product < 0;

        int q;
        short r;
        if (divisor != 0 && Math.Abs(product / divisor) <= short.MaxValue)
        {
            q = product / divisor;
            r = (short) (product % divisor);
        }
        else
        {
            q = negative != divisor < 0 ? -0x7F00 : 0x7F00;
            r = 0;
        }

        // Division truncates toward nought. With unlike signs, this steps down to the floor and
        // turns the remainder positive.
        if (negative != divisor < 0)
        {
            r = (short) -r;
            q--;
        }

        // With a positive divisor, halves round away from nought: 7 / 2 gives 4 and -7 / 2 gives
        // -4.
        r -= (short) (divisor - halfDivisor);
        if (r < 0 == negative)
        {
            q++;
        }

        return (short) q;
    }
}
