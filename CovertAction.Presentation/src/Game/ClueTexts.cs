namespace CovertAction.Presentation.Game;

using CovertAction.Core.Campaign;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Presentation.Library;

/// <summary>
/// Turns the coded clues into text, and builds the code a clue is keyed on.
///
/// Members past the last genuine group of suspects are decoys: their lines are read
/// from the code-clue file under a tag made from the suspect's face.
/// </summary>
public sealed class ClueTexts
{
    private readonly CampaignState state;
    private readonly LibraryText text;

    public ClueTexts(CampaignState state, LibraryText text)
    {
        this.state = state;
        this.text = text;
    }

    /// <summary>
    /// The code of a member's clue: the activity type in the high byte — for a decoy,
    /// the type read back from the code-clue file — and in the low byte the member's
    /// key, either its low seven bits (<paramref name="wholeKey"/>) or shifted down one.
    /// </summary>
    public int CastClueCode(int member, bool wholeKey)
    {
        // Key 0xB5 gives 0x35 with wholeKey and 0x5A without.
        int keyByte = state.Ac[member].Key & 0xFF;
        keyByte = wholeKey ? keyByte & 0x7F : keyByte >> 1;
        // Members from NACTIVITY - Diff * 4 upward are decoys.
        if (state.NACTIVITY - state.Diff * 4 <= member)
        {
            // Decoys: the type comes from the code-clue line picked by the suspect's face.
            int face = state.Ps[state.Ac[member].Who].Face;
            // Face 13 raises tag character 5 by 1 (13 % 6) and character 3 by 1 (13 >> 3 = 1).
            string decoyTag = WithDigit(WithDigit(state.ClueCodeTagTemplate, 5, face % 6), 3, (face >> 3) % 4);
            int decoyStart = state.Txt.Length;
            text.ReadClearedText(
                state.ClueCodeFileName,
                decoyTag,
                state.ClueVariableNames,
                state.VariableValues,
                5,
                0);

            state.Txt.Truncate(decoyStart);
            return ((state.Txt[decoyStart + 1] & 15) << 8) | keyByte;
        }

        // Ctype 3 with key byte 0x35 gives 0x335.
        return ((state.Ac[member].Ctype & 0xFF) << 8) | keyByte;
    }

    /// <summary>
    /// Appends the text of one clue subject. The high byte of <paramref name="subject"/>
    /// says what the clue shows — face, full name, organisation, city or role — and
    /// picks the tag read from the clue file. Sets <c>CluePhraseIndex</c> from the first
    /// character read, then removes the leading marker characters.
    /// </summary>
    public void AppendClueText(int subject, int item, int clue)
    {
        int person = subject & 255;
        // Casting to short before the shift keeps bit 15 as the sign.
        int show = (short)subject >> 8;
        int occurrence = 0;
        // occurrence is the bit position of show: 1 gives 0, 16 gives 4.
        for (int bit = show; bit > 1; bit >>= 1)
        {
            occurrence++;
        }

        string tag = WithDigit(WithDigit(state.ClueTagTemplate, 2, (item >> 8) & 0x0F), 3, occurrence);

        state.VariableValues[0] = TakeAppended(() => CampaignTexts.AppendClueLabel(state, item));

        // The count of marker characters stripped from the front of the read text: one, or two for
        // role clues.
        int blank = 1;
        switch (show)
        {
            case 1:
                state.Picface = state.Ps[person].Face;
                break;
            case 2:
                state.VariableValues[1] = TakeAppended(() => CampaignTexts.AppendFullName(state, person));
                break;
            case 4:
                state.VariableValues[2] = state.Orgs[person].Name;
                break;
            case 8:
                state.VariableValues[3] = state.Ct[person].Name;
                break;
            case 16:
                blank = 2;
                tag = state.Cl[clue].Act < state.NACTIVITY - state.Diff * 4
                    ? RoleTag(person)
                    : DecoyRoleTag(clue);

                break;
        }

        int appendStart = state.Txt.Length;
        text.ReadClearedText(
            state.ClueFileName,
            tag,
            state.ClueVariableNames,
            state.VariableValues,
            5,
            0);

        // The low four bits of the first character read become the phrase index before the markers
        // are cut.
        state.CluePhraseIndex = (short)(state.Txt[appendStart] & 0x0F);
        state.Txt.Text = state.Txt.Text[..appendStart] + state.Txt.Text[(appendStart + blank)..];
    }

    // ----------------------------------------------------------------------
    //  Internals
    // ----------------------------------------------------------------------

    /// <summary>
    /// The tag of a genuine role clue, built from the role and the two digits of the
    /// crime number.
    /// </summary>
    private string RoleTag(int member)
    {
        // Crime 37 raises character 3 by 7 and character 2 by 3.
        return WithDigit(WithDigit(WithDigit(state.RoleClueTagTemplate, 5, member), 3, state.TheCrime % 10), 2, state.TheCrime / 10);
    }

    private string DecoyRoleTag(int clue)
    {
        int face = state.Ps[state.Ac[state.Cl[clue].Act].Who].Face;
        return WithDigit(WithDigit(state.DecoyClueTagTemplate, 5, face % 6), 3, (face >> 3) % 4);
    }

    /// <summary>
    /// Runs an append callback and takes back the text it added.
    /// </summary>
    private string TakeAppended(Action append)
    {
        int startLength = state.Txt.Length;
        append();
        string produced = state.Txt.Text[startLength..];
        // Leaves Txt as it was before the callback ran.
        state.Txt.Truncate(startLength);
        return produced;
    }

    /// <summary>
    /// Adds <paramref name="amount"/> to one character of a tag, wrapping within a byte.
    /// </summary>
    private static string WithDigit(string tag, int position, int amount)
    {
        char[] characters = tag.ToCharArray();
        // The byte cast wraps: a character of 250 plus 10 becomes 4.
        characters[position] = (char)(byte)(characters[position] + amount);
        return new string(characters);
    }
}
