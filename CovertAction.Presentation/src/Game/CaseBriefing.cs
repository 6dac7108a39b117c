/*
 * Advances the campaign until enough hidden facts exist, then shows the opening briefing. While
 * NextSyn is 5 or less, three hours pass per step. After that, each step searches a random city,
 * with organisation 1 at strength 99, and adds the yield. The target is (4 - Diff) * 2 facts, so
 * difficulty 0 needs 8 and difficulty 3 needs 2. Afterwards Begun is set, the briefing animation
 * starts, and the briefing text is wrapped to 40 columns and shown in a popup at 8, 149.
 */
using CovertAction.Core.Campaign;
using CovertAction.Core.Shared;
using CovertAction.Msc;

namespace CovertAction.Presentation.Game;

/// <summary>
/// Runs the campaign-start case briefing sequence.
/// </summary>
public sealed class CaseBriefing
{
    private const int AgentsOrg = 1;
    private const int HiddenSearchStrength = 99;
    private const int Cities = 16;
    private const int ThreeHours = 60 * 3;
    private const int FactsPerLevelStep = 2;
    private const int LevelCount = 4;
    private const int MessagesBeforeSearch = 5;
    private const int SceneVariable = 0;
    private const int SceneCaseBegins = 1;
    private const int BoxColumns = 40;
    private const int BoxX = 8;
    private const int BoxY = 149;

    private readonly CampaignState state;
    private readonly Boundaries world;
    private readonly CampaignScreens screens;
    private readonly PlotEngine plot;
    private readonly Investigation investigation;
    public CaseBriefing(CampaignState state, Boundaries world, CampaignScreens screens, PlotEngine plot, Investigation investigation)
    {
        this.state = state;
        this.world = world;
        this.screens = screens;
        this.plot = plot;
        this.investigation = investigation;
    }
    public void StartCaseBriefing()
    {
        var hiddenFacts = 0;
        state.ChronTime = -1;
        do
        {
            if (state.NextSyn > MessagesBeforeSearch)
            {
                int city;
                // Only cities whose bit in Doubles is clear are chosen. At least one of the 16
                // bits must be clear, or this loop never ends.
                do
                    city = GameLibrary.RandomBelow(state.Random, Cities);
                while ((state.Doubles & C16.Shl(1, city)) != 0);

                hiddenFacts += investigation.SearchYield(AgentsOrg, city, HiddenSearchStrength, 0);
            }
            else
                plot.PassTime(ThreeHours);
            // Sleepy is cleared after every step.
            state.Sleepy = 0;
        }
        while (hiddenFacts < (LevelCount - state.Diff) * FactsPerLevelStep);
        state.Begun = 1;
        screens.Animation.SetScriptVar(SceneVariable, SceneCaseBegins);
        var briefing = state.Briefing;
        world.Graphics.SetColorMaps(state.BriefingColorMap, state.BriefingColorMap);
        screens.Menus.StartAnimation(briefing.BriefingScene, 0, 0);

        state.Txt.Text = briefing.RestIsUpToYou;
        // The research assistant line is added only at difficulty 0.
        if (state.Diff == 0) state.Txt.Text += briefing.ResearchAssistant;
        state.Txt.Text += briefing.PresidentMessage;
        LibraryTexts.WrapTextBuffer(state.Txt, BoxColumns, state.LineEnd);
        plot.PopupMenuOnCleanScreen(state.Txt.Text, BoxX, BoxY);
    }
}
