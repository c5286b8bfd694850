/*
 * Path helpers that split names on both '/' and '\\' by hand, whatever the platform. The info
 * getters and NormalizeLongPath pass paths through unchanged.
 */
using System;
using System.IO;
using System.Security;
using System.Linq;

namespace Base.IO
{
	[SecuritySafeCritical]
	public static class LongPath
	{
		/// <summary>
		/// Checks file-name characters on the last segment and path characters on the whole string;
		/// e.g. an embedded NUL fails.
		/// </summary>
		public static bool IsValid(string path)
		{
			// check for disallowed path characters
			var filename = LongPath.GetFileName(path);

			{
				var badchars = System.IO.Path.GetInvalidFileNameChars();
				for (int idx = 0; idx < filename.Length; ++idx)
				{
					var c = filename[idx];
					if (badchars.Contains(c))
						return false;
				}
			}

			{
				var badchars = System.IO.Path.GetInvalidPathChars();
				filename = path;
				for (int idx = 0; idx < filename.Length; ++idx)
				{
					var c = filename[idx];
					if (badchars.Contains(c))
						return false;
				}
			}

			return true;
		}

		public static string GetFileName(string fn)
		{
			// '/' is searched first: "a\\b/c" gives "c", but "a/b\\c" gives "b\\c".
			int idx = fn.LastIndexOf('/');
			if (idx >= 0)
				return fn.Substring(idx + 1);

			int idx2 = fn.LastIndexOf('\\');
			if (idx2 >= 0)
				return fn.Substring(idx2 + 1);

			return fn;
		}

		public static string GetDirectoryName(string fn)
		{
			int idx = fn.LastIndexOf('/');
			if (idx >= 0)
				return fn.Substring(0, idx);

			int idx2 = fn.LastIndexOf('\\');
			if (idx2 >= 0)
				return fn.Substring(0, idx2);

			// No separator gives "".
			return "";
		}

		public static string GetFileNameWithoutExtension(string fn)
		{
			fn = GetFileName(fn);

			// ".cfg" gives "".
			int idx = fn.LastIndexOf('.');
			if (idx >= 0)
				return fn.Substring(0, idx);

			return fn;
		}

		public static string GetExtension(string fn)
		{
			if (fn == null)
				return null;

			fn = GetFileName(fn);
			int idx = fn.LastIndexOf('.');
			// "a.txt" gives ".txt" and "a." gives "".
			if (idx >= 0 && idx < fn.Length - 1)
				return fn.Substring(idx);

			return String.Empty;
		}

		public static string NormalizeLongPath(string path)
		{
			// we can't normalize these names :(
			return path;
		}

		public static DirectoryInfo GetDirectoryInfo(string path)
		{
			return new DirectoryInfo(path);
		}

		public static FileInfo GetFileInfo(string path)
		{
			return new FileInfo(path);
		}
	}
}
