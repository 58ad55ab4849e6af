/*
 * Fills form templates held in a ServerTextControl and then prints or saves the result. A caller
 * loads a document with LoadDocument, runs PrepareDocument to expand header, footer, include,
 * printer, image and variable tags, and then calls PrintDocument or SaveDocument; the HTML and
 * text accessors read or replace the same document. Most searches and replacements go through
 * FindText and ReplaceText, which walk the main text, its text frames, and each section's headers,
 * footers and their frames. PrintDocument chooses printer, paper, trays and duplex, prints the
 * copies, and shares tray and duplicate state with the QueryPageSettings and PrintPage handlers
 * through instance fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;

using TXTextControl.DocumentServer.Fields;
using TXTextControl;
using TXTextControl.DocumentServer;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Image = TXTextControl.Image;


namespace SignatureMessageServer
{
    /// <summary>
    /// Holds one ServerTextControl per instance, plus the settings and print state used across
    /// calls, so one instance works on one document at a time; ReplaceThreadMethod creates a
    /// separate instance to prepare a second document without touching this one.
    /// </summary>
    public class TXReplaceContainer
    {

        /// <summary>
        /// Win32 call that registers a font file; it returns the number of fonts added, and
        /// AddNeccesaryFont treats zero as failure.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern int AddFontResourceEx(string name, uint fl, IntPtr res);
        /// <summary>
        /// Win32 counterpart that unregisters a font file added by AddFontResourceEx; it returns
        /// nonzero on success.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern bool RemoveFontResourceEx(string name, uint fl, IntPtr res);

        /// <summary>
        /// Filled from &lt;optionalPrinter&gt; tags in PrepareDocument and switched off in the
        /// constructor. PrintDocument reads the optionalPrinter argument it is given, not this
        /// field, so a caller has to pass this field for the tag settings to take effect.
        /// </summary>
        public OptionalPrinterVariable OptionalPrinter;   // Verwalten optionaler Drucker und Parameter zur verwendung


        // Constants
        private const int FR_PRIVATE = 0x10;
        private const int FR_NOT_ENUM = 0x20;

        public bool HasSignature = false;
        public bool PDFSignatureFound = false;
        /// <summary>
        /// Raw bytes written by SaveSignedPDF; while it is still null, that save fails and shows
        /// the exception.
        /// </summary>
        public byte[] PdfData = null;
        /// <summary>
        /// When true, PrepareDocument and PrintDocument call RemovePages to drop trailing blank
        /// content from the last page.
        /// </summary>
        public bool RemoveEmptyPages = true;
        /// <summary>
        /// Created in the constructor and disposed by the finalizer unless it has already been set
        /// to null, as ReplaceThreadMethod does after disposing the control of its temporary
        /// container.
        /// </summary>
        public TXTextControl.ServerTextControl serverTextControl = null;     // don't make it private !!!

        /// <summary>
        /// Point size of the duplicate label drawn on printed pages in header or footer mode; the
        /// constructor overwrites this default with the FontSize key of the DuplikatSettings ini
        /// section.
        /// </summary>
        public int FontSize_Duplikat = 16;
        /// <summary>
        /// Not read from the ini file, so it keeps this value unless a caller changes it.
        /// </summary>
        public string FontName_Duplikat = "Arial";
        /// <summary>
        /// Overwritten in the constructor from the Position key of DuplikatSettings;
        /// PrepareDocument, PrintDocument and Print_PrintPageEventHandler compare it with the
        /// integer values of DuplikatPosition to pick text, header, footer or watermark handling.
        /// </summary>
        public int Position_Duplikat = 0;   // 0 - Header, 1 - Footer

        /// <summary>
        /// Numbers the Duplikat form fields that ReplaceText inserts, giving the names Duplikat1,
        /// Duplikat2 and so on; PrepareDocument resets it to 0, so numbering restarts for each
        /// document.
        /// </summary>
        private int IndexDuplikatCounter = 0;
        /// <summary>
        /// Ini reader for the file next to the executable, loaded once by the constructor.
        /// </summary>
        private Ini.IniFile _LocalIni = new Ini.IniFile();

        /// <summary>
        /// Optional progress callback that takes a message and a current and a total count; each
        /// call site here checks it for null first, so leaving it unset silences progress reports.
        /// </summary>
        public ReplaceProgress replaceProgress = null;

        /// <summary>
        /// Signature settings read from the Unterschrift ini section by the constructor, both
        /// defaulting to 0.
        /// </summary>
        public int SignatureType = 0;
        public int SignatureDevice = 0;

        private byte[] _DataReceived = null;

        private List<string> _FoundDinTagList = new List<string>();
        private List<string> _FindTagList = new List<string>();

        /// <summary>
        /// Inputs for ReplaceThreadMethod: the form folder, the template file name inside it, and
        /// the token provider passed to PrepareDocument. After that method has run,
        /// outer_SignatureDescriptionToken holds the prepared document's plain text instead of the
        /// file name.
        /// </summary>
        public string outer_formular_path = "";
        public string outer_SignatureDescriptionToken = "";
        public GalvoTix.JalririaClass outer_jalririaClass = null;
        public string outer_SignaturePad_Liste_Sign = "";

        // if there is no alternative, use old defaults
        private string DruckerName = "";   // no default anymore !!
        /// <summary>
        /// Tray names for the first page and for the pages after it; PrintDocument matches them by
        /// exact SourceName against the printer's paper sources.
        /// </summary>
        private string DruckerSchacht1 = "";
        private string DruckerSchacht2 = "";
        /// <summary>
        /// Whether duplex printing is requested; when it is false, PrintDocument forces simplex on
        /// printers that support duplex.
        /// </summary>
        private bool DruckerDuplex = false;
        /// <summary>
        /// Paper sources resolved from the tray names; the QueryPageSettings handler applies
        /// Schacht1 to the first page of each copy and Schacht2 to the pages after it.
        /// </summary>
        private System.Drawing.Printing.PaperSource Schacht1 = null;
        private System.Drawing.Printing.PaperSource Schacht2 = null;
        /// <summary>
        /// Counts QueryPageSettings calls within one copy; PrintDocument zeroes it before each
        /// Print, so the first page of every copy counts as 1.
        /// </summary>
        private int printsteps = 0;
        /// <summary>
        /// The print job object built by PrintDocument; DruckDokument_QueryPageSettings reads its
        /// default paper size for every page.
        /// </summary>
        private System.Drawing.Printing.PrintDocument DruckDokument = null;
        /// <summary>
        /// Taken after RemovePages in PrintDocument.
        /// </summary>
        private int pagecount = 0;      // from printed document, not the server !!!
        /// <summary>
        /// Set when PrintDocument finds $DUPLIKAT$ in the document; the PrintPage handler draws
        /// only while it is true, and no code in this class sets it back to false.
        /// </summary>
        private bool AddDuplikat = false;

        /// <summary>
        /// Set by PrepareDocument in preview mode, or by PrintDocument when a &lt;landscape&gt; tag
        /// was removed; PrintDocument then marks every section as landscape.
        /// </summary>
        public bool PageOrientation_Landscape = false;       // Landscape as string found in document.

        /// <summary>
        /// Copy of the DruckerModusIndex argument of the last PrintDocument call; only mode 0 takes
        /// paper size and margins from the document.
        /// </summary>
        private int DruckerModus = 0;


        /// <summary>
        /// Creates and initialises the text control, then reads duplicate and signature settings
        /// from the ini file that sits beside the executable with the same base name.
        /// </summary>
        public TXReplaceContainer()
        {
            serverTextControl = new TXTextControl.ServerTextControl();
            serverTextControl.SpellChecker = null;
            // Create has to run before the control can load or edit text; the other methods here
            // rely on it having happened.
            serverTextControl.Create();
            HasSignature = false;
            OptionalPrinter.Enabled = false;

            // An executable named Server.exe gives Server.ini in the same folder.
            string IniFileName = Path.ChangeExtension(Application.ExecutablePath, ".ini");
            _LocalIni.LoadFromFile(IniFileName);
            // Missing keys fall back to the defaults given here: 0 for the position and 16 for the
            // font size.
            Position_Duplikat = _LocalIni.ReadInteger("DuplikatSettings", "Position", 0);
            FontSize_Duplikat = _LocalIni.ReadInteger("DuplikatSettings", "FontSize", 16);

            SignatureType = _LocalIni.ReadInteger("Unterschrift", "Type", 0);
            SignatureDevice = _LocalIni.ReadInteger("Unterschrift", "Device", 0);
        }


        /// <summary>
        /// Releases the text control when the garbage collector finalizes the object; setting the
        /// field to null prevents a second Dispose.
        /// </summary>
        ~TXReplaceContainer()
        {
            if (serverTextControl != null)
            {
                serverTextControl.Dispose();
                serverTextControl = null;
            }

        }

        /// <summary>
        /// Converts screen pixels to twips using the desktop's horizontal DPI, since a twip is
        /// 1/1440 inch. At 96 DPI twipsPerPixel is 15, so a 400-pixel bitmap becomes 6000 twips.
        /// The cast truncates the float product toward zero.
        /// </summary>
        private static int UnitToTWIPS(int value)
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                float twipsPerPixel = 1440 / graphics.DpiX;
                return (int)(value * twipsPerPixel);
            }
        }




        /// <summary>
        /// Removes each image named HTML-Image, which is the name AddDuplikatToDocument gives its
        /// overlays.
        /// </summary>
        private void DeleteHTMLImages(TXTextControl.ServerTextControl tx)
        {
            // Matches are gathered first and removed afterwards, so the Images collection is not
            // changed while it is being enumerated.
            List<TXTextControl.Image> htmlImages = new List<TXTextControl.Image>();

            foreach (Image oImage in tx.Images)
            {
                if (oImage.Name == "HTML-Image")
                    htmlImages.Add(oImage);
            }

            foreach (Image oImage in htmlImages)
            {
                tx.Images.Remove(oImage);
            }
            htmlImages.Clear();
            htmlImages = null;
        }


        /// <summary>
        /// Puts a semi-transparent Duplikat stamp over the centre of each page. Old stamps are
        /// removed first, so calling this again replaces the stamps instead of stacking a second
        /// set.
        /// </summary>
        private void AddDuplikatToDocument()
        {
            DeleteHTMLImages(serverTextControl);

            foreach (TXTextControl.Page p in serverTextControl.GetPages())
            {
                Bitmap oBmp = DuplikatBitmap();
                Image oImage = new Image(oBmp);
                oImage.Name = "HTML-Image";
                oImage.Sizeable = false;
                oImage.Moveable = false;
                // Saving the picture as data keeps it inside the document instead of pointing to a
                // file.
                oImage.SaveMode = ImageSaveMode.SaveAsData;
                
                // overlay image
                Point ptLocation = new Point(p.Bounds.Width / 2 - UnitToTWIPS(oBmp.Size.Width) / 2, p.Bounds.Height / 2 - UnitToTWIPS(oBmp.Size.Height) / 2);

                // The location centres the stamp: half the page size minus half the bitmap size
                // converted to twips, so the arithmetic takes page bounds as twips. For a page
                // 11906 wide and a 400-pixel stamp at 96 DPI, x is 5953 − 3000 = 2953.
                serverTextControl.Images.Add(oImage, p.Number, ptLocation, ImageInsertionMode.DisplaceCompleteLines | ImageInsertionMode.AboveTheText);

            }
        }

        /// <summary>
        /// Draws the word Duplikat in 90-pixel bold Arial, centred on a 400 by 400 white bitmap, in
        /// black at alpha 64 out of 255, which is about a quarter opacity. The caller owns the
        /// returned bitmap.
        /// </summary>
        private Bitmap DuplikatBitmap()
        {
            string str = "Duplikat";

            Bitmap oBmpStamp = new Bitmap(400, 400);

            using (Graphics oGfx = Graphics.FromImage(oBmpStamp))
            {
                GraphicsUnit GU = GraphicsUnit.Pixel;
                oGfx.Clear(Color.White);
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;

                // GetBounds with a pixel unit returns the whole bitmap rectangle, which serves as
                // the layout box for the centred StringFormat.
                oGfx.DrawString(str, new Font("Arial", 90, FontStyle.Bold, GraphicsUnit.Pixel),
                    new SolidBrush(Color.FromArgb(64, Color.Black)),
                    oBmpStamp.GetBounds(ref GU), format);
                format.Dispose();
            }
            return oBmpStamp;
        }

        /// <summary>
        /// Registers a font file with FR_PRIVATE, so only this process sees the font; returns true
        /// when at least one font was added.
        /// </summary>
        public bool AddNeccesaryFont(string FontFileName)
        {
            bool lResult = (AddFontResourceEx(FontFileName, FR_PRIVATE, IntPtr.Zero) > 0);
            if (lResult)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unregisters a font added by AddNeccesaryFont, passing the same FR_PRIVATE flag, because
        /// removal has to match the flags used when the font was registered.
        /// </summary>
        public bool RemoveNeccesaryFont(string FontFileName)
        {
            bool lResult = RemoveFontResourceEx(FontFileName, FR_PRIVATE, IntPtr.Zero);
            if (lResult)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the document as HTML.htm into FolderPath and returns that full path. Images are
        /// switched to file references first; they keep that save mode afterwards until GetHTML or
        /// another caller changes it.
        /// </summary>
        public string GetHTMLAsFiles(string FolderPath)
        {
            // fills Images with path !
            foreach (Image oImage in serverTextControl.Images)
                oImage.SaveMode = ImageSaveMode.SaveAsFileReference;

            serverTextControl.Save(PathUtils.AppendTrailingSeparator(FolderPath) + "HTML.htm", StreamType.HTMLFormat);
            return PathUtils.AppendTrailingSeparator(FolderPath) + "HTML.htm";
        }

        /// <summary>
        /// Returns the whole document as an HTML string. Each image is first set to be saved as
        /// data, which undoes the file-reference mode that GetHTMLAsFiles leaves behind.
        /// </summary>
        public string GetHTML()
        {
            string tmpText = "";

            // fills Images with base64encoding
            foreach (Image oImage in serverTextControl.Images)
                oImage.SaveMode = ImageSaveMode.SaveAsData;

            serverTextControl.Save(out tmpText, StringStreamType.HTMLFormat);

            return tmpText;
        }

        /// <summary>
        /// Replaces the control's current content with the given HTML.
        /// </summary>
        public void SetHTML(string HtmlText)
        {
            serverTextControl.Load(HtmlText, StringStreamType.HTMLFormat);
        }

        /// <summary>
        /// Returns the document as plain text, without formatting.
        /// </summary>
        public string GetText()
        {
            string tmpText = "";
            serverTextControl.Save(out tmpText, StringStreamType.PlainText);
            return tmpText;
        }

        /// <summary>
        /// Searches for findText and applies the action chosen by Type to each hit: first in main
        /// text and top-level text frames, then, for SectionComplete or SectionHeaderFooter, in
        /// each section's header and footer frames and header and footer text. Find leaves the hit
        /// selected, so writing Selection.Text replaces it. The return value counts handled hits,
        /// and the method returns as soon as that count equals the requested ReplaceCount; a limit
        /// of 1 handles only the first hit, while 10000 in practice covers all of them.
        /// </summary>
        public int ReplaceText(ReplaceTextParameters replaceTextParameters)
        {
            int ReplaceCount = 0;

            // TextParts yields both MainText and TextFrame objects; each part is tested against
            // both types below, and the SectionType filter decides which kinds are searched.
            foreach (Object oPart in serverTextControl.TextParts)
            {
                MainText oMainText = (oPart as MainText);
                if (oMainText != null && (replaceTextParameters.SectionType == ReplaceSectionType.SectionComplete || replaceTextParameters.SectionType == ReplaceSectionType.SectionMainText))
                {
                    int SearchStart = -1;
                    // If Find throws, the length of the search text is shown and SearchStart stays
                    // -1, so this part is skipped and the loop goes on with the next part.
                    try
                    {
                        SearchStart = oMainText.Find(replaceTextParameters.findText, 0, FindOptions.NoMessageBox);
                    }
                    catch
                    {
                        MessageBox.Show(replaceTextParameters.findText.Length.ToString());
                    }

                    // Each pass handles the current hit and then searches again from one character
                    // past the hit's start position.
                    while (SearchStart != -1)
                    {
                        switch (replaceTextParameters.Type)
                        {
                            case ReplaceTextType.ReplaceByText:
                                {
                                    // A hidden replacement is painted in the control's background
                                    // colour for both text and highlight, so the text stays in the
                                    // document but does not show.
                                    if (!replaceTextParameters.Visible)
                                    {
                                        oMainText.Selection.ForeColor = serverTextControl.BackColor;
                                        oMainText.Selection.TextBackColor = serverTextControl.BackColor;
                                    }
                                    oMainText.Selection.Text = replaceTextParameters.newText;
                                }
                                break;

                            case ReplaceTextType.ReplaceByFile:
                                {
                                    // The hit is first replaced by newText, then the image from
                                    // FileName is inserted at the hit's start position at full
                                    // size.
                                    oMainText.Selection.Text = replaceTextParameters.newText;
                                    TXTextControl.Image oImage = new TXTextControl.Image();
                                    oImage.FileName = replaceTextParameters.FileName;
                                    oImage.Sizeable = true;
                                    oImage.Moveable = true;
                                    oImage.HorizontalScaling = 100;
                                    oImage.VerticalScaling = 100;
                                    oImage.SaveMode = ImageSaveMode.SaveAsData;
                                    oMainText.Images.Add(oImage, SearchStart);
                                }
                                break;

                            case ReplaceTextType.ReplaceByBitmap:
                                {
                                    oMainText.Selection.Text = replaceTextParameters.newText;
                                    TXTextControl.Image oImage = new TXTextControl.Image(replaceTextParameters.Bitmap);
                                    oImage.Sizeable = true;
                                    oImage.Moveable = true;

                                    // A scale below 0 on either axis means no scaling was
                                    // requested, and both axes fall back to 100 percent; both
                                    // values must be at least 0 for them to be used.
                                    if (replaceTextParameters.ScaleWidth > -1 && replaceTextParameters.ScaleHeight > -1)
                                    {
                                        oImage.HorizontalScaling = replaceTextParameters.ScaleWidth;
                                        oImage.VerticalScaling = replaceTextParameters.ScaleHeight;
                                    }
                                    else
                                    {
                                        oImage.HorizontalScaling = 100;
                                        oImage.VerticalScaling = 100;
                                    }

                                    oImage.SaveMode = ImageSaveMode.SaveAsData;
                                    oImage.ChangeZOrder(ZOrder.BringToFront);
                                    oMainText.Images.Add(oImage, SearchStart);
                                }
                                break;
                            // In this part a page-number hit only receives newText; no page number
                            // field is inserted.
                            case ReplaceTextType.ReplaceByPageNumber:
                                {
                                    oMainText.Selection.Text = replaceTextParameters.newText;
                                }
                                break;

                            case ReplaceTextType.ReplaceByDocument:
                                {
                                    // The hit is replaced by newText, and the file is loaded into
                                    // that selection in the format implied by its extension,
                                    // compared in lower case.
                                    oMainText.Selection.Text = replaceTextParameters.newText;
                                    bool LoadOk = false;
                                    try
                                    {
                                        string FileExtension = Path.GetExtension(replaceTextParameters.FileName).ToLower();
                                        // An extension not listed here throws nothing but leaves
                                        // LoadOk false.
                                        switch (FileExtension)
                                        {
                                            case ".tx":
                                                oMainText.Selection.Load(replaceTextParameters.FileName, StreamType.InternalUnicodeFormat);
                                                LoadOk = true;
                                                break;

                                            case ".docx":
                                                oMainText.Selection.Load(replaceTextParameters.FileName, StreamType.WordprocessingML);
                                                LoadOk = true;
                                                break;
                                            case ".txt":
                                                oMainText.Selection.Load(replaceTextParameters.FileName, StreamType.PlainAnsiText);
                                                LoadOk = true;
                                                break;

                                            case ".rtf":
                                                oMainText.Selection.Load(replaceTextParameters.FileName, StreamType.RichTextFormat);
                                                LoadOk = true;
                                                break;

                                            case ".pdf":
                                                oMainText.Selection.Load(replaceTextParameters.FileName, StreamType.AdobePDF);
                                                LoadOk = true;
                                                break;
                                        }
                                    }

                                    catch (Exception ex)
                                    {
                                        MessageBox.Show(ex.ToString() + " >" + replaceTextParameters.FileName, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                    // A failed or unsupported load subtracts one here, which
                                    // cancels the increment below, so the hit is not counted; with
                                    // an .xlsx file, two hits both fail and the method returns 0.
                                    if (!LoadOk)
                                    {
                                        ReplaceCount--;
                                    }
                                }
                                break;

                            case ReplaceTextType.ReplaceByDuplikat:
                                {
                                    // In main text, watermark mode only deletes the marker; the
                                    // watermark itself is drawn at print time by
                                    // Print_PrintPageEventHandler.
                                    if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatWatermark)
                                    {
                                        oMainText.Selection.Text = "";
                                    }
                                    else if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatText)
                                    {
                                        // Text mode writes newText and adds a locked, empty form
                                        // field named Duplikat plus the next counter value at the
                                        // hit; after the first printed copy, PrintDocument fills
                                        // main-text fields whose names contain Duplikat with the
                                        // word Duplikat.
                                        oMainText.Selection.Text = replaceTextParameters.newText;
                                        FormText oFormFelder = new FormText();
                                        oFormFelder.ApplicationField.Name = "Duplikat" + (++IndexDuplikatCounter).ToString();
                                        oFormFelder.ApplicationField.DoubledInputPosition = true;
                                        oFormFelder.ApplicationField.Deleteable = false;
                                        oFormFelder.ApplicationField.Editable = false;
                                        oFormFelder.ApplicationField.ShowActivated = true;
                                        oFormFelder.ApplicationField.Text = "";


                                        oMainText.ApplicationFields.Add(oFormFelder.ApplicationField);
                                    }
                                }
                                break;

                        }

                        // A hit is counted after its action; when the count equals the limit, the
                        // whole method ends, not just this part.
                        ReplaceCount += 1;
                        if (ReplaceCount == replaceTextParameters.ReplaceCount)
                        {
                            return ReplaceCount;
                        }

                        SearchStart = oMainText.Find(replaceTextParameters.findText, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }

                // Text frames handle the same action types, but here ReplaceByText does not look
                // at Visible.
                TXTextControl.TextFrame oTextFrame = (oPart as TXTextControl.TextFrame);
                if (oTextFrame != null && (replaceTextParameters.SectionType == ReplaceSectionType.SectionComplete || replaceTextParameters.SectionType == ReplaceSectionType.SectionTextFrame))
                {
                    int SearchStart = oTextFrame.Find(replaceTextParameters.findText, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        switch (replaceTextParameters.Type)
                        {
                            case ReplaceTextType.ReplaceByText:
                                {
                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                }
                                break;

                            case ReplaceTextType.ReplaceByFile:
                                {
                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                    Image oImage = new Image();
                                    oImage.FileName = replaceTextParameters.FileName;
                                    oImage.Sizeable = true;
                                    oImage.Moveable = true;
                                    oImage.HorizontalScaling = 100;
                                    oImage.VerticalScaling = 100;
                                    oImage.SaveMode = ImageSaveMode.SaveAsData;
                                    oTextFrame.Images.Add(oImage, SearchStart);

                                }
                                break;

                            case ReplaceTextType.ReplaceByBitmap:
                                {
                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                    Image oImage = new Image(replaceTextParameters.Bitmap);
                                    oImage.Sizeable = true;
                                    oImage.Moveable = true;

                                    if (replaceTextParameters.ScaleWidth > -1 && replaceTextParameters.ScaleHeight > -1)
                                    {
                                        oImage.HorizontalScaling = replaceTextParameters.ScaleWidth;
                                        oImage.VerticalScaling = replaceTextParameters.ScaleHeight;
                                    }
                                    else
                                    {
                                        oImage.HorizontalScaling = 100;
                                        oImage.VerticalScaling = 100;
                                    }
                                    oImage.SaveMode = ImageSaveMode.SaveAsData;
                                    oImage.ChangeZOrder(ZOrder.BringToFront);
                                    oTextFrame.Images.Add(oImage, SearchStart);

                                }
                                break;
                            case ReplaceTextType.ReplaceByPageNumber:
                                {
                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                }
                                break;
                            case ReplaceTextType.ReplaceByDocument:
                                {
                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                    bool LoadOk = false;
                                    try
                                    {
                                        string FileExtension = Path.GetExtension(replaceTextParameters.FileName).ToLower();
                                        switch (FileExtension)
                                        {
                                            case ".tx":
                                                oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.InternalUnicodeFormat);
                                                LoadOk = true;
                                                break;

                                            case ".docx":
                                                oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.WordprocessingML);
                                                LoadOk = true;
                                                break;
                                            case ".txt":
                                                oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.PlainAnsiText);
                                                LoadOk = true;
                                                break;

                                            case ".rtf":
                                                oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.RichTextFormat);
                                                LoadOk = true;
                                                break;

                                            case ".pdf":
                                                oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.AdobePDF);
                                                LoadOk = true;
                                                break;
                                        }
                                    }

                                    catch (Exception ex)
                                    {
                                        MessageBox.Show(ex.ToString() + " >" + replaceTextParameters.FileName, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                    if (!LoadOk)
                                    {
                                        ReplaceCount--;
                                    }

                                }
                                break;

                            case ReplaceTextType.ReplaceByDuplikat:
                                {
                                    // In text frames, watermark mode writes newText instead of
                                    // only clearing the hit as the main text does.
                                    if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatWatermark)
                                    {
                                        oTextFrame.Selection.Text = replaceTextParameters.newText;
                                    }
                                    else if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatText)
                                    {
                                        oTextFrame.Selection.Text = replaceTextParameters.newText;
                                        FormText oFormFelder = new FormText();
                                        oFormFelder.ApplicationField.Name = "Duplikat" + (++IndexDuplikatCounter).ToString();
                                        oFormFelder.ApplicationField.DoubledInputPosition = true;
                                        oFormFelder.ApplicationField.Deleteable = false;
                                        oFormFelder.ApplicationField.Editable = false;
                                        oFormFelder.ApplicationField.ShowActivated = true;
                                        oFormFelder.ApplicationField.Text = "";


                                        oTextFrame.ApplicationFields.Add(oFormFelder.ApplicationField);
                                    }
                                }
                                break;
                        }

                        ReplaceCount += 1;
                        if (ReplaceCount == replaceTextParameters.ReplaceCount)
                        {
                            return ReplaceCount;
                        }

                        SearchStart = oTextFrame.Find(replaceTextParameters.findText, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }
            }

            // Search in Headers and Footers

            if (replaceTextParameters.SectionType == ReplaceSectionType.SectionComplete || replaceTextParameters.SectionType == ReplaceSectionType.SectionHeaderFooter)
            {
                // Every section has RestartPageNumbering switched off here, whether or not it
                // contains a hit, so a header or footer pass changes page numbering for the whole
                // document.
                foreach (Section oSection in serverTextControl.Sections)
                {
                    oSection.Format.RestartPageNumbering = false;
                    foreach (HeaderFooter oHeaderFooter in oSection.HeadersAndFooters)
                    {
                        foreach (TextFrame oTextFrame in oHeaderFooter.TextFrames)
                        {
                            // Frames inside headers and footers are searched before the header or
                            // footer text itself.
                            if (oTextFrame != null && (replaceTextParameters.SectionType == ReplaceSectionType.SectionComplete || replaceTextParameters.SectionType == ReplaceSectionType.SectionTextFrame || replaceTextParameters.SectionType == ReplaceSectionType.SectionHeaderFooter))
                            {
                                int SearchStart = oTextFrame.Find(replaceTextParameters.findText, 0, FindOptions.NoMessageBox);

                                while (SearchStart != -1)
                                {
                                    switch (replaceTextParameters.Type)
                                    {
                                        case ReplaceTextType.ReplaceByText:
                                            {
                                                oTextFrame.Selection.Text = replaceTextParameters.newText;
                                            }
                                            break;

                                        case ReplaceTextType.ReplaceByFile:
                                            {
                                                oTextFrame.Selection.Text = replaceTextParameters.newText;
                                                Image oImage = new Image();
                                                oImage.FileName = replaceTextParameters.FileName;
                                                oImage.Sizeable = true;
                                                oImage.Moveable = true;
                                                oImage.HorizontalScaling = 100;
                                                oImage.VerticalScaling = 100;
                                                oImage.SaveMode = ImageSaveMode.SaveAsData;
                                                oTextFrame.Images.Add(oImage, SearchStart);
                                            }
                                            break;

                                        case ReplaceTextType.ReplaceByBitmap:
                                            {
                                                oTextFrame.Selection.Text = replaceTextParameters.newText;
                                                Image oImage = new Image(replaceTextParameters.Bitmap);
                                                oImage.Sizeable = true;
                                                oImage.Moveable = true;

                                                if (replaceTextParameters.ScaleWidth > -1 && replaceTextParameters.ScaleHeight > -1)
                                                {
                                                    oImage.HorizontalScaling = replaceTextParameters.ScaleWidth;
                                                    oImage.VerticalScaling = replaceTextParameters.ScaleHeight;
                                                }
                                                else
                                                {
                                                    oImage.HorizontalScaling = 100;
                                                    oImage.VerticalScaling = 100;
                                                }
                                                oImage.SaveMode = ImageSaveMode.SaveAsData;
                                                oImage.ChangeZOrder(ZOrder.BringToFront);
                                                oTextFrame.Images.Add(oImage, SearchStart);
                                            }
                                            break;
                                        case ReplaceTextType.ReplaceByPageNumber:
                                            {
                                                oTextFrame.Selection.Text = replaceTextParameters.newText;
                                            }
                                            break;

                                        case ReplaceTextType.ReplaceByDocument:
                                            {
                                                oTextFrame.Selection.Text = replaceTextParameters.newText;
                                                bool LoadOk = false;
                                                try
                                                {
                                                    string FileExtension = Path.GetExtension(replaceTextParameters.FileName).ToLower();
                                                    switch (FileExtension)
                                                    {
                                                        case ".tx":
                                                            oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.InternalUnicodeFormat);
                                                            LoadOk = true;
                                                            break;

                                                        case ".docx":
                                                            oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.WordprocessingML);
                                                            LoadOk = true;
                                                            break;
                                                        case ".txt":
                                                            oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.PlainAnsiText);
                                                            LoadOk = true;
                                                            break;

                                                        case ".rtf":
                                                            oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.RichTextFormat);
                                                            LoadOk = true;
                                                            break;

                                                        case ".pdf":
                                                            oTextFrame.Selection.Load(replaceTextParameters.FileName, StreamType.AdobePDF);
                                                            LoadOk = true;
                                                            break;
                                                    }
                                                }

                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show(ex.ToString() + " >" + replaceTextParameters.FileName, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                }
                                                if (!LoadOk)
                                                {
                                                    ReplaceCount--;
                                                }
                                            }
                                            break;
                                        case ReplaceTextType.ReplaceByDuplikat:
                                            {
                                                if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatWatermark)
                                                {
                                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                                }
                                                else if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatText)
                                                {
                                                    oTextFrame.Selection.Text = replaceTextParameters.newText;
                                                    FormText oFormFelder = new FormText();
                                                    oFormFelder.ApplicationField.Name = "Duplikat" + (++IndexDuplikatCounter).ToString();
                                                    oFormFelder.ApplicationField.DoubledInputPosition = true;
                                                    oFormFelder.ApplicationField.Deleteable = false;
                                                    oFormFelder.ApplicationField.Editable = false;
                                                    oFormFelder.ApplicationField.ShowActivated = true;
                                                    oFormFelder.ApplicationField.Text = "";


                                                    oTextFrame.ApplicationFields.Add(oFormFelder.ApplicationField);
                                                }
                                            }
                                            break;
                                    }

                                    ReplaceCount += 1;
                                    if (ReplaceCount == replaceTextParameters.ReplaceCount)
                                    {
                                        return ReplaceCount;
                                    }

                                    SearchStart = oTextFrame.Find(replaceTextParameters.findText, SearchStart + 1, FindOptions.NoMessageBox);
                                }
                            }
                        }

                        // Next the header or footer body is searched; the hit count carries over
                        // from all earlier parts.
                        int HeaderFooterStart = oHeaderFooter.Find(replaceTextParameters.findText, 0, FindOptions.NoMessageBox);

                        while (HeaderFooterStart != -1)
                        {
                            switch (replaceTextParameters.Type)
                            {
                                case ReplaceTextType.ReplaceByText:
                                    {
                                        oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                    }
                                    break;


                                case ReplaceTextType.ReplaceByFile:
                                    {
                                        oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                        Image oImage = new Image();
                                        oImage.FileName = replaceTextParameters.FileName;
                                        oImage.Sizeable = true;
                                        oImage.Moveable = true;
                                        oImage.HorizontalScaling = 100;
                                        oImage.VerticalScaling = 100;
                                        oImage.SaveMode = ImageSaveMode.SaveAsData;
                                        oHeaderFooter.Images.Add(oImage, HeaderFooterStart);
                                    }
                                    break;

                                case ReplaceTextType.ReplaceByBitmap:
                                    {
                                        oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                        Image oImage = new Image(replaceTextParameters.Bitmap);
                                        oImage.Sizeable = true;
                                        oImage.Moveable = true;

                                        if (replaceTextParameters.ScaleWidth > -1 && replaceTextParameters.ScaleHeight > -1)
                                        {
                                            oImage.HorizontalScaling = replaceTextParameters.ScaleWidth;
                                            oImage.VerticalScaling = replaceTextParameters.ScaleHeight;
                                        }
                                        else
                                        {
                                            oImage.HorizontalScaling = 100;
                                            oImage.VerticalScaling = 100;
                                        }
                                        oImage.SaveMode = ImageSaveMode.SaveAsData;
                                        oImage.ChangeZOrder(ZOrder.BringToFront);
                                        oHeaderFooter.Images.Add(oImage, HeaderFooterStart);
                                    }
                                    break;

                                case ReplaceTextType.ReplaceByPageNumber:
                                    {
                                        oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                    }
                                    break;

                                case ReplaceTextType.ReplaceByDocument:
                                    {
                                        oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                        bool LoadOk = false;
                                        try
                                        {
                                            string FileExtension = Path.GetExtension(replaceTextParameters.FileName).ToLower();
                                            switch (FileExtension)
                                            {
                                                case ".tx":
                                                    oHeaderFooter.Selection.Load(replaceTextParameters.FileName, StreamType.InternalUnicodeFormat);
                                                    LoadOk = true;
                                                    break;

                                                case ".docx":
                                                    oHeaderFooter.Selection.Load(replaceTextParameters.FileName, StreamType.WordprocessingML);
                                                    LoadOk = true;
                                                    break;
                                                case ".txt":
                                                    oHeaderFooter.Selection.Load(replaceTextParameters.FileName, StreamType.PlainAnsiText);
                                                    LoadOk = true;
                                                    break;

                                                case ".rtf":
                                                    oHeaderFooter.Selection.Load(replaceTextParameters.FileName, StreamType.RichTextFormat);
                                                    LoadOk = true;
                                                    break;

                                                case ".pdf":
                                                    oHeaderFooter.Selection.Load(replaceTextParameters.FileName, StreamType.AdobePDF);
                                                    LoadOk = true;
                                                    break;
                                            }
                                        }

                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(ex.ToString() + " >" + replaceTextParameters.FileName, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                        if (!LoadOk)
                                        {
                                            ReplaceCount--;
                                        }
                                    }
                                    break;

                                case ReplaceTextType.ReplaceByDuplikat:
                                    {
                                        // The hit is cleared before either duplicate mode writes
                                        // newText, so with any other mode the marker is simply
                                        // removed.
                                        oHeaderFooter.Selection.Text = "";
                                        if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatWatermark)
                                        {
                                            oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                        }
                                        else if (replaceTextParameters.duplikatPosition == DuplikatPosition.DuplikatText)
                                        {
                                            oHeaderFooter.Selection.Text = replaceTextParameters.newText;
                                            FormText oFormFelder = new FormText();
                                            oFormFelder.ApplicationField.Name = "Duplikat" + (++IndexDuplikatCounter).ToString();
                                            oFormFelder.ApplicationField.DoubledInputPosition = true;
                                            oFormFelder.ApplicationField.Deleteable = false;
                                            oFormFelder.ApplicationField.Editable = false;
                                            oFormFelder.ApplicationField.ShowActivated = true;
                                            oFormFelder.ApplicationField.Text = "";

                                            oHeaderFooter.ApplicationFields.Add(oFormFelder.ApplicationField);
                                        }
                                    }
                                    break;

                                // Only headers and footers handle ReplaceByTag. The hit becomes
                                // the literal [page], six characters long; a page-number field is
                                // added at selectionStart + 6, right after it, and a
                                // number-of-pages field at 11 characters past the hit's start.
                                // Both fields start at 1 and use Arabic digits.
                                case ReplaceTextType.ReplaceByTag:
                                    {
                                        TXTextControl.PageNumberField pageNumberField = new TXTextControl.PageNumberField(1, TXTextControl.NumberFormat.ArabicNumbers);
                                        TXTextControl.PageNumberField numberOfPagesField = new TXTextControl.PageNumberField(1, TXTextControl.NumberFormat.ArabicNumbers);
                                        pageNumberField.DoubledInputPosition = true;
                                        pageNumberField.ShowNumberOfPages = false;
                                        numberOfPagesField.ShowNumberOfPages = true;
                                        numberOfPagesField.DoubledInputPosition = true;
                                        int selectionStart = oHeaderFooter.Selection.Start;
                                        oHeaderFooter.Selection.Text = "[page]";
                                        oHeaderFooter.Selection.Start = selectionStart + 6;
                                        oHeaderFooter.PageNumberFields.Add(pageNumberField);
                                        oHeaderFooter.Selection.Start = HeaderFooterStart + 11;
                                        oHeaderFooter.PageNumberFields.Add(numberOfPagesField);
                                    }
                                    break;
                            }

                            ReplaceCount += 1;
                            if (ReplaceCount == replaceTextParameters.ReplaceCount)
                            {
                                return ReplaceCount;
                            }

                            HeaderFooterStart = oHeaderFooter.Find(replaceTextParameters.findText, HeaderFooterStart + 1, FindOptions.NoMessageBox);
                        }
                    }
                }
            }



            // Reached when all parts were searched without reaching the limit; the value is the
            // number of handled hits.
            return ReplaceCount;
        }

        /// <summary>
        /// Collects each distinct span that begins with findText_start and ends at the next
        /// findText_end after it, searching the same parts as ReplaceText but without any filter. A
        /// span is appended to list only if an equal string is not already there, while the return
        /// value counts every span found, duplicates included. A start token with no end token
        /// after it ends the search in that part, and each found span is left selected.
        /// </summary>
        public int FindText(string findText_start, string findText_end, ref List<string> list)
        {
            int ReplaceCount = 0;
            foreach (Object oPart in serverTextControl.TextParts)
            {
                MainText oMainText = (oPart as MainText);
                if (oMainText != null)
                {
                    int SearchStart = oMainText.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        int Start = SearchStart;
                        // After Find the selection is the start token, so its length moves the end
                        // search past it.
                        int Length = oMainText.Selection.Length;

                        SearchStart = oMainText.Find(findText_end, SearchStart + Length, FindOptions.NoMessageBox);

                        if (SearchStart != -1)
                        {
                            oMainText.Selection.Start = Start;
                            // For <header>kopf.tx/> starting at 40, the end tag is found at 55,
                            // and the selection becomes 17 characters from 40, which is 55 − 40 +
                            // 2.
                            oMainText.Selection.Length = SearchStart - Start + findText_end.Length;

                            bool found = false;
                            // Duplicate spans are counted below but added only once, in order of
                            // first appearance.
                            foreach (string s in list) if (s == oMainText.Selection.Text) { found = true; break; }
                            if (!found) list.Add(oMainText.Selection.Text);

                            ReplaceCount += 1;

                        }
                        else
                            break;

                        // The next start search begins one character past the end tag's start, so
                        // spans do not overlap.
                        SearchStart = oMainText.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }

                TXTextControl.TextFrame oTextFrame = (oPart as TXTextControl.TextFrame);
                if (oTextFrame != null)
                {
                    int SearchStart = oTextFrame.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        int Start = SearchStart;
                        int Length = oTextFrame.Selection.Length;

                        SearchStart = oTextFrame.Find(findText_end, SearchStart + Length, FindOptions.NoMessageBox);

                        if (SearchStart != -1)
                        {
                            oTextFrame.Selection.Start = Start;
                            oTextFrame.Selection.Length = SearchStart - Start + findText_end.Length;

                            bool found = false;
                            foreach (string s in list) if (s == oTextFrame.Selection.Text) { found = true; break; }
                            if (!found) list.Add(oTextFrame.Selection.Text);

                            ReplaceCount += 1;

                        }
                        else
                            break;

                        SearchStart = oTextFrame.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }
            }

            // Headers and footers of all sections are searched regardless of type, with the frames
            // inside them searched before the header or footer text.
            foreach (Section oSection in serverTextControl.Sections)
            {
                foreach (HeaderFooter oHeaderFooter in oSection.HeadersAndFooters)
                {
                    foreach (TXTextControl.TextFrame oTextFrame in oHeaderFooter.TextFrames)
                    {
                        if (oTextFrame != null)
                        {
                            int SearchStart2 = oTextFrame.Find(findText_start, 0, FindOptions.NoMessageBox);

                            while (SearchStart2 != -1)
                            {
                                int Start = SearchStart2;
                                int Length = oTextFrame.Selection.Length;

                                SearchStart2 = oTextFrame.Find(findText_end, SearchStart2 + Length, FindOptions.NoMessageBox);

                                if (SearchStart2 != -1)
                                {
                                    oTextFrame.Selection.Start = Start;
                                    oTextFrame.Selection.Length = SearchStart2 - Start + findText_end.Length;

                                    bool found = false;
                                    foreach (string s in list) if (s == oTextFrame.Selection.Text) { found = true; break; }
                                    if (!found) list.Add(oTextFrame.Selection.Text);

                                    ReplaceCount += 1;

                                }
                                else
                                    break;

                                SearchStart2 = oTextFrame.Find(findText_start, SearchStart2 + 1, FindOptions.NoMessageBox);
                            }
                        }
                    }

                    // The header or footer text itself, searched after its frames.
                    int SearchStart = oHeaderFooter.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        int Start = SearchStart;
                        int Length = oHeaderFooter.Selection.Length;

                        SearchStart = oHeaderFooter.Find(findText_end, SearchStart + Length, FindOptions.NoMessageBox);

                        if (SearchStart != -1)
                        {
                            oHeaderFooter.Selection.Start = Start;
                            oHeaderFooter.Selection.Length = SearchStart - Start + findText_end.Length;

                            bool found = false;
                            foreach (string s in list)
                                if (s == oHeaderFooter.Selection.Text)
                                {
                                    found = true;
                                    break;
                                }
                            if (!found) list.Add(oHeaderFooter.Selection.Text);

                            ReplaceCount += 1;

                        }
                        else
                            break;

                        SearchStart = oHeaderFooter.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }

                }
            }
            return ReplaceCount;
        }

        /// <summary>
        /// Counts occurrences of findText_start in main text, top-level frames, each section's
        /// header and footer text and their frames. Because each search restarts one past the
        /// previous hit, overlapping matches count: aa in aaa counts 2.
        /// </summary>
        public int FindText(string findText_start)
        {
            int ReplaceCount = 0;
            foreach (Object oPart in serverTextControl.TextParts)
            {
                MainText oMainText = (oPart as MainText);
                if (oMainText != null)
                {
                    int SearchStart = oMainText.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        ReplaceCount += 1;
                        SearchStart = oMainText.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }

                TXTextControl.TextFrame oTextFrame = (oPart as TXTextControl.TextFrame);
                if (oTextFrame != null)
                {
                    int SearchStart = oTextFrame.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        ReplaceCount += 1;
                        SearchStart = oTextFrame.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                }
            }

            foreach (Section oSection in serverTextControl.Sections)
            {
                foreach (HeaderFooter oHeaderFooter in oSection.HeadersAndFooters)
                {
                    int SearchStart = oHeaderFooter.Find(findText_start, 0, FindOptions.NoMessageBox);

                    while (SearchStart != -1)
                    {
                        ReplaceCount += 1;
                        SearchStart = oHeaderFooter.Find(findText_start, SearchStart + 1, FindOptions.NoMessageBox);
                    }
                    foreach (TXTextControl.TextFrame oTextFrame in oHeaderFooter.TextFrames)
                    {
                        int SearchStart2 = oTextFrame.Find(findText_start, 0, FindOptions.NoMessageBox);

                        while (SearchStart2 != -1)
                        {
                            ReplaceCount += 1;
                            SearchStart2 = oTextFrame.Find(findText_start, SearchStart2 + 1, FindOptions.NoMessageBox);
                        }
                    }
                }
            }

            return ReplaceCount;
        }


        /// <summary>
        /// Clears foundTokens and refills it with the entries of findTokens that occur at least
        /// once in the document, in their original list order; each token costs a full document
        /// search through FindText.
        /// </summary>
        public void FindVariablen(ref List<string> findTokens,ref List<string> foundTokens)
        {
            foundTokens.Clear();
            for (int i = 0; i < findTokens.Count; i++)
            {
                if (FindText(findTokens[i]) > 0)
                    foundTokens.Add(findTokens[i]);
            }
        }

        /// <summary>
        /// Returns the text between a tag's opening marker and its final /&gt;. The opening marker
        /// is the first &gt;, or the first colon when that &gt; lies after the last /&gt;.
        /// &lt;header&gt;kopf.tx/&gt; gives kopf.tx; in &lt;imfile:C:\a.png/&gt; the only &gt;
        /// belongs to /&gt;, so the colon at index 7 is used and C:\a.png results. Without a usable
        /// pair it returns an empty string.
        /// </summary>
        public string ExtractParameter(string Text)
        {
            int Start = Text.IndexOf('>');
            int Stop = Text.LastIndexOf("/>");
            if (Start > Stop) Start = Text.IndexOf(':');
            if (Start > -1 && Stop > Start)
            {
                return Text.Substring(Start + 1, Stop - Start - 1);
            }
            else
                return "";

        }

        /// <summary>
        /// Looks for a database tag ending in sHinzufuegen, which is inserted into the regular
        /// expression unescaped, so any characters with regex meaning act as pattern syntax. On a
        /// match, sHeader keeps the text after the first colon, trimmed at the end, and the part
        /// before that colon is parsed into Duplex; a successful parse returns true. A failed parse
        /// sets Duplex to 2 and returns false; no match sets sHeader to sHinzufuegen and returns
        /// false.
        /// </summary>
        private bool FindHeader(ref string HTMLTemplateText, string sHinzufuegen, ref string sHeader, ref int Duplex)
        {
            string pattern = String.Format(@"<database (\w(.*)){0}/>", sHinzufuegen);

            System.Text.RegularExpressions.Match oMatch = System.Text.RegularExpressions.Regex.Match(HTMLTemplateText, pattern);
            if (oMatch.Success)
            {
                sHeader = oMatch.Value;
                string SDuplex = sHeader.Substring(0, sHeader.IndexOf(":"));
                sHeader = sHeader.Remove(0, sHeader.IndexOf(":") + 1).TrimEnd();
                if (Int32.TryParse(SDuplex, out Duplex)) return true;
                Duplex = 2;
            }
            else
            {
                sHeader = sHinzufuegen;
            }
            return false;
        }


        /// <summary>
        /// Expands a loaded template in place, driven by tags in the document and a token list in
        /// formular_path. Nothing happens unless formular_path\variablen.txt can be read. The steps
        /// run in a fixed order: header, footer, headerfooter and include files, optional printer
        /// tags, preview-only duplicate and landscape handling, variable tokens, image refreshes
        /// and image-file tags, empty-page removal, [page] markers, and a second empty-page
        /// removal. Text pulled in by earlier steps is searched by later ones, so an included file
        /// can carry tokens.
        /// </summary>
        public void PrepareDocument(string formular_path, int AnzahlKopien, ref GalvoTix.JalririaClass jalririaClass, bool PreviewMode)
        {
            // Restarting the counter makes the first inserted duplicate field Duplikat1 for each
            // prepared document.
            IndexDuplikatCounter = 0;

            if (replaceProgress != null)
            {
                replaceProgress("...templates", 0, 0);
            }

            List<string> findTokens = new List<string>();
            // findTokens is filled here but used only after the tag steps, when FindVariablen
            // checks which tokens occur.
            if (LoadTokens(formular_path + "\\variablen.txt", ref findTokens))
            {
                if (replaceProgress != null)
                    replaceProgress("...header", 0, 0);
                {
                    // The braces around this step form a plain block, not the body of the if
                    // above, so the header step runs whether or not a progress callback is set.
                    List<string> headerText = new List<string>();
                    // Only the first distinct <header> tag found is used.
                    FindText("<header>", "/>", ref headerText);
                    if (headerText.Count > 0)
                    {
                        // ExtractParameter supplies the file name, for example kopf.tx from
                        // <header>kopf.tx/>, giving formular_path\header\kopf.tx.
                        string headerPath = formular_path + @"\header\" + ExtractParameter(headerText[0]);
                        if (File.Exists(headerPath))
                        {
                            ReplaceTextParameters rtp = new ReplaceTextParameters();
                            // Replacement is limited to headers and footers, so a <header> tag in
                            // the main text is found above but left in place.
                            rtp.SectionType = ReplaceSectionType.SectionHeaderFooter;
                            rtp.Type = ReplaceTextType.ReplaceByDocument;
                            rtp.findText = headerText[0];
                            rtp.newText = "";
                            rtp.FileName = headerPath;
                            // A limit of 10000 lets each copy of the tag in headers and footers be
                            // replaced by the file.
                            rtp.ReplaceCount = 10000;
                            rtp.ScaleWidth = -1;
                            rtp.ScaleHeight = -1;
                            rtp.Bitmap = null;
                            rtp.Visible = true;
                            rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                            ReplaceText(rtp);
                        }
                        else
                        {
                            string message = string.Format("Template '{0}' not found.\nEXPECTED AT :\n{1}", headerText[0], headerPath);
                            MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }

                if (replaceProgress != null)
                    replaceProgress("...footer", 0, 0);
                {
                    List<string> footerText = new List<string>();
                    // Footer files come from the footer subfolder and, as with headers, replace
                    // the tag only in headers and footers.
                    FindText("<footer>", "/>", ref footerText);
                    if (footerText.Count > 0)
                    {
                        string footerPath = formular_path + @"\footer\" + ExtractParameter(footerText[0]);
                        if (File.Exists(footerPath))
                        {
                            ReplaceTextParameters rtp = new ReplaceTextParameters();
                            rtp.SectionType = ReplaceSectionType.SectionHeaderFooter;
                            rtp.Type = ReplaceTextType.ReplaceByDocument;
                            rtp.findText = footerText[0];
                            rtp.newText = "";
                            rtp.FileName = footerPath;
                            rtp.ReplaceCount = 10000;
                            rtp.ScaleWidth = -1;
                            rtp.ScaleHeight = -1;
                            rtp.Bitmap = null;
                            rtp.Visible = true;
                            rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                            ReplaceText(rtp);
                        }
                        else
                        {
                            string message = string.Format("Template '{0}' not found.\nEXPECTED AT :\n{1}", footerText[0], footerPath);
                            MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                    }
                }

                if (replaceProgress != null)
                    replaceProgress("...headerfooter", 0, 0);

                // Unlike <header>, the headerfooter tag is first erased everywhere, then written
                // into the document's header and replaced there by the file, so the file lands in
                // the header wherever the tag was written.
                string HeaderFileName = "";
                string HeaderLabel = "";
                List<string> HeaderFooterText = new List<string>();
                FindText("<headerfooter>", "/>", ref HeaderFooterText);
                if (HeaderFooterText.Count > 0)
                {
                    HeaderLabel = HeaderFooterText[0];
                    // The file is looked up in the header subfolder, the same place as for
                    // <header>.
                    HeaderFileName = formular_path + @"\header\" + ExtractParameter(HeaderFooterText[0]);
                    if (File.Exists(HeaderFileName))
                    {
                        ReplaceTextParameters rtp = new ReplaceTextParameters();
                        rtp.SectionType = ReplaceSectionType.SectionComplete;
                        rtp.Type = ReplaceTextType.ReplaceByText;
                        // This first pass only erases the tag text across the whole document.
                        rtp.findText = HeaderFooterText[0];
                        rtp.newText = "";
                        rtp.FileName = "";
                        rtp.ReplaceCount = 10000;
                        rtp.ScaleWidth = -1;
                        rtp.ScaleHeight = -1;
                        rtp.Bitmap = null;
                        rtp.Visible = true;
                        rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                        ReplaceText(rtp);
                    }
                    else
                    {
                        string message = string.Format("Template '{0}' not found.\nEXPECTED AT :\n{1}", HeaderFooterText[0], HeaderFileName);
                        MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                // Both checks must pass: a tag was found, and its file exists.
                if (File.Exists(HeaderFileName) && HeaderLabel != "")
                {
                    serverTextControl.HeadersAndFooters.Add(HeaderFooterType.Header);
                    TXTextControl.HeaderFooter oHeader = serverTextControl.HeadersAndFooters.GetItem(HeaderFooterType.Header);
                    if (oHeader != null)
                    {
                        oHeader.Selection.Start = 0;
                        // Selecting 5000 characters from the start lets the tag replace up to that
                        // much existing header text before the document replacement below.
                        oHeader.Selection.Length = 5000;
                        oHeader.Selection.Text = HeaderLabel;
                        if (File.Exists(HeaderFileName))
                        {
                            ReplaceTextParameters rtp = new ReplaceTextParameters();
                            rtp.SectionType = ReplaceSectionType.SectionHeaderFooter;
                            rtp.Type = ReplaceTextType.ReplaceByDocument;
                            rtp.findText = HeaderLabel;
                            rtp.newText = "";
                            rtp.FileName = HeaderFileName;
                            rtp.ReplaceCount = 10000;
                            rtp.ScaleWidth = -1;
                            rtp.ScaleHeight = -1;
                            rtp.Bitmap = null;
                            rtp.Visible = true;
                            rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                            ReplaceText(rtp);
                        }
                        else
                        {
                            string message = string.Format("Template '{0}' not found.\nEXPECTED AT :\n{1}", HeaderLabel, HeaderFileName);
                            MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }

                if (replaceProgress != null)
                    replaceProgress("...include", 0, 0);
                {
                    List<string> includeText = new List<string>();
                    FindText("<include>", "/>", ref includeText);
                    if (includeText.Count > 0)
                    {
                        // Include files replace the tag in any part of the document, not only in
                        // headers and footers.
                        string includePath = formular_path + @"\include\" + ExtractParameter(includeText[0]);
                        if (File.Exists(includePath))
                        {
                            ReplaceTextParameters rtp = new ReplaceTextParameters();
                            rtp.SectionType = ReplaceSectionType.SectionComplete;
                            rtp.Type = ReplaceTextType.ReplaceByDocument;
                            rtp.findText = includeText[0];
                            rtp.newText = "";
                            rtp.FileName = includePath;
                            rtp.ReplaceCount = 10000;
                            rtp.ScaleWidth = -1;
                            rtp.ScaleHeight = -1;
                            rtp.Bitmap = null;
                            rtp.Visible = true;
                            rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                            ReplaceText(rtp);
                        }
                        else
                        {
                            string message = string.Format("Template '{0}' not found.\nEXPECTED AT :\n{1}", includeText[0], includePath);
                            MessageBox.Show(message, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }

                // Each <optionalPrinter> tag is applied in turn and then removed, so with several
                // tags the last one's values win. Example: <optionalPrinter>P1,TrayA,TrayB/> sets
                // printer P1, TrayA for the first page and TrayB for the pages after it.
                List<string> optionalPrinterTexts = new List<string>();
                FindText("<optionalPrinter>", "/>", ref optionalPrinterTexts);

                for (int i = 0; i < optionalPrinterTexts.Count; i++)
                {
                    string Parameter = ExtractParameter(optionalPrinterTexts[i]);

                    string[] PrinterInformation = Parameter.Split(',');
                    // Split always returns at least one element, so any such tag enables the
                    // optional printer, even one with an empty parameter.
                    if (PrinterInformation.Length >= 1)
                    {
                        OptionalPrinter.Enabled = true;
                    }
                    if (PrinterInformation.Length >= 1)
                    {
                        OptionalPrinter.PrinterName = PrinterInformation[0];
                    }
                    if (PrinterInformation.Length >= 2)
                    {
                        OptionalPrinter.BinName1 = PrinterInformation[1];
                    }
                    if (PrinterInformation.Length >= 3)
                    {
                        OptionalPrinter.BinName2 = PrinterInformation[2];
                    }

                    // Duplex is on when the tag text contains Duplex_Modus anywhere, including
                    // inside the printer or tray names.
                    OptionalPrinter.PrinterDuplex = optionalPrinterTexts[i].Contains("Duplex_Modus");
                    ReplaceTextParameters rtp = new ReplaceTextParameters();
                    rtp.Type = ReplaceTextType.ReplaceByText;
                    rtp.findText = optionalPrinterTexts[i];
                    rtp.newText = "";
                    rtp.ReplaceCount = 10000;
                    // The tag is removed after its values have been read.
                    ReplaceText(rtp);
                }

                // Orientation is reset for each prepared document; within this method only the
                // preview branch below can set it.
                PageOrientation_Landscape = false;

                // In preview no copies are printed, so the duplicate marker is dealt with now:
                // header and footer positions just remove it, text position inserts the locked
                // Duplikat fields, and watermark position removes it.
                if (PreviewMode)
                {
                    ReplaceTextParameters rtp = new ReplaceTextParameters();

                    if (Position_Duplikat == (int)DuplikatPosition.DuplikatFooter || Position_Duplikat == (int)DuplikatPosition.DuplikatHeader)
                    {
                        rtp.Type = ReplaceTextType.ReplaceByText;
                        rtp.findText = "$DUPLIKAT$";
                        rtp.newText = "";
                        rtp.duplikatPosition = DuplikatPosition.DuplikatHeader;
                        rtp.ReplaceCount = 10000;
                        ReplaceText(rtp);
                    }
                    else if (Position_Duplikat == (int)DuplikatPosition.DuplikatText)
                    {
                        rtp.Type = ReplaceTextType.ReplaceByDuplikat;
                        rtp.findText = "$DUPLIKAT$";
                        rtp.newText = "";
                        rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                        rtp.ReplaceCount = 10000;
                        ReplaceText(rtp);
                    }
                    else if (Position_Duplikat == (int)DuplikatPosition.DuplikatWatermark)
                    {
                        rtp.Type = ReplaceTextType.ReplaceByDuplikat;
                        rtp.findText = "$DUPLIKAT$";
                        rtp.newText = "";
                        rtp.duplikatPosition = DuplikatPosition.DuplikatWatermark;
                        rtp.ReplaceCount = 10000;
                        ReplaceText(rtp);
                    }

                    // The same parameter object is reused, so duplikatPosition and SectionType
                    // keep whatever the duplicate step left in them.
                    rtp.Type = ReplaceTextType.ReplaceByText;
                    rtp.findText = "<landscape>";
                    rtp.newText = "";
                    rtp.ReplaceCount = 10000;
                    // Removing <landscape> and testing the count in one call turns every section
                    // to landscape when at least one tag existed.
                    if (ReplaceText(rtp) > 0)
                    {
                        PageOrientation_Landscape = true;
                        foreach (Section oSection in serverTextControl.Sections)
                            oSection.Format.Landscape = true;
                    }
                }

                List<string> FoundTokens = new List<string>();
                // FoundTokens keeps only tokens present in the document now, after the included
                // files were merged in.
                FindVariablen(ref findTokens, ref FoundTokens);

                for (int i = 0; i < FoundTokens.Count; i++)
                {
                    string tokenText = "";
                    int tokenType = -1;
                    if (replaceProgress != null)
                    {
                        replaceProgress(FoundTokens[i], i + 1, FoundTokens.Count);
                    }
                    // The /inhalt/ token is filled one occurrence at a time: its occurrences are
                    // counted in the plain text, and for each one jalririaClass.ReplaceText is
                    // asked again and only the first remaining occurrence in search order is
                    // replaced, so successive answers can differ. With three occurrences the
                    // provider is called three times.
                    if (FoundTokens[i] == "/inhalt/")
                    {
                        string fulltext = "";
                        serverTextControl.Save(out fulltext, StringStreamType.PlainText);

                        int anz = 0;
                        int pos = fulltext.IndexOf("/inhalt/", 0);
                        while (pos > -1)
                        {
                            anz++;
                            pos = fulltext.IndexOf("/inhalt/", pos + 1);
                        }
                        for (int k = 0; k < anz; k++)
                        {
                            if (jalririaClass.ReplaceText(FoundTokens[i], ref tokenText, ref tokenType))
                            {
                                // Type 0 and type 1 results are inserted the same way, with
                                // trailing whitespace removed; any other type, or a false return,
                                // leaves the token in place.
                                if (tokenType == 0)
                                {
                                    ReplaceTextParameters rtp = new ReplaceTextParameters();
                                    rtp.SectionType = ReplaceSectionType.SectionComplete;
                                    rtp.Type = ReplaceTextType.ReplaceByText;
                                    rtp.findText = FoundTokens[i];
                                    rtp.newText = tokenText.TrimEnd();
                                    rtp.FileName = "";
                                    rtp.ReplaceCount = 1;
                                    rtp.ScaleWidth = -1;
                                    rtp.ScaleHeight = -1;
                                    rtp.Bitmap = null;
                                    rtp.Visible = true;
                                    rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                                    ReplaceText(rtp);   // Sonderingste
                                }
                                else if (tokenType == 1) //Data
                                {
                                    ReplaceTextParameters rtp = new ReplaceTextParameters();
                                    rtp.SectionType = ReplaceSectionType.SectionComplete;
                                    rtp.Type = ReplaceTextType.ReplaceByText;
                                    rtp.findText = FoundTokens[i];
                                    rtp.newText = tokenText.TrimEnd();
                                    rtp.FileName = "";
                                    rtp.ReplaceCount = 1;
                                    rtp.ScaleWidth = -1;
                                    rtp.ScaleHeight = -1;
                                    rtp.Bitmap = null;
                                    rtp.Visible = true;
                                    rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                                    ReplaceText(rtp);   // displayoption = Text
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other tokens are resolved once, and each of their occurrences gets the
                        // same value.
                        if (jalririaClass.ReplaceText(FoundTokens[i], ref tokenText, ref tokenType))
                        {
                            if (tokenType == 0)
                            {
                                ReplaceTextParameters rtp = new ReplaceTextParameters();
                                rtp.SectionType = ReplaceSectionType.SectionComplete;
                                rtp.Type = ReplaceTextType.ReplaceByText;
                                rtp.findText = FoundTokens[i];
                                rtp.newText = tokenText.TrimEnd();
                                rtp.FileName = "";
                                rtp.ReplaceCount = 10000;
                                rtp.ScaleWidth = -1;
                                rtp.ScaleHeight = -1;
                                rtp.Bitmap = null;
                                rtp.Visible = true;
                                rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                                ReplaceText(rtp);
                            }
                            else if (tokenType == 1) //Data
                            {
                                ReplaceTextParameters rtp = new ReplaceTextParameters();
                                rtp.SectionType = ReplaceSectionType.SectionComplete;
                                rtp.Type = ReplaceTextType.ReplaceByText;
                                rtp.findText = FoundTokens[i];
                                rtp.newText = tokenText.TrimEnd();
                                rtp.FileName = "";
                                rtp.ReplaceCount = 10000;
                                rtp.ScaleWidth = -1;
                                rtp.ScaleHeight = -1;
                                rtp.Bitmap = null;
                                rtp.Visible = true;
                                rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                                ReplaceText(rtp);
                            }
                        }
                    }
                }

                if (replaceProgress != null)
                {
                    replaceProgress("...tables", 100, 100);
                }

                // Check for Images to recreate

                foreach (TXTextControl.Image oImage in serverTextControl.Images)
                {
                    // An image whose name contains IMAGE= is reloaded from the path formed by
                    // dropping the first six characters of the name, redrawn at the image's
                    // current size, and swapped in at the same text position. The replacement is
                    // named just IMAGE=, so no path remains and a later pass finds no file to
                    // reload.
                    if (oImage.Name.IndexOf("IMAGE=") >= 0)
                    {
                        try
                        {
                            string file = oImage.Name.Substring("IMAGE=".Length, oImage.Name.Length - "IMAGE=".Length);
                            if (File.Exists(file))
                            {
                                Bitmap fileBitmap = new Bitmap(file);

                                // The file is stretched onto a 24-bit RGB bitmap with the
                                // placeholder's dimensions, so the result follows the
                                // placeholder's proportions, not the file's.
                                Bitmap newBM = new Bitmap(oImage.Size.Width, oImage.Size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                Graphics graphics = Graphics.FromImage(newBM);
                                graphics.DrawImage(fileBitmap, new Rectangle(0, 0, newBM.Width, newBM.Height));
                                graphics.Dispose();
                                fileBitmap.Dispose();

                                Image oImage2 = new Image(newBM);
                                oImage2.Sizeable = true;
                                oImage2.Moveable = true;
                                oImage2.Name = "IMAGE=";

                                oImage2.Size = oImage.Size;
                                oImage2.HorizontalScaling = oImage.HorizontalScaling;
                                oImage2.VerticalScaling = oImage.VerticalScaling;
                                oImage2.SaveMode = ImageSaveMode.SaveAsData;

                                serverTextControl.Images.Remove(oImage);
                                serverTextControl.Images.Add(oImage2, oImage.TextPosition);
                            }
                        }
                        catch (Exception excpt)
                        {
                            // A failure on one image is shown, and the loop moves on to the next
                            // image.
                            MessageBox.Show(excpt.Message, "IMAGE=", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                }

                List<string> imageTags = new List<string>();
                // <imfile:path/> tags name bitmap files; each distinct tag is replaced everywhere
                // by that picture at 100 percent scale. A file that cannot be opened is reported,
                // and its tag stays in the document.
                FindText("<imfile:", "/>", ref imageTags);

                for (int i = 0; i < imageTags.Count; i++)
                {
                    string imageParameter = ExtractParameter(imageTags[i]);

                    System.Drawing.Bitmap imagePointer = null;

                    try
                    {
                        // The tag parameter is used directly as the file path, for example
                        // C:\a.png from <imfile:C:\a.png/>.
                        imagePointer = new System.Drawing.Bitmap(imageParameter);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message + "\nFile: " + imageTags[i] + " >", "Image Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        continue;
                    }

                    ReplaceTextParameters replaceTextParameters = new ReplaceTextParameters();
                    replaceTextParameters.SectionType = ReplaceSectionType.SectionComplete;
                    replaceTextParameters.Type = ReplaceTextType.ReplaceByBitmap;
                    replaceTextParameters.findText = imageTags[i];
                    replaceTextParameters.newText = "";
                    replaceTextParameters.FileName = imageParameter;
                    replaceTextParameters.ReplaceCount = 10000;
                    replaceTextParameters.ScaleWidth = 100;
                    replaceTextParameters.ScaleHeight = 100;
                    replaceTextParameters.Bitmap = imagePointer;
                    replaceTextParameters.Visible = true;
                    replaceTextParameters.duplikatPosition = DuplikatPosition.DuplikatText;
                    ReplaceText(replaceTextParameters);
                    // The source bitmap is released after all hits for this tag have been handled.
                    imagePointer.Dispose();
                }

                if (replaceProgress != null)
                {
                    replaceProgress("...images", 100, 100);
                }

                if (RemoveEmptyPages)
                {
                    RemovePages();
                }

                if (replaceProgress != null)
                {
                    replaceProgress("...signature", 95, 100);
                }

                // [page] markers left in headers and footers are deleted; ReplaceByPageNumber only
                // writes newText, which is empty here, so no field takes their place.
                ReplaceTextParameters pageNumberParameters = new ReplaceTextParameters();
                pageNumberParameters.SectionType = ReplaceSectionType.SectionHeaderFooter;
                pageNumberParameters.Type = ReplaceTextType.ReplaceByPageNumber;
                pageNumberParameters.findText = "[page]";
                pageNumberParameters.newText = "";
                pageNumberParameters.ReplaceCount = 10000;
                ReplaceText(pageNumberParameters);

                // RemovePages runs again after the marker removal; each call looks only at the
                // last page.
                if (RemoveEmptyPages)
                {
                    RemovePages();
                }
                if (replaceProgress != null)
                {
                    replaceProgress("...finished", 100, 100);
                }
            }
        }


        public void UpdatePageCount()
        {
            int counter = serverTextControl.Pages;
        }


        /// <summary>
        /// Prepares a second template in its own container so this instance's document stays
        /// untouched: it loads outer_SignatureDescriptionToken from outer_formular_path, expands it
        /// in preview mode with one copy, and writes the plain-text result back into
        /// outer_SignatureDescriptionToken. If loading fails, the field keeps the file name.
        /// </summary>
        public void ReplaceThreadMethod(object parameter)
        {
            TXReplaceContainer localTextControl = new TXReplaceContainer();
            if (localTextControl.LoadDocument(outer_formular_path + @"\" + outer_SignatureDescriptionToken))
            {
                localTextControl.PrepareDocument(outer_formular_path, 1, ref outer_jalririaClass, true);
                localTextControl.serverTextControl.Save(out outer_SignatureDescriptionToken, StringStreamType.PlainText);
            }
            // The text control is disposed here and the field set to null, so the temporary
            // container's finalizer does not dispose it a second time.
            localTextControl.serverTextControl.Dispose();
            localTextControl.serverTextControl = null;

        }


        /// <summary>
        /// Reads one token per non-blank line, trimmed, skipping lines enclosed in square brackets.
        /// The list is cleared first, so a missing file returns false with an empty list, while a
        /// file holding only bracketed or blank lines still returns true. Only IOException is
        /// caught and shown; other exceptions reach the caller.
        /// </summary>
        public static bool LoadTokens(string FileName, ref List<string> _TokenList)
        {
            _TokenList.Clear();

            // Prüfung der Existenz
            if (!File.Exists(FileName)) return false;

            try
            {
                String line = null;
                // On the .NET Framework, Encoding.Default reads the file in the system's ANSI code
                // page.
                TextReader reader = new StreamReader(new FileStream(FileName, FileMode.Open, FileAccess.Read), Encoding.Default);

                string line_trim = "";

                do
                {
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        line = line.Trim();
                        if (line.Length > 0)
                        {
                            if ((line[0] == '[') && (line[line.Length - 1] == ']'))
                            {
                                // dies ist ein Sections- Header
                            }
                            else
                            {
                                line_trim = line.Trim();
                                if (line_trim != "")
                                {
                                    _TokenList.Add(line_trim);   // Value, sonst hinzufügen

                                }
                            }
                        }
                    }
                }
                while (line != null);
                reader.Close();
                reader = null;
                return true;
            }
            catch (IOException oEx)
            {
                MessageBox.Show(oEx.ToString());
                return false;
            }
        }

        /// <summary>
        /// String counterpart of the paired FindText: collects the distinct substrings running from
        /// each findText_start to the next findText_end after it, and returns the count of all such
        /// spans, duplicates included. With Text a&lt;x&gt;1/&gt; &lt;x&gt;1/&gt; and the markers
        /// &lt;x&gt; and /&gt;, the list gets one entry and the result is 2. IndexOf with a string
        /// argument compares using the current culture.
        /// </summary>
        public static int FindText_SimpleText(ref string Text, string findText_start, string findText_end, ref List<string> list)
        {
            int ReplaceCount = 0;
            int SearchStart = Text.IndexOf(findText_start,0);

            while (SearchStart != -1)
            {
                int Start = SearchStart;
                int Length = findText_start.Length;

                SearchStart = Text.IndexOf(findText_end, SearchStart + Length);

                if (SearchStart != -1)
                {
                    string tag = Text.Substring(Start, SearchStart - Start + findText_end.Length);

                    bool found = false;
                    foreach (string s in list) if (s == tag) { found = true; break; }
                    if (!found) list.Add(tag);

                    ReplaceCount += 1;

                }
                else
                    break;

                SearchStart = Text.IndexOf(findText_start,SearchStart + 1);
            }
            return ReplaceCount;
        }

        /// <summary>
        /// Counts occurrences of findText_start in Text, overlapping matches included, since each
        /// search restarts one character after the previous hit.
        /// </summary>
        public static int FindText_SimpleText(ref string Text, string findText_start)
        {
            int ReplaceCount = 0;

            int SearchStart = Text.IndexOf(findText_start,0);

            while (SearchStart != -1)
            {
                ReplaceCount += 1;
                SearchStart = Text.IndexOf(findText_start,SearchStart + 1);
            }


            return ReplaceCount;
        }

        /// <summary>
        /// Same as FindVariablen, but on a string; Text is passed on by reference to
        /// FindText_SimpleText, which does not change it.
        /// </summary>
        public static void FindVariablen_SimpleText(string Text, ref List<string> findTokens, ref List<string> foundTokens)
        {
            foundTokens.Clear();
            for (int i = 0; i < findTokens.Count; i++)
            {
                if (FindText_SimpleText(ref Text,findTokens[i]) > 0)
                    foundTokens.Add(findTokens[i]);
            }
        }

        /// <summary>
        /// Applies the token list from formular_path to a plain string instead of the text control,
        /// and returns the result, or an empty string when variablen.txt cannot be loaded. Each
        /// found token is resolved once, and all its occurrences get that value, /inhalt/ included.
        /// </summary>
        public static string PrepareDocument_SimpleText(string SimpleText, string formular_path, int AnzahlKopien, ref GalvoTix.JalririaClass jalririaClass, bool PreviewMode)
        {
            List<string> findTokens = new List<string>();
            if (LoadTokens(formular_path + @"\variablen.txt", ref findTokens))
            {
                List<string> FoundTokens = new List<string>();
                FindVariablen_SimpleText(SimpleText, ref findTokens, ref FoundTokens);

                for (int i = 0; i < FoundTokens.Count; i++)
                {
                    string tokenText = "";
                    int tokenType = -1;
                    if (jalririaClass.ReplaceText(FoundTokens[i], ref tokenText, ref tokenType))
                    {
                        if (tokenType == 0)
                        {
                            // Type 0 values are trimmed on both sides, while type 1 values below
                            // are inserted as returned, so their spacing is kept.
                            SimpleText = SimpleText.Replace(FoundTokens[i], tokenText.Trim());      // Sonderingste;
                        }
                        else if (tokenType == 1) //Data
                        {
                            SimpleText = SimpleText.Replace(FoundTokens[i], tokenText);      // Displayoption Text

                        }
                    }

                }
                return SimpleText;
            }
            return "";
        }

        /// <summary>
        /// Writes sHeader into the header of the section returned by Sections.GetItem(), creating
        /// that header if it is missing. The text goes into the header's current selection, so it
        /// replaces selected text or is inserted at the input position.
        /// </summary>
        private void SetHeader(string sHeader)
        {
            Section oSection = serverTextControl.Sections.GetItem();
            TXTextControl.HeaderFooter oHeaderFooter = oSection.HeadersAndFooters.GetItem(HeaderFooterType.Header);
            if (oHeaderFooter == null)
            {
                oSection.HeadersAndFooters.Add(HeaderFooterType.Header);
                oHeaderFooter = oSection.HeadersAndFooters.GetItem(HeaderFooterType.Header);
            }
            oHeaderFooter.Selection.Text = sHeader;
        }

        /// <summary>
        /// Footer version of SetHeader, with the same creation and insertion behaviour.
        /// </summary>
        private void SetFooter(string sFooter)
        {
            Section oSection = serverTextControl.Sections.GetItem();
            TXTextControl.HeaderFooter oHeaderFooter = oSection.HeadersAndFooters.GetItem(HeaderFooterType.Footer);
            if (oHeaderFooter == null)
            {
                oSection.HeadersAndFooters.Add(HeaderFooterType.Footer);
                oHeaderFooter = oSection.HeadersAndFooters.GetItem(HeaderFooterType.Footer);
            }
            oHeaderFooter.Selection.Text = sFooter;
        }

        /// <summary>
        /// Loads a file into the control, choosing the format from the lower-cased extension.
        /// Returns false for a missing file, an unlisted extension, or a load that throws, in which
        /// case the exception is shown.
        /// </summary>
        public bool LoadDocument(string FileName)
        {
            if (!File.Exists(FileName)) return false;
            bool lResult = false;

            try
            {
                string FileExtension = Path.GetExtension(FileName).ToLower();

                switch (FileExtension)
                {
                    case ".tx":
                        LoadSettings ls1 = new LoadSettings();
                        // The three flags tell the loader which field formats to bring in as
                        // application fields.
                        ls1.ApplicationFieldFormat = ApplicationFieldFormat.MSWord | ApplicationFieldFormat.Heiler | ApplicationFieldFormat.MSWordTXFormFields;
                        serverTextControl.Load(FileName, StreamType.InternalUnicodeFormat, ls1);
                        lResult = true;
                        break;

                    case ".docx":
                        LoadSettings ls2 = new LoadSettings();
                        ls2.ApplicationFieldFormat = ApplicationFieldFormat.MSWord | ApplicationFieldFormat.Heiler | ApplicationFieldFormat.MSWordTXFormFields;
                        serverTextControl.Load(FileName, StreamType.WordprocessingML, ls2);
                        lResult = true;
                        break;

                    case ".txt":
                        serverTextControl.Load(FileName, StreamType.PlainAnsiText);
                        // Plain text gets a fixed layout: all text in Arial at size 180, A4 pages,
                        // and margins from the Drucker ini section, each 10 by default. PageUnit
                        // is switched to millimetres first, so 210 by 297 and the margin values
                        // are read as millimetres.
                        serverTextControl.SelectAll();
                        serverTextControl.Selection.FontName = "Arial";
                        serverTextControl.Selection.FontSize = 180;
                        serverTextControl.PageUnit = TXTextControl.MeasuringUnit.Millimeter;
                        serverTextControl.PageSize = new TXTextControl.PageSize(210, 297); // A4 Format
                        string IniFileName = Path.ChangeExtension(Application.ExecutablePath, ".ini");
                        Ini.IniFile ini_Local = new Ini.IniFile();
                        ini_Local.LoadFromFile(IniFileName);
                        serverTextControl.PageMargins.Left = ini_Local.ReadInteger("Drucker", "Rand_Links", 10);
                        serverTextControl.PageMargins.Top = ini_Local.ReadInteger("Drucker", "Rand_Oben", 10);
                        serverTextControl.PageMargins.Right = ini_Local.ReadInteger("Drucker", "Rand_Rechts", 10);
                        serverTextControl.PageMargins.Bottom = ini_Local.ReadInteger("Drucker", "Rand_Unten", 10);


                        lResult = true;
                        break;

                    case ".rtf":
                        // An .rtf file is loaded as RTF only when FileStartsWithMarker returns
                        // true; otherwise the same file is read in the internal Unicode format.
                        if (ResourceHelpers.FileStartsWithMarker(FileName))
                        {
                            LoadSettings ls3 = new LoadSettings();
                            ls3.ApplicationFieldFormat = ApplicationFieldFormat.MSWord | ApplicationFieldFormat.Heiler | ApplicationFieldFormat.MSWordTXFormFields;
                            serverTextControl.Load(FileName, StreamType.RichTextFormat, ls3);
                            lResult = true;
                        }
                        else
                        {
                            LoadSettings ls4 = new LoadSettings();
                            ls4.ApplicationFieldFormat = ApplicationFieldFormat.MSWord | ApplicationFieldFormat.Heiler | ApplicationFieldFormat.MSWordTXFormFields;
                            serverTextControl.Load(FileName, StreamType.InternalUnicodeFormat, ls4);
                            lResult = true;
                        }
                        break;

                    case ".pdf":
                        serverTextControl.Load(FileName, StreamType.AdobePDF);
                        lResult = true;
                        break;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            return lResult;
        }


        /// <summary>
        /// Saves in the format given by the lower-cased extension and returns true; an unlisted
        /// extension returns false without writing, and a thrown exception is shown and also
        /// returns false.
        /// </summary>
        public bool SaveDocument(string FileName)
        {
            bool lResult = false;

            try
            {
                string FileExtension = Path.GetExtension(FileName).ToLower();

                switch (FileExtension)
                {
                    case ".tx":
                        serverTextControl.Save(FileName, StreamType.InternalUnicodeFormat);
                        lResult = true;
                        break;

                    case ".docx":
                        serverTextControl.Save(FileName, StreamType.WordprocessingML);
                        lResult = true;
                        break;

                    case ".txt":
                        serverTextControl.Save(FileName, StreamType.PlainAnsiText);
                        lResult = true;
                        break;

                    case ".rtf":
                        serverTextControl.Save(FileName, StreamType.RichTextFormat);
                        lResult = true;
                        break;

                    case ".pdf":
                        serverTextControl.Save(FileName, StreamType.AdobePDF);
                        lResult = true;
                        break;
                }
            }

            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            return lResult;


        }

        /// <summary>
        /// Finishes and prints the prepared document AnzKopien times. It resolves the $DUPLIKAT$
        /// and &lt;landscape&gt; markers, drops a trailing empty page, picks printer, trays and
        /// duplex from the optional printer, jalririaClass, alternative options or ini files, sets
        /// paper size and margins in mode 0, and prints. After the first copy it turns on the
        /// duplicate overlay, so copies two onward are marked. Returns true once all copies were
        /// sent, false when printing threw.
        /// </summary>
        public bool PrintDocument(string formular_path, string DocumentFullPath, int AnzKopien, ref GalvoTix.JalririaClass jalririaClass, OptionalPrinterVariable optionalPrinter, string sDocumentFileName, int DruckerModusIndex)
        {
            // Hundredths of an inch is the unit System.Drawing.Printing uses for paper sizes and
            // margins, so the section values read below can be passed on without conversion; A4 at
            // 210 by 297 mm truncates to 826 by 1169.
            serverTextControl.PageUnit = TXTextControl.MeasuringUnit.HundredthsOfAnInch;
            DruckerModus = DruckerModusIndex;

            if (replaceProgress != null)
                replaceProgress("...duplikat", 100, 100);
            // Druckt das Dokument soviele Male aus wie angegeben. Duplikat beim Drucken automatisch ergänzt !

            if (FindText("$DUPLIKAT$") > 0)
            {
                // AddDuplikat stays set for later calls on this instance and turns on the
                // PrintPage overlay for the copies after the first.
                AddDuplikat = true;
                ReplaceTextParameters rtp = new ReplaceTextParameters();
                rtp.findText = "$DUPLIKAT$";

                // Text mode inserts Duplikat fields at the marker; header and footer modes only
                // remove it, since the print handler draws the label; watermark mode removes it
                // and the handler draws the logo.
                if (Position_Duplikat == (int)DuplikatPosition.DuplikatText)
                {
                    rtp.Type = ReplaceTextType.ReplaceByDuplikat;
                    rtp.newText = "";
                    rtp.duplikatPosition = DuplikatPosition.DuplikatText;
                }
                else if (Position_Duplikat == (int)DuplikatPosition.DuplikatHeader)
                {
                    rtp.Type = ReplaceTextType.ReplaceByText;
                    rtp.newText = "";
                    rtp.duplikatPosition = DuplikatPosition.DuplikatHeader;
                }
                else if (Position_Duplikat == (int)DuplikatPosition.DuplikatFooter)
                {
                    rtp.Type = ReplaceTextType.ReplaceByText;
                    rtp.newText = "";
                    rtp.duplikatPosition = DuplikatPosition.DuplikatFooter;
                }
                else if (Position_Duplikat == (int)DuplikatPosition.DuplikatWatermark)
                {
                    rtp.Type = ReplaceTextType.ReplaceByDuplikat;
                    rtp.newText = "";
                    rtp.duplikatPosition = DuplikatPosition.DuplikatWatermark;
                }

                rtp.ReplaceCount = 10000;
                ReplaceText(rtp);
            }

            // The landscape tag is only removed here; the sections are switched to landscape
            // further down, after paper size and margins have been read from the first section.
            if (FindText("<landscape>") > 0) // feste Vorgabe
            {
                if (replaceProgress != null)
                    replaceProgress("...landscape", 100, 100);

                PageOrientation_Landscape = true;

                ReplaceTextParameters rtp = new ReplaceTextParameters();
                rtp.Type = ReplaceTextType.ReplaceByText;
                rtp.findText = "<landscape>";
                rtp.newText = "";
                rtp.ReplaceCount = 10000;
                ReplaceText(rtp);
            }

            if (replaceProgress != null)
                replaceProgress("...empty ?", 100, 100);

            if (RemoveEmptyPages)
            {
                RemovePages();
            }
            pagecount = serverTextControl.Pages;   // verwenden wenn Duplikat = 1

            if (replaceProgress != null)
                replaceProgress("...printer", 100, 100);

            // Drucker

            bool SearchDocumentPrinter = (String.Compare(Path.GetExtension(DocumentFullPath), ".txt") == 0);
            // SearchDocumentPrinter is true only when the path ends exactly in lower-case .txt,
            // since this String.Compare is case-sensitive. Duplex holds the mode index that the
            // .txt branch may read from the main data ini file.
            int Duplex = 0;

            // Printer choice, highest priority first: the optional printer when enabled; otherwise
            // alternative options when TXHelperClass finds any; otherwise the jalririaClass
            // defaults, which for .txt documents also take duplex settings from the ini file at
            // AppConfig's MainDataPath.
            if (!optionalPrinter.Enabled)
            {
                DruckerName = jalririaClass.DruckerName();
                DruckerSchacht1 = jalririaClass.DruckerSchacht1();
                DruckerSchacht2 = jalririaClass.DruckerSchacht2();
                DruckerDuplex = jalririaClass.DruckerDuplex();

                string PrinterPath = "", Bin1 = "", Bin2 = "";
                bool Duplex_ = false;
                // When this returns true, its printer path, trays and duplex flag replace all four
                // jalririaClass defaults.
                if (TXHelperClass.GetAlternativePrinterOptions(formular_path, DocumentFullPath,
                    ref PrinterPath, ref Bin1, ref Bin2, ref Duplex_))
                {
                    DruckerName = PrinterPath;
                    DruckerSchacht1 = Bin1;
                    DruckerSchacht2 = Bin2;
                    DruckerDuplex = Duplex_;
                }
                else if (SearchDocumentPrinter)
                {
                    // MainDataPath names the ini file whose Drucker section supplies Duplex and
                    // Duplex_Modus for plain-text documents.
                    AppConfig ini = new AppConfig("");

                    Ini.IniFile ini_Local = new Ini.IniFile();
                    if (ini_Local.LoadFromFile(ini.MainDataPath))
                    {
                        DruckerDuplex = ini_Local.ReadBool("Drucker", "Duplex", false);
                        Duplex = ini_Local.ReadInteger("Drucker", "Duplex_Modus", Duplex);
                    }
                }
            }
            else
            {
                DruckerName = optionalPrinter.PrinterName;
                DruckerSchacht1 = optionalPrinter.BinName1;
                DruckerSchacht2 = optionalPrinter.BinName2;
                DruckerDuplex = optionalPrinter.PrinterDuplex;
            }

            printsteps = 0;

            if (replaceProgress != null)
                replaceProgress("...printers", 100, 100);

            System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();
            settings.PrinterName = DruckerName;

            DruckDokument = new System.Drawing.Printing.PrintDocument();
            DruckDokument.DocumentName = sDocumentFileName;

            DruckDokument.PrinterSettings.PrinterName = DruckerName;
            DruckDokument.DefaultPageSettings.PrinterSettings.PrinterName = DruckerName;
            // Copies is fixed at 1; further copies come from the loop below, which lets the first
            // copy differ from the rest.
            DruckDokument.PrinterSettings.Copies = 1;

            if (DruckerModusIndex == 0)  // TXTControlinternal
            {
                // Mode 0 builds a paper size named THE_FORMAT from the first section, Sections
                // being indexed from 1, and prefers the first printer paper size that
                // IsWithinTolerance accepts for it.
                System.Drawing.Printing.PaperSize paperSize = new System.Drawing.Printing.PaperSize("THE_FORMAT",
                    (int)(serverTextControl.Sections[1].Format.PageSize.Width),
                    (int)(serverTextControl.Sections[1].Format.PageSize.Height));

                System.Drawing.Printing.PaperSize OPaperSize = null;
                foreach (System.Drawing.Printing.PaperSize oPS in DruckDokument.PrinterSettings.PaperSizes)
                {
                    if (ResourceHelpers.IsWithinTolerance(paperSize.Width, paperSize.Height, oPS.Width, oPS.Height, serverTextControl.Sections[1].Format.Landscape))
                    {
                        OPaperSize = oPS;
                        break;
                    }
                }
                if (OPaperSize != null)
                {
                    DruckDokument.DefaultPageSettings.PaperSize = OPaperSize;
                }
                else
                {
                    DruckDokument.DefaultPageSettings.PaperSize = paperSize;
                }

                if (serverTextControl.Sections[1].Format.Landscape == true)
                    DruckDokument.DefaultPageSettings.Landscape = true;
                // Margins take left, right, top and bottom in that order, copied from the first
                // section in hundredths of an inch.
                System.Drawing.Printing.Margins margin = new System.Drawing.Printing.Margins(
                    (int)serverTextControl.Sections[1].Format.PageMargins.Left,
                    (int)serverTextControl.Sections[1].Format.PageMargins.Right,
                    (int)serverTextControl.Sections[1].Format.PageMargins.Top,
                    (int)serverTextControl.Sections[1].Format.PageMargins.Bottom);
                DruckDokument.DefaultPageSettings.Margins = margin;
            }

            // Duplex changes only if it was requested, the printer supports it, and the
            // executable's ini file loads; if that file fails to load, the printer's own duplex
            // setting stays. Modes map 0 to Default, 1 to Horizontal, 2 to Vertical and anything
            // else to Default. Non-.txt documents read the mode from Drucker/Duplex_Modus in the
            // executable's ini, while .txt documents use the value read earlier. Without a duplex
            // request, a duplex-capable printer is set to Simplex.
            if (DruckerDuplex)
            {
                if (DruckDokument.PrinterSettings.CanDuplex)
                {
                    Ini.IniFile ini_Local = new Ini.IniFile();
                    if (ini_Local.LoadFromFile(Path.ChangeExtension(Application.ExecutablePath, ".ini")))
                    {
                        if (!SearchDocumentPrinter)
                        {

                            Duplex = 0;
                            Duplex = ini_Local.ReadInteger("Drucker", "Duplex_Modus", Duplex);
                            switch (Duplex)
                            {
                                case 0:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Default;
                                    break;
                                case 1:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Horizontal;
                                    break;
                                case 2:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Vertical;
                                    break;
                                default:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Default;
                                    break;
                            }
                        }
                        else
                        {
                            switch (Duplex)
                            {
                                case 0:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Default;
                                    break;
                                case 1:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Horizontal;
                                    break;
                                case 2:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Vertical;
                                    break;
                                default:
                                    DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Default;
                                    break;
                            }
                        }

                    }
                }
            }
            else if (DruckDokument.PrinterSettings.CanDuplex)
                DruckDokument.PrinterSettings.Duplex = System.Drawing.Printing.Duplex.Simplex;

            // Applied after the paper settings above were taken from the first section.
            if (PageOrientation_Landscape)
            {
                foreach (Section oSection in serverTextControl.Sections)
                    oSection.Format.Landscape = true;
            }

            // Cleared so that tray choices from a previous job on this instance do not carry over
            // when a name is not found.
            Schacht1 = null;
            Schacht2 = null;

            if (replaceProgress != null)
                replaceProgress("...DefaultPageSettings", 100, 100);

            // Names are compared exactly and case-sensitively; if several sources share a name,
            // the last one wins.
            foreach (System.Drawing.Printing.PaperSource oPS in DruckDokument.PrinterSettings.PaperSources)
            {
                if (oPS.SourceName == DruckerSchacht1) Schacht1 = oPS;
                if (oPS.SourceName == DruckerSchacht2) Schacht2 = oPS;
            }

            // A single named tray is used for all pages. If only the second name matches, the
            // default source is left alone and only the pages after the first use that tray.
            if ((Schacht1 != null) && (Schacht2 == null)) Schacht2 = Schacht1;

            if (Schacht1 != null) DruckDokument.DefaultPageSettings.PaperSource = Schacht1;

            // Subscribed for the whole job; QueryPageSettings is raised before each page prints,
            // and the handler chooses that page's tray.
            DruckDokument.QueryPageSettings += new System.Drawing.Printing.QueryPageSettingsEventHandler(DruckDokument_QueryPageSettings);

            if (replaceProgress != null)
                replaceProgress("...prepare printing", 100, 100);

            try
            {
                // With AnzKopien below 1, no page is printed, yet the method still returns true.
                for (int i = 1; i <= AnzKopien; i++)
                {
                    printsteps = 0;   // jede Kopie beginnt mit dem Schacht der ersten Seite
                    serverTextControl.Print(DruckDokument);

                    if (AddDuplikat == true && i == 1) // Der 2. Satz ist immer das Duplikat
                    {
                        // Attached only after the first copy has printed, so the first set comes
                        // out unmarked; it stays attached for the remaining copies.
                        DruckDokument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.Print_PrintPageEventHandler);

                        // In text mode, the empty Duplikat fields in the main text are filled with
                        // the word Duplikat before copy two; fields in frames, headers and footers
                        // are not touched here.
                        if (Position_Duplikat == (int)DuplikatPosition.DuplikatText)
                        {
                            foreach (Object oPart in serverTextControl.TextParts)
                            {
                                TXTextControl.MainText oMainText = (oPart as TXTextControl.MainText);
                                if (oMainText != null)
                                {
                                    foreach (Object oField in oMainText.ApplicationFields)
                                    {
                                        TXTextControl.ApplicationField oApplicationField = (oField as TXTextControl.ApplicationField);
                                        if (oApplicationField != null)
                                            if (oApplicationField.Name.Contains("Duplikat"))
                                                oApplicationField.Text = "Duplikat";
                                    }
                                }
                            }
                        }
                    }
                }
                // Removing with new delegates works because delegates compare equal when they
                // refer to the same method on the same object.
                DruckDokument.QueryPageSettings -= new System.Drawing.Printing.QueryPageSettingsEventHandler(DruckDokument_QueryPageSettings);
                DruckDokument.PrintPage -= new System.Drawing.Printing.PrintPageEventHandler(this.Print_PrintPageEventHandler);

                // Does something only when the debug marker file exists beside the executable; see
                // SaveDebugPrint.
                SaveDebugPrint(sDocumentFileName);

                return true;
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.ToString(), System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }

        /// <summary>
        /// Picks the tray per page: printsteps counts the pages of the current copy, the first page
        /// uses Schacht1 and each later page uses Schacht2, each with the default paper size. A
        /// null tray leaves the page settings as they are.
        /// </summary>
        private void DruckDokument_QueryPageSettings(object sender, System.Drawing.Printing.QueryPageSettingsEventArgs e)
        {
            printsteps++;

            if (printsteps == 1)
            {
                if (Schacht1 != null)
                {
                    e.PageSettings.PaperSource = Schacht1;
                    e.PageSettings.PaperSize = DruckDokument.DefaultPageSettings.PaperSize;
                }
            }
            else
            {
                if (Schacht2 != null)
                {
                    e.PageSettings.PaperSource = Schacht2;
                    e.PageSettings.PaperSize = DruckDokument.DefaultPageSettings.PaperSize;
                }
            }
        }

        /// <summary>
        /// Draws the duplicate mark on each printed page while AddDuplikat is set: the word
        /// Duplikat centred at the top or bottom of the page in header or footer mode, or the
        /// embedded logo centred on the page in watermark mode. Text mode draws nothing here, as
        /// the form fields carry the word.
        /// </summary>
        public void Print_PrintPageEventHandler(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            if (AddDuplikat)
            {
                if (Position_Duplikat == (int)DuplikatPosition.DuplikatHeader)
                {
                    // Header
                    SizeF stringSize = e.Graphics.MeasureString("Duplikat", new Font(FontName_Duplikat, FontSize_Duplikat));
                    System.Drawing.StringFormat FormatHeader = new StringFormat();
                    FormatHeader.Alignment = StringAlignment.Center;
                    // The layout box spans the page width from its top edge and is as tall as the
                    // measured text, so centre alignment places the word mid-page horizontally.
                    RectangleF vHeader = new RectangleF(e.PageBounds.Left,
                                                        0, e.PageBounds.Width, stringSize.Height);

                    e.Graphics.DrawString("Duplikat", new Font(FontName_Duplikat, FontSize_Duplikat), new SolidBrush(Color.Black), vHeader, FormatHeader);
                }
                else if (Position_Duplikat == (int)DuplikatPosition.DuplikatFooter)
                {
                    // Footer
                    SizeF stringSize = e.Graphics.MeasureString("Duplikat", new Font(FontName_Duplikat, FontSize_Duplikat));
                    System.Drawing.StringFormat FormatHeader = new StringFormat();
                    FormatHeader.Alignment = StringAlignment.Center;
                    // The box starts one text height above the bottom edge, so the word sits at
                    // the foot of the page.
                    RectangleF vHeader = new RectangleF(e.PageBounds.Left,
                                                        e.PageBounds.Bottom - stringSize.Height,
                                                        e.PageBounds.Width,
                                                        e.PageBounds.Bottom);

                    e.Graphics.DrawString("Duplikat", new Font(FontName_Duplikat, FontSize_Duplikat), new SolidBrush(Color.Black), vHeader, FormatHeader);
                }
                else if (Position_Duplikat == (int)DuplikatPosition.DuplikatWatermark)
                {
                    // Hintergrund
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    if (assembly != null)
                    {
                        // The logo is read from the assembly's manifest resources under this name;
                        // a missing resource only shows a message, and the page prints without it.
                        string resourceName = "SignatureMessageServer.TXRLogo.png";
                        System.IO.Stream resourceStream = assembly.GetManifestResourceStream(resourceName);
                        if (resourceStream != null)
                        {
                            Bitmap lBitmap = new Bitmap(resourceStream);
                            // The offsets centre the bitmap: on a page 827 wide with a logo 300
                            // wide, x starts 263 units in after integer division.
                            int offsetX = (e.PageBounds.Width - lBitmap.Width) / 2;
                            int offsetY = (e.PageBounds.Height - lBitmap.Height) / 2;
                            e.Graphics.DrawImage(lBitmap, new Rectangle(e.PageBounds.X + offsetX, e.PageBounds.Y + offsetY, lBitmap.Width, lBitmap.Height));
                            lBitmap.Dispose();
                            resourceStream.Dispose();
                        }
                        else
                        {
                            MessageBox.Show("EvvetiaSignatureLogo not found");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Deletes trailing blank content on the last page, which removes that page when it holds
        /// only whitespace. Documents with fewer than two pages are left alone.
        /// </summary>
        private void RemovePages()
        {
            if (serverTextControl.Pages < 2) return;

            serverTextControl.InputPosition = new TXTextControl.InputPosition(serverTextControl.Pages, 0, 0);
            int start = serverTextControl.InputPosition.TextPosition;
            serverTextControl.Select(start, 100000);
            // If the last page has visible text, the selection moves past that text, so only the
            // whitespace after it is removed: a last page holding Ende followed by two line breaks
            // keeps Ende and loses the breaks. A whitespace-only last page is cleared entirely.
            if (serverTextControl.Selection.Text.Trim() != "")
            {
                string lastPageText = serverTextControl.Selection.Text.TrimEnd();
                serverTextControl.Select(start + lastPageText.Length, 100000);
            }
            serverTextControl.Selection.Text = "";
        }


        /// <summary>
        /// Writes ByteArray to FileName, creating or overwriting the file. Any exception, including
        /// one from a null array, is shown and returns false.
        /// </summary>
        public bool ByteArrayToFile(string FileName, byte[] ByteArray)
        {
            try
            {
                using (FileStream oFS = new FileStream(FileName, FileMode.Create, FileAccess.Write))
                {
                    oFS.Write(ByteArray, 0, ByteArray.Length);
                    oFS.Close();
                }
                return true;
            }

            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes PdfData to FileName through ByteArrayToFile, with the same overwrite and error
        /// behaviour.
        /// </summary>
        public bool SaveSignedPDF(string FileName)
        {
            return ByteArrayToFile(FileName, PdfData);
        }

        /// <summary>
        /// Keeps a PDF copy of the printed job when JobsPrintDebugFile.txt exists beside the
        /// executable. The document is saved as a PDF in the JOBS folder there, named after
        /// OrginalFilename with a .pdf extension, and the marker file is rewritten with the line
        /// Debug followed by that PDF's file name. Example: Rechnung.tx becomes JOBS\Rechnung.pdf,
        /// and the marker then reads Debug and Rechnung.pdf.
        /// </summary>
        private bool SaveDebugPrint(string OrginalFilename)
        {

            string DebugfilePath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + @"\JobsPrintDebugFile.txt";

            // Without the marker file nothing is saved, and false is returned.
            if (!System.IO.File.Exists(DebugfilePath)) return false;

            string lastJob = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + @"\JOBS\" + Path.ChangeExtension(OrginalFilename, ".pdf");
            string tempTrim = Path.GetFileName(lastJob);

            try
            {
                if (SaveDocument(lastJob))
                {
                    // The marker is deleted and recreated, so it keeps the debug switch on and
                    // records only the latest job.
                    System.IO.File.Delete(DebugfilePath);
                    using (System.IO.StreamWriter sw = System.IO.File.CreateText(DebugfilePath))
                    {
                        sw.WriteLine("Debug");
                        sw.WriteLine(tempTrim);
                        sw.Flush();
                    }
                    return true;
                }
                else
                {
                    MessageBox.Show("Erstellen der JobsPrintDebugFile.txt nicht möglich\nBitte Datei " + tempTrim + " manuell ausdrucken!", lastJob,
                                                           MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erstellen der JobsPrintDebugFile.txt nicht möglich",
                                                       MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }
    }
}
