namespace CovertAction.Settings;

/// <summary>The user tried to close the window. A settings form exits at once (and discards nothing); the launcher asks first if a game is still loaded -
/// that prompt is exactly the Back said at the top level, so both backends have one to look at (<see cref="LauncherMode"/>).</summary>
sealed record CloseRequested : LauncherInput;
