/*
 * Holds menu colors, layout bounds, counts and prompt strings as plain settable values. FinalState
 * forwards MenuSelection to MenuStartItem and MenuDrawOnly to MenuPauseMode.
 */
namespace CovertAction.Core.Menus;

/// <summary>Shared SYS1.SRC menu state.</summary>
public sealed class MenuState
{
    /// <summary>
    /// Length of both MenuHotkeys and MenuLineStart, so a line index from 0 to 31 addresses each
    /// array.
    /// </summary>
    public const int MaxLines = 32;

    public short MenuTextColor { get; set; }

    public short MenuItemColor { get; set; }

    public short MenuLineCount { get; set; }

    public short MenuSelectedColor { get; set; }

    public bool MenuOkButton { get; set; }

    public short MenuFirstItem { get; set; }

    public short MenuItemCount { get; set; }

    public bool MenuFirstDraw { get; set; }

    public short MenuHiliteColor { get; set; }

    public short MenuTextWidth { get; set; }

    public short MenuMarkedMask { get; set; }

    public bool MenuPauseMode { get; set; }

    public short MenuStartItem { get; set; }

    public short MenuRight { get; set; }

    public short MenuBottom { get; set; }

    public char[] MenuHotkeys { get; } = new char[MaxLines];

    public string StrOneMoment { get; set; } = "";

    public string StrQuitConfirm { get; set; } = "";

    public string StrOk { get; set; } = "";

    public bool NoHi { get; set; }

    public short[] MenuLineStart { get; } = new short[MaxLines];
}
