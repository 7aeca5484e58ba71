using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Garravel
{
public class TextureDiskCache
{
	public const int DEFAULT_OLDATED_TEXTURE_AGE_IN_SECONDS = 604800; // 7 days
	public const int DEFAULT_MAX_QUEUED_REQUESTS = 200;
	private int maxQueuedRequests;
	private int oldatedTextureInSeconds;
	private bool removeOldatedTextures;
	/// <summary>
	/// Relative directories are placed under Application.temporaryCachePath.
	/// </summary>
	private string baseDirectory;

	/// <summary>
	/// Created lazily by Load and set back to null when the coroutine drains it.
	/// </summary>
	private List<RequestDescription> requestDescriptions;
	/// <summary>
	/// Already removed from the queue while its file loads.
	/// </summary>
	private RequestDescription currentRequestDescription;
	private WWW currentWebRequest;
	/// <summary>
	/// Non-null while the coroutine runs, which keeps StartLoading from starting a second one.
	/// </summary>
	private IEnumerator currentCoroutine;

	private class RequestDescription
	{
		public TextureDiskCacheRequest request;
		public string path;
		public bool readable;
	}

	public TextureDiskCache(string directory, int maxQueuedRequests=DEFAULT_MAX_QUEUED_REQUESTS, int oldatedTextureInSeconds=DEFAULT_OLDATED_TEXTURE_AGE_IN_SECONDS, bool removeOldatedTextures=true)
	{
		this.maxQueuedRequests = maxQueuedRequests;
		this.oldatedTextureInSeconds = oldatedTextureInSeconds;
		this.removeOldatedTextures = removeOldatedTextures;

		if(Path.IsPathRooted(directory))
		{
			this.baseDirectory = directory;
		}
		else
		{
			this.baseDirectory = Path.Combine(Application.temporaryCachePath, directory);
		}

		CheckAndCreateCacheDirectory();
		RemoveOldatedTextures();
	}

	public DateTime? GetTextureLastUpdateTime(string id)
	{
		string path = Path.Combine(baseDirectory, id);
		try
		{
			FileInfo info = new FileInfo(path);
			return info.LastWriteTimeUtc;
		}
		catch(IOException) {}
		// Only an IOException leads here.
		return null;
	}

	public TextureDiskCacheRequest Load(string id, bool readable=false)
	{
		string path = Path.Combine(baseDirectory, id);
		if(File.Exists(path) == false)
		{
			// No request is made for a missing file, so callers must handle null.
			return null;
		}

		RequestDescription requestDesc = new RequestDescription();
		TextureDiskCacheRequest request = new TextureDiskCacheRequest(onDispose: delegate ()
			{
				// A queued request is dropped from the list; one that already finished matches
				// neither branch, so nothing happens.
				if(currentRequestDescription == requestDesc)
				{
					CancelCurrentRequest();
				}
				else if(requestDescriptions != null)
				{
					requestDescriptions.Remove(requestDesc);
				}
			});

		requestDesc.path = path;
		requestDesc.request = request;
		requestDesc.readable = readable;

		if(requestDescriptions == null)
		{
			requestDescriptions = new List<RequestDescription>();
		}
		requestDescriptions.Add(requestDesc);
		// With the default limit of 200, the 201st queued request removes the one at index 0.
		if(requestDescriptions.Count > maxQueuedRequests)
		{
			Debug.LogWarning("TextureDiskCache: maximum queued requests exceed. Removing oldest one.");

			requestDescriptions.RemoveAt(0);
		}

		// Does nothing if a coroutine is already running.
		StartLoading();

		return request;
	}

	public void Save(string id, Texture2D texture, bool encodeToJPG=false)
	{
		byte[] data = encodeToJPG ? texture.EncodeToJPG() : texture.EncodeToPNG();
		// No file is written when encoding yields null.
		if(data == null)
		{
			Debug.LogError(string.Format("TextureDiskCache: Can't save texture '{0}' to disk, can't read image data.", id));
			return;
		}

		// The directory is ensured again here, in case it was removed after construction.
		CheckAndCreateCacheDirectory();

		string path = Path.Combine(baseDirectory, id);
		try
		{
			File.WriteAllBytes(path, data);
		}
		catch(IOException e)
		{
			Debug.LogError(string.Format("TextureDiskCache: Can't save texture '{0}' to disk. Write operation fail with exception: {1}", id, e.Message));
		}
	}

	public bool Delete(string id)
	{
		string path = Path.Combine(baseDirectory, id);
		return IOUtils.SafeFileDelete(path, false);
	}

	private void CheckAndCreateCacheDirectory()
	{
		IOUtils.CreateDirectory(baseDirectory);
	}

	private void RemoveOldatedTextures()
	{
		if(removeOldatedTextures == false)
		{
			return;
		}

		string[] paths = null;
		try
		{
			paths = Directory.GetFiles(baseDirectory);
		}
		catch(IOException e)
		{
			Debug.LogError(string.Format("TextureDiskCache: removing oldated textures fail with exception: {0}", e.Message));
			return;
		}

		DateTime now = DateTime.UtcNow;
		if(paths != null)
		{
			for(int i = 0, count = paths.Length; i < count; ++i)
			{
				string path = paths[i];
				try
				{
					FileInfo info = new FileInfo(path);
					// Math.Abs makes future timestamps count by distance too; with the default
					// limit, a file written eight days ago is 691200 seconds old and is deleted.
					double age = Math.Abs((now - info.LastWriteTimeUtc).TotalSeconds);
					if(age > oldatedTextureInSeconds)
					{
						Debug.LogWarning(string.Format("TextureDiskCache: removed oldated texture '{0}'.", path));
						File.Delete(path);
					}
				}
				catch(IOException) {}
			}
		}
	}

	private void StartLoading()
	{
		if(currentCoroutine != null)
		{
			return;
		}
		Scheduler scheduler = Scheduler.Instance;
		if(scheduler == null)
		{
			// Without a scheduler the queue waits until a later Load finds one.
			return;
		}

		currentCoroutine = ProcessRequests();
		scheduler.StartCoroutine(currentCoroutine);
	}

	private IEnumerator ProcessRequests()
	{
		// Requests queued while a load is in flight are picked up by this same loop.
		while(requestDescriptions != null && requestDescriptions.Count > 0)
		{
			currentRequestDescription = requestDescriptions[0];
			requestDescriptions.RemoveAt(0);
			currentWebRequest = new WWW(IOUtils.GetURLForPath(currentRequestDescription.path));
			yield return currentWebRequest;
			// CancelCurrentRequest during the yield nulls both fields, so a cancelled load skips
			// this branch and the dispose below.
			if(currentRequestDescription != null && currentRequestDescription.request != null)
			{
				TextureDiskCacheRequest request = currentRequestDescription.request;
				if(currentWebRequest != null && string.IsNullOrEmpty(currentWebRequest.error))
				{
					// The readable flag picks texture over textureNonReadable.
					if(currentRequestDescription.readable)
					{
						request.NotifyComplete(currentWebRequest.texture);
					}
					else
					{
						request.NotifyComplete(currentWebRequest.textureNonReadable);
					}
				}
				else
				{
					if(currentWebRequest != null && !string.IsNullOrEmpty(currentWebRequest.error))
					{
						Debug.LogError(string.Format("TextureDiskCache: load fail with error: {0}", currentWebRequest.error));
					}
					// A failure completes the request with null, so waiters still get a callback.
					request.NotifyComplete(null);
				}
			}
			else if(currentWebRequest != null)
			{
				currentWebRequest.Dispose();
			}
		}

		// Resetting every field lets the next Load start a fresh coroutine.
		currentWebRequest = null;
		currentRequestDescription = null;
		requestDescriptions = null;
		currentCoroutine = null;
	}

	private void CancelCurrentRequest()
	{
		RequestDescription request = currentRequestDescription;
		if(currentWebRequest != null)
		{
			currentWebRequest.Dispose();
		}
		currentWebRequest = null;
		currentRequestDescription = null;

		if(request != null && request.request != null)
		{
			// When reached from Dispose, the request is already invalid and ignores this null
			// result.
			request.request.NotifyComplete(null);
		}
	}
}
}
