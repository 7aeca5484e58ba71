/*
 * Filters and orders ISocialGameUser lists. The filter clears the output list, then copies users
 * allowed by the playing flags and, when the trimmed search text is non-empty, only those whose
 * name, identifier or secondaryIdentifier contains it ignoring case; it sorts only if a comparer
 * is given. The comparers form one chain: source service code name, then total gifts sent and
 * asked in descending order, then playing users first, name, identifier and finally hash code.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using UnityEngine;

using Parse;


namespace Garravel.Social
{
public static class SocialUtils
{
	// -- DATA MANIPULATION -- {{{
	
	public static readonly Comparison<ISocialGameUser> defaultGameUserComparator = CompareBySocialService;
	
	/**
	 * EDIT IN-PLACE
	 * SOCIAL_SERVICE > PerformedActions > PLAYING/NOT_PLAYING > NICKNAME > ID
	 */
	public static void GetFilteredFriendList(this ISocialService socialService, List<ISocialGameUser> outputList, string searchedValue, bool playing=true, bool notPlaying=true, Comparison<ISocialGameUser> comparer=null)
	{
		if(socialService == null)
		{
			throw new ArgumentNullException("socialService");
		}

		// Reads the service's friendList and passes it to the list overload.
		GetFilteredFriendList(
			inputList: socialService.friendList,
			outputList: outputList,
			searchedValue: searchedValue, 
			playing: playing,
			notPlaying: notPlaying,
			comparer: comparer );
	}

	public static void GetFilteredFriendList(this IList<ISocialGameUser> inputList, List<ISocialGameUser> outputList, string searchedValue, bool playing=true, bool notPlaying=true, Comparison<ISocialGameUser> comparer=null)
	{
		if(inputList == null)
		{
			throw new ArgumentNullException("inputList");
		}
		if(outputList == null)
		{
			throw new ArgumentNullException("outputList");
		}
		// Both false would select nobody, so it is rejected as an argument error.
		if(playing == false && notPlaying == false)
		{
			throw new ArgumentException("At least one argument must be set to true: playing, notPlaying.");
		}

		// Whitespace-only text becomes null and lists everyone; " ab " searches for "ab".
		if(string.IsNullOrEmpty(searchedValue) == false)
		{
			searchedValue = searchedValue.Trim();
		}

		if(string.IsNullOrEmpty(searchedValue))
		{
			searchedValue = null;
		}

		// Cleared only after validation, so a call that throws leaves the caller's list untouched.
		outputList.Clear();

		if(string.IsNullOrEmpty(searchedValue))
		{
			for(int i = 0, count = inputList.Count; i < count; ++i)
			{
				ISocialGameUser user = inputList[i];
				bool isPlaying = user.activePlayer;
                if ((isPlaying && playing) || (!isPlaying && notPlaying))
                {
                    outputList.Add(user);
                }
			}
		}
		else
		{
			for(int i = 0, count = inputList.Count; i < count; ++i)
			{
				ISocialGameUser user = inputList[i];
				string nickName = user.name;
				string id = user.identifier;
				string secondaryId = user.secondaryIdentifier;
				bool isPlaying = user.activePlayer;
				if((isPlaying && playing) || (!isPlaying && notPlaying))
				{
					// Each of the three fields must be non-null for users passing the playing
					// flags, since IndexOf is called on them directly.
					if(nickName.IndexOf(searchedValue, StringComparison.OrdinalIgnoreCase) >= 0 ||
						id.IndexOf(searchedValue, StringComparison.OrdinalIgnoreCase) >= 0 ||
						secondaryId.IndexOf(searchedValue, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						outputList.Add(user);
					}
				}
			}
		}

		if(comparer != null)
		{
			outputList.Sort(comparer);
		}
	}

	public static int CompareBySocialService(ISocialGameUser a, ISocialGameUser b)
	{
		ISocialService sa = a.sourceService, sb = b.sourceService;
		bool saIsNull = sa == null, sbIsNull = sb == null;
		// Users without a source service sort after those with one; two such users compare equal.
		if(saIsNull || sbIsNull)
		{
			if(saIsNull == sbIsNull)
			{
				return 0;
			}
			if(saIsNull)
			{
				return 1;
			}
			return -1;
		}

		int value = string.Compare(sa.serviceCodeName, sb.serviceCodeName);
		if(value == 0)
		{
			return CompareByPerformedActions(a, b);
		}
		else
		{
			return value;
		}
	}

	public static int CompareByPerformedActions(ISocialGameUser a, ISocialGameUser b)
	{
		ContactStats aStats = a.stats, bStats = b.stats;
		// E.g. a sent 3 and asked 1, totalling 4, while b totals 2: a comes first and this returns
		// -1.
		int aActions = aStats.SendGifts + aStats.AskedGifts;
		int bActions = bStats.SendGifts + bStats.AskedGifts;
		if(aActions != bActions)
		{
			return aActions < bActions ? 1 : -1; // DESC
		}

		return CompareByActivityNickNameAndID(a, b);
	}

	public static int CompareByActivityNickNameAndID(ISocialGameUser a, ISocialGameUser b)
	{
		bool aIsPlaying = a.activePlayer, bIsPlaying = b.activePlayer;
		if(aIsPlaying != bIsPlaying)
		{
			// Active players sort before inactive ones.
			return aIsPlaying ? -1 : 1;
		}

		int value = string.Compare(a.name, b.name);
		if(value != 0)
		{
			return value;
		}

		value = string.Compare(a.identifier, b.identifier);
		if(value != 0)
		{
			return value;
		}

		// Hash codes break the remaining tie between distinct users with equal names and
		// identifiers.
		int aHash = a.GetHashCode(), bHash = b.GetHashCode();
		if(aHash != bHash)
		{
			return aHash < bHash ? -1 : 1;
		}

		return 0;
	}

	// }}} -- DATA MANIPULATION --
}
}
