namespace CovertAction.Presentation.Library;

// A widget's hit area on a screen.
public readonly record struct HitArea(int X, int Y, int Width, int Height)
{
    public bool Contains(int x, int y)
        => x >= X && x < X + Width && y >= Y && y < Y + Height;
}

// Which part of a screen the pointer is over: the library's lists and grid, and the webs of the scans.
public static class PointerHit
{
    // The row the pointer is on within the area the first row starts in, or -1 where the pointer is
    // over nothing.
    public static int Row(int x, int y, HitArea firstRow, int rowHeight, int rows)
    {
        // Only the first row's width is checked, and rows extend downward by rowHeight. For
        // example, Y 40, height 10 and y 67 give row 2.
        if (x < firstRow.X || x >= firstRow.X + firstRow.Width || y < firstRow.Y || rowHeight <= 0)
            return -1;
        int index = (y - firstRow.Y) / rowHeight;
        return index < rows ? index : -1;
    }

    // The cell of a grid whose first cell is the given area, or null where the pointer is outside it.
    public static (int Column, int Row)? Cell(int x, int y, HitArea grid, int columns, int rows)
    {
        if (grid.Width <= 0 || grid.Height <= 0 || x < grid.X || y < grid.Y)
            return null;
        // grid's Width and Height are the size of one cell. For example, X 10, Width 20 and x 55
        // give column 2.
        int column = (x - grid.X) / grid.Width;
        int row = (y - grid.Y) / grid.Height;
        return column < columns && row < rows ? (column, row) : null;
    }

    // WhichDirection of SCAN.C: the eight-way direction the pointer is in from the web's origin, in the
    // game's geographic order (1 north, increasing clockwise, 0 when the pointer is on the origin).
    public static int Direction8(int dx, int dy)
    {
        if (dx == 0 && dy == 0)
            return 0;
        // The y axis is flipped so that up on screen is north. Angles are rounded to the nearest
        // 45 degrees, with exact midpoints rounded away from zero. For example, dx 1, dy -1 gives
        // 2, and dx -1, dy 0 gives 7.
        int octant = (int)Math.Round(Math.Atan2(dx, -dy) * 180.0 / Math.PI / 45.0, MidpointRounding.AwayFromZero);
        return (octant % 8 + 8) % 8 + 1;
    }

    // The four-way direction the pointer is in from an activation's origin, or -1 on the origin:
    // 0 north, 1 east, 2 south, 3 west (ACTIVE.C's WhichRelDir).
    public static int Direction4(int dx, int dy)
    {
        // Pointers within one pixel of the origin on both axes count as on it.
        if (Math.Abs(dx) < 2 && Math.Abs(dy) < 2)
            return -1;
        // On a diagonal, ties go to north or south.
        return Math.Abs(dx) > Math.Abs(dy) ? (dx > 0 ? 1 : 3) : (dy > 0 ? 2 : 0);
    }

    // The index of the first rectangle the pointer is over, or -1; the overlapping elevator-panel
    // rectangles of ACTIVE.C keep their listed order, which decides the floor the panel moves to.
    public static int Area(int x, int y, IReadOnlyList<HitArea> areas)
    {
        for (int area = 0; area < areas.Count; area++)
            if (areas[area].Contains(x, y))
                return area;
        return -1;
    }
}

// A pointer press on a screen: the button pressed and the logical coordinates of the pointer.
public readonly record struct PointerClick(bool Right, int X, int Y);

#if SECOND_COPIES // A second PointerAction: the callers' copy is PointerAction.cs, and this one stays out of the build.
// What a screen's pointer handling asked for: a command to run as if its key had been pressed, or the
// setting of one of the control registers directly.
public enum PointerAction { None, Command, HPort, NetsPres }
#endif

public readonly record struct PointerEvent(PointerAction Action, int Choice)
{
    /// <summary>
    /// Choice -1 means no choice.
    /// </summary>
    public static PointerEvent Nothing => new(PointerAction.None, -1);
}
