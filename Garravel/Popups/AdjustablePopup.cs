/*
 * Exposes a popup priority settable per instance instead of fixed.
 */
namespace Garravel {

public class AdjustablePopup : Popup {

   public PopupPriority priority = PopupPriority.Normal;

   public override PopupPriority Priority { get { return priority; } }

}

}
