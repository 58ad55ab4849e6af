// Stand-in for TX Text Control (commercial word-processing engine, not available here): loading and saving.
// Plain text, simple HTML and simple RTF are read and written as text; InternalUnicodeFormat, and the formats the
// stand-in cannot render (MSWord, WordprocessingML, AdobePDF, AdobePDFA), use one own binary format that keeps all.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TXTextControl
{
    internal static class Formats
    {
        private const string Magic = "TXTextControl stand-in document";
        private const int Version = 1;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly Encoding Ansi = GetAnsi();
        private static readonly HashSet<string> RtfSkipped = new HashSet<string>(("fonttbl colortbl stylesheet info pict object fldinst header headerl "
            + "headerr headerf footer footerl footerr footerf footnote listtable listoverridetable rsidtbl generator themedata datastore latentstyles").Split(' '));

        private static Encoding GetAnsi() { try { return Encoding.GetEncoding(1252); } catch (Exception) { return Latin1; } }

        public static bool IsInternal(StreamType t)
        { return t != StreamType.PlainText && t != StreamType.PlainAnsiText && t != StreamType.RichTextFormat && t != StreamType.HTMLFormat; }

        // ---- files ----

        public static void LoadFile(Document doc, string path, StreamType type)
        {
            byte[] data = File.ReadAllBytes(path);
            if (IsInternal(type)) { ReadInternal(doc, data); return; }
            string text;
            if (type == StreamType.RichTextFormat) text = Latin1.GetString(data);
            else using (var r = new StreamReader(new MemoryStream(data), type == StreamType.PlainAnsiText ? Encoding.Default : Encoding.UTF8, true)) text = r.ReadToEnd();
            LoadText(doc, text, type, Path.GetDirectoryName(Path.GetFullPath(path)));
        }

        public static void SaveFile(Document doc, string path, StreamType type)
        {
            if (IsInternal(type)) { File.WriteAllBytes(path, WriteInternal(doc)); return; }
            Encoding enc = type == StreamType.PlainAnsiText ? Encoding.Default
                : type == StreamType.RichTextFormat ? Encoding.ASCII : new UTF8Encoding(type == StreamType.PlainText);
            byte[] bom = type == StreamType.PlainText ? enc.GetPreamble() : new byte[0];   // only Unicode plain text gets a BOM
            File.WriteAllBytes(path, bom.Concat(enc.GetBytes(SaveText(doc, type, path))).ToArray());
        }

        // ---- text formats ----

        public static void LoadText(Document doc, string text, StreamType type, string baseDir)
        {
            doc.Reset();
            if (type == StreamType.HTMLFormat) ReadHtml(doc.Main, text ?? "", baseDir);
            else if (type == StreamType.RichTextFormat) doc.Main.Edit(0, 0, ReadRtf(text ?? ""), null);
            else doc.Main.Edit(0, 0, text, null);
            doc.Main.Selection.Set(0, 0);
            doc.OnChanged(doc.Main);
        }

        /// <summary>The main text as plain text (CR LF line ends), HTML or RTF; htmlPath (or null) is where HTML file references go.</summary>
        public static string SaveText(Document doc, StreamType type, string htmlPath)
        {
            if (type == StreamType.HTMLFormat) return WriteHtml(doc.Main, htmlPath);
            if (type == StreamType.RichTextFormat) return WriteRtf(doc.Main);
            return doc.Main.Content.ToString().Replace("\n", "\r\n");
        }

        private static string WriteHtml(TextPart p, string htmlPath)
        {
            // The HTML holds only the text, paragraphs and images that stand at a text position.
            // Character formats and fields are left out, whereas TX Text Control's HTML export
            // carries character formatting.
            var sb = new StringBuilder("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"></head><body>\r\n<p>");
            string t = p.Content.ToString();
            var images = p.ImageList.Where(i => i.PageNumber == 0 && i.Data != null).ToList();
            int count = 0;
            for (int i = 0; i <= t.Length; i++)
            {
                foreach (var img in images.Where(x => x.TextPosition == i)) sb.Append(ImageTag(img, htmlPath, ++count));
                if (i == t.Length) break;
                char c = t[i];
                if (c == '\n') sb.Append("</p>\r\n<p>");
                else if (c == '\t' || (c >= ' ' && c != '&' && c != '<' && c != '>' && c != '"')) sb.Append(c);
                else sb.Append("&#").Append((int)c).Append(';');
            }
            return sb.Append("</p>\r\n</body></html>\r\n").ToString();
        }

        private static string ImageTag(Image img, string htmlPath, int number)
        {
            string src;
            if (img.SaveMode == ImageSaveMode.SaveAsFileReference && htmlPath != null)
            {
                string name = Path.GetFileNameWithoutExtension(htmlPath) + "_" + number + ".png";
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(htmlPath)), name), img.Data);
                src = Uri.EscapeDataString(name);
            }
            else src = "data:image/png;base64," + Convert.ToBase64String(img.Data);
            return string.Format("<img src=\"{0}\" width=\"{1}\" height=\"{2}\" alt=\"{3}\">", src,
                img.Size.Width * img.HorizontalScaling / 100, img.Size.Height * img.VerticalScaling / 100, WebUtility.HtmlEncode(img.Name ?? ""));
        }

        /// <summary>Text without tags: entities decoded, br and the ends of blocks (p, div, h1-h6, li, tr) become line ends.</summary>
        private static void ReadHtml(TextPart p, string html, string baseDir)
        {
            var body = Regex.Match(html, @"<body[^>]*>(.*?)(</body>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (body.Success) html = body.Groups[1].Value;
            html = Regex.Replace(html, @"<(head|style|script|title)\b[^>]*>.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @">\s*[\r\n]\s*", ">");
            html = Regex.Replace(html, @"\s*[\r\n]\s*<", "<");
            html = Regex.Replace(html, @"\s*[\r\n]+\s*", " ");
            var sb = new StringBuilder();
            var images = new List<Image>();
            bool blockEnd = false;
            foreach (Match m in Regex.Matches(html, @"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|[^<]+|<"))
            {
                string tag = m.Groups[2].Value.ToLowerInvariant();
                bool closing = m.Groups[1].Length > 0;
                if (!m.Groups[2].Success) { sb.Append(WebUtility.HtmlDecode(m.Value)); blockEnd = false; }
                else if (tag == "br") { sb.Append('\n'); blockEnd = false; }
                else if (closing && Regex.IsMatch(tag, "^(p|div|h[1-6]|li|tr)$")) { sb.Append('\n'); blockEnd = true; }
                else if (tag == "img" && !closing)
                {
                    var img = ReadImageTag(m.Groups[3].Value, baseDir);
                    if (img != null) { img.TextPosition = sb.Length; images.Add(img); blockEnd = false; }
                }
            }
            if (blockEnd) sb.Length--;                      // the last block's end is not a line of its own
            p.Edit(0, 0, sb.ToString(), null);
            foreach (var img in images) { img.Owner = p; img.TextPosition = Math.Min(img.TextPosition, p.Length); p.ImageList.Add(img); }
        }

        private static Image ReadImageTag(string attributes, string baseDir)
        {
            Func<string, string> attr = name =>
            {
                var m = Regex.Match(attributes, name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
                return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value) : null;
            };
            string src = attr("src");
            if (src == null) return null;
            try
            {
                byte[] data = null;
                if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) data = Convert.FromBase64String(src.Substring(src.IndexOf(',') + 1));
                else
                {
                    string file = Path.Combine(baseDir ?? "", Uri.UnescapeDataString(src));
                    if (File.Exists(file)) data = File.ReadAllBytes(file);
                }
                if (data == null) return null;
                var img = Image.FromData(data);
                img.Name = attr("alt") ?? "";
                return img;
            }
            catch (Exception) { return null; }               // an unreadable picture is left out, as a browser would
        }

        /// <summary>
        /// The whole text is written in the font and size of its first character, with no colours,
        /// images or fields. RTF saved by this stub therefore loses formatting that TX Text Control
        /// keeps in its own RTF output.
        /// </summary>
        private static string WriteRtf(TextPart p)
        {
            CharFormat f = p.FormatAt(0, 0);
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 ");
            sb.Append(f.FontName).Append(@";}}").Append("\r\n").Append(@"\f0\fs").Append(f.FontSize / 10).Append(' ');
            foreach (char c in p.Content.ToString())
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case '\n': sb.Append(@"\par").Append("\r\n"); break;
                    case '\t': sb.Append(@"\tab "); break;
                    case '\f': sb.Append(@"\page "); break;
                    default:
                        if (c >= ' ' && c < 0x80) sb.Append(c);
                        else sb.Append(@"\u").Append((short)c).Append('?');
                        break;
                }
            }
            return sb.Append("}\r\n").ToString();
        }

        /// <summary>The text of an RTF document: control words and groups such as the font table are skipped.</summary>
        private static string ReadRtf(string s)
        {
            // Only the characters come through: font, size and colour control words are read past
            // and dropped. TX Text Control, by contrast, applies the RTF formatting to the text it
            // loads.
            if (!s.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal)) throw new FormatException("The data is not RTF.");
            var sb = new StringBuilder();
            var stack = new Stack<KeyValuePair<bool, int>>();
            bool skip = false;
            int uc = 1, pending = 0, i = 0;
            Action<char> emit = c => { if (pending > 0) pending--; else if (!skip) sb.Append(c); };
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '{') { stack.Push(new KeyValuePair<bool, int>(skip, uc)); continue; }
                if (c == '}') { if (stack.Count > 0) { var st = stack.Pop(); skip = st.Key; uc = st.Value; } continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\') { emit(c); continue; }
                if (i >= s.Length) break;
                char d = s[i++];
                if (d == '\\' || d == '{' || d == '}') emit(d);
                else if (d == '*') skip = true;
                else if (d == '~') emit('\u00A0');
                else if (d == '\r' || d == '\n') emit('\n');
                else if (d == '\'' && i + 2 <= s.Length) { emit(Ansi.GetString(new[] { Convert.ToByte(s.Substring(i, 2), 16) })[0]); i += 2; }
                else if (char.IsLetter(d))
                {
                    int ws = i - 1;
                    while (i < s.Length && char.IsLetter(s[i])) i++;
                    string word = s.Substring(ws, i - ws);
                    int ns = i;
                    if (i < s.Length && s[i] == '-') i++;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    int num;
                    int.TryParse(s.Substring(ns, i - ns), out num);
                    if (i < s.Length && s[i] == ' ') i++;
                    switch (word)
                    {
                        case "par": case "line": case "row": emit('\n'); break;
                        case "tab": case "cell": emit('\t'); break;
                        case "page": emit('\f'); break;
                        case "uc": uc = num; break;
                        case "u": emit((char)(num < 0 ? num + 65536 : num)); pending = uc; break;
                        default: if (RtfSkipped.Contains(word)) skip = true; break;
                    }
                }
            }
            return sb.ToString();
        }

        // ---- own binary format: everything the model holds ----

        public static byte[] WriteInternal(Document doc)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Magic); w.Write(Version); w.Write((int)doc.Unit);
                w.Write(doc.SectionList.Count);
                foreach (var sec in doc.SectionList)
                {
                    SectionFormat f = sec.Format;
                    w.Write(sec.Start); w.Write(f.Width); w.Write(f.Height); foreach (double m in f.Margins) w.Write(m);
                    w.Write(f.RestartPageNumbering);
                    w.Write(sec.HeadersAndFooters.Count);
                    foreach (var hf in sec.HeadersAndFooters.Items) { w.Write((int)hf.Type); WritePart(w, hf); }
                }
                WritePart(w, doc.Main);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static void ReadInternal(Document doc, byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                string magic = null;
                try { magic = r.ReadString(); } catch (Exception) { }
                if (magic != Magic || r.ReadInt32() != Version) throw new FormatException("The data is not a document of the TXTextControl stand-in.");
                doc.Reset();
                doc.Unit = (MeasuringUnit)r.ReadInt32();
                doc.SectionList.Clear();
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    var sec = new Section(doc);
                    SectionFormat f = sec.Format;
                    sec.Start = r.ReadInt32(); f.Width = r.ReadDouble(); f.Height = r.ReadDouble();
                    for (int k = 0; k < 4; k++) f.Margins[k] = r.ReadDouble();
                    f.RestartPageNumbering = r.ReadBoolean();
                    for (int h = r.ReadInt32(); h > 0; h--)
                    { var type = (HeaderFooterType)r.ReadInt32(); sec.HeadersAndFooters.Add(type); ReadPart(r, sec.HeadersAndFooters.GetItem(type)); }
                    doc.SectionList.Add(sec);
                }
                ReadPart(r, doc.Main);
            }
            doc.Main.Selection.Set(0, 0);
            doc.OnChanged(doc.Main);
        }

        private static void WriteFormat(BinaryWriter w, CharFormat f) { w.Write(f.FontName); w.Write(f.FontSize); w.Write(f.ForeColor.ToArgb()); w.Write(f.BackColor.ToArgb()); }
        private static CharFormat ReadFormat(BinaryReader r)
        { return new CharFormat(r.ReadString(), r.ReadInt32(), System.Drawing.Color.FromArgb(r.ReadInt32()), System.Drawing.Color.FromArgb(r.ReadInt32())); }

        private static void WritePart(BinaryWriter w, TextPart p)
        {
            w.Write(p.Content.ToString());
            var runs = new List<int>();                       // starts of runs of equal format
            for (int i = 0; i < p.Formats.Count; i++) if (i == 0 || !p.Formats[i].SameAs(p.Formats[i - 1])) runs.Add(i);
            w.Write(runs.Count);
            for (int k = 0; k < runs.Count; k++)
            {
                w.Write((k + 1 < runs.Count ? runs[k + 1] : p.Formats.Count) - runs[k]);
                WriteFormat(w, p.Formats[runs[k]]);
            }
            WriteFormat(w, p.BaseFormat);
            w.Write(p.ImageList.Count);
            foreach (var img in p.ImageList)
            {
                w.Write(img.Name ?? ""); w.Write(img.FileName ?? "");
                w.Write(img.Data == null ? 0 : img.Data.Length); if (img.Data != null) w.Write(img.Data);
                w.Write(img.Size.Width); w.Write(img.Size.Height); w.Write(img.HorizontalScaling); w.Write(img.VerticalScaling);
                w.Write(img.Sizeable); w.Write(img.Moveable); w.Write((int)img.SaveMode); w.Write(img.TextPosition);
                w.Write(img.PageNumber); w.Write(img.Location.X); w.Write(img.Location.Y); w.Write((int)img.InsertionMode); w.Write(img.ZIndex);
            }
            w.Write(p.FieldList.Count);
            foreach (var af in p.FieldList)
            {
                w.Write(af.Name ?? ""); w.Write(af.Start); w.Write(af.End);
                w.Write(af.DoubledInputPosition); w.Write(af.Deleteable); w.Write(af.Editable); w.Write(af.ShowActivated);
            }
            w.Write(p.PageFieldList.Count);
            foreach (var pf in p.PageFieldList)
            {
                w.Write(pf.Position); w.Write(pf.StartNumber); w.Write((int)pf.NumberFormat); w.Write(pf.ShowNumberOfPages); w.Write(pf.DoubledInputPosition);
            }
        }

        private static void ReadPart(BinaryReader r, TextPart p)
        {
            p.Content.Append(r.ReadString());
            for (int n = r.ReadInt32(); n > 0; n--) { int length = r.ReadInt32(); p.Formats.AddRange(Enumerable.Repeat(ReadFormat(r), length)); }
            if (p.Formats.Count != p.Content.Length) throw new FormatException("Broken document: formats do not cover the text.");
            p.BaseFormat = ReadFormat(r);
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                var img = new Image { Name = r.ReadString() };
                string file = r.ReadString();
                byte[] data = r.ReadBytes(r.ReadInt32());
                img.Restore(file, data.Length > 0 ? data : null);
                img.Size = new System.Drawing.Size(r.ReadInt32(), r.ReadInt32()); img.HorizontalScaling = r.ReadInt32(); img.VerticalScaling = r.ReadInt32();
                img.Sizeable = r.ReadBoolean(); img.Moveable = r.ReadBoolean(); img.SaveMode = (ImageSaveMode)r.ReadInt32();
                img.TextPosition = r.ReadInt32(); img.PageNumber = r.ReadInt32(); img.Location = new System.Drawing.Point(r.ReadInt32(), r.ReadInt32());
                img.InsertionMode = (ImageInsertionMode)r.ReadInt32(); img.ZIndex = r.ReadInt32(); img.Owner = p;
                p.ImageList.Add(img);
            }
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                var af = new ApplicationField { Name = r.ReadString(), Owner = p, Start = r.ReadInt32(), End = r.ReadInt32() };
                af.DoubledInputPosition = r.ReadBoolean(); af.Deleteable = r.ReadBoolean(); af.Editable = r.ReadBoolean(); af.ShowActivated = r.ReadBoolean();
                p.FieldList.Add(af);
            }
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                int pos = r.ReadInt32();
                p.PageFieldList.Add(new PageNumberField(r.ReadInt32(), (NumberFormat)r.ReadInt32())
                    { ShowNumberOfPages = r.ReadBoolean(), DoubledInputPosition = r.ReadBoolean(), Position = pos, Owner = p });
            }
        }
    }
}
