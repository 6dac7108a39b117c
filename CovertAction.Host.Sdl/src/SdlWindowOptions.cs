using CovertAction.Settings;

namespace CovertAction.Host.Sdl;

/// <summary>
/// How the game's window opens: its size in window points, fullscreen or not, how the picture is
/// scaled, whether SDL's own key repeat stands in for the BIOS's, whether the game takes the mouse,
/// and the key and pad remap (null for none).
/// </summary>
internal sealed record SdlWindowOptions(int Width, int Height, bool Fullscreen, PictureScaling Scaling,
    bool SystemKeyRepeat, bool Mouse, KeyRemap? Remap);
