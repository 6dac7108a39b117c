/*
 * Holds integer identifiers for four sounds as plain constants rather than an enum.
 */
namespace CovertAction.Presentation;

public static class Sounds {
    public const int
        OptionOff = 19,
        OptionOn =  20,
        LetterSet = 45,
        HintDone =  46;
}
