/*
 * Holds the whole mutable state of a running campaign: fixed-size record tables for people,
 * locations, clues, cities, organizations, synopses, activities and events, along with clock and
 * counter fields, text buffers, loaded string tables and many 16-byte colour maps. Every array and
 * nested state object is created once by a field initializer, with its length taken from the
 * constants, and getter-only properties keep these references from being replaced afterwards. Some
 * properties have no storage of their own and forward into the Animation or DossierTexts objects,
 * so a write through either name is seen through both. Explicit interface members expose the same
 * storage under other names or as read-only views. The constructor points the raster ports at the
 * owned instances and gives the pan engine this object's image register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CovertAction.Msc;
using CovertAction.Core.Animation;
using CovertAction.Core.Graphics;
using CovertAction.Core.Machine;
using CovertAction.Core.Menus;
using CovertAction.Core.Records;
using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;

/// <summary>
/// Campaign graph and unit variables.
/// </summary>
public sealed class CampaignState :
    ILibraryState, ILibraryTextState, ILibraryScreenState, ILibrarySaveState,
    IHandOffCursor, ICampaignTables
{
    /// <summary>
    /// BuildingScenes sets how many separate colour maps BuildingColorMaps holds, one per building
    /// scene.
    /// </summary>
    public const int BuildingScenes = 4;

    /// <summary>
    /// SpriteCount fixes the length of Sprite, and so the range of sprite indexes from 0 to 119.
    /// </summary>
    public const int SpriteCount = 120;

    /// <summary>
    /// These counts set the lengths of Ps, Lc, Cl and Sn. The arrays never grow after construction,
    /// so holding more records means raising the count here.
    /// </summary>
    public const int PersonCount = 64;
    public const int LocationCount = 256;
    public const int ClueCount = 80;
    public const int SynopsisCount = 128;

    /// <summary>
    /// WorldSize sets the lengths of Ct, Orgs, Active and OrgCounters alike, so an index from 0 to
    /// 15 is valid in all four. MessageBeforeFirst reads Ct[15], the last slot, which needs
    /// WorldSize to be at least 16.
    /// </summary>
    public const int WorldSize = 16;

    /// <summary>
    /// MacGuffinCount sets the length of Mc.
    /// </summary>
    public const int MacGuffinCount = 4;

    /// <summary>
    /// CastCapacity sets the lengths of both Ac and Ac2, and EventCapacity sets the length of Ev.
    /// </summary>
    public const int CastCapacity = 32;
    public const int EventCapacity = 64;

    public const int Months = 12;

    /// <summary>
    /// NamesPerRow sets the length of Surnames and of each FirstNames row. FirstNames below writes
    /// out its two rows literally instead of reading FirstNameRows, so changing FirstNameRows alone
    /// leaves the row count at 2.
    /// </summary>
    public const int NamesPerRow = 64;
    public const int FirstNameRows = 2;

    /// <summary>
    /// ClueLabels is built as ClueLabelRows arrays of ClueLabelsPerRow strings, which gives 8 by 8
    /// slots.
    /// </summary>
    public const int ClueLabelRows = 8;
    public const int ClueLabelsPerRow = 8;
    /// <summary>
    /// MenuRows sets the length of Mitem. The counts after it set the lengths of ClueVariableNames,
    /// BannerShapes, BuildingKinds, ActivityPhrases and ClueSources.
    /// </summary>
    public const int MenuRows = 32;
    public const int VariantTagSize = 8;
    public const int ClueVariables = 5;
    public const int BannerShapeCount = 49;
    public const int BuildingKindCount = 5;
    public const int ActivityPhraseCount = 40;
    public const int ClueSourceCount = 7;
    public short ClosenessPercent { get; set; }
    public BriefingWords Briefing { get; } = new();
    public BuildingWords BuildingWords { get; } = new();
    public HeadquartersWords HeadquartersWords { get; } = new();
    public InvestigationWords InvestigationWords { get; } = new();
    public TextBuffer BuildingPanName { get; } = new(16);

    /// <summary>
    /// Select runs its lambda once per scene, so each of the four scenes gets its own 16-byte
    /// array, and writing one scene's map leaves the others untouched.
    /// </summary>
    public byte[][] BuildingColorMaps { get; } =
        Enumerable.Range(0, BuildingScenes).Select(_ => new byte[16]).ToArray();

    public byte[] HeadquartersColorMap { get; } = new byte[16];

    public byte[] IntelligenceColorMap { get; } = new byte[16];

    public byte[] CryptoColorMap { get; } = new byte[16];

    public byte[] DataSectionColorMap { get; } = new byte[16];
    public byte[] BinocularsColorMap { get; } = new byte[16];
    public byte[] ChiefColorMap { get; } = new byte[16];
    public byte[] FollowedColorMap { get; } = new byte[16];
    public byte[] TraceColorMap { get; } = new byte[16];
    /// <summary>
    /// The three X ports are the instances this object owns. Rp1, RpBack and RpPic start out
    /// referring to them but can be reassigned, while the X properties keep the original instances.
    /// </summary>
    public RasterPort Rp1X { get; } = new();
    public RasterPort RpBackX { get; } = new();
    public RasterPort RpPicX { get; } = new();
    public ImageRegister Images { get; } = new();
    /// <summary>
    /// Unlike the tables built by Records, Sprite is only allocated here. Its 120 slots hold the
    /// default value of Image until something assigns them.
    /// </summary>
    public Image[] Sprite { get; } = new Image[SpriteCount];
    /// <summary>
    /// Records creates a separate instance for every slot. Changing Ps[0], for example, has no
    /// effect on Ps[1].
    /// </summary>
    public Person[] Ps { get; } = Records<Person>(PersonCount);
    public Location[] Lc { get; } = Records<Location>(LocationCount);
    public Clue[] Cl { get; } = Records<Clue>(ClueCount);
    public City[] Ct { get; } = Records<City>(WorldSize);
    public Org[] Orgs { get; } = Records<Org>(WorldSize);
    public Synopsis[] Sn { get; } = Records<Synopsis>(SynopsisCount);
    public MacGuffins[] Mc { get; } = Records<MacGuffins>(MacGuffinCount);
    public Activity[] Ac { get; } = Records<Activity>(CastCapacity);
    public Activity2[] Ac2 { get; } = Records<Activity2>(CastCapacity);
    public Event[] Ev { get; } = Records<Event>(EventCapacity);
    public short[] Active { get; } = new short[WorldSize];
    public short[] OrgCounters { get; } = new short[WorldSize];
    public Plot Pl { get; } = new();

    /// <summary>
    /// Property initializers run before this body, so every port and Images already exist when they
    /// are used here.
    /// </summary>
    public CampaignState()
    {
        // Rp1, RpBack and RpPic have no initializers. These assignments are what stop them from
        // starting out null.
        Rp1 = Rp1X;
        RpBack = RpBackX;
        RpPic = RpPicX;
        // Pan receives this object's own Images register rather than a new one. Pan is
        // getter-only, so this is the only place it can be set.
        Pan = new PanEngineState(Images);
    }

    public PanEngineState Pan { get; }
    public RasterPort Rp1 { get; set; }
    public RasterPort RpBack { get; set; }
    public RasterPort RpPic { get; set; }
    public short Diff { get; set; }
    /// <summary>
    /// New state starts in Faithful mode unless a caller changes Behaviour.
    /// </summary>
    public OriginalBehaviour Behaviour { get; set; } = OriginalBehaviour.Faithful;
    /// <summary>
    /// String properties throughout start as empty strings, not null, before any text is loaded
    /// into them.
    /// </summary>
    public string StrEnvSve { get; set; } = "";
    public byte[] ColorMapA { get; } = new byte[16];
    public byte[] ColorMapB { get; } = new byte[16];
    public MenuState Menu { get; } = new();
    public AnimationState Animation { get; } = new();
    public DiskPromptState Disk { get; } = new();
    public InputState Input { get; } = new();
    public short[] Mitem { get; } = new short[MenuRows];
    public short Gtime { get; set; }
    public short Min { get; set; }
    public short Hour { get; set; }
    public short Day { get; set; }
    public short Nperson { get; set; }
    public short Nloc { get; set; }
    public short NextSyn { get; set; }
    public short ChronTime { get; set; }
    public short NACTIVITY { get; set; }
    public short NEVENT { get; set; }
    public short TheCrime { get; set; }
    public short Alerted { get; set; }
    public short Doubles { get; set; }
    public short InCity { get; set; }
    public short AtLoc { get; set; }
    public short Sleepy { get; set; }
    public short Sprung { get; set; }
    public short ExcludedPerson { get; set; }
    public short FlaggedCastPerson { get; set; }
    /// <summary>
    /// Picface stores nothing itself. Reading or writing it reads or writes Animation.BackdropCode.
    /// </summary>
    public short Picface { get => Animation.BackdropCode; set => Animation.BackdropCode = value; }
    public short TheOrg1 { get; set; }
    public short TheOrg2 { get; set; }
    public short TheCity1 { get; set; }
    public short TheCity2 { get; set; }
    public short TheSeed { get; set; }
    public short MacGuffin { get; set; }
    public short InterPol { get; set; }
    public short Skills { get; set; }
    public short SaveHandle { get; set; }
    public short SaveMemOffset { get; set; }
    public Options Status { get; set; }
    public short Quit { get; set; }
    /// <summary>
    /// The explicit implementation settles a name clash. Callers using ILibraryState get the
    /// 1024-sized Txt buffer as MessageText, while code using CampaignState directly gets the
    /// MessageWords object declared further down.
    /// </summary>
    TextBuffer ILibraryState.MessageText => Txt;
    /// <summary>
    /// The generator is built from the constant 1u when the object is created, so each new
    /// CampaignState builds it from the same argument. TheSeed is a separate field and is not
    /// passed to it here.
    /// </summary>
    public MscRandom Random { get; } = new(1u);
    public short Mindex { get; set; }
    /// <summary>
    /// CachedCity has no storage and forwards to Animation.CachedCity.
    /// </summary>
    public short CachedCity { get => Animation.CachedCity; set => Animation.CachedCity = value; }
    public short CluePhraseIndex { get; set; }
    /// <summary>
    /// Text-library callers see ReplaceTail as TokenTail. They also get VariableNames as a
    /// read-only list, while VariableValues comes through as IList so its entries can be assigned.
    /// </summary>
    TextBuffer ILibraryTextState.TokenTail => ReplaceTail;
    IReadOnlyList<string> ILibraryTextState.VariableNames => VariableNames;
    IList<string> ILibraryTextState.VariableValues => VariableValues;
    public sbyte GMode { get; set; }
    /// <summary>
    /// Through the screen interface, callers can read sprite slots but cannot assign them.
    /// </summary>
    IReadOnlyList<Image> ILibraryScreenState.Sprite => Sprite;
    public short StatusBarY { get; set; }
    public bool CGA { get; set; }
    public short EntryMode { get; set; }
    public short LeavingBuilding { get; set; }
    /// <summary>
    /// FaceX and FaceY forward to Animation.BackdropArgB and BackdropArgC. Together with Picface
    /// they are the backdrop code and its two arguments held by Animation.
    /// </summary>
    public short FaceX { get => Animation.BackdropArgB; set => Animation.BackdropArgB = value; }
    public short FaceY { get => Animation.BackdropArgC; set => Animation.BackdropArgC = value; }
    /// <summary>
    /// Txt is the same buffer that ILibraryState exposes as MessageText.
    /// </summary>
    public TextBuffer Txt { get; } = new(1024);
    public TextBuffer ClockText { get; } = new(16);
    public TextBuffer NumberText { get; } = new(16);
    public TextBuffer ReplaceTail { get; } = new(256);
    public string[] MonthNames { get; } = new string[Months];
    public string ClockDayText { get; set; } = "";
    /// <summary>
    /// The two rows are written out explicitly, each NamesPerRow long, and their entries start null
    /// until names are loaded.
    /// </summary>
    public string[][] FirstNames { get; } = { new string[NamesPerRow], new string[NamesPerRow] };
    public string[] Surnames { get; } = new string[NamesPerRow];
    public string StrAgentLetter { get; set; } = "";
    public string StrNameSpace { get; set; } = "";
    /// <summary>
    /// Each of the eight rows is a separate array created by Select.
    /// </summary>
    public string[][] ClueLabels { get; } = Enumerable.Range(0, ClueLabelRows).Select(_ => new string[ClueLabelsPerRow]).ToArray();
    public string ClueSuffixHundreds { get; set; } = "";
    public string ClueSuffixThousands { get; set; } = "";
    public string StrThisFace { get; set; } = "";
    public string StrCodeNameReal { get; set; } = "";
    public string StrCodeNameDecoy { get; set; } = "";
    public string FaceSheetName { get; set; } = "";
    public string FaceSheet2Name { get; set; } = "";
    public byte[] EgaPalette { get; } = new byte[17];
    public TextBuffer SceneName { get; } = new(14);
    public TextBuffer SenderCityTag { get; } = new(8);
    public TextBuffer ReceiverCityTag { get; } = new(8);
    public TextBuffer SenderOrgTag { get; } = new(8);
    public TextBuffer ReceiverOrgTag { get; } = new(8);
    public TextBuffer FillerTag { get; } = new(8);
    public TextBuffer HelperTag { get; } = new(8);
    public string AlertTagTemplate { get; set; } = "";
    public string StrCodedStart { get; set; } = "";
    public string StrCodedEnd { get; set; } = "";
    public string StrMasterPlan { get; set; } = "";
    public string StrSecret { get; set; } = "";
    public string StrArrested { get; set; } = "";
    public string StrInHiding { get; set; } = "";
    public string StrTurned { get; set; } = "";
    public string StrPersonnelFile { get; set; } = "";
    public string StrActionTeam { get; set; } = "";
    public string StrNameCitySeparator { get; set; } = "";
    public string StrNoActivity { get; set; } = "";
    public string LineEnd { get; set; } = "";
    public string ProseFileName { get; set; } = "";
    public string ProseReplacementToken { get; set; } = "";
    public string ProseNameToken { get; set; } = "";
    public string HeroName { get; set; } = "";
    public string ProseCityToken { get; set; } = "";
    public string ProseOrgToken { get; set; } = "";
    public string ProseAgencyToken { get; set; } = "";
    public string[] ClueVariableNames { get; } = new string[ClueVariables];
    public string ClueCodeFileName { get; set; } = "";
    public string ClueCodeTagTemplate { get; set; } = "";
    public string ClueFileName { get; set; } = "";
    public string ClueTagTemplate { get; set; } = "";
    public string RoleClueTagTemplate { get; set; } = "";
    public string DecoyClueTagTemplate { get; set; } = "";
    public string ListItemPrefix { get; set; } = "";
    public string ListItemSuffix { get; set; } = "";
    public string OrgListPrefix { get; set; } = "";
    public string OrgListSuffix { get; set; } = "";
    public string TextBeforePersons { get; set; } = "";
    /// <summary>
    /// VariableNames and VariableValueSizes both have seven entries, so the seven names sit beside
    /// a table built from seven sizes.
    /// </summary>
    public string[] VariableNames { get; } = new string[7];
    /// <summary>
    /// This array is static, so every CampaignState builds its VariableValues table from the same
    /// seven sizes. A change to an element would affect every instance constructed after it.
    /// </summary>
    public static readonly int[] VariableValueSizes = { 52, 26, 26, 26, 26, 26, 52 };
    public TextBufferTable VariableValues { get; } = new(VariableValueSizes);
    public string ClearanceNotice { get; set; } = "";
    public string LineSeparator { get; set; } = "";
    public byte[] PhotoColorMap { get; } = new byte[16];
    public byte[] PlaneStepX { get; } = new byte[8];
    public byte[] PlaneStepY { get; } = new byte[8];
    public byte[] PlaneHeadings { get; } = new byte[9];
    /// <summary>
    /// Like the other record tables, every banner shape slot holds its own Shape instance, built by
    /// Records.
    /// </summary>
    public Shape[] BannerShapes { get; } = Records<Shape>(BannerShapeCount);
    public string StrBulletinCaption { get; set; } = "";
    public byte[] BulletinColorMap { get; } = new byte[16];
    public TextBuffer MessageTag { get; } = new(9);
    public string MessageTemplate { get; set; } = "";
    public string TextFileName { get; set; } = "";
    public string StrPlaceSeparator { get; set; } = "";
    public byte[] PlateColorMap { get; } = new byte[16];
    public string StrActivityReportTitle { get; set; } = "";
    public MessageWords MessageText { get; } = new();
    public string StrMessageDecode { get; set; } = "";
    public string StrDecodeFrom { get; set; } = "";
    public string StrDecodeTo { get; set; } = "";
    public string StrDecodeMessage { get; set; } = "";
    public string StrExchangeChoices { get; set; } = "";
    public string StrExchangedFor { get; set; } = "";
    public string StrExchangedEnd { get; set; } = "";
    public string StrTwoDoubleAgents { get; set; } = "";
    public string StrWhichOrganization { get; set; } = "";
    public string StrAllies { get; set; } = "";
    public string StrOrgListLine { get; set; } = "";
    public string StrNone { get; set; } = "";
    public string StrKnownLocations { get; set; } = "";
    public string StrBuildingIn { get; set; } = "";
    public string StrBuildingLine { get; set; } = "";
    public string StrAssociates { get; set; } = "";
    public string StrDocuments { get; set; } = "";
    public string StrSelectDocument { get; set; } = "";
    public string StrMasterPlanLine { get; set; } = "";
    public string StrPersonnelFileLine { get; set; } = "";
    public string StrNoDocuments { get; set; } = "";

    public string[] BuildingKinds { get; } = new string[BuildingKindCount];
    public string StrSuspectFiles { get; set; } = "";
    public string StrSuspectListStart { get; set; } = "";
    public string StrSuspectOfThe { get; set; } = "";
    public string StrSuspectIn { get; set; } = "";
    public string StrSuspectLineEnd { get; set; } = "";
    public string StrSuspectRoleStart { get; set; } = "";
    public string StrSuspectRoleEnd { get; set; } = "";
    public string StrSuspectArrested { get; set; } = "";
    public string StrSuspectHiding { get; set; } = "";
    public string StrSuspectTurned { get; set; } = "";
    public string StrSuspectInCustody { get; set; } = "";
    public string StrSuspectNotesEnd { get; set; } = "";
    public string StrNoSuspects { get; set; } = "";
    public string StrCodedMessages { get; set; } = "";
    public string StrCodedListStart { get; set; } = "";
    public string StrCodedAfterName { get; set; } = "";
    public string StrCodedEllipsis { get; set; } = "";
    public string StrCodedLineEnd { get; set; } = "";
    public string StrNoCodedMessages { get; set; } = "";
    public string StrWireTaps { get; set; } = "";
    public string StrTapSlash { get; set; } = "";
    public string StrTapDots { get; set; } = "";
    public string StrTapPercent { get; set; } = "";
    public string StrNoWireTaps { get; set; } = "";
    public TextBuffer PercentText { get; } = new(16);
    public string StrSurrenderScene { get; set; } = "";
    public string StrWarningScene { get; set; } = "";
    public string StrJailBreakIn { get; set; } = "";
    public string StrJailBreakCityEnd { get; set; } = "";
    public string StrJailBreakAgentsFree { get; set; } = "";
    public string StrJailBreakEnd { get; set; } = "";
    public string StrEscapeScene { get; set; } = "";
    public TextBuffer GrilledProseKey { get; } = new(9);
    public TextBuffer EscapeProseKey { get; } = new(8);
    public byte[] SurrenderColorMap { get; } = new byte[16];
    public byte[] WarningColorMap { get; } = new byte[16];
    public byte[] EscapeColorMap { get; } = new byte[16];
    public string StrInterrogationScene { get; set; } = "";
    public string StrYouAccuse { get; set; } = "";
    public string StrAccuseRoles { get; set; } = "";
    public string StrAccuseRoleEnd { get; set; } = "";
    public string StrNoEvidence { get; set; } = "";
    public string StrNoEvidenceHe { get; set; } = "";
    public string StrNoEvidenceShe { get; set; } = "";
    public string StrReleased { get; set; } = "";
    public string StrYouAsk { get; set; } = "";
    public string StrConfesses { get; set; } = "";
    public string StrDoesNotRemember { get; set; } = "";
    public string StrMastermindBreaks { get; set; } = "";
    public string StrJailScene { get; set; } = "";
    public string StrTakenToJail { get; set; } = "";
    public string StrBriefingScene { get; set; } = "";
    public TextBuffer ArrestProseKey { get; } = new(8);
    public TextBuffer DoubleAgentProseKey { get; } = new(9);
    public TextBuffer QuestionProseKey { get; } = new(8);
    public TextBuffer CaptureProseKey { get; } = new(7);
    public byte[] InterrogationColorMap { get; } = new byte[16];
    public byte[] JailColorMap { get; } = new byte[16];
    public byte[] BriefingColorMap { get; } = new byte[16];
    public byte[] BitCount { get; } = new byte[32];
    public string StrClueTitle { get; set; } = "";
    public string StrClueSource { get; set; } = "";
    public string StrClueSlash { get; set; } = "";
    public string StrClueSourceEnd { get; set; } = "";
    public string StrClueMethod { get; set; } = "";
    public string StrRelatedClues { get; set; } = "";
    public string StrRelatedClueEnd { get; set; } = "";
    public string StrNoRelatedClues { get; set; } = "";
    public string StrCluePeriod { get; set; } = "";
    public string[] ActivityPhrases { get; } = new string[ActivityPhraseCount];
    public string[] ClueSources { get; } = new string[ClueSourceCount];
    public string StrWhichCity { get; set; } = "";
    public string StrCityKnownLocations { get; set; } = "";
    public string StrUnknownBuilding { get; set; } = "";
    public string StrCityListLine { get; set; } = "";
    public string StrCityNone { get; set; } = "";
    public string StrCitySuspects { get; set; } = "";
    public string StrCitySuspectSlash { get; set; } = "";
    public string StrCitySuspectRole { get; set; } = "";
    public string StrCitySuspectLineEnd { get; set; } = "";
    public string StrCityClues { get; set; } = "";
    public string StrCityClueStart { get; set; } = "";
    public string StrCityClueEnd { get; set; } = "";
    public string StrCluesArrested { get; set; } = "";
    public string StrCluesTurned { get; set; } = "";
    public string StrCluesHeading { get; set; } = "";
    public string StrClueDetailTitle { get; set; } = "";
    public string StrClueDetailSource { get; set; } = "";
    public string StrClueDetailSlash { get; set; } = "";
    public string StrClueDetailSourceEnd { get; set; } = "";
    public string StrClueDetailEnd { get; set; } = "";
    public string StrClueDetailArrested { get; set; } = "";
    public string StrClueDetailInHiding { get; set; } = "";
    public string StrClueDetailTurned { get; set; } = "";
    public short[] RowColours { get; } = new short[4];
    public string StrInfiltrationBriefingScene { get; set; } = "";
    public string StrFoundObject { get; set; } = "";
    public string StrFoundObjectEnd { get; set; } = "";
    public DossierWords Dossier { get; } = new();
    public KnowledgeWords Knowledge { get; } = new();
    public BulletinWords Bulletins { get; } = new();
    public string StrHandOffSave { get; set; } = "";
    public string StrGoodbyePicture { get; set; } = "";
    public CityScreenWords CityWords { get; } = new();
    public byte[] BustOutColorMap { get; } = new byte[16];
    public byte[] WoundedColorMap { get; } = new byte[16];
    public SaveScreenState Saves { get; } = new();
    public DossierTexts DossierTexts { get; } = new();
    /// <summary>
    /// StrEllipsis has no storage and reads and writes DossierTexts.Ellipsis, so both names always
    /// show the same string.
    /// </summary>
    public string StrEllipsis {
        get => DossierTexts.Ellipsis;
        set => DossierTexts.Ellipsis = value;
    }
    public short LastHint { get; set; }
    public short ClueListSelection { get; set; }
    public short Pic { get; set; }

    /// <summary>
    /// Enumerable.Range with Select calls new T() once per slot, giving count distinct instances,
    /// and ToArray fixes the length. A count of 0 gives an empty array, and a negative count makes
    /// Enumerable.Range throw ArgumentOutOfRangeException. The new() constraint requires every
    /// record type used here to have a parameterless constructor.
    /// </summary>
    private static T[] Records<T>(int count) where T : new()
        => Enumerable.Range(0, count).Select(_ => new T()).ToArray();

    /// <summary>
    /// The hand-off cursor is SaveMemOffset under another name, so moving either one moves the
    /// other.
    /// </summary>
    short IHandOffCursor.SharedCursor { get => SaveMemOffset; set => SaveMemOffset = value; }

    public short Begun { get; set; }
    public short MissionsPlayed { get; set; }
    public short PictureExtentX { get; set; }
    public short PictureExtentY { get; set; }
    public short CachedPictureWidth { get; set; }
    public short CachedPictureHeight { get; set; }

    /// <summary>
    /// Table callers get read-only views of the same arrays. They can read and change fields on the
    /// records but cannot put a different record into a slot.
    /// </summary>
    IReadOnlyList<Person> ICampaignTables.Ps => Ps;
    IReadOnlyList<Org> ICampaignTables.Orgs => Orgs;
    IReadOnlyList<City> ICampaignTables.Ct => Ct;
    IReadOnlyList<Clue> ICampaignTables.Cl => Cl;
    IReadOnlyList<Synopsis> ICampaignTables.Sn => Sn;
    IReadOnlyList<Event> ICampaignTables.Ev => Ev;
    IReadOnlyList<Activity> ICampaignTables.Ac => Ac;
    /// <summary>
    /// Active and OrgCounters are handed out as IList&lt;short&gt; so their slots can be assigned
    /// through the interface. The lists are still the fixed-length arrays, so Add or Remove throws
    /// NotSupportedException.
    /// </summary>
    IList<short> ICampaignTables.Active => Active;
    IList<short> ICampaignTables.OrgCounters => OrgCounters;
    /// <summary>
    /// Each read builds a new Synopsis, so changes made to the returned object do not persist. Time
    /// and Clues come from the last city record, Ct[15]. Loc2 is the high byte of Nperson: with
    /// Nperson = 300, 300 &gt;&gt; 8 gives 1, so Loc2 is 1. Any non-negative short shifted this way
    /// stays within 0 to 127, so the sbyte cast keeps the value.
    /// </summary>
    Synopsis ICampaignTables.MessageBeforeFirst => new() { Time = Ct[15].Police, Clues = Ct[15].Clued, Loc2 = (sbyte)(Nperson >> 8) };
}
