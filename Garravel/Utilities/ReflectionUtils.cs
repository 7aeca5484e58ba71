using System;
using System.Reflection;

namespace Garravel
{
	public static class ReflectionUtils
	{
		/// <summary>
		/// The type with this simple name in any loaded assembly; null when none has it.
		/// </summary>
		public static Type FindType(string name)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = e.Types;
				}
				foreach (Type type in types)
				{
					if (type != null && type.Name == name)
					{
						return type;
					}
				}
			}
			return null;
		}
	}
}
