namespace CovertAction.Core.Final;

/// <summary>
/// <c>FINAL.TXT</c>'s title-screen section by its TIT_% keys, in tit.h's own
/// indices.
/// </summary>
public enum TitleText
{
    /// <summary><c>TIT_JOY_UL</c> — the joystick calibration prompt's first line, "Move joystick to upper left corner, then press fire…".</summary>
    JoystickUpperLeft = 0,

    /// <summary><c>TIT_JOY_LR</c> — the second line, "Move joystick to lower right corner, then press fire…".</summary>
    JoystickLowerRight = 1,

    /// <summary><c>TIT_CIA</c> — the title screen's picture file ("/%%ca/title%d.img").</summary>
    LabsPicture = 2,

    /// <summary><c>TIT_TITLE*</c> — the title animation's file.</summary>
    TitleAnimation = 3,

    /// <summary><c>TIT_CREDITS</c> — the credits animation's file.</summary>
    CreditsAnimation = 4,

    /// <summary><c>TIT_MAIN*</c> — the main menu's items and the fire prompt under them.</summary>
    MainMenu = 5,

    /// <summary><c>TIT_GENDER</c> — the gender screen's picture file.</summary>
    GenderPicture = 6,

    /// <summary><c>TIT_GENDER_TITLE</c>..<c>TIT_FEMALE_OPT</c> — the menu title line and the two picks.</summary>
    GenderMenu = 7,

    /// <summary><c>TIT_CRIMES_TITLE</c>..<c>TIT_CRIME_LEVELS</c> — the level menu's title, attempts column and items.</summary>
    LevelMenu = 8,

    /// <summary>
    /// Count is 9. Entries such as MainMenu, GenderMenu and LevelMenu each cover several keys, so
    /// Count counts entries, not keys.
    /// </summary>
    Count,
}
