using Mono.Unix;
using Mono.Unix.Native;

namespace Base
{
	/// <summary>
	/// Thin wrappers over Mono.Unix.Native, so these only work where the Mono.Unix native library
	/// is available.
	/// </summary>
	public static class Unix
	{
		public const Errno EAGAIN = Errno.EAGAIN;

		public static uint getuid()
		{
			return Syscall.getuid();
		}

		public static int getpid()
		{
			return Syscall.getpid();
		}

		public static Passwd getpwuid(uint uid)
		{
			return Syscall.getpwuid(uid);
		}

		/// <summary>
		/// Returns a descriptor, or -1 on failure, with the cause read through GetLastError.
		/// </summary>
		public static int open(string pathname, OpenFlags flags, FilePermissions mode)
		{
			return Syscall.open(pathname, flags, mode);
		}

		public static int close(int fd)
		{
			return Syscall.close(fd);
		}

		/// <summary>
		/// Only the Flock overload is exposed, for record locking.
		/// </summary>
		public static int fcntl(int fd, FcntlCommand cmd, ref Flock flock)
		{
			return Syscall.fcntl(fd, cmd, ref flock);
		}

		// only valid immediately after syscall with negative return value
		// minor race here if another thread do another syscall
		public static Errno GetLastError()
		{
			return Stdlib.GetLastError();
		}

		public static string ReadLink(string path)
		{
			return UnixPath.ReadLink(path);
		}
	}
}
