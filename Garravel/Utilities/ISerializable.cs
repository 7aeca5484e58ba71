/*
 * A contract for types that turn themselves into an untyped object through Serialize.
 */
namespace Garravel
{
	public interface ISerializable
	{
		object Serialize();
	}
}
