/*
 * Holds the electronics puzzle's whole state together with a copy of the campaign tables, and
 * exposes it through several library interfaces. Grids are jagged arrays built by Table with the
 * first size as the outer index. Record arrays are filled by Records, so every slot holds its own
 * instance rather than null. Many properties store nothing themselves and forward to Dossier,
 * Animation or the arrays, so a write through either name lands in the same place.
 */
using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;
using CovertAction.Msc;
namespace CovertAction.Core.Electronics;
public sealed class ElectronicsState : ILibraryState, ILibraryTextState, ILibraryScreenState, ICampaignCopy, ICampaignTables
{
/// <summary>
/// Chip cells keep the type in bits 0–5 and flags in bits 6 and 7, so 0xC5 is type 5, fixed and
/// shown. NoSignal, -1, lies outside the range of any array index.
/// </summary>
public const int SpriteCount = 116; public const int PuzzleImageCount = 44; public const int FirstChipImage = 32; public const int Columns = 7; public const int Rows = 5; public const int Lines = 10; public const int ChipTypes = 12; public const int TruthTableEntries = 8; public const int PinRows = 14; public const int BoardWidth = 40; public const int BoardHeight = 25; public const int Directions = 8; public const int PaletteCount = 5; public const int PaletteSize = 17; public const short ChipTypeMask = 0x3F; public const short ChipFixed = 0x40; public const short ChipShown = 0x80; public const short NoSignal = -1; public const int CastCapacity = 32; public const int EventCapacity = 64; public const int ItemKinds = 8; public const int ItemNames = 8; public RasterPort Rp1X { get; } = new(); public RasterPort RpBackX { get; } = new();
public byte[] ColorMapA { get; } = new byte[16];
public byte[] ColorMapB { get; } = new byte[16];
public TextBuffer MessageText { get; } = new(512);
public MenuState Menu { get; } = new(); public AnimationState Animation { get; } = new(); public DiskPromptState Disk { get; } = new(); public InputState Input { get; } = new(); public RasterPort RpSpriteX { get; } = new();
public ImageRegister Images { get; } = new();
public MscRandom Random { get; } = new(1);
/// <summary>
/// Slots start null until images are stored in them.
/// </summary>
public Image[] Sprite { get; } = new Image[SpriteCount];
public Image[] PuzzleImages { get; } = new Image[PuzzleImageCount];
public string ClockStr { get; set; } = "";
public short[] BUGMoveX { get; } = new short[Directions];
public short[] BUGMoveY { get; } = new short[Directions];
/// <summary>
/// One 8-entry row per chip type, indexed TruthTables[type][entry].
/// </summary>
public short[][] TruthTables { get; } = Table(ChipTypes, TruthTableEntries);
public byte[][] Palettes { get; } = Enumerable.Range(0, PaletteCount).Select(_ => new byte[PaletteSize]).ToArray();
/// <summary>
/// Indexed BUGchip[column][row], 7 by 5; Connect and Pin follow the same outer-first order.
/// </summary>
public short[][] BUGchip { get; } = Table(Columns, Rows);
public short[][] Connect { get; } = Table(Columns, Lines);
public short[][] Pin { get; } = Table(PinRows, Lines);
public bool[] TerminalFlags { get; } = new bool[Lines];
/// <summary>
/// The outer index spans BoardWidth (40) and the inner one BoardHeight (25).
/// </summary>
public short[][] Board { get; } = Table(BoardWidth, BoardHeight);
public string PopupSheetName { get; set; } = "";
public string BoardSheetName { get; set; } = "";
public string FacesWomenName { get; set; } = "";
public string FacesMenName { get; set; } = "";
public string BugsSheetName { get; set; } = "";
public string StrCarTracer { get; set; } = "";
public string StrPercentComplete { get; set; } = "";
public string StrAlarm { get; set; } = "";
public string StrTapsCompleted { get; set; } = "";
public string StrTracerInstalled { get; set; } = "";
public string StrTimeExpired { get; set; } = "";
public string StrPhonesTapped { get; set; } = "";
public string StrNo { get; set; } = "";
public string StrAlarms { get; set; } = "";
public string StrQuitConfirm { get; set; } = "";
public string StrPaused { get; set; } = "";
/// <summary>
/// Fixed capacities: 64 people, 256 locations, 16 cities and 16 organisations; Nperson bounds the
/// person search in IntelligenceRules.
/// </summary>
public Person[] Ps { get; } = Records<Person>(64);
public Location[] Lc { get; } = Records<Location>(256);
public City[] Ct { get; } = Records<City>(16);
public Org[] Org { get; } = Records<Org>(16);
public Activity[] Ac { get; } = Records<Activity>(CastCapacity);
public Clue[] Cl { get; } = Records<Clue>(80);
public Synopsis[] Sn { get; } = Records<Synopsis>(128);
public Event[] Ev { get; } = Records<Event>(EventCapacity);
public Plot Pl { get; } = new();
public string ClockText { get; set; } = "";
public Activity2[] Ac2 { get; } = Records<Activity2>(CastCapacity);
public RasterPort Rp1 { get; set; }
public RasterPort RpBack { get; set; }
public Options Status { get; set; }
/// <summary>
/// Library code reads and writes Quit through DoneFlag.
/// </summary>
short ILibraryState.Quit { get => DoneFlag; set => DoneFlag = value; }
public short DoneFlag { get; set; }
public RasterPort RpSprite { get; set; }
public short Diff { get; set; }
public ElectronicsMode Mode { get; set; }
public bool CGA { get; set; }
public short ChipTypeLimit { get; set; }
public short CarriedChip { get; set; }
public short CursorCol { get; set; }
public short CursorRow { get; set; }
public short PhonesOk { get; set; }
public short AlarmCount { get; set; }
public short TimeLeft { get; set; }
public short TickCount { get; set; }
public short BestPhones { get; set; }
public short ResultPhones { get; set; }
public short BaseLevel { get; set; }
public short StartMark { get; set; }
public short RandomSeed { get; set; }
public short Nperson { get; set; }
public short Nloc { get; set; }
public short Gtime { get; set; }
public short NACTIVITY { get; set; }
public short NextSyn { get; set; }
public short ChronTime { get; set; }
public short InCity { get; set; }
public short AtLoc { get; set; }
/// <summary>
/// This and the forwarding members below read and write Dossier, so both names always show the same
/// value.
/// </summary>
public string[] MonthNames => Dossier.Words.MonthNames;
public short CodedFlag { get => Dossier.CodedFlag; set => Dossier.CodedFlag = value; }
public short PopupAnchorX { get; set; }
public short PopupAnchorY { get; set; }
/// <summary>
/// PopupPictures slot 0 is the frame and slot 1 the building.
/// </summary>
public Image PopupFrameImage => PopupPictures[0];
public Image BuildingImage => PopupPictures[1];
/// <summary>
/// Stored in Animation.BackdropCode, and the screen interface's Picface forwards here, so all three
/// names are one value.
/// </summary>
public short PopupFace { get => Animation.BackdropCode; set => Animation.BackdropCode = value; }
public string[][] KeyPhrases => Dossier.ClueLabels;
/// <summary>
/// The amount and ellipsis texts live in Dossier under other names.
/// </summary>
public string StrAmount00 { get => Dossier.Hundreds; set => Dossier.Hundreds = value; }
public string StrAmount000 { get => Dossier.Thousands; set => Dossier.Thousands = value; }
public string StrOmitted { get => Dossier.Ellipsis; set => Dossier.Ellipsis = value; }
IReadOnlyList<string> ILibraryTextState.VariableNames => VariableNameTexts;
IList<string> ILibraryTextState.VariableValues => VariableValueTexts;
public short TheCrime { get; set; }
public string MessageFileName { get => Dossier.MessageFile; set => Dossier.MessageFile = value; }
public string MessageTemplate { get => Dossier.MessageTemplate; set => Dossier.MessageTemplate = value; }
public TextBuffer MessageTag => Dossier.MessageTag;
public sbyte GMode { get; set; }
short ILibraryScreenState.Picface { get => PopupFace; set => PopupFace = value; }
/// <summary>
/// The screen interface sees Sprite as a read-only list over the same array.
/// </summary>
IReadOnlyList<Image> ILibraryScreenState.Sprite => Sprite;
public PersonNameTexts Names => Dossier.Names;
/// <summary>
/// Builds an outer array of separate inner arrays, so rows never alias each other.
/// </summary>
static short[][] Table(int outer,int inner)=>Enumerable.Range(0,outer).Select(_=>new short[inner]).ToArray();
/// <summary>
/// Each slot gets a fresh instance, so records never share state.
/// </summary>
static T[] Records<T>(int count)where T:new()=>Enumerable.Range(0,count).Select(_=>new T()).ToArray();
public short TheOrg1 { get; set; }
public short TheOrg2 { get; set; }
public short TheCity1 { get; set; }
public short TheCity2 { get; set; }
public short MacGuffin { get; set; }
public short TheSeed { get; set; }
public short NEVENT { get; set; }
public short Sprung { get; set; }
public short Doubles { get; set; }
public short InterPol { get; set; }
public short Skills { get; set; }
public short Alerted { get; set; }
/// <summary>
/// Rp1, RpBack and RpSprite start as the owned ports.
/// </summary>
public ElectronicsState() { Rp1 = Rp1X; RpBack = RpBackX; RpSprite = RpSpriteX; }
/// <summary>
/// Campaign code gets read-only views of these same arrays, not copies; Orgs maps to Org.
/// </summary>
IReadOnlyList<Person> ICampaignTables.Ps => Ps;
IReadOnlyList<Org> ICampaignTables.Orgs => Org;
IReadOnlyList<City> ICampaignTables.Ct => Ct;
IReadOnlyList<Clue> ICampaignTables.Cl => Cl;
IReadOnlyList<Synopsis> ICampaignTables.Sn => Sn;
IReadOnlyList<Event> ICampaignTables.Ev => Ev;
IReadOnlyList<Activity> ICampaignTables.Ac => Ac;
/// <summary>
/// Active and OrgCounters are handed out as writable lists, so campaign code changes them in place.
/// </summary>
IList<short> ICampaignTables.Active => Active;
IList<short> ICampaignTables.OrgCounters => OrgCounters;
/// <summary>
/// Builds a new Synopsis on every read from the last city entry and Mode. Time comes from OrgClues,
/// Clues packs GeoX low and GeoY shifted up 8 bits (GeoX 3 and GeoY 2 give 515), and Loc2 takes
/// bits 8–15 of Mode.
/// </summary>
Synopsis ICampaignTables.MessageBeforeFirst => new()
{
    Time = Ct[15].OrgClues,
    Clues = (short)(Ct[15].GeoX | (Ct[15].GeoY << 8)),
    Loc2 = (sbyte)((int)Mode >> 8),
};
public short[] Active { get; } = new short[16];
public short[] OrgCounters { get; } = new short[16];
public byte[] BitCount { get; } = new byte[32];
public Image[] PopupPictures { get; } = new Image[2];
public byte[] BoardColorMap { get; } = new byte[16];
public string[] BuildingKinds { get; } = new string[5];
public IntelligenceTexts IntelTexts { get; } = new();
public TextBuffer TokenTail { get; } = new(256);
/// <summary>
/// Seven name/value pairs, exposed to the text interface as read-only names and writable values.
/// </summary>
public string[] VariableNameTexts { get; } = new string[7];
public string[] VariableValueTexts { get; } = new string[7];
public string ClearanceNotice { get; set; } = "";
public string LineSeparator { get; set; } = "";
public byte[] PhotoColorMap { get; } = new byte[16];
public MacGuffins[] Mc { get; } = Records<MacGuffins>(4);
public HandOffState HandOff { get; } = new();
public DossierTexts Dossier { get; } = new();
}
