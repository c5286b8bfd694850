/*
 * Runs a given program with its standard output captured and echoed, then fetches a URL and
 * reports the HTTP status and body size; it prints the current user name first. Returns 2 when
 * fewer than two arguments are given, otherwise 0.
 */
using System;
using System.IO;
using System.Linq;
using Base;

// usage: dotnet run --project examples/Example -- URL PROGRAM [ARGS...]
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Example URL PROGRAM [ARGS...]");
			return 2;
		}

		Console.WriteLine("user: " + Unix.getpwuid(Unix.getuid()).pw_name);

		using (var p = new ChildProcess())
		{
			p.StartInfo.FileName = args[1];
			p.StartInfo.Arguments = string.Join(" ", args.Skip(2));
			p.StartInfo.RedirectStandardOutput = true;
			p.Start();
			// The output is read to its end before waiting, so the wait starts only after the
			// child has closed its standard output.
			Console.Write(new StreamReader(p.StandardOutput).ReadToEnd());
			p.WaitForExit();
			Console.WriteLine("exit code: " + p.ExitCode);
		}

		// Result blocks Main until the request finishes; Content may be null, and then the
		// reported length stays 0.
		var result = EasyHttp.GetAsync(new EasyHttp.Params { Url = args[0], Trace = false }).Result;
		long length = 0;
		if (result.Content != null)
			using (var body = new MemoryStream())
			{
				result.Content.CopyTo(body);
				length = body.Length;
			}
		Console.WriteLine("status: " + (int)result.StatusCode + " " + result.StatusCode);
		Console.WriteLine("body length: " + length);
		return 0;
	}
}
