using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Extension of UIGrid that supports inverted sort orders.
/// </summary>
public class UIGridExtended : UIGrid {
	public bool invertSortOrder = false;
	public UIGrid.Sorting sortingOrder = UIGrid.Sorting.Custom;
	/// <summary>
	/// Force custom sort order.
	/// </summary>
	protected override void Init(){
		// Forced to Custom so the base grid always hands sorting to the Sort override below, which
		// reads sortingOrder instead.
		sorting = UIGrid.Sorting.Custom;
		base.Init();
	}
	/// <summary>
	/// Override to Reposition.
	/// </summary>
	[ContextMenu("Execute")]
	public override void Reposition(){
		// Set again before each reposition in case sorting was changed after Init.
		this.sorting = UIGrid.Sorting.Custom;
		base.Reposition();
	}
	/// <summary>
	/// Callback method that is called when sorting of the object cotains is required. 
	/// </summary>
	/// <param name="list">List.</param>
	public override void Sort(List<Transform> list){
		if(invertSortOrder){
			// Each branch negates the matching base comparer to reverse the order.
			if (sortingOrder == Sorting.Alphabetic)  list.Sort(SortByNameInverted);
			else if (sortingOrder == Sorting.Horizontal) list.Sort(SortHorizontalInverted);
			else if (sortingOrder == Sorting.Vertical) list.Sort(SortVerticalInverted);
			else if (onCustomSort != null) list.Sort(delegate(Transform x, Transform y) { return -onCustomSort(x, y); });
		}else{
			if (sortingOrder == Sorting.Alphabetic)  list.Sort(UIGrid.SortByName);
			else if (sortingOrder == Sorting.Horizontal) list.Sort(UIGrid.SortHorizontal);
			else if (sortingOrder == Sorting.Vertical) list.Sort(UIGrid.SortVertical);
			else if (onCustomSort != null) list.Sort(onCustomSort);
		}
	}
	
	/// <summary>
	/// Sorts the by name inverted.
	/// </summary>
	/// <returns>The by name inverted.</returns>
	/// <param name="a">First transform.</param>
	/// <param name="b">Second transform.</param>
	public static int SortByNameInverted(Transform a, Transform b){
		// Negating string.Compare puts names in descending order.
		return -string.Compare(a.name, b.name);
	}
	/// <summary>
	/// Sorts the horizontal inverted.
	/// </summary>
	/// <returns>The horizontal inverted.</returns>
	/// <param name="a">First transform.</param>
	/// <param name="b">Second transform.</param>
	public static int SortHorizontalInverted(Transform a, Transform b){
		return -a.localPosition.x.CompareTo(b.localPosition.x);
	}
	/// <summary>
	/// Sorts the vertical inverted.
	/// </summary>
	/// <returns>The vertical inverted.</returns>
	/// <param name="a">First transform.</param>
	/// <param name="b">Second transform.</param>
	public static int SortVerticalInverted(Transform a, Transform b){
		// Operands are swapped as well as negated, which undoes the swap of the base vertical
		// sort; only the negation reverses the order.
		return -b.localPosition.y.CompareTo(a.localPosition.y);
	}
}
