namespace CovertAction.Core.Animation;

/// <summary>
/// One animation sprite (CA.MACH <c>pan_sprite_t</c>).  The program counter is a
/// 16-bit word into its segment.
/// </summary>
public sealed class PanSprite
{
    public bool Active { get; set; }
    public bool Stamp { get; set; }
    /// <summary>
    /// NoParent (-2) means the sprite has no parent.
    /// </summary>
    public short Parent { get; set; }

    /// <summary>-2 = no parent (CA.MACH <c>NO_PARENT</c>).</summary>
    public const short NoParent = -2;

    public short OffsetX { get; set; }
    public short OffsetY { get; set; }
    public short X { get; set; }
    public short Y { get; set; }
    public short StartSpeed { get; set; }
    public short Speed { get; set; }
    public short Credit { get; set; }
    public short LoopDepth { get; set; }

    /// <summary>Per-sprite loop counters.</summary>
    public const int LoopLevels = 10;
    public short[] LoopCounters { get; } = new short[LoopLevels];
    public ushort ProgramStart { get; set; }
    /// <summary>
    /// A 16-bit offset into PcSegment.
    /// </summary>
    public ushort Pc { get; set; }
    public byte[] PcSegment { get; set; }

    public const byte NoImage = 255;
    /// <summary>
    /// NoImage (255) means the sprite has no image.
    /// </summary>
    public byte Image { get; set; }
    public short Untracked { get; set; }
}
