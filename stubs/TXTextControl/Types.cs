// Stand-in for TX Text Control (commercial word-processing engine, not available here): enums, settings,
// page geometry, and the objects that stand at text positions (images, application and page-number fields).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace TXTextControl
{
    public enum StreamType { InternalUnicodeFormat = 1, MSWord, WordprocessingML, PlainText, PlainAnsiText, RichTextFormat, HTMLFormat, AdobePDF, AdobePDFA }
    public enum StringStreamType { PlainText = StreamType.PlainText, RichTextFormat = StreamType.RichTextFormat, HTMLFormat = StreamType.HTMLFormat }
    public enum BinaryStreamType { InternalUnicodeFormat = StreamType.InternalUnicodeFormat, MSWord = StreamType.MSWord, WordprocessingML = StreamType.WordprocessingML, AdobePDF = StreamType.AdobePDF, AdobePDFA = StreamType.AdobePDFA }
    [Flags] public enum ApplicationFieldFormat { None = 0, MSWord = 1, Heiler = 2, MSWordTXFormFields = 4 }
    [Flags] public enum FindOptions { None = 0, NoMessageBox = 1 }
    public enum MeasuringUnit { HundredthsOfAnInch, Millimeter }
    public enum HeaderFooterType { Header, Footer, FirstPageHeader, FirstPageFooter }
    public enum ImageSaveMode { SaveAsData, SaveAsFileReference }
    [Flags] public enum ImageInsertionMode { DisplaceCompleteLines = 1, AboveTheText = 2 }
    public enum ZOrder { BringToFront }
    public enum NumberFormat { ArabicNumbers }
    public enum ViewMode { Pagewise }

    /// <summary>Carried only: the stand-in reads every field whatever these say.</summary>
    public class LoadSettings { public ApplicationFieldFormat ApplicationFieldFormat { get; set; } public string[] ApplicationFieldTypeNames { get; set; } }
    public class SaveSettings { }

    /// <summary>Page width and height in the document's current PageUnit (a copy: assign it back to change the page).</summary>
    public class PageSize
    {
        public PageSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>The live margins of one section, read and written in the document's current PageUnit.</summary>
    public class PageMargins
    {
        private readonly SectionFormat f;
        internal PageMargins(SectionFormat format) { f = format; }
        private double Get(int i) { return f.Doc.ToUnit(f.Margins[i]); }
        private void Set(int i, double v) { f.Margins[i] = f.Doc.FromUnit(v); }
        public double Left { get { return Get(0); } set { Set(0, value); } }
        public double Right { get { return Get(1); } set { Set(1, value); } }
        public double Top { get { return Get(2); } set { Set(2, value); } }
        public double Bottom { get { return Get(3); } set { Set(3, value); } }
    }

    /// <summary>Page (1-based), line (1-based; 0 is taken as 1) and column (0-based) of the main text.</summary>
    public class InputPosition
    {
        public InputPosition(int page, int line, int column) { Page = page; Line = line; Column = column; TextPosition = -1; }
        public int Page { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        /// <summary>Zero-based text position; -1 until the position comes from a control.</summary>
        public int TextPosition { get; internal set; }
    }

    public class Page
    {
        internal Page(int number, Rectangle bounds) { Number = number; Bounds = bounds; }
        public int Number { get; private set; }
        /// <summary>Page rectangle in twips; pages are stacked vertically (Y is the sum of the previous page heights).</summary>
        public Rectangle Bounds { get; private set; }
    }

    /// <summary>A picture held as PNG data, standing either at a text position or at a fixed place on a page.</summary>
    public class Image
    {
        private static int zCounter;
        private string fileName = "";
        private Bitmap bitmap;
        internal byte[] Data;                    // PNG
        internal TextPart Owner;
        internal int PageNumber, ZIndex;         // PageNumber 0: stands at TextPosition; else fixed on that page at Location (twips)
        internal Point Location;
        internal ImageInsertionMode InsertionMode;
        public Image() { Name = ""; HorizontalScaling = 100; VerticalScaling = 100; TextPosition = -1; }
        public Image(System.Drawing.Image image) : this() { SetImage(image); }
        public string Name { get; set; }
        /// <summary>Setting it loads the picture from that file.</summary>
        public string FileName { get { return fileName; } set { using (var b = new Bitmap(value)) SetImage(b); fileName = value; } }
        /// <summary>Size in pixels (at 96 dpi); the printed size is Size scaled by the percentages below.</summary>
        public Size Size { get; set; }
        public int HorizontalScaling { get; set; }
        public int VerticalScaling { get; set; }
        public bool Sizeable { get; set; }
        public bool Moveable { get; set; }
        public ImageSaveMode SaveMode { get; set; }
        /// <summary>Zero-based text position in its text part; -1 for page-fixed or not yet inserted images.</summary>
        public int TextPosition { get; internal set; }
        public void ChangeZOrder(ZOrder order) { ZIndex = ++zCounter; }

        internal void SetImage(System.Drawing.Image image)
        {
            using (var ms = new MemoryStream()) { image.Save(ms, ImageFormat.Png); Data = ms.ToArray(); }
            Size = image.Size;
            bitmap = null;
        }

        internal static Image FromData(byte[] data)
        {
            var img = new Image();
            using (var ms = new MemoryStream(data)) using (var b = System.Drawing.Image.FromStream(ms)) img.SetImage(b);
            return img;
        }

        internal Bitmap Bitmap
        {
            get
            {
                if (bitmap == null && Data != null)
                    using (var ms = new MemoryStream(Data)) using (var b = System.Drawing.Image.FromStream(ms)) bitmap = new Bitmap(b);
                return bitmap;
            }
        }

        internal double WidthTwips { get { return Size.Width * 15.0 * HorizontalScaling / 100; } }
        internal double HeightTwips { get { return Size.Height * 15.0 * VerticalScaling / 100; } }
        internal void Restore(string file, byte[] data) { fileName = file; Data = data; bitmap = null; }
    }

    /// <summary>A named field that spans text of its text part; its Text is that part of the document.</summary>
    public class ApplicationField
    {
        private string text = "";
        internal TextPart Owner;
        internal int Start, End;

        public ApplicationField() { Name = ""; Deleteable = true; Editable = true; }
        public string Name { get; set; }
        public bool DoubledInputPosition { get; set; }
        public bool Deleteable { get; set; }
        public bool Editable { get; set; }
        public bool ShowActivated { get; set; }
        public string Text
        {
            get { return Owner == null ? text : Owner.Content.ToString(Start, End - Start); }
            set { if (Owner == null) text = TextPart.Normalize(value); else Owner.SetFieldText(this, value); }
        }
    }

    /// <summary>A zero-width field that prints the page number (or the number of pages) where it stands.</summary>
    public class PageNumberField
    {
        internal TextPart Owner;
        internal int Position;
        public PageNumberField(int startNumber, NumberFormat numberFormat) { StartNumber = startNumber; NumberFormat = numberFormat; }
        public int StartNumber { get; set; }
        public NumberFormat NumberFormat { get; set; }
        public bool ShowNumberOfPages { get; set; }
        public bool DoubledInputPosition { get; set; }
        internal string Display(int pageNumber, int pageCount) { return (ShowNumberOfPages ? pageCount : pageNumber + StartNumber - 1).ToString(); }
    }

    public class ButtonBar : Control { }
    public class StatusBar : Control { }
}

namespace TXTextControl.DocumentServer.Fields
{
    /// <summary>A form text field: an application field to be added to a text part.</summary>
    public class FormText
    {
        public FormText() { ApplicationField = new ApplicationField(); }
        public ApplicationField ApplicationField { get; private set; }
    }
}
