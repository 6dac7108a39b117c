using System.Collections.Generic;

namespace CovertAction.Settings;

/// <summary>A settings snapshot and both the provenance and every problem found while loading it.</summary>
internal sealed record SettingsLoad(GameSettings Settings, IReadOnlyList<string> Problems, string? Path = null);
