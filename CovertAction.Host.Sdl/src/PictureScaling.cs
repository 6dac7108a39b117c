namespace CovertAction.Host.Sdl;

/// <summary>How the picture is upscaled: as pixel art, by nearest neighbour, or smoothed.</summary>
internal enum PictureScaling { PixelArt, Nearest, Smooth }
