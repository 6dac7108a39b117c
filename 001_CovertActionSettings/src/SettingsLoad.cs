using System.Collections.Generic;

namespace CovertAction.Settings;

/// <summary>A settings snapshot and both the provenance and every problem found while loading it.</summary>
internal sealed record SettingsLoad(GameSettings Settings, string Path, IReadOnlyList<string> Problems);
