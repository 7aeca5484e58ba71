using System;
using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// Lists used as stacks, queues and rings.
	/// </summary>
	public static class ListExtensions
	{
		public static bool IsNullOrEmpty<T>(this List<T> list)
		{
			return list == null || list.Count == 0;
		}

		public static T First<T>(this List<T> list)
		{
			return list[0];
		}

		public static T Last<T>(this List<T> list)
		{
			return list[list.Count - 1];
		}

		public static void Push<T>(this List<T> list, T item)
		{
			list.Add(item);
		}

		/// <summary>
		/// Removes and returns the last item.
		/// </summary>
		public static T Pop<T>(this List<T> list)
		{
			var item = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
			return item;
		}

		/// <summary>
		/// Removes and returns the first item.
		/// </summary>
		public static T PopFirst<T>(this List<T> list)
		{
			var item = list[0];
			list.RemoveAt(0);
			return item;
		}

		public static void RemoveFirst<T>(this List<T> list)
		{
			list.RemoveAt(0);
		}

		public static void RemoveLast<T>(this List<T> list)
		{
			list.RemoveAt(list.Count - 1);
		}

		/// <summary>
		/// A new list with the same items.
		/// </summary>
		public static List<T> Copy<T>(this List<T> list)
		{
			return new List<T>(list);
		}

		/// <summary>
		/// Turns the ring one step: every item moves to the next index and the last comes first.
		/// </summary>
		public static void MoveForward<T>(this List<T> list)
		{
			if (list.Count < 2)
				return;
			var last = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
			list.Insert(0, last);
		}

		/// <summary>
		/// Turns the ring one step back: every item moves to the previous index and the first goes
		/// last.
		/// </summary>
		public static void MoveBackward<T>(this List<T> list)
		{
			if (list.Count < 2)
				return;
			var first = list[0];
			list.RemoveAt(0);
			list.Add(first);
		}

		/// <summary>
		/// Calls each action in order.
		/// </summary>
		public static void ExecuteAll(this List<Action> actions)
		{
			foreach (var action in actions)
				action();
		}

		/// <summary>
		/// Puts the items in a random order; random(n) gives an index below n.
		/// </summary>
		public static void Shuffle<T>(this List<T> list, Func<int, int> random)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = random(i + 1);
				var item = list[i];
				list[i] = list[j];
				list[j] = item;
			}
		}
	}
}
