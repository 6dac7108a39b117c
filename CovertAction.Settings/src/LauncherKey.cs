namespace CovertAction.Settings;

/// <summary>The keys the launcher acts on; Paste is the platform's paste chord (Ctrl+V).</summary>
internal enum LauncherKey
{
    Other,
    Up,
    Down,
    Left,
    Right,
    Tab,
    Enter,
    Space,
    Escape,
    Paste,
}
