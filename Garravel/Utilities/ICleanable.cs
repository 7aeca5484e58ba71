/*
 * A contract for types offering one parameterless Cleanup method that returns nothing.
 */
namespace Garravel
{
	public interface ICleanable
	{
		void Cleanup();
	}
}
