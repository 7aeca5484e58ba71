/*
 * Groups the resolution descriptions that apply to one platform.
 */
using System;

namespace Garravel
{
	[Serializable]
	public class ResolutionDescriptionSet
	{
		public GeneralPlatform platform;

		public ResolutionDescription[] descriptions;
	}
}
