/*
 * Shows one level's leaderboard as a paged, scrolling list, while a subclass supplies the score
 * source, the connection state and the authorized user. Initialize picks the level and forces page
 * 0, and scroll-edge events ask LoadPage for the neighbouring page. The subclass's LoadScores then
 * answers through the success or fail callback. The success callback stores the list and marks it
 * dirty, and OnGUI then calls RebuildScoreList, which replaces every row, shifts the grid to the
 * page's offset and calls RefreshUI. RefreshUI decides which notification and whether the grid are
 * visible from reachability, connection, the pending request and the last failure.
 */
using System.Collections.Generic;
using Garravel;
using Garravel.Social;
using UnityEngine;

public abstract class GameLeaderboardBase : MonoBehaviour
{
	/// <summary>
	/// Page step in rows. Each request covers three pages' worth of rows, so neighbouring pages
	/// overlap on screen.
	/// </summary>
	private const int USERS_PER_PAGE = 10;
	/// <summary>
	/// Extra row asked for beyond the rows shown; receiving it is how RebuildScoreList learns that
	/// a next page exists.
	/// </summary>
	private const int ADDITIONAL_USER = 1;
	
	[Garravel.NotEmptyReference()]
	public GameObject listElementPrefab;
	
	[Garravel.NotEmptyReference()]
	public GameObject noInternetConnectionNotification;

	[Garravel.NotEmptyReference()]
	public GameObject emptyListNotification;

	[Garravel.NotEmptyReference()]
	public GameObject loadingNotification;

	[Garravel.NotEmptyReference()]
	public GameObject notConnectedNotification;

	[Garravel.NotEmptyReference()]
	public GameObject internetConnectionProblemNotification;

	[Garravel.NotEmptyReference()]
	public UIButton connectButton;

	[Garravel.NotEmptyReference()]
	public UIButton retryButton;

	[Garravel.NotEmptyReference()]
	public UIGrid grid;

	[Garravel.NotEmptyReference()]
	public UIScrollView scrollView;

	[System.NonSerialized]
	[HideInInspector]
	public Garravel.Popup parentPopup;
	
	/// <summary>
	/// Added to the scroll view if absent; its onHitBegin and onHitEnd events drive paging.
	/// </summary>
	private UIScrollViewObserver scrollViewObserver = null;

	private readonly List<GameResultLeaderboardUser> _objects = new List<GameResultLeaderboardUser>();

	/// <summary>
	/// List handed from the success callback to the next RebuildScoreList, which takes it and sets
	/// this back to null.
	/// </summary>
	private List<GameLeaderboardScore> newScores = null;
	/// <summary>
	/// Handle of the one outstanding request; null means nothing is loading, which RefreshUI and
	/// the scroll and retry handlers all check.
	/// </summary>
	private System.IDisposable scoreRequest = null;
	/// <summary>
	/// Stays -1 until Initialize runs, so the first Initialize with any other level is never
	/// skipped.
	/// </summary>
	private int levelNumber = -1;

	/// <summary>
	/// Grid position and scroll state captured at setup; every page layout and reset starts from
	/// them.
	/// </summary>
	private Vector3 gridInitialPosition;
	private NGUIExtension.ScrollViewState scrollInitialState;

	/// <summary>
	/// currentPageIndex is the page whose rows are shown; loadingPageIndex is the page of the
	/// pending or last request and becomes current only on a successful reply.
	/// </summary>
	private int currentPageIndex = 0;
	private int loadingPageIndex = 0;
	/// <summary>
	/// Set when rows must be rebuilt; RebuildScoreList clears it.
	/// </summary>
	private bool scoreListIsDirty = false;
	private bool scoreRequestFailed = false;
	private bool nextPageExists = false;
	private bool componentsInitialized = false;
	/// <summary>
	/// Once any reply has succeeded, reachability changes no longer force reloads.
	/// </summary>
	private bool anyPageWasLoaded = false;

	protected abstract void InitializeInternals();
	public abstract bool IsConnected { get; }
	public abstract ISocialGameUser AuthorizedUser { get; }
	public abstract void Connect();
	/// <summary>
	/// Returns a disposable handle for the pending request, or null, in which case nothing is
	/// treated as loading.
	/// </summary>
	protected abstract System.IDisposable LoadScores(int levelNumber, int offset, int limit, System.Action<List<GameLeaderboardScore>> onCompleted, System.Action<string> onFail);

	/// <summary>
	/// Restarts from page 0 at the captured grid and scroll position, because the old rows belong to
	/// the previous account state.
	/// </summary>
	protected void NotifyConnectStateChange()
	{
		this.currentPageIndex = 0;
		this.grid.transform.localPosition = this.gridInitialPosition;
		this.scrollView.SetState(this.scrollInitialState, instant: true);

		this.CleanEntries();
		this.LoadPage(this.currentPageIndex, force: true);
	}

	/// <summary>
	/// A repeated call with the same level keeps the loaded rows. Otherwise it recaptures the grid
	/// and scroll state and forces page 0, even when page 0 is already current.
	/// </summary>
	public void Initialize(int levelNumber)
	{
		if (this.levelNumber == levelNumber)
		{
			return;
		}
		
		this.levelNumber = levelNumber;
		this.InitializeComponents();
		this.currentPageIndex = 0;
		this.scoreListIsDirty = true;
		this.nextPageExists = false;
		this.gridInitialPosition = this.grid.transform.localPosition;
		this.scrollInitialState = this.scrollView.GetState();

		this.LoadPage(this.currentPageIndex, force: true);
	}

	protected virtual void Awake()
	{
		this.InitializeComponents();
	}

	protected virtual void Start()
	{
		this.grid.Reposition();
		this.grid.repositionNow = true;
	}

	protected virtual void OnDestroy()
	{
		this.scrollViewObserver = null;
		this.CancelScoreRequest();
	}

	protected virtual void OnEnable()
	{
		// Also runs here because OnEnable can come before any Initialize call, and the observer
		// must exist before its events are subscribed.
		this.InitializeComponents();

		if (this.connectButton)
		{
			EventDelegate.Add(this.connectButton.onClick, this.OnConnectClick);
		}

		if (this.retryButton)
		{
			EventDelegate.Add(this.retryButton.onClick, this.OnRetryClick);
		}

		if (this.scrollViewObserver)
		{
			this.scrollViewObserver.onHitBegin += this.OnScrollHitBegin;
			this.scrollViewObserver.onHitEnd += this.OnScrollHitEnd;
		}

		// Each subscription made here is removed in OnDisable.
		ApplicationUtils.onInternetReachabilityChange += this.OnInternetReachabilityChange;

		this.RefreshUI();
	}

	protected virtual void OnDisable()
	{
		if (this.connectButton)
		{
			EventDelegate.Remove(this.connectButton.onClick, this.OnConnectClick);
		}

		if (this.retryButton)
		{
			EventDelegate.Remove(this.retryButton.onClick, this.OnRetryClick);
		}

		if (this.scrollViewObserver)
		{
			this.scrollViewObserver.onHitBegin -= this.OnScrollHitBegin;
			this.scrollViewObserver.onHitEnd -= this.OnScrollHitEnd;
		}

		ApplicationUtils.onInternetReachabilityChange -= this.OnInternetReachabilityChange;

		// Cancelling leaves scoreRequest null, so after re-enabling, the retry and scroll handlers
		// can start a new request.
		this.CancelScoreRequest();
	}

	private void OnConnectClick()
	{
		// Clicks are ignored unless the parent popup is fully shown.
		if (this.parentPopup.popupState != PopupState.Showed)
		{
			return;
		}

		this.Connect();
	}

	private void OnRetryClick()
	{
		if (this.parentPopup.popupState != PopupState.Showed)
		{
			return;
		}

		// A retry while a request is pending is ignored rather than restarting it.
		if (this.scoreRequest == null)
		{
			this.LoadPage(this.currentPageIndex, force: true);
		}
	}

	private void OnScrollHitBegin()
	{
		if (this.scoreRequest != null)
		{
			return;
		}

		// Pages 0 and 1 both start at offset 0 (see CalculateOffsetAndWantedUsers), so page 1
		// already shows the top rows and no earlier page is requested.
		if (this.currentPageIndex <= 1)
		{
			return;
		}

		this.LoadPage(this.currentPageIndex - 1);
	}

	private void OnScrollHitEnd()
	{
		if (this.scoreRequest != null)
		{
			return;
		}

		// nextPageExists comes from the extra row seen in the last rebuild.
		if (!this.nextPageExists)
		{
			return;
		}

		this.LoadPage(this.currentPageIndex + 1);
	}

	private void OnScoreRequestSuccess(List<GameLeaderboardScore> list)
	{
		// OnDisable cancels the pending request, and this guard rejects a reply that arrives while
		// disabled.
		if (!this.enabled)
		{
			throw new System.InvalidOperationException("component is disabled");
		}

		this.scoreRequest = null;
		this.newScores = list;
		
		// A null list always counts as failure; an empty list fails only past page 0, because an
		// empty first page is a valid empty board. Example: loadingPageIndex 2 with 0 entries
		// fails, while loadingPageIndex 0 with 0 entries shows the empty notice.
		this.scoreRequestFailed = list == null || this.loadingPageIndex > 0 && list.Count <= 0;

		if (this.scoreRequestFailed)
		{
			Debug.LogError("Fetching scores fail. Returned list are empty but should not.");
		}
		else
		{
			this.anyPageWasLoaded = true;
			// The page becomes current only here, so a failed request leaves the previous page's
			// rows and index in place.
			this.currentPageIndex = this.loadingPageIndex;
			this.scoreListIsDirty = true;
		}

		this.RefreshUI();
	}

	private void OnScoreRequestFail(string errorDescription)
	{
		if (!this.enabled)
		{
			throw new System.InvalidOperationException("component is disabled");
		}

		this.scoreRequest = null;
		this.scoreRequestFailed = true;
		// Unconsumed scores from an earlier reply are discarded.
		this.newScores = null;
		
		Debug.LogError(errorDescription);

		this.RefreshUI();
	}

	/// <summary>
	/// Runs on every GUI event, but RebuildScoreList returns at once unless the list is dirty, so a
	/// rebuild happens on the first GUI pass after new data.
	/// </summary>
	private void OnGUI()
	{
		this.RebuildScoreList();
	}

	private void CancelScoreRequest()
	{
		if (this.scoreRequest != null)
		{
			this.scoreRequest.Dispose();
			this.scoreRequest = null;
		}
	}

	/// <summary>
	/// Without force, asking for the shown page cancels any pending request and keeps the rows, and
	/// asking again for the page already loading is ignored. Otherwise any pending request is
	/// cancelled before the new one starts, so at most one is outstanding.
	/// </summary>
	private void LoadPage(int pageIndex, bool force = false)
	{
		if (pageIndex < 0)
		{
			throw new System.ArgumentOutOfRangeException("pageIndex", "< 0");
		}
		
		if (!force)
		{
			if (this.currentPageIndex == pageIndex)
			{
				this.CancelScoreRequest();
				return;
			}
			
			if (this.scoreRequest != null && this.loadingPageIndex == pageIndex)
			{
				return;
			}
		}

		this.CancelScoreRequest();
		this.loadingPageIndex = pageIndex;

		if (this.IsConnected)
		{
			int offset;
			int wantedUsers;
			// Example: page 3 gives offset 20 and 30 wanted rows, and 31 are requested so that
			// page 4 can be detected.
			this.CalculateOffsetAndWantedUsers(pageIndex, out offset, out wantedUsers);
			
			System.IDisposable request = this.LoadScores(this.levelNumber, offset, wantedUsers + ADDITIONAL_USER, this.OnScoreRequestSuccess, this.OnScoreRequestFail);
			
			// A null handle leaves scoreRequest null after the cancel above, so the UI does not
			// show loading.
			if (request != null)
			{
				this.scoreRequest = request;
			}
			
			this.RefreshUI();
		}
		else
		{
			// When not connected, the rebuild runs now, and on page 0 it falls back to the local
			// player row.
			this.scoreListIsDirty = true;
			
			this.RebuildScoreList(); // что-бы "не подключен" отображался без задержки
		}
	}

	/// <summary>
	/// At most one notification is active, with this priority: no internet, then not connected,
	/// then loading, then failure, then empty. With internet the grid shows whenever the user is
	/// disconnected (it then holds the local row) or rows exist.
	/// </summary>
	protected void RefreshUI()
	{
		// Unity's overloaded equality makes this true for a destroyed component.
		if (this == null)
		{
			throw new System.InvalidOperationException("destroyed object");
		}

		bool hasInternet = ApplicationUtils.NetworkReachability != NetworkReachability.NotReachable;
		
		bool isConnected = this.IsConnected;
		
		bool isEmpty = this._objects.Count <= 0;
		
		bool isLoading = this.scoreRequest != null;
		
		bool scoreRequestFailed = this.scoreRequestFailed;
	
		bool show_noInternetNotification = !hasInternet;
	
		bool show_notConnectedNotification = hasInternet && !isConnected;
	
		bool show_loadingScoreNotification = hasInternet && isConnected && isLoading;

		bool show_internetProblem = hasInternet && isConnected && !isLoading && scoreRequestFailed;
	
		bool show_emptyListNotification = hasInternet && isConnected && !isLoading && !scoreRequestFailed && isEmpty;
	
		bool show_grid = hasInternet && ((isConnected && !isEmpty) || !isConnected);

		this.noInternetConnectionNotification.SetActive(show_noInternetNotification);
		this.notConnectedNotification.SetActive(show_notConnectedNotification);
		this.loadingNotification.SetActive(show_loadingScoreNotification);
		this.emptyListNotification.SetActive(show_emptyListNotification);
		this.internetConnectionProblemNotification.SetActive(show_internetProblem);

		this.grid.gameObject.SetActive(show_grid);
	}
	
	/// <summary>
	/// Rows come from newScores if present, otherwise none are made; the grid is then placed for
	/// the current page's offset and the scroll view is refreshed.
	/// </summary>
	private void RebuildScoreList()
	{
		if (!this.scoreListIsDirty)
		{
			return;
		}

		this.scoreListIsDirty = false;

		this.CleanEntries();
		
		int offset;
		int wantedUsers;
		this.CalculateOffsetAndWantedUsers(this.currentPageIndex, out offset, out wantedUsers);
		
		if (this.newScores != null)
		{
			List<GameLeaderboardScore> scores = this.newScores;
			this.newScores = null;
			
			// Shows up to wantedUsers rows. For page 2 that is offset 10, so 30 rows numbered 11 to
			// 40.
			for (int i = 0, c = Mathf.Min(scores.Count, wantedUsers); i < c; i++)
			{
				this.AddEntry(offset + i + 1, scores[i]);
			}
			
			// A count above 30 means the extra requested row arrived, so a next page exists.
			this.nextPageExists = scores.Count > wantedUsers;
		}
		else
		{
			this.nextPageExists = false;
		}

		// Page 0 with no server rows shows the player's own stored result instead.
		if (this.currentPageIndex == 0 && this._objects.Count <= 0)
		{
			this.FillDataWithLocalData();
		}

		// Moves the grid by offset cells from its captured position so the rows sit where they
		// would in the full list. Example: vertical, top pivot, cellHeight 80 and offset 10 put
		// the grid 800 units below its start. Centred pivots add the offset and subtract half the
		// rows' total height.
		UIWidget.Pivot pivot = this.grid.pivot;
		Vector3 position = gridInitialPosition;

		if (this.grid.arrangement == UIGrid.Arrangement.Vertical)
		{
			Vector3 offsetV = new Vector3(0f, this.grid.cellHeight * offset, 0f);

			if (pivot == UIWidget.Pivot.TopLeft || pivot == UIWidget.Pivot.Top || pivot == UIWidget.Pivot.TopRight)
			{
				position -= offsetV;
			}
			else if (pivot == UIWidget.Pivot.BottomLeft || pivot == UIWidget.Pivot.Bottom || pivot == UIWidget.Pivot.BottomRight)
			{
				position += offsetV;
			}
			else
			{
				float contentHeight = this._objects.Count * grid.cellHeight;
				position += offsetV - new Vector3(0f, contentHeight * 0.5f, 0f);
			}
		}
		else
		{
			Vector3 offsetV = new Vector3(this.grid.cellWidth * offset, 0f, 0f);

			if (pivot == UIWidget.Pivot.Left || pivot == UIWidget.Pivot.TopLeft || pivot == UIWidget.Pivot.BottomLeft)
			{
				position += offsetV;
			}
			else if (pivot == UIWidget.Pivot.TopRight || pivot == UIWidget.Pivot.Right || pivot == UIWidget.Pivot.BottomRight)
			{
				position -= offsetV;
			}
			else
			{
				float contentWidth = this._objects.Count * grid.cellWidth;
				position += offsetV - new Vector3(contentWidth * 0.5f, 0f, 0f);
			}
		}

		this.grid.transform.localPosition = position;
		
		this.grid.repositionNow = true;
		this.grid.Reposition();
		
		// Zero momentum and fresh bounds keep the view from drifting away from the newly placed
		// rows.
		this.scrollView.currentMomentum = Vector3.zero;
		this.scrollView.InvalidateBounds();
		this.scrollView.RestrictWithinBounds(instant: true);

		UIPanel panel = this.scrollView.GetComponent<UIPanel>();

		if (panel)
		{
			panel.Refresh();
		}

		this.RefreshUI();
	}
	
	private void CleanEntries()
	{
		for (int i = 0; i < this._objects.Count; i++)
		{
			GameResultLeaderboardUser user = this._objects[i];
			
			// Rows already destroyed elsewhere compare equal to null and are skipped.
			if (user)
			{
				GameObject go = user.gameObject;
				// Destroy only takes effect later in the frame, so deactivating first hides the
				// row at once.
				go.SetActive(false);
				GameObject.Destroy(go);
			}
		}
		
		this._objects.Clear();
	}

	private void AddEntry(int number, GameLeaderboardScore score)
	{
		GameObject userGO = GameObject.Instantiate(this.listElementPrefab) as GameObject;
		GameResultLeaderboardUser user = userGO.GetComponent<GameResultLeaderboardUser>();
		// Zero-padded to ten digits, so rank 7 becomes user_0000000007 and the alphabetical order
		// of names matches rank order.
		userGO.name = "user_" + number.ToString("D10");
		userGO.transform.SetParentWithoutLoosingLocalTransforms(this.grid.transform);
		user.init(number, score);
		this._objects.Add(user);
		// Activated only after init, because the prefab was deactivated in InitializeComponents
		// and so each copy starts inactive.
		userGO.SetActive(true);
	}

	/// <summary>
	/// Pages 0 and 1 both start at offset 0; every later page starts one page before its own, so 30
	/// rows cover the previous, own and next page. Example: page 4 gives offset 30, rows 31 to 60.
	/// </summary>
	private void CalculateOffsetAndWantedUsers(int pageIndex, out int offset, out int count)
	{
		offset = pageIndex * GameLeaderboardBase.USERS_PER_PAGE;
		
		count = GameLeaderboardBase.USERS_PER_PAGE * 3;
		
		if (pageIndex > 0)
		{
			offset = offset - GameLeaderboardBase.USERS_PER_PAGE;
		}
	}

	/// <summary>
	/// Runs once, from whichever of Awake, OnEnable or Initialize comes first.
	/// </summary>
	private void InitializeComponents()
	{
		if (this.componentsInitialized)
		{
			return;
		}

		this.componentsInitialized = true;

		// Instances inherit the inactive state; AddEntry activates each one after filling it.
		this.listElementPrefab.SetActive(false);

		this.scrollViewObserver = this.scrollView.GetComponent<UIScrollViewObserver>();

		if (this.scrollViewObserver == null)
		{
			this.scrollViewObserver = this.scrollView.gameObject.AddComponent<UIScrollViewObserver>();
		}

		this.gridInitialPosition = this.grid.transform.localPosition;
		this.scrollInitialState = this.scrollView.GetState();

		// Subclass setup runs last, after the grid and scroll view are captured.
		this.InitializeInternals();
	}

	private void OnInternetReachabilityChange(NetworkReachability status)
	{
		// Regaining the network before any successful reply forces a reload of the current page.
		if (status != NetworkReachability.NotReachable && !this.anyPageWasLoaded)
		{
			this.LoadPage(this.currentPageIndex, force: true);
		}

		this.RefreshUI();
	}

	/// <summary>
	/// Adds at most one row, numbered 1, with the player's own score for this level when the level
	/// is completed, then resets the grid and scroll view to their captured state.
	/// </summary>
	private void FillDataWithLocalData()
	{
		ApplicationManager app = ApplicationManager.instance;

		if (app == null || app.dataLibrary == null || app.dataLibrary.userData == null)
		{
			return;
		}

		DataLibrary data = app.dataLibrary;
		UserData user = data.userData;
		int availableLevelsCount = data.AvailableLevelsCount;

		// Only levels from 1 to AvailableLevelsCount are looked up.
		if (this.levelNumber >= 1 && this.levelNumber <= availableLevelsCount)
		{
			bool completed;
			int score;
			int stars;

			user.GetLevelStats(this.levelNumber, out completed, out score, out stars);

			if (completed)
			{
				// Uses the authorized user's name and avatar when connected, otherwise the
				// localized default name with no avatar.
				ISocialGameUser userInfo = this.IsConnected ? this.AuthorizedUser : null;
				
				if (userInfo != null)
				{
					this.AddEntry(1, new GameLeaderboardScore(userInfo.name, score, () =>
					{
						return userInfo.LoadAvatar();
					}));
				}
				else
				{
					this.AddEntry(1, new GameLeaderboardScore("default_player_name".Localize(), score, null));
				}
			}
		}

		this.grid.transform.localPosition = this.gridInitialPosition;

		this.grid.repositionNow = true;
		this.grid.Reposition();

		this.scrollView.SetState(this.scrollInitialState, instant: false);
		this.scrollView.ResetPosition();
	}
}
