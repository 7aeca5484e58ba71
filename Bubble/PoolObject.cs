/// <summary>
/// What a pooled object can take part in.
/// </summary>
public static class PoolObject
{
	/// <summary>
	/// Components that restore their object when it goes back into a pool.
	/// </summary>
	public interface CleanCode
	{
		void OnPushInstance();
	}
}
