/*
 * Copies any sequence into a new array by way of a List.
 */
using System.Collections;
using System.Collections.Generic;

namespace Quaravel.Localisation {
	public static class EnumerableExtensions {
		public static T[] ToArray<T>( this IEnumerable<T> pEnumerable ) {
			return new List<T>( pEnumerable ).ToArray();
		}
	}
}
