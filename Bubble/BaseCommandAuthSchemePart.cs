using System.Text;

/// <summary>
/// One signed field of a request: the characters of its value at the given positions, taken in the
/// given order. Positions past the end of the value are skipped.
/// </summary>
public class BaseCommandAuthSchemePart
{
	public readonly string key;
	private readonly int[] positions;
	private readonly int[] order;

	public BaseCommandAuthSchemePart(string key, int[] positions, int[] order)
	{
		this.key = key;
		this.positions = positions;
		this.order = order;
	}

	public void AppendTo(StringBuilder builder, string value)
	{
		for (int i = 0; i < order.Length; i++)
		{
			int position = positions[order[i]];
			if (value != null && position < value.Length)
				builder.Append(value[position]);
		}
	}
}
