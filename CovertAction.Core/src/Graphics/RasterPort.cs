/*
 * Holds mutable drawing settings as plain short properties with no logic of its own; being a
 * class, every holder of one instance sees each change.
 */
using System.Linq;

namespace CovertAction.Core.Graphics;

/// <summary>
/// Mirrors <c>struct RasterPort</c> from <c>BUG.H</c>.
/// </summary>
public sealed class RasterPort
{
    public short PageNr { get; set; }

    public short XBgn { get; set; }

    public short YBgn { get; set; }

    public short Width1 { get; set; }

    public short Length1 { get; set; }

    public short DrawMode { get; set; }

    public short APen { get; set; }

    public short BPen { get; set; }

    public short FontNr { get; set; }
}
