/*
 * Holds the intro loader's frame, title, prompt and choice strings; the single strings start empty
 * and are filled by callers. TitleRows, GraphicsChoices and SoundChoices are sized by
 * TitleRowCount, GraphicsChoiceCount and SoundChoiceCount, giving four, five and six slots, and
 * all of them start as null.
 */
namespace CovertAction.Core.Intro;

/// <summary>State owned by <c>INTRO.SRC</c>'s loader.</summary>
public sealed class IntroState
{
    public const int GraphicsChoiceCount = 5;

    public const int SoundChoiceCount = 6;

    public const int TitleRowCount = 4;

    public const char ColourChange = 'ÿ';

    public string TitleColour { get; set; } = "";

    public string TopFrame { get; set; } = "";

    public string BorderRow { get; set; } = "";

    public string BottomFrame { get; set; } = "";

    public string BlankRow { get; set; } = "";

    public string[] TitleRows { get; } = new string[TitleRowCount];

    public string GraphicsPrompt { get; set; } = "";

    public string[] GraphicsChoices { get; } = new string[GraphicsChoiceCount];

    public string SoundPrompt { get; set; } = "";

    public string[] SoundChoices { get; } = new string[SoundChoiceCount];

    public string SoundLetters { get; set; } = "";

    public string GraphicsLetters { get; set; } = "";

    public string[] ControlChoices { get; } = new string[2];

    public string WaitColour { get; set; } = "";

    public string OneMoment { get; set; } = "";
}
