/*
 * Gathers the state passed between the game's modules into one object: signed-byte and short
 * fields, an options flag set, a text buffer and the campaign tables. Every value field is freely
 * settable and starts at zero. The text buffer and the campaign tables are created once with the
 * object and cannot be replaced, only changed in place.
 */
using CovertAction.Core.Records;

namespace CovertAction.Core.Shared;

// The state shared between the game's modules.
public sealed class SharedState
{
	/// <summary>
	/// A fixed size and two fixed offsets, kept as constants.
	/// </summary>
	public const int Size = 12000;
	/// <summary>
	/// Also serves as the capacity of the text buffer below.
	/// </summary>
	public const int TextOffset = 512;
	public const int TablesOffset = 1024;

	public sbyte NextModule { get; set; }
	public sbyte Entered { get; set; }
	public sbyte GfxDriver { get; set; }
	public sbyte SndDriver { get; set; }
	public sbyte Joystick { get; set; }
	public sbyte GameMode { get; set; }
	public sbyte Person { get; set; }
	public sbyte Value { get; set; }
	public sbyte Result { get; set; }
	public sbyte Wounds { get; set; }
	public sbyte Target { get; set; }
	public sbyte NotHurt { get; set; }
	public sbyte OrgOut { get; set; }
	public sbyte Elapsed { get; set; }
	public short City { get; set; }
	public short Org { get; set; }
	public Options Flags { get; set; }
	public short CaseNo { get; set; }
	public short PlotOrg2 { get; set; }
	public short PlotOrg3 { get; set; }
	public short PlotCity2 { get; set; }
	public short PlotCity3 { get; set; }
	public short Clock { get; set; }
	public short NPersons { get; set; }
	public short NLinks { get; set; }
	public short PlotStep { get; set; }
	public short MacGuffin { get; set; }
	public short Level { get; set; }
	public short RandomSeed { get; set; }
	public short NCast { get; set; }
	public short NEvents { get; set; }
	public short SelPerson { get; set; }
	public short GfxLetter { get; set; }
	public short NMsgs { get; set; }
	public short Alert { get; set; }
	public short CityMask { get; set; }
	public short InterPol { get; set; }
	public short SkillBits { get; set; }
	public short LevelCopy { get; set; }
	public short Heat { get; set; }
	public short SegGfx { get; set; }
	public short SegMisc { get; set; }
	public short SegSnd { get; set; }

	/// <summary>
	/// Capacity equals TextOffset, 512 bytes, so setting a text of 512 or more characters throws.
	/// </summary>
	public TextBuffer Text { get; } = new(TextOffset);
	/// <summary>
	/// Built here, so its arrays already hold empty records.
	/// </summary>
	public CampaignTables Campaign { get; } = new();
}
