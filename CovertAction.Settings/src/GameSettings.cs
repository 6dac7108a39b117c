using System.Collections.Generic;
using System.Linq;

namespace CovertAction.Settings;
internal sealed class GameSettings {
	// A null field means "not set in config.ini" - the game's own built-in default applies.
	public string GameFolder { get; set; }
	public string SavesFolder { get; set; }
	public int? Scale { get; set; }
	public string Resolution { get; set; }
	public bool? Fullscreen { get; set; }
	public string Scaling { get; set; }
	public string SoundCard { get; set; }
	public string Mt32Roms { get; set; }
	public string Controls { get; set; }
	public string KeyRepeat { get; set; }
	public bool? ArrowKeysWalk { get; set; }
	public List<string> KeyMap { get; set; }
	public List<string> PadMap { get; set; }
	public string MusicCard { get; set; }
	public string AmigaFiles { get; set; }
	public bool? AmigaOriginalOnly { get; set; }
	public string EffectsCard { get; set; }
	public bool? Mouse { get; set; }
	public bool? MouseChase { get; set; }
	public bool? AmigaPictures { get; set; }
	public bool? FixOriginalBugs { get; set; }
	public bool? FixCampaignBugs { get; set; }
	public bool? CutCapturedDossier { get; set; }
	public bool? CutStandaloneChase { get; set; }
	public bool? CutHardestCircuit { get; set; }
	public bool? CutFillerTexts { get; set; }
	public bool? CutChaseGrounds { get; set; }
	public bool? CutHomeRooms { get; set; }

	/// <summary>
	/// MemberwiseClone shares the lists, so each gets its own copy; otherwise editing a map in the
	/// clone would change the original.
	/// </summary>
	public GameSettings Copy() {
		var clone = (GameSettings)MemberwiseClone();
		clone.KeyMap = KeyMap == null ? null : KeyMap.ToList();
		clone.PadMap = PadMap == null ? null : PadMap.ToList();
		return clone;
	}

	// setup is an earlier sound card choice; it is not offered in the list.
	public const string DefaultSoundCard = "adlib";
	public const string FormerSetupCard = "setup";
	/// <summary>
	/// A saved "setup" still gets a letter: SoundLetter maps it, like any unknown name, to 'A'.
	/// </summary>
	public static readonly IReadOnlyList<string> SoundCards = [ "none", "speaker", "tandy", DefaultSoundCard, "mt32" ];
	/// <summary>
	/// DefaultControls is a constant, so naming it before its declaration is fine.
	/// </summary>
	public static readonly IReadOnlyList<string> ControlChoices = [ DefaultControls, "keyboard" ];
	public const string DefaultControls = "joystick";
	public static readonly IReadOnlyList<string> Scalings = [ "pixelart", "nearest", "smooth" ];
	public static readonly IReadOnlyList<string> KeyRepeats = [ "pc", "windows" ];

	// "card" follows whatever sound card the game uses.
	public static readonly IReadOnlyList<string> PartCards = [ "card", "none", "speaker", "tandy", DefaultSoundCard, "mt32" ];

	// AmigaMusicLetter names the letter that means Amiga.
	public const char AmigaMusicLetter = 'G';
	/// <summary>
	/// Static fields initialize in textual order, so this must stay below PartCards and above
	/// EffectsChoices, or either would read null.
	/// </summary>
	public static readonly IReadOnlyList<string> MusicChoices = [ .. PartCards, "amiga" ];
	/// <summary>
	/// Shares the MusicChoices instance rather than copying it.
	/// </summary>
	public static readonly IReadOnlyList<string> EffectsChoices = MusicChoices;

	// The letter the game uses for each card; anything unknown falls back to AdLib.
	public static char SoundLetter(string card) =>
		card switch {
			"none" => 'N',
			"speaker" => 'I',
			"tandy" => 'T',
			"mt32" => 'R',
			"amiga" => AmigaMusicLetter,
			_ => 'A',
		};

	// "card" or unset follows the sound card, so the part has no letter of its own.
	public static char? PartLetter(string part) => part is "card" or null ? null : SoundLetter(part);
}
