/*
 * Spawns and tracks one external process through the states Init, Running, Done and Disposed.
 * ChildProcess forwards each call to a ChildProcessBase, which takes its lock, checks and advances
 * the state, then calls an abstract *Imp member. DotNetChildProcess implements those members on
 * System.Diagnostics.Process. ChildProcessStartInfo stays editable only until Start locks it. When
 * reaping is enabled, Start gets a handle from the static ChildProcess.ProcessReaper and disposes
 * it once the child is waited for, killed or disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using System.Collections.Generic;

namespace Base
{
	// ChildProcess.  Tight, intentionally limited (relative to .NET Process) portable class to
	// spawn a child process.

	public interface IProcessReaper
	{
		/// <summary>
		/// Receives this process id and the child's id right after launch; DotNetChildProcess
		/// disposes the returned handle at most once, after a wait, kill or dispose.
		/// </summary>
		IDisposable ReapProcess(int parentpid, int childpid);
	}

	/// <summary>
	/// States only move forward: Start leaves Init, observed exit or Kill/Terminate gives Done, and
	/// Dispose gives Disposed from any state.
	/// </summary>
	public enum ChildProcessState
	{
		Init,
		Running,
		Done,
		Disposed
	}

	/// <summary>
	/// Setting ChildProcess.ProcessReaper to this enables reaping with no work and avoids the
	/// missing-reaper warning.
	/// </summary>
	public class NullProcessReaper : IProcessReaper
	{
		class _Disposable : IDisposable
		{
			public void Dispose()
			{
			}
		}

		public IDisposable ReapProcess(int parentpid, int childpid)
		{
			return new _Disposable();
		}
	}

	public class ChildProcessInvalidStateException : InvalidOperationException
	{
		internal ChildProcessInvalidStateException(ChildProcessState[] validstates, ChildProcessState processstate)
			: base(_BuildMessage(validstates, processstate))
		{
		}

		/// <summary>
		/// Example: state Init with valid states Running and Done gives "ChildProcess in state
		/// Init. Valid states for this operation: Running Done " with a trailing space.
		/// </summary>
		static string _BuildMessage(ChildProcessState[] validstates, ChildProcessState processstate)
		{
			var sb = new StringBuilder("ChildProcess in state " + processstate.ToString() + ". Valid states for this operation: ");
			foreach (var vs in validstates)
				sb.Append(vs.ToString() + " ");

			return sb.ToString();
		}
	}

	/// <summary>
	/// Each setter takes _lock and throws InvalidOperationException once Lock has run, so settings
	/// can't change after Start; getters don't lock.
	/// </summary>
	public class ChildProcessStartInfo
	{
		string _filename;
		string _arguments;
		string _workingdirectory;
		bool _enableprocessreaper;
		bool _redirectstderr;
		bool _redirectstdout;
		bool _redirectstdin;

		bool _islocked;
		object _lock = new object();

		public string FileName
		{
			get
			{
				return _filename;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_filename = value;
				}
			}
		}

		public string Arguments
		{
			get
			{
				return _arguments;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_arguments = value;
				}
			}
		}

		public string WorkingDirectory
		{
			get
			{
				return _workingdirectory;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_workingdirectory = value;
				}
			}
		}

		public bool EnableProcessReaper
		{
			get
			{
				return _enableprocessreaper;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_enableprocessreaper = value;
				}
			}
		}

		public bool RedirectStandardError
		{
			get
			{
				return _redirectstderr;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_redirectstderr = value;
				}
			}
		}

		public bool RedirectStandardOutput
		{
			get
			{
				return _redirectstdout;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_redirectstdout = value;
				}
			}
		}

		public bool RedirectStandardInput
		{
			get
			{
				return _redirectstdin;
			}

			set
			{
				lock (_lock)
				{
					_CheckLock();
					_redirectstdin = value;
				}
			}
		}

		/// <summary>
		/// Fixed at false because StartImp needs the shell off for redirection; setting true
		/// throws.
		/// </summary>
		public bool UseShellExecute
		{
			get
			{
				return false;
			}

			set
			{
				if (value == true)
					throw new ArgumentException("ChildProcess doesn't support UseShellExecute=true");
			}
		}

		public bool CreateNoWindow
		{
			get
			{
				return true;
			}

			set
			{
				if (value == false)
					throw new ArgumentException("ChildProcess doesn't support CreateNoWindow=false");
			}
		}

		void _CheckLock()
		{
			lock (_lock)
			{
				if (_islocked)
					throw new InvalidOperationException("Attempted to change StartInfo after ChildProcess was started");
			}
		}

		/// <summary>
		/// There is no unlock, so an instance stays read-only after its first Start, even if
		/// assigned to another ChildProcess.
		/// </summary>
		internal void Lock()
		{
			lock (_lock)
			{
				_islocked = true;
			}
		}
	}

	/// <summary>
	/// Every *Imp member runs with _lock held except WaitForExitImp.
	/// </summary>
	abstract public class ChildProcessBase : IDisposable
	{
		ChildProcessState _state = ChildProcessState.Init;
		object _lock = new object();
		ChildProcessStartInfo _startinfo = new ChildProcessStartInfo();

		/// <summary>
		/// Disposed is tested first, so any call after Dispose throws ObjectDisposedException;
		/// otherwise the current state must be one of states, or the exception lists them.
		/// </summary>
		void _CheckState(params ChildProcessState[] states)
		{
			if (_state == ChildProcessState.Disposed)
				throw new ObjectDisposedException("Attempted to manipulate disposed ChildProcess");

			foreach (var s in states)
				if (_state == s)
					return;

			throw new ChildProcessInvalidStateException(states, _state);
		}

		public ChildProcessStartInfo StartInfo
		{
			get
			{
				return _startinfo;
			}

			set
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Init);
					_startinfo = value;
				}
			}
		}

		/// <summary>
		/// State becomes Running and StartInfo is locked before resolution; a name that resolves to
		/// null makes File.Exists false and gives the doesn't-exist ArgumentException.
		/// </summary>
		public void Start()
		{
			lock (_lock)
			{
				if (StartInfo.FileName == null)
					throw new ArgumentException("ChildProcess.StartInfo.FileName must be set");

				_CheckState(ChildProcessState.Init);
				_state = ChildProcessState.Running;
				_startinfo.Lock();

				var resolvedpath = ResolveImp(StartInfo.FileName);			

				if (!File.Exists(resolvedpath))
					throw new ArgumentException("Executable '" + StartInfo.FileName + "' doesn't exist");
					
				StartImp(resolvedpath);
			}
		}

		/// <summary>
		/// Terminate and Kill both accept Running or Done and set Done first, so a repeated call
		/// repeats the kill; DotNetChildProcess implements both with Process.Kill.
		/// </summary>
		public void Terminate()
		{
			lock (_lock)
			{
				_CheckState(ChildProcessState.Running, ChildProcessState.Done);
				_state = ChildProcessState.Done;
				TerminateImp();
			}
		}

		public void Kill()
		{
			lock (_lock)
			{
				_CheckState(ChildProcessState.Running, ChildProcessState.Done);
				_state = ChildProcessState.Done;
				KillImp();
			}
		}

		abstract protected void WaitForExitImp();
		abstract protected void StartImp(string binarypath);
		abstract protected string ResolveImp(string path);
		abstract protected void KillImp();
		abstract protected void TerminateImp();
		abstract protected void DisposeImp();

		abstract protected Stream StandardOutputImp { get; }
		abstract protected Stream StandardInputImp { get; }
		abstract protected Stream StandardErrorImp { get; }
		abstract protected int ExitCodeImp { get; }
		abstract protected bool HasExitedImp { get; }

		public Stream StandardInput
		{
			get
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Running);
					if (!StartInfo.RedirectStandardInput)
						throw new InvalidOperationException("Standard Input was not redirected for this ChildProcess");

					return StandardInputImp;
				}
			}
		}

		public Stream StandardError
		{
			get
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Running);
					if (!StartInfo.RedirectStandardError)
						throw new InvalidOperationException("Standard Error was not redirected for this ChildProcess");

					return StandardErrorImp;
				}
			}
		}

		public Stream StandardOutput
		{
			get
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Running);
					if (!StartInfo.RedirectStandardOutput)
						throw new InvalidOperationException("Standard Output was not redirected for this ChildProcess");

					return StandardOutputImp;
				}
			}
		}

		/// <summary>
		/// Init answers false without touching the process; the first true seen while Running moves
		/// the state to Done, which ExitCode requires.
		/// </summary>
		public bool HasExited
		{
			get
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Running, ChildProcessState.Init, ChildProcessState.Done);

					if (_state == ChildProcessState.Init)
						return false;

					bool exited = HasExitedImp;

					if (exited == true && _state == ChildProcessState.Running)
					{
						_state = ChildProcessState.Done;
					}

					return exited;
				}
			}
		}

		public int ExitCode
		{
			get
			{
				lock (_lock)
				{
					_CheckState(ChildProcessState.Done);
					return ExitCodeImp;
				}
			}
		}

		/// <summary>
		/// A second call returns at once; DisposeImp runs from any other state, including Init.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				if (_state == ChildProcessState.Disposed)
					return;

				DisposeImp();
				_state = ChildProcessState.Disposed;
			}
		}

		/// <summary>
		/// The lock is dropped during WaitForExitImp so other threads can Kill or poll while this
		/// one blocks; afterwards only Running becomes Done, leaving a Done or Disposed set
		/// meanwhile untouched.
		/// </summary>
		public void WaitForExit()
		{
			bool alreadydone;

			lock (_lock)
			{
				_CheckState(ChildProcessState.Done, ChildProcessState.Running);
				alreadydone = (_state == ChildProcessState.Done);
			}

			// if we are already in the done state, don't drop the lock and waste time
			if (alreadydone)
				return;

			WaitForExitImp();

			lock (_lock)
			{
				if (_state == ChildProcessState.Running)
					_state = ChildProcessState.Done;
			}
		}
	}

	public class DotNetChildProcess : ChildProcessBase
	{
		IDisposable _reaper;
		object _reaperlock = new object();

		/// <summary>
		/// Tries the name as given (relative to the current directory), then each PATH entry in
		/// order; e.g. "tool" with PATH "/opt/bin:/usr/bin" on Unix tries ./tool, /opt/bin/tool,
		/// /usr/bin/tool and returns the first existing full path, or null.
		/// </summary>
		protected override string ResolveImp(string filename)
		{
			var fi = new FileInfo(filename);
			if (fi.Exists)
				return fi.FullName;

			var pathseplist = new List<string>();
			var envpath = Environment.GetEnvironmentVariable("PATH");
			if (envpath != null)
			{
				foreach (var f in envpath.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
					pathseplist.Add(f);
			}

			foreach (var path in pathseplist)
			{
				var fi1 = new FileInfo(Path.Combine(path, filename));
				if (fi1.Exists)
					return fi1.FullName;
			}

			return null;
		}

		Process _p;

		protected override void StartImp(string filename)
		{
			_p = new Process();
			_p.StartInfo.FileName = filename;
			if (StartInfo.Arguments != null)
				_p.StartInfo.Arguments = StartInfo.Arguments;
			if (StartInfo.WorkingDirectory != null)
				_p.StartInfo.WorkingDirectory = StartInfo.WorkingDirectory;

			_p.StartInfo.CreateNoWindow = true; // (barely matters on unix)
			_p.StartInfo.UseShellExecute = false; // required for redirection
			_p.StartInfo.RedirectStandardError = StartInfo.RedirectStandardError;
			_p.StartInfo.RedirectStandardInput = StartInfo.RedirectStandardInput;
			_p.StartInfo.RedirectStandardOutput = StartInfo.RedirectStandardOutput;

			_p.Start();

			lock (_reaperlock)
			{
				// The static reaper is read at launch, so changing ChildProcess.ProcessReaper
				// later doesn't affect a running child.
				if (StartInfo.EnableProcessReaper)
				{
					if (ChildProcess.ProcessReaper != null)
					{
						_reaper = ChildProcess.ProcessReaper.ReapProcess(Process.GetCurrentProcess().Id, _p.Id);
					}
					else
					{
						Log.WriteError("Warning: process reaping was requested but no process reaper is configured");
					}
				}
			}
		}

		/// <summary>
		/// Wait errors are swallowed so the reaper handle is still released.
		/// </summary>
		protected override void WaitForExitImp()
		{
			var p = _p;

			if (p != null)
			{
				try
				{
					p.WaitForExit();
				}
				catch
				{
				}
			}

			_KillReaper();
		}

		protected override bool HasExitedImp
		{
			get
			{
				return _p.HasExited;
			}
		}

		protected override void TerminateImp()
		{
			try
			{
				_p.Kill();
			}
			catch
			{
			}

			_KillReaper();
		}

		protected override void KillImp()
		{
			try
			{
				_p.Kill();
			}
			catch
			{
			}

			_KillReaper();
		}


		protected override Stream StandardOutputImp
		{
			get
			{
				return _p.StandardOutput.BaseStream;
			}
		}

		protected override Stream StandardInputImp
		{
			get
			{
				return _p.StandardInput.BaseStream;
			}
		}

		protected override Stream StandardErrorImp
		{
			get
			{
				return _p.StandardError.BaseStream;
			}
		}

		protected override int ExitCodeImp
		{
			get
			{
				return _p.ExitCode;
			}
		}

		/// <summary>
		/// Kills before disposing, so disposing a running ChildProcess ends the child; the final
		/// _KillReaper then finds _reaper already null.
		/// </summary>
		protected override void DisposeImp()
		{
			if (_p != null)
			{
				KillImp();
				try
				{
					_p.Dispose();
				}
				catch
				{
				}
			}

			_KillReaper();
		}

		/// <summary>
		/// Nulling _reaper under _reaperlock makes repeated calls from wait, kill and dispose
		/// release the handle at most once; reaper errors are swallowed.
		/// </summary>
		void _KillReaper()
		{
			lock (_reaperlock)
			{
				if (_reaper != null)
				{
					try
					{
						_reaper.Dispose();
					}
					catch
					{
					}
					_reaper = null;
				}
			}
		}
	}

	public class ChildProcess : IDisposable
	{
		private readonly ChildProcessBase _imp;

		/// <summary>
		/// Null while a child requests reaping only logs a warning.
		/// </summary>
		public static IProcessReaper ProcessReaper { get; set; }
		public static bool UseUnixChildProcess { get; set; }

		public ChildProcess()
		{
			_imp = new DotNetChildProcess();
		}

		public void Start()
		{
			_imp.Start();
		}

		public void Terminate()
		{
			_imp.Terminate();
		}

		public void Kill()
		{
			_imp.Kill();
		}

		public void Dispose()
		{
			_imp.Dispose();
		}

		public void WaitForExit()
		{
			_imp.WaitForExit();
		}

		public ChildProcessStartInfo StartInfo
		{
			get
			{
				return _imp.StartInfo;
			}

			set
			{
				_imp.StartInfo = value;
			}
		}

		public Stream StandardInput
		{
			get
			{
				return _imp.StandardInput;
			}
		}

		public Stream StandardError
		{
			get
			{
				return _imp.StandardError;
			}
		}

		public Stream StandardOutput
		{
			get
			{
				return _imp.StandardOutput;
			}
		}

		public bool HasExited
		{
			get
			{
				return _imp.HasExited;
			}
		}

		public int ExitCode
		{
			get
			{
				return _imp.ExitCode;
			}
		}
	}
}
