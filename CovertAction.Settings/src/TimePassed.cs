namespace CovertAction.Settings;

/// <summary>Time passed on the backend's own clock. The form runs on this now; the background video and the hold-key auto-repeat will too, so there is one clock
/// rather than two decoders to keep in step (<see cref="BackgroundPlayer"/>).</summary>
sealed record TimePassed : LauncherInput;
