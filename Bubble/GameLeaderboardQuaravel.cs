/*
 * Supplies the base leaderboard with all-time scores from QuaravelHelpers, looked up by a board
 * name built from the level number; for example, level 12 becomes level12. Each entry shows its
 * nickname, or its user id when the nickname is empty, and its avatar is requested only when a row
 * asks for it.
 */
using System.Collections.Generic;
using Garravel.Social;
using UnityEngine;

/// <summary>
/// Leaderboard backed by QuaravelConnect global scores. It has the same connect and reload
/// lifecycle as the Facebook board.
/// </summary>
public class GameLeaderboardQuaravel : GameLeaderboardBase
{
	private QuaravelHelpers quaravelHelpers = null;
	private bool wasConnected = false;

	protected override void InitializeInternals()
	{
		ApplicationManager app = ApplicationManager.instance;
		this.quaravelHelpers = app.quaravelHelpers;
		this.wasConnected = this.IsConnected;
	}

	public override void Connect()
	{
		this.quaravelHelpers.Authorize(null, this.parentPopup);
	}

	protected override System.IDisposable LoadScores(int levelNumber, int offset, int limit, System.Action<List<GameLeaderboardScore>> onCompleted, System.Action<string> onFail)
	{
		QuaravelLeaderBoardRequest request = new QuaravelLeaderBoardRequest(delegate(List<Quaravel.LeaderboardEntry> quaravelList)
		{
			if (quaravelList == null)
			{
				onFail("List is null.");
			}
			else
			{
				List<GameLeaderboardScore> list = new List<GameLeaderboardScore>(quaravelList.Count);
				
				for (int i = 0, c = quaravelList.Count; i < c; i++)
				{
					Quaravel.LeaderboardEntry element = quaravelList[i];
					string name = element.User.Nickname;

					if (string.IsNullOrEmpty(name))
					{
						name = element.User.UserId;
					}

					// element is declared per iteration, so each closure loads its own user's
					// avatar.
					GameLeaderboardScore score = new GameLeaderboardScore(name, element.Score, () =>
					{
						// Returns a request at once and completes it when the helper's avatar load
						// finishes, with a null texture when no result arrives.
						SocialUserAvatarRequest helperRequest = new SocialUserAvatarRequest();

						this.quaravelHelpers.GetAvatar(element.User.UserId).Wait((obj) => {
							helperRequest.Complete(obj != null ? obj.Texture : null);
						});

						return helperRequest;
					});

					list.Add(score);
				}
				
				onCompleted(list);
			}
		}, false);

		string levelName = string.Format("{0}{1}", "level", levelNumber);

		this.quaravelHelpers.GetLeaderboardScores(levelName, Quaravel.LeaderboardViewType.Alltime, offset, limit, request.Complete);

		// Null tells the base that nothing is loading.
		return request.IsValid ? request : null;
	}

	public override bool IsConnected
	{
		get
		{
			return this.quaravelHelpers.isUserAuthorized;
		}
	}

	public override ISocialGameUser AuthorizedUser
	{
		get
		{
			return this.quaravelHelpers.authorizedUser;
		}
	}

	protected override void OnEnable()
	{
		// The base runs first, because its InitializeComponents sets quaravelHelpers before the
		// subscription below; a connection change made while disabled reloads page 0 here.
		base.OnEnable();

		if (this.quaravelHelpers != null)
		{
			this.quaravelHelpers.onAuthorizationChange += this.OnAuthorizationChange;
		}

		bool isConnected = this.IsConnected;

		if (this.wasConnected != isConnected)
		{
			this.wasConnected = isConnected;
			this.NotifyConnectStateChange();
		}
	}

	protected override void OnDisable()
	{
		if (this.quaravelHelpers != null)
		{
			this.quaravelHelpers.onAuthorizationChange -= this.OnAuthorizationChange;
		}

		base.OnDisable();
	}

	private void OnAuthorizationChange()
	{
		this.NotifyConnectStateChange();
	}
}
