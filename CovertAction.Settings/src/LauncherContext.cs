/*
 * Bundles what a launcher needs into one record: the current settings, text and font bytes to
 * show, and callbacks it calls to check game folders, describe ROMs and Amiga files, and test
 * sound.
 */
using System;
using System.Collections.Generic;

namespace CovertAction.Settings;
/// <summary>
/// Picture, AutomaticRoms and DescribeAmiga default to null, so callers may omit them.
/// </summary>
internal sealed record LauncherContext(
	GameSettings Settings,
	StartSettings Start,
	string Version,
	LauncherReason Reason,
	string Problem,
	byte[] Font,
	Func<string, string> CheckGameFolder,
	Func<IReadOnlyList<(string Folder, string Source)>> FoundGameFolders,
	Func<string, RomStatus> DescribeRoms,
	string DefaultSavesFolder,
	ISoundTest SoundTest,
	string ReleaseNotes,
	string SettingsPath,
	Func<string, uint[]> Picture = null,
	Func<string, RomStatus> AutomaticRoms = null,
	Func<string, string, AmigaStatus> DescribeAmiga = null);
