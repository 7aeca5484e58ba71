// Stand-in for ArabicSupport (the Arabic text fixer for Unity): Fix joins Arabic letters into their connected forms (Unicode
// presentation forms, with the lam-alef ligatures) and puts the text in display order through the NBidi stand-in.
using System.Text;

namespace ArabicSupport
{
	public static class ArabicFixer
	{
		/// <summary>
		/// How many forms each letter from U+0621 to U+064A has in the presentation forms from U+FE80, in order: 1 (no
		/// joining), 2 (isolated, final: joins the letter before only) or 4 (isolated, final, initial, medial); 0 for none.
		/// </summary>
		const string FormCounts = "122224242444442222444444440000004444444224";

		public static string Fix(string str)
		{
			if (string.IsNullOrEmpty(str))
				return str;
			StringBuilder shaped = new StringBuilder(str.Length);
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				int forms = Forms(c);
				if (forms == 0 || c == '\u0640')
				{
					shaped.Append(c);
					continue;
				}
				bool joinsBefore = Forms(Neighbour(str, i, -1)) == 4;
				char next = Neighbour(str, i, 1);
				// Lam followed by an alef becomes one ligature.
				int ligature = c == '\u0644' ? "\u0622\u0623\u0625\u0627".IndexOf(next) : -1;
				if (ligature >= 0)
				{
					shaped.Append((char)(0xFEF5 + ligature * 2 + (joinsBefore ? 1 : 0)));
					i = str.IndexOf(next, i + 1);
					continue;
				}
				bool joinsAfter = forms == 4 && Forms(next) > 1;
				int form = joinsBefore && forms > 1 ? (joinsAfter ? 3 : 1) : (joinsAfter ? 2 : 0);
				shaped.Append((char)(Start(c) + form));
			}
			return global::NBidi.NBidi.LogicalToVisual(shaped.ToString());
		}

		/// <summary>The tatweel (U+0640) joins on both sides and keeps its own code.</summary>
		static int Forms(char c)
		{
			if (c == '\u0640')
				return 4;
			return c >= '\u0621' && c <= '\u064A' ? FormCounts[c - 0x0621] - '0' : 0;
		}

		static int Start(char c)
		{
			int start = 0xFE80;
			for (int letter = 0x0621; letter < c; letter++)
				start += FormCounts[letter - 0x0621] - '0';
			return start;
		}

		/// <summary>The nearest letter before or after, passing over the vowel marks.</summary>
		static char Neighbour(string str, int index, int step)
		{
			for (int i = index + step; i >= 0 && i < str.Length; i += step)
				if (str[i] < '\u064B' || str[i] > '\u0652')
					return str[i];
			return '\0';
		}
	}
}
