/*
 * Pairs the launcher choice with optional settings and named JSON changes whose values may be
 * null.
 */
namespace CovertAction.Settings;

using System.Collections.Generic;
using System.Text.Json.Nodes;

internal sealed record LauncherResult(
    LauncherChoice Choice,
    GameSettings? Settings,
    IReadOnlyDictionary<string, JsonNode?> Changes);
