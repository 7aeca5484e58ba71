namespace Quaravel
{
    public struct ChatViewInsets
    {
		/**
		 * Some notes on how this works:
		 * 
		 * The insets are between 0 and 1, each being a percentage relative to that dimension of the main window.  (0 being nothing, and 1 being all, 0.5 being half, and so on)
		 * 
		 * So for instance, if you are using the overlay, and you want it to be half width and full height, you would do something like this:
		 * 
		 * ChatManager.SetInsetsOfType(ChatViewType.GroupChat, new ChatViewInsets(0.0f, 0.0f, 0.0f, 0.5f));
		 * 
		 * This means nothing top or bottom, and nothing on the left, but to half way (0.5f) from the right we don't want the overlay.
		 * 
		 * NOTE: It is entirely up to the game not to place interactive elements within the range of the overlays, as they will not be selectable.
		 * 
		 * */

		/* Inset from the top as a percentage of screen height */
		public float TopInsetPercentage;

		/* Inset from the bottom as a percentage of screen height */
		public float BottomInsetPercentage;

		/* Inset from the left as a percentage of screen width */
		public float LeftInsetPercentage;

		/* Inset from the right as a percentage of screen width */
		public float RightInsetPercentage;

		/// <summary>
		/// Parameter order is top, bottom, left, right, which differs from the order SetInsets
		/// passes to the web view (top, left, bottom, right).
		/// </summary>
		public ChatViewInsets(float pTopInsetPercentage, float pBottomInsetPercentage, float pLeftInsetPercentage, float pRightInsetPercentage)
        {
            TopInsetPercentage = pTopInsetPercentage;
            BottomInsetPercentage = pBottomInsetPercentage;
            LeftInsetPercentage = pLeftInsetPercentage;
            RightInsetPercentage = pRightInsetPercentage;
        }        
    }
}
