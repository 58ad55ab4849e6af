// Stand-in for TX Text Control (commercial word-processing engine, not available here): ServerTextControl
// (the windowless engine) and TextControl (the Windows Forms control), both thin fronts of one Document model.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace TXTextControl
{
    public class ServerTextControl : IDisposable
    {
        internal readonly Document Doc = new Document();
        public ServerTextControl() { BackColor = Color.White; }
        /// <summary>
        /// Does nothing in this stub, while TX Text Control needs Create before a ServerTextControl
        /// can be used.
        /// </summary>
        public void Create() { }
        public void Dispose() { Doc.Reset(); }
        public object SpellChecker { get; set; }
        public Color BackColor { get; set; }
        public Selection Selection { get { return Doc.Main.Selection; } }
        public void Select(int start, int length) { Doc.Main.Selection.Set(start, length); }
        public void SelectAll() { Select(0, int.MaxValue); }
        /// <summary>Getting it answers the caret's page, line and column with its TextPosition; setting it moves the caret there.</summary>
        public InputPosition InputPosition { get { return Doc.GetInputPosition(); } set { Doc.SetInputPosition(value); } }
        public int Pages { get { return Doc.Paginate().Count; } }
        public Page[] GetPages() { return Doc.GetPages(); }

        public MeasuringUnit PageUnit { get { return Doc.Unit; } set { Doc.Unit = value; } }
        public PageSize PageSize { get { return Doc.Sections[1].Format.PageSize; } set { Doc.Sections[1].Format.PageSize = value; } }
        public PageMargins PageMargins { get { return Doc.Sections[1].Format.PageMargins; } }
        public HeaderFooterCollection HeadersAndFooters { get { return Doc.Sections[1].HeadersAndFooters; } }
        /// <summary>The main text's images (text-positioned and page-fixed).</summary>
        public ImageCollection Images { get { return Doc.Main.Images; } }
        public SectionCollection Sections { get { return Doc.Sections; } }
        public TextPartCollection TextParts { get { return Doc.TextParts; } }
        public void Print(PrintDocument printDocument) { Doc.Print(printDocument); }
        public void Load(string path, StreamType streamType) { Formats.LoadFile(Doc, path, streamType); }
        /// <summary>
        /// The LoadSettings argument is ignored in this stub, unlike TX Text Control, which applies
        /// it.
        /// </summary>
        public void Load(string path, StreamType streamType, LoadSettings settings) { Formats.LoadFile(Doc, path, streamType); }
        public void Load(string text, StringStreamType streamType) { Formats.LoadText(Doc, text, (StreamType)streamType, null); }
        public void Load(byte[] data, BinaryStreamType streamType) { Formats.ReadInternal(Doc, data); }
        public void Save(string path, StreamType streamType) { Formats.SaveFile(Doc, path, streamType); }
        /// <summary>
        /// The SaveSettings argument is ignored in this stub, unlike TX Text Control, which applies
        /// it.
        /// </summary>
        public void Save(string path, StreamType streamType, SaveSettings settings) { Formats.SaveFile(Doc, path, streamType); }
        public void Save(out string text, StringStreamType streamType) { text = Formats.SaveText(Doc, (StreamType)streamType, null); }
        public void Save(out byte[] data, BinaryStreamType streamType) { data = Formats.WriteInternal(Doc); }
    }

    /// <summary>Shows and edits the main text of its document in a multi-line text box; edits go into the model.</summary>
    public class TextControl : Control
    {
        internal readonly Document Doc = new Document();
        private readonly TextBox box = new TextBox { Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        private bool syncing;

        public TextControl()
        {
            Controls.Add(box);
            box.TextChanged += BoxChanged;
            Doc.Changed += (s, e) => ShowDocument();
        }
        /// <summary>
        /// ButtonBar and StatusBar are only stored in this stub; TX Text Control connects them to
        /// the control.
        /// </summary>
        public ButtonBar ButtonBar { get; set; }
        public StatusBar StatusBar { get; set; }
        public ViewMode ViewMode { get; set; }
        public Selection Selection { get { return Doc.Main.Selection; } }
        public void SelectAll() { Doc.Main.Selection.Set(0, int.MaxValue); }
        public MeasuringUnit PageUnit { get { return Doc.Unit; } set { Doc.Unit = value; } }
        public PageSize PageSize { get { return Doc.Sections[1].Format.PageSize; } set { Doc.Sections[1].Format.PageSize = value; } }
        public PageMargins PageMargins { get { return Doc.Sections[1].Format.PageMargins; } }
        public SectionCollection Sections { get { return Doc.Sections; } }

        public void Load(string path, StreamType streamType) { Formats.LoadFile(Doc, path, streamType); }
        public void Load(string path, StreamType streamType, LoadSettings settings) { Formats.LoadFile(Doc, path, streamType); }
        public void Load(string text, StringStreamType streamType) { Formats.LoadText(Doc, text, (StreamType)streamType, null); }
        public void Load(byte[] data, BinaryStreamType streamType) { Formats.ReadInternal(Doc, data); }
        public void Save(string path, StreamType streamType) { Formats.SaveFile(Doc, path, streamType); }
        public void Save(string path, StreamType streamType, SaveSettings settings) { Formats.SaveFile(Doc, path, streamType); }
        public void Save(out string text, StringStreamType streamType) { text = Formats.SaveText(Doc, (StreamType)streamType, null); }
        public void Save(out byte[] data, BinaryStreamType streamType) { data = Formats.WriteInternal(Doc); }

        private void ShowDocument()
        {
            if (syncing) return;
            syncing = true;
            try { box.Text = Doc.Main.Content.ToString().Replace("\n", "\r\n"); }
            finally { syncing = false; }
        }

        /// <summary>Applies the user's typing to the model as one replacement (common head and tail kept), so positions shift.</summary>
        private void BoxChanged(object sender, EventArgs e)
        {
            if (syncing) return;
            string now = TextPart.Normalize(box.Text), old = Doc.Main.Content.ToString();
            int head = 0, tail = 0;
            while (head < now.Length && head < old.Length && now[head] == old[head]) head++;
            while (tail < now.Length - head && tail < old.Length - head && now[now.Length - 1 - tail] == old[old.Length - 1 - tail]) tail++;
            syncing = true;
            try { Doc.Main.Edit(head, old.Length - head - tail, now.Substring(head, now.Length - head - tail), null); }
            finally { syncing = false; }
        }
    }
}
