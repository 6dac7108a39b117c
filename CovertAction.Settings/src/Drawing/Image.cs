namespace CovertAction.Settings.Drawing;

/// <summary>A picture of ARGB pixels, row by row from the top.</summary>
internal sealed record Image(int Width, int Height, uint[] Pixels);
