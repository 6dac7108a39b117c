namespace CovertAction.Core.Final;

/// <summary>
/// <c>DEBRIEFING.TXT</c>'s report screen by its sections — CA.S's
/// <c>draw_debriefing</c>.
/// </summary>
public enum ReportText
{
    /// <summary><c>DETECTED_BY_CIA_PERSONNEL</c>.</summary>
    Title = 0,

    /// <summary><c>_and</c>.</summary>
    Comma = 1,

    /// <summary><c>/</c>.</summary>
    Slash = 2,

    /// <summary><c>AT_LARGE</c>.</summary>
    AtLarge = 3,

    /// <summary><c>ARRESTED</c>.</summary>
    Arrested = 4,

    /// <summary><c>TURNED</c>.</summary>
    Turned = 5,

    /// <summary>
    /// <c>MEMBER_POINTS</c>.
    /// </summary>
    MemberPoints = 6,

    /// <summary>
    /// <c>MEMBER_POSSIBLE</c>.
    /// </summary>
    MemberPossible = 7,

    /// <summary><c>AND_THE_PLOT_OBJECT_WAS_NOT_EARNED</c>.</summary>
    ObjectNotEarned = 8,

    /// <summary><c>YOU_CONFISCATED</c>.</summary>
    Confiscated = 9,

    /// <summary><c>WILL_EARN_YOU</c>.</summary>
    ObjectEarned = 10,

    /// <summary><c>NOT_FOUND</c>.</summary>
    NotFound = 11,

    /// <summary><c>WHICH_WOULD_HAVE_EARNED_YOU</c>.</summary>
    ObjectPossible = 12,

    /// <summary>
    /// There is no string listed for this section.
    /// </summary>
    Blank = 13,

    /// <summary>
    /// <c>EVT_BONUS_%1</c>.
    /// </summary>
    EventPoints = 14,

    /// <summary>
    /// <c>PREVENTED_[THE__%I._TIMES]_A_TOTAL_OF</c>.
    /// </summary>
    PreventedCrime = 15,

    /// <summary><c>_AND_EARNED_YOU_[AN_EXTRA_%w_BONUS_POINTS]</c>.</summary>
    PreventedPoints = 16,

    /// <summary><c>EMPTY</c>.</summary>
    Empty = 17,

    /// <summary><c>DOUBLE_AGENTS</c>.</summary>
    DoubleAgents = 18,

    /// <summary><c>_DETECTED_YOU</c>.</summary>
    RemainedUndetected = 19,

    /// <summary><c>_DETECTED_CIA_MEMBERS_AND</c>.</summary>
    WithinTheCia = 20,

    /// <summary><c>DBL_AGENTS_BONUS_%1</c>.</summary>
    DoubleAgentPoints = 21,

    /// <summary>
    /// <c>RATING_%1?[_FAME_BONUS_%2]</c>.
    /// </summary>
    Rating = 22,

    /// <summary><c>_(%1%Q_PTS)</c>.</summary>
    RatingOpen = 23,

    /// <summary>
    /// Closes what RatingOpen opens.
    /// </summary>
    RatingClose = 24,

    /// <summary><c>____TOTAL_%1_POINTS_(OUT_OF_%2_POSSIBLE)</c>.</summary>
    TotalPoints = 25,

    /// <summary><c>TOTAL_%1_POINTS_(OUT_OF_%2_POSSIBLE)</c>.</summary>
    TotalPossible = 26,

    /// <summary>
    /// Count is 27, one past the last section. New sections go before it.
    /// </summary>
    Count,
}
