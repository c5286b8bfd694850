using Mono.Unix;
using Mono.Unix.Native;

namespace Base
{
	public static class Unix
	{
		public const Errno EAGAIN = (Errno)11;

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
			Passwd pwentry = Syscall.getpwuid(uid);
			return pwentry;
		}

		public static int open(string pathname, OpenFlags flags, FilePermissions mode)
		{
			var r = Syscall.open(pathname, flags, mode);
			return r;
		}

		public static int close(int fd)
		{
			var r = Syscall.close(fd);
			return r;
		}

		public static int fcntl(int fd, FcntlCommand cmd, ref Flock flock)
		{
			var r = Syscall.fcntl(fd, cmd, ref flock);
			return r;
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
