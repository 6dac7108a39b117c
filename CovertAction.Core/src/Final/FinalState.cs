/*
 * Gathers the tables, strings, buffers and counters that the final screens read and write into one
 * mutable object, viewed through six library and campaign interfaces. Arrays and buffers are
 * allocated once, with fixed sizes taken from the constants below, and are never replaced, so
 * callers fill them in place. Many properties hold no value of their own and forward to Menu,
 * Animation, Pan or Dossier, so both names read and write one location. The constructor finishes
 * the wiring: it points Rp1 and RpBack at owned ports, builds Pan over the shared Images register
 * and gives Dossier the DigitsMsg buffer.
 */
using System.Collections.Generic;
using System.Linq;
using CovertAction.Core.Animation;
using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Core.Final;

/// <summary>State owned by <c>FINAL.SRC</c>'s single-image debriefing/mastermind/wrap-up screen.</summary>
public sealed class FinalState :
    ILibraryState,
    ILibraryTextState,
    ILibraryScreenState,
    ICampaignTables,
    ICampaignCopy,
    ILibrarySaveState
{
    /// <summary>
    /// Sizes both Ac and Ac2, so the two activity arrays always have the same length and share
    /// indices.
    /// </summary>
    public const int CastCapacity = 32;

    public const int EventCapacity = 64;

    /// <summary>
    /// Sets the number of rows in MastermindLooks and the number of entries in MastermindNames, so
    /// one index selects both a name and its word row.
    /// </summary>
    public const int MastermindCount = 26;

    public const int MastermindLookWords = 8;

    public const int FameEntries = 6;

    public const int MonthCount = 12;

    public const int ClockTextLength = 16;

    /// <summary>
    /// Capacity of Txt, the buffer that ILibraryState.MessageText also returns.
    /// </summary>
    public const int TxtLength = 1024;

    /// <summary>
    /// Length of CrimeFileName and WorldFileName. PanPictureName gets two more, 14, which matches
    /// AnimationState.AnimationFileBytes.
    /// </summary>
    public const int FileNameLength = 12;

    public const int FileNumberAt = 5;

    /// <summary>
    /// Number of PlotDefinition records in Plots; each is created up front, so none is null.
    /// </summary>
    public const int PlotCount = 16;

    public const int ScriptVarCount = 51;

    /// <summary>
    /// ClueLabels has this many kinds, each holding ClueLabelsPerKind strings.
    /// FinalTexts.AppendNumberedLabel picks the label with (code &gt;&gt; 4) &amp; 7, which always
    /// falls within the eight labels per kind.
    /// </summary>
    public const int ClueLabelKinds = 8;

    public const int ClueLabelsPerKind = 8;

    /// <summary>
    /// Capacity of DigitsMsgBuffer, which Dossier also holds as NumberText.
    /// </summary>
    public const int DigitsMsgLength = 32;

    /// <summary>
    /// Length of SpriteTable, the same array that ILibraryScreenState.Sprite exposes; slots stay
    /// null until an Image is stored.
    /// </summary>
    public const int SpriteCount = 120;

    /// <summary>
    /// Shared length of SkillColors, RatingNames and SkillNames, so one skill index fits all three.
    /// </summary>
    public const int SkillCount = 4;

    /// <summary>
    /// Length of the parallel PracticeTags and PracticeTagFiles arrays.
    /// </summary>
    public const int PracticeMessageParts = 5;

    public const int CrimeCount = 13;

    /// <summary>
    /// VacationTable is VacationRows arrays of VacationRowWords shorts, 21 by 5, and each row is
    /// its own zeroed array.
    /// </summary>
    public const int VacationRows = 21;

    public const int VacationRowWords = 5;

    public const int VacationPlaces = 4;

    public const int VacationBackground = 0;

    public const int VacationHand = 1;

    public const int VacationExtra = 6;

    public const int RankCount = 8;

    /// <summary>
    /// These are bit values within CaseFlags. 128 and 64 do not overlap, so setting both gives 192,
    /// and each can be tested with its mask alone.
    /// </summary>
    public const short CaseFlagMastermindCaught = 128;

    public const short CaseFlagCrimeHappened = 64;

    /// <summary>
    /// Length of EgaPalette and EgaPaletteFaces, equal to the 17-byte palettes in AnimationState.
    /// </summary>
    public const int PaletteLength = 17;

    /// <summary>
    /// The default! initializer leaves this null until a caller assigns it.
    /// </summary>
    public Options Status { get; set; } = default!;

    public short Quit { get; set; }

    /// <summary>
    /// Owned port that Rp1 points at after construction. It is get-only and never replaced, so
    /// reassigning Rp1 leaves it available to restore.
    /// </summary>
    public RasterPort Rp1X { get; } = new();

    public RasterPort Rp1 { get; set; }

    /// <summary>
    /// Owned port behind RpBack, kept the same way as Rp1X.
    /// </summary>
    public RasterPort RpBackX { get; } = new();

    public RasterPort RpBack { get; set; }

    public byte[] ColorMapA { get; } = new byte[16];

    public byte[] ColorMapB { get; } = new byte[16];


    /// <summary>
    /// Returned by ILibraryState.MessageText, so text written through that interface and text that
    /// FinalTexts appends land in the same buffer.
    /// </summary>
    public TextBuffer Txt { get; } = new(TxtLength);

    TextBuffer ILibraryState.MessageText => Txt;

    
    public MenuState Menu { get; } = new();


    public AnimationState Animation { get; } = new();

    public DiskPromptState Disk { get; } = new();

    public InputState Input { get; } = new();

    /// <summary>
    /// Built with the constant 1, the same value for every new instance.
    /// </summary>
    public MscRandom Random { get; } = new(1);

    /// <summary>
    /// Records fills each array with separately constructed objects, so every slot is non-null from
    /// the start and the array sizes stay fixed.
    /// </summary>
    public Person[] Ps { get; } = Records<Person>(64);

    public Location[] Lc { get; } = Records<Location>(256);

    public Clue[] Cl { get; } = Records<Clue>(80);

    public City[] Ct { get; } = Records<City>(16);

    public Org[] Org { get; } = Records<Org>(16);

    public Activity[] Ac { get; } = Records<Activity>(CastCapacity);

    public Activity2[] Ac2 { get; } = Records<Activity2>(CastCapacity);

    public Event[] Ev { get; } = Records<Event>(EventCapacity);

    public Synopsis[] Sn { get; } = Records<Synopsis>(128);

    public MacGuffins[] Mc { get; } = Records<MacGuffins>(4);

    public Plot Pl { get; } = new();

    public short Nperson { get; set; }

    public short Nloc { get; set; }

    public short NextSyn { get; set; }

    public short NACTIVITY { get; set; }

    public short NEVENT { get; set; }

    public short Diff { get; set; }

    public short TheOrg1 { get; set; }

    public short TheOrg2 { get; set; }

    public short TheOrgF { get; set; }

    public short TheCity1 { get; set; }

    public short TheCity2 { get; set; }

    public short TheCityF { get; set; }

    public short TheCrime { get; set; }

    /// <summary>
    /// Read-only forward to Dossier.Words; the array returned is Dossier's own.
    /// </summary>
    public string[] MonthNames => Dossier.Words.MonthNames;

    public short GameMinute { get; set; }

    public short GameHour { get; set; }

    public short GameDay { get; set; }

    public bool CGA { get; set; }

    public short NRoster { get; set; }

    public short Willy { get; set; }

    public short WillyX { get; set; }

    public short WillyW { get; set; }

    public string RedHerringRole { get; set; } = "";

    /// <summary>FINAL.SRC's eight-word lexicon per mastermind.</summary>
    public short[][] MastermindLooks { get; } = Table(MastermindCount, MastermindLookWords);

    /// <summary>FINAL.SRC's six wrap-up records.</summary>
    public FameEntry[] FameTable { get; } = Records<FameEntry>(FameEntries);

    /// <summary>FINAL.SRC's CLOCK.SRC handoff buffer.</summary>
    public char[] ClockText { get; } = new char[ClockTextLength];

    public string ClockDayText { get; set; } = "";

    public string RosterLabelSeparator { get; set; } = "";

    public string StrNewline { get; set; } = "";

    public char[] CrimeFileName { get; } = new char[FileNameLength];

    public string StrTenDta { get; set; } = "";

    public char[] WorldFileName { get; } = new char[FileNameLength];

    /// <summary>FINAL.SRC's sixteen PAGE.TAG plot records.</summary>
    public PlotDefinition[] Plots { get; } = Enumerable.Range(0, PlotCount).Select(_ => new PlotDefinition()).ToArray();

    /// <summary>
    /// Eight arrays of eight strings, all null until filled. C# concatenation treats null as empty,
    /// so an unfilled label adds nothing when it is appended to Txt.
    /// </summary>
    public string[][] ClueLabels { get; } = Enumerable.Range(0, ClueLabelKinds).Select(_ => new string[ClueLabelsPerKind]).ToArray();

    public TextBuffer DigitsMsgBuffer { get; } = new(DigitsMsgLength);

    /// <summary>
    /// Reads and writes DigitsMsgBuffer.Text. Because Dossier.NumberText is that same buffer, a
    /// number set here, such as "36" for label code 0x523, is seen through Dossier too.
    /// </summary>
    public string DigitsMsg { get => DigitsMsgBuffer.Text; set => DigitsMsgBuffer.Text = value; }

    public string StrSuffix2 { get; set; } = "";

    public string StrSuffix3 { get; set; } = "";

    public ImageRegister Images { get; } = new();

    public Image[] SpriteTable { get; } = new Image[SpriteCount];

    public byte[] PhotoColorMap { get; } = new byte[16];

    public TextBuffer TokenTail { get; } = new(256);

    /// <summary>
    /// Names are exposed read-only but values as IList, so library code may overwrite value slots.
    /// Both arrays hold seven entries at matching indices.
    /// </summary>
    IReadOnlyList<string> ILibraryTextState.VariableNames => VariableNameTexts;

    IList<string> ILibraryTextState.VariableValues => VariableValueTexts;

    public string[] VariableNameTexts { get; } = new string[7];

    public string[] VariableValueTexts { get; } = new string[7];

    public string ClearanceNotice { get; set; } = "";

    public string LineSeparator { get; set; } = "";

    public string[] FameFileNames { get; } = new string[4];

    /// <summary>
    /// TextFileName, MessageTemplate and MessageTag keep no storage of their own and forward to
    /// Dossier.
    /// </summary>
    public string TextFileName { get => Dossier.MessageFile; set => Dossier.MessageFile = value; }

    public string MessageTemplate { get => Dossier.MessageTemplate; set => Dossier.MessageTemplate = value; }

    public TextBuffer MessageTag => Dossier.MessageTag;

    public short Gtime { get; set; }

    public bool BriefingShown { get; set; }

    public short Sleepy { get; set; }

    public short VP { get; set; }

    public short MastermindsCaught { get; set; }

    public string[] RankNames => Dossier.RankNames;

    public PersonNameTexts Names => Dossier.Names;

    public short ObjectsSeenMask { get; set; }

    public short ObjectsTakenMask { get; set; }

    public short EpEarned { get; set; }

    public short EpPossible { get; set; }

    public short CaseFlags { get; set; }

    public short[] SkillColors { get; } = new short[SkillCount];

    /// <summary>
    /// Allocates a new inner array for each row, so rows never alias each other.
    /// </summary>
    private static short[][] Table(int outer, int inner) => Enumerable.Range(0, outer).Select(_ => new short[inner]).ToArray();

    /// <summary>
    /// Needs a parameterless constructor and calls it once per slot.
    /// </summary>
    private static T[] Records<T>(int count) where T : new() => Enumerable.Range(0, count).Select(_ => new T()).ToArray();

    public DossierTexts Dossier { get; }

    public short CareerWritePos { get; set; }

    public string[] RatingNames { get; } = new string[SkillCount];

    public string[] SkillNames { get; } = new string[SkillCount];

    public string StrWhichLevel { get; set; } = "";

    public string TrainingPicture { get; set; } = "";

    public string[] StrSkillMenu { get; } = ["", "", ""];

    public string StrLogOverflow { get; set; } = "";

    public TextBuffer PlotTag { get; } = new(8);

    public RasterPort WorkPortX { get; } = new();

    public string StrPlotBriefingTag { get; set; } = "";

    public string CaseBriefingPanFile { get; set; } = "";

    public string PlotTextFile { get; set; } = "";

    public string[] ApartmentItems { get; } = ["", ""];

    public string[] PlotVariantTags { get; } = ["", ""];

    public string ApartmentPanFile { get; set; } = "";

    public string ApartmentTextFile { get; set; } = "";

    public string PracticeHandOffFile { get; set; } = "";

    public TextBuffer[] PracticeTags { get; } = Enumerable.Range(0, PracticeMessageParts).Select(_ => new TextBuffer(8)).ToArray();

    public string[] PracticeTagFiles { get; } = new string[PracticeMessageParts];

    public byte[] CodeNameColorMap { get; } = new byte[16];

    public string StrCodeNamePrompt { get; set; } = "";

    public string[] LogTexts { get; } = new string[35];

    public string[] CareerTexts { get; } = new string[19];

    public TextBuffer DigitsCareer { get; } = new(16);

    public string[] CrimeNames { get; } = new string[CrimeCount];



    public TextBuffer DigitsFame { get; } = new(16);

    public string[] FameTexts { get; } = new string[14];

    public short[][] VacationTable { get; } = Table(VacationRows, VacationRowWords);

    public string[] VacationPlaceNames { get; } = new string[VacationPlaces];

    public string[] VacationTexts { get; } = new string[14];

    public TextBuffer DigitsVacation { get; } = new(16);

    public Image[] VacationImages { get; } = new Image[7];

    public string RetirementPicture { get; set; } = "";

    public string[] RetirementName { get; } = ["", ""];

    public string[] ArrestedStamp { get; } = ["", ""];

    public byte[] ReportColorMap { get; } = new byte[16];

    public TextBuffer DigitsReport { get; } = new(16);

    public string[] ReportTexts { get; } = new string[27];

    public byte[] EgaPalette { get; } = new byte[PaletteLength];

    public byte[] EgaPaletteFaces { get; } = new byte[PaletteLength];

    public string[] MastermindNames { get; } = new string[MastermindCount];

    public string[] StrFacesQuestion { get; } = ["", ""];

    public string[] BriefingTexts { get; } = new string[15];

    public byte[] BriefingColorMap { get; } = new byte[16];

    public string BriefingPanFile { get; set; } = "";

    public string[] DebriefTexts { get; } = new string[20];

    public TextBuffer DigitsWrapup { get; } = new(16);

    public HandOffState HandOff { get; } = new();

    /// <summary>
    /// The explicit ICampaignTables members hand out the arrays as IReadOnlyList, with Org exposed
    /// under the name Orgs. Active and OrgCounters go out as IList, which allows element writes
    /// but, over a fixed-size array, throws on Add or Remove.
    /// </summary>
    IReadOnlyList<Person> ICampaignTables.Ps => Ps;

    IReadOnlyList<Org> ICampaignTables.Orgs => Org;

    IReadOnlyList<City> ICampaignTables.Ct => Ct;

    IReadOnlyList<Clue> ICampaignTables.Cl => Cl;

    IReadOnlyList<Synopsis> ICampaignTables.Sn => Sn;

    IReadOnlyList<Event> ICampaignTables.Ev => Ev;

    IReadOnlyList<Activity> ICampaignTables.Ac => Ac;

    Plot ICampaignTables.Pl => Pl;

    IList<short> ICampaignTables.Active => Active;

    IList<short> ICampaignTables.OrgCounters => OrgCounters;

    /// <summary>
    /// Builds a fresh Synopsis on each read, so edits to it are lost. Time and Clues come from
    /// Ct[15], the last city slot, and Loc2 is the high byte of Nperson: Nperson = 320 (0x140)
    /// gives 1, and any value under 256 gives 0.
    /// </summary>
    Synopsis ICampaignTables.MessageBeforeFirst => new() { Time = Ct[15].Police, Clues = Ct[15].Clued, Loc2 = (sbyte)(Nperson >> 8) };

    public short[] Active { get; } = new short[16];

    public short[] OrgCounters { get; } = new short[16];

    public byte[] TitleColorMapA { get; } = new byte[16];

    public byte[] TitleColorMapB { get; } = new byte[16];

    public byte[] TitlePanColorMap { get; } = new byte[16];

    /// <summary>
    /// Nine entries that all start as empty strings rather than null, unlike the arrays here built
    /// with new string[n].
    /// </summary>
    public string[] TitleTexts { get; } = Enumerable.Repeat("", 9).ToArray();

    public string[] TitleHandOffFiles { get; } = ["", "", "", ""];

    public TextBuffer PanPictureName { get; } = new(FileNameLength + 2);

    public SaveScreenState Saves { get; } = new();

    /// <summary>
    /// Forwards to Animation.BackdropCode; the two names share one value.
    /// </summary>
    public short Picface { get => Animation.BackdropCode; set => Animation.BackdropCode = value; }

    public string[] FacesFileNames { get; } = ["", ""];

    /// <summary>
    /// Created in the constructor over Images, so the pan engine and this class use one image
    /// register.
    /// </summary>
    public PanEngineState Pan { get; }

    public short[] ScriptVars => Pan.ScriptVars;

    public short AnimationScreen { get => Pan.AnimationScreen; set => Pan.AnimationScreen = value; }

    public short AnimationSteps { get => Pan.AnimationSteps; set => Pan.AnimationSteps = value; }

    /// <summary>
    /// Stored in Pan as a short: true writes 1 and false writes 0, and any nonzero value reads back
    /// as true.
    /// </summary>
    public bool IgnoreSkip { get => Pan.IgnoreSkip != 0; set => Pan.IgnoreSkip = (short)(value ? 1 : 0); }

    /// <summary>
    /// Shares storage with ScriptVars[6], so writing either one changes the other.
    /// </summary>
    public short SkipKeyState { get => Pan.ScriptVars[6]; set => Pan.ScriptVars[6] = value; }

    public sbyte GMode { get; set; }

    /// <summary>
    /// Forwards to Menu.MenuStartItem, so setting it sets the menu's start item directly.
    /// </summary>
    public short MenuSelection { get => Menu.MenuStartItem; set => Menu.MenuStartItem = value; }

    IReadOnlyList<Image> ILibraryScreenState.Sprite => SpriteTable;

    /// <summary>
    /// Property initializers run before this body, so Images and DigitsMsgBuffer already exist when
    /// Pan and Dossier are built from them.
    /// </summary>
    public FinalState()
    {
        Rp1 = Rp1X;
        RpBack = RpBackX;
        Pan = new(Images);
        Dossier = new() { NumberText = DigitsMsgBuffer };
    }

    public bool MenuDrawOnly { get => Menu.MenuPauseMode; set => Menu.MenuPauseMode = value; }

    public short TheSeed { get; set; }

    public short Sprung { get; set; }

    public short InterPol { get; set; }

    public short InCity { get; set; }

    public short AtLoc { get; set; }

    public short Alerted { get; set; }

    public short Doubles { get; set; }

    public short ChronTime { get; set; }

    public short MacGuffin { get; set; }

    public short Skills { get; set; }

    public short EntryMode { get; set; }

    public short Pic { get; set; }

    public short MissionsPlayed { get; set; }
}

/// <summary>
/// Each plot holds Variants parallel entries in CrimeFile, ItemA and ItemB, read at one variant
/// index; the strings start empty rather than null.
/// </summary>
public sealed class PlotDefinition
{
    public const int Variants = 8;

    public string Title { get; set; } = "";

    public short[] CrimeFile { get; } = new short[Variants];

    public string[] ItemA { get; } = Enumerable.Repeat("", Variants).ToArray();

    public string[] ItemB { get; } = Enumerable.Repeat("", Variants).ToArray();

    public short OrgMask { get; set; }
}
