using System;

namespace Garravel
{
	/// <summary>
	/// A result that comes later: Wait hands it to a callback once Complete gives it (at once when
	/// it already has). After Dispose nothing more is handed out.
	/// </summary>
	public class AsyncRequest<TSelf, TResult> : IDisposable where TSelf : AsyncRequest<TSelf, TResult>
	{
		private Action<TResult> callbacks;
		private bool completed;
		private bool disposed;
		private TResult result;

		public TSelf Wait(Action<TResult> callback)
		{
			if (disposed)
				return (TSelf)this;

			if (completed)
				callback(result);
			else
				callbacks += callback;
			return (TSelf)this;
		}

		public void Complete(TResult result)
		{
			if (disposed || completed)
				return;

			this.result = result;
			completed = true;
			var toCall = callbacks;
			callbacks = null;
			if (toCall != null)
				toCall(result);
		}

		public void Dispose()
		{
			disposed = true;
			callbacks = null;
		}
	}
}
