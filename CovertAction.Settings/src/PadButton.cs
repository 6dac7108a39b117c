namespace CovertAction.Settings;

/// <summary>A gamepad button, as SDL names it and the capture form shows it.</summary>
sealed record PadButton(string Name, string Label, int Id);
