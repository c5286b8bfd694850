/*
 * Exception holding only a message, with no inner exception.
 */
using System;

namespace Base
{
	public class BaseException : Exception
	{
		public BaseException(string message)
			: base(message)
		{
		}
	}
}
