using System;
using System.Collections.Generic;

namespace Bubble
{
	/// <summary>
	/// The match patterns of a text, one after another, each a name line and its rows, with an
	/// empty line between two patterns. Patterns are looked up by their number of cells.
	/// </summary>
	public class MatchPatternList
	{
		private readonly Dictionary<int, List<MatchPattern>> byAmount = new Dictionary<int, List<MatchPattern>>();

		public MatchPatternList(string text)
		{
			string[] configs = text.Replace("\r", string.Empty).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < configs.Length; i++)
			{
				var pattern = new MatchPattern(configs[i].Trim('\n'), i);
				List<MatchPattern> list;
				if (!byAmount.TryGetValue(pattern.amount, out list))
					byAmount.Add(pattern.amount, list = new List<MatchPattern>());
				list.Add(pattern);
			}
		}

		/// <summary>
		/// The patterns of amount cells, in the order of the text, or null when there is none.
		/// </summary>
		public List<MatchPattern> this[int amount]
		{
			get
			{
				List<MatchPattern> list;
				byAmount.TryGetValue(amount, out list);
				return list;
			}
		}
	}
}
