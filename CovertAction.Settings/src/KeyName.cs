namespace CovertAction.Settings;

/// <summary>A physical keyboard key, as the capture form lists it. Scancode is what ties the entry to anything that gets pressed: 0 for a key
/// the machine never reports, for which Name alone speaks. Original is whether the remap file ships a key by that name.
/// Label is the capture list's own spelling of the key; null where there is none.</summary>
sealed record KeyName(string Name, int Scancode, string? Label, bool Original);
