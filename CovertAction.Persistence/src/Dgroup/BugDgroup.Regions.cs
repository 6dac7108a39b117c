/*
 * Describes how the electronics state maps onto a file section, as two static region descriptors
 * on the partial BugDgroup class. Electronics is an ordered list of field entries: Text, I16 and
 * I8 entries pair a getter with a setter, while Texts and Bytes entries take only a getter. The
 * range spreads expand a fixed number of indexed entries in place, so the list has a fixed length.
 */
using System.Linq;
using CovertAction.Core.BlueNoon;
using CovertAction.Core.Electronics;

namespace CovertAction.Persistence.Dgroup;

/// <summary>
/// The wiretapping section.
/// </summary>
public static partial class BugDgroup
{
    /// <summary>
    /// A standalone token descriptor built from the value 0x00, kept apart from the Electronics
    /// field list.
    /// </summary>
    public static readonly IFileRegion<ElectronicsState> ElectronicsTokenGroup = Token(token: 0x00);

    /// <summary>
    /// Entries run in list order, and each spread adds its entries in ascending index order: 2
    /// first-name lists, then Palettes[0] to Palettes[10], then 4 key-phrase lists, then 4
    /// building-kind texts. Each lambda captures its own index from Select, so entry 3 of the last
    /// group reads and writes BuildingKinds[3].
    /// </summary>
    public static readonly IFileRegion<ElectronicsState> Electronics = Region(
    [
        Text(s => s.IntelTexts.AfterName, (s, v) => s.IntelTexts.AfterName = v),
        Text(s => s.IntelTexts.Learned, (s, v) => s.IntelTexts.Learned = v),
        Text(s => s.IntelTexts.On, (s, v) => s.IntelTexts.On = v),
        Text(s => s.IntelTexts.BeforeDay, (s, v) => s.IntelTexts.BeforeDay = v),
        Text(s => s.IntelTexts.OfThe, (s, v) => s.IntelTexts.OfThe = v),
        Text(s => s.IntelTexts.In, (s, v) => s.IntelTexts.In = v),
        Text(s => s.IntelTexts.LineEnd, (s, v) => s.IntelTexts.LineEnd = v),
        Text(s => s.IntelTexts.Empty, (s, v) => s.IntelTexts.Empty = v),
        Text(s => s.IntelTexts.FaceOnly, (s, v) => s.IntelTexts.FaceOnly = v),
        Text(s => s.IntelTexts.BuildingIn, (s, v) => s.IntelTexts.BuildingIn = v),
        Texts(s => s.MonthNames),
        Text(s => s.StrAmount00, (s, v) => s.StrAmount00 = v),
        Text(s => s.StrAmount000, (s, v) => s.StrAmount000 = v),
        Text(s => s.StrOmitted, (s, v) => s.StrOmitted = v),
        Bytes(s => s.TokenTail.Bytes),
        Text(s => s.ClearanceNotice, (s, v) => s.ClearanceNotice = v),
        I16(s => s.TheCrime, (s, v) => s.TheCrime = v),
        Text(s => s.MessageFileName, (s, v) => s.MessageFileName = v),
        Text(s => s.MessageTemplate, (s, v) => s.MessageTemplate = v),
        Bytes(s => s.MessageTag.Bytes),
        Text(s => s.LineSeparator, (s, v) => s.LineSeparator = v),
        I8(s => s.GMode, (s, v) => s.GMode = v),
        Bytes(s => s.PhotoColorMap),
        Text(s => s.Names.AgentPlaceholder, (s, v) => s.Names.AgentPlaceholder = v),
        Text(s => s.Names.Space, (s, v) => s.Names.Space = v),
        Texts(s => s.VariableNameTexts),
        Texts(s => s.VariableValueTexts),
        Texts(s => s.Names.Surnames),
        .. Enumerable.Range(0, 2).Select(sex => Texts(s => s.Names.FirstNames[sex])),
        .. Enumerable.Range(0, 11).Select(index => Bytes(s => s.Palettes[index])),
        .. Enumerable.Range(0, 4).Select(kind => Texts(s => s.KeyPhrases[kind])),
        .. Enumerable.Range(0, 4).Select(kind => Text(s => s.BuildingKinds[kind], (s, v) => s.BuildingKinds[kind] = v)),
    ]);
}
