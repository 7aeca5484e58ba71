using UnityEngine;

/// <summary>
/// Switches between the Quaravel and Facebook boards using two toggles and shows only the matching
/// container.
/// </summary>
public class GameResultLeaderboard : MonoBehaviour
{
	[Garravel.NotEmptyReference()]
	public GameLeaderboardQuaravel quaravelLeaderboard;

	[Garravel.NotEmptyReference()]
	public GameLeaderboardFacebook facebookLeaderboard;

	[Garravel.NotEmptyReference()]
	public GameObject quaravelContainer;

	[Garravel.NotEmptyReference()]
	public GameObject facebookContainer;

	[Garravel.NotEmptyReference()]
	public UIToggle showQuaravelLeaderboard;

	[Garravel.NotEmptyReference()]
	public UIToggle showFacebookLeaderboard;

	/// <summary>
	/// Passed on to both boards, which check it before handling connect and retry clicks.
	/// </summary>
	public Garravel.Popup parentPopup
{
		set
		{
			if (this.quaravelLeaderboard)
			{
				this.quaravelLeaderboard.parentPopup = value;
			}

			if (this.facebookLeaderboard)
			{
				this.facebookLeaderboard.parentPopup = value;
			}
		}
	}
	
	/// <summary>
	/// Both boards load the level. Each one ignores a repeat call with the same level number.
	/// </summary>
	public void UpdateLeaderboard(int levelNumber)
	{
		if (this.quaravelLeaderboard != null)
		{
			this.quaravelLeaderboard.Initialize(levelNumber);
		}

		if (this.facebookLeaderboard != null)
		{
			this.facebookLeaderboard.Initialize(levelNumber);
		}
	}

	protected void Start()
	{
		bool isQuaravelConnected = this.quaravelLeaderboard.IsConnected;
		bool isFacebookConnected = this.facebookLeaderboard.IsConnected;

		// Quaravel is preferred. Facebook is shown first only when Facebook is connected and
		// Quaravel is not.
		bool showQuaravel = isQuaravelConnected || !isFacebookConnected;

		this.showQuaravelLeaderboard.startsActive = showQuaravel;
		this.showQuaravelLeaderboard.value = showQuaravel;

		this.showFacebookLeaderboard.startsActive = !showQuaravel;
		this.showFacebookLeaderboard.value = !showQuaravel;

		// Applied directly, because setting the toggle values here may not raise onChange to show
		// the right container.
		this.OnLeaderboardTypeToggle();
	}

	protected void OnEnable()
	{
		if (this.showQuaravelLeaderboard)
		{
			EventDelegate.Add(this.showQuaravelLeaderboard.onChange, this.OnLeaderboardTypeToggle);
		}

		if (this.showFacebookLeaderboard)
		{
			EventDelegate.Add(this.showFacebookLeaderboard.onChange, this.OnLeaderboardTypeToggle);
		}
	}

	protected void OnDisable()
	{
		if (this.showQuaravelLeaderboard)
		{
			EventDelegate.Remove(this.showQuaravelLeaderboard.onChange, this.OnLeaderboardTypeToggle);
		}

		if (this.showFacebookLeaderboard)
		{
			EventDelegate.Remove(this.showFacebookLeaderboard.onChange, this.OnLeaderboardTypeToggle);
		}
	}

	private void OnLeaderboardTypeToggle()
	{
		// Only the Quaravel toggle is read. The two toggles are expected to be exclusive, so the
		// Facebook container is its inverse.
		bool quaravelState = this.showQuaravelLeaderboard.value;

		if (this.quaravelContainer)
		{
			this.quaravelContainer.SetActive(quaravelState);
		}

		if (this.facebookContainer)
		{
			this.facebookContainer.SetActive(!quaravelState);
		}
	}
}
