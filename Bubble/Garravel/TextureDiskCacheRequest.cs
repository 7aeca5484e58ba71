/*
 * One-shot completion handle: Wait runs the callback at once if the request has completed or been
 * disposed, otherwise queues it; NotifyComplete stores the result and runs queued callbacks once;
 * Dispose invalidates it and runs the dispose callback once.
 */
using System;
using UnityEngine;

namespace Garravel
{
public class TextureDiskCacheRequest : IDisposable
{
	private event Action<Texture2D> onComplete;
	private event Action onDispose;
	private Texture2D result;
	private bool completed;
	private bool isValid;

	public TextureDiskCacheRequest(Action onDispose)
	{
		if(onDispose != null)
		{
			this.onDispose += onDispose;
		}

		isValid = true;
	}

	public bool IsValid
	{
		get
		{
			return isValid;
		}
	}

	public bool IsCompleted
	{
		get
		{
			return completed;
		}
	}

	public void Wait(Action<Texture2D> onComplete)
	{
		if(completed || isValid == false)
		{
			// After Dispose the result passed here is null.
			onComplete(result);
		}
		else
		{
			this.onComplete += onComplete;
		}
	}

	public void NotifyComplete(Texture2D result)
	{
		if(isValid)
		{
			completed = true;
			this.result = result;
			Action<Texture2D> handler = onComplete;
			if(handler != null)
			{
				// Cleared before invoking, so each queued callback runs only once.
				onComplete = null;
				handler(result);
			}
		}
	}

	public void Dispose()
	{
		// Repeated Dispose calls do nothing.
		if(!isValid)
		{
			return;
		}
		isValid = false;
		completed = false;
		result = null;
		onComplete = null;
		Action handler = onDispose;
		onDispose = null;
		if(handler != null)
		{
			handler();
		}
	}
}
}
