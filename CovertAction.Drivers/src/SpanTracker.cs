/*
 * Keeps two records of drawn bounds, picked by the low bit of a page number. Each record holds the
 * first and last touched row and, for each of 200 rows, the leftmost and rightmost touched column.
 * Track widens these for an area shifted by the port's origin, and TrackOtherKind does the same on
 * the other record. Clear resets a record to empty.
 */
using System;
using System.Linq;
using CovertAction.Core.Graphics;

namespace CovertAction.Drivers;

/// <summary>
/// Per-page, per-scanline horizontal extent of pixels that may have been drawn.
/// </summary>
public sealed class SpanTracker
{
    private sealed class Record
    {
        /// <summary>
        /// An empty record has FirstRow at NoRow and LastRow at 0, so the first tracked area's rows
        /// win both Min and Max.
        /// </summary>
        public ushort FirstRow = NoRow;
        public ushort LastRow;
        /// <summary>
        /// Unset rows start with Left at NoRow and Right at 0, so the first Min/Max for a row
        /// adopts the area's columns.
        /// </summary>
        public readonly ushort[] Left = [.. Enumerable.Repeat(NoRow, 200)];
        public readonly ushort[] Right = new ushort[200];
    }

    private const ushort NoRow = ushort.MaxValue;

    private readonly Record[] _records = [new Record(), new Record()];

    /// <summary>
    /// The mask folds any page number onto two records, so page 3 uses record 1.
    /// </summary>
    private Record For(int page) => _records[page & 1];

    public ushort FirstRow(int page) => For(page).FirstRow;

    public ushort LastRow(int page) => For(page).LastRow;

    public ReadOnlySpan<ushort> Left(int page) => For(page).Left;

    public ReadOnlySpan<ushort> Right(int page) => For(page).Right;

    /// <summary>
    /// Widens the page's bounds to cover the area, offset by the port's origin. Areas of zero width
    /// leave the bounds unchanged.
    /// </summary>
    public void Track(RasterPort port, ImageArea area) => Track(For(port.PageNr), port, area);

    /// <summary>
    /// Flipping the low bit targets the other record, so a port on page 0 updates record 1.
    /// </summary>
    public void TrackOtherKind(RasterPort port, ImageArea area) => Track(For(port.PageNr ^ 1), port, area);

    private static void Track(Record record, RasterPort port, ImageArea area)
    {
        if (area.Width == 0)
            return;

        // For example, area (10,5) sized 20x3 with origin (100,50) gives rows 55–57 and columns
        // 110–129.
        var top = (ushort)(area.Y + port.YBgn);
        var bottom = (ushort)(top + area.Height - 1);
        var left = (ushort)(area.X + port.XBgn);
        var right = (ushort)(left + area.Width - 1);

        record.FirstRow = Math.Min(record.FirstRow, top);
        record.LastRow = Math.Max(record.LastRow, bottom);

        var row = top;
        // Each row widens on its own, so rows keep separate extents.
        do
        {
            record.Left[row] = Math.Min(record.Left[row], left);
            record.Right[row] = Math.Max(record.Right[row], right);
            row++;
        } while (row <= bottom);
    }

    /// <summary>
    /// Resets the page to nothing-touched.
    /// </summary>
    public void Clear(int page)
    {
        var record = For(page);

        // NoRow read as a short is -1, so an empty record skips the reset.
        if ((short)record.FirstRow < 0)
            return;

        // Only rows between FirstRow and LastRow can have been widened, so resetting them restores
        // every row.
        for (int row = record.FirstRow; row <= record.LastRow; row++)
        {
            record.Left[row] = NoRow;
            record.Right[row] = 0;
        }

        record.FirstRow = NoRow;
        record.LastRow = 0;
    }
}
