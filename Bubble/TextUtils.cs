using System;
using System.Text;

public static class TextUtils
{
	public static void Clear(StringBuilder builder)
	{
		builder.Length = 0;
	}

	/// <summary>
	/// Orders strings as people read them: runs of digits compare by their number, so "map2"
	/// comes before "map10"; other text compares with comparison.
	/// </summary>
	public static int CompareNaturalAscending(string a, string b, StringComparison comparison)
	{
		int i = 0, j = 0;
		while (i < a.Length && j < b.Length)
		{
			int result;
			if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
			{
				int startA = i, startB = j;
				while (i < a.Length && char.IsDigit(a[i])) i++;
				while (j < b.Length && char.IsDigit(b[j])) j++;
				string numberA = a.Substring(startA, i - startA).TrimStart('0');
				string numberB = b.Substring(startB, j - startB).TrimStart('0');
				result = numberA.Length != numberB.Length
					? numberA.Length.CompareTo(numberB.Length)
					: string.CompareOrdinal(numberA, numberB);
			}
			else
			{
				result = string.Compare(a, i, b, j, 1, comparison);
				i++;
				j++;
			}
			if (result != 0)
				return result;
		}
		return (a.Length - i).CompareTo(b.Length - j);
	}

	public static int CompareNaturalAscendingCaseInsensitive(string a, string b)
	{
		return CompareNaturalAscending(a, b, StringComparison.OrdinalIgnoreCase);
	}
}
