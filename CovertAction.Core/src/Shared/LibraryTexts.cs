using System.Text;
using CovertAction.Core.Records;
using CovertAction.Msc;
using static CovertAction.Msc.C16;

namespace CovertAction.Core.Shared;

// The game's text helpers: message tags, line wrapping, word selection and the clock. Each
// receives the buffers it works in.
public static class LibraryTexts
{
	// ^, forced break point.
	private const char ForcedBreak = '^';

	// The generic case, and the positions in a tag that carry the case and message numbers.
	private const int GenericCase = 99, CaseTens = 4, CaseUnits = 5, MessageTens = 6, MessageUnits = 7, KeptWordsCapacity = 512;

	// The conversions that turn the clock into hours, minutes and seconds.
	private const short SecondsPerMinute = 60, MinutesPerHour = 60;
	/// <summary>
	/// 24 hours of 60 minutes, so 1440; the clock wraps at this count.
	/// </summary>
	private const ushort MinutesInADay = 24 * MinutesPerHour;

	// Replaces the first occurrence of each token with its replacement, one substitution at a time.
	public static void ReplaceTokens(TextBuffer text, IReadOnlyList<string> tokens, IReadOnlyList<string> replacements,
		int count, TextBuffer tail)
	{
		// Each token replaces only its first occurrence, and later tokens also search text already
		// substituted. Example: "A $N B" with "$N" to "Bob" puts "$N B" in the tail and leaves "A
		// Bob B".
		for (int i = 0; i < count; i++)
		{
			var position = text.Text.IndexOf(tokens[i], StringComparison.Ordinal);
			if (position < 0) continue;
			// The tail must hold the rest of the text, and the text must hold its longer result,
			// or the buffer setter throws.
			tail.Text = text.Text[position..];
			text.Truncate(position);
			text.Text += replacements[i];
			text.Text += tail.Text[tokens[i].Length..];
		}
	}

	// Builds a message tag from its template and the case and message numbers. A negative
	// message number is taken under the generic case, at half its magnitude.
	public static void LoadMessageText(TextBuffer tag, string template, int caseNumber, int message)
	{
		tag.Text = template;
		// Example: message -6 becomes message 3 of case 99.
		if (message < 0)
		{
			caseNumber = GenericCase;
			message = Div(Neg((short)message), (short)2);
		}

		// Each digit is added to the template's character at its position, so a '0' there becomes
		// the digit; numbers above 99 give no single digit.
		AddDigit(tag, CaseTens, caseNumber / 10);
		AddDigit(tag, CaseUnits, caseNumber % 10);
		AddDigit(tag, MessageTens, message / 10);
		AddDigit(tag, MessageUnits, message % 10);
	}

	// Only with the fix enabled, for an event not cancelled yet: 1 when another event sharing its
	// message number has been cancelled, else 0.
	public static int EntriesBeforeEventText(IReadOnlyList<Event> events, int count, int index, OriginalBehaviour behaviour)
	{
		// Any set bit among the low twelve bits of Status, mask 4095, counts as cancelled.
		if (!behaviour.FixAnnouncedEventCancelledBySharedMessageId || (events[index].Status & (1 << 12) - 1) != 0) return 0;
		// The scan includes the event itself, which never matches because its own low bits are
		// clear.
		for (int j = 0; j < count; j++)
		{
			if (events[j].Synch == events[index].Synch && (events[j].Status & (1 << 12) - 1) != 0)
			{
				return 1;
			}
		}

		return 0;
	}

	// One digit at a time into the tag.
	private static void AddDigit(TextBuffer text, int position, int digit) => text[position] = (char)UChar(text[position] + digit);

	// Wraps a text into lines of the given width, breaking at a space once a line is past it;
	// the forced break token starts a new line. A text whose last line holds characters gets
	// the line ending appended.
	public static void WrapTextBuffer(TextBuffer text, int width, string lineEnd)
	{
		int charAcrossLine = 0;
		for (int pos = 0; text.Length > pos; pos++)
		{
			if (text[pos] == ForcedBreak)
			{
				text[pos] = ' ';
				// The line feed overwrites the character after the mark, and the count restarts
				// from it on the next pass.
				text[pos + 1] = '\n';
				charAcrossLine = -1;
			}

			if (text[pos] == '\n') charAcrossLine = -1;
			charAcrossLine++;

			// A line runs past the width up to its first space. A space followed by another space
			// is passed over, so a break falls on the last space of a run. At the last character,
			// pos + 1 reads the end mark.
			if (charAcrossLine > width && text[pos] == ' ' && text[pos + 1] != ' ')
			{
				text[pos] = '\n';
				charAcrossLine = 0;
			}
		}

		// Empty text, or text that ends on a line feed, gets no line ending.
		if (charAcrossLine > 0) text.Text += lineEnd;
	}

	// Keeps the runs of words whose count, taken modulo the period, has its bit set in the mask;
	// each run cut short by a dropped word is followed by the ellipsis.
	public static void KeepMarkedWords(TextBuffer text, int mask, int period, string ellipsis)
	{
		var result = new StringBuilder();
		int start = 0, position = 0, word = 0;
		bool wroteAny = false;
		// Word n is the one after the n-th separator, counted from zero. Text before the first
		// separator is never kept, and a text with no space or line feed comes back empty.
		// Example: mask 5 and period 3 keep words 0, 2, 3 and 5.
		bool more = NextSeparator(text, ref position, advance: false);
		while (more)
		{
			short kept = Shl(1, (sbyte)Rem((short)word, (short)period));
			if ((mask & kept) == 0)
			{
				if (wroteAny)
				{
					// The run is copied without the separator that ends it, so the ellipsis
					// directly follows its last word.
					result.Append(text.Text.AsSpan(start, position - start));
					text[position] = ' ';
					result.Append(ellipsis);
				}

				wroteAny = false;
			}
			else
			{
				if (!wroteAny) start = position + 1;
				wroteAny = true;
			}

			word++;
			more = NextSeparator(text, ref position, advance: true);
		}

		// The final run takes everything to the end of the text and gets no ellipsis.
		if (wroteAny) result.Append(text.Text.AsSpan(start));
		if (result.Length >= KeptWordsCapacity) throw new MemoryOverrunException($"{result.Length} characters of kept words into a buffer of {KeptWordsCapacity} bytes");
		text.Text = result.ToString();
	}

	// The next space or line feed at or after the position, moving one on first when advancing.
	private static bool NextSeparator(TextBuffer text, ref int position, bool advance)
	{
		if (advance) position++;
		while (position < text.Length)
		{
			char c = text[position];
			if (c == '\n' || c == ' ') return true;
			position++;
		}

		// On false, position is left at the text's length.
		return false;
	}

	// Writes the time of day, gtime minutes plus the elapsed seconds wrapped at midnight, as
	// hours, minutes and seconds into the clock text and returns it.
	public static string FormatClockTime(char[] clockText, int gtime, int seconds)
	{
		short seconds16 = Int(seconds);
		// Example: gtime 1430 and 900 seconds give 15 + 1430 = 1445, which wraps to 5, so the
		// clock reads 00:05:00.
		short clock = (short)URem(Unsigned(Div(seconds16, SecondsPerMinute) + gtime), MinutesInADay);
		// Only places 0–1, 3–4 and 6–7 are written; whatever the array holds at 2 and 5 stays.
		PutTwoDigits(clockText, 0, Div(clock, MinutesPerHour));
		PutTwoDigits(clockText, 3, Rem(clock, MinutesPerHour));
		PutTwoDigits(clockText, 6, Rem(seconds16, SecondsPerMinute));
		return new string(clockText);
	}

	// Two digits into the clock text, one at a time.
	private static void PutTwoDigits(char[] text, int position, int value)
	{
		// Only a value from 0 to 99 gives two digits.
		text[position] = (char)UChar(Div((short)value, (short)10) + '0');
		text[position + 1] = (char)UChar(Rem((short)value, (short)10) + '0');
	}
}
