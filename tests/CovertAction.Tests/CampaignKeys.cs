namespace CovertAction.Tests;

internal static class CampaignKeys
{
    public static readonly string AtHeadquarters = MenuJobsTests.NewAgent + " w8000" + string.Concat(Enumerable.Repeat(" Enter", 26));

    public static string Line(int line) => string.Concat(Enumerable.Repeat("Down ", line)) + "Enter";
}
