/*
 * Describes a RasterPort as nine 16-bit fields at fixed offsets, each paired with a getter and
 * setter lambda on the matching property.
 */
using CovertAction.Core.Graphics;

namespace CovertAction.Persistence.Layout;

public static class RasterPortLayout
{
    /// <summary>
    /// Equals the last field's offset 16 plus its two bytes; keep it in step with the offsets
    /// below.
    /// </summary>
    public const int Size = 18;

    public static StateLayout<RasterPort> Layout { get; } = new StateLayout<RasterPort>("RasterPort")
        .Int16(0, "PageNr", p => p.PageNr, (p, v) => p.PageNr = v)
        .Int16(2, "XBgn", p => p.XBgn, (p, v) => p.XBgn = v)
        .Int16(4, "YBgn", p => p.YBgn, (p, v) => p.YBgn = v)
        .Int16(6, "Width1", p => p.Width1, (p, v) => p.Width1 = v)
        .Int16(8, "Length1", p => p.Length1, (p, v) => p.Length1 = v)
        .Int16(10, "DrawMode", p => p.DrawMode, (p, v) => p.DrawMode = v)
        .Int16(12, "APen", p => p.APen, (p, v) => p.APen = v)
        .Int16(14, "BPen", p => p.BPen, (p, v) => p.BPen = v)
        .Int16(16, "FontNr", p => p.FontNr, (p, v) => p.FontNr = v);
}
