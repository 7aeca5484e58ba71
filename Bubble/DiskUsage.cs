using System.Collections.Generic;
using System.IO;

/// <summary>
/// Sizes of the files under a folder, for bug reports.
/// </summary>
public class DiskUsage
{
	public class FileSize
	{
		public string path;
		public long size;
	}

	/// <summary>
	/// Adds the size of every file under path (and its subfolders when recursive) to sizes and
	/// gives their total; a missing folder adds nothing.
	/// </summary>
	public static void GetPathSummary(string path, List<FileSize> sizes, bool recursive, out long total)
	{
		total = 0;
		if (!Directory.Exists(path))
			return;

		var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
		foreach (var file in Directory.GetFiles(path, "*", option))
		{
			long size = new FileInfo(file).Length;
			sizes.Add(new FileSize { path = file, size = size });
			total += size;
		}
	}
}
