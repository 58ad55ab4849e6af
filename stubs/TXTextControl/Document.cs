// Stand-in for TX Text Control (commercial word-processing engine, not available here): the document model
// shared by ServerTextControl and TextControl (main text, sections with page formats and headers/footers),
// the line and page layout, and the drawing of pages for printing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace TXTextControl
{
    internal sealed class Line { public int Start, End; public double Height; public bool PageBreak; }

    internal sealed class PageInfo
    {
        public int Number, Display;           // Display: the number page-number fields show (restarts with sections that ask for it)
        public Section Section;
        public bool FirstOfSection;
        public double Top;                    // twips, pages stacked vertically
        public readonly List<Line> Lines = new List<Line>();
    }

    internal sealed class Document
    {
        public MeasuringUnit Unit = MeasuringUnit.HundredthsOfAnInch;
        public readonly MainText Main;
        public readonly List<Section> SectionList = new List<Section>();
        public readonly SectionCollection Sections;
        public readonly TextPartCollection TextParts;
        public event EventHandler Changed;

        public Document() { Main = new MainText(this); Sections = new SectionCollection(this); TextParts = new TextPartCollection(this); Reset(); }
        public void Reset() { Main.Clear(); SectionList.Clear(); SectionList.Add(new Section(this)); }

        public void OnChanged(TextPart part) { if (part == Main && Changed != null) Changed(this, EventArgs.Empty); }

        public double ToUnit(double twips) { return Math.Round(Unit == MeasuringUnit.Millimeter ? twips * 25.4 / 1440 : twips / 14.4, 3); }
        public double FromUnit(double value) { return Unit == MeasuringUnit.Millimeter ? value * 1440 / 25.4 : value * 14.4; }

        // ---- layout: a character is half its font size wide (a tab two font sizes), a line 1.2 font sizes high ----

        public static List<Line> BreakLines(TextPart p, int from, int to, double width)
        {
            var lines = new List<Line>();
            string t = p.Content.ToString();
            int i = from;
            while (true)
            {
                int s = i, end, space = -1;
                double w = 0;
                char brk = '\0';
                while (true)
                {
                    if (i >= to) { end = i; break; }
                    char c = t[i];
                    if (c == '\n' || c == '\f') { end = i; brk = c; i++; break; }
                    double cw = (c == '\t' ? 2.0 : 0.5) * p.Formats[i].FontSize;
                    if (w + cw > width && i > s) { end = i = space >= s ? space + 1 : i; break; }
                    if (c == ' ') space = i;
                    w += cw; i++;
                }
                double h = 0;
                for (int k = s; k < end; k++) h = Math.Max(h, p.Formats[k].FontSize);
                if (h == 0) h = p.FormatAt(s, 0).FontSize;
                lines.Add(new Line { Start = s, End = end, Height = h * 1.2, PageBreak = brk == '\f' });
                if (brk != '\f' && i >= to) break;     // a final line break opens no line, a final page break a page
            }
            foreach (var img in p.ImageList)                 // an image makes its line as tall as itself
            {
                if (img.PageNumber != 0 || img.TextPosition < from || img.TextPosition > to) continue;
                var line = lines.LastOrDefault(l => l.Start <= img.TextPosition);
                if (line != null) line.Height = Math.Max(line.Height, img.HeightTwips);
            }
            return lines;
        }

        private static double PartHeight(TextPart p, double width)
        {
            return p == null ? 0 : BreakLines(p, 0, p.Length, width).Sum(l => l.Height);
        }

        /// <summary>Pages of the main text: each section starts a page; a page takes lines until its body is full or a form feed.</summary>
        public List<PageInfo> Paginate()
        {
            var pages = new List<PageInfo>();
            for (int k = 0; k < SectionList.Count; k++)
            {
                Section sec = SectionList[k];
                SectionFormat f = sec.Format;
                int from = Math.Min(sec.Start, Main.Length);
                int to = k + 1 < SectionList.Count ? Math.Max(from, Math.Min(SectionList[k + 1].Start, Main.Length)) : Main.Length;
                double width = f.Width - f.Margins[0] - f.Margins[1], used = 0, avail = 0;
                PageInfo page = null;
                foreach (var line in BreakLines(Main, from, to, width))
                {
                    if (page == null || (used + line.Height > avail && page.Lines.Count > 0))
                    {
                        var prev = pages.LastOrDefault();
                        page = new PageInfo { Number = pages.Count + 1, Section = sec, FirstOfSection = page == null };
                        page.Display = prev == null || (page.FirstOfSection && f.RestartPageNumbering) ? 1 : prev.Display + 1;
                        page.Top = prev == null ? 0 : prev.Top + prev.Section.Format.Height;
                        pages.Add(page);
                        used = 0;
                        avail = f.Height - f.Margins[2] - f.Margins[3]
                            - PartHeight(sec.PartFor(page.FirstOfSection, true), width) - PartHeight(sec.PartFor(page.FirstOfSection, false), width);
                    }
                    page.Lines.Add(line);
                    used = line.PageBreak ? double.PositiveInfinity : used + line.Height;
                }
            }
            return pages;
        }

        public InputPosition GetInputPosition()
        {
            int pos = Main.Selection.Start;
            var pages = Paginate();
            for (int p = pages.Count - 1; p >= 0; p--)
                for (int l = pages[p].Lines.Count - 1; l >= 0; l--)
                    if (pages[p].Lines[l].Start <= pos)
                        return new InputPosition(p + 1, l + 1, pos - pages[p].Lines[l].Start) { TextPosition = pos };
            return new InputPosition(1, 1, 0) { TextPosition = pos };
        }

        public void SetInputPosition(InputPosition ip)
        {
            var pages = Paginate();
            PageInfo page = pages[Math.Max(1, Math.Min(ip.Page, pages.Count)) - 1];
            Line line = page.Lines[Math.Max(1, Math.Min(ip.Line, page.Lines.Count)) - 1];
            Main.Selection.Set(Math.Min(line.Start + Math.Max(0, ip.Column), line.End), 0);
        }

        public Page[] GetPages()
        {
            return Paginate().Select(p => new Page(p.Number, new Rectangle(0, (int)p.Top, (int)p.Section.Format.Width, (int)p.Section.Format.Height))).ToArray();
        }

        // ---- printing ----

        /// <summary>Prints every page through the PrintDocument with a PrintPage handler added for this call only; the pages'
        /// Graphics are set up as GDI+ hands them out (see PageGraphics), for this handler and the project's.</summary>
        public void Print(PrintDocument printDocument)
        {
            var pages = Paginate();
            int next = 0;
            PrintPageEventHandler handler = (sender, e) =>
            {
                if (next < pages.Count) RenderPage(e.Graphics, pages[next], pages.Count, new PointF(e.PageSettings.HardMarginX, e.PageSettings.HardMarginY));
                e.HasMorePages = ++next < pages.Count;
            };
            PrintController controller = printDocument.PrintController;
            printDocument.PrintController = new PageGraphics(controller);
            printDocument.PrintPage += handler;
            try { printDocument.Print(); }
            finally { printDocument.PrintPage -= handler; printDocument.PrintController = controller; }
        }

        /// <summary>On a printer's Graphics libgdiplus (Mono) places text in points whatever the page unit, while lines and
        /// images follow the unit (1/100 inch, as on GDI+): in points scaled to 1/100 inch both land where GDI+ puts them.</summary>
        private sealed class PageGraphics : PrintController
        {
            private readonly PrintController inner;
            public PageGraphics(PrintController inner) { this.inner = inner; }
            public override void OnStartPrint(PrintDocument document, PrintEventArgs e) { inner.OnStartPrint(document, e); }
            public override void OnEndPage(PrintDocument document, PrintPageEventArgs e) { inner.OnEndPage(document, e); }
            public override void OnEndPrint(PrintDocument document, PrintEventArgs e) { inner.OnEndPrint(document, e); }
            public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
            {
                Graphics g = inner.OnStartPage(document, e);
                g.PageUnit = GraphicsUnit.Point;
                g.ScaleTransform(0.72f, 0.72f);
                return g;
            }
        }

        /// <summary>Draws header, main text lines, footer and page-fixed images of a page, in points with fonts sized in world
        /// units: on a printer's Graphics libgdiplus (Mono) takes text positions as points and point font sizes at 96 dpi
        /// whatever the page unit, GDI+ converts them; in points both agree. hardMargin is in 1/100 inch.</summary>
        public void RenderPage(Graphics g, PageInfo page, int pageCount, PointF hardMargin)
        {
            GraphicsUnit unit = g.PageUnit;
            float scale = g.PageScale;
            var state = g.Save();
            var fonts = new Dictionary<string, Font>();
            try
            {
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Point;
                g.PageScale = 1;
                g.TranslateTransform(-hardMargin.X * 0.72f, -hardMargin.Y * 0.72f);
                SectionFormat f = page.Section.Format;
                double left = f.Margins[0], width = f.Width - f.Margins[0] - f.Margins[1], y = f.Margins[2];
                TextPart header = page.Section.PartFor(page.FirstOfSection, true), footer = page.Section.PartFor(page.FirstOfSection, false);
                if (header != null) y = DrawLines(g, header, BreakLines(header, 0, header.Length, width), left, y, page, pageCount, fonts);
                DrawLines(g, Main, page.Lines, left, y, page, pageCount, fonts);
                if (footer != null)
                {
                    var lines = BreakLines(footer, 0, footer.Length, width);
                    DrawLines(g, footer, lines, left, f.Height - f.Margins[3] - lines.Sum(l => l.Height), page, pageCount, fonts);
                }
                foreach (var img in Main.ImageList.Where(i => i.PageNumber == page.Number).OrderBy(i => i.ZIndex))
                    DrawImage(g, img, img.Location.X, img.Location.Y);
            }
            finally
            {
                foreach (var font in fonts.Values) font.Dispose();
                g.Restore(state);
                g.PageUnit = unit;
                g.PageScale = scale;
            }
        }

        private static double DrawLines(Graphics g, TextPart p, List<Line> lines, double left, double y, PageInfo page, int pageCount, Dictionary<string, Font> fonts)
        {
            string t = p.Content.ToString();
            foreach (var line in lines)
            {
                double x = left;
                // objects at a wrapped line's end belong to the next line
                bool endHere = line.End >= t.Length || t[line.End] == '\n' || t[line.End] == '\f';
                for (int i = line.Start; i <= line.End;)
                {
                    if (i < line.End || endHere)
                    {
                        foreach (var pf in p.PageFieldList.Where(q => q.Position == i))
                            x = DrawRun(g, pf.Display(page.Display, pageCount), p.FormatAt(i, 0), x, y, fonts);
                        foreach (var img in p.ImageList.Where(q => q.PageNumber == 0 && q.TextPosition == i).OrderBy(q => q.ZIndex))
                        { DrawImage(g, img, x, y); x += img.WidthTwips; }
                    }
                    if (i == line.End) break;
                    int j = i + 1;
                    while (j < line.End && p.Formats[j].SameAs(p.Formats[i]) && !ObjectAt(p, j)) j++;
                    x = DrawRun(g, t.Substring(i, j - i).Replace("\t", "    "), p.Formats[i], x, y, fonts);
                    i = j;
                }
                y += line.Height;
            }
            return y;
        }

        private static bool ObjectAt(TextPart p, int pos)
        {
            return p.PageFieldList.Any(q => q.Position == pos) || p.ImageList.Any(q => q.PageNumber == 0 && q.TextPosition == pos);
        }

        private static double DrawRun(Graphics g, string s, CharFormat f, double x, double y, Dictionary<string, Font> fonts)
        {
            if (s.Length == 0) return x;
            string key = f.FontName + "|" + f.FontSize;
            Font font;
            if (!fonts.TryGetValue(key, out font))
            {
                float size = Math.Max(1, f.FontSize / 20f);
                try { font = new Font(f.FontName, size, GraphicsUnit.World); }
                catch (ArgumentException) { font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.World); }
                fonts[key] = font;
            }
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                float w = g.MeasureString(s, font, PointF.Empty, format).Width;
                if (f.BackColor.A > 0) using (var b = new SolidBrush(f.BackColor)) g.FillRectangle(b, P(x), P(y), w, P(f.FontSize * 1.2));
                using (var b = new SolidBrush(f.ForeColor)) g.DrawString(s, font, b, P(x), P(y), format);
                return x + w * 20;
            }
        }

        private static void DrawImage(Graphics g, Image img, double x, double y)
        {
            var bmp = img.Bitmap;
            if (bmp != null) g.DrawImage(bmp, P(x), P(y), P(img.WidthTwips), P(img.HeightTwips));
        }

        private static float P(double twips) { return (float)(twips / 20); }   // twips to points
    }

    /// <summary>A part of the document with its own page format and headers/footers; it starts a new page.</summary>
    public class Section
    {
        internal int Start;       // text position in the main text where the section begins
        internal Section(Document doc) { Format = new SectionFormat(doc); HeadersAndFooters = new HeaderFooterCollection(doc); }
        public SectionFormat Format { get; private set; }
        public HeaderFooterCollection HeadersAndFooters { get; private set; }

        internal TextPart PartFor(bool firstPage, bool header)
        {
            HeaderFooter first = firstPage ? HeadersAndFooters.GetItem(header ? HeaderFooterType.FirstPageHeader : HeaderFooterType.FirstPageFooter) : null;
            return first ?? HeadersAndFooters.GetItem(header ? HeaderFooterType.Header : HeaderFooterType.Footer);
        }
    }

    /// <summary>Page size and margins (stored in twips, read and written in the document's PageUnit); A4 with 1 inch margins by default.</summary>
    public class SectionFormat
    {
        internal readonly Document Doc;
        internal double Width = 210 * 1440 / 25.4, Height = 297 * 1440 / 25.4;
        internal readonly double[] Margins = { 1440, 1440, 1440, 1440 };   // left, right, top, bottom
        internal SectionFormat(Document doc) { Doc = doc; }

        public PageSize PageSize
        {
            get { return new PageSize(Doc.ToUnit(Width), Doc.ToUnit(Height)); }
            set { Width = Doc.FromUnit(value.Width); Height = Doc.FromUnit(value.Height); }
        }
        public PageMargins PageMargins { get { return new PageMargins(this); } }
        /// <summary>True when the page is wider than high; setting it swaps width and height when needed.</summary>
        public bool Landscape
        {
            get { return Width > Height; }
            set { if (value != Landscape && Width != Height) { double w = Width; Width = Height; Height = w; } }
        }
        public bool RestartPageNumbering { get; set; }
    }

    /// <summary>The sections, numbered from 1.</summary>
    public class SectionCollection : ItemCollection<Section>
    {
        private readonly Document doc;
        internal SectionCollection(Document document) : base(document.SectionList) { doc = document; }
        public Section this[int number] { get { return Items[number - 1]; } }
        /// <summary>The section that holds the main text's caret.</summary>
        public Section GetItem() { return Items.LastOrDefault(s => s.Start <= doc.Main.Selection.Start) ?? Items[0]; }
    }

    public class HeaderFooterCollection : ItemCollection<HeaderFooter>
    {
        private readonly Document doc;
        internal HeaderFooterCollection(Document document) : base(new List<HeaderFooter>()) { doc = document; }
        /// <summary>Adds an empty header or footer of that type; false if the section has one already.</summary>
        public bool Add(HeaderFooterType type)
        {
            if (GetItem(type) != null) return false;
            Items.Add(new HeaderFooter(doc, type));
            return true;
        }
        public HeaderFooter GetItem(HeaderFooterType type) { return Items.FirstOrDefault(h => h.Type == type); }
    }
}
