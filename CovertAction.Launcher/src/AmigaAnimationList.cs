namespace CovertAction.Launcher;

/// <summary>One animation the game may take from the Amiga's files: the game's name for it, the
/// Amiga's file, and whether that file is a program of its own (its instructions are translated
/// rather than compared).</summary>
public sealed record AmigaAnimationEntry(string Name, string File, bool AmigaProgram);

/// <summary>Which of the Amiga's animation files the game can use in place of its own.</summary>
public static class AmigaAnimationList
{
    /// <summary>
    /// The animations the Amiga's files replace: the training screen's (a program of its own, which
    /// keeps cells of the other files' layouts).
    /// </summary>
    public static IReadOnlyList<AmigaAnimationEntry> Entries { get; } =
    [
        new AmigaAnimationEntry("pantrain.pan", "pantrain.pan", AmigaProgram: true),
    ];

    /// <summary>The entry for the game's animation, case ignored; null for one not listed.</summary>
    public static AmigaAnimationEntry? Find(string name) => Entries
        .FirstOrDefault(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
}
