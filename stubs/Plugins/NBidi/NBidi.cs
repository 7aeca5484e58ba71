// Stand-in for NBidi (the Unicode bidirectional algorithm library): LogicalToVisual, the implicit rules of the algorithm
// (no explicit embedding marks) for each line, with mirrored brackets in right-to-left runs.
using System.Globalization;

namespace NBidi
{
	public static class NBidi
	{
		enum Bidi { L, R, AL, EN, ES, ET, AN, CS, NSM, WS, S, ON }

		const string Mirrored = "()[]{}<>«»";

		/// <summary>
		/// Reorders text from the order it is typed in to the order it is shown in, left to right, line by line. The
		/// direction of each line is that of its first strong character.
		/// </summary>
		public static string LogicalToVisual(string logicalText)
		{
			if (string.IsNullOrEmpty(logicalText))
				return logicalText;
			string[] lines = logicalText.Split('\n');
			for (int i = 0; i < lines.Length; i++)
				lines[i] = LineToVisual(lines[i]);
			return string.Join("\n", lines);
		}

		static Bidi Classify(char c)
		{
			if (c >= '0' && c <= '9' || c >= '\u06F0' && c <= '\u06F9') return Bidi.EN;
			if (c >= '\u0660' && c <= '\u0669' || c == '\u066B' || c == '\u066C') return Bidi.AN;
			if (c >= '\u0590' && c <= '\u05FF' || c >= '\u07C0' && c <= '\u085F' || c >= '\uFB1D' && c <= '\uFB4F') return Bidi.R;
			if (c >= '\u0600' && c <= '\u07BF' || c >= '\u0860' && c <= '\u08FF' || c >= '\uFB50' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFE') return CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark ? Bidi.NSM : Bidi.AL;
			if (c == '\t') return Bidi.S;
			if (c == '+' || c == '-') return Bidi.ES;
			if (c == '#' || c == '%' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol) return Bidi.ET;
			if (c == ',' || c == '.' || c == '/' || c == ':') return Bidi.CS;
			if (char.IsWhiteSpace(c)) return Bidi.WS;
			UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
			if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark) return Bidi.NSM;
			return char.IsLetterOrDigit(c) || category == UnicodeCategory.SpacingCombiningMark ? Bidi.L : Bidi.ON;
		}

		static string LineToVisual(string line)
		{
			int n = line.Length;
			if (n == 0)
				return line;
			Bidi[] types = new Bidi[n];
			for (int i = 0; i < n; i++)
				types[i] = Classify(line[i]);

			// P2, P3: the line's level comes from its first strong character.
			int baseLevel = 0;
			for (int i = 0; i < n; i++)
			{
				if (types[i] == Bidi.L) break;
				if (types[i] == Bidi.R || types[i] == Bidi.AL) { baseLevel = 1; break; }
			}
			Bidi sor = baseLevel == 1 ? Bidi.R : Bidi.L;

			// W1-W3: marks take the type before them; numbers after Arabic letters are Arabic numbers; AL is R.
			Bidi lastStrong = sor;
			for (int i = 0; i < n; i++)
			{
				if (types[i] == Bidi.NSM)
					types[i] = i == 0 ? sor : types[i - 1];
				if (types[i] == Bidi.EN && lastStrong == Bidi.AL)
					types[i] = Bidi.AN;
				if (types[i] == Bidi.L || types[i] == Bidi.R || types[i] == Bidi.AL)
					lastStrong = types[i];
			}
			for (int i = 0; i < n; i++)
				if (types[i] == Bidi.AL) types[i] = Bidi.R;

			// W4: one separator between two numbers of a kind joins them.
			for (int i = 1; i < n - 1; i++)
			{
				if (types[i - 1] == Bidi.EN && types[i + 1] == Bidi.EN && (types[i] == Bidi.ES || types[i] == Bidi.CS))
					types[i] = Bidi.EN;
				else if (types[i - 1] == Bidi.AN && types[i + 1] == Bidi.AN && types[i] == Bidi.CS)
					types[i] = Bidi.AN;
			}
			// W5: terminators next to European numbers (e.g. "%" or "$") belong to them.
			for (int i = 0; i < n; i++)
			{
				if (types[i] != Bidi.ET) continue;
				int end = i;
				while (end < n && types[end] == Bidi.ET) end++;
				if (i > 0 && types[i - 1] == Bidi.EN || end < n && types[end] == Bidi.EN)
					for (int j = i; j < end; j++) types[j] = Bidi.EN;
				i = end - 1;
			}
			// W6, W7: other separators are neutral; European numbers in a left-to-right context are L.
			lastStrong = sor;
			for (int i = 0; i < n; i++)
			{
				if (types[i] == Bidi.ES || types[i] == Bidi.ET || types[i] == Bidi.CS)
					types[i] = Bidi.ON;
				if (types[i] == Bidi.L || types[i] == Bidi.R)
					lastStrong = types[i];
				else if (types[i] == Bidi.EN && lastStrong == Bidi.L)
					types[i] = Bidi.L;
			}

			// N1, N2: neutrals between two of one direction take it; others take the line's direction.
			for (int i = 0; i < n; i++)
			{
				if (!IsNeutral(types[i])) continue;
				int end = i;
				while (end < n && IsNeutral(types[end])) end++;
				Bidi before = i == 0 ? sor : Direction(types[i - 1]);
				Bidi after = end == n ? sor : Direction(types[end]);
				Bidi resolved = before == after ? before : sor;
				for (int j = i; j < end; j++) types[j] = resolved;
				i = end - 1;
			}

			// I1, I2: the levels.
			int[] levels = new int[n];
			for (int i = 0; i < n; i++)
			{
				if (baseLevel == 0)
					levels[i] = types[i] == Bidi.R ? 1 : types[i] == Bidi.AN || types[i] == Bidi.EN ? 2 : 0;
				else
					levels[i] = types[i] == Bidi.R ? 1 : 2;
			}
			// L1: tabs, and spaces before them and at the end of the line, go back to the line's level.
			bool trailing = true;
			for (int i = n - 1; i >= 0; i--)
			{
				Bidi original = Classify(line[i]);
				if (original == Bidi.S) { levels[i] = baseLevel; trailing = true; }
				else if (trailing && original == Bidi.WS) levels[i] = baseLevel;
				else trailing = false;
			}

			// L2: from the highest level down to the lowest odd one, reverse every run at that level or above.
			char[] chars = line.ToCharArray();
			for (int i = 0; i < n; i++)
			{
				int mirror = Mirrored.IndexOf(chars[i]);
				if (mirror >= 0 && levels[i] % 2 == 1)
					chars[i] = Mirrored[mirror ^ 1];
			}
			int highest = 0;
			foreach (int level in levels) if (level > highest) highest = level;
			for (int level = highest; level >= 1; level--)
			{
				for (int i = 0; i < n; i++)
				{
					if (levels[i] < level) continue;
					int end = i;
					while (end < n && levels[end] >= level) end++;
					System.Array.Reverse(chars, i, end - i);
					System.Array.Reverse(levels, i, end - i);
					i = end - 1;
				}
			}
			return new string(chars);
		}

		static bool IsNeutral(Bidi type)
		{
			return type == Bidi.WS || type == Bidi.S || type == Bidi.ON;
		}

		/// <summary>Numbers count as right-to-left for the neutrals beside them.</summary>
		static Bidi Direction(Bidi type)
		{
			return type == Bidi.L ? Bidi.L : Bidi.R;
		}
	}
}
