/*
 * Checks the Unix wrappers against .NET and the file system: process id and user name, taking a
 * write lock with fcntl, errno after a failed open, and reading a symbolic link's target.
 */
using System;
using System.IO;
using Mono.Unix.Native;
using Xunit;

namespace Base.Tests
{
	public class UnixTests
	{
		[Fact]
		public void ProcessAndUser()
		{
			Assert.Equal(Environment.ProcessId, Unix.getpid());
			Assert.Equal(Environment.UserName, Unix.getpwuid(Unix.getuid()).pw_name);
		}

		[Fact]
		public void FileLock()
		{
			var path = Path.GetTempFileName();
			try
			{
				var fd = Unix.open(path, OpenFlags.O_CREAT | OpenFlags.O_RDWR, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
				Assert.True(fd >= 0);

				// With l_start and l_len left at zero and SEEK_SET, the lock covers the whole
				// file.
				var flock = new Flock { l_type = LockType.F_WRLCK, l_whence = SeekFlags.SEEK_SET };
				Assert.Equal(0, Unix.fcntl(fd, FcntlCommand.F_SETLK, ref flock));
				Assert.Equal(0, Unix.close(fd));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void FailedCallSetsLastError()
		{
			// The random directory does not exist, so open returns -1 and sets ENOENT.
			var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing");
			Assert.Equal(-1, Unix.open(missing, OpenFlags.O_RDONLY, 0));
			Assert.Equal(Errno.ENOENT, Unix.GetLastError());
		}

		[Fact]
		public void ReadLinkGivesTarget()
		{
			var link = Path.Combine(Path.GetTempPath(), "link-" + Guid.NewGuid().ToString("N"));
			// The target need not exist; ReadLink returns the stored text unchanged.
			File.CreateSymbolicLink(link, "/some/target");
			try
			{
				Assert.Equal("/some/target", Unix.ReadLink(link));
			}
			finally
			{
				File.Delete(link);
			}
		}
	}
}
