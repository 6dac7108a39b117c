using CovertAction.Msc;
using static CovertAction.Msc.C16;

namespace CovertAction.Core.Raid;

// A kind of object: its sprite position, tile flags, where it goes, and a twelve-character name.
public sealed class ObjectType
{
	public short SpriteX { get; set; }
	public short SpriteY { get; set; }
	public TileFlags Bits { get; set; }
	public short Where { get; set; }

	public const int NameLength = 12;
	public char[] Name { get; } = new char[NameLength];

	// The name up to its end mark; a name without one runs on into the bytes of the record.
	public string PrintedName()
	{
		var letters = Name;
		// A name of twelve characters has no end mark within the array.
		int letter = Array.IndexOf(letters, '\0');
		if (letter >= 0) return new string(letters, 0, letter);

		// The bytes that follow the name in the record: SpriteX, SpriteY, Bits and Where, low byte
		// first.
		var tail = new[]
		{
			LoByte(SpriteX), HiByte(SpriteX), LoByte(SpriteY), HiByte(SpriteY),
			LoByte((short)Bits), HiByte((short)Bits), LoByte(Where), HiByte(Where),
		};
		int end = Array.IndexOf(tail, (byte)0);
		// If none of those eight bytes is zero, the name has no end at all.
		if (end < 0) throw new MemoryOverrunException("a tile name without an end mark in its whole record");
		// Example: a full twelve-character name followed by a SpriteX whose low byte is zero gives
		// just the twelve characters.
		return new string(Name) + System.Text.Encoding.Latin1.GetString(tail, 0, end);
	}
}
