/*
 * Numbers the sections of the career screens' text, one value apiece from 0 upward with no gaps,
 * so a section's value can index a table of its strings.
 */
namespace CovertAction.Core.Final;

/// <summary>
/// The career screens by their sections — CA.S's <c>draw_final_stats</c>.
/// </summary>
public enum CareerText
{
    Title = 0,

    /// <summary><c>CIA_CAREER_OF</c>.</summary>
    CareerOf = 1,

    /// <summary><c>,</c>.</summary>
    BeforeCodeName = 2,

    AfterCodeName = 3,

    /// <summary><c>CASE_#_%1</c>.</summary>
    Case = 4,

    /// <summary><c>,_</c>.</summary>
    BeforeMonth = 5,

    BeforeYear = 6,

    /// <summary><c>.)</c>.</summary>
    Arrests = 7,

    Points = 8,

    /// <summary><c>You_did_not_stop_the_plotters._They_got_away</c>.</summary>
    CouldNotStop = 9,

    /// <summary><c>You_prevented_</c>.</summary>
    Prevented = 10,

    /// <summary><c>/</c>.</summary>
    Slash = 11,

    /// <summary><c>You_taken_in_(id)((,_one_was_the_mastermind)(!!!!_All</c>.</summary>
    ArrestedMastermind = 12,

    /// <summary><c>,_and_the_healthy_mastermind_escaped!?!!)</c>.</summary>
    MastermindEnd = 13,

    NextPageTitle = 14,

    /// <summary><c>*)*</c>.</summary>
    TotalMasterminds = 15,

    /// <summary><c>Agents_total_%1-%s_were_captured_in_these_cases.</c>.</summary>
    TotalAgents = 16,

    /// <summary><c>THE_CIA_TREE</c>.</summary>
    GalleryTitle = 17,

    /// <summary><c>CIA_TREE</c>.</summary>
    Gallery = 18,

    /// <summary>
    /// Not a section: it follows the last one at 19, the number of sections, and fits as a table's
    /// length or as the bound every other value stays below.
    /// </summary>
    Count,
}
