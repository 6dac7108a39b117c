namespace CovertAction.Settings;

/// <summary>A key pressed while capturing a chord (one edge of it - releases are ignored; a chord is functions of the keys down, not a sequence of taps).
/// Shift/Control are reported SEPARATELY from Key: a chord keeps only those of them in force when its non-modifier key is pressed (<see cref="LauncherPrograms"/>),
/// so holding Shift for something else can't grow every chord beneath it, while shifted keys (`#` on all but a US-style layout) stay tappable.
/// Scancode: the PHYSICAL key, when the platform reports one (SDL does); it is what makes a chord like Backtick»C
/// mean the same key everywhere, when the two keyboards put different characters on the same row. 0 = not reported, and the keyed path applies instead.</summary>
sealed record KeyPressed(LauncherKey Key, bool Shift = false, bool Control = false, int Scancode = 0) : LauncherInput;
