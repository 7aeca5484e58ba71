/*
 * Keeps textures by id in two layers: a weak-reference map holding every texture set, and an
 * optional strong map, capped at entriesInStrongCache and off at the default of zero, that keeps
 * recently accessed textures referenced. Get and Set first prune dead entries: a full sweep once
 * per frame, otherwise only the id being accessed. Strong entries are recycled through a pool, and
 * trimming evicts the least recently accessed one while its weak entry stays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel
{
public class TextureRAMCache
{
	public const int DEFAULT_ENTRIES_IN_STRONG_CACHE = 0;
	public const int DEFAULT_COUNT_IN_WEAK_CACHE_BEFORE_WARING = 200;
	private int entriesInStrongCache;
	private readonly Dictionary<string, TypedWeakReference<Texture2D>> weakCache = new Dictionary<string, TypedWeakReference<Texture2D>>();
	private readonly Dictionary<string, CacheEntry> strongCache = new Dictionary<string, CacheEntry>();
	private readonly List<CacheEntry> cacheEntriesPool = new List<CacheEntry>();
	private int countInWeakCacheForWarning = DEFAULT_COUNT_IN_WEAK_CACHE_BEFORE_WARING;
	/// <summary>
	/// -1 matches no frame, so the first access runs a full sweep.
	/// </summary>
	private int lastCheckAndRemoveFrame = -1;

	public TextureRAMCache(int entriesInStrongCache=DEFAULT_ENTRIES_IN_STRONG_CACHE, int countInWeakCacheForWarning=DEFAULT_COUNT_IN_WEAK_CACHE_BEFORE_WARING)
	{
		this.entriesInStrongCache = entriesInStrongCache;
		this.countInWeakCacheForWarning = countInWeakCacheForWarning;
	}

	public Texture2D Get(string id)
	{
		UpdateCache(id);

		TypedWeakReference<Texture2D> wref;
		weakCache.TryGetValue(id, out wref);
		if(wref != null && wref.IsAlive)
		{
			Texture2D result = wref.Get();
			if(result != null)
			{
				// A hit refreshes the strong entry's access time, keeping it from the next trim.
				UpdateStrongCache(id, result);
			}
			return result;
		}

		return null;
	}

	public void Set(string id, Texture2D texture)
	{
		UpdateCache(id);
		// Set replaces any earlier weak reference for the id.
		UpadteWeakCache(id, texture);
		UpdateStrongCache(id, texture);
	}

	public bool Remove(string id)
	{
		strongCache.Remove(id);

		// The result reflects only the weak map.
		return weakCache.Remove(id);
	}

	private void UpdateCache(string id)
	{
		int frame = Time.frameCount;
		if(frame != lastCheckAndRemoveFrame)
		{
			// enough for once per frame
			CheckAndRemoveDeadEntries();
		}
		else
		{
			// when called more than once per frame, we only check for object being accessed now
			FastCheckAndRemoveDeadEntry(id);
		}
	}

	private void CheckAndRemoveDeadEntries()
	{
		lastCheckAndRemoveFrame = Time.frameCount;
		List<string> removedEntries = null;

		foreach(var entry in strongCache)
		{
			CacheEntry cacheEntry = entry.Value;
			if(cacheEntry != null)
				continue;

			if(removedEntries == null)
				removedEntries = new List<string>();

			removedEntries.Add(entry.Key);
			weakCache.Remove(entry.Key);
		}
		if(removedEntries != null)
			removedEntries.Clear();

		// cleaning destroyed avatars
		foreach(var entry in weakCache)
		{
			TypedWeakReference<Texture2D> wref = entry.Value;
			// A destroyed Unity texture compares equal to null, so destroyed textures are pruned
			// as well as collected ones.
			if(wref.IsAlive && wref.Get() != null)
				continue;

			if(removedEntries == null)
				removedEntries = new List<string>();

			// Keys are removed after the loop, since a Dictionary cannot change while it is
			// enumerated.
			removedEntries.Add(entry.Key);	
		}
		if(removedEntries != null)
		{
			for(int i = 0, count = removedEntries.Count; i < count; ++i)
				weakCache.Remove(removedEntries[i]);
		}
	}

	private void FastCheckAndRemoveDeadEntry(string id)
	{
		CacheEntry cacheEntry;
		// dead entry in strong cache
		if(strongCache.TryGetValue(id, out cacheEntry) && cacheEntry.texture == null)
		{
			// The strong entry returns to the pool and both maps drop the id.
			cacheEntriesPool.Add(cacheEntry);
			strongCache.Remove(id);
			weakCache.Remove(id);
		}
		else
		{
			TypedWeakReference<Texture2D> wref;
			if(weakCache.TryGetValue(id, out wref))
			{
				if(!wref.IsAlive || wref.Get() == null)
				{
					weakCache.Remove(id);
				}
			}
		}
	}

	private void UpadteWeakCache(string id, Texture2D avatar)
	{
		weakCache[id] = new TypedWeakReference<Texture2D>(avatar);

		int count = weakCache.Count;
		// Warns on every Set while over the threshold, e.g. on the 201st distinct id with the
		// default of 200.
		if(count > countInWeakCacheForWarning)
		{
			Debug.LogWarning(string.Format("Avatars cache weak references count ({0}) exceed warning threshold ({1}).", count, countInWeakCacheForWarning));
		}
	}

	private void UpdateStrongCache(string id, Texture2D avatar)
	{
		// Zero or less disables the strong layer.
		if(entriesInStrongCache <= 0)
			return;

		CacheEntry cacheEntry;
		if(!strongCache.TryGetValue(id, out cacheEntry))
		{
			cacheEntry = GetCacheEntry();
			cacheEntry.id = id;
			strongCache[id] = cacheEntry;
		}

		cacheEntry.lastAccess = DateTime.UtcNow;
		cacheEntry.texture = avatar;

		// Each call adds at most one entry, so one trim restores the cap; with a cap of 2, a third
		// id evicts the entry with the oldest lastAccess.
		if(strongCache.Count > entriesInStrongCache)
		{
			TrimStrongCache();
		}
	}

	private CacheEntry GetCacheEntry()
	{
		CacheEntry result;
		if(cacheEntriesPool.Count > 0)
		{
			// Taking from the end avoids shifting the list.
			int index = cacheEntriesPool.Count-1;
			result = cacheEntriesPool[index];
			cacheEntriesPool.RemoveAt(index);
		}
		else
		{
			result = new CacheEntry();
		}
		return result;
	}

	private void TrimStrongCache()
	{
		CacheEntry oldestRequestedEntry = null;
		foreach(var entry in strongCache)
		{
			CacheEntry cacheEntry = entry.Value;
			// Strict less-than keeps the first one found among equal access times.
			if(oldestRequestedEntry == null || cacheEntry.lastAccess < oldestRequestedEntry.lastAccess)
			{
				oldestRequestedEntry = cacheEntry;
			}
		}

		// remove from cache data
		strongCache.Remove(oldestRequestedEntry.id);

		// NOTE: the weak cache entry is kept to keep everything alive a little longer

		// release for use
		cacheEntriesPool.Add(oldestRequestedEntry);

		// Cleared so a pooled entry holds no texture.
		oldestRequestedEntry.id = null;
		oldestRequestedEntry.texture = null;
		oldestRequestedEntry.lastAccess = DateTime.MinValue;
	}

	private sealed class CacheEntry
	{
		public string id;
		public Texture2D texture;
		public DateTime lastAccess;
	}
}
}
