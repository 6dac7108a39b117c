namespace CovertAction.Core.Final;

/// <summary>
/// <c>FINAL.TXT</c> by its TIT_% keys, in the section's own order.
/// </summary>
public enum DebriefText
{
    /// <summary><c>TIT_ANIM</c> — <c>/%%ca/final%d.pan</c>.</summary>
    AnimationFile = 0,

    /// <summary><c>TIT_CHIEF1</c> — the first of the closing cable's lines.</summary>
    ChiefClosingA = 1,

    /// <summary><c>TIT_CHIEF2</c>.</summary>
    ChiefClosingB = 2,

    /// <summary><c>TIT_ICONS</c> — <c>final%d.img</c>.</summary>
    IconsPicture = 3,

    /// <summary><c>TIT_HEADLINE</c> — the newspaper's tag line (<c>H_...</c>).</summary>
    PlotTagTemplate = 4,

    /// <summary><c>TIT_LEVEL2</c> — <c>conf%d</c>.</summary>
    PlotFile = 5,

    /// <summary><c>TIT_FINAL</c> — "You have uncovered the _31CASE_MANS_LAST_NAME!_1 Plot."</summary>
    InterrogationRevealed = 6,

    /// <summary>
    /// <c>TIT_CAPTURED</c> — captured, twice: "You_have_captured_this_time._Actually,_you_have_captured_all_of_the_people_involved_before!".
    /// </summary>
    CapturedBefore = 7,

    /// <summary><c>_the_first__time</c>.</summary>
    CapturedMiddle = 8,

    /// <summary><c>!</c>.</summary>
    CapturedAfter = 9,

    /// <summary><c>TIT_PROMOTED</c> — "Mr._($APPELLATION)_$ORIGINAL_NAME,_you_are_now_promoted_to_$PROMO!_No_one_has_ever_been_promoted_so_quickly_before!".</summary>
    PromotionBefore = 10,

    /// <summary><c>_(Joined)!_"</c>.</summary>
    PromotionMiddle = 11,

    /// <summary><c>".</c>.</summary>
    PromotionAfter = 12,

    /// <summary><c>TIT_ALL_MASTERMINDS</c>.</summary>
    AllMasterMinds = 13,

    /// <summary><c>TIT_TEN_YEARS</c>.</summary>
    TenYears = 14,

    /// <summary><c>TIT_RETIRE</c>.</summary>
    Retire = 15,

    /// <summary><c>TIT_END_MENU</c> — "Return to the main menu / Save this game to continue later… / Career".</summary>
    EndMenu = 16,

    /// <summary><c>TIT_LEVEL_PIC</c>.</summary>
    ChangeLevelItem = 17,

    /// <summary><c>TIT_ORIGINAL_LEVEL</c> — the level menu's own title.</summary>
    LevelMenu = 18,

    /// <summary><c>RESTORE3_1.TXT</c> — "...or the Career menu if you saved your game".</summary>
    EndMenuAfterSave = 19,

    /// <summary>
    /// Count is 20, one past the last key. The values follow the section's own order, so insert
    /// keys at their place in that order.
    /// </summary>
    Count,
}
