/*
 * Holds the animation and backdrop settings that other state forwards into; for example,
 * FinalState.Picface forwards to BackdropCode. Its two palettes are 17 bytes, like
 * FinalState.PaletteLength. AnimationFile is a TextBuffer of AnimationFileBytes, 14, the same
 * capacity as FinalState.PanPictureName. Strings start empty and numbers start at zero.
 */
using CovertAction.Core.Animation;
using CovertAction.Core.Shared;

namespace CovertAction.Core.Menus;

/// <summary>Shared SYS1.SRC animation/background state (see <see cref="PanEngineState" />).</summary>
public sealed class AnimationState
{
    public const int AnimationFileBytes = 14;

    public short CachedCity { get; set; }

    public short CurrentDrive { get; set; }

    public short SaveWidth { get; set; }

    public bool BldAnimationFlag { get; set; }

    public bool AnimationRecordNamed { get; set; }

    public short AnimationSpeed { get; set; }

    public short AnimationX { get; set; }

    public short AnimationY { get; set; }

    public short AnimationFrameLength { get; set; }

    public short BackdropCode { get; set; }

    public bool AnimationActive { get; set; }

    public short BackdropArgB { get; set; }

    public short BackdropArgC { get; set; }

    public byte[] EgaPaletteAnim { get; } = new byte[17];

    public byte[] EgaPaletteAnimAlt { get; } = new byte[17];

    public string BriefingPanName { get; set; } = "";

    public string BldPrefix { get; set; } = "";

    public TextBuffer AnimationFile { get; } = new(AnimationFileBytes);
}
