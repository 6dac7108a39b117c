/*
 * Holds everything the code-breaking puzzle reads and writes: the cipher, plain and guess tables,
 * the message, screen ports and colour maps, UI sub-states, and the result fields exposed through
 * ILibraryState.
 */
using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Shared;
using CovertAction.Msc;
namespace CovertAction.Core.Crypto;

public sealed class CryptoState : ILibraryState
{
    /// <summary>
    /// Tables have 28 slots, but the rules only walk the first AlphabetLen entries.
    /// </summary>
    public const int TableLetters = 28;
    /// <summary>
    /// A space in GuessTable marks a cipher letter with no guess yet.
    /// </summary>
    public const char NoGuess = ' ';
    public RasterPort Rp1X { get; } = new();
    public RasterPort RpBackX { get; } = new();
    public byte[] ColorMapA { get; } = new byte[16];
    public byte[] ColorMapB { get; } = new byte[16];
    public byte[] ColorMapStart { get; } = new byte[16];
    public MscRandom Random { get; } = new(1);
    public char[] CipherAlphabet { get; } = new char[TableLetters];
    public char[] PlainAlphabet { get; } = new char[TableLetters];
    public char[] GuessTable { get; } = new char[TableLetters];
    public string TimerText { get; set; } = "";
    public bool[] LetterRevealed { get; } = new bool[TableLetters];
    public short[] LetterCount { get; } = new short[TableLetters];
    public TextBuffer MessageText { get; } = new(512);
    public string StrCryptoTitle { get; set; } = "";
    public string StrZero { get; set; } = "";
    public string StrDash { get; set; } = "";
    public string StrQuitConfirm2 { get; set; } = "";
    public string StrPaused { get; set; } = "";
    public string StrMessageDecoded { get; set; } = "";
    public MenuState Menu { get; } = new();
    public AnimationState Animation { get; } = new();
    public DiskPromptState Disk { get; } = new();
    public InputState Input { get; } = new();
    /// <summary>
    /// Rp1 and RpBack start as the owned ports but stay settable, so drawing can be pointed at
    /// other ports.
    /// </summary>
    public CryptoState() { Rp1 = Rp1X; RpBack = RpBackX; }
    public RasterPort Rp1 { get; set; }
    public RasterPort RpBack { get; set; }
    /// <summary>
    /// Library code sees Status and Quit through the interface, and these map onto CODEstatus and
    /// CODEQuit.
    /// </summary>
    Options ILibraryState.Status { get => CODEstatus; set => CODEstatus = value; }
    short ILibraryState.Quit { get => CODEQuit; set => CODEQuit = value; }
    public short GfxLetter { get; set; }
    public short ElapsedSeconds { get; set; }
    /// <summary>
    /// Set to 26 by SetupCipher; it bounds every loop over the letter tables.
    /// </summary>
    public short AlphabetLen { get; set; }
    public short CODEdiff { get; set; }
    public short RandomSeed { get; set; }
    public Options CODEstatus { get; set; }
    public bool CODESuccess { get; set; }
    public short CODERtime { get; set; }
    public short CODEQuit { get; set; }
}
