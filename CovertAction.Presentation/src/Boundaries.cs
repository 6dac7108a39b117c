using CovertAction.Platform;

namespace CovertAction.Presentation;

/// <summary>
/// The world every game part is given: the drivers it draws, sounds, reads keys and the mouse
/// through, the timer, the files, and the host's replacements for pictures and animations.
/// </summary>
public sealed record Boundaries(
    IGraphicsDriver Graphics,
    ISoundDriver Sound,
    IInputDriver Input,
    IMouseDriver Mouse,
    IGameTimer Timer,
    IFiles Files,
    IPictureReplacements? PictureReplacements,
    bool MouseChase,
    IAnimationReplacements? AnimationReplacements);
