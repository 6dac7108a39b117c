namespace CovertAction.Settings;

/// <summary>What the game folder search reads from the machine: <see cref="SystemLookup"/> in production, a fake in a test.</summary>
internal interface IMachineLookup
{
    /// <summary>A registry text value, or null when it is absent (always off Windows).</summary>
    string? RegistryValue(RegistryRoot root, string key, string name);

    /// <summary>The names of a registry key's subkeys; none when it is absent.</summary>
    IReadOnlyList<string> RegistrySubKeys(RegistryRoot root, string key);

    /// <summary>An environment variable, or null.</summary>
    string? Environment(string name);

    /// <summary>The roots of the fixed drives that are ready.</summary>
    IEnumerable<string> FixedDrives();

    /// <summary>A whole file as text, or null when there is none.</summary>
    string? ReadText(string path);
}
