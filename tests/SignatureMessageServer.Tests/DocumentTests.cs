/*
 * Tests how TXReplaceContainer fills forms, end to end. NewForms builds a practice folder whose
 * forms folder holds a token list, header, footer and include templates and a PNG, and WriteTx
 * saves forms through a ServerTextControl. Prepare opens the practice data, sets the current
 * patient as document data, loads the form and runs PrepareDocument while a FormWatcher records
 * any message boxes. The tests read the result back through GetText, the header and footer parts
 * (PartText) and the images of GetHTML (HtmlImages). Further tests cover saving and reloading in
 * several formats, missing templates, the static plain-text helpers and ReplaceThreadMethod.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalvoTix;
using TXTextControl;
using Xunit;

namespace SignatureMessageServer.Tests
{
    /// <summary>The document job: a form filled through TXReplaceContainer with the current patient's data of the practice
    /// software (sample praxis.txt: Max Mustermann), joined as FormMessage.DokumentDrucken and FormEmail_Load join it.</summary>
    public class DocumentTests
    {
        /// <summary>
        /// Expected replacement of $PRAXIS$ in the sample practice data; the header assertions
        /// build their expected text from it.
        /// </summary>
        private const string Praxis = "Praxis Dr. med. Erika Beispiel";
        /// <summary>
        /// Expected text of the /inhalt/ token with CRLF line breaks, as the prepared document
        /// returns it; the plain-text test converts it to LF before comparing.
        /// </summary>
        private const string Inhalt = "Befund: unauffällig.\r\nTherapie: keine.";

        /// <summary>A practice folder whose Formulare/ holds the tokens, header\kopf.tx, footer\fuss.txt, include\block.rtf and rot.png.</summary>
        private static string NewForms(out string praxis, string duplikatPosition = "0")
        {
            praxis = TestSetup.NewPraxis();
            // The duplicate position goes into the program ini before any form is prepared.
            // PrepareLetter passes 2, and the letter test then sees an application field named
            // Duplikat1. The default 0 leaves $DUPLIKAT$ as text in the plain form test.
            TestSetup.WriteProgramIni(praxis, "DuplikatSettings", "Position", duplikatPosition);
            // StorageRoot is also the folder that Prepare hands to PrepareDocument, so the
            // templates written below are the ones it finds.
            string forms = new AppConfig(praxis).StorageRoot;
            // $NAME$ is padded with spaces in this list, yet every test expects it filled, so a
            // padded entry must keep working; $GEBDATUM$ is not listed and stays unfilled in the
            // plain-text test.
            File.WriteAllText(Path.Combine(forms, "variablen.txt"), "[Variablen]\r\n$ANREDE$\r\n $NAME$ \r\n$VORNAME$\r\n$PRAXIS$\r\n/inhalt/\r\n");
            Directory.CreateDirectory(Path.Combine(forms, "header"));
            Directory.CreateDirectory(Path.Combine(forms, "footer"));
            // The header template is itself a .tx form whose text carries a token, so included
            // header text is filled too and becomes "Kopf" followed by the practice name.
            WriteTx(Path.Combine(forms, "header", "kopf.tx"), null, null, "Kopf $PRAXIS$");
            File.WriteAllText(Path.Combine(forms, "footer", "fuss.txt"), "Fuss $NAME$");
            File.WriteAllText(Path.Combine(forms, "include", "block.rtf"), @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Block f\u252?r $VORNAME$}");
            // A red 4x3 image; the tests recognise it in the HTML as "4x3 ffff0000", the ARGB name
            // of its middle pixel.
            WritePng(Path.Combine(forms, "rot.png"), Color.Red, 4, 3);
            return forms;
        }

        /// <summary>
        /// Clears the whole bitmap to one colour before saving, so every pixel has it, including
        /// the middle pixel that HtmlImages reads.
        /// </summary>
        private static void WritePng(string file, Color color, int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
                bitmap.Save(file, ImageFormat.Png);
            }
        }

        /// <summary>A form as the practice's form editor saves it: main text, header and footer parts, an image at a text position.</summary>
        private static void WriteTx(string file, string header, string footer, string text, TXTextControl.Image image = null, int position = 0)
        {
            using (ServerTextControl tx = new ServerTextControl())
            {
                tx.Create();
                // Add reports whether the part was created, and text goes into the part only then;
                // a null header or footer leaves the form without that part.
                if (header != null && tx.HeadersAndFooters.Add(HeaderFooterType.Header))
                    tx.HeadersAndFooters.GetItem(HeaderFooterType.Header).Selection.Text = header;
                if (footer != null && tx.HeadersAndFooters.Add(HeaderFooterType.Footer))
                    tx.HeadersAndFooters.GetItem(HeaderFooterType.Footer).Selection.Text = footer;
                // The main text is set after the parts, through the main selection.
                tx.Selection.Text = text;
                // The image is placed at a character index of the main text; PrepareLetter passes
                // the index just after "Logo: ".
                if (image != null)
                    tx.Images.Add(image, position);
                // Saved in the control's internal Unicode format, the .tx kind of form this folder
                // holds.
                tx.Save(file, StreamType.InternalUnicodeFormat);
            }
        }

        /// <summary>The practice software with its current patient, the document set as the program sets it.</summary>
        private static JalririaClass OpenPraxis(string praxisFolder, string file)
        {
            // The container and the thread method fill tokens for the patient number set here, not
            // for whichever patient the data calls current.
            JalririaClass praxis = new JalririaClass();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            Assert.True(praxis.Open(praxisFolder));
            // PatientSuchen returns the current patient through the ref parameters; only the
            // number is used afterwards.
            Assert.True(praxis.PatientSuchen(ref patNr, ref name, ref vorname, ref gebDatum));
            praxis.SetDocumentData(patNr, 0, "", 1, 0, file);
            return praxis;
        }

        /// <summary>The job as the program joins it: current patient, document data, form loaded and prepared; the messages it shows.</summary>
        private static TXReplaceContainer Prepare(string praxisFolder, string file, bool previewMode, List<string> messages = null)
        {
            // The watcher is created before preparing, so message boxes raised inside
            // PrepareDocument are recorded and closed instead of blocking the test.
            using (FormWatcher watcher = new FormWatcher())
            {
                JalririaClass praxis = OpenPraxis(praxisFolder, file);
                TXReplaceContainer rc = new TXReplaceContainer();
                Assert.True(rc.LoadDocument(file));
                // The practice is passed by ref and its data fills the loaded form; the forms
                // folder is the same StorageRoot that NewForms wrote into.
                rc.PrepareDocument(new AppConfig(praxisFolder).StorageRoot, 1, ref praxis, previewMode);
                // The practice data is closed once preparing is done; the returned container holds
                // the finished document without it.
                praxis.Close();
                // Without a list to collect them, any message fails the test; with one, the caller
                // asserts on the messages itself.
                if (messages == null)
                    Assert.Empty(watcher.Messages);
                else
                    messages.AddRange(watcher.Messages);
                return rc;
            }
        }

        private static string PartText(TXReplaceContainer rc, HeaderFooterType type)
        {
            // Selects from 0 with Length int.MaxValue, so the whole part's text is read, not just
            // a current selection.
            HeaderFooter part = rc.serverTextControl.HeadersAndFooters.GetItem(type);
            part.Selection.Start = 0;
            part.Selection.Length = int.MaxValue;
            return part.Selection.Text;
        }

        /// <summary>The images of GetHTML in text order: alt, width x height, ARGB of the middle pixel.</summary>
        private static List<string> HtmlImages(string html)
        {
            List<string> images = new List<string>();
            // The pattern expects the attributes in the order src, width, height, alt, as GetHTML
            // writes them. Group 1 is the base64 PNG, decoded to a bitmap; groups 2 and 3 are the
            // size attributes and group 4 the alt text. For example, the red image gives " 4x3
            // ffff0000", with the empty alt before the space.
            foreach (Match m in Regex.Matches(html, "<img src=\"data:image/png;base64,([^\"]*)\" width=\"(\\d+)\" height=\"(\\d+)\" alt=\"([^\"]*)\">"))
                using (Bitmap b = new Bitmap(new MemoryStream(Convert.FromBase64String(m.Groups[1].Value))))
                    images.Add(string.Format("{0} {1}x{2} {3}", m.Groups[4].Value, m.Groups[2].Value, m.Groups[3].Value, b.GetPixel(b.Width / 2, b.Height / 2).Name));
            return images;
        }

        /// <summary>The letter of the preview (FormEmail_Load: PreviewMode true), the duplicate marked by a field (Position=2).</summary>
        private static TXReplaceContainer PrepareLetter(out string praxis)
        {
            // Duplicate position 2 turns the $DUPLIKAT$ marker into an application field instead
            // of text.
            string forms = NewForms(out praxis, "2");
            string logo = Path.Combine(forms, "logo.png");
            // logo.png is blue and 2x2, but the test expects the logo as 8x6 and blue: the image
            // keeps its size in the form and takes its pixels from the file named after IMAGE=.
            WritePng(logo, Color.Blue, 2, 2);
            // The text uses each tag once: landscape, duplicate, include, the content token twice,
            // an image file and the optional printer. The 60 trailing line breaks push the text
            // onto a second page, which preparing removes, as the one-page assertion checks.
            string form = Path.Combine(forms, "Brief.tx"), text = "<landscape>$DUPLIKAT$<include>block.rtf/>\nBrief an $VORNAME$ $NAME$\n/inhalt/\n"
                + "Nochmals: /inhalt/\nBild: <imfile:" + Path.Combine(forms, "rot.png") + "/>\nLogo: \n<optionalPrinter>PDF,Schacht 1,Schacht 2,Duplex_Modus/>" + new string('\n', 60);
            using (Bitmap old = new Bitmap(8, 6))   // the logo as it was when the form was made, to be recreated from logo.png
                WriteTx(form, "<header>kopf.tx/> Seite [page]", "<footer>fuss.txt/>", text, new TXTextControl.Image(old) { Name = "IMAGE=" + logo }, text.IndexOf("Logo: ") + 6);
            // Prepared with PreviewMode true; here <landscape> becomes a landscape section and the
            // printer tag fills OptionalPrinter, while the plain form test, prepared with false,
            // keeps <landscape> as text.
            TXReplaceContainer rc = Prepare(praxis, form, true);
            TestSetup.WriteProgramIni(praxis);      // the shipped duplicate position again
            return rc;
        }

        [Fact]
        public void DocumentJob_FillsTheFormForTheCurrentPatient()
        {
            string praxis;
            TXReplaceContainer rc = PrepareLetter(out praxis);

            // The include's text is the first line; the landscape and duplicate tags leave no
            // text. The content token is filled in both places, and the image and logo positions
            // hold no text. Trailing line breaks are trimmed because the prepared text ends with
            // the page's empty lines.
            Assert.Equal("Block für Max\r\nBrief an Max Mustermann\r\n" + Inhalt + "\r\nNochmals: " + Inhalt + "\r\nBild: \r\nLogo: ", rc.GetText().TrimEnd('\r', '\n'));
            // The included header template comes first, filled, then the form's own " Seite"; what
            // follows depends on how the page marker is replaced.
            Assert.StartsWith("Kopf " + Praxis + " Seite", PartText(rc, HeaderFooterType.Header));
            Assert.DoesNotContain("[page]", PartText(rc, HeaderFooterType.Header));
            Assert.Equal("Fuss Mustermann", PartText(rc, HeaderFooterType.Footer));
            // With Position 2 the duplicate marker becomes this single field rather than text,
            // which is why the expected text above has no $DUPLIKAT$.
            Assert.Equal(new[] { "Duplikat1" }, rc.serverTextControl.TextParts.OfType<MainText>().Single().ApplicationFields.Select(f => f.Name));
            // Both the container's flag and the format of section 1 must say landscape.
            Assert.True(rc.PageOrientation_Landscape && rc.serverTextControl.Sections[1].Format.Landscape);
            // Images in text order: first the red file image with an empty alt at its own 4x3,
            // then the logo with its recorded 8x6 size and the blue of logo.png.
            Assert.Equal(new[] { " 4x3 ffff0000", "IMAGE= 8x6 ff0000ff" }, HtmlImages(rc.GetHTML()));
            OptionalPrinterVariable printer = rc.OptionalPrinter;
            // The printer tag's comma list maps in order to printer name, bin 1 and bin 2; with
            // Duplex_Modus present, PrinterDuplex is true.
            Assert.Equal("True PDF/Schacht 1/Schacht 2 Duplex=True", string.Format("{0} {1}/{2}/{3} Duplex={4}", printer.Enabled, printer.PrinterName, printer.BinName1, printer.BinName2, printer.PrinterDuplex));
            Assert.Equal(1, rc.serverTextControl.Pages);     // the page the empty lines ran onto: removed
        }

        [Fact]
        public void PreparedDocument_SavedAndLoadedAgain_HoldsTheSameText_AlsoInTheEditor()
        {
            string praxis;
            TXReplaceContainer rc = PrepareLetter(out praxis);
            // The prepared text is the reference that every round trip below must match exactly.
            string text = rc.GetText();

            using (FormWatcher watcher = new FormWatcher())    // a failed load shows its exception
            {
                // Each format is saved, then loaded by a new container; .pdf is included, so a
                // saved PDF must also give back the same plain text.
                foreach (string ext in new[] { ".txt", ".rtf", ".tx", ".docx", ".pdf" })
                {
                    string file = Path.Combine(praxis, "Ergebnis" + ext);
                    Assert.True(rc.SaveDocument(file), ext);
                    TXReplaceContainer loaded = new TXReplaceContainer();
                    Assert.True(loaded.LoadDocument(file), ext);
                    Assert.Equal(text, loaded.GetText());
                }

                // a .tx document named .rtf (no RTF marker) loads as what it is, with its footer and images
                File.Copy(Path.Combine(praxis, "Ergebnis.tx"), Path.Combine(praxis, "Falsch.rtf"));
                TXReplaceContainer named = new TXReplaceContainer();
                Assert.True(named.LoadDocument(Path.Combine(praxis, "Falsch.rtf")));
                Assert.Equal(text, named.GetText());
                Assert.Equal("Fuss Mustermann", PartText(named, HeaderFooterType.Footer));
                // Images survive as well, compared through their alt, size and middle-pixel
                // summaries.
                Assert.Equal(HtmlImages(rc.GetHTML()), HtmlImages(named.GetHTML()));

                // HTML (the e-mail's body): read back, the same text and images
                string html = rc.GetHTML();
                TXReplaceContainer fromHtml = new TXReplaceContainer();
                fromHtml.SetHTML(html);
                Assert.Equal(text, fromHtml.GetText());
                // SetHTML followed by GetHTML must reproduce the HTML string exactly, not only its
                // text.
                Assert.Equal(html, fromHtml.GetHTML());

                // HTML as files: the images written beside it, referenced by their files
                string folder = Path.Combine(praxis, "Html");
                Directory.CreateDirectory(folder);
                string htm = rc.GetHTMLAsFiles(folder);
                // Within the given folder the page's file name is fixed as HTML.htm.
                Assert.Equal(Path.Combine(folder, "HTML.htm"), htm);
                MatchCollection sources = Regex.Matches(File.ReadAllText(htm), "<img src=\"([^\"]+)\"");
                // Two sources, one for each image of the letter, each a file name relative to the
                // folder.
                Assert.Equal(2, sources.Count);
                foreach (Match m in sources)
                    Assert.True(File.Exists(Path.Combine(folder, m.Groups[1].Value)), m.Groups[1].Value);

                // the signed PDF as it was handed over
                rc.PdfData = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x0A };
                Assert.True(rc.SaveSignedPDF(Path.Combine(praxis, "Signiert.pdf")));
                Assert.Equal(rc.PdfData, File.ReadAllBytes(Path.Combine(praxis, "Signiert.pdf")));

                // the editor control through TXHelperClass: saved and loaded again, the same text
                TextControl editor = new TextControl();
                // The editor is loaded from the .tx saved above, so it holds the same prepared
                // document.
                editor.Load(Path.Combine(praxis, "Ergebnis.tx"), StreamType.InternalUnicodeFormat);
                TXHelperClass helper = new TXHelperClass(ref editor);
                // Each save through the helper is loaded into a fresh TextControl by a second
                // helper and compared as plain text.
                foreach (string ext in new[] { ".txt", ".rtf", ".html", ".docx" })
                {
                    string file = Path.Combine(praxis, "Editor" + ext), loaded;
                    Assert.True(helper.SaveToFile(file), ext);
                    TextControl other = new TextControl();
                    Assert.True(new TXHelperClass(ref other).LoadFromFile(file), ext);
                    other.Save(out loaded, StringStreamType.PlainText);
                    Assert.Equal(text, loaded);
                }
                // plain text named .rtf is not a Word document either: shown as plain text, answered false
                string notiz = Path.Combine(praxis, "Notiz.rtf"), shown;
                File.WriteAllText(notiz, "Notiz für $NAME$");
                // LoadFromFile answers false yet leaves the file's text shown in the editor, as
                // the next assertion checks.
                Assert.False(helper.LoadFromFile(notiz));
                editor.Save(out shown, StringStreamType.PlainText);
                Assert.Equal("Notiz für $NAME$", shown);
                // A file that does not exist also answers false; like the other failures it shows
                // no message, as the final check on the watcher requires.
                Assert.False(helper.LoadFromFile(Path.Combine(praxis, "Fehlt.rtf")));
                Assert.Empty(watcher.Messages);
            }
        }

        [Fact]
        public void PlainForm_AsPrinted_GetsItsHeaderAndLeavesDuplikatAndLandscapeToPrinting()
        {
            string praxis;
            string forms = NewForms(out praxis);
            string form = Path.Combine(forms, "Termin.txt");
            File.WriteAllText(form, "<headerfooter>kopf.tx/>$DUPLIKAT$<landscape>\nSehr geehrte(r) $ANREDE$ $NAME$,\n/inhalt/");

            TXReplaceContainer rc = Prepare(praxis, form, false);     // as FormMessage.DokumentDrucken: PreviewMode false

            // With PreviewMode false and duplicate position 0, $DUPLIKAT$ and <landscape> stay as
            // text for printing, while <headerfooter> is consumed and $ANREDE$ is filled.
            Assert.Equal("$DUPLIKAT$<landscape>\r\nSehr geehrte(r) Herr Mustermann,\r\n" + Inhalt, rc.GetText());
            // <headerfooter> put the template into the header part, with the practice token
            // filled.
            Assert.Equal("Kopf " + Praxis, PartText(rc, HeaderFooterType.Header));
            Assert.False(rc.PageOrientation_Landscape || rc.serverTextControl.Sections[1].Format.Landscape);
            Assert.False(rc.OptionalPrinter.Enabled);             // PrintDocument takes the practice's printer
        }

        [Fact]
        public void MissingTemplatesAndImage_EndInTheirMessages_TheRestIsPrepared()
        {
            string praxis;
            string forms = NewForms(out praxis);
            string form = Path.Combine(forms, "Fehlt.tx");
            // One missing header template, one missing include, one image path that does not exist
            // and one that does; the footer template exists.
            WriteTx(form, "<header>fehlt.tx/>", "<footer>fuss.txt/>", "<include>fehlt.txt/>\n$VORNAME$ $NAME$\n<imfile:/nicht/da.png/>\n<imfile:" + Path.Combine(forms, "rot.png") + "/>");

            List<string> messages = new List<string>();
            TXReplaceContainer rc = Prepare(praxis, form, true, messages);

            string title = System.Windows.Forms.Application.ProductName + ": ";   // the program's, here the test runner's
            // One message each for the missing header, the missing include and the failed image,
            // in that order; the existing image and the footer raise none.
            Assert.Equal(3, messages.Count);
            // The expected path is the forms folder, the tag's folder name and the file name,
            // joined with backslashes.
            Assert.Equal(title + "Template '<header>fehlt.tx/>' not found.\nEXPECTED AT :\n" + forms + @"\header\fehlt.tx", messages[0]);
            Assert.Equal(title + "Template '<include>fehlt.txt/>' not found.\nEXPECTED AT :\n" + forms + @"\include\fehlt.txt", messages[1]);
            Assert.Matches(@"^Image Exception: .+\nFile: <imfile:/nicht/da.png/> >$", messages[2]);

            // Tags that failed stay in the text as written, while the tokens around them are still
            // filled.
            Assert.Equal("<include>fehlt.txt/>\r\nMax Mustermann\r\n<imfile:/nicht/da.png/>\r\n", rc.GetText());
            Assert.Equal("Fuss Mustermann", PartText(rc, HeaderFooterType.Footer));
            // Only the image whose file exists is inserted.
            Assert.Equal(new[] { " 4x3 ffff0000" }, HtmlImages(rc.GetHTML()));
        }

        [Fact]
        public void PlainTextAndThreadMethod_AreFilledForThePatient()
        {
            string praxisFolder;
            string forms = NewForms(out praxisFolder);
            // An empty file name: the plain-text helpers need the patient but no loaded form.
            JalririaClass praxis = OpenPraxis(praxisFolder, "");
            // $GEBDATUM$ is not in the token list and stays; the last /inhalt lacks its closing
            // slash and stays too. The content's CRLF comes back as LF in plain text.
            Assert.Equal("Guten Tag Herr Mustermann ($GEBDATUM$), " + Praxis + "\n" + Inhalt.Replace("\r\n", "\n") + "\n/inhalt",
                TXReplaceContainer.PrepareDocument_SimpleText("Guten Tag $ANREDE$ $NAME$ ($GEBDATUM$), $PRAXIS$\n/inhalt/\n/inhalt", forms, 0, ref praxis, true));
            // A forms folder that does not exist yields an empty string, not the unfilled text.
            Assert.Equal("", TXReplaceContainer.PrepareDocument_SimpleText("$NAME$", Path.Combine(forms, "fehlt"), 0, ref praxis, true));
            string brief = "<header>kopf.txt/>Brief";
            List<string> tags = new List<string>();
            // Returns the number of start-to-end matches and adds each whole tag, both delimiters
            // included, to tags.
            Assert.Equal(1, TXReplaceContainer.FindText_SimpleText(ref brief, "<header>", "/>", ref tags));
            Assert.Equal(new[] { "<header>kopf.txt/>" }, tags);

            // the thread method prepares the form named by the description token and hands back its text
            File.WriteAllText(Path.Combine(forms, "Unterschrift.txt"), "Unterschrift von $VORNAME$ $NAME$");
            TXReplaceContainer rc = new TXReplaceContainer();
            // The outer_ fields are the thread method's inputs; the description token names a form
            // file inside the forms folder.
            rc.outer_formular_path = forms;
            rc.outer_SignatureDescriptionToken = "Unterschrift.txt";
            rc.outer_jalririaClass = praxis;
            // The container itself is the thread argument; the filled text replaces
            // outer_SignatureDescriptionToken.
            rc.ReplaceThreadMethod(rc);
            Assert.Equal("Unterschrift von Max Mustermann", rc.outer_SignatureDescriptionToken);
            // Closed only after the thread method has used the practice data.
            praxis.Close();
        }
    }
}
