namespace CovertAction.Core.Final;

/// <summary>An entry in the fame table: a score with its name, plot, level, and date.</summary>
public sealed class FameEntry
{
    /// <summary>
    /// A score of -1 marks an empty slot, as set by ClearFameTable.
    /// </summary>
    public short Score { get; set; }

    public string Name { get; set; } = "";

    public short Level { get; set; }

    public short Plot { get; set; }

    public short Variant { get; set; }

    public short Ep { get; set; }

    public short Month { get; set; }

    /// <summary>
    /// The copy is field by field, so this entry stays separate from other.
    /// </summary>
    public void CopyFrom(FameEntry other)
    {
        Score = other.Score;
        Name = other.Name;
        Level = other.Level;
        Plot = other.Plot;
        Variant = other.Variant;
        Ep = other.Ep;
        Month = other.Month;
    }
}
