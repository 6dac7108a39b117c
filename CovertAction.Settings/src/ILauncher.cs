namespace CovertAction.Settings;

/// <summary>The launcher shown before the game.</summary>
internal interface ILauncher
{
    LauncherResult Run(LauncherContext context, ILauncherSurface surface);
}
