/*
 * Drives the e-mail window through the main window, against a local PostgreSQL database and a
 * loopback SMTP server that the test runs. Each test instance gets its own practice folder, server
 * and random patient number. OpenEmail makes that number the current patient, points the program
 * ini at the server's port, inserts the patient's contact row and clicks the e-mail button on a
 * new FormMessage. FormWatcher handlers answer the file-name and configuration dialogs, and the
 * tests then check what the server recorded, the export folder, the database rows and the info
 * list. Dispose closes the windows and stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DBExtensions;
using MimeKit;
using Npgsql;
using Xunit;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// The e-mail window as the main window opens it: recipient from PostgreSQL, letter from the template filled by
    /// the practice software, sent to a loopback SMTP server the test runs, filed in the export folder and the
    /// documents table.
    /// </summary>
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// The 5 s timeout bounds how long a test waits for an unreachable database.
        /// </summary>
        private const string Db = "Host=127.0.0.1;Port=5432;Database=signature;Username=signature;Password=signature;Timeout=5";
        private readonly SmtpTestServer smtp = new SmtpTestServer();
        private readonly string praxis = TestSetup.NewPraxis();
        /// <summary>
        /// 100000 plus a value below 900000 gives 100000 to 999999; for example, a first GUID word
        /// of 1234567 gives 100000 + 334567 = 434567. Rows from earlier runs stay in the database,
        /// so a fresh number keeps the queries to this test's rows.
        /// </summary>
        private readonly int patnr = 100000 + (int)(BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0) % 900000);
        /// <summary>
        /// Set by OpenEmail; stays null when no window was opened, and Dispose then closes nothing.
        /// </summary>
        private FormMessage main;

        [Fact]
        public void SendsTheLetterWithItsAttachmentFilesItAndReportsIt()
        {
            // Alt.txt is attached and removed again, so only Befund.txt must arrive.
            string befund = WriteFile("Befund.txt", "Befund vom Labor"), alt = WriteFile("Alt.txt", "alt");
            // The handler fills the file-name dialog; that name is what the database row must
            // carry.
            using (FormWatcher watcher = new FormWatcher(form => AnswerFileName(form, "Befund Mustermann")))
            {
                FormEmail email = OpenEmail("max.mustermann@example.org");
                Assert.Equal("max.mustermann@example.org", email.textBoxTo.Text);
                string text;
                // The letter shown in the window already holds the filled template.
                Find<TXTextControl.TextControl>(email, "textControlEmailText").Save(out text, TXTextControl.StringStreamType.PlainText);
                Assert.StartsWith("Guten Tag Herr Mustermann,", text);

                email.AddAttachment(alt);
                email.AddAttachment(befund);
                // Index 0 is Alt.txt, the first attachment added.
                email.RemoveAttachment(0);
                Find<Button>(email, "buttonSend").PerformClick();
                Assert.Empty(watcher.Messages);
            }

            // The server must have recorded exactly one message; its raw data is parsed with
            // MimeKit.
            MimeMessage sent = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(smtp.Messages.Single())));
            Assert.Equal(new[] { "Praxis", "praxis@localhost" }, new[] { sent.From.Mailboxes.Single().Name, sent.From.Mailboxes.Single().Address });
            Assert.Equal("max.mustermann@example.org", sent.To.Mailboxes.Single().Address);
            Assert.Equal("Ihr Befund", sent.Subject);
            Assert.StartsWith("Guten Tag Herr Mustermann,", sent.TextBody);
            Assert.Contains("Mit freundlichen Grüßen", sent.TextBody);
            MimePart attachment = (MimePart)sent.Attachments.Single();
            Assert.Equal("Befund.txt", attachment.FileName);
            Assert.Equal("Befund vom Labor", new StreamReader(attachment.Content.Open()).ReadToEnd());

            // filed under a name of its own; the name given in the dialog is the document's name in the database
            string filed = Directory.GetFiles(Path.Combine(praxis, "Email")).Single();
            // The stored name is Email_, the patient number, then date and time digits, with .pdf
            // even though the content is the MIME message, as loading it and comparing the
            // Message-Id shows.
            Assert.Matches("^Email_" + patnr + @"_\d{8}_\d{6}\.pdf$", Path.GetFileName(filed));
            Assert.Equal(sent.MessageId, MimeMessage.Load(filed).MessageId);
            // pat_code holds the encrypted number, so the query parameter is encrypted the same
            // way.
            object[] row = Row("SELECT dok_typ, behandler, helfer, dok_code FROM patient_dokument WHERE pat_code = @p0", Code.EncryptPatientNumber(patnr));
            Assert.Equal(new object[] { "EMAIL", "DR", "MFA" }, row.Take(3).ToArray());
            // dok_code, decrypted, is the id of the document row; its name joins the dialog's name
            // plus .pdf with the stored file name.
            Assert.Equal("E-Mail Befund Mustermann.pdf gespeichert als " + Path.GetFileName(filed),
                Row("SELECT name FROM dokument WHERE id = @p0", Code.DecryptPatientNumber((long)row[3]))[0]);
            Assert.Contains(Find<ListBox>(main, "listBoxInfo").Items.Cast<string>(), line => line.EndsWith("Info: Email abgelegt"));
        }

        [Fact]
        public void RefusedRecipientShowsTheServersReplyAndFilesNothing()
        {
            using (FormWatcher watcher = new FormWatcher(form => AnswerFileName(form, "abgelehnt")))
            {
                // The server answers 550 for addresses starting with unbekannt@; the program shows
                // one message with the exception type and the server's reply.
                Find<Button>(OpenEmail("unbekannt@example.org"), "buttonSend").PerformClick();
                Assert.Contains(" - Sendefehler: SmtpServerException", watcher.Messages.Single());
                Assert.EndsWith("ErrorMessage: 550 5.1.1 <unbekannt@example.org>: Recipient address rejected", watcher.Messages.Single());
            }
            // Nothing was accepted, no progress window stays visible, and nothing was filed,
            // recorded or listed.
            Assert.Empty(smtp.Messages);
            Assert.DoesNotContain(Application.OpenForms.OfType<FormEmailProgress>(), f => f.Visible);
            Assert.False(Directory.Exists(Path.Combine(praxis, "Email")));
            Assert.Null(Row("SELECT id FROM patient_dokument WHERE pat_code = @p0", Code.EncryptPatientNumber(patnr)));
            Assert.Empty(Find<ListBox>(main, "listBoxInfo").Items);
        }

        [Fact]
        public void ConfiguredPasswordIsStoredEncryptedAndSendLogsInWithIt()
        {
            // The handler fills and saves the configuration dialog, then cancels the file-name
            // dialog; other forms are left to the watcher's next tick.
            using (FormWatcher watcher = new FormWatcher(form =>
            {
                if (form is FormConfiguration)
                {
                    Find<TextBox>(form, "textBoxSmtpUser").Text = "praxis";
                    // Leading and trailing spaces, =, /, + and an umlaut test that the password
                    // passes unchanged through storage and the base64 login.
                    Find<TextBox>(form, "textBoxSmtpPswd").Text = " Geheim=ä/1+ ";
                    Find<Button>(form, "buttonSave").PerformClick();
                    return true;
                }
                if (!(form is FormDocumentFileName))
                    return false;
                Find<Button>(form, "buttonCancel").PerformClick();  // sent, but not filed
                return true;
            }))
            {
                FormEmail email = OpenEmail("max.mustermann@example.org");
                Find<Button>(email, "buttonConfiguration").PerformClick();
                // The ini must not hold the password as typed.
                Assert.NotEqual(" Geheim=ä/1+ ", new Ini.IniFile(TestSetup.ProgramIni).ReadString("EMAIL", "SmtpPswd", ""));
                Find<Button>(email, "buttonSend").PerformClick();
                Assert.Empty(watcher.Messages);
            }
            // The server joins user and password with a NUL; the exact password shows it was
            // decrypted again for the login.
            Assert.Equal(new[] { "praxis\0 Geheim=ä/1+ " }, smtp.Logins);
            Assert.Single(smtp.Messages);
            Assert.False(Directory.Exists(Path.Combine(praxis, "Email")));
        }

        // The test's practice folder with its current patient under the test's number, whose row in the database has
        // the address; the program's ini sends to the test's server. The main window opens the e-mail window.
        private FormEmail OpenEmail(string address)
        {
            string data = Path.Combine(praxis, "praxis.txt");
            // Replaces the current patient 1 and its section header with the test's number in the
            // sample data.
            File.WriteAllText(data, File.ReadAllText(data).Replace("Aktuell=1", "Aktuell=" + patnr).Replace("[Patient 1]", "[Patient " + patnr + "]"));
            TestSetup.WriteProgramIni(praxis, "EMAIL", "SmtpPort", smtp.Port.ToString());
            // One statement inserts the contact with the address and the patient row pointing to
            // it, so no id has to be read back; Row returns null here.
            Row("WITH k AS (INSERT INTO kontakt (email) VALUES (@p0) RETURNING id) INSERT INTO patient (patnr, kontakt_id) SELECT @p1, id FROM k", address, patnr);
            // owner captures this main window, so the lookup below picks the e-mail window it
            // opened and no other.
            FormMessage owner = main = new FormMessage();
            main.Show();
            Find<Button>(main, "buttonEmail").PerformClick();
            return Application.OpenForms.OfType<FormEmail>().Single(f => f.Owner == owner);
        }

        private static bool AnswerFileName(Form form, string name)
        {
            FormDocumentFileName dialog = form as FormDocumentFileName;
            // False for other forms, so the watcher offers them again on a later tick.
            if (dialog == null)
                return false;
            dialog.textBox1.Text = name;
            Find<Button>(dialog, "buttonOk").PerformClick();
            return true;
        }

        public void Dispose()
        {
            // The forms are collected into an array before closing: owned forms first, then the
            // main window.
            foreach (Form form in main == null ? new Form[0] : main.OwnedForms.Concat(new[] { main }).ToArray()) form.Close();
            smtp.Dispose();
        }

        /// <summary>
        /// Searches nested controls too; Single fails the test when the name is absent, repeated or
        /// of another type.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control { return parent.Controls.Find(name, true).OfType<T>().Single(); }

        private string WriteFile(string name, string text) { File.WriteAllText(Path.Combine(praxis, name), text); return Path.Combine(praxis, name); }

        // The first row of a statement with the parameters @p0, @p1 …, or null.
        private static object[] Row(string sql, params object[] args)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(Db))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("p" + i, args[i]);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    object[] row = new object[reader.FieldCount];
                    // GetValues returns the number of columns copied; null when no row comes back,
                    // as for a plain INSERT.
                    return reader.Read() && reader.GetValues(row) > 0 ? row : null;
                }
            }
        }

        /// <summary>
        /// Loopback SMTP server on a free port, one session at a time on a background thread: advertises AUTH PLAIN
        /// LOGIN and records the credentials ("user\0password"), refuses recipients starting "unbekannt@" with 550 and
        /// records each message's data. Each read waits 10 s at most; Dispose stops it.
        /// </summary>
        private sealed class SmtpTestServer : IDisposable
        {
            public readonly int Port;
            /// <summary>
            /// Filled on the server thread and read by the tests after the exchange; each addition
            /// is locked.
            /// </summary>
            public readonly List<string> Messages = new List<string>(), Logins = new List<string>();
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Thread thread;
            /// <summary>
            /// Reader and writer of the current session, replaced for each accepted client.
            /// </summary>
            private StreamReader reader;
            private StreamWriter writer;

            public SmtpTestServer()
            {
                listener.Start();
                // Port 0 lets the system choose a free port, which is read back after Start.
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                thread = new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (TcpClient client = listener.AcceptTcpClient())
                            {
                                // A stalled client raises IOException after 10 s; it ends only
                                // that session, and the loop accepts the next client.
                                client.ReceiveTimeout = 10000;
                                reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                                writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                                try { Session(); } catch (IOException) { }
                            }
                    }
                    catch (SocketException) { }         // Dispose: Stop ends AcceptTcpClient
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true };
                thread.Start();
            }

            private void Session()
            {
                writer.WriteLine("220 localhost ESMTP test");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(' ');
                    switch (words[0].ToUpperInvariant())
                    {
                        // Two reply lines in one WriteLine; the dash after 250 marks the first
                        // line as a continuation.
                        case "EHLO": writer.WriteLine("250-localhost\r\n250 AUTH PLAIN LOGIN"); break;
                        case "AUTH":
                            // PLAIN sends an empty identity, user and password separated by NULs;
                            // Substring(1) drops the leading NUL. LOGIN asks for user and password
                            // one after the other, and they are joined with a NUL so both give the
                            // same record. If the argument is not in the command line, it is asked
                            // for.
                            string login = words[1].ToUpperInvariant() == "PLAIN"
                                ? Decode(words.Length > 2 ? words[2] : Ask("")).Substring(1)
                                : Decode(words.Length > 2 ? words[2] : Ask("VXNlcm5hbWU6")) + "\0" + Decode(Ask("UGFzc3dvcmQ6"));
                            lock (Logins) Logins.Add(login);
                            writer.WriteLine("235 2.7.0 Authentication successful");
                            break;
                        case "RCPT":
                            // The address is taken from between the angle brackets.
                            string to = line.Substring(line.IndexOf('<') + 1).TrimEnd('>');
                            writer.WriteLine(to.StartsWith("unbekannt@") ? "550 5.1.1 <" + to + ">: Recipient address rejected" : "250 2.1.5 OK");
                            break;
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            StringBuilder data = new StringBuilder();
                            // Reads up to the lone dot; a leading dot is removed to undo
                            // dot-stuffing, and lines are rejoined with CRLF.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            lock (Messages) Messages.Add(data.ToString());
                            writer.WriteLine("250 2.0.0 OK queued");
                            break;
                        // QUIT ends the session; the using disposes the client and the loop
                        // accepts the next.
                        case "QUIT": writer.WriteLine("221 2.0.0 Bye"); return;
                        default: writer.WriteLine("250 OK"); break;   // HELO, MAIL, RSET, NOOP
                    }
                }
            }

            private string Ask(string challenge) { writer.WriteLine("334 " + challenge); return reader.ReadLine(); }

            private static string Decode(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

            /// <summary>
            /// Stop makes AcceptTcpClient throw, which ends the thread; the join waits 5 s at most.
            /// </summary>
            public void Dispose() { listener.Stop(); thread.Join(5000); }
        }
    }
}
