/*
 * Displays the completed achievements as a bulleted, localized list. The label is rebuilt each
 * time the popup is enabled, and again whenever the authorization event fires, an achievement is
 * completed or the achievement list reloads. Handlers are subscribed in OnEnable and removed in
 * OnDisable, and OnEnable relies on Awake having already fetched the controller.
 */
using UnityEngine;

using CaldaDex;
using Garravel;
using System.Text;

namespace CaldaDex.Popups
{
	public class AchievementsPopup : GenericPopupWithOneButton
	{
		[NotEmptyReference] public UILabel achievementsListLabel;

		AchievementsController achievementsController = null;

		protected override void Awake ()
		{
			base.Awake ();

			achievementsController = ApplicationManager.instance.achievementsController;

			SetTitle("Achievements");
			SetButton1Label("Close");

		}

		protected override void OnDestroy ()
		{
			achievementsController = null;
			base.OnDestroy ();
		}

		protected override void OnEnable ()
		{
			base.OnEnable ();

			Evt.Register("floaQuaravelAuthorizationChange", OnQuaravelAuthChange);
			achievementsController.onNewAchievementComplete += OnNewAchievement;
			achievementsController.onAchievementListReloaded += OnAchievementListReloaded;

			RefreshList();
		}

		protected override void OnDisable ()
		{
			Evt.Unregister("floaQuaravelAuthorizationChange", OnQuaravelAuthChange);

			if(achievementsController != null)
			{
				achievementsController.onNewAchievementComplete -= OnNewAchievement;
				achievementsController.onAchievementListReloaded -= OnAchievementListReloaded;
			}

			base.OnDisable ();
		}

		void OnQuaravelAuthChange()
		{
			RefreshList();
		}

		void OnNewAchievement(int id)
		{
			RefreshList();
		}

		void OnAchievementListReloaded()
		{
			RefreshList();
		}

		void RefreshList()
		{
			StringBuilder sb = new StringBuilder();
			// Only the first entry has no leading newline, so ids 3 and 7 give "* <text for 3>\n*
			// <text for 7>". With no completed achievements the label is set to an empty string.
			string bullet = "* ";
			foreach(int id in achievementsController.GetCompletedAchivements())
			{
				sb.Append(bullet);
				sb.Append(("achievement."+id).Localize());
				bullet = "\n* ";
			}

			achievementsListLabel.text = sb.ToString();
		}

	}
}
