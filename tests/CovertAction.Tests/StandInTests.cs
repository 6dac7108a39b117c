namespace CovertAction.Tests;

public class StandInTests
{
    /// <summary>
    /// From the program's start on a stand-in folder, with SDL's offscreen video and a script: the intro's
    /// text screen, then the menus (part 11), whose main menu, level menu and skills menu take the keys
    /// that choose the practice of codes (part 15).
    /// </summary>
    [Fact]
    public void TheProgramStartsOnAStandInFolder()
    {
        Start.Played run = Start.Play("Down Down Enter Enter Down Down Enter part");
        Assert.Equal(0, run.Code);
        Assert.Matches(@"^# frames \d+ \(text [1-9]\d*\)", run.Trace.Single(line => line.StartsWith("# frames ")));
        Assert.Equal(["11", "15"], run.Parts);
    }
}
