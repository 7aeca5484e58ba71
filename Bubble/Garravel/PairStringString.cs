/*
 * Pair<string, string> as a concrete, serializable class.
 */
using System;

namespace Garravel
{
	[Serializable]
	public class PairStringString : Pair<string, string>
	{
	}
}
