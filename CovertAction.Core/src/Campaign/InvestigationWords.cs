using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of the facility investigations: the lab's
/// coded-message assembly and the crypto office's meeting reports. Literal
/// values come from a supplied message catalog.</summary>
public sealed class InvestigationWords
{
    /// <summary>
    /// Strings start empty, so a piece the catalog leaves out adds nothing to a report.
    /// </summary>
    public string CodedMessageHeading { get; set; } = "";
    public string MeetingNotesHeading { get; set; } = "";
    public string NewInformation { get; set; } = "";
    public string AdditionalInformation { get; set; } = "";
    public string NameSpace { get; set; } = "";
    public string DotsLine { get; set; } = "";
    public string On { get; set; } = "";
    public string DateSpace { get; set; } = "";
    public string OfThe { get; set; } = "";
    public string In { get; set; } = "";
    public string LineEnd { get; set; } = "";
    public string LooksHint { get; set; } = "";
    public string BuildingIn { get; set; } = "";
}
