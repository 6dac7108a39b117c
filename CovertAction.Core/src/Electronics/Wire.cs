namespace CovertAction.Core.Electronics;

/// <summary>
/// One cell of the phone traces' wiring board (CA.S <c>TO_NORTH</c> ..
/// <c>TO_NWEST</c>, <c>TO_POWER</c> in <c>sys.h</c>): eight directions out to a
/// cell's edges and four corners, and <see cref="Powered"/> for its transformer.
/// These are <c>DIR.H</c>'s <c>NORTH .. NWEST = 0 .. 7</c>, one bit apiece.
/// </summary>
[Flags]
public enum Wire : short
{
    None       = 0,
    /// <summary>
    /// Each direction is 1 shifted by its DIR.H index, so a direction number converts with 1
    /// &lt;&lt; dir.
    /// </summary>
    North      = 1 << 0,   // DIR.H NORTH    0
    NorthEast  = 1 << 1,   // DIR.H NEAST    1
    East       = 1 << 2,   // DIR.H EAST     2
    SouthEast  = 1 << 3,   // DIR.H SEAST    3
    South      = 1 << 4,   // DIR.H SOUTH    4
    SouthWest  = 1 << 5,   // DIR.H SWEST    5
    West       = 1 << 6,   // DIR.H WEST     6
    NorthWest  = 1 << 7,   // DIR.H NWEST    7
    /// <summary>
    /// Powered sits above the eight direction bits, and masking with 0xFF leaves only directions.
    /// </summary>
    Powered    = 1 << 8,
}
