namespace CovertAction.Settings;

/// <summary>The surface changed size.</summary>
sealed record SurfaceResized : LauncherInput;
