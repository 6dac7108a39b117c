using System.Globalization;

namespace CovertAction.Core.Final;

/// <summary>Only <c>final.s</c> text preparation, not SYS1's textrend/flat/librarydisplay stack.</summary>
public static class FinalTexts
{
    private const int NoObject = -1;

    private const int Hundreds = 5;

    private const int Thousands = 6;

    /// <summary>
    /// Appends a label, a 1-based number and, for kinds 5 and 6, a suffix to Txt. A value of -1
    /// appends nothing.
    /// </summary>
    public static void AppendNumberedLabel(FinalState state, int code)
    {
        if (code == NoObject)
        {
            return;
        }

        // For example, code = 0x523 gives kind 5, label 2 and number 0x23 + 1 = 36, then StrSuffix2.
        int kind = code >> 8 & 15;
        state.Txt.Text += state.ClueLabels[kind][code >> 4 & 7];
        state.DigitsMsg = ((code & 63) + 1).ToString(CultureInfo.InvariantCulture);
        state.Txt.Text += state.DigitsMsg;
        if (kind == Hundreds)
        {
            state.Txt.Text += state.StrSuffix2;
        }

        if (kind == Thousands)
        {
            state.Txt.Text += state.StrSuffix3;
        }
    }
}
