namespace CovertAction.Tests;

public class CampaignJobsTests
{
    /// <summary>
    /// A case begun in the menus runs in the campaign: its briefing passes time until the plot has moved and
    /// the agency has found its facts (each found clue shown), the chief's advice at headquarters, then the
    /// headquarters' data files and their clues, until the script ends the run; the case does not end at once.
    /// </summary>
    [Fact]
    public void ACaseBegunInTheMenusRunsInTheCampaign()
    {
        Start.Played run = Start.Play(MenuJobsTests.NewAgent + " w8000" + string.Concat(Enumerable.Repeat(" Enter", 20)));
        Assert.Equal(0, run.Code);
        Assert.Equal(["11", "0"], run.Parts);
    }
}
