using System.Linq;

namespace CovertAction.Core.Graphics;

/// <summary>
/// Mirrors the <c>struct ImageArea</c> record from <c>BUG.H</c>.
/// </summary>
public readonly record struct ImageArea(int X, int Y, int Width, int Height);
