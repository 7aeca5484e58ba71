/*
 * Places friends' avatar face piles on the game map at the level each friend has reached, with at
 * most three per level. Avatars load one at a time: FetchNextAvatar scans the friend list, starts
 * one avatar request and returns, and OnAvatarLoaded adds a pile if allowed and then calls
 * FetchNextAvatar again. The chain ends when no friend is left to try. testedUsers and
 * avatarsPerLevel are the shared state that prevents repeats and caps each level.
 * RemoveOldFacePiles clears both along with the piles, so the next fetch starts again from the
 * first friend.
 */
using System.Collections.Generic;
using UnityEngine;
using Garravel;
using Garravel.Social;

namespace GameMap
{
	public class SocialFacePilesManager : MonoBehaviour
	{
		/// <summary>
		/// Per-level cap, checked before a request is started and again when its avatar arrives.
		/// </summary>
		private const int MAX_AVATARS_COUNT_PER_LEVEL = 3;
		private const float MIN_SECONDS_DELAY_BETWEEN_UPDATES = 0.0f;

		private const float HIDING_ANIMATION_DURATION = 0.3f;
		private const float SHOWING_ANIMATION_DURATION = 0.3f;

		/// <summary>
		/// Each new pile waits a random 0.3 to 1.0 seconds before zooming in, so piles appear
		/// staggered.
		/// </summary>
		private const float SHOW_DELAY_MIN = 0.3f;
		private const float SHOW_DELAY_MAX = 1.0f;

		/// <summary>
		/// Maps a level to the IDs of friends with a pile there; the set's size before adding is
		/// the new pile's stack index.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>> avatarsPerLevel = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.HashSet<string>>();
		/// <summary>
		/// Friends already considered, whether or not a pile resulted, so each friend is tried at
		/// most once until the next cleanup.
		/// </summary>
		private readonly System.Collections.Generic.HashSet<string> testedUsers = new System.Collections.Generic.HashSet<string>();

		[NotEmptyReference]
		public GameObject facePillPrefab;

		/// <summary>
		/// The pile at stack index n is moved by n times this position offset and gets n times the
		/// depth offset.
		/// </summary>
		public Vector3 avatarOnStackOffset;
		public int avatarOnStackDepthOffset;

		private MapManager mapManager;

		private ISocialService socialService;
		private System.Collections.Generic.List<GameObject> facePilles;

		/// <summary>
		/// The single pending request and its user; while the request is non-null, FetchNextAvatar
		/// returns early, and both fields are cleared when it completes or is cancelled.
		/// </summary>
		private SocialUserAvatarRequest avatarRequest;
		private ISocialGameUser gameUserRelatedWithavatarRequest;

		private void Awake()
		{
			mapManager = GetComponent<MapManager>();
		}

		private void OnDestroy()
		{
			RemoveOldFacePiles(false);
		}

		private void OnEnable()
		{
			var app = ApplicationManager.instance;

			socialService = app.socialService;

			socialService.onAuthorizationChange += OnAuthorizationChange;
			socialService.onFriendListUpdated += OnFriendListUpdate;

			// Starts from an empty map with no animation, then begins the fetch chain.
			RefreshAll(true);

			socialService.RetryFriendListUpdate(); // User may wait long on map; so we really have to update friend list.
		}

		private void OnDisable()
		{
			CancelAllRequests();

			if (socialService != null)
			{
				socialService.onAuthorizationChange -= OnAuthorizationChange;
				socialService.onFriendListUpdated -= OnFriendListUpdate;
			}

			RemoveOldFacePiles(false);

			socialService = null;
		}

		private void RefreshAll(bool instantlyCleanup)
		{
			if (instantlyCleanup)
			{
				// Without cleanup, existing piles and tested users are kept, so the fetch only
				// adds friends not tried yet.
				RemoveOldFacePiles(false);
			}

			FetchNextAvatar();
		}

		private void OnAuthorizationChange()
		{
			// Clearing the pending request is needed for a new chain to start, since
			// FetchNextAvatar returns early while one exists.
			CancelAllRequests();

			if (socialService.isUserAuthorized)
			{
				RefreshAll(false);
			}
			else
			{
				// When the user is no longer authorized, piles shrink away and are destroyed
				// instead of vanishing at once.
				RemoveOldFacePiles(true);
			}
		}

		private void OnFriendListUpdate()
		{
			RefreshAll(false);
		}

		private void RemoveOldFacePiles(bool animated)
		{
			if (facePilles != null)
			{
				if (animated)
				{
					for (int i = 0, iMax = facePilles.Count; i < iMax; ++i)
					{
						GameObject pile = facePilles[i];
						Transform pileTransform = pile.transform;
						// Each pile shrinks to 1% of its current scale over 0.3 seconds and is
						// then destroyed; the list itself is dropped right away while the
						// animations are still running.
						ScaleTo shrink = ScaleTo.Give(pileTransform.localScale * 0.01f, HIDING_ANIMATION_DURATION);
						Call remove = Call.Give(() => Destroy(pile));
						Sequence seq = Sequence.Give(shrink, remove);
						seq.Start(pile);
					}	
				}
				else
				{
					for (int i = 0, iMax = facePilles.Count; i < iMax; ++i)
					{
						Destroy(facePilles[i]);
					}	
				}

				facePilles = null;
			}

			// Resetting the caps and the tested set means the next fetch considers every friend
			// again.
			avatarsPerLevel.Clear();

			testedUsers.Clear();
		}

		private void FetchNextAvatar()
		{
			if (avatarRequest != null)
			{
				return;
			}

			var userCollection = socialService.friendList;
			// Skips inactive players, friends already tried and full levels; the first friend
			// whose LoadAvatar returns a request becomes the pending one and the scan stops.
			// Reaching the end without a request ends the chain.
			for (int i = 0, iMax = userCollection.Count; i < iMax; ++i)
			{
				var user = userCollection[i];

				if (!user.activePlayer)
				{
					continue;
				}

				string userId = user.identifier;

				if (testedUsers.Contains(userId))
				{
					continue;
				}

				// Marked before the level and LoadAvatar checks, so a friend skipped for a full
				// level or with no request is not tried again until cleanup.
				testedUsers.Add(userId);

				int level = user.level;

				HashSet<string> avatarsAtLevel;
				if (avatarsPerLevel.TryGetValue(level, out avatarsAtLevel) && avatarsAtLevel.Count >= MAX_AVATARS_COUNT_PER_LEVEL)
				{
					continue;
				}

				SocialUserAvatarRequest request = user.LoadAvatar();
				if (request != null)
				{
					avatarRequest = request;
					gameUserRelatedWithavatarRequest = user;

					request.Wait(OnAvatarLoaded);
					return;
				}
			}
		}

		private void OnAvatarLoaded(Texture2D avatar)
		{
            // A null texture adds no pile but still falls through to continue the chain.
            if (avatar != null)
            {
                int level = gameUserRelatedWithavatarRequest.level;
                string userId = gameUserRelatedWithavatarRequest.identifier;

                HashSet<string> avatarsAtLevel;
                if (!avatarsPerLevel.TryGetValue(level, out avatarsAtLevel) || avatarsAtLevel.Count < MAX_AVATARS_COUNT_PER_LEVEL)
                {
                    if (avatarsAtLevel == null)
                    {
                        avatarsAtLevel = new HashSet<string>();
                        avatarsPerLevel[level] = avatarsAtLevel;
                    }

                    // The count before adding is the stack index: the first friend on a level gets
                    // 0 and sits at the base point, and the third gets 2 and is moved by twice the
                    // offsets.
                    int index = avatarsAtLevel.Count;

                    avatarsAtLevel.Add(userId);
                    
                    if (facePilles == null)
                    {
                        facePilles = new System.Collections.Generic.List<GameObject>();
                    }

                    var sourceService = gameUserRelatedWithavatarRequest.sourceService;
                    string sourceServiceCodeName = sourceService.serviceCodeName;

                    GameObject pile = Instantiate(facePillPrefab);
                    var pileView = pile.GetComponent<FacePile>();

                    var pileTransform = pile.transform;

                    facePilles.Add(pile);

                    pileView.avatarTexture.mainTexture = avatar;

                    if (pileView.quaravelLogo)
                    {
                        // Shows the logo matching the friend's source service code name; any other
                        // name leaves both logos hidden.
                        pileView.quaravelLogo.SetActive(string.Equals(sourceServiceCodeName, "quaravel"));
                    }
                    if (pileView.facebookLogo)
                    {
                        pileView.facebookLogo.SetActive(string.Equals(sourceServiceCodeName, "facebook"));
                    }

                    // The pile is placed in world space at the level's pile point, then the stack
                    // offset is added in local space.
                    pileTransform.SetParentWithoutLoosingLocalTransforms(mapManager.facepileContainers);
                    pileTransform.position = mapManager.GetPlayerPileWorldPosition(level);
                    pileTransform.localPosition += avatarOnStackOffset * index;

                    pileTransform.SetDepthOffset(avatarOnStackDepthOffset * index);

                    Vector3 localInitialScale = facePillPrefab.transform.localScale;
                    // Starts at 1% of the prefab's scale, so the elastic ScaleTo grows it to full
                    // size after the random delay.
                    pileTransform.localScale = localInitialScale * 0.01f;

                    pile.SetActive(false);
                    pile.SetActive(true);

                    DelayTime delay = DelayTime.Give(Random.Range(SHOW_DELAY_MIN, SHOW_DELAY_MAX));
                    EaseElasticOut zoomIn = EaseElasticOut.Give(ScaleTo.Give(localInitialScale, SHOWING_ANIMATION_DURATION));
                    Sequence seq = Sequence.Give(delay, zoomIn);
                    seq.Start(pile);

                    var levelControlPoint = mapManager.GetLevelControlPoint(level);
                    // The offset is one more than the gap between the control point's highest
                    // depth and the pile's lowest depth, e.g. 10 and 4 give 7.
                    int offset = levelControlPoint.GetHighestDepth() - pileTransform.GetLowestDepth() + 1;
                    pileTransform.SetDepthOffset(offset);
                }
            }

			// Cleared before the next fetch, so FetchNextAvatar's pending-request guard lets it
			// start another request.
			avatarRequest = null;
			gameUserRelatedWithavatarRequest = null;
			FetchNextAvatar();
		}

		private void CancelAllRequests()
		{
			if (avatarRequest != null)
			{
				// Disposes the pending request and clears both fields, so a later FetchNextAvatar
				// can start fresh.
				avatarRequest.Dispose();
				gameUserRelatedWithavatarRequest = null;
				avatarRequest = null;
			}
		}
	}
}
