using UnityEngine;
using Garravel;

/// <summary>
/// Runs in edit mode too, so the grid is re-centred while laying out menus in the editor.
/// </summary>
[ExecuteInEditMode]
public class UIGridCenter : MonoBehaviour {
	/// <summary>
	/// Placeholder for grid component.
	/// </summary>
	public UIGrid grid;
	public bool centerX = true;
	public bool centerY = true;
	
	/// <summary>
	/// Initialize callback.
	/// </summary>
	void Awake(){
		if(grid == null){
			grid = this.gameObject.FindGameObjectWithComponentInChilds<UIGrid>();
		}
		if(grid != null){
			// Replaces any existing reposition callback, so the grid re-centres after every layout
			// pass.
			grid.onReposition = Center;
		}
	}
	
	/// <summary>
	/// Recenter when enabled.
	/// </summary>
	void OnEnable(){
		Center();
	}

	/// <summary>
	/// Initial update.
	/// </summary>
	void Start () {
		Center();
	}	
	/// <summary>
	/// Center the grid around its parent's origin.
	/// </summary>
	void Center(){
		if(grid != null){
			Transform t = grid.transform;
			float cellW = grid.cellWidth;
			float cellH = grid.cellHeight;
			int maxPerLine = grid.maxPerLine;
			bool hideInActive = grid.hideInactive;
			// Calculate the number of rows and columns
			int cols = 0;
			int rows = 0;
			int rowCount = 0;
			int rowsCount = 0;
			for (int i = 0; i < t.childCount; ++i)
			{
				Transform child = t.GetChild(i);

				if (!NGUITools.GetActive(child.gameObject) && hideInActive) continue;

				if (maxPerLine > 0)
				{
					// Wrap: five children with maxPerLine 3 give cols 3 and rows 2.
					if (rowCount + 1 > maxPerLine)
					{
						rowsCount++;
						rowCount = 1;

					}
					else
					{
						rowCount++;
						cols = Mathf.Max(cols, rowCount);

					}
				}
				else
				{
					cols++;
				}
			} // end children loop
						
			// Always at least one row, even with no children.
			rows = rowsCount + 1;
			
			                          
			// Shifts by half the span between first and last cell centres; three columns of width
			// 100 give x = -100.
			t.transform.localPosition = new Vector3(centerX ? cellW - cellW * cols : 0f, centerY ? -cellH + cellH * rows : 0f,0f) * 0.5f;

		} // end grid is not null
	} // end Center

} // end Class
