namespace CovertAction.Persistence.Layout;

using System;
using CovertAction.Core.Shared;

public static class DossierLayout
{
	// # The Game's Dossier Text
	// 
	// The dossier screens read each entry's text from the game's memory,
	// starting at `$DS:3895`. This layout captures the game's own strings there.
	// The addresses appear alongside each field so the dossier's text can be
	// found in our persistent state, or in the game's memory.
	public static StateLayout<TState> AddGame<TState>(
		StateLayout<TState> layout, Func<TState, DossierTexts> texts
	) {
		// The label shows the address as four hex digits, so 14485 appears as "DS:3895", matching
		// the offset named above. The getter and setter call `texts` on each access.
		void AddText(TextAt at, string name, Func<DossierTexts, string> get, Action<DossierTexts, string> set) => layout.Text(
			at.Address, at.Length, $"DS:{at.Address:x4} {name}",
			s => get(texts(s)), (s, v) => set(texts(s), v)
		);

		// The strings sit back to back with no gaps. Each address is the previous one plus its
		// length (14485 + 11 = 14496), so resizing one field shifts every later address.
		AddText(new(14485, 11), "chronology title", t => t.ChronologyTitle, (t, v) => t.ChronologyTitle = v);
		AddText(new(14496, 5), "news title", t => t.NewsTitle, (t, v) => t.NewsTitle = v);
		AddText(new(14501, 14), "\" sent msg to \"", t => t.SentMsgTo, (t, v) => t.SentMsgTo = v);
		AddText(new(14515, 11), "\" met with \"", t => t.MetWith, (t, v) => t.MetWith = v);
		AddText(new(14526, 2), "news quote, opening", t => t.NewsQuoteOpen, (t, v) => t.NewsQuoteOpen = v);
		AddText(new(14528, 2), "news quote, closing", t => t.NewsQuoteClose, (t, v) => t.NewsQuoteClose = v);
		AddText(new(14530, 14), "\"Meeting Noted\"", t => t.MeetingNoted, (t, v) => t.MeetingNoted = v);
		AddText(new(14544, 8), "\"...more\"", t => t.ChronologyMore, (t, v) => t.ChronologyMore = v);
		AddText(new(14552, 11), "chronology title of a further page", t => t.ChronologyHeader, (t, v) => t.ChronologyHeader = v);
		AddText(new(14563, 5), "news title of a further page", t => t.NewsHeader, (t, v) => t.NewsHeader = v);
		AddText(new(14568, 5), "\"none\"", t => t.NoEntries, (t, v) => t.NoEntries = v);

		return layout;
	}

	readonly record struct TextAt(int Address, int Length);
}
