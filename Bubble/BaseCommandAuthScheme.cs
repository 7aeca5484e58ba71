using System.Collections;
using System.Text;
using Garravel;

/// <summary>
/// The fields of a request that its signature covers (see BackendController.ProvideSecureData).
/// </summary>
public class BaseCommandAuthScheme
{
	private readonly BaseCommandAuthSchemePart[] parts;

	public BaseCommandAuthScheme(params BaseCommandAuthSchemePart[] parts)
	{
		this.parts = parts;
	}

	/// <summary>
	/// The parts' characters of the request data, one part after another.
	/// </summary>
	public string Select(IDictionary data)
	{
		StringBuilder builder = new StringBuilder();
		foreach (BaseCommandAuthSchemePart part in parts)
			part.AppendTo(builder, DataUtils.SafeGetString(data, part.key));
		return builder.ToString();
	}
}
