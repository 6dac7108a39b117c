using CovertAction.Core.Graphics;

namespace CovertAction.Core.Animation;

/// <summary>
/// A running animation: its own image register, raster ports, parameters,
/// sprite table, variables, screen page and palette (CA.MACH's file-scope
/// state, made instance state).
/// </summary>
public sealed class PanEngineState
{
    public const int SpriteCount = 50;
    public const int ImagePlaces = 250;

    /// <summary>CA.MACH's <c>stackp[1000]</c>.</summary>
    public const int StackSize = 1000;

    public const int SoundQueueSize = 4;

    /// <summary>CA.MACH's <c>variables[51]</c> (<c>SCRIPT.H NUM_VARIABLES</c>).</summary>
    public const int ScriptVarCount = 51;

    /// <summary>variables[6] — the key-press slot.</summary>
    public const int KeyPressedVariable = 6;

    /// <summary>The size of the palette buffer.</summary>
    public const int PaletteBlockSize = 774;

    public PanEngineState(ImageRegister? images = null)
    {
        // A register passed in is shared with the caller; without one the engine gets its own.
        Images = images ?? new ImageRegister();
        // The current ports start as this animation's own X ports. Reassigning them switches to a
        // backup without touching the X ports.
        PanPort = PanPortX;
        PanWorkPort = PanWorkPortX;
        PanScreenCopy = PanScreenCopyX;
        PanSavedScreen = PanSavedScreenX;
        PanBackground = PanBackgroundX;
    }

    public ImageRegister Images { get; }

    public RasterPort PanPortX { get; } = new();
    public RasterPort PanWorkPortX { get; } = new();
    public RasterPort PanScreenCopyX { get; } = new();
    public RasterPort PanSavedScreenX { get; } = new();
    public RasterPort PanBackgroundX { get; } = new();

    /// <summary>The current viewport — this animation's, or the backup.</summary>
    public RasterPort PanPort { get; set; }

    /// <summary>The current work screen — this animation's, or the backup.</summary>
    public RasterPort PanWorkPort { get; set; }

    /// <summary>CA.MACH's <c>PanScreenCopy</c> — the displayed copy.</summary>
    public RasterPort PanScreenCopy { get; set; }

    /// <summary>CA.MACH's <c>PanSavedScreen</c>.</summary>
    public RasterPort PanSavedScreen { get; set; }

    /// <summary>CA.MACH's <c>PanBackground</c>.</summary>
    public RasterPort PanBackground { get; set; }

    public AnimationParams PanParams { get; } = new();
    /// <summary>
    /// Index KeyPressedVariable (6) is the key-press slot.
    /// </summary>
    public short[] ScriptVars { get; } = new short[ScriptVarCount];
    public short[] ScriptStack { get; } = new short[StackSize];
    public short[] SoundQueue { get; } = new short[SoundQueueSize];
    /// <summary>
    /// SpriteCount + 1 entries, so indices 0 to 50 are all valid.
    /// </summary>
    public PanSprite[] Sprites { get; } = Enumerable.Range(0, SpriteCount + 1).Select(_ => new PanSprite()).ToArray();
    /// <summary>
    /// Entries stay null until an image is stored.
    /// </summary>
    public Image[] SpriteImages { get; } = new Image[ImagePlaces];

    public string PanMagic { get; set; } = "";

    public string PanFileMagic { get; set; } = "";

    /// <summary>
    /// The whole palette buffer is 774 bytes.
    /// </summary>
    public byte[] PanPalette { get; } = new byte[PaletteBlockSize];

    public short AnimationScreen { get; set; }
    public short PageState { get; set; }
    public short FrameParity { get; set; }

    /// <summary>
    /// The frame deadline on the tick clock.
    /// </summary>
    public int FrameDeadline { get; set; }

    public short FrameLength { get; set; }
    public short FrameBudget { get; set; }
    public short AnimationSteps { get; set; }
    public short FrameCounter { get; set; }
    public short IgnoreSkip { get; set; }

    public AnimationParams AnimationPtr { get; set; }

    public byte[] PanSegment { get; set; }
    public byte[] ScriptSegment { get; set; }
    public ushort ScriptPc { get; set; }

    /// <summary>An index into <see cref="ScriptStack"/> (CA.MACH's <c>stackp + idx</c>).</summary>
    public short ScriptSp { get; set; }

    public short ScriptState { get; set; }
    public short ScriptWait { get; set; }
    public short ScriptOpcode { get; set; }
    public bool ScriptDone { get; set; }

    public short SoundQueueCount { get; set; }

    /// <summary>For backwards compatibility (CA.MACH <c>PanVersion</c>).</summary>
    public short PanVersion { get; set; }

    public short PanFileVersion { get; set; }
    public short PanPacked { get; set; }
    public short PanHandle { get; set; }
    public short PanError { get; set; }
    public short PanHasPalette { get; set; }
    public short PanPaletteType { get; set; }
}
