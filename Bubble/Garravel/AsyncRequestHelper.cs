using System;

namespace Garravel
{
	/// <summary>
	/// Hands a result to onCompleted when Complete gives it, unless disposed before; with
	/// autoDisposeOnComplete it disposes itself once done.
	/// </summary>
	public class AsyncRequestHelper<T> : IDisposable
	{
		private readonly bool autoDisposeOnComplete;

		public event Action<T> onCompleted;

		public bool IsValid { get; private set; }

		public AsyncRequestHelper(Action<T> onCompleted = null, bool autoDisposeOnComplete = false)
		{
			this.onCompleted = onCompleted;
			this.autoDisposeOnComplete = autoDisposeOnComplete;
			IsValid = true;
		}

		public void Complete(T result)
		{
			if (!IsValid)
				return;

			var handlers = onCompleted;
			if (autoDisposeOnComplete)
				Dispose();
			if (handlers != null)
				handlers(result);
		}

		public void Dispose()
		{
			IsValid = false;
			onCompleted = null;
		}
	}
}
