/*
 * Loads documents into a caller-supplied TextControl and saves them from it, with the file
 * extension choosing the stream format in each direction. Plain-text loads also set a monospaced
 * font, an A4 page in millimetres and page margins read from an ini file named after the
 * executable. Before saving, the header and footer kinds of the current section are deactivated. A
 * static lookup reads per-form printer name, trays and duplex setting from Formulare.ci in the
 * executable's directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TXTextControl;
using Ini;

namespace SignatureMessageServer
{
	
	public class TXHelperClass
	{
		/// <summary>
		/// Every load and save acts on this control, so it must be non-null before they are called.
		/// The constructor takes it by ref but only keeps the reference.
		/// </summary>
		private TXTextControl.TextControl _TX = null;

		public TXHelperClass(ref TextControl txTextControl)
		{
			_TX = txTextControl;
		}

		
		#region ********** LoadTXFromFile ***************
		/// <summary>
		/// Lädt ein Dokument von Datei.
		/// </summary>
		public bool LoadFromFile(String FileName)
		{
			// A missing file returns false before anything is loaded, so the control keeps its
			// current document.
			if (!File.Exists(FileName))
				return false;

			LoadSettings settings = new LoadSettings();

			// These settings are passed only to the .doc, .docx and .rtf loads; the text, HTML and
			// .tx98 loads ignore them.
			settings.ApplicationFieldFormat = ApplicationFieldFormat.MSWord | ApplicationFieldFormat.Heiler | ApplicationFieldFormat.MSWordTXFormFields;

			settings.ApplicationFieldTypeNames = new string[]{"Layout",
															 "Adressen",
															 "Dokument",
															 "Unterschrift"    // diese FIelder bleiben mit im Dokument
															 };
            

			// Lowercasing lets ".DOCX" match. An extension with no case falls through to the final
			// false without loading anything.
			string Extension = Path.GetExtension(FileName).ToLower();

			switch (Extension)
			{
				case ".txt":
				{
					_TX.Load(FileName,StreamType.PlainText);
					// Everything is selected first so the font and the size of 180 apply to the
					// whole loaded text, not just the caret position.
					_TX.SelectAll();
					_TX.Selection.FontName = "Courier New";
					_TX.Selection.FontSize = 180;
					_TX.PageUnit = MeasuringUnit.Millimeter;
					_TX.PageSize = new PageSize(210d, 297d);
					string cIniFile = Path.ChangeExtension(Application.ExecutablePath,"ini");
					IniFile ini = new IniFile();
					ini.LoadFromFile(cIniFile);
					// Each margin passes 10 as its default to ReadInteger.
					_TX.PageMargins.Left   = ini.ReadInteger("PAGEMARGINS","LEFT",10);
					_TX.PageMargins.Top    = ini.ReadInteger("PAGEMARGINS","TOP",10);
					_TX.PageMargins.Right  = ini.ReadInteger("PAGEMARGINS","RIGHT",10);
					_TX.PageMargins.Bottom = ini.ReadInteger("PAGEMARGINS","BOTTOM",10);					
					return true;
				}
				case ".doc":
				{
					_TX.Load(FileName, StreamType.MSWord, settings);
					return true;
				}
				case ".docx":
				{
					_TX.Load(FileName, StreamType.WordprocessingML, settings);
					return true;
				}
				case ".rtf":
				{
					// Only a true result loads the file as RTF; any other result first tries the
					// Word format.
					if (ResourceHelpers.FileStartsWithMarker(FileName)) // ist es wirklich ein RTF-File oder ein doc
					{
						_TX.Load(FileName, StreamType.RichTextFormat, settings);
						return true;
					}
					else
					{
						// richtig falsch declariertes Dokument, frißt Word auch
						try
						{
							_TX.Load(FileName,StreamType.MSWord, settings);
							return true;
						}
						catch
						{
							// If the Word load throws, the file is loaded as plain text with the
							// same formatting as the .txt case. The method still returns false
							// even though a document is now loaded. An exception from this
							// fallback load is not caught.
							_TX.Load(FileName,StreamType.PlainText);
							_TX.SelectAll();
							_TX.Selection.FontName = "Courier New";
							_TX.Selection.FontSize = 180;
							_TX.PageUnit = MeasuringUnit.Millimeter;
							_TX.PageSize = new PageSize(210d, 297d);
							string cIniFile = Path.ChangeExtension(Application.ExecutablePath,"ini");
							IniFile ini = new IniFile();
							ini.LoadFromFile(cIniFile);
							_TX.PageMargins.Left   = ini.ReadInteger("PAGEMARGINS","LEFT",10);
							_TX.PageMargins.Top    = ini.ReadInteger("PAGEMARGINS","TOP",10);
							_TX.PageMargins.Right  = ini.ReadInteger("PAGEMARGINS","RIGHT",10);
							_TX.PageMargins.Bottom = ini.ReadInteger("PAGEMARGINS","BOTTOM",10);		
							return false;
						}					
					}
				}
				case ".htm":
				case ".html":
				{
					_TX.Load(FileName,StreamType.HTMLFormat);
					return true;
				}
				case ".tx98":
				{
					_TX.Load(FileName,StreamType.InternalUnicodeFormat);
					return true;
				}
			}

			return false;
		}

		#endregion

		#region ********** SaveTXToFile ***************

		/// <summary>
		/// Schreibt Dokument in Datei.
		/// </summary>
		public bool SaveToFile(string FileName)
		{
			// The four kinds are deactivated for the section returned by Sections.GetItem(). This
			// happens before the extension is checked, so it also happens when the extension is
			// unsupported and nothing is saved.
			if (_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.Header) != null)
				_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.Header).Deactivate();

			if (_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.Footer) != null)
				_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.Footer).Deactivate();

			if (_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.FirstPageHeader) != null)
				_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.FirstPageHeader).Deactivate();

			if (_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.FirstPageFooter) != null)
				_TX.Sections.GetItem().HeadersAndFooters.GetItem(HeaderFooterType.FirstPageFooter).Deactivate();

			// This stays false for any extension without a case, and then no file is written.
			bool blnRetVal = false;
			
			String Extension = Path.GetExtension(FileName).ToLower();

			switch (Extension)
			{
				case ".doc":
				{
					// Default SaveSettings are created only for the Word and RTF formats; the
					// other formats use the overload without settings.
					TXTextControl.SaveSettings settings = new TXTextControl.SaveSettings();
					_TX.Save(FileName, StreamType.MSWord, settings);					
					blnRetVal = true;
					break;
				}
				case ".docx":
				{
					TXTextControl.SaveSettings settings = new TXTextControl.SaveSettings();
					_TX.Save(FileName, StreamType.WordprocessingML, settings);					
					blnRetVal = true;
					break;
				}
				case ".rtf":
				{
					TXTextControl.SaveSettings settings = new TXTextControl.SaveSettings();
					_TX.Save(FileName, StreamType.RichTextFormat, settings);					
					blnRetVal = true;
					break;
				}
				case ".txt":
				{
					_TX.Save(FileName, StreamType.PlainText);
					blnRetVal = true;
					break;
				}
				case ".htm":
				case ".html":
				{
					_TX.Save(FileName,StreamType.HTMLFormat);
					blnRetVal = true;
					break;
				}
				case ".tx98":
				{
					_TX.Save(FileName,StreamType.InternalUnicodeFormat);
					blnRetVal = true;
					break;
				}
			}

			return blnRetVal;
		}

		#endregion


		#region GetAlternativePrinterOptions

		/// <summary>
		/// Returns true only when a matching section gives a non-empty printer name. The ref values
		/// are overwritten whenever the section exists, even if the result is false.
		/// </summary>
		public static bool GetAlternativePrinterOptions(string formular_path, string DocumentFileName,  
														ref string DruckerName, 
														ref string DruckerSchacht1, 
														ref string DruckerSchacht2, 
														ref bool DruckerDuplex)
		{
			string cPath = PathUtils.AppendTrailingSeparator(Path.GetDirectoryName(Application.ExecutablePath));

			IniFile ini = new IniFile();				
			bool bOk =  ini.LoadFromFile(cPath + @"Formulare.ci");

			// A failed ini load or an empty argument returns false and leaves all ref values
			// unchanged.
			if (bOk && formular_path.Length > 0 && DocumentFileName.Length > 0)
			{
				if (DocumentFileName.Length > formular_path.Length)
				{
					// The prefix is removed by length only; its text is not compared. For example,
					// formular_path "C:\F\" (5 characters) and "C:\F\Brief.doc" give the section
					// "Brief.doc".
					string section = DocumentFileName.Substring(formular_path.Length, DocumentFileName.Length - formular_path.Length);
					// A name with no backslash is used whole and trimmed as the section, but only
					// after it has passed the length check above.
					if (DocumentFileName.IndexOf(@"\") == -1)
						section = DocumentFileName.Trim();

					if (ini.SectionExists(section))					
					{
						DruckerName = ini.ReadString(section, "Drucker", "");
						DruckerSchacht1 = ini.ReadString(section, "DruckerSchacht", "");
						// The second tray defaults to the first tray's value when its key is
						// absent.
						DruckerSchacht2 = ini.ReadString(section, "DruckerSchacht2", DruckerSchacht1);
						DruckerDuplex   = ini.ReadBool(section, "DruckerDuplex", false);

						if (DruckerName != "")
						{							
							return true;
						}
					}
				}			
			}
			
			return false;
		}

		#endregion
	}
}
