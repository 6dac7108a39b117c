using System.Collections.Generic;

namespace CovertAction.Core.Graphics;

/// <summary>A decoded <c>.BLD</c> sprite, expanded to flat pixels so blits are simple copy loops.</summary>
public sealed class Image
{
    /// <summary>
    /// Keeps the given rows list itself, so later changes to it show through. Height is not checked
    /// against Rows.Count.
    /// </summary>
    public Image(int width, int height, IReadOnlyList<ImageRow> rows)
    {
        Width = width;
        Height = height;
        Rows = rows;
    }

    public int Width { get; }

    public int Height { get; }

    public IReadOnlyList<ImageRow> Rows { get; }
}
