using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Ini
{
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

	public class IniSection
	{
		public IniSection(string Section)
		{
			this.Section = Section;
			this.KeyValueList = new ArrayList();
		}

		public void Set(string Key, string Value)
		{
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				bool flag = iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					iniKeyValue.Value = Value;
					return;
				}
			}
			this.KeyValueList.Add(new IniKeyValue(Key, Value));
		}

		public string GetValue(string Key)
		{
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				bool flag = iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					return iniKeyValue.Value;
				}
			}
			return "";
		}

		public bool KeyExists(string Key)
		{
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				bool flag = iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					return true;
				}
			}
			return false;
		}

		public bool RemoveKey(string Key)
		{
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				bool flag = iniKeyValue.Key.Equals(Key, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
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

		public void ReadKeys(ref List<string> Keys)
		{
			Keys.Clear();
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				Keys.Add(iniKeyValue.Key);
			}
		}

		public void ReadValues(ref List<string> Values)
		{
			Values.Clear();
			foreach (object obj in this.KeyValueList)
			{
				IniKeyValue iniKeyValue = (IniKeyValue)obj;
				Values.Add(iniKeyValue.Value);
			}
		}

		public string Section;

		public ArrayList KeyValueList;
	}

	public class IniFile
	{
		public IniFile()
		{
			this.Sections = new ArrayList();
		}

		public IniFile(string sFileName)
		{
			this.Sections = new ArrayList();
			this.FileName = sFileName;
			this.LoadFromFile(this.FileName);
		}

		private void NewSection(string Section, string Key, string Value)
		{
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					iniSection.Set(Key, Value);
					return;
				}
			}
			IniSection iniSection2 = new IniSection(Section);
			iniSection2.Set(Key, Value);
			this.Sections.Add(iniSection2);
		}

		private bool ReadValue(string Section, string Key, ref string Value)
		{
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase) && iniSection.KeyExists(Key);
				if (flag)
				{
					Value = iniSection.GetValue(Key);
					return true;
				}
			}
			return false;
		}

		private string[] IntReadSections()
		{
			string[] array = new string[this.Sections.Count];
			string[] array2 = array;
			int num = 0;
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				array2[num++] = iniSection.Section;
			}
			return array2;
		}

		public bool EraseSection(string SectionName)
		{
			int num = 0;
			while (num < this.Sections.Count)
			{
				bool flag = ((IniSection)this.Sections[num]).Section.Equals(SectionName, StringComparison.CurrentCultureIgnoreCase);
				bool flag2 = flag;
				if (flag2)
				{
					this.Sections.RemoveAt(num);
					return true;
				}
				num++;
			}
			return false;
		}

		public void ReadSections(ref List<string> Sections)
		{
			Sections.Clear();
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				Sections.Add(iniSection.Section);
			}
		}

		public bool ReadKeys(string Section, ref List<string> Keys)
		{
			Keys.Clear();
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					iniSection.ReadKeys(ref Keys);
					return true;
				}
			}
			return false;
		}

		private string[] ReadKeys(string Section)
		{
			List<string> list = new List<string>();
			this.ReadKeys(Section, ref list);
			return list.ToArray();
		}

		public bool ReadValues(string Section, ref List<string> Values)
		{
			Values.Clear();
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					iniSection.ReadValues(ref Values);
					return true;
				}
			}
			return false;
		}

		public bool KeyExists(string Section, string Key)
		{
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
				{
					return iniSection.KeyExists(Key);
				}
			}
			return false;
		}

		public bool RemoveKey(string Section, string Key)
		{
			foreach (object obj in this.Sections)
			{
				IniSection iniSection = (IniSection)obj;
				bool flag = iniSection.Section.Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				if (flag)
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

		public bool LoadFromFile(string FileName)
		{
			bool flag = !File.Exists(FileName);
			bool flag2 = flag;
			bool result;
			if (flag2)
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
					FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					textReader = new StreamReader(fileStream, Encoding.Default);
					this.Clear();
					do
					{
						text = textReader.ReadLine();
						bool flag3 = text != null;
						if (flag3)
						{
							text = text.Trim();
							bool flag4 = text.Length > 0;
							if (flag4)
							{
								bool flag5 = text[0] == '[' && text[text.Length - 1] == ']';
								if (flag5)
								{
									section = text.Substring(1, text.Length - 2).Trim();
								}
								else
								{
									int num = text.IndexOf('=');
									bool flag6 = num > 0;
									if (flag6)
									{
										string text2 = text.Substring(0, num);
										string text3 = text.Substring(num + 1, text.Length - num - 1);
										this.NewSection(section, text2, text3);
									}
								}
							}
						}
					}
					while (text != null);
					textReader.Close();
					textReader = null;
					result = true;
				}
				catch (IOException ex)
				{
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
				using (FileStream fileStream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Default);
					foreach (object obj in this.Sections)
					{
						IniSection iniSection = (IniSection)obj;
						streamWriter.WriteLine("[" + iniSection.Section + "]");
						foreach (object obj2 in iniSection.KeyValueList)
						{
							IniKeyValue iniKeyValue = (IniKeyValue)obj2;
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

		public bool LoadFromStream(ref Stream stream)
		{
			bool flag = stream == null;
			bool flag2 = flag;
			bool result;
			if (flag2)
			{
				result = false;
			}
			else
			{
				bool flag3 = stream != null;
				if (flag3)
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
						bool flag4 = text != null;
						if (flag4)
						{
							text = text.Trim();
							bool flag5 = text.Length > 0;
							if (flag5)
							{
								bool flag6 = text[0] == '[' && text[text.Length - 1] == ']';
								if (flag6)
								{
									section = text.Substring(1, text.Length - 2).Trim();
								}
								else
								{
									int num = text.IndexOf('=');
									bool flag7 = num > 0;
									if (flag7)
									{
										string text2 = text.Substring(0, num);
										string text3 = text.Substring(num + 1, text.Length - num - 1);
										this.NewSection(section, text2, text3);
									}
								}
							}
						}
					}
					while (text != null);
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

		public bool SaveToStream(ref Stream stream)
		{
			bool flag = stream == null;
			bool flag2 = flag;
			bool result;
			if (flag2)
			{
				result = false;
			}
			else
			{
				try
				{
					StreamWriter streamWriter = new StreamWriter(stream, Encoding.UTF8);
					for (;;)
					{
						foreach (object obj in this.Sections)
						{
							IniSection iniSection = (IniSection)obj;
							streamWriter.WriteLine("[" + iniSection.Section + "]");
							foreach (object obj2 in iniSection.KeyValueList)
							{
								IniKeyValue iniKeyValue = (IniKeyValue)obj2;
								streamWriter.WriteLine(iniKeyValue.Key + "=" + iniKeyValue.Value);
							}
							streamWriter.WriteLine("");
						}
						streamWriter.Flush();
						bool flag3 = stream != null;
						if (flag3)
						{
							stream.Position = 0L;
						}
						break;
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

		public string ReadString(string Section, string Key, string DefaultValue)
		{
			this.ReadValue(Section, Key, ref DefaultValue);
			return DefaultValue;
		}

		public void WriteString(string Section, string Key, string Value)
		{
			this.NewSection(Section, Key, Value);
		}

		public int ReadInteger(string Section, string Key, int DefaultValue)
		{
			string text = "";
			bool flag = this.ReadValue(Section, Key, ref text);
			bool flag2 = flag;
			int result;
			if (flag2)
			{
				try
				{
					int num = Convert.ToInt32(text);
					result = num;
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

		public bool ReadBool(string Section, string Key, bool DefaultValue)
		{
			string text = "";
			bool flag = this.ReadValue(Section, Key, ref text);
			bool flag2 = flag;
			bool result;
			if (flag2)
			{
				try
				{
					int num = Convert.ToInt32(text);
					result = num != 0;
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
			int num = Convert.ToInt32(Value);
			this.NewSection(Section, Key, num.ToString());
		}

		public string[] GetSections()
		{
			return this.IntReadSections();
		}

		public bool SectionExists(string Section)
		{
			string[] sections = this.GetSections();
			string[] array = sections;
			int num = 0;
			while (num < array.Length)
			{
				bool flag = array[num].Equals(Section, StringComparison.CurrentCultureIgnoreCase);
				bool flag2 = flag;
				if (flag2)
				{
					return true;
				}
				num++;
			}
			return false;
		}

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

		public void Append(ref IniFile iniFile, bool Overwrite)
		{
			try
			{
				string[] array = iniFile.GetSections();
				string[] array2 = array;
				int num = 0;
				while (num < array2.Length)
				{
					string text = array2[num];
					string[] array3 = iniFile.ReadKeys(text);
					string[] array4 = array3;
					int num2 = 0;
					while (num2 < array4.Length)
					{
						string text2 = array4[num2];
						bool flag = Overwrite;
						bool flag2 = flag;
						if (flag2)
						{
							this.WriteString(text, text2, iniFile.ReadString(text, text2, ""));
						}
						else
						{
							bool flag3 = !this.KeyExists(text, text2);
							bool flag4 = flag3;
							if (flag4)
							{
								this.WriteString(text, text2, iniFile.ReadString(text, text2, ""));
							}
						}
						num2++;
					}
					num++;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Ini File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		public string FileName = "";

		private ArrayList Sections;
	}
}
