using UnityEngine;

/// <summary>
/// A part of a tab that its group marks as selected while the tab is the current one.
/// </summary>
public class UISelectBase : MonoBehaviour
{
	public virtual bool selected { get; set; }
}
