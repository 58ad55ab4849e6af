/*
 * Integration tests for DatabaseAccess: each test makes a fresh patient row, drives DatabaseAccess
 * (and once FormEmail) against the live database, then checks the stored rows through separate
 * Npgsql connections. The fixture connects one DatabaseAccess per test and disconnects it on
 * disposal, while a FormWatcher gathers every message box shown in between. Dispose requires that
 * list to be empty, so a test that expects messages must assert and clear them itself. Helpers
 * Row, Scalar and Execute each open their own connection, independent of the one under test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DBExtensions;
using Npgsql;
using Xunit;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// DatabaseAccess against the PostgreSQL database `signature` (src/schema.sql), connected as the program
    /// connects; what it writes is read back with Npgsql. Each test works on patients of its own.
    /// </summary>
    public class DatabaseAccessTests : IDisposable
    {
        private const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=signature;Username=signature;Password=signature";
        /// <summary>
        /// Random block base shared by all tests in the process: Next(1, 200000) returns 1 to
        /// 199999, so for 1234 the base is 123400 and the first patient is 123401; the maximum,
        /// 19999900, still fits an int.
        /// </summary>
        private static int lastPatNr = new Random().Next(1, 200000) * 100;
        private readonly FormWatcher watcher = new FormWatcher();   // a failing call's MessageBox fails the test instead of waiting
        private readonly DatabaseAccess db = new DatabaseAccess();

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with its own connected
        /// DatabaseAccess.
        /// </summary>
        public DatabaseAccessTests()
        {
            // The third argument decides the login: the last test shows that "falsch" fails with a
            // password authentication message.
            Assert.True(this.db.Connect("127.0.0.1", 5432, "signature"));
        }

        /// <summary>
        /// Runs after every test; an unexpected message anywhere in the test makes the final check
        /// fail it.
        /// </summary>
        public void Dispose()
        {
            this.db.Disconnect();
            this.watcher.Dispose();
            Assert.Empty(this.watcher.Messages);
        }

        /// <summary>
        /// Reads only the first row and returns its columns in SELECT order as Npgsql types, so
        /// count(*) comes back as long and date columns as DateTime.
        /// </summary>
        private static object[] Row(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (NpgsqlDataReader reader = new NpgsqlCommand(sql, connection).ExecuteReader())
                {
                    // A missing row fails here with the query text rather than later with an index
                    // error.
                    Assert.True(reader.Read(), "no row: " + sql);
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    return values;
                }
            }
        }

        private static object Scalar(string sql)
        {
            return Row(sql)[0];
        }

        private static void Execute(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Interlocked keeps numbers distinct even if tests call this concurrently.
        /// </summary>
        private static int NewPatient()
        {
            int patNr = Interlocked.Increment(ref lastPatNr);
            // RETURNING gives Row a row to read, so its assertion also proves the insert
            // succeeded.
            Scalar("INSERT INTO patient (patnr) VALUES (" + patNr + ") RETURNING patnr");
            return patNr;
        }

        [Fact]
        public void FormEmailReadsTheEmailAddressWrittenToThePatientsContact()
        {
            int patNr = NewPatient();
            // Surrounding spaces are written on purpose; the form below must show the address
            // trimmed.
            Assert.True(this.db.UpdateFourthText(patNr, " lena.berg@example.org "));
            using (FormEmail form = new FormEmail())
            {
                // Connection data, patient number and names, birth date, two staff codes and two
                // ini file names.
                form.Prepare("127.0.0.1", 5432, "signature", patNr, "Lena", "Berg", "03.04.1988", "DR", "MFA", "DMLocal.ini", "DMSyst.ini");
                Assert.Equal("lena.berg@example.org", form.textBoxTo.Text);
            }
        }

        /// <summary>
        /// Fields written by number land in patient columns; the expected row shows which number
        /// fills which column.
        /// </summary>
        [Fact]
        public void PatientRowTextsCutToTheirColumnAddressLineStatusAndNotesAppendedTwice()
        {
            int patNr = NewPatient();
            string longName = "Müller-Lüdenscheidt-Oberhausen-Wanne-Eickel-Castrop-Rauxel";   // 56 > varchar(50)
            // RETURNING makes Row assert that the patient row was matched.
            Scalar("UPDATE patient SET strasse = 'Hauptstraße', hausnr = '5a' WHERE patnr = " + patNr + " RETURNING patnr");
            Assert.True(this.db.UpdateSixthText(patNr, longName));
            Assert.True(this.db.UpdateSeventhText(patNr, " Lena "));
            Assert.True(this.db.UpdateEighthText(patNr, "Berlin"));
            Assert.True(this.db.UpdateNinthText(patNr, "10115"));
            Assert.True(this.db.UpdateTenthText(patNr, "Dr."));
            Assert.True(this.db.UpdateEleventhText(patNr, "Frau"));
            Assert.True(this.db.UpdateStatusCodes(patNr, 3));
            // The name is cut to the column's 50 characters, " Lena " is trimmed and status comes
            // back as an int.
            Assert.Equal(new object[] { longName.Substring(0, 50), "Lena", "Berlin", "10115", "Dr.", "Frau", 3 },
                Row("SELECT nachname, vorname, ort, plz, titel, anrede, status FROM patient WHERE patnr = " + patNr));
            // Built from the street and house number set directly plus the postcode and town
            // written above.
            Assert.Equal("Hauptstraße 5a, 10115 Berlin", this.db.LoadAddressLine(patNr));

            // a column without a declared length (text) takes the text as it is
            Execute("ALTER TABLE patient ALTER COLUMN anrede TYPE text");
            // Altering the shared schema is undone in finally so later tests see varchar(20) again
            // even if an assertion fails.
            try
            {
                Assert.True(this.db.UpdateEleventhText(patNr, "Herr"));
                Assert.Equal("Herr", Scalar("SELECT anrede FROM patient WHERE patnr = " + patNr));
            }
            finally
            {
                Execute("ALTER TABLE patient ALTER COLUMN anrede TYPE varchar(20)");
            }

            // Two calls give two blocks: each call appends CRLF, a "Notiz vom" line with date and
            // time, CRLF, then its lines joined by CRLF, so the column starts with CRLF.
            Assert.True(this.db.AppendNotes(patNr, new[] { "Befund besprochen", "Kontrolle in 6 Monaten" }));
            Assert.True(this.db.AppendNotes(patNr, new[] { "E-Mail versandt" }));
            string stamp = @"Notiz vom \d\d\.\d\d\.\d{4} \d\d:\d\d";
            Assert.Matches(new Regex("^\r\n" + stamp + "\r\nBefund besprochen\r\nKontrolle in 6 Monaten\r\n" + stamp + "\r\nE-Mail versandt$"),
                (string)Scalar("SELECT notizen FROM patient WHERE patnr = " + patNr));
        }

        [Fact]
        public void DatesCommentAndReminderSetAndDateFieldsByName()
        {
            int patNr = NewPatient();
            // Fallback that GetDateValue returns while the patient has no date.
            DateTime none = new DateTime(2000, 1, 1);
            string sql = "SELECT beginn, ende, wiedervorlage, kommentar FROM patient WHERE patnr = " + patNr;
            Assert.Equal(none, this.db.GetDateValue(patNr, none));
            Assert.True(this.db.UpdateDate(patNr, new DateTime(2024, 3, 1)));
            Assert.True(this.db.UpdateEndDate(patNr, new DateTime(2024, 9, 30)));
            Assert.True(this.db.UpdateReminderDate(patNr, new DateTime(2024, 6, 15)));
            Assert.True(this.db.UpdateComment(patNr, "Kontrolle nach Therapie"));
            Assert.Equal(new object[] { new DateTime(2024, 3, 1), new DateTime(2024, 9, 30), new DateTime(2024, 6, 15), "Kontrolle nach Therapie" }, Row(sql));
            // GetDateValue answers with the reminder date (wiedervorlage), not the start or end
            // date.
            Assert.Equal(new DateTime(2024, 6, 15), this.db.GetDateValue(patNr, none));

            // Column names match regardless of case, but only beginn and ende may be set this way;
            // wiedervorlage is refused and keeps 2024-06-15.
            Assert.True(this.db.UpdateDateField(patNr, "Ende", "2025-01-31"));
            Assert.True(this.db.UpdateDateField(patNr, "BEGINN", "2024-04-01"));
            Assert.False(this.db.UpdateDateField(patNr, "wiedervorlage", "2025-02-01"));
            Assert.Equal(new object[] { new DateTime(2024, 4, 1), new DateTime(2025, 1, 31), new DateTime(2024, 6, 15), "Kontrolle nach Therapie" }, Row(sql));
        }

        /// <summary>
        /// The patient links two kontakt rows: one reached by GetOrCreateId and First to Fifth
        /// texts, the other by GetOrCreateCode and Twelfth to Sixteenth texts.
        /// </summary>
        [Fact]
        public void ContactRowsCreatedOnceThenReusedAndTheirTextsWritten()
        {
            int patNr = NewPatient();
            // Row count before the calls, so the final check can prove that the repeated calls
            // created nothing more.
            long rows = (long)Scalar("SELECT count(*) FROM kontakt");
            int kontakt = this.db.GetOrCreateId(patNr);
            int notfall = this.db.GetOrCreateCode(patNr);
            Assert.True(kontakt > 0 && notfall > 0 && kontakt != notfall);
            // A second call returns the stored id instead of inserting another row.
            Assert.Equal(kontakt, this.db.GetOrCreateId(patNr));
            Assert.Equal(notfall, this.db.GetOrCreateCode(patNr));
            Assert.Equal(new object[] { kontakt, notfall }, Row("SELECT kontakt_id, notfallkontakt_id FROM patient WHERE patnr = " + patNr));

            Assert.True(this.db.UpdateFirstText(patNr, "Lena Berg"));
            Assert.True(this.db.UpdateSecondText(patNr, "030 1234"));
            Assert.True(this.db.UpdateThirdText(patNr, "0170 1234"));
            Assert.True(this.db.UpdateFourthText(patNr, "lena@example.org"));
            Assert.True(this.db.UpdateFifthText(patNr, "nur vormittags"));
            Assert.True(this.db.UpdateFourteenthText(patNr, "Otto Berg"));
            Assert.True(this.db.UpdateFifteenthText(patNr, "030 5678"));
            Assert.True(this.db.UpdateSixteenthText(patNr, "0171 5678"));
            Assert.True(this.db.UpdateTwelfthText(patNr, "otto@example.org"));
            Assert.True(this.db.UpdateThirteenthText(patNr, "Ehemann"));
            string sql = "SELECT name, telefon, mobil, email, hinweis FROM kontakt WHERE id = ";
            Assert.Equal(new object[] { "Lena Berg", "030 1234", "0170 1234", "lena@example.org", "nur vormittags" }, Row(sql + kontakt));
            Assert.Equal(new object[] { "Otto Berg", "030 5678", "0171 5678", "otto@example.org", "Ehemann" }, Row(sql + notfall));
            // Exactly two rows were added across four GetOrCreate calls.
            Assert.Equal(rows + 2, (long)Scalar("SELECT count(*) FROM kontakt"));
        }

        /// <summary>
        /// SaveLink and its variants set a contact's employer (arbeitgeber) or occupation (beruf)
        /// by text, reusing a row whose text already exists.
        /// </summary>
        [Fact]
        public void LinksALookedUpValueChangesItAndReusesIt()
        {
            int patNr = NewPatient();
            string firma = "Firma " + patNr, neu = "Neue Firma " + patNr;
            // Inserted directly so the first SaveLink has an existing row to find.
            int existing = (int)Scalar("INSERT INTO arbeitgeber (name) VALUES ('" + firma + "') RETURNING id");
            int kontakt = this.db.GetOrCreateId(patNr), first = -1, second = -1;

            Assert.True(this.db.SaveLink(patNr, firma));
            Assert.True(this.db.LoadRange(kontakt, ref first, ref second));
            // LoadRange yields the employer id and the occupation id; 0 means no occupation linked
            // yet.
            Assert.Equal(new[] { existing, 0 }, new[] { first, second });

            // Saving the same new name twice must leave one arbeitgeber row, and it is the one
            // linked.
            Assert.True(this.db.SaveLink(patNr, neu));
            Assert.True(this.db.SaveLink(patNr, neu));
            Assert.True(this.db.LoadRange(kontakt, ref first, ref second));
            Assert.Equal(new object[] { first, 1L }, Row("SELECT min(id), count(*) FROM arbeitgeber WHERE name = '" + neu + "'"));

            Assert.True(this.db.SaveLinkAlternate(patNr, "Lehrerin " + patNr));
            Assert.True(this.db.LoadRange(kontakt, ref first, ref second));
            Assert.Equal("Lehrerin " + patNr, Scalar("SELECT bezeichnung FROM beruf WHERE id = " + second));

            // The UsingNewId variants write to the emergency contact (notfallkontakt_id), as the
            // join below shows; the existing employer is reused again.
            Assert.True(this.db.SaveLinkUsingNewId(patNr, firma));
            Assert.True(this.db.SaveLinkAlternateUsingNewId(patNr, "Koch " + patNr));
            Assert.Equal(new object[] { existing, "Koch " + patNr },
                Row("SELECT k.arbeitgeber_id, b.bezeichnung FROM patient p JOIN kontakt k ON k.id = p.notfallkontakt_id JOIN beruf b ON b.id = k.beruf_id WHERE p.patnr = " + patNr));
            // The first contact keeps the values it had before the UsingNewId calls.
            Assert.Equal(new object[] { neu, "Lehrerin " + patNr },
                Row("SELECT a.name, b.bezeichnung FROM kontakt k JOIN arbeitgeber a ON a.id = k.arbeitgeber_id JOIN beruf b ON b.id = k.beruf_id WHERE k.id = " + kontakt));
        }

        [Fact]
        public void SentEmailFiledAsFormEmailDoesWithItsEncryptedPatientNumber()
        {
            int patNr = NewPatient();
            string praxis = TestSetup.NewPraxis(), ini = Path.Combine(praxis, "DMLocal.ini");
            string target = "", description = "";
            // With the practice's ini, the target lies in its Email folder, which exists
            // afterwards, and its name holds the patient number, eight digits, six digits and the
            // extension.
            Assert.True(this.db.ResolveExportPath(ini, patNr, "Befund.eml", ref target, ref description));
            Assert.Equal(Path.Combine(praxis, "Email"), Path.GetDirectoryName(target));
            Assert.True(Directory.Exists(Path.GetDirectoryName(target)));
            Assert.Matches("^Email_" + patNr + @"_\d{8}_\d{6}\.eml$", Path.GetFileName(target));
            Assert.Equal("E-Mail Befund.eml gespeichert als " + Path.GetFileName(target), description);

            DateTime date = new DateTime(2024, 5, 6, 7, 8, 9);
            Assert.True(this.db.InsertDocument(patNr, description, date, date, "DR", "MFA"));
            // pat_code holds the encrypted patient number, not the plain one.
            object[] row = Row("SELECT pat_code, datum, gueltig_bis, behandler, helfer, dok_typ, sichtbar, dok_code FROM patient_dokument WHERE pat_code = " + Code.EncryptPatientNumber(patNr));
            Assert.Equal(new object[] { Code.EncryptPatientNumber(patNr), date, date, "DR", "MFA", "EMAIL", true }, row.Take(7));
            Assert.Equal(patNr, Code.DecryptPatientNumber((long)row[0]));
            // dok_code decrypts to the id of the dokument row that carries the description as its
            // name.
            Assert.Equal(description, Scalar("SELECT name FROM dokument WHERE id = " + Code.DecryptPatientNumber((long)row[7])));

            // An ini whose Export path names a folder that does not exist makes the call answer
            // false.
            File.WriteAllText(ini, "[Export]\nPfad=" + praxis + "-fehlt\n");
            Assert.False(this.db.ResolveExportPath(ini, patNr, "Befund.eml", ref target, ref description));
            // A missing ini also answers false, and a failure clears both ref results to empty
            // strings.
            Assert.False(this.db.ResolveExportPath(ini + "-fehlt", patNr, "Befund.eml", ref target, ref description));
            Assert.Equal(new[] { "", "" }, new[] { target, description });
        }

        [Fact]
        public void ExportFileNewThenAlreadyExportedAndMissingFolder()
        {
            int patNr = NewPatient();
            string praxis = TestSetup.NewPraxis(), target = "", description = "";
            // A new file goes to Patienten/<patNr> under the practice folder, created if needed,
            // named base name, underscore, 14 digits and the source extension.
            Assert.True(this.db.ResolveExportFile(praxis, patNr, "/tmp/Befund.pdf", ref target, ref description, false));
            Assert.Equal(Path.Combine(praxis, "Patienten", patNr.ToString()), Path.GetDirectoryName(target));
            Assert.True(Directory.Exists(Path.GetDirectoryName(target)));
            Assert.Matches(@"^Befund_\d{14}\.pdf$", Path.GetFileName(target));
            Assert.Equal("Neue Datei: " + Path.GetFileName(target), description);

            string exported = target;
            // With the last flag set, an already exported file keeps its path and is described as
            // existing.
            Assert.True(this.db.ResolveExportFile(praxis, patNr, exported, ref target, ref description, true));
            Assert.Equal(exported, target);
            Assert.Equal("Vorhandene Datei: " + Path.GetFileName(exported), description);

            // A source without an extension gets .txt.
            Assert.True(this.db.ResolveExportFile(praxis, patNr, "Notiz", ref target, ref description, false));
            Assert.Matches(@"^Notiz_\d{14}\.txt$", Path.GetFileName(target));
            // A missing practice folder is not created; the call fails and clears both results.
            Assert.False(this.db.ResolveExportFile(praxis + "-fehlt", patNr, "Befund.pdf", ref target, ref description, false));
            Assert.Equal(new[] { "", "" }, new[] { target, description });
        }

        /// <summary>
        /// Each patient has one versandprotokoll row: count(*) OVER () stays 1 while every category
        /// overwrites art, nummer and datum.
        /// </summary>
        [Fact]
        public void LogEntryAddedThenUpdatedPerCategoryAndUnknownCategoryRefused()
        {
            int patNr = NewPatient();
            string sql = "SELECT art, nummer, datum, count(*) OVER () FROM versandprotokoll WHERE patnr = " + patNr;
            // Array index is the art value stored: druck 0, sms 1, email 2, brief 3, fax 4.
            string[] categories = { "druck", "sms", "email", "brief", "fax" };
            for (int art = 0; art < categories.Length; art++)
            {
                Assert.True(this.db.WriteLogEntry(patNr, categories[art], (art + 10).ToString()));
                // datum is compared as the short date string of the current culture, and nummer as
                // the parsed int.
                Assert.Equal(new object[] { art, art + 10, DateTime.Now.ToShortDateString(), 1L }, Row(sql));
            }
            // An unknown category and a non-numeric number both answer false and leave the row as
            // fax, 14.
            Assert.False(this.db.WriteLogEntry(patNr, "telegramm", "20"));
            Assert.False(this.db.WriteLogEntry(patNr, "email", "keine"));
            Assert.Equal(new object[] { 4, 14 }, new[] { Row(sql)[0], Row(sql)[1] });
        }

        [Fact]
        public void FamilyDoctorAndReferrerSavedLinkedThenUpdatedAndCounted()
        {
            int patNr = NewPatient();
            // Ueberweiser is passed as a FamilyDoctor, and SaveReferral takes it back by cast;
            // LoadCounter and LoadOtherCounter count rows per table by name, first name and town.
            SaveLinkUpdateCount(patNr, "hausarzt", new FamilyDoctor(), (id, d) => this.db.SaveFamilyDoctor(patNr, id, d), this.db.LoadCounter);
            SaveLinkUpdateCount(patNr, "ueberweiser", new Ueberweiser(), (id, d) => this.db.SaveReferral(patNr, id, (Ueberweiser)d), this.db.LoadOtherCounter);
        }

        /// <summary>
        /// The table name is also the prefix of the patient's foreign key column and of the name,
        /// so each patient's doctor is unique.
        /// </summary>
        private static void SaveLinkUpdateCount(int patNr, string table, FamilyDoctor doctor, Func<int, FamilyDoctor, bool> save, Func<string, string, string, int> count)
        {
            string name = table + patNr;
            string[] fields = { "Dr.", "Frau", name, "Anna", "Ring 1", "50667", "Köln", "0221 1", "0221 2", "0221 3", table + "@example.org" };
            doctor.Titel = fields[0]; doctor.Anrede = fields[1]; doctor.Name = fields[2]; doctor.Vorname = fields[3];
            doctor.Strasse = fields[4]; doctor.Plz = fields[5]; doctor.Ort = fields[6]; doctor.Telefon1 = fields[7];
            doctor.Telefon2 = fields[8]; doctor.Fax = fields[9]; doctor.Email = fields[10];
            string sql = "SELECT t.titel, t.anrede, t.name, t.vorname, t.strasse, t.plz, t.ort, t.telefon1, t.telefon2, t.fax, t.email, t.id, "
                + "(SELECT count(*) FROM " + table + ") FROM " + table + " t JOIN patient p ON p." + table + "_id = t.id WHERE p.patnr = " + patNr;

            // Before saving nothing matches; after saving with id 0 a row is inserted and linked
            // to the patient.
            Assert.Equal(0, count(name, "Anna", "Köln"));
            Assert.True(save(0, doctor));
            object[] row = Row(sql);
            Assert.Equal(fields, row.Take(11).Select(v => (string)v));
            Assert.Equal(1, count(name, "Anna", "Köln"));

            // Saving again with the stored id updates that row: the id and the table's row count
            // stay the same, and the old town no longer matches.
            doctor.Ort = fields[6] = "Bonn";
            doctor.Email = fields[10] = "neu@example.org";
            Assert.True(save((int)row[11], doctor));
            object[] updated = Row(sql);
            Assert.Equal(fields, updated.Take(11).Select(v => (string)v));
            Assert.Equal(new[] { row[11], row[12] }, new[] { updated[11], updated[12] });
            Assert.Equal(0, count(name, "Anna", "Köln"));
            Assert.Equal(1, count(name, "Anna", "Bonn"));
        }

        /// <summary>
        /// Patient number 0 is refused before any write, with a message per call, and a wrong
        /// password fails the connection with the server's text.
        /// </summary>
        [Fact]
        public void PatientNumberZeroAndWrongPasswordAnswerFalseAfterTheirMessage()
        {
            long documents = (long)Scalar("SELECT count(*) FROM dokument");
            Assert.False(this.db.AppendNotes(0, new[] { "Notiz" }));
            Assert.False(this.db.InsertDocument(0, "Brief", DateTime.Now, DateTime.Now, "DR", "MFA"));
            Assert.False(new DatabaseAccess().Connect("127.0.0.1", 5432, "falsch"));
            Assert.Equal(new[] {
                "Notizen: Ungültige Patientennummer: 0 - die Notizen wurden nicht gespeichert.",
                "Dokument: Ungültige Patientennummer: 0 - das Dokument wurde nicht gespeichert." }, this.watcher.Messages.Take(2));
            Assert.StartsWith("Datenbankverbindung: ", this.watcher.Messages[2]);
            Assert.Contains("password authentication failed", this.watcher.Messages[2]);
            Assert.Equal(3, this.watcher.Messages.Count);
            // Cleared so Dispose's empty check passes; the dokument count shows nothing was
            // inserted.
            this.watcher.Messages.Clear();
            Assert.Equal(documents, (long)Scalar("SELECT count(*) FROM dokument"));
        }
    }
}
