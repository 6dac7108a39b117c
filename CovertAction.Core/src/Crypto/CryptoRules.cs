/*
 * Runs the code-breaking puzzle's rules over a CryptoState. SetupCipher scrambles the cipher
 * alphabet and prepares the message, hints and resets write into GuessTable, and CheckSolution
 * scores it. Every loop stops at AlphabetLen, which SetupCipher sets to 26, so it must run first;
 * LetterCount and PlainAlphabet are read here but filled elsewhere.
 */
using CovertAction.Core.Shared;
using CovertAction.Msc;
namespace CovertAction.Core.Crypto;

public static class CryptoRules
{
    private const int Letters = 26; private const int HintTries = 999; private const int SolveScore = 19;

    public static void GoodBye(SharedState shared,bool quit) { if(quit) shared.NextModule=-1; }

    public static void SetupCipher(CryptoState state,SharedState shared)
    {
        state.AlphabetLen=Letters;
        // Each position swaps with a random one, and every revealed flag is cleared.
        for(int i=0;i<state.AlphabetLen;i++) { int target=GameLibrary.RandomBelow(state.Random,state.AlphabetLen); (state.CipherAlphabet[i],state.CipherAlphabet[target])=(state.CipherAlphabet[target],state.CipherAlphabet[i]); state.LetterRevealed[i]=false; }
        // Difficulty 1 or 2 drops periods, above 2 drops spaces, and 0 keeps both.
        bool ignoreSpaces=state.CODEdiff>2; bool ignorePeriods=state.CODEdiff is 1 or 2;
        var s=state.MessageText; s.CopyFrom(shared.Text);
        for(int i=0;i<s.Length;i++) { if(ignoreSpaces&&s[i]==' ') s.RemoveAt(i); if(ignorePeriods&&s[i]=='.') s.RemoveAt(i); }
        s.Truncate(s.Length-1); s.UpperCase();
    }

    public static void RevealHintLetter(CryptoState state)
    {
        // Draws symbols that occur in the message until one has no guess; after 999 such draws the
        // last one is taken anyway.
        int symbol; int tries=0; do { symbol=GameLibrary.RandomBelow(state.Random,state.AlphabetLen); if(state.LetterCount[symbol]!=0) { tries++; if(state.GuessTable[symbol]==CryptoState.NoGuess||tries>=HintTries) break; } } while(true);
        if(Reveal(state,symbol)) state.LetterRevealed[symbol]=true;
    }
    public static void ResetGuesses(CryptoState state) { for(int i=0;i<state.AlphabetLen;i++) if(state.LetterRevealed[i]) Reveal(state,i); else state.GuessTable[i]=CryptoState.NoGuess; }
    public static bool CheckSolution(CryptoState state)
    {
        int unused=0,correct=0,wrong=0;
        // Letters absent from the message count as unused; used letters that have no guess count
        // toward nothing.
        for(int i=0;i<state.AlphabetLen;i++) { int cipher=CipherLetterOf(state,i); char guess=state.GuessTable[cipher]; if(state.LetterCount[cipher]==0) unused++; else if(state.LetterCount[cipher]>0&&guess!=CryptoState.NoGuess) { if(guess==state.PlainAlphabet[i]) correct++; else wrong++; } }
        // With 10 unused letters, 5 plus at least 15 correct guesses is needed, and a single wrong
        // guess fails.
        return unused/2+correct>SolveScore && wrong==0;
    }
    public static int CipherLetterOf(CryptoState state,int plain) => state.CipherAlphabet[plain]-'A';
    private static bool Reveal(CryptoState state,int cipher) { if(PlainLetterOf(state,cipher) is not {} letter) return false; state.GuessTable[cipher]=letter; return true; }
    private static char? PlainLetterOf(CryptoState state,int cipher) { char? found=null; for(int i=0;i<state.AlphabetLen;i++) if(CipherLetterOf(state,i)==cipher) found=state.PlainAlphabet[i]; return found; }
}
