// Stand-in for TX Text Control (commercial word-processing engine, not available here): the text parts
// (main text, headers/footers, text frames) with their characters, character formats, selection, find,
// and the images and fields that stand at text positions; plus the small collections the project enumerates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace TXTextControl
{
    /// <summary>Immutable character format; every character of a text part refers to one.</summary>
    internal sealed class CharFormat
    {
        public static readonly CharFormat Default = new CharFormat("Arial", 240, Color.Black, Color.Transparent);
        public readonly string FontName;
        public readonly int FontSize;                 // twips (180 = 9 pt)
        public readonly Color ForeColor, BackColor;

        public CharFormat(string fontName, int fontSize, Color fore, Color back) { FontName = fontName; FontSize = fontSize; ForeColor = fore; BackColor = back; }
        public bool SameAs(CharFormat o)
        { return o.FontName == FontName && o.FontSize == FontSize && o.ForeColor.ToArgb() == ForeColor.ToArgb() && o.BackColor.ToArgb() == BackColor.ToArgb(); }
    }

    /// <summary>A piece of text with formats, selection, images and fields (the main text, a header/footer or a text frame).</summary>
    public abstract class TextPart
    {
        internal readonly Document Doc;
        internal readonly StringBuilder Content = new StringBuilder();
        internal readonly List<CharFormat> Formats = new List<CharFormat>();
        internal CharFormat BaseFormat = CharFormat.Default;   // used where no neighbouring character gives one
        internal readonly List<Image> ImageList = new List<Image>();
        internal readonly List<ApplicationField> FieldList = new List<ApplicationField>();
        internal readonly List<PageNumberField> PageFieldList = new List<PageNumberField>();

        internal TextPart(Document doc)
        {
            Doc = doc;
            Selection = new Selection(this);
            Images = new ImageCollection(this);
            ApplicationFields = new ApplicationFieldCollection(this);
            PageNumberFields = new PageNumberFieldCollection(this);
        }

        public Selection Selection { get; private set; }
        public ImageCollection Images { get; private set; }
        public ApplicationFieldCollection ApplicationFields { get; private set; }
        public PageNumberFieldCollection PageNumberFields { get; private set; }

        internal int Length { get { return Content.Length; } }

        /// <summary>Finds text (ordinal, case-sensitive) from a zero-based start; selects and answers its position, or -1.</summary>
        public int Find(string text, int start, FindOptions options)
        {
            if (string.IsNullOrEmpty(text) || start < 0 || start > Length) return -1;
            text = Normalize(text);
            int pos = Content.ToString().IndexOf(text, start, StringComparison.Ordinal);
            if (pos >= 0) Selection.Set(pos, text.Length);
            return pos;
        }

        internal static string Normalize(string s) { return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); }

        internal void Clear()
        {
            Content.Length = 0; Formats.Clear(); BaseFormat = CharFormat.Default;
            ImageList.ForEach(i => i.Owner = null); FieldList.ForEach(f => f.Owner = null); PageFieldList.ForEach(f => f.Owner = null);
            ImageList.Clear(); FieldList.Clear(); PageFieldList.Clear();
            Selection.Set(0, 0);
        }

        /// <summary>The format text typed at position s takes: the first replaced character's, else the one before.</summary>
        internal CharFormat FormatAt(int s, int len)
        {
            if (len > 0 && s < Formats.Count) return Formats[s];
            if (s > 0 && s <= Formats.Count) return Formats[s - 1];
            return Formats.Count > 0 ? Formats[0] : BaseFormat;
        }

        /// <summary>Replaces [s, s+len) by text and shifts every position behind it; answers the inserted length.</summary>
        internal int Edit(int s, int len, string text, IList<CharFormat> formats)
        {
            text = Normalize(text);
            s = Math.Max(0, Math.Min(s, Length));
            len = Math.Max(0, Math.Min(len, Length - s));
            CharFormat f = FormatAt(s, len);
            Content.Remove(s, len).Insert(s, text);
            Formats.RemoveRange(s, len);
            Formats.InsertRange(s, formats ?? Enumerable.Repeat(f, text.Length));
            int n = text.Length, e = s + len, d = n - len;
            Func<int, int> mapEnd = p => p <= s ? p : p >= e ? p + d : s;       // stays before text inserted at it
            Func<int, int> mapStart = p => p < s ? p : p >= e ? p + d : s + n;  // moves behind text inserted at it
            foreach (var img in ImageList) if (img.PageNumber == 0) img.TextPosition = mapEnd(img.TextPosition);
            foreach (var pf in PageFieldList) pf.Position = mapEnd(pf.Position);
            foreach (var af in FieldList) { int a = mapStart(af.Start), b = mapEnd(af.End); af.Start = a; af.End = Math.Max(a, b); }
            if (this is MainText)
                foreach (var sec in Doc.SectionList) sec.Start = mapEnd(sec.Start);
            int ss = mapEnd(Selection.Start), se = mapEnd(Selection.Start + Selection.Length);
            Selection.Set(ss, se - ss);
            Doc.OnChanged(this);
            return n;
        }

        internal void SetFieldText(ApplicationField field, string text)
        {
            int s = field.Start, n = Edit(s, field.End - s, text, null);
            field.Start = s; field.End = s + n;
        }

        /// <summary>Inserts another part (a loaded document's main text) at [s, s+len), moving its images and fields here.</summary>
        internal int InsertFrom(int s, int len, TextPart src, bool keepFormats)
        {
            s = Math.Max(0, Math.Min(s, Length));
            int n = Edit(s, len, src.Content.ToString(), keepFormats ? src.Formats : null);
            foreach (var img in src.ImageList) { img.Owner = this; if (img.PageNumber == 0) img.TextPosition += s; ImageList.Add(img); }
            foreach (var af in src.FieldList) { af.Owner = this; af.Start += s; af.End += s; FieldList.Add(af); }
            foreach (var pf in src.PageFieldList) { pf.Owner = this; pf.Position += s; PageFieldList.Add(pf); }
            Selection.Set(s + n, 0);
            return n;
        }

        internal void ApplyFormat(int s, int len, Func<CharFormat, CharFormat> change)
        {
            if (len == 0) { BaseFormat = change(FormatAt(s, 0)); return; }
            for (int i = s; i < s + len; i++) Formats[i] = change(Formats[i]);
        }
    }

    public class MainText : TextPart { internal MainText(Document doc) : base(doc) { } }
    /// <summary>A text frame; the stand-in never creates any, so its collections stay empty.</summary>
    public class TextFrame : TextPart { internal TextFrame(Document doc) : base(doc) { } }

    public class HeaderFooter : TextPart
    {
        internal HeaderFooter(Document doc, HeaderFooterType type) : base(doc) { Type = type; TextFrames = new TextFrameCollection(); }
        public HeaderFooterType Type { get; private set; }
        public TextFrameCollection TextFrames { get; private set; }
        /// <summary>Leaves the header/footer editing mode; the stand-in has none, so this does nothing.</summary>
        public void Deactivate() { }
    }

    /// <summary>Start and length of the selected text of a text part; setting Start collapses the selection to a caret.</summary>
    public class Selection
    {
        private readonly TextPart part;
        private int start, length;
        internal Selection(TextPart owner) { part = owner; }

        internal void Set(int s, int len)
        {
            start = Math.Max(0, Math.Min(s, part.Length));
            length = Math.Max(0, Math.Min(len, part.Length - start));
        }

        public int Start { get { return Math.Min(start, part.Length); } set { Set(value, 0); } }
        public int Length { get { return Math.Max(0, Math.Min(length, part.Length - Start)); } set { Set(start, value); } }

        /// <summary>The selected text; setting it replaces the selection and leaves the caret behind the new text.</summary>
        public string Text
        {
            get { return part.Content.ToString(Start, Length); }
            set { int s = Start; int n = part.Edit(s, Length, value, null); Set(s + n, 0); }
        }

        /// <summary>Inserts a file's content at the selection, replacing it.</summary>
        public void Load(string path, StreamType streamType)
        {
            var doc = new Document();
            Formats.LoadFile(doc, path, streamType);
            part.InsertFrom(Start, Length, doc.Main, Formats.IsInternal(streamType));
        }

        private CharFormat Current { get { return part.FormatAt(Start, Length); } }
        private void Apply(Func<CharFormat, CharFormat> change) { part.ApplyFormat(Start, Length, change); }

        public Color ForeColor { get { return Current.ForeColor; } set { Apply(f => new CharFormat(f.FontName, f.FontSize, value, f.BackColor)); } }
        public Color TextBackColor { get { return Current.BackColor; } set { Apply(f => new CharFormat(f.FontName, f.FontSize, f.ForeColor, value)); } }
        public string FontName { get { return Current.FontName; } set { Apply(f => new CharFormat(value, f.FontSize, f.ForeColor, f.BackColor)); } }
        /// <summary>Font size in twips (180 = 9 pt).</summary>
        public int FontSize { get { return Current.FontSize; } set { Apply(f => new CharFormat(f.FontName, value, f.ForeColor, f.BackColor)); } }
    }

    /// <summary>Base of the collections: enumerates a snapshot, so the project may add and remove while it enumerates.</summary>
    public abstract class ItemCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;
        internal ItemCollection(List<T> items) { Items = items; }
        public int Count { get { return Items.Count; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Items.ToArray()).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ImageCollection : ItemCollection<Image>
    {
        private readonly TextPart part;
        internal ImageCollection(TextPart owner) : base(owner.ImageList) { part = owner; }

        /// <summary>Adds an image standing at a text position (clamped to the text).</summary>
        public bool Add(Image image, int textPosition) { return Take(image, 0, Math.Max(0, Math.Min(textPosition, part.Length)), Point.Empty, 0); }

        /// <summary>Adds an image fixed on a page at a location in twips from the page's top left corner.</summary>
        public bool Add(Image image, int page, Point location, ImageInsertionMode insertionMode) { return Take(image, Math.Max(1, page), -1, location, insertionMode); }

        public bool Remove(Image image)
        {
            if (!Items.Remove(image)) return false;
            image.Owner = null;          // TextPosition is kept, the project re-adds at it
            part.Doc.OnChanged(part);
            return true;
        }

        private bool Take(Image image, int page, int position, Point location, ImageInsertionMode mode)
        {
            if (image.Owner != null) image.Owner.ImageList.Remove(image);
            image.Owner = part; image.PageNumber = page; image.TextPosition = position; image.Location = location; image.InsertionMode = mode;
            Items.Add(image);
            part.Doc.OnChanged(part);
            return true;
        }
    }

    public class ApplicationFieldCollection : ItemCollection<ApplicationField>
    {
        private readonly TextPart part;
        internal ApplicationFieldCollection(TextPart owner) : base(owner.FieldList) { part = owner; }

        /// <summary>Inserts the field with its text at the selection (replacing it); the caret goes behind the field.</summary>
        public bool Add(ApplicationField field)
        {
            if (field.Owner != null) return false;
            int s = part.Selection.Start, n = part.Edit(s, part.Selection.Length, field.Text, null);
            field.Owner = part; field.Start = s; field.End = s + n;
            Items.Add(field);
            part.Selection.Set(s + n, 0);
            return true;
        }
    }

    public class PageNumberFieldCollection : ItemCollection<PageNumberField>
    {
        private readonly TextPart part;
        internal PageNumberFieldCollection(TextPart owner) : base(owner.PageFieldList) { part = owner; }

        /// <summary>Adds the field at the caret (the selection's start).</summary>
        public bool Add(PageNumberField field)
        {
            if (field.Owner != null) return false;
            field.Owner = part; field.Position = part.Selection.Start;
            Items.Add(field);
            part.Doc.OnChanged(part);
            return true;
        }
    }

    public class TextFrameCollection : ItemCollection<TextFrame> { internal TextFrameCollection() : base(new List<TextFrame>()) { } }
    /// <summary>The text parts of a document: its main text (the stand-in has no text frames).</summary>
    public class TextPartCollection : ItemCollection<TextPart> { internal TextPartCollection(Document doc) : base(new List<TextPart> { doc.Main }) { } }
}
