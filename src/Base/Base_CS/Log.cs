/*
 * Writes errors, exceptions and trace messages to standard error; an exception's text is flattened
 * onto one line by replacing each newline with a space.
 */
using System;

namespace Base
{
	public static class Log
	{
		public static void WriteError(string message)
		{
			Console.Error.WriteLine(message);
		}

		public static void WriteException(string message, Exception e)
		{
			Console.Error.WriteLine(message + ": " + e.ToString().Replace(Environment.NewLine, " "));
		}

		public static void Trace(string format, params object[] args)
		{
			// The format follows composite formatting rules, so a literal brace in it must be
			// doubled.
			Console.Error.WriteLine(format, args);
		}
	}
}
