namespace CovertAction.Core.Animation;

/// <summary>
/// One hook's animation request: which hook it is for, what to show, its speed
/// and screen (CA.MACH <c>AnimationParams</c>).
/// </summary>
public sealed class AnimationParams
{
    /// <summary>
    /// The speed that keeps the current wait time.
    /// </summary>
    public const short Keep = -1;

    public string File { get; set; } = "";
    public short U02 { get; set; }
    public short Screen { get; set; }
    /// <summary>
    /// Keep (-1) leaves the current wait time unchanged.
    /// </summary>
    public short Speed { get; set; }
    public short X { get; set; }
    public short Y { get; set; }
    public short FrameLength { get; set; }
}
