namespace CovertAction.Core.Shared;

// A drawing primitive: its kind, its two corners and its colour.
public sealed class Shape
{
	/// <summary>
	/// The kinds a shape can take; End is the only negative one.
	/// </summary>
	public const short Line = 0, FilledRectangle = 1, Repeat = 2, Rectangle = 3, End = -1;

	public short Kind { get; set; }
	public short X1 { get; set; }
	public short Y1 { get; set; }
	public short X2 { get; set; }
	public short Y2 { get; set; }
	public short Color { get; set; }
}
