/*
 * Tests LongPath's splitting of paths into file name, directory, base name and extension, and its
 * refusal of paths that contain NUL. Also runs LongPathDirectory's create, list, move and delete
 * on a uniquely named temporary tree, which is removed in finally.
 */
using System;
using System.IO;
using Base.IO;
using Xunit;

namespace Base.Tests
{
	public class LongPathTests
	{
		[Theory]
		[InlineData("/tmp/dir/file.txt", "file.txt", "/tmp/dir", "file", ".txt")]
		[InlineData("C:\\dir\\file.txt", "file.txt", "C:\\dir", "file", ".txt")]
		[InlineData("file.txt", "file.txt", "", "file", ".txt")]
		[InlineData("/tmp/file.", "file.", "/tmp", "file", "")]
		[InlineData("/tmp/dir.d/file", "file", "/tmp/dir.d", "file", "")]
		public void PathParts(string path, string name, string directory, string withoutextension, string extension)
		{
			Assert.Equal(name, LongPath.GetFileName(path));
			Assert.Equal(directory, LongPath.GetDirectoryName(path));
			Assert.Equal(withoutextension, LongPath.GetFileNameWithoutExtension(path));
			Assert.Equal(extension, LongPath.GetExtension(path));
		}

		[Fact]
		public void IsValidRefusesNul()
		{
			Assert.True(LongPath.IsValid("/tmp/dir/file.txt"));
			Assert.False(LongPath.IsValid("/tmp/dir/fi\0le.txt"));
		}

		[Fact]
		public void Directories()
		{
			var root = Path.Combine(Path.GetTempPath(), "longpath-" + Guid.NewGuid().ToString("N"));
			var a = Path.Combine(root, "a");
			var b = Path.Combine(a, "b");
			var moved = Path.Combine(root, "c");
			try
			{
				// Creating b also creates the missing parents root and a.
				LongPathDirectory.CreateDirectory(b);
				File.WriteAllText(Path.Combine(a, "f.txt"), "x");

				Assert.True(LongPathDirectory.Exists(b));
				Assert.True(LongPath.GetDirectoryInfo(b).Exists);
				Assert.Equal(1, LongPath.GetFileInfo(Path.Combine(a, "f.txt")).Length);
				Assert.Equal(new[] { b }, LongPathDirectory.GetDirectories(a));
				Assert.Equal(new[] { Path.Combine(a, "f.txt") }, LongPathDirectory.GetFiles(a));

				LongPathDirectory.Move(a, moved);
				Assert.False(LongPathDirectory.Exists(a));
				Assert.True(LongPathDirectory.Exists(Path.Combine(moved, "b")));

				// Deleting without recursion throws IOException on a non-empty directory; with
				// true the whole tree is removed.
				Assert.Throws<IOException>(() => LongPathDirectory.Delete(moved));
				LongPathDirectory.Delete(moved, true);
				Assert.False(LongPathDirectory.Exists(moved));
			}
			finally
			{
				// Cleanup uses System.IO directly, so it still runs if a LongPathDirectory call
				// failed part way.
				if (Directory.Exists(root))
					Directory.Delete(root, true);
			}
		}
	}
}
