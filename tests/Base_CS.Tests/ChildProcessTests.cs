/*
 * Tests ChildProcess: piping standard input and output, reading standard error and the exit code,
 * killing, the process reaper hook and the refusal of misuse. Each test creates its own process
 * inside using. The reaper test replaces the static ChildProcess.ProcessReaper and Console's error
 * writer, and restores both in finally.
 */
using System;
using System.IO;
using System.Threading;
using Base;
using Xunit;

namespace Base.Tests
{
	public class ChildProcessTests
	{
		[Fact]
		public void CatEchoesStandardInput()
		{
			using (var p = new ChildProcess())
			{
				p.StartInfo.FileName = "cat";
				p.StartInfo.RedirectStandardInput = true;
				p.StartInfo.RedirectStandardOutput = true;
				p.Start();

				// Disposing the writer closes cat's standard input, so cat sees the end of its
				// input and exits; without it ReadToEnd would wait forever.
				using (var w = new StreamWriter(p.StandardInput))
					w.Write("one\ntwo\n");
				var output = new StreamReader(p.StandardOutput).ReadToEnd();
				p.WaitForExit();

				Assert.Equal("one\ntwo\n", output);
				Assert.Equal(0, p.ExitCode);
			}
		}

		[Fact]
		public void StandardErrorAndExitCode()
		{
			using (var p = new ChildProcess())
			{
				p.StartInfo.FileName = "/bin/sh";
				p.StartInfo.Arguments = "-c \"echo oops >&2; exit 3\"";
				p.StartInfo.RedirectStandardError = true;
				p.Start();

				var error = new StreamReader(p.StandardError).ReadToEnd();
				p.WaitForExit();

				Assert.Equal("oops\n", error);
				Assert.Equal(3, p.ExitCode);
			}
		}

		[Fact]
		public void KillStopsTheProgram()
		{
			using (var p = new ChildProcess())
			{
				p.StartInfo.FileName = "sleep";
				p.StartInfo.Arguments = "30";
				p.Start();
				Assert.False(p.HasExited);

				p.Kill();
				// Polls up to 100 times at 50 ms, which gives the killed process about five
				// seconds to be seen as exited.
				for (int i = 0; i < 100 && !p.HasExited; ++i)
					Thread.Sleep(50);

				Assert.True(p.HasExited);
			}
		}

		/// <summary>
		/// Records the parent pid it was asked about and reads the child's name from /proc while
		/// the child still runs, then returns itself so that its disposal can be observed.
		/// </summary>
		class Reaper : IProcessReaper, IDisposable
		{
			public int ParentPid;
			public string ChildName;
			public bool Disposed;

			public IDisposable ReapProcess(int parentpid, int childpid)
			{
				ParentPid = parentpid;
				ChildName = File.ReadAllText("/proc/" + childpid + "/comm").Trim();
				return this;
			}

			public void Dispose()
			{
				Disposed = true;
			}
		}

		[Fact]
		public void ProcessReaperIsAskedAndReleased()
		{
			var reaper = new Reaper();
			ChildProcess.ProcessReaper = reaper;
			try
			{
				using (var p = new ChildProcess())
				{
					p.StartInfo.FileName = "sleep";
					p.StartInfo.Arguments = "0.2";
					p.StartInfo.EnableProcessReaper = true;
					p.Start();

					Assert.Equal(Environment.ProcessId, reaper.ParentPid);
					Assert.Equal("sleep", reaper.ChildName);
					Assert.False(reaper.Disposed);

					// The reaper's handle stays undisposed while the child runs and is disposed
					// once WaitForExit returns.
					p.WaitForExit();
					Assert.True(reaper.Disposed);
				}

				// With no reaper set, a Start that asks for one does not throw; it writes a
				// warning to standard error, which is captured here.
				ChildProcess.ProcessReaper = null;
				var error = new StringWriter();
				Console.SetError(error);
				using (var p = new ChildProcess())
				{
					p.StartInfo.FileName = "true";
					p.StartInfo.EnableProcessReaper = true;
					p.Start();
				}
				Assert.Contains("no process reaper is configured", error.ToString());
			}
			finally
			{
				ChildProcess.ProcessReaper = null;
				// Puts back a console-backed error writer so that later tests still write to the
				// real standard error.
				Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
			}
		}

		[Fact]
		public void MisuseIsRefused()
		{
			using (var p = new ChildProcess())
				Assert.Throws<ArgumentException>(() => p.Start());

			using (var p = new ChildProcess())
			{
				p.StartInfo.FileName = "no-such-program-here";
				Assert.Throws<ArgumentException>(() => p.Start());
			}

			using (var p = new ChildProcess())
			{
				p.StartInfo.FileName = "sleep";
				p.StartInfo.Arguments = "30";
				p.Start();

				// After Start, reading a stream that wasn't redirected throws, changing StartInfo
				// throws, and reading ExitCode of a running process throws; the sleep is then
				// killed so the test does not wait for it.
				Assert.Throws<InvalidOperationException>(() => p.StandardOutput);
				Assert.Throws<InvalidOperationException>(() => p.StartInfo.Arguments = "1");
				Assert.Throws<ChildProcessInvalidStateException>(() => p.ExitCode);
				p.Kill();
			}
		}
	}
}
