/*
 * Supplies the base leaderboard with Facebook level scores, the connection state and the
 * authorized user from the application's FacebookService. InitializeInternals runs during the
 * base's first setup and stores the service and the connection state at that moment. Each later
 * enable compares against that state and reloads page 0 on a change, and authorization events
 * while enabled reload as well.
 */
using System.Collections.Generic;
using Garravel.Social;
using UnityEngine;

public class GameLeaderboardFacebook : GameLeaderboardBase
{
  private FacebookService facebook = null;
  private bool wasConnected = false;

  protected override void InitializeInternals()
  {
    ApplicationManager app = ApplicationManager.instance;
    this.facebook = app.facebookService;
    this.wasConnected = this.IsConnected;
  }

  public override void Connect()
  {
    this.facebook.Authorize(null, this.parentPopup);
  }

  protected override System.IDisposable LoadScores(int levelNumber, int offset, int limit, System.Action<List<GameLeaderboardScore>> onCompleted, System.Action<string> onFail)
  {
    // Converts the service entries into GameLeaderboardScore and defers each avatar load until a
    // row asks for it; a null list goes to onFail.
    FacebookScoresRequest request = new FacebookScoresRequest(delegate(List<FacebookService.ScoreEntry> facebookList)
    {
      if (facebookList == null)
      {
        onFail("List is null.");
        return;
      }
			
      List<GameLeaderboardScore> list = new List<GameLeaderboardScore>(facebookList.Count);
			
      for (int i = 0, c = facebookList.Count; i < c; i++)
      {
        FacebookService.ScoreEntry entry = facebookList[i];

        // entry is declared inside the loop, so each closure captures its own entry.
        GameLeaderboardScore score = new GameLeaderboardScore(entry.userName, entry.value, () => entry.LoadAvatar());

        list.Add(score);
      }
			
      onCompleted(list);
    });

    // The service takes limit before offset.
    this.facebook.GetLevelScores(levelNumber, limit, offset, request.Complete, true, true);

    // Null tells the base that no request is pending.
    return request.IsValid ? (System.IDisposable)request : null;
  }

  public override bool IsConnected
  {
    get
    {
      return this.facebook.isUserAuthorized;
    }
  }

  public override ISocialGameUser AuthorizedUser
  {
    get
    {
      return this.facebook.authorizedUser;
    }
  }

  protected override void OnEnable()
  {
    // The base runs first, because its InitializeComponents sets facebook before the subscription
    // below.
    base.OnEnable();

    if (this.facebook != null)
    {
      this.facebook.onAuthorizationChange += this.OnAuthorizationChange;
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
    if (this.facebook != null)
    {
      this.facebook.onAuthorizationChange -= this.OnAuthorizationChange;
    }

    base.OnDisable();
  }

  private void OnAuthorizationChange()
  {
    this.NotifyConnectStateChange();
  }
}
