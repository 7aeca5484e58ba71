/// <summary>
/// Supplies Base10Converter with the two-symbol alphabet 0 and 1.
/// </summary>
public sealed class BinaryNumberConverter : Base10Converter
{
	public BinaryNumberConverter() : base("01")
	{}
}
