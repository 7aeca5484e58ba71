/// <summary>
/// The base of the number converters: each passes the digit set that numbers are written in (its
/// length is the base), e.g. "0123456789ABCDEF" for hexadecimal.
/// </summary>
public abstract class Base10Converter
{
	protected Base10Converter(string digits)
	{
	}
}
