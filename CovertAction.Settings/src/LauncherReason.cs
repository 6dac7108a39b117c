namespace CovertAction.Settings;

/// <summary>Why the launcher opens.</summary>
internal enum LauncherReason
{
    /// <summary>The player asked for it (--setup, or Shift held as the program starts).</summary>
    Setup,
    /// <summary>No game folder was found.</summary>
    GameNotFound,
    /// <summary>The game was found but could not start; the context's Problem says why.</summary>
    StartFailed,
}
