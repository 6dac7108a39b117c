namespace CovertAction.Core.Final;

/// <summary>
/// <c>FAME.TXT</c>'s lines — CA.S's <c>display_best_agents</c>.
/// </summary>
public enum FameText
{
    Title = 0,

    Heading = 1,

    Subheading = 2,

    EmptyPlace = 3,

    AfterPlace = 4,

    BeforeCodeName = 5,

    AfterCodeName = 6,

    BeforeMonth = 7,

    BeforeYear = 8,

    /// <summary><c>/</c>.</summary>
    Slash = 9,

    Points = 10,

    Score = 11,

    AfterScore = 12,

    /// <summary><c>CLEAR</c>.</summary>
    Clear = 13,

    /// <summary>
    /// Count is 13, the number of lines.
    /// </summary>
    Count,
}
