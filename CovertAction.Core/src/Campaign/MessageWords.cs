using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of a recorded message's description: its
/// assembly from stored tokens is here; the tokens are external data.</summary>
public sealed class MessageWords
{
    /// <summary>
    /// AppendMessageText uses ReceivedFrom for negative synopsis Data with bit 0 set, and SentTo
    /// otherwise.
    /// </summary>
    public string ReceivedFrom { get; set; } = "";
    public string SentTo { get; set; } = "";
    public string BeforeName { get; set; } = "";
    public string Someone { get; set; } = "";
    public string OfThe { get; set; } = "";
    public string In { get; set; } = "";
    /// <summary>
    /// On and BeforeDay frame the month and day, which appear only when the date is known.
    /// </summary>
    public string On { get; set; } = "";
    public string BeforeDay { get; set; } = "";
    public string End { get; set; } = "";
}
