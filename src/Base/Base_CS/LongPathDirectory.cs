/*
 * Thin wrappers that pass each call and its arguments straight to System.IO.Directory; IsDirectory
 * tests an attribute flag.
 */
using System;
using System.IO;
using System.Security;

namespace Base.IO
{
	[SecuritySafeCritical]
	public static class LongPathDirectory
	{
		public static Boolean Exists(String path)
		{
			return Directory.Exists(path);
		}

		public static String[] GetDirectories(String path)
		{
			return Directory.GetDirectories(path);
		}

		public static String[] GetFiles(String path)
		{
			return Directory.GetFiles(path);
		}

		public static void CreateDirectory(String path)
		{
			Directory.CreateDirectory(path);
		}

		public static void Move(String srcpath, String dstpath)
		{
			Directory.Move(srcpath, dstpath);
		}

		public static void Delete(String path, Boolean recursive)
		{
			Directory.Delete(path, recursive);
		}

		public static void Delete(String path)
		{
			Directory.Delete(path);
		}

		internal static Boolean IsDirectory(FileAttributes attributes)
		{
			// True whenever the Directory flag is set, whatever other flags accompany it.
			return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
		}
	}
}
