/*
 * Holds a card plus game, ROM and optional Amiga folders for one sound request.
 */
namespace CovertAction.Settings;
internal sealed record SoundTestRequest(
	string Card,
	string GameFolder,
	string RomFolder,
	string EffectsCard = null,
	string SoundCard = null,
	string AmigaFolder = null,
	bool AmigaOriginalOnly = false);
