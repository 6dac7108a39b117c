/*
 * Records a folder's two ROM flags and an optional source.
 */
namespace CovertAction.Settings;


internal sealed record RomStatus(
    string Folder,
    bool Mt32,
    bool Cm32l,
    string? Source = null)
{
    /// <summary>
    /// True when either flag is set.
    /// </summary>
    public bool Found => Mt32 || Cm32l;
}
