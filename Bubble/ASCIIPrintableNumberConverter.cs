/// <summary>
/// Supplies Base10Converter with a 62-symbol alphabet: digits, uppercase letters, then lowercase
/// letters.
/// </summary>
public sealed class ASCIIPrintableNumberConverter : Base10Converter
{
	public ASCIIPrintableNumberConverter() : base("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz") {}
}
