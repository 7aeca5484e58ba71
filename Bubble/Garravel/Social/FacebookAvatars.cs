/*
 * Hands out one SocialUserAvatarRequest per avatar. A texture already held under the id completes
 * the request at once. Otherwise a Scheduler coroutine downloads the URL, caches a good texture
 * under the id and then completes the request.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel.Social
{
	/// <summary>
	/// Facebook avatars by user id: downloaded from their URL once and kept in memory.
	/// </summary>
	public class FacebookAvatars
	{
		private readonly TextureRAMCache cache = new TextureRAMCache();
		private readonly List<IEnumerator> downloads = new List<IEnumerator>();

		public SocialUserAvatarRequest Load(string facebookId, string avatarURL)
		{
			SocialUserAvatarRequest request = new SocialUserAvatarRequest();
			// An empty id skips the cache lookup, and an empty URL with nothing cached completes
			// the request with null.
			Texture2D texture = string.IsNullOrEmpty(facebookId) ? null : cache.Get(facebookId);
			if (texture != null || string.IsNullOrEmpty(avatarURL))
			{
				request.Complete(texture);
				return request;
			}
			IEnumerator download = Download(facebookId, avatarURL, request);
			// Listed so Cleanup can stop it; a stopped download never completes its request.
			downloads.Add(download);
			Scheduler.Instance.StartCoroutine(download);
			return request;
		}

		public void Cleanup()
		{
			Scheduler scheduler = Scheduler.Instance;
			foreach (IEnumerator download in downloads)
			{
				if (scheduler)
					scheduler.StopCoroutine(download);
			}
			downloads.Clear();
		}

		private IEnumerator Download(string facebookId, string avatarURL, SocialUserAvatarRequest request)
		{
			WWW www = new WWW(avatarURL);
			yield return www;
			// On an error the request completes with null and nothing is cached, so a later Load
			// downloads again.
			Texture2D texture = string.IsNullOrEmpty(www.error) ? www.texture : null;
			if (texture != null)
				cache.Set(facebookId, texture);
			request.Complete(texture);
		}
	}
}
