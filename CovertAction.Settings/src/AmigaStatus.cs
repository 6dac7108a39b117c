/*
 * Immutable record of what was found in a folder, with separate found flags and missing-name lists
 * for main data, effects and pictures; optional parts default to null, false or zero.
 */
namespace CovertAction.Settings;

using System.Collections.Generic;

internal sealed record AmigaStatus(
    string Folder,
    bool Found,
    string? Source = null,
    IReadOnlyList<string>? Missing = null,
    bool EffectsFound = false,
    IReadOnlyList<string>? EffectsMissing = null,
    bool PicturesFound = false,
    IReadOnlyList<string>? PicturesMissing = null,
    int PicturesCount = 0,
    string? PicturesSource = null);
