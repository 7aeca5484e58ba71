namespace Com.Google.Android.Gms.Common.Api
{
	/// <summary>
	/// The interface generically represents the result of performing an action or a request. All
	/// result types must match this interface to be used with PendingResult.
	/// </summary>
	public interface Result
	{
		/// <summary>
		/// Return status of the result.  This is either a Status or a subclass of Status.
		/// </summary>
		
		Status getStatus();
	}

    /// <summary>
    /// Interface which allows setting a callback which is invoked when the blocking method
    /// has completed.
    /// </summary>
    public interface ResultCallback<R> where R : Com.Google.Android.Gms.Common.Api.Result {
		
		/// <summary>
		/// Gets R, the concrete result type, so callbacks can read its own data without a cast.
		/// </summary>
		void onResult(R arg_Result_1);
	}

}
