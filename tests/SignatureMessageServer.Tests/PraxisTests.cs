/*
 * Tests JalririaClass on a practice folder whose praxis.txt is written from the Data text:
 * practice printer settings and tokens, two patients with tokens and e-mail addresses, and a text
 * block. Each test opens a new folder, calls the query, replace, naming or chart methods and
 * closes the instance. One test reopens the folder after a chart entry was written; another checks
 * that finalising a closed instance leaves a later open one working. The last test covers a folder
 * without data and a current patient who is not in it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using GalvoTix;
using Xunit;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// JalririaClass over the practice software's native library (librtext_db.so), on a practice folder whose
    /// praxis.txt the test writes.
    /// </summary>
    public class PraxisTests
    {
        /// <summary>
        /// Sections and key lines joined with LF. A token with several Text lines has a multi-line
        /// value, and Typ=1 marks /inhalt/, which ReplaceText returns with type 1.
        /// </summary>
        private static readonly string Data = string.Join("\n",
            "[Praxis]", "Aktuell=7", "Drucker=Empfang", "Schacht1=Oberes Fach", "Schacht2=Unteres Fach", "Duplex=1",
            "Token=$PRAXIS$", "Text=Praxis Dr. Süß", "",
            "[Patient 7]", "Name=Jürgens", "Vorname=Lena", "GebDatum=03.04.1988", "Email=lena.juergens@example.org",
            "Token=$NAME$", "Text=Jürgens", "Token=/inhalt/", "Typ=1", "Text=Befund: unauffällig.", "Text=Therapie: keine.", "",
            "[Patient 8]", "Name=Berg", "Vorname=Otto", "GebDatum=09.10.1950", "Email=otto.berg@example.org",
            "Token=$NAME$", "Text=Berg", "",
            "[Textbausteine]", "Block=Gruss", "Text=Mit freundlichen Grüßen", "Text=Ihre Praxis", "");

        /// <summary>
        /// The data can be replaced, as the last test does to point Aktuell at an unknown patient.
        /// </summary>
        private static string Praxis(string data = null)
        {
            string praxis = TestSetup.NewPraxis();
            File.WriteAllText(Path.Combine(praxis, "praxis.txt"), data ?? Data);
            return praxis;
        }

        [Fact]
        public void ReadsCurrentPatientPatientDataEmailAndPrinter()
        {
            JalririaClass praxis = new JalririaClass();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            Assert.True(praxis.Open(Praxis()));
            Assert.True(praxis.PatientSuchen(ref patNr, ref name, ref vorname, ref gebDatum));
            // The current patient comes from Aktuell=7.
            Assert.Equal(new object[] { 7, "Jürgens", "Lena", "03.04.1988" }, new object[] { patNr, name, vorname, gebDatum });

            // GetPatientData reads any patient by number, here 8 rather than the current one.
            Assert.True(praxis.GetPatientData(8, ref name, ref vorname, ref gebDatum));
            Assert.Equal(new[] { "Berg", "Otto", "09.10.1950" }, new[] { name, vorname, gebDatum });
            Assert.Equal("lena.juergens@example.org", praxis.EmailAdresseFromPatient(7));

            Assert.Equal("Empfang", praxis.DruckerName());
            Assert.Equal("Oberes Fach", praxis.DruckerSchacht1());
            Assert.Equal("Unteres Fach", praxis.DruckerSchacht2());
            // Duplex=1 reads as true.
            Assert.True(praxis.DruckerDuplex());
            praxis.Close();
        }

        [Fact]
        public void FillsTokenAndTextBlockForThePatientSetByDocumentData()
        {
            JalririaClass praxis = new JalririaClass();
            Assert.True(praxis.Open(Praxis()));
            string text = "";
            int type = -1;

            // as FormEmail: the patient named by SetDocumentData, not the current one, fills the tokens
            Assert.True(praxis.SetDocumentData(8, 0, "header.txt", 0, 0, ""));
            Assert.True(praxis.ReplaceText("$NAME$", ref text, ref type));
            Assert.Equal("Berg", text);
            // Type 0 for a single-line token.
            Assert.Equal(0, type);
            Assert.True(praxis.ReplaceText("$PRAXIS$", ref text, ref type));
            Assert.Equal("Praxis Dr. Süß", text);

            Assert.True(praxis.SetDocumentData(7, 0, "header.txt", 0, 0, ""));
            Assert.True(praxis.ReplaceText("$NAME$", ref text, ref type));
            Assert.Equal("Jürgens", text);
            Assert.True(praxis.ReplaceText("/inhalt/", ref text, ref type));
            // The two Text lines come back joined with LF, with type 1.
            Assert.Equal("Befund: unauffällig.\nTherapie: keine.", text);
            Assert.Equal(1, type);

            // ReplaceBlock takes the block's lines from [Textbausteine], joined with LF.
            Assert.True(praxis.ReplaceBlock("Gruss", ref text));
            Assert.Equal("Mit freundlichen Grüßen\nIhre Praxis", text);
            praxis.Close();
        }

        [Fact]
        public void CreatesDocumentNamesAndAddsChartEntryThatIsThenInTheData()
        {
            string folder = Praxis();
            JalririaClass praxis = new JalririaClass();
            Assert.True(praxis.Open(folder));
            string doc = "", kartei = "";

            // The name is built from the patient number, 14 timestamp digits and the form's file
            // name, under Dokumente, which the call creates.
            Assert.True(praxis.Brasarex_Create_DocName(7, Path.Combine(folder, "Formulare", "Brief.txt"), ref doc, ref kartei));
            Assert.Equal(Path.Combine(folder, "Dokumente"), Path.GetDirectoryName(doc));
            Assert.Matches(@"^7_\d{14}_Brief\.txt$", Path.GetFileName(doc));
            Assert.Equal("Dokument: Brief.txt", kartei);
            Assert.True(Directory.Exists(Path.GetDirectoryName(doc)));

            // With true the name goes under DMArchiv with the DM-Archiv chart prefix; with false
            // it falls back to Dokumente and the Dokument prefix.
            Assert.True(praxis.DMArchiv_Create_DocName(8, "Befund.pdf", ref doc, ref kartei, true));
            Assert.Equal(Path.Combine(folder, "DMArchiv"), Path.GetDirectoryName(doc));
            Assert.Matches(@"^8_\d{14}_Befund\.pdf$", Path.GetFileName(doc));
            Assert.Equal("DM-Archiv: Befund.pdf", kartei);
            Assert.True(praxis.DMArchiv_Create_DocName(8, "Befund.pdf", ref doc, ref kartei, false));
            Assert.Equal(Path.Combine(folder, "Dokumente"), Path.GetDirectoryName(doc));
            Assert.Equal("Dokument: Befund.pdf", kartei);

            praxis.BenutzerKuerzel = "AB";
            // The CRLF splits the entry into one Text line each, after a Kartei line of date, time
            // and the initials set just before.
            Assert.True(praxis.KarteiEintrag(7, "E-Mail versandt\r\nAnhang: Befund.pdf", "01.02.2024", "10:30"));
            praxis.Close();

            // The entry is appended at the end of the file under a repeated section header for the
            // patient.
            Assert.EndsWith("\n[Patient 7]\nKartei=01.02.2024;10:30;AB\nText=E-Mail versandt\nText=Anhang: Befund.pdf\n",
                File.ReadAllText(Path.Combine(folder, "praxis.txt")));
            JalririaClass again = new JalririaClass();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            Assert.True(again.Open(folder));
            // With the appended section the file still opens, and the current patient is still 7.
            Assert.True(again.PatientSuchen(ref patNr, ref name, ref vorname, ref gebDatum));
            Assert.Equal(7, patNr);
            again.Close();
        }

        [Fact]
        public void AClosedHandlerCollectedLaterLeavesTheNextOpenAlone()
        {
            string folder = Praxis();
            // The first instance lives in a method that is never inlined, so it is unreachable
            // when GC.Collect runs.
            OpenAndClose(folder);
            JalririaClass praxis = new JalririaClass();
            Assert.True(praxis.Open(folder));
            // Its finalizer runs while the second instance is open; the query after it must still
            // succeed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            Assert.True(praxis.PatientSuchen(ref patNr, ref name, ref vorname, ref gebDatum));
            praxis.Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OpenAndClose(string folder)
        {
            JalririaClass first = new JalririaClass();
            Assert.True(first.Open(folder));
            first.Close();
        }

        [Fact]
        public void FolderWithoutDataAndUnknownPatientAnswerFalse()
        {
            // A folder without praxis.txt: Open answers false.
            string empty = Path.Combine(Path.GetTempPath(), "praxis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            Assert.False(new JalririaClass().Open(empty));

            // the current patient of the practice software is not in its data: FormMessage finds no patient
            string folder = Praxis(Data.Replace("Aktuell=7", "Aktuell=9"));
            JalririaClass praxis = new JalririaClass();
            int patNr = 0;
            // The start values x show which outputs a failed call clears.
            string name = "x", vorname = "x", gebDatum = "x", doc = "x", kartei = "x";
            Assert.True(praxis.Open(folder));
            Assert.False(praxis.PatientSuchen(ref patNr, ref name, ref vorname, ref gebDatum));
            Assert.False(praxis.GetPatientData(9, ref name, ref vorname, ref gebDatum));
            // A failed GetPatientData sets all three outputs to empty strings.
            Assert.Equal(new[] { "", "", "" }, new[] { name, vorname, gebDatum });
            Assert.False(praxis.SetDocumentData(9, 0, "header.txt", 0, 0, ""));
            Assert.False(praxis.Brasarex_Create_DocName(9, "Brief.txt", ref doc, ref kartei));
            // A failed Brasarex_Create_DocName clears both names.
            Assert.Equal(new[] { "", "" }, new[] { doc, kartei });
            string before = File.ReadAllText(Path.Combine(folder, "praxis.txt"));
            Assert.False(praxis.KarteiEintrag(9, "E-Mail versandt", "01.02.2024", "10:30"));
            // A failed chart entry leaves the file unchanged.
            Assert.Equal(before, File.ReadAllText(Path.Combine(folder, "praxis.txt")));
            praxis.Close();
        }
    }
}
