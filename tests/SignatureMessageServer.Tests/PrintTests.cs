/*
 * Prints practice forms through the program's own print path and checks the PDFs the CUPS queue
 * "PDF" produces for them. Each test builds a fresh practice folder, and Dokument writes the
 * program ini for it. Dokument then runs DokumentDrucken inside a FormWatcher and hands that call
 * to Printed. Printed snapshots the PDF folder, starts the print, and polls until the new PDFs are
 * finished, then returns their text in job order. The program ini, Formulare.ci,
 * JobsPrintDebugFile.txt, JOBS and the current directory are shared by the whole process, so the
 * tests that change them restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// Printing as the program does it (FormMessage.DokumentDrucken) on the CUPS queue "PDF" of scripts/services.sh,
    /// whose cups-pdf backend leaves each job as a PDF; and the fonts TXReplaceContainer adds for a print.
    /// </summary>
    public class PrintTests
    {
        /// <summary>
        /// The folder of the runner's executable, where the tests place Formulare.ci,
        /// JobsPrintDebugFile.txt and JOBS for the program to find.
        /// </summary>
        private static readonly string ExeFolder = Path.GetDirectoryName(Application.ExecutablePath);

        [Fact]
        public void DokumentPrintsTheCopiesTheSecondSetAsDuplikat()
        {
            // as the shipped ini has it: the practice folder relative to the working directory
            string praxis = TestSetup.NewPraxis(), cwd = Environment.CurrentDirectory;
            string[] sets;
            try
            {
                // Moves to the practice's parent so that the bare folder name passed below
                // resolves there, as a relative path in the shipped ini would.
                Environment.CurrentDirectory = Path.GetDirectoryName(praxis);
                // Two copies are expected to arrive as two separate PDF jobs, one per copy.
                sets = Dokument(Path.GetFileName(praxis), "Brief.txt", 2, 2);
            }
            finally
            {
                // Restored even when the print fails, because the working directory is
                // process-wide and the other tests pass absolute paths.
                Environment.CurrentDirectory = cwd;
            }

            foreach (string set in sets)
            {
                Assert.Contains("Praxis Dr. Muster - Musterstraße 1 - 12345 Musterstadt", set);   // <include>kopf.txt/>
                Assert.Contains("Brief an Max Mustermann, geboren am 01.02.1960", set);
                Assert.Contains("Sehr geehrte(r) Herr Mustermann,", set);
                // A leftover '$' would mean a placeholder was not replaced.
                Assert.DoesNotContain("$", set);
            }
            // Only the second set is marked, so the first copy counts as the original.
            Assert.DoesNotContain("Duplikat", sets[0]);
            Assert.StartsWith("Duplikat", sets[1]);                    // Position=0 of the shipped ini: header
        }

        [Theory]
        [InlineData("1", true)]     // footer: at the page's bottom
        [InlineData("2", true)]     // text field where $DUPLIKAT$ stands
        [InlineData("3", false)]    // watermark: TXRLogo.png, no text
        public void DuplikatStandsWhereTheIniSays(string position, bool asText)
        {
            // The trailing triple overrides Position in the DuplikatSettings section on top of the
            // shipped ini.
            string[] sets = Dokument(TestSetup.NewPraxis(), "Brief.txt", 2, 2, "DuplikatSettings", "Position", position);

            Assert.DoesNotContain("Duplikat", sets[0]);
            // Position 3 draws an image, so pdftotext finds no "Duplikat" text in that set.
            Assert.Equal(asText, sets[1].Contains("Duplikat"));
            if (asText)
                Assert.True(sets[1].IndexOf("Duplikat") > sets[1].IndexOf("hiermit bestätigen wir Ihren Termin."), sets[1]);
        }

        [Fact]
        public void FormulareCiAndOptionalPrinterTagWinOverThePracticesPrinter()
        {
            // the practice software names a printer that does not exist (Mono throws when a PrintDocument is set to it)
            string praxis = TestSetup.NewPraxis();
            string praxisTxt = Path.Combine(praxis, "praxis.txt");
            // With the practice pointing at a queue that does not exist, a PDF can only arrive if
            // the override chooses "PDF".
            File.WriteAllText(praxisTxt, File.ReadAllText(praxisTxt).Replace("Drucker=PDF", "Drucker=Fehlt"));
            string brief = Path.Combine(praxis, "Formulare", "Brief.txt");
            string ci = Path.Combine(ExeFolder, "Formulare.ci");
            try
            {
                // GetAlternativePrinterOptions cuts formular_path off only where the path has a '\': here the section is the full path
                File.WriteAllText(ci, "[" + brief + "]\nDrucker=PDF\n");
                // The ci section for this form names "PDF", and exactly one job arrives there.
                Assert.Contains("Brief an Max Mustermann", Dokument(praxis, "Brief.txt", 1, 1).Single());
                File.WriteAllText(ci, "[" + brief + "]\nDrucker=PDF\nDruckerSchacht=Oben\nDruckerSchacht2=Unten\n");
                string drucker = "", schacht1 = "", schacht2 = "";
                bool duplex = false;
                // The test expects the call to return true and to fill the printer and both tray
                // values from the matching ci section.
                Assert.True(TXHelperClass.GetAlternativePrinterOptions(Path.Combine(praxis, "Formulare"), brief, ref drucker, ref schacht1, ref schacht2, ref duplex));
                Assert.Equal(new[] { "PDF", "Oben", "Unten" }, new[] { drucker, schacht1, schacht2 });

                string optional = Path.Combine(praxis, "Formulare", "Optional.txt");
                // Here the ci entry names the missing printer, while the form's own tag names
                // "PDF". The print still arrives, so the tag takes precedence over the ci entry.
                File.WriteAllText(ci, "[" + optional + "]\nDrucker=Fehlt\n");
                File.WriteAllText(optional, "<optionalPrinter>PDF,Schacht 1,Schacht 2/>Brief an $VORNAME$ $NAME$\n");
                string set = Dokument(praxis, "Optional.txt", 1, 1).Single();
                Assert.Contains("Brief an Max Mustermann", set);
                // The tag is consumed during printing and does not show in the output.
                Assert.DoesNotContain("optionalPrinter", set);
            }
            finally
            {
                // The ci file lies beside the runner's executable and would redirect later prints
                // if it were left there.
                File.Delete(ci);
            }
        }

        [Fact]
        public void JobsPrintDebugFileGetsAPdfCopyOfTheJob()
        {
            string praxis = TestSetup.NewPraxis();
            string debugFile = Path.Combine(ExeFolder, "JobsPrintDebugFile.txt");
            string jobs = Path.Combine(ExeFolder, "JOBS");
            string copy = Path.Combine(jobs, "Brief.pdf");
            // Remembered so the cleanup deletes JOBS only when this test created it.
            bool hadJobs = Directory.Exists(jobs);
            try
            {
                // The file's existence switches the copy on; after the print the program has
                // written "Debug" and the copy's name into it.
                File.WriteAllText(debugFile, "");
                Directory.CreateDirectory(jobs);
                File.Delete(copy);
                Dokument(praxis, "Brief.txt", 1, 1);

                Assert.Equal(new[] { "Debug", "Brief.pdf" }, File.ReadAllLines(debugFile));
                TXTextControl.ServerTextControl tx = new TXTextControl.ServerTextControl();
                // The copy is read back as a PDF and converted to plain text, to show that it
                // holds the printed letter.
                tx.Load(copy, TXTextControl.StreamType.AdobePDF);
                string text;
                tx.Save(out text, TXTextControl.StringStreamType.PlainText);
                Assert.Contains("Brief an Max Mustermann", text);
            }
            finally
            {
                File.Delete(debugFile);
                File.Delete(copy);
                if (!hadJobs && Directory.Exists(jobs))
                    Directory.Delete(jobs, true);
            }
        }

        [Fact]
        public void FontFilesAreAddedForTheProcessAndRemovedAgain()
        {
            // A unique name keeps parallel or repeated runs from sharing a font file.
            string font = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ttf");
            string text = Path.ChangeExtension(font, ".txt");
            // This requires the DejaVu fonts to be installed at this path on the test machine.
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", font);
            File.WriteAllText(text, "keine Schrift");
            TXReplaceContainer rc = new TXReplaceContainer();

            Assert.True(rc.AddNeccesaryFont(font));
            Assert.True(rc.RemoveNeccesaryFont(font));
            // A second removal fails, because the font is no longer added.
            Assert.False(rc.RemoveNeccesaryFont(font));
            // A file that is not a font is refused.
            Assert.False(rc.AddNeccesaryFont(text));
        }

        /// <summary>Prints a form of the practice with FormMessage.DokumentDrucken (which must succeed without a message)
        /// and answers the text of the PDFs that arrive.</summary>
        private static string[] Dokument(string praxis, string form, int copies, int pdfs, params string[] ini)
        {
            // The ini is a single file beside the runner, so each print writes it again for its
            // own practice and overrides.
            TestSetup.WriteProgramIni(praxis, ini);
            using (FormWatcher watcher = new FormWatcher())
            using (FormMessage main = new FormMessage())
            {
                // GetFullPath resolves a relative practice against the current directory, which
                // the first test has moved.
                string[] sets = Printed(pdfs, () => Assert.True(main.DokumentDrucken(Path.GetFullPath(Path.Combine(praxis, "Formulare", form)), copies)));
                // Any message box raised during the print makes the test fail, even if
                // DokumentDrucken returned true.
                Assert.Empty(watcher.Messages);
                return sets;
            }
        }

        /// <summary>Runs the print and answers the text of the PDFs cups-pdf wrote for it, in the order of their jobs, and
        /// removes them (waits until the queue is empty and every new PDF complete, at most 30 s).</summary>
        private static string[] Printed(int count, Action print)
        {
            string folder = PdfFolder();
            Directory.CreateDirectory(folder);
            // PDFs from earlier runs are excluded, so only files created by this print are
            // counted.
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(folder, "*.pdf"));
            print();
            Stopwatch watch = Stopwatch.StartNew();
            string[] pdfs;
            do
            {
                Thread.Sleep(250);
                pdfs = Directory.GetFiles(folder, "*.pdf").Where(f => !before.Contains(f)).ToArray();
            }
            while ((pdfs.Length < count || !pdfs.All(Complete) || Run("lpstat", "-o PDF") != "") && watch.Elapsed.TotalSeconds < 30);
            Assert.Equal(count, pdfs.Length);
            // The job number is sorted as an integer, so job_10 follows job_9 rather than
            // preceding it as a string sort would.
            return pdfs.OrderBy(f => int.Parse(Regex.Match(Path.GetFileName(f), @"job_(\d+)").Groups[1].Value))
                .Select(f => { string text = Run("pdftotext", "-enc UTF-8 \"" + f + "\" -"); File.Delete(f); return text; }).ToArray();
        }

        /// <summary>cups-pdf's output folder for this user: Out of /etc/cups/cups-pdf.conf (Debian: ${HOME}/PDF).</summary>
        private static string PdfFolder()
        {
            // When several "Out " lines exist, the last one is used, matching how a later setting
            // overrides an earlier one.
            string line = File.ReadAllLines("/etc/cups/cups-pdf.conf").Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("Out "));
            // The text after "Out " is trimmed, and the ${HOME} and ${USER} placeholders are
            // expanded for the current user.
            return (line == null ? "${HOME}/PDF" : line.Substring(4).Trim())
                .Replace("${HOME}", Environment.GetEnvironmentVariable("HOME")).Replace("${USER}", Environment.UserName);
        }

        private static bool Complete(string pdf)
        {
            // ReadWrite and Delete sharing lets the check open a file that cups-pdf may still hold
            // open.
            using (FileStream stream = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than 32 bytes is read whole; an empty one yields no bytes and
                // counts as incomplete.
                byte[] tail = new byte[Math.Min(stream.Length, 32)];
                stream.Seek(-tail.Length, SeekOrigin.End);
                stream.Read(tail, 0, tail.Length);
                // The PDF end marker appears only once the file has been completely written.
                return System.Text.Encoding.ASCII.GetString(tail).Contains("%%EOF");
            }
        }

        private static string Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.StandardOutputEncoding = System.Text.Encoding.UTF8;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trimmed so that an empty queue from lpstat compares equal to "".
                return output.Trim();
            }
        }
    }
}
