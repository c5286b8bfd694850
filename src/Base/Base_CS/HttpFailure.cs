/*
 * Passes a failed request's URL and exception to RequestFailure subscribers; an exception from a
 * subscriber is logged instead of reaching the caller.
 */
using System;
namespace Base
{
	public static class HttpFailure
	{
		public delegate void RequestFailureDelegate(string url, Exception e);

		public static event RequestFailureDelegate RequestFailure;

		public static void Notify(string url, Exception e)
		{
			try
			{
				var handler = RequestFailure;
				if (handler != null)
					handler(url, e);
			}
			catch (Exception ex)
			{
				Log.WriteException("http failure", ex);
			}
		}
	}
}
