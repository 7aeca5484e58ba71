using System.Collections.Generic;

namespace Garravel
{
	/// <summary>
	/// The pool of one action type: GiveBack enqueues a cleaned instance, Give dequeues it for reuse.
	/// </summary>
	public class PooledQueue<T> : Queue<T>
	{
	}
}
