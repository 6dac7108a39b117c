using CovertAction.Content;
using CovertAction.Core.Shared;
using CovertAction.Host.Sdl;
using CovertAction.Launcher;

namespace CovertAction.Tests;

/// <summary>A new agent's case in the campaign, run through Game as the program joins it.</summary>
internal static class CampaignRun
{
    // Past the new agent, the case's briefing (its found facts and clues), the box on arriving at
    // headquarters, the chief's advice (his summary and the building he sends the agent to): the floor menu.
    // The box on arriving is drawn after the headquarters' scene is loaded, which takes a while: a key
    // sent before it shows is dropped.
    public static readonly string AtHeadquarters = MenuJobsTests.NewAgent + " w8000" + string.Concat(Enumerable.Repeat(" Enter", 22)) +
        " w2000 Enter Enter Enter Enter";

    /// <summary>
    /// Runs Game with the keys given as <see cref="Start.Play"/> takes them; as each part starts,
    /// <paramref name="handOff"/> is given its code and may stand in for the part, handing the state back as the
    /// part leaves it. Returns the run and the state the campaign handed on last.
    /// </summary>
    public static (Start.Played Run, SharedState Shared) Play(string keys, Action<SharedState, sbyte>? handOff = null, string? saves = null)
    {
        var shared = new SharedState();
        Start.Played run = Start.Play(keys, saves, (folder, saves) =>
        {
            using var host = new SdlHost("test", 1);
            var game = new Game(new GameFolder(folder), host, saves);
            game.PartStarting += code =>
            {
                handOff?.Invoke(shared, code);
                host.PartStarting(shared.NextModule);
            };
            game.Main(shared);
            return shared.NextModule;
        });
        return (run, shared);
    }
}
