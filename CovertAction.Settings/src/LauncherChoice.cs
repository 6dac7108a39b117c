namespace CovertAction.Settings;

/// <summary>How the player left the launcher.</summary>
internal enum LauncherChoice
{
    Play,
    Quit,
}
