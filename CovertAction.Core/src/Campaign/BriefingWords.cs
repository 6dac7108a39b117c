/*
 * Holds the briefing's four text pieces as settable strings, each empty until assigned; the class
 * has no logic.
 */
using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;

// The words of the briefing.
public sealed class BriefingWords
{
	public string BriefingScene { get; set; } = "";

	public string RestIsUpToYou { get; set; } = "";

	public string ResearchAssistant { get; set; } = "";

	public string PresidentMessage { get; set; } = "";
}
