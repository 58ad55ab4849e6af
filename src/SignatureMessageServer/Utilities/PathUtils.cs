/*
 * Path and file helpers: appending a trailing separator, formatting a file's size, and taking the
 * directory part of a backslash path.
 */
using System;
using System.IO;

internal class PathUtils
{
	public static string AppendTrailingSeparator(string path)
	{
		// A path starting with '/' gets '/' appended, and any other path gets '\'. An empty or
		// blank path comes back empty.
		path = path.Trim();
		if (path.Length > 0)
		{
			if (path[0] == '/')
			{
				if (path[path.Length - 1] != '/')
				{
					path += "/";
				}
			}
			else
			{
				if (path[path.Length - 1] != '\\')
				{
					path += "\\";
				}
			}
		}
		return path;
	}

	public static string FormatFileSize(string fileName)
	{
		string[] units = new string[]
		{
			"b",
			"Kb",
			"Mb",
			"Gb"
		};
		double size = 0.0;
		if (File.Exists(fileName))
		{
			size = new FileInfo(fileName).Length;
		}
		int unit = 0;
		// Divides by 1024 up to Gb, so 1536 bytes gives "1.5 Kb", and a missing file gives "0 b".
		while (size >= 1024.0 && unit + 1 < units.Length)
		{
			unit++;
			size /= 1024.0;
		}
		return string.Format("{0:0.##} {1}", size, units[unit]);
	}

	public static string GetDirectoryPart(string path)
	{
		// One trailing '\' is dropped first, so "C:\dir\sub\" gives "C:\dir\", and a path with no
		// backslash gives an empty string.
		if (path.Length > 0)
		{
			if (path[path.Length - 1] == '\\')
			{
				path = path.Remove(path.Length - 1, 1);
			}
			int index = path.Length - 1;
			while (index >= 0)
			{
				if (path[index] == '\\')
				{
					return path.Substring(0, index + 1);
				}
				index--;
			}
		}
		return "";
	}
}
