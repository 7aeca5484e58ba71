/// <summary>
/// Supplies Base10Converter with the sixteen uppercase hex digits, 0-9 then A-F.
/// </summary>
public sealed class HexNumberConverter : Base10Converter
{
	public HexNumberConverter() : base("0123456789ABCDEF")
	{}
}
