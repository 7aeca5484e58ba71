using System;
using System.Collections.Generic;
using UnityEngine;
using Garravel;

namespace GameMap
{
	/// <summary>
	/// Gathers the async loading objects below it (the map's views) into one: its loading runs
	/// while any of theirs does, with one begin and one end event around it.
	/// </summary>
	public class AsyncLoadingGroup : MonoBehaviour, IAsyncLoading
	{
		public event Action onAsyncLoadingBegin;
		public event Action onAsyncLoadingEnd;

		readonly List<IAsyncLoading> members = new List<IAsyncLoading>();
		bool inProgress;

		public bool AsyncLoadingInProgress { get { return inProgress; } }

		public void RegisterAsyncLoadingObject(IAsyncLoading member)
		{
			if (members.Contains(member)) return;
			members.Add(member);
			member.onAsyncLoadingBegin += UpdateProgress;
			member.onAsyncLoadingEnd += UpdateProgress;
			UpdateProgress();
		}

		public void UnregisterAsyncLoadingObject(IAsyncLoading member)
		{
			if (!members.Remove(member)) return;
			member.onAsyncLoadingBegin -= UpdateProgress;
			member.onAsyncLoadingEnd -= UpdateProgress;
			UpdateProgress();
		}

		void UpdateProgress()
		{
			bool now = members.Exists(member => member.AsyncLoadingInProgress);
			if (now == inProgress) return;
			inProgress = now;
			DataUtils.SafeCall(now ? onAsyncLoadingBegin : onAsyncLoadingEnd);
		}
	}
}
