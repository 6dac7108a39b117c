namespace CovertAction.Core.Raid;

/// <summary>Values held for the four neighbouring directions.</summary>
public sealed class EquipNeighbour
{
    public short Up { get; set; }
    public short Down { get; set; }
    public short Left { get; set; }
    public short Right { get; set; }
}
