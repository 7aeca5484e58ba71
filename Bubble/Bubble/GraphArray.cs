/*
 * Splits the board's nodes into numbered areas (sub-levels), one per node group, ordered by
 * ascending group number. Each area has its bounding rectangle and a dense 2D array. A cursor
 * selects the current area, which the two-argument indexer, enumeration and GetLength all use.
 * Next, Prev, SetTo and Rewind move the cursor. The global accessors search every area by
 * rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garravel;

namespace Bubble
{
	public class GraphArray : BubbleObjectBase, IEnumerable
	{
		private Vector4i _currentArea;
		private Vector4i _visibleArea;
		private int _currentAreaIndex;
		private Node[,] _currentArray;

		private Vector4i[] areas;
		private Node[][,] arrays;

		public GraphArray(List<Node> nodes)
		{
			var reduced = new Dictionary<int, List<Node>>();
			var keys = new List<int>();
			foreach (var item in nodes) {
				var group = item.group;
				if (reduced.ContainsKey(group)) {
					reduced[group].Add(item);
				} else {
					keys.Add(group);
					reduced.Add(group, new List<Node> { item });
				}
			}
			keys.Sort();

			areas = new Vector4i[keys.Count];
			arrays = new Node[keys.Count][,];
			for (int i = 0; i < keys.Count; i++) {
				var key = keys[i];
				if (reduced.ContainsKey(key)) {
					var nodesInRect = reduced[key];
					var min = new Vector2i(int.MaxValue, int.MaxValue);
					var max = new Vector2i(int.MinValue, int.MinValue);
					foreach (var node in nodesInRect) {
						var pos = node.position;
						if(pos.x < min.x) min.x = pos.x;
						if(pos.y < min.y) min.y = pos.y;
						if(pos.x > max.x) max.x = pos.x;
						if(pos.y > max.y) max.y = pos.y;
					}
					// z and w are extents, not sizes: nodes at (2,3) and (4,5) give x=2, y=3, z=2,
					// w=2 and a 3x3 array.
					var rect = new Vector4i() { x = min.x, y = min.y, z = max.x - min.x, w = max.y - min.y };
					areas[i] = rect;
					var arr = arrays[i] = new Node[rect.z + 1, rect.w + 1];
					foreach (var node in nodesInRect) {
						var newPos = node.position - min;
						arr[newPos.x, newPos.y] = node;
					}
				}
			
			}

			Rewind();
		}

		public Vector4i currentArea {
			get {
				return _currentArea;
			}
		}

		public Vector4i visibleArea {
			get {
				return _visibleArea;
			}
		}

		public int currentAreaIndex
		{
			get {
				return _currentAreaIndex;
			}
		}

		public Node[,] currentArray {
			get {
				return _currentArray;
			}
		}

		public int amountOfAreas
		{
			get {
				return areas.Length;
			}
		}

		public void Rewind() {
			SetTo(0);
		}

		public void SetTo(int newIndex)
		{
			_currentAreaIndex = newIndex;
			_currentArea = areas[_currentAreaIndex];
			_currentArray = arrays[_currentAreaIndex];
		}

		/// <summary>
		/// Clamps the requested rectangle to the current area. If the area spans x 0..7 and the
		/// request has x=-2, z=5, the result is x=0 with width 3. The stored z and w stay extents.
		/// </summary>
		public void SetVisibleArea(Vector4i rect) {
			var startX = _currentArea.x;
			var startY = _currentArea.y;
			var endX = startX + _currentArea.z;
			var endY = startY + _currentArea.w;

			var xs = Clamp(rect.x, startX, endX);
			var ys = Clamp(rect.y, startY, endY);
			var xe = Clamp(rect.x + rect.z, startX, endX);
			var ye = Clamp(rect.y + rect.w, startY, endY);

			_visibleArea = new Vector4i(xs, ys, xe - xs, ye - ys);
		}

		private static int Clamp(int a, int min , int max) {
			if (a < min) return min;
			if (a > max) return max;
			return a;
		}

		/// <summary>
		/// Returns false and stays put on the last area, which lets callers loop with do/while.
		/// </summary>
		public bool Next() {
			if (_currentAreaIndex + 1 < areas.Length) {
				SetTo(_currentAreaIndex + 1);
				return true;
			}

			return false;
		}

		public bool Prev() {
			if (_currentAreaIndex - 1 >= 0) {
				SetTo(_currentAreaIndex - 1);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Yields every cell of the current area, nulls included.
		/// </summary>
		public IEnumerator GetEnumerator() {
			return _currentArray.GetEnumerator();
		}

		public int GetLength(int dimension) {
			return _currentArray.GetLength(dimension);
		}

		/// <summary>
		/// Returns from the first area whose rectangle contains the point, and throws if none does.
		/// </summary>
		public Node GetGlobalNode(int x, int y) {
			for (int i = 0; i < areas.Length; ++i) {
				var temp = areas[i];
				if (x >= temp.x && y >= temp.y && x <= temp.x + temp.z && y <= temp.y + temp.w){
					return this[x, y, i];
				}
			}
			throw new ArgumentOutOfRangeException("Wrong index.");
		}

		/// <summary>
		/// Writes into every area whose rectangle contains the point, so overlapping areas all
		/// receive the node.
		/// </summary>
		public void SetGlobalNode(int x, int y, Node node) {
			for (int i = 0; i < areas.Length; ++i) {
				var temp = areas[i];
				if (x >= temp.x && y >= temp.y && x <= temp.x + temp.z && y <= temp.y + temp.w){
					this[x, y, i] = node;
				}
			}
		}

		/// <summary>
		/// Takes global coordinates and offsets them by the current area's origin. A point outside
		/// that area falls outside the array bounds and throws.
		/// </summary>
		public Node this[int x, int y] {
			get {
				var realX = x - _currentArea.x;
				var realY = y - _currentArea.y;
				return _currentArray[realX, realY];
			}
			set {
				var realX = x - _currentArea.x;
				var realY = y - _currentArea.y;
				_currentArray[realX, realY] = value;
			}
		}

		public Node this[int x, int y, int w] {
			get {
				var temp = areas[w];
				var realX = x - temp.x;
				var realY = y - temp.y;
				var tempArr = arrays[w];
				return tempArr[realX, realY];
			}
			set {
				var temp = areas[w];
				var realX = x - temp.x;
				var realY = y - temp.y;
				var tempArr = arrays[w];
				tempArr[realX, realY] = value;
			}
		}
	}
}
