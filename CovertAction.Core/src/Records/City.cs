/*
 * Holds one city's names, numbers and map coordinates; CopyFrom overwrites every field from
 * another city, sharing the immutable name strings rather than duplicating them.
 */
namespace CovertAction.Core.Records;

// A city of the world.
public sealed class City
{
	public string Name { get; set; } = "";
	public string Name2 { get; set; } = "";
	public short Climate { get; set; }
	public short Police { get; set; }
	public short OrgClues { get; set; }
	public short Clued { get; set; }
	public byte GeoX { get; set; }
	public byte GeoY { get; set; }

	public void CopyFrom(City other)
	{
		Name = other.Name; Name2 = other.Name2; Climate = other.Climate; Police = other.Police;
		OrgClues = other.OrgClues; Clued = other.Clued; GeoX = other.GeoX; GeoY = other.GeoY;
	}
}
