/*
 * Keeps INI-style settings in memory as an ordered list of IniSection objects, each holding an
 * ordered list of IniKeyValue pairs, and moves them to and from files, streams and strings.
 * Loading clears the current content, then reads each trimmed line: a bracketed line sets the
 * current section, and a line with '=' after at least one character goes through NewSection, which
 * finds or creates the section and sets the key. Other lines are skipped. Saving writes sections
 * and keys back in insertion order, with a blank line after each section. Section and key lookups
 * use culture-aware, case-insensitive matching, and the typed readers fall back to a default
 * supplied by the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Ini
{
	/// <summary>
	/// Mutable pair; IniSection.Set overwrites Value in place when the key already exists.
	/// </summary>
	public class IniKeyValue
	{
		public IniKeyValue(string Key, string Value)
		{
			this.Key = Key;
			this.Value = Value;
		}

		public string Key;

		public string Value;
	}

	/// <summary>
	/// Every lookup here is a linear scan of KeyValueList that matches keys case-insensitively
	/// under the current culture, so "Port" and "port" address the same entry.
	/// </summary>
	public class IniSection
	{
		public IniSection(string Section)
		{
			this.Section = Section;
			this.KeyValueList = new ArrayList();
		}

		/// <summary>
		/// Updates the first matching entry in place, keeping its position and its original key
		/// spelling; otherwise appends a new pair at the end.
		/// </summary>
		public void Set(string Key, string Value)
		{
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				if (iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase))
				{
					iniKeyValue.Value = Value;
					return;
				}
			}
			this.KeyValueList.Add(new IniKeyValue(Key, Value));
		}

		/// <summary>
		/// A missing key gives an empty string, which cannot be told apart from a stored empty
		/// value; KeyExists makes that distinction.
		/// </summary>
		public string GetValue(string Key)
		{
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				if (iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase))
				{
					return iniKeyValue.Value;
				}
			}
			return "";
		}

		public bool KeyExists(string Key)
		{
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				if (iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returning right after Remove matters, because the ArrayList enumerator throws on its
		/// next step once the list has changed.
		/// </summary>
		public bool RemoveKey(string Key)
		{
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				if (iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase))
				{
					this.KeyValueList.Remove(iniKeyValue);
					return true;
				}
			}
			return false;
		}

		public void Clear()
		{
			this.KeyValueList.Clear();
		}

		/// <summary>
		/// The caller's list is cleared first, then filled with the keys in stored order.
		/// </summary>
		public void ReadKeys(ref List<string> Keys)
		{
			Keys.Clear();
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				Keys.Add(iniKeyValue.Key);
			}
		}

		public void ReadValues(ref List<string> Values)
		{
			Values.Clear();
			foreach (IniKeyValue iniKeyValue in this.KeyValueList)
			{
				Values.Add(iniKeyValue.Value);
			}
		}

		public string Section;

		/// <summary>
		/// Holds IniKeyValue objects only; the loops in this file cast each entry to IniKeyValue.
		/// </summary>
		public ArrayList KeyValueList;
	}

	public class IniFile
	{
		public IniFile()
		{
			this.Sections = new ArrayList();
		}

		/// <summary>
		/// Loads at once; a missing file leaves Sections empty without an error, because the false
		/// from LoadFromFile is ignored here.
		/// </summary>
		public IniFile(string sFileName)
		{
			this.Sections = new ArrayList();
			this.FileName = sFileName;
			this.LoadFromFile(this.FileName);
		}

		/// <summary>
		/// Used for every write: finds the section by case-insensitive name and sets the key there,
		/// and creates and appends a section only when none matches.
		/// </summary>
		private void NewSection(string Section, string Key, string Value)
		{
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					iniSection.Set(Key, Value);
					return;
				}
			}
			IniSection newSection = new IniSection(Section);
			newSection.Set(Key, Value);
			this.Sections.Add(newSection);
		}

		/// <summary>
		/// Stops at the first section whose name matches and which contains the key. Value is left
		/// untouched when nothing is found, which is how ReadString keeps its default.
		/// </summary>
		private bool ReadValue(string Section, string Key, ref string Value)
		{
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase) && iniSection.KeyExists(Key))
				{
					Value = iniSection.GetValue(Key);
					return true;
				}
			}
			return false;
		}

		private string[] IntReadSections()
		{
			string[] sections = new string[this.Sections.Count];
			int index = 0;
			foreach (IniSection iniSection in this.Sections)
			{
				sections[index++] = iniSection.Section;
			}
			return sections;
		}

		/// <summary>
		/// Removes only the first matching section; the index loop avoids enumerating the list
		/// while removing from it.
		/// </summary>
		public bool EraseSection(string SectionName)
		{
			int index = 0;
			while (index < this.Sections.Count)
			{
				if (((IniSection)this.Sections[index]).Section.Equals(SectionName, StringComparison.CurrentCultureIgnoreCase))
				{
					this.Sections.RemoveAt(index);
					return true;
				}
				index++;
			}
			return false;
		}

		public void ReadSections(ref List<string> Sections)
		{
			Sections.Clear();
			foreach (IniSection iniSection in this.Sections)
			{
				Sections.Add(iniSection.Section);
			}
		}

		/// <summary>
		/// When no section matches, this returns false and leaves Keys empty.
		/// </summary>
		public bool ReadKeys(string Section, ref List<string> Keys)
		{
			Keys.Clear();
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					iniSection.ReadKeys(ref Keys);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Array form used by Append; an unknown section gives an empty array.
		/// </summary>
		private string[] ReadKeys(string Section)
		{
			List<string> list = new List<string>();
			this.ReadKeys(Section, ref list);
			return list.ToArray();
		}

		public bool ReadValues(string Section, ref List<string> Values)
		{
			Values.Clear();
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					iniSection.ReadValues(ref Values);
					return true;
				}
			}
			return false;
		}

		public bool KeyExists(string Section, string Key)
		{
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					return iniSection.KeyExists(Key);
				}
			}
			return false;
		}

		public bool RemoveKey(string Section, string Key)
		{
			foreach (IniSection iniSection in this.Sections)
			{
				if (iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					return iniSection.RemoveKey(Key);
				}
			}
			return false;
		}

		public void Clear()
		{
			this.Sections.Clear();
		}

		/// <summary>
		/// Returns false and keeps the current content when the file does not exist.
		/// </summary>
		public bool LoadFromFile(string FileName)
		{
			bool result;
			if (!File.Exists(FileName))
			{
				result = false;
			}
			else
			{
				TextReader textReader = null;
				try
				{
					string section = "";
					string text = null;
					// FileShare.Read lets other readers open the file while it is parsed.
					FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					// Uses Encoding.Default, whereas LoadFromStream, SaveToStream and Text use
					// UTF-8.
					textReader = new StreamReader(fileStream, Encoding.Default);
					// Clearing comes after the file has opened, so a failure to open keeps the old
					// content.
					this.Clear();
					do
					{
						text = textReader.ReadLine();
						if (text != null)
						{
							text = text.Trim();
							if (text.Length > 0)
							{
								// A bracketed line switches the current section, and "[ name ]"
								// becomes "name". Entries before any header are stored under the
								// initial empty section name.
								if (text[0] == '[' && text[text.Length - 1] == ']')
								{
									section = text.Substring(1, text.Length - 2).Trim();
								}
								else
								{
									int separator = text.IndexOf('=');
									// At least one character must come before '=', so "=x" is
									// skipped. Only the whole line was trimmed, so "a = 1" gives
									// key "a " and value " 1".
									if (separator > 0)
									{
										string key = text.Substring(0, separator);
										// Splits at the first '=', so "a=b=c" gives key "a" and
										// value "b=c".
										string value = text.Substring(separator + 1, text.Length - separator - 1);
										this.NewSection(section, key, value);
									}
								}
							}
						}
					}
					while (text != null);
					result = true;
				}
				catch (IOException ex)
				{
					// The error is shown in a message box and reported as false; by then the
					// content may be cleared and partly loaded.
					MessageBox.Show(ex.ToString());
					result = false;
				}
				finally
				{
					if (textReader != null)
						textReader.Close();
				}
			}
			return result;
		}

		public bool SaveToFile(string FileName)
		{
			try
			{
				// FileMode.Create creates or truncates the file; FileShare.None blocks other
				// access while writing.
				using (FileStream fileStream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					// Closing the writer before the using block ends flushes its buffer to the
					// file.
					StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Default);
					foreach (IniSection iniSection in this.Sections)
					{
						streamWriter.WriteLine("[" + iniSection.Section + "]");
						foreach (IniKeyValue iniKeyValue in iniSection.KeyValueList)
						{
							streamWriter.WriteLine(iniKeyValue.Key + "=" + iniKeyValue.Value);
						}
						streamWriter.WriteLine("");
					}
					streamWriter.Close();
					streamWriter = null;
				}
				return true;
			}
			catch (IOException ex)
			{
				MessageBox.Show(ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Rewinds to position 0 before reading, so the stream must be seekable, and it replaces
		/// all current content.
		/// </summary>
		public bool LoadFromStream(ref Stream stream)
		{
			bool result;
			if (stream == null)
			{
				result = false;
			}
			else
			{
				if (stream != null)
				{
					stream.Position = 0L;
				}
				try
				{
					TextReader textReader = null;
					string section = "";
					string text = null;
					textReader = new StreamReader(stream, Encoding.UTF8);
					this.Clear();
					do
					{
						text = textReader.ReadLine();
						if (text != null)
						{
							text = text.Trim();
							if (text.Length > 0)
							{
								if (text[0] == '[' && text[text.Length - 1] == ']')
								{
									section = text.Substring(1, text.Length - 2).Trim();
								}
								else
								{
									int separator = text.IndexOf('=');
									if (separator > 0)
									{
										string key = text.Substring(0, separator);
										string value = text.Substring(separator + 1, text.Length - separator - 1);
										this.NewSection(section, key, value);
									}
								}
							}
						}
					}
					while (text != null);
					// Closing the reader also closes the caller's stream, so it cannot be used
					// afterwards.
					textReader.Close();
					textReader = null;
					result = true;
				}
				catch (IOException ex)
				{
					MessageBox.Show(ex.ToString());
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the same layout as SaveToFile in UTF-8, starting at the stream's current
		/// position. The writer is only flushed, not closed, and the stream is rewound to 0 so the
		/// Text getter can read it back.
		/// </summary>
		public bool SaveToStream(ref Stream stream)
		{
			bool result;
			if (stream == null)
			{
				result = false;
			}
			else
			{
				try
				{
					StreamWriter streamWriter = new StreamWriter(stream, Encoding.UTF8);
					foreach (IniSection iniSection in this.Sections)
					{
						streamWriter.WriteLine("[" + iniSection.Section + "]");
						foreach (IniKeyValue iniKeyValue in iniSection.KeyValueList)
						{
							streamWriter.WriteLine(iniKeyValue.Key + "=" + iniKeyValue.Value);
						}
						streamWriter.WriteLine("");
					}
					streamWriter.Flush();
					if (stream != null)
					{
						stream.Position = 0L;
					}
					result = true;
				}
				catch (IOException ex)
				{
					MessageBox.Show(ex.ToString());
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// DefaultValue is passed by ref to ReadValue and comes back unchanged when the section or
		/// key is missing.
		/// </summary>
		public string ReadString(string Section, string Key, string DefaultValue)
		{
			this.ReadValue(Section, Key, ref DefaultValue);
			return DefaultValue;
		}

		public void WriteString(string Section, string Key, string Value)
		{
			this.NewSection(Section, Key, Value);
		}

		/// <summary>
		/// Any failure of Convert.ToInt32, such as "12a", an empty value or a number beyond int
		/// range, gives DefaultValue.
		/// </summary>
		public int ReadInteger(string Section, string Key, int DefaultValue)
		{
			string text = "";
			bool found = this.ReadValue(Section, Key, ref text);
			int result;
			if (found)
			{
				try
				{
					result = Convert.ToInt32(text);
				}
				catch
				{
					result = DefaultValue;
				}
			}
			else
			{
				result = DefaultValue;
			}
			return result;
		}

		public void WriteInteger(string Section, string Key, int Value)
		{
			this.NewSection(Section, Key, Value.ToString());
		}

		/// <summary>
		/// Values are stored as integers: any non-zero number reads as true and "0" as false, while
		/// text such as "true" fails to parse and gives DefaultValue.
		/// </summary>
		public bool ReadBool(string Section, string Key, bool DefaultValue)
		{
			string text = "";
			bool found = this.ReadValue(Section, Key, ref text);
			bool result;
			if (found)
			{
				try
				{
					result = Convert.ToInt32(text) != 0;
				}
				catch
				{
					result = DefaultValue;
				}
			}
			else
			{
				result = DefaultValue;
			}
			return result;
		}

		public void WriteBool(string Section, string Key, bool Value)
		{
			// Writes "1" or "0", the form ReadBool parses.
			this.NewSection(Section, Key, Convert.ToInt32(Value).ToString());
		}

		public string[] GetSections()
		{
			return this.IntReadSections();
		}

		public bool SectionExists(string Section)
		{
			foreach (string section in this.GetSections())
			{
				if (section.Equals(Section, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Round-trips through an in-memory UTF-8 stream: the getter relies on SaveToStream
		/// rewinding so ReadToEnd sees everything, and the setter replaces all content through
		/// LoadFromStream.
		/// </summary>
		public string Text
		{
			get
			{
				Stream stream = new MemoryStream();
				this.SaveToStream(ref stream);
				StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
				return streamReader.ReadToEnd();
			}
			set
			{
				byte[] bytes = Encoding.UTF8.GetBytes(value);
				Stream stream = new MemoryStream(bytes);
				this.LoadFromStream(ref stream);
			}
		}

		/// <summary>
		/// Parses IniText into a temporary IniFile and then merges it; errors are shown in a
		/// message box rather than thrown.
		/// </summary>
		public void Append(string IniText, bool Overwrite)
		{
			IniFile iniFile = new IniFile();
			try
			{
				iniFile.Text = IniText;
				this.Append(ref iniFile, Overwrite);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ini File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// Copies every key of every section, creating sections as needed. With Overwrite false,
		/// existing keys keep their values: merging "[A] x=2" into "[a] x=1" keeps x=1, because
		/// names match case-insensitively.
		/// </summary>
		public void Append(ref IniFile iniFile, bool Overwrite)
		{
			try
			{
				foreach (string section in iniFile.GetSections())
				{
					foreach (string key in iniFile.ReadKeys(section))
					{
						if (Overwrite)
						{
							this.WriteString(section, key, iniFile.ReadString(section, key, ""));
						}
						else
						{
							if (!this.KeyExists(section, key))
							{
								this.WriteString(section, key, iniFile.ReadString(section, key, ""));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ini File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		/// <summary>
		/// Set only by the path constructor; LoadFromFile and SaveToFile take their own path and do
		/// not read it.
		/// </summary>
		public string FileName = "";

		private ArrayList Sections;
	}
}
