/*
 * Percent-encodes a string for use in URLs: a space becomes %20 and an ampersand becomes %26.
 */
using System;

namespace Base
{
	public static class Utils
	{
		public static string UrlEncode(string s)
		{
			return Uri.EscapeDataString(s);
		}
	}
}
