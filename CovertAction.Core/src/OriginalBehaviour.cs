/*
 * Holds an immutable set of boolean switches, plus cut-content options, that other code reads to
 * choose between alternative game behaviours. Faithful leaves every switch false. Player turns on
 * the first five. ForPlayer turns on those same five and sets every remaining switch from one of
 * its two arguments. The properties are init-only, so a configuration cannot change once it is
 * built.
 */
namespace CovertAction.Core;

public sealed class OriginalBehaviour
{
    /// <summary>
    /// Faithful and Player are both expression-bodied, so each read builds a fresh instance.
    /// Callers never share one object. Here every flag is false and CutContent is
    /// CutContentOptions.None.
    /// </summary>
    public static OriginalBehaviour Faithful => new();

    /// <summary>
    /// Only the five listed flags are set. All other flags stay false and CutContent stays None.
    /// </summary>
    public static OriginalBehaviour Player => new()
    {
        FixRaidGuardCountInCityCounter = true,
        FixChaseGameSpeedWriteBack = true,
        FixChaseGearUpSound = true,
        FixTextReaderPastEndOfFile = true,
        FixReportClockAtMidnight = true,
    };

    /// <summary>
    /// Every flag property is assigned here. The first five are always true, fixOriginalBugs drives
    /// twelve flags, and fixCampaignBugs drives fourteen. A null cutContent becomes
    /// CutContentOptions.None, so ForPlayer(false, false) with no options produces the same values
    /// as Player.
    /// </summary>
    public static OriginalBehaviour ForPlayer(
        bool fixOriginalBugs,
        bool fixCampaignBugs,
        CutContentOptions? cutContent = null)
        => new()
        {
            CutContent = cutContent ?? CutContentOptions.None,
            FixRaidGuardCountInCityCounter = true,
            FixChaseGameSpeedWriteBack = true,
            FixChaseGearUpSound = true,
            FixTextReaderPastEndOfFile = true,
            FixReportClockAtMidnight = true,
            FixClueTagTrailingBlank = fixOriginalBugs,
            FixAnimationSkipKeyLeftInBuffer = fixOriginalBugs,
            FixCaptureCommentVariant = fixOriginalBugs,
            FixNameFieldDelete = fixOriginalBugs,
            FixTandySecondPause = fixOriginalBugs,
            FixPuzzleTimeOutEvaluation = fixOriginalBugs,
            FixChaseEntryAtUnknownLocation = fixOriginalBugs,
            FixWideFurnitureOverWall = fixOriginalBugs,
            FixFileRoomShortKey = fixOriginalBugs,
            FixUnsolvableCircuitBoard = fixOriginalBugs,
            FixRaidKeyRepeat = fixOriginalBugs,
            FixMissingFameFile = fixOriginalBugs,
            FixAnnouncedEventCancelledBySharedMessageId = fixCampaignBugs,
            FixReceiveEventNamingItsOwnActor = fixCampaignBugs,
            FixCrimeEndingBelowFivePoints = fixCampaignBugs,
            FixBigBuildingDoorBits = fixCampaignBugs,
            FixLoneMessagePairing = fixCampaignBugs,
            FixDepartureLookup = fixCampaignBugs,
            FixNewPersonFaceAndState = fixCampaignBugs,
            FixTrainingRatingLowered = fixCampaignBugs,
            FixApartmentSceneStalePlot = fixCampaignBugs,
            FixCareerRecordEndSearch = fixCampaignBugs,
            FixDecodeVisitLeftoverCharge = fixCampaignBugs,
            FixCaseLayOutDrift = fixCampaignBugs,
            FixCrime10MeetingPartner = fixCampaignBugs,
            FixSkillsKeptFromPractice = fixCampaignBugs,
        };

    /// <summary>
    /// These five are true in both Player and ForPlayer, whatever the arguments.
    /// </summary>
    public bool FixRaidGuardCountInCityCounter { get; init; }
    public bool FixChaseGameSpeedWriteBack { get; init; }
    public bool FixChaseGearUpSound { get; init; }
    public bool FixTextReaderPastEndOfFile { get; init; }
    public bool FixReportClockAtMidnight { get; init; }

    /// <summary>
    /// Every flag from here on defaults to false. ForPlayer sets each one from fixOriginalBugs or
    /// fixCampaignBugs, grouped by argument rather than by declaration order.
    /// </summary>
    public bool FixClueTagTrailingBlank { get; init; }
    public bool FixAnimationSkipKeyLeftInBuffer { get; init; }
    public bool FixCaptureCommentVariant { get; init; }
    public bool FixNameFieldDelete { get; init; }
    public bool FixTandySecondPause { get; init; }
    public bool FixPuzzleTimeOutEvaluation { get; init; }
    public bool FixChaseEntryAtUnknownLocation { get; init; }
    public bool FixAnnouncedEventCancelledBySharedMessageId { get; init; }
    public bool FixReceiveEventNamingItsOwnActor { get; init; }
    public bool FixCrimeEndingBelowFivePoints { get; init; }
    public bool FixBigBuildingDoorBits { get; init; }
    public bool FixLoneMessagePairing { get; init; }
    public bool FixDepartureLookup { get; init; }
    public bool FixNewPersonFaceAndState { get; init; }
    public bool FixTrainingRatingLowered { get; init; }
    public bool FixApartmentSceneStalePlot { get; init; }
    public bool FixCareerRecordEndSearch { get; init; }
    public bool FixDecodeVisitLeftoverCharge { get; init; }
    public bool FixWideFurnitureOverWall { get; init; }
    public bool FixFileRoomShortKey { get; init; }
    public bool FixUnsolvableCircuitBoard { get; init; }
    public bool FixRaidKeyRepeat { get; init; }
    public bool FixMissingFameFile { get; init; }
    public bool FixCaseLayOutDrift { get; init; }
    public bool FixCrime10MeetingPartner { get; init; }
    public bool FixSkillsKeptFromPractice { get; init; }
    /// <summary>
    /// Defaults to the single shared CutContentOptions.None instance, whose six flags are all
    /// false.
    /// </summary>
    public CutContentOptions CutContent { get; init; } = CutContentOptions.None;
}
