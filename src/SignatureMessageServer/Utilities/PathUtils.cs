using System;
using System.IO;

internal class PathUtils
{
	public static string AppendTrailingSeparator(string e)
	{
		e = e.Trim();
		if (e.Length > 0)
		{
			bool flag = e[0] == '/';
			if (flag)
			{
				bool flag2 = e[e.Length - 1] != '/';
				if (flag2)
				{
					e += "/";
				}
			}
			else
			{
				bool flag3 = e[e.Length - 1] != '\\';
				if (flag3)
				{
					e += "\\";
				}
			}
		}
		return e;
	}

	public static string FormatFileSize(string e)
	{
		string[] array = new string[]
		{
			"b",
			"Kb",
			"Mb",
			"Gb"
		};
		double num = 0.0;
		bool flag = File.Exists(e);
		if (flag)
		{
			num = (double)new FileInfo(e).Length;
		}
		int num2 = 0;
		while (num >= 1024.0 && num2 + 1 < array.Length)
		{
			num2++;
			num /= 1024.0;
		}
		return string.Format("{0:0.##} {1}", num, array[num2]);
	}

	public static string GetDirectoryPart(string e)
	{
		if (e.Length > 0)
		{
			bool flag = e[e.Length - 1] == '\\';
			if (flag)
			{
				e = e.Remove(e.Length - 1, 1);
			}
			int num = e.Length - 1;
			while (num >= 0)
			{
				bool flag2 = e[num] == '\\';
				if (flag2)
				{
					return e.Substring(0, num + 1);
				}
				num--;
			}
		}
		return "";
	}
}
