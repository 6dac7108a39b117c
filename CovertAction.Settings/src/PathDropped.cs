namespace CovertAction.Settings;

/// <summary>A game path dropped on the window (a game's executable or its press disc image).</summary>
sealed record PathDropped(string Path) : LauncherInput;
