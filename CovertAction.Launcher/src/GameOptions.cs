/*
 * Holds the game's start-up choices as one immutable record, and turns its bug-fix and cut-content
 * flags into the behaviour settings the game runs with.
 */
using CovertAction.Core;

namespace CovertAction.Launcher
{
    /// <summary> The options the game is started with. </summary>
    public sealed record GameOptions(char SoundLetter = 'A', bool Joystick = true, string? Mt32RomFolder = null, bool AskSetUpQuestions = false, bool ArrowKeysWalk = false, char? MusicLetter = null, char? EffectsLetter = null, bool Mouse = false, string? AmigaFolder = null, bool AmigaOnlyWhereOriginal = false, bool AmigaPictures = false, bool FixOriginalBugs = false, bool FixCampaignBugs = false, bool MouseChase = false, bool CutCapturedDossier = false, bool CutStandaloneChase = false, bool CutHardestCircuit = false, bool CutFillerTexts = false, bool CutChaseGrounds = false, bool CutHomeRooms = false)
    {
        /// <summary>
        /// Built anew on each read from the record's current flags, so a copy made with `with` gets
        /// settings from its own flags; the six cut flags go in as one CutContentOptions value.
        /// </summary>
        public OriginalBehaviour Behaviour =>
            OriginalBehaviour.ForPlayer(FixOriginalBugs, FixCampaignBugs, new CutContentOptions(CutCapturedDossier, CutStandaloneChase, CutHardestCircuit, CutFillerTexts, CutChaseGrounds, CutHomeRooms));
    }
}
