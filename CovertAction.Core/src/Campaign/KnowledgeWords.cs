using CovertAction.Core.Shared;

namespace CovertAction.Core.Campaign;
/// <summary>The built-in wording of the dossier's knowledge sections: the
/// enabling words around a suspected person's attributes and the names for
/// each level of alertness. Literal values come from a supplied message catalog.</summary>
public sealed class KnowledgeWords
{
    public const int AlertLevels = 5;
    public string Participant { get; set; } = "";
    public string Identified { get; set; } = "";
    public string LineBreak { get; set; } = "";
    public string Photograph { get; set; } = "";
    public string PhotographEnd { get; set; } = "";
    public string Spotted { get; set; } = "";
    public string Member { get; set; } = "";
    public string AdditionalInformation { get; set; } = "";
    public string Rank { get; set; } = "";
    public string RecruitedWhere { get; set; } = "";
    public string RecruitedByWhom { get; set; } = "";
    public string Quiet { get; set; } = "";
    /// <summary>
    /// Holds AlertLevels names, one per alertness level. The entries are null until filled, unlike
    /// the strings that start empty.
    /// </summary>
    public string[] Alertness { get; } = new string[AlertLevels];
}
