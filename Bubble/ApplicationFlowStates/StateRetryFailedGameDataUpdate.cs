/*
 * Shows a one-button retry popup after a failed game-data update; the popup's close button is
 * disabled. Retry performs onRetryClick. A close click, or the popup closing for any other reason,
 * performs onCancelClick. Leaving the state closes the popup.
 */
using Garravel;

namespace ApplicationFlowStates
{
	public class StateRetryFailedGameDataUpdate : State
	{
		public Transition onRetryClick;
		public Transition onCancelClick;

		private PopupFactory popupFactory;
		private GenericPopupWithOneButton popup;

		public StateRetryFailedGameDataUpdate(StateMachine machine, string stateName, PopupFactory popupFactory) : base(machine, stateName)
		{
			this.popupFactory = popupFactory;
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			if(IsActive)
			{
				popup = (GenericPopupWithOneButton)popupFactory.Show("generic_1_button_without_hint");

				popup.SetCloseButtonEnable(false);
				popup.SetButton1Enabled(true);
				popup.SetButton1LabelLocalizationKey("update_retry.retry_button");
				popup.SetTitleLocalizationKey("update_retry.title");
				popup.SetMessageLocalizationKey("update_retry.description");
				// Clears any hint left over on the reused generic popup.
				popup.SetHint(null);

				popup.onButton1Click += OnRetryClick;
				popup.onCloseClick += OnCloseClick;
				popup.onClosed += OnClosed;
			}
		}
		
		protected override void OnExit()
		{
			if (popup != null)
			{
				// Handlers are removed before the state's own Close, so closing on exit does not
				// fire onCancelClick through OnClosed.
				popup.onButton1Click -= OnRetryClick;
				popup.onCloseClick -= OnCloseClick;
				popup.onClosed -= OnClosed;
				popup.Close();
			}
			popup = null;

			base.OnExit();
		}
		
		private void OnRetryClick(Popup popup)
		{
			onRetryClick.Perform();
		}

		private void OnCloseClick(Popup popup)
		{
			onCancelClick.Perform();
		}

		private void OnClosed(Popup popup)
		{
			onCancelClick.Perform();
		}
	}
}
