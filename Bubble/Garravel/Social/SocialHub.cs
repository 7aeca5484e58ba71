/*
 * Merges several ISocialService instances into one: each registered service's events feed private
 * handlers that rescan all services and recompute the shared counters, counting only services with
 * an authorized user for loading, loaded and failed state. The hub's begin, end, fully-loaded and
 * authorization events fire only when those counts cross a threshold, while update and user-data
 * events pass straight through. The merged friend list is rebuilt lazily: registration,
 * unregistration, updates and authorization changes set a dirty flag, and the next friendList read
 * rebuilds and sorts it. Cleanup drops all listeners and unregisters every service without
 * recomputing the counters.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Garravel.Social
{
public class SocialHub : ISocialService
{
	// -- MULTIPLE ACCESS VARS -- {{{

	private ReadOnlyCollection<ISocialService> servicesRO;
	/// <summary>
	/// Wraps the friends list itself, so one wrapper stays valid across rebuilds.
	/// </summary>
	private ReadOnlyCollection<ISocialGameUser> friendsRO;
	/// <summary>
	/// Counts authorized services that are currently updating; the hub's begin and end events fire
	/// only when this leaves zero or returns to it.
	/// </summary>
	private int loadingsInProgress;
	private int loadedServices;
	/// <summary>
	/// Counts authorized services only, yet isFriendListFullyLoaded compares it with every
	/// registered service.
	/// </summary>
	private int fullyLoadedServices;
	/// <summary>
	/// Recomputed by CheckLoadingInProgress, not by CheckFullyLoadedServices.
	/// </summary>
	private int failedLoadings;
	private int authorizedServices;
	/// <summary>
	/// Set by any change that can alter the merged list; only UpdateFriendListCache clears it.
	/// </summary>
	private bool friendListIsOutDated;

	// }}} -- MULTIPLE ACCESS VARS --

	// -- REFERENCES -- {{{

	private readonly List<ISocialService> services = new List<ISocialService>();
	private readonly List<ISocialGameUser> friends = new List<ISocialGameUser>();

	// }}} -- REFERENCES --

	// -- CLIENT CUSTOMIZATION -- {{{

	private Comparison<ISocialGameUser> friendListSortComparer = SocialUtils.CompareByActivityNickNameAndID;

	public event Action onFriendListFullyLoaded;
	public event Action onFriendListUpdateBegin;
	public event Action onFriendListUpdateEnd;
	public event Action onFriendListUpdated;
	public event Action onAuthorizationChange;
	public event Action onAuthorizedUserDataChange;

	// }}} -- CLIENT CUSTOMIZATION --

	// -- ACCESORS -- {{{

	public ReadOnlyCollection<ISocialService> registeredServices
	{
		get
		{
			// Created on first read; it is a live view, so later registrations show through it.
			if(servicesRO == null)
			{
				servicesRO = new ReadOnlyCollection<ISocialService>(services);
			}
			return servicesRO;
		}
	}

	// }}} -- ACCESORS --

	// -- CONFIGURATION -- {{{

	public void Cleanup()
	{
		onFriendListFullyLoaded = null;
		onFriendListUpdateBegin = null;
		onFriendListUpdateEnd = null;
		onFriendListUpdated = null;
		onAuthorizationChange = null;
		onAuthorizedUserDataChange = null;
		// Each call removes services[0], so the loop ends once the list is empty; passing false
		// skips the recounts, leaving the counters at their last values.
		while(services.Count > 0)
		{
			InternalUnregisterSocialService(services[0], false);
		}
	}

	public void SetFriendListComparer(Comparison<ISocialGameUser> comparer)
	{
		// Rejecting null keeps the rebuild's Sort call supplied with a comparer; the new order
		// shows at the next rebuild, since the dirty flag is not set here.
		if(comparer == null)
		{
			throw new ArgumentNullException("comparer");
		}
		else
		{
			this.friendListSortComparer = comparer;
		}
	}

	public void RegisterSocialService(ISocialService service)
	{
		if(service == null)
		{
			throw new ArgumentNullException("service");
		}

		// A duplicate registration returns early, so handlers are never subscribed twice to one
		// service.
		if(services.Contains(service))
		{
			return;
		}
		else
		{
			services.Add(service);
		}

		service.onFriendListFullyLoaded             += OnFriendListFullyLoaded;
		service.onFriendListUpdateBegin             += OnFriendListUpdateBegin;
		service.onFriendListUpdateEnd               += OnFriendListUpdateEnd;
		service.onFriendListUpdated                 += OnFriendListUpdated;
		service.onAuthorizationChange               += OnAuthorizationChange;
		service.onAuthorizedUserDataChange          += OnAuthorizedUserDataChange;

		// These recounts can raise the hub's events during registration, e.g. an authorization
		// change when the first authorized service joins.
		CheckLoadingInProgress();
		CheckFullyLoadedServices();
		CheckAuthorizedServices();
		friendListIsOutDated = true;
	}

	public void UnregisterSocialService(ISocialService service)
	{
		InternalUnregisterSocialService(service, true);
	}

	// }}} -- CONFIGURATION --

	// -- ISocialService -- {{{

	public bool isFriendListLoaded
	{
		get
		{
			return loadedServices > 0;
		}
	}

	public bool isFriendListFullyLoaded
	{
		get
		{
			// With no services this is 0 >= 0, so an empty hub reports fully loaded.
			return fullyLoadedServices >= services.Count;
		}
	}

	public bool isFriendListUpdating
	{
		get
		{
			// True while any authorized service is loading, as the begin and end events tell.
			return loadingsInProgress > 0;
		}
	}

	/// <summary>
	/// With no authorized services both counts are zero, so this reports a failed update.
	/// </summary>
	public bool isFriendListUpdateFailed
	{
		get
		{
			// Every authorized service failed; unauthorized ones are never counted.
			return failedLoadings >= authorizedServices;
		}
	}

	public bool isUserAuthorized
	{
		get
		{
			return authorizedServices > 0;
		}
	}

	public ISocialGameUser authorizedUser
	{
		get
		{
			// Always null; the hub exposes no single user.
			return null;
		}
	}

	public ReadOnlyCollection<ISocialGameUser> friendList
	{
		get
		{
			// Rebuilding before wrapping means even the first read returns the merged, sorted
			// list.
			UpdateFriendListCache();
			return friendsRO ?? (friendsRO = new ReadOnlyCollection<ISocialGameUser>(friends));
		}
	}

	public string serviceCodeName
	{
		get
		{
            return "hub";
		}
	}
    
	public void RetryFriendListUpdate()
	{
		for(int i = 0, count = services.Count; i < count; ++i)
		{
			services[i].RetryFriendListUpdate();
		}
	}

	/// <summary>
	/// Asks services in registration order, authorized or not, and returns the first non-null
	/// match.
	/// </summary>
	public ISocialGameUser GetUserByGameIdentifier(string value)
	{
		for(int i = 0, count = services.Count; i < count; ++i)
		{
			ISocialGameUser user = services[i].GetUserByGameIdentifier(value);
			if(user != null)
			{
				return user;
			}
		}
		return null;
	}

	// }}} -- ISocialService --

	// -- NOTIFICATIONS -- {{{

	private void OnFriendListFullyLoaded()
	{
		CheckFullyLoadedServices();
	}

	private void OnFriendListUpdateBegin()
	{
		CheckLoadingInProgress();
	}

	private void OnFriendListUpdateEnd()
	{
		CheckLoadingInProgress();
	}

	private void OnFriendListUpdated()
	{
		CheckFullyLoadedServices();
		// The flag is set before listeners run, so a listener reading friendList gets a rebuilt
		// list.
		friendListIsOutDated = true;
		if(onFriendListUpdated != null)
		{
			onFriendListUpdated();
		}
	}

	private void OnAuthorizationChange()
	{
		// A service signed in or out adds or takes its friends, before the hub's listeners read them.
		friendListIsOutDated = true;
		CheckFullyLoadedServices();
		CheckLoadingInProgress();
		// The hub's own authorization event comes from this recount, and only when the authorized
		// count moves to or from zero.
		CheckAuthorizedServices();
	}

	private void OnAuthorizedUserDataChange()
	{
		if(onAuthorizedUserDataChange != null)
		{
			onAuthorizedUserDataChange();
		}
	}

	// }}} -- NOTIFICATIONS --

	// -- HELPERS -- {{{

	private void CheckLoadingInProgress()
	{
		// These locals shadow the fields, which are written only after the whole scan.
		int loadingsInProgress = 0;
		int failedLoadings = 0;
		for(int i = 0, count = services.Count; i < count; ++i)
		{
			ISocialService service = services[i];
			if(!service.isUserAuthorized)
			{
				continue;
			}

			if(service.isFriendListUpdating)
			{
				loadingsInProgress += 1;
			}
			if(service.isFriendListUpdateFailed)
			{
				failedLoadings += 1;
			}
		}
		this.failedLoadings = failedLoadings;

		int cachedAmount = this.loadingsInProgress;
		if(cachedAmount != loadingsInProgress)
		{
			this.loadingsInProgress = loadingsInProgress;
			// Only the edges raise events: 0 to 2 raises begin, 2 to 1 raises nothing, 1 to 0
			// raises end.
			if(cachedAmount == 0)
			{
				HandleFirstLoadingBegin();
			}
			else if(loadingsInProgress == 0)
			{
				HandleLastLoadingEnd();
			}
		}
	}

	private void HandleFirstLoadingBegin()
	{
		if(onFriendListUpdateBegin != null)
		{
			onFriendListUpdateBegin();
		}
	}

	private void HandleLastLoadingEnd()
	{
		if(onFriendListUpdateEnd != null)
		{
			onFriendListUpdateEnd();
		}
	}

	private void CheckFullyLoadedServices()
	{
		int loadedServices = 0;
		int fullyLoadedServices = 0;
		for(int i = 0, count = services.Count; i < count; ++i)
		{
			ISocialService service = services[i];
			if(!service.isUserAuthorized)
			{
				continue;
			}

			if(service.isFriendListFullyLoaded)
			{
				fullyLoadedServices += 1;
			}
			if(service.isFriendListLoaded)
			{
				loadedServices += 1;
			}
		}
		// Stored without an event; isFriendListLoaded reads it directly.
		this.loadedServices = loadedServices;

		if(this.fullyLoadedServices != fullyLoadedServices)
		{
			this.fullyLoadedServices = fullyLoadedServices;
			// The event fires only when the count changes and then covers every registered
			// service, e.g. when the second of two authorized services finishes.
			if(isFriendListFullyLoaded)
			{
				if(onFriendListFullyLoaded != null)
				{
					onFriendListFullyLoaded();
				}
			}
		}
	}

	private void CheckAuthorizedServices()
	{
		int authorizedServices = 0;
		for(int i = 0, count = services.Count; i < count; ++i)
		{
			ISocialService service = services[i];
			if(service.isUserAuthorized)
			{
				authorizedServices += 1;
			}
		}

		if(this.authorizedServices != authorizedServices)
		{
			int oldValue = this.authorizedServices;
			this.authorizedServices = authorizedServices;
			// As with loadings, only crossing zero notifies: 0 to 1 or 2 to 0 fires, 1 to 2 does
			// not.
			if(oldValue == 0 || authorizedServices == 0)
			{
				if(onAuthorizationChange != null)
				{
					onAuthorizationChange();
				}
			}
		}
	}
	
	private void UpdateFriendListCache()
	{
		if(!friendListIsOutDated)
		{
			return;
		}
		// Cleared before the rebuild, so the list is not rebuilt again until a later change marks
		// it.
		friendListIsOutDated = false;
		friends.Clear();

		for(int i = 0, count = services.Count; i < count; ++i)
		{
			ISocialService service = services[i];
			if(!service.isUserAuthorized)
			{
				continue;
			}

			// Unauthorized services contribute nothing; a user appearing in two services' lists is
			// added twice.
			ReadOnlyCollection<ISocialGameUser> list = service.friendList;
			for(int j = 0, lcount = list.Count; j < lcount; ++j)
			{
				ISocialGameUser user = list[j];
				friends.Add(user);
			}
		}

		friends.Sort(friendListSortComparer);
	}

	private void InternalUnregisterSocialService(ISocialService service, bool updateState)
	{
		if(service == null)
		{
			throw new ArgumentNullException("service");
		}

		// Services that were never registered are ignored after the null check.
		if(!services.Remove(service))
		{
			return;
		}

		service.onFriendListFullyLoaded             -= OnFriendListFullyLoaded;
		service.onFriendListUpdateBegin             -= OnFriendListUpdateBegin;
		service.onFriendListUpdateEnd               -= OnFriendListUpdateEnd;
		service.onFriendListUpdated                 -= OnFriendListUpdated;
		service.onAuthorizationChange               -= OnAuthorizationChange;
		service.onAuthorizedUserDataChange          -= OnAuthorizedUserDataChange;

		// The flag is set even when updateState is false, so the next read leaves out the removed
		// service's friends.
		friendListIsOutDated = true;
		if(updateState)
		{
			CheckLoadingInProgress();
			CheckFullyLoadedServices();
			CheckAuthorizedServices();
		}
	}

	// }}} -- HELPERS --
}
}
