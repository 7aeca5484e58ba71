/*
 * Exposes a panel's integer depth and a flag for whether normals are generated.
 */
namespace Garravel
{
	public interface IPanel
	{
		int depth { get; set; }
		bool GenerateNormals { get; set; }
	}
}
