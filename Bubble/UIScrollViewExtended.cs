using UnityEngine;

/// <summary>
/// A scroll view whose movement can be switched off and whose bounds can be set from outside
/// (the map sets them to its content). The *IfMovementEnabled properties tell which axes it
/// moves along when movement is on.
/// </summary>
public class UIScrollViewExtended : UIScrollView
{
	public bool IsMovementEnabled = true;
	public bool UseCustomBounds;
	public Bounds CustomBounds;

	public bool CanMoveHorizontallyIfMovementEnabled { get { return base.canMoveHorizontally; } }
	public bool CanMoveVerticallyIfMovementEnabled { get { return base.canMoveVertically; } }

	public override bool canMoveHorizontally { get { return IsMovementEnabled && base.canMoveHorizontally; } }
	public override bool canMoveVertically { get { return IsMovementEnabled && base.canMoveVertically; } }

	public override Bounds bounds { get { return UseCustomBounds ? CustomBounds : base.bounds; } }
}
