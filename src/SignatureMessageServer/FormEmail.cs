/*
 * Hosts an email compose window for one patient. Prepare stores the patient, database and INI-file
 * details and fills the recipient from the database; the Load handler then fills the subject and
 * body from a template named in the program's INI file and runs the body through a document-data
 * preparation step. Attachments are kept as ListBoxAttachment items in the list box, and the send
 * handler reads them back by index. Sending reads SMTP settings from the same INI file and builds
 * one message from the header fields, the editor content and the attachments, while a progress
 * window listens to the client's events. After a successful send the user picks a file name, and
 * the message is saved into the patient's document folder and recorded in the database.
 */
namespace SignatureMessageServer
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Data;
	using System.Windows.Forms;
    using System.IO;

	using GalvoTix;

    using TXTextControl; 

	/// <summary>
	/// Summary description for FormEmail.
	/// </summary>
	public class FormEmail : System.Windows.Forms.Form
	{
        /// <summary>
        /// Holds the progress window only while a send is running; it is null before the send and
        /// is set back to null right after a successful send, so the catch blocks close it at most
        /// once.
        /// </summary>
        private FormEmailProgress formEmailProgress = null;

        /// <summary>
        /// The patient and staff values below are set only by Prepare and are used later by the
        /// Load handler (PatNr) and by the archive step after sending.
        /// </summary>
        private int		PatNr;
        private string	PatVorname;
        private string	PatNachname;
        private string	Patdatum;
        private string	BehandlerKuerzel;
        private string	HelferKuerzel;

        /// <summary>
        /// The connection data is kept so that the send handler can open its own DatabaseAccess for
        /// archiving after the mail has gone out.
        /// </summary>
        private string dbHost;
        private int    dbPort;
        private string dbPassword;
        private string dmLocalIniFile;
        private string dmSystIniFile;

        /// <summary>
        /// Must be assigned by the caller before a successful send, because the archive step calls
        /// SetActionInfo on it without a null check.
        /// </summary>
        public FormMessage formMessage = null;

        public Global.TempFolder tempFolder = new Global.TempFolder(); 

        private System.ComponentModel.IContainer components = null;

        #region windows controls

        private System.Windows.Forms.Panel panelEmailHeader;
		private System.Windows.Forms.Panel panelEmailButtons;
		private System.Windows.Forms.Panel panelEmailText;
		private System.Windows.Forms.TextBox textBoxSubject;
		private System.Windows.Forms.Label labelSubject;
		private System.Windows.Forms.TextBox textBoxBcc;
		private System.Windows.Forms.Label labelBcc;
		private System.Windows.Forms.TextBox textBoxCc;
		private System.Windows.Forms.Label labelCc;
		public System.Windows.Forms.TextBox textBoxTo;
		private System.Windows.Forms.Label labelTo;
		private System.Windows.Forms.Button buttonSend;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonConfiguration;
		private TXTextControl.TextControl textControlEmailText;
        private TXTextControl.ButtonBar buttonBar1;
        private TXTextControl.StatusBar statusBar1;
        private System.Windows.Forms.Button buttonOpenAttachment;
        private System.Windows.Forms.Button buttonRemoveAttachment;
        private System.Windows.Forms.ListBox listBoxAttachment;

        #endregion

        /// <summary>
        /// Only builds the controls; Prepare must run before the form is shown, because the Load
        /// handler reads dmLocalIniFile and PatNr.
        /// </summary>
        public FormEmail()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Copies all arguments into fields, then opens a short database connection to fill the To
        /// box from LoadTextField(PatNr). If Connect fails, the To box keeps its current text, but
        /// Disconnect is still called.
        /// </summary>
        public void Prepare(
            string Host,
            int Port,
            string Password, 
			int		PatNr,
			string	PatVorname, 
			string	PatNachname,
			string	Patdatum,
			string	BehandlerKuerzel,
			string	HelferKuerzel,
			string	DMLocal_ini_File,
			string  DMSyst_ini_File)
		{
			this.PatNr	= PatNr;
			this.PatVorname = PatVorname;
			this.PatNachname = PatNachname;
			this.Patdatum = Patdatum;
			this.BehandlerKuerzel = BehandlerKuerzel;
			this.HelferKuerzel = HelferKuerzel;
            this.dbHost = Host;
            this.dbPort = Port;
            this.dbPassword = Password;
            this.dmLocalIniFile = DMLocal_ini_File;
            this.dmSystIniFile = DMSyst_ini_File;

            DatabaseAccess dbAccess = new DatabaseAccess();
            if (dbAccess.Connect(Host, Port, Password))
            {
                this.textBoxTo.Text = dbAccess.LoadTextField(PatNr);
            }
            dbAccess.Disconnect();
		}

        /// <summary>
        /// Send handler. It reads [EMAIL] settings from the INI file, builds and sends the message,
        /// and on success offers to store it as a file and as a database record for the patient.
        /// Every failure path closes the progress window and shows a message box with a " -
        /// Sendefehler" title.
        /// </summary>
        private void buttonSend_Click(object sender, System.EventArgs e)
        {
            // Pfad vom Programm mit Ini-Datei ermitteln
            string iniEmailPath = Path.ChangeExtension(Application.ExecutablePath, "ini");

            // The INI path is the executable's path with its extension replaced, so a program at
            // C:\App\Sig.exe reads C:\App\Sig.ini.
            Ini.IniFile myIni = new Ini.IniFile();
            myIni.LoadFromFile(iniEmailPath);

            string iniSection = "EMAIL";

            string fromAddress = myIni.ReadString(iniSection, "FromAddress", "");

            string fromName =  myIni.ReadString(iniSection, "FromName", "");

            string smtpUser =  myIni.ReadString(iniSection, "SmtpUser", "");

            string smtpPswdEncrypted = myIni.ReadString(iniSection, "SmtpPswd", "");
            // The stored SMTP password is decrypted with a fixed key before it is handed to the
            // server object; an empty INI entry is passed to Decrypt as an empty string.
            string smtpPswd = StringCipher.Decrypt(smtpPswdEncrypted, "Xn2r5u8x/A%D*G)J");

            string smtpServer = myIni.ReadString(iniSection, "SmtpServer", "");

            // Missing entries fall back to port 25, a 5000 client timeout and no SSL.
            int smtpPort = myIni.ReadInteger(iniSection, "SmtpPort", 25);

            int smtpSendTimeout = myIni.ReadInteger(iniSection, "SmtpSendTimeout", 5000);

            bool smtpUseSSL = myIni.ReadBool(iniSection, "SmtpSSL", false);

            // E-Mail versenden
            string sendTo = this.textBoxTo.Text;
            string sendCc = this.textBoxCc.Text;
            string sendBcc = this.textBoxBcc.Text;
            string sendSubject = this.textBoxSubject.Text;

            // eMail starten
            EASendMail.SmtpMail oMail = new EASendMail.SmtpMail("TryIt");


            // Absender
            oMail.From.Address = fromAddress;
            oMail.From.Name = fromName;

            // Empfaenger
            if (sendTo.Trim() != "")
                oMail.To.Add(sendTo);

            // Each recipient box is added as a whole string, and only when it holds more than
            // whitespace, so an empty Cc or Bcc adds nothing.
            if (sendCc.Trim() != "")
                oMail.Cc.Add(sendCc);

            if (sendBcc.Trim() != "")
                oMail.Bcc.Add(sendBcc);

            oMail.Subject = sendSubject;

            string buf = "";

            // Inhalt als HTML
            this.textControlEmailText.Save(out buf, StringStreamType.HTMLFormat);
            // The same editor content is saved twice, once as HTML for HtmlBody and once as plain
            // text for TextBody.
            oMail.HtmlBody = buf;

            buf = "";
            // Inhalt als Text
            this.textControlEmailText.Save(out buf, StringStreamType.PlainText);
            oMail.TextBody = buf;

            // Attachment
            oMail.ClearAttachments();
            // Attachments are taken in list order through GetAttachment, which returns the full
            // path stored in each ListBoxAttachment.
            for (int i = 0; i < CountAttachments(); i++)
            {
                string filename = GetAttachment(i);
                oMail.AddAttachment(filename);
            }

            // Server
            EASendMail.SmtpServer oServer = new EASendMail.SmtpServer(smtpServer, smtpPort);
            oServer.User = smtpUser;
            oServer.Password = smtpPswd;
            // With SmtpSSL set the SSL-auto connect type is used; otherwise a plain connection is
            // made.
            if (smtpUseSSL)
            { 
                oServer.ConnectType = EASendMail.SmtpConnectType.ConnectSSLAuto;
            }
            else
            { 
                oServer.ConnectType = EASendMail.SmtpConnectType.ConnectNormal;
            }
            EASendMail.SmtpClient oClient = new EASendMail.SmtpClient();
            oClient.Timeout = smtpSendTimeout;

            // Progress
            formEmailProgress = new FormEmailProgress();
            // The progress window is subscribed to the client events before Show, so it receives
            // events from the start of SendMail.
            oClient.OnIdle += new EASendMail.SmtpClient.OnIdleEventHandler(formEmailProgress.OnIdle);
            oClient.OnAuthorized += new EASendMail.SmtpClient.OnAuthorizedEventHandler(formEmailProgress.OnAuthorized);
            oClient.OnConnected += new EASendMail.SmtpClient.OnConnectedEventHandler(formEmailProgress.OnConnected);
            oClient.OnSecuring += new EASendMail.SmtpClient.OnSecuringEventHandler(formEmailProgress.OnSecuring);
            oClient.OnSendingDataStream += new EASendMail.SmtpClient.OnSendingDataStreamEventHandler(formEmailProgress.OnSendingDataStream);

            // Form Progress einblenden
            formEmailProgress.Show();

            // This try also covers the archive steps after SendMail, so an exception there reaches
            // the same handlers; by then formEmailProgress is null and the close is skipped.
            try
            {
                oClient.SendMail(oServer, oMail);

                // Progress-Form ausblenden
                formEmailProgress.Close();
                // Nulling the field here is what keeps the catch blocks from closing an already
                // closed window.
                formEmailProgress = null;


                // alls richtig, dann soll noch der Ablagepfad abgefragt werden
                string DefaultPath = Path.ChangeExtension(textBoxSubject.Text, "pdf");
                if (DefaultPath.Trim() == "")
                    DefaultPath = "eMail.pdf";

                FormDocumentFileName formDocumentGetNewFileName = new FormDocumentFileName();

                formDocumentGetNewFileName.textBox1.Text = Path.GetFileNameWithoutExtension(DefaultPath);

                // Cancelling here returns with the mail already sent but nothing stored or
                // recorded.
                if (formDocumentGetNewFileName.ShowDialog() == DialogResult.Cancel)
                    return;
                
                // Only the base name comes from the dialog; the .pdf extension of the suggestion
                // is appended again, so an entry of "X" yields "X.pdf".
                DefaultPath = formDocumentGetNewFileName.textBox1.Text + Path.GetExtension(DefaultPath);


                // versendete Nachricht im Doku-Ordner ablegen
                string fileName = "";
                string relativFilename = "";
                

                DatabaseAccess dbAccess = new DatabaseAccess(); 

                // If Connect or ResolveExportPath fails, nothing is saved and no message is shown,
                // but Disconnect below still runs.
                if (dbAccess.Connect(dbHost, dbPort, dbPassword))
                {
                    // ResolveExportPath fills both ref strings: fileName is where SaveAs writes
                    // the message, and relativFilename is what goes into the document record.
                    if (dbAccess.ResolveExportPath(this.dmLocalIniFile, this.PatNr, DefaultPath, ref fileName, ref relativFilename))
                    {
                        
                        try
                        {
                            oMail.SaveAs(fileName, false);

                            // dann DB-Eintrag
                            DateTime date = DateTime.Now;
                            // The same timestamp is passed for both date arguments. Status code 1
                            // is reported on success and 2 on each failure path below.
                            if (dbAccess.InsertDocument(this.PatNr, relativFilename, date, date, BehandlerKuerzel, HelferKuerzel))
                            {
                                // alles ok
                                this.formMessage.SetActionInfo(1, "Email abgelegt");
                                // Form Information einblenden
                
                                FormInformation formInformation = new FormInformation();
                                formInformation.label1.Text = "Email abgelegt";
                                formInformation.Show(this);

                                // DoEvents lets the information window paint before the 1.5 second
                                // sleep blocks the UI thread; the window is then closed.
                                Application.DoEvents();
                                System.Threading.Thread.Sleep(1500);
                                formInformation.Close();
                               

                            }
                            else
                            {
                                this.formMessage.SetActionInfo(2, "Datenbankfehler, Email wurde nicht in Patientenhistorie eingetragen.");
                                MessageBox.Show(this, 
                                    "Datenbankfehler, Email wurde nicht in Patientenhistorie eingetragen.",
                                    this.ProductName,
                                    MessageBoxButtons.OK, 
                                    MessageBoxIcon.Error);
                            }
                        }
                        catch (Exception ex_eMail)
                        {
                            // Covers failures of SaveAs and of InsertDocument alike, so the text
                            // names both storage and database.
                            this.formMessage.SetActionInfo(2, "Ablagefehler, DB-Eintrag eMail: "+ex_eMail.Message);
                            MessageBox.Show(this, 
                                "Ablagefehler, DB-Eintrag eMail: "+ex_eMail.Message,
                                this.ProductName,
                                MessageBoxButtons.OK, 
                                MessageBoxIcon.Error);
                        }
                    }
                }

                dbAccess.Disconnect();

              
            }
            catch (EASendMail.SmtpTerminatedException eST)
            {
                // The specific exception types are listed first so each one gets its own message
                // layout; the final System.Exception handler takes everything else.
                if (formEmailProgress != null) formEmailProgress.Close();
                MessageBox.Show(this, eST.Message, Application.ProductName + " - Sendefehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (EASendMail.SmtpServerException eSS)
            {
                if (formEmailProgress != null) formEmailProgress.Close();
                string message = string.Format(
                    "SmtpServerException\n\nErrorMessage: {0}",
                    eSS.ErrorMessage);
                MessageBox.Show(this, message, Application.ProductName + " - Sendefehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (System.Net.Sockets.SocketException eSC)
            {
                if (formEmailProgress != null) formEmailProgress.Close();

                string message = string.Format(
                    "SocketException\n\nErrorCode: {0}, ErrorMessage: {1}",
                    eSC.ErrorCode, eSC.Message);

                MessageBox.Show(this, message, Application.ProductName + " - Sendefehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (System.ComponentModel.Win32Exception eW32)
            {
                if (formEmailProgress != null) formEmailProgress.Close();

                string message = string.Format(
                    "Win32Exception\n\nErrorCode: {0}, ErrorMessage: {1}",
                    eW32.ErrorCode, eW32.Message);
                MessageBox.Show(this, message, Application.ProductName + " - Sendefehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (System.Exception exE)
            {
                if (formEmailProgress != null) formEmailProgress.Close();

                string message = string.Format(
                    "Exception\n\nException: {0}",
                    exE.Message);
                MessageBox.Show(this, message, Application.ProductName + " - Sendefehler",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Runs when the button labelled Hinzufügen is clicked, as wired in InitializeComponent. It
        /// lets the user pick one or more files, adds each one as an attachment and remembers the
        /// folder in the current user's registry.
        /// </summary>
        private void buttonOpenAttachment_Click(object sender, System.EventArgs e)
        {
            // The user's documents folder is the starting folder whenever the registry read
            // throws.
            string fallback_initDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string initDir = fallback_initDir;

            // letzten Ordner aus der Registry lesen
            {
                try
                {
                    // GetValue returns the passed default when the value is missing under an
                    // existing key.
                    initDir = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\denis.dm\signature", @"AddAttachment", initDir);
                }
                catch { initDir = fallback_initDir; }

                OpenFileDialog myDlg = new OpenFileDialog();
                
                myDlg.Filter = "PDF Dokument|*.pdf|Word Dokument (bis 2003)|*.doc|Word Dokument|*.docx|Report Template|*.rtf|Textdatei|*.txt|TIF Dokument|*.tif|JPG Image|*.jpg";
                myDlg.InitialDirectory = initDir;
                myDlg.FilterIndex = 0;
                myDlg.Multiselect = true;

                if (myDlg.ShowDialog() == DialogResult.OK)
                {
                    for (int c = 0; c < myDlg.FileNames.Length; c++)
                    {
                        AddAttachment(myDlg.FileNames[c]);
                        // After the loop initDir holds the folder of the last selected file; after
                        // a cancelled dialog it keeps the value read above, and that value is
                        // written back either way.
                        initDir = Path.GetDirectoryName(myDlg.FileNames[c]);
                    }
                }

                try
                {
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\denis.dm\signature", @"AddAttachment", initDir);
                }
                catch { ; }
            }
        }
        
        /// <summary>
        /// Runs when the button labelled Ändern is clicked, as wired in InitializeComponent; it
        /// removes the selected attachment and does nothing when no item is selected (SelectedIndex
        /// is -1).
        /// </summary>
        private void buttonRemoveAttachment_Click(object sender, System.EventArgs e)
        {
            if (listBoxAttachment.SelectedIndex <= -1)
                return;

            RemoveAttachment(listBoxAttachment.SelectedIndex);
        }

        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            this.Close(); 
        }

		/// <summary>
		/// The configuration dialog is shown modally and disposed as soon as it closes.
		/// </summary>
		private void buttonConfiguration_Click(System.Object sender, System.EventArgs e)
		{
			FormConfiguration formConfiguration = new FormConfiguration(); 
			formConfiguration.ShowDialog(); 
			formConfiguration.Dispose(); 
		}

		/// <summary>
		/// List box item for one attachment: it keeps the full path for sending and shows the file
		/// name with its formatted size.
		/// </summary>
		public class ListBoxAttachment
		{
			public string FileName;
			public string AttachmentName;
			public string FileSize;
			

			/// <summary>
			/// The fields are set only when the file exists. For a missing path all three stay
			/// null, and the item still shows " ()" once it is added to the list. Exceptions raised
			/// while reading the file are shown in a message box and not rethrown.
			/// </summary>
			public ListBoxAttachment(string FileName)
			{
				try
				{
					if (System.IO.File.Exists(FileName))
					{
						this.FileName = FileName;
						this.AttachmentName = System.IO.Path.GetFileName(FileName);
						this.FileSize = PathUtils.FormatFileSize(FileName);
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(FileName + " => " + ex.Message, "Dateizugriff nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			public override string ToString()
			{
				return AttachmentName + " (" + FileSize + ")";
			}
		}

		public int CountAttachments()
		{
			return this.listBoxAttachment.Items.Count;
		}

		/// <summary>
		/// Always adds an item, even when the constructor left its fields null, and returns the
		/// index the list box assigned.
		/// </summary>
		public int AddAttachment(string FileName)
		{
			ListBoxAttachment listBoxAttachment = new ListBoxAttachment(FileName); 
			return this.listBoxAttachment.Items.Add(listBoxAttachment); 
		}

		public void RemoveAttachment(int Index)
		{
			// Indices outside the list are ignored silently, so a call with -1 is harmless.
			if (Index > -1 && Index < this.listBoxAttachment.Items.Count)
			{
				this.listBoxAttachment.Items.RemoveAt(Index); 
			}
		}

		/// <summary>
		/// The index must be in range, since the list box indexer throws otherwise; the cast works
		/// because AddAttachment is the only place in this class that adds items.
		/// </summary>
		public string GetAttachment(int Index)
		{
			ListBoxAttachment listBoxAttachment = (ListBoxAttachment)this.listBoxAttachment.Items[Index];
			return listBoxAttachment.FileName; 
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing); 
        }

		#region Windows Form Designer generated code

        /// <summary>
        /// Besides layout, this wires the button click handlers and the Load event; note the two
        /// attachment buttons are cross-wired by name, as the handler comments describe.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelEmailHeader = new System.Windows.Forms.Panel();
            this.textBoxSubject = new System.Windows.Forms.TextBox();
            this.labelSubject = new System.Windows.Forms.Label();
            this.textBoxBcc = new System.Windows.Forms.TextBox();
            this.labelBcc = new System.Windows.Forms.Label();
            this.textBoxCc = new System.Windows.Forms.TextBox();
            this.labelCc = new System.Windows.Forms.Label();
            this.textBoxTo = new System.Windows.Forms.TextBox();
            this.labelTo = new System.Windows.Forms.Label();
            this.panelEmailButtons = new System.Windows.Forms.Panel();
            this.buttonOpenAttachment = new System.Windows.Forms.Button();
            this.buttonRemoveAttachment = new System.Windows.Forms.Button();
            this.listBoxAttachment = new System.Windows.Forms.ListBox();
            this.buttonConfiguration = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonSend = new System.Windows.Forms.Button();
            this.panelEmailText = new System.Windows.Forms.Panel();
            this.textControlEmailText = new TXTextControl.TextControl();
            this.buttonBar1 = new TXTextControl.ButtonBar();
            this.statusBar1 = new TXTextControl.StatusBar();
            this.panelEmailHeader.SuspendLayout();
            this.panelEmailButtons.SuspendLayout();
            this.panelEmailText.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelEmailHeader
            // 
            this.panelEmailHeader.Controls.Add(this.textBoxSubject);
            this.panelEmailHeader.Controls.Add(this.labelSubject);
            this.panelEmailHeader.Controls.Add(this.textBoxBcc);
            this.panelEmailHeader.Controls.Add(this.labelBcc);
            this.panelEmailHeader.Controls.Add(this.textBoxCc);
            this.panelEmailHeader.Controls.Add(this.labelCc);
            this.panelEmailHeader.Controls.Add(this.textBoxTo);
            this.panelEmailHeader.Controls.Add(this.labelTo);
            this.panelEmailHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelEmailHeader.Location = new System.Drawing.Point(0, 0);
            this.panelEmailHeader.Name = "panelEmailHeader";
            this.panelEmailHeader.Size = new System.Drawing.Size(739, 122);
            this.panelEmailHeader.TabIndex = 0;
            // 
            // textBoxSubject
            // 
            this.textBoxSubject.Location = new System.Drawing.Point(53, 87);
            this.textBoxSubject.Name = "textBoxSubject";
            this.textBoxSubject.Size = new System.Drawing.Size(674, 20);
            this.textBoxSubject.TabIndex = 7;
            // 
            // labelSubject
            // 
            this.labelSubject.AutoSize = true;
            this.labelSubject.Location = new System.Drawing.Point(12, 90);
            this.labelSubject.Name = "labelSubject";
            this.labelSubject.Size = new System.Drawing.Size(38, 13);
            this.labelSubject.TabIndex = 6;
            this.labelSubject.Text = "Thema:";
            // 
            // textBoxBcc
            // 
            this.textBoxBcc.Location = new System.Drawing.Point(53, 61);
            this.textBoxBcc.Name = "textBoxBcc";
            this.textBoxBcc.Size = new System.Drawing.Size(674, 20);
            this.textBoxBcc.TabIndex = 5;
            // 
            // labelBcc
            // 
            this.labelBcc.AutoSize = true;
            this.labelBcc.Location = new System.Drawing.Point(12, 64);
            this.labelBcc.Name = "labelBcc";
            this.labelBcc.Size = new System.Drawing.Size(31, 13);
            this.labelBcc.TabIndex = 4;
            this.labelBcc.Text = "Bcc:";
            // 
            // textBoxCc
            // 
            this.textBoxCc.Location = new System.Drawing.Point(53, 35);
            this.textBoxCc.Name = "textBoxCc";
            this.textBoxCc.Size = new System.Drawing.Size(674, 20);
            this.textBoxCc.TabIndex = 3;
            // 
            // labelCc
            // 
            this.labelCc.AutoSize = true;
            this.labelCc.Location = new System.Drawing.Point(12, 38);
            this.labelCc.Name = "labelCc";
            this.labelCc.Size = new System.Drawing.Size(24, 13);
            this.labelCc.TabIndex = 2;
            this.labelCc.Text = "Cc:";
            // 
            // textBoxTo
            // 
            this.textBoxTo.Location = new System.Drawing.Point(53, 9);
            this.textBoxTo.Name = "textBoxTo";
            this.textBoxTo.Size = new System.Drawing.Size(674, 20);
            this.textBoxTo.TabIndex = 1;
            // 
            // labelTo
            // 
            this.labelTo.AutoSize = true;
            this.labelTo.Location = new System.Drawing.Point(12, 12);
            this.labelTo.Name = "labelTo";
            this.labelTo.Size = new System.Drawing.Size(23, 13);
            this.labelTo.TabIndex = 0;
            this.labelTo.Text = "An:";
            // 
            // panelEmailButtons
            // 
            this.panelEmailButtons.Controls.Add(this.buttonOpenAttachment);
            this.panelEmailButtons.Controls.Add(this.buttonRemoveAttachment);
            this.panelEmailButtons.Controls.Add(this.listBoxAttachment);
            this.panelEmailButtons.Controls.Add(this.buttonConfiguration);
            this.panelEmailButtons.Controls.Add(this.buttonCancel);
            this.panelEmailButtons.Controls.Add(this.buttonSend);
            this.panelEmailButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelEmailButtons.Location = new System.Drawing.Point(0, 467);
            this.panelEmailButtons.Name = "panelEmailButtons";
            this.panelEmailButtons.Size = new System.Drawing.Size(739, 173);
            this.panelEmailButtons.TabIndex = 1;
            // 
            // buttonOpenAttachment
            // 
            this.buttonOpenAttachment.Location = new System.Drawing.Point(652, 35);
            this.buttonOpenAttachment.Name = "buttonOpenAttachment";
            this.buttonOpenAttachment.Size = new System.Drawing.Size(75, 23);
            this.buttonOpenAttachment.TabIndex = 5;
            this.buttonOpenAttachment.Text = "Ändern";
            this.buttonOpenAttachment.UseVisualStyleBackColor = true;
            this.buttonOpenAttachment.Click += new System.EventHandler(this.buttonRemoveAttachment_Click);
            // 
            // buttonRemoveAttachment
            // 
            this.buttonRemoveAttachment.Location = new System.Drawing.Point(652, 6);
            this.buttonRemoveAttachment.Name = "buttonRemoveAttachment";
            this.buttonRemoveAttachment.Size = new System.Drawing.Size(75, 23);
            this.buttonRemoveAttachment.TabIndex = 4;
            this.buttonRemoveAttachment.Text = "Hinzufügen";
            this.buttonRemoveAttachment.UseVisualStyleBackColor = true;
            this.buttonRemoveAttachment.Click += new System.EventHandler(this.buttonOpenAttachment_Click);
            // 
            // listBoxAttachment
            // 
            this.listBoxAttachment.FormattingEnabled = true;
            this.listBoxAttachment.Location = new System.Drawing.Point(0, 0);
            this.listBoxAttachment.Name = "listBoxAttachment";
            this.listBoxAttachment.Size = new System.Drawing.Size(646, 95);
            this.listBoxAttachment.TabIndex = 3;
            // 
            // buttonConfiguration
            // 
            this.buttonConfiguration.Location = new System.Drawing.Point(104, 104);
            this.buttonConfiguration.Name = "buttonConfiguration";
            this.buttonConfiguration.Size = new System.Drawing.Size(106, 69);
            this.buttonConfiguration.TabIndex = 2;
            this.buttonConfiguration.Text = "Konfiguration";
            this.buttonConfiguration.UseVisualStyleBackColor = true;
            this.buttonConfiguration.Click += new System.EventHandler(this.buttonConfiguration_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(631, 104);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(108, 69);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Schließen";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonSend
            // 
            this.buttonSend.Location = new System.Drawing.Point(0, 104);
            this.buttonSend.Name = "buttonSend";
            this.buttonSend.Size = new System.Drawing.Size(106, 69);
            this.buttonSend.TabIndex = 0;
            this.buttonSend.Text = "Absenden";
            this.buttonSend.UseVisualStyleBackColor = true;
            this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
            // 
            // panelEmailText
            // 
            this.panelEmailText.Controls.Add(this.textControlEmailText);
            this.panelEmailText.Controls.Add(this.buttonBar1);
            this.panelEmailText.Controls.Add(this.statusBar1);
            this.panelEmailText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelEmailText.Location = new System.Drawing.Point(0, 122);
            this.panelEmailText.Name = "panelEmailText";
            this.panelEmailText.Size = new System.Drawing.Size(739, 345);
            this.panelEmailText.TabIndex = 2;
            // 
            // textControlEmailText
            // 
            this.textControlEmailText.ButtonBar = this.buttonBar1;
            this.textControlEmailText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textControlEmailText.Font = new System.Drawing.Font("Calibri", 10F);
            this.textControlEmailText.Location = new System.Drawing.Point(0, 28);
            this.textControlEmailText.Name = "textControlEmailText";
            this.textControlEmailText.Size = new System.Drawing.Size(739, 295);
            this.textControlEmailText.StatusBar = this.statusBar1;
            this.textControlEmailText.TabIndex = 0;
            this.textControlEmailText.ViewMode = TXTextControl.ViewMode.Pagewise;
            // 
            // buttonBar1
            // 
            this.buttonBar1.BackColor = System.Drawing.SystemColors.Control;
            this.buttonBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.buttonBar1.Location = new System.Drawing.Point(0, 0);
            this.buttonBar1.Name = "buttonBar1";
            this.buttonBar1.Size = new System.Drawing.Size(739, 28);
            this.buttonBar1.TabIndex = 1;
            this.buttonBar1.Text = "buttonBar1";
            // 
            // statusBar1
            // 
            this.statusBar1.BackColor = System.Drawing.SystemColors.Control;
            this.statusBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.statusBar1.Location = new System.Drawing.Point(0, 323);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Size = new System.Drawing.Size(739, 22);
            this.statusBar1.TabIndex = 2;
            // 
            // FormEmail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(739, 640);
            this.Controls.Add(this.panelEmailText);
            this.Controls.Add(this.panelEmailButtons);
            this.Controls.Add(this.panelEmailHeader);
            this.Name = "FormEmail";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SIGNATURE - eMail";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormEmail_Load);
            this.panelEmailHeader.ResumeLayout(false);
            this.panelEmailHeader.PerformLayout();
            this.panelEmailButtons.ResumeLayout(false);
            this.panelEmailText.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Runs when the form is first shown. It reads the subject and template path from the
        /// [SELLERM] section, loads the template and, when JalririaClass opens on the local INI
        /// file's folder, passes the body through TXReplaceContainer.
        /// </summary>
        private void FormEmail_Load(object sender, EventArgs e)
        {

            // Pfad vom Programm mit Ini-Datei ermitteln
            string iniEmailPath = Path.ChangeExtension(Application.ExecutablePath, "ini");

            Ini.IniFile myIni = new Ini.IniFile();
            myIni.LoadFromFile(iniEmailPath);

            string iniSection = "SELLERM";
            this.textBoxSubject.Text = myIni.ReadString(iniSection, "Subject", "");

            string doc_filename = myIni.ReadString(iniSection, "FileName", "");

            // The result of LoadFromFile is not checked, so a missing or unsupported template
            // leaves the editor empty and processing continues.
            this.LoadFromFile(doc_filename);

            JalririaClass jalririaClass = new JalririaClass();
            AppConfig appConfig = new AppConfig(Path.GetDirectoryName(this.dmLocalIniFile));
            if (jalririaClass.Open(Path.GetDirectoryName(this.dmLocalIniFile)))
            {
                TXReplaceContainer rc = new TXReplaceContainer();
                // Document data is set for the current patient before PrepareDocument is called,
                // because PrepareDocument receives this instance by reference.
                jalririaClass.SetDocumentData(PatNr, 0, "header.txt", 0, 0, "");

                byte[] buffer; 
                // The editor content is copied into the container's server control in the internal
                // Unicode format, processed there and copied back the same way, which replaces the
                // editor's content.
                this.textControlEmailText.Save(out buffer, TXTextControl.BinaryStreamType.InternalUnicodeFormat);
                rc.serverTextControl.Load(buffer, TXTextControl.BinaryStreamType.InternalUnicodeFormat);
                rc.PrepareDocument(appConfig.StorageRoot, 0, ref jalririaClass, true);
                rc.serverTextControl.Save(out buffer, TXTextControl.BinaryStreamType.InternalUnicodeFormat);
                this.textControlEmailText.Load(buffer, TXTextControl.BinaryStreamType.InternalUnicodeFormat); 
            }
            // Close is called whether or not Open succeeded.
            jalririaClass.Close();
        }

        /// <summary>
        /// Loads a file into the editor, choosing the format by its extension after lowercasing, so
        /// "Brief.RTF" takes the .rtf branch. It returns false for a missing file or an unknown
        /// extension, and also when an .rtf file had to be loaded as plain text.
        /// </summary>
        public bool LoadFromFile(string FileName )
        {
            if (!System.IO.File.Exists(FileName))
                return false; 

            LoadSettings loadSettings = new LoadSettings(); 
            // These load settings are passed only to the Word, RTF and DOCX loads below; the HTML,
            // text and PDF loads do not use them.
            loadSettings.ApplicationFieldFormat = TXTextControl.ApplicationFieldFormat.MSWord | TXTextControl.ApplicationFieldFormat.Heiler | TXTextControl.ApplicationFieldFormat.MSWordTXFormFields; 
            loadSettings.ApplicationFieldTypeNames = new string[] { "Seite", "Seiten", "Datum", "Zeit" };

            string fileExtension = Path.GetExtension(FileName).ToLower(); 
            switch(fileExtension)
            {
                case ".doc" :
                    textControlEmailText.Load(FileName, StreamType.MSWord, loadSettings);
                    return true;
                case ".htm" :
                case ".html" :
                    textControlEmailText.Load(FileName, StreamType.HTMLFormat); 
                    return true; 
                case ".txt" :
                    // Plain text has no formatting, so the whole text is set to Calibri and the
                    // page to 210 by 297 in millimetre units, with margins read from [Allgemein]
                    // in the program's INI file (default 10 each).
                    textControlEmailText.Load(FileName, StreamType.PlainText) ;

                    textControlEmailText.SelectAll();
                    textControlEmailText.Selection.FontName = "Calibri";
                    textControlEmailText.Selection.FontSize = 180;
                    textControlEmailText.PageUnit = TXTextControl.MeasuringUnit.Millimeter;
                    textControlEmailText.PageSize = new PageSize(210, 297);

                    // Pfad vom Programm mit Ini-Datei ermitteln
                    string iniDenisPath = Path.ChangeExtension(Application.ExecutablePath, "ini");

                    Ini.IniFile denisIni = new Ini.IniFile();
                    denisIni.LoadFromFile(iniDenisPath);
                    textControlEmailText.PageMargins.Left = denisIni.ReadInteger("Allgemein", "PageMarginLeft", 10);
                    textControlEmailText.PageMargins.Top = denisIni.ReadInteger("Allgemein", "PageMarginTop", 10);
                    textControlEmailText.PageMargins.Right = denisIni.ReadInteger("Allgemein", "PageMarginRight", 10);
                    textControlEmailText.PageMargins.Bottom = denisIni.ReadInteger("Allgemein", "PageMarginBottom", 10);

                    return true;
                case ".rtf" :
                    // When the RTF load throws, the file is loaded again as plain text with the
                    // same page setup as the .txt case, and the method returns false instead of
                    // true.
                    try
                    {
                        textControlEmailText.Load(FileName, StreamType.RichTextFormat, loadSettings) ;
                        return true;
                    }
                    catch (Exception)
                    {
                        textControlEmailText.Load(FileName, StreamType.PlainText);
                        textControlEmailText.SelectAll();
                        textControlEmailText.Selection.FontName = "Calibri";
                        textControlEmailText.Selection.FontSize = 180;
                        textControlEmailText.PageUnit = TXTextControl.MeasuringUnit.Millimeter;
                        textControlEmailText.PageSize = new PageSize(210, 297);

                        // Pfad vom Programm mit Ini-Datei ermitteln
                        string iniDenisPathRtf = Path.ChangeExtension(Application.ExecutablePath, "ini");

                        Ini.IniFile denisIniRtf = new Ini.IniFile();
                        denisIniRtf.LoadFromFile(iniDenisPathRtf);
                        textControlEmailText.PageMargins.Left = denisIniRtf.ReadInteger("Allgemein", "PageMarginLeft", 10);
                        textControlEmailText.PageMargins.Top = denisIniRtf.ReadInteger("Allgemein", "PageMarginTop", 10);
                        textControlEmailText.PageMargins.Right = denisIniRtf.ReadInteger("Allgemein", "PageMarginRight", 10);
                        textControlEmailText.PageMargins.Bottom = denisIniRtf.ReadInteger("Allgemein", "PageMarginBottom", 10);
                    }
                    return false; 
                case ".docx" :
                    textControlEmailText.Load(FileName, StreamType.WordprocessingML, loadSettings) ;
                    return true; 
                case ".pdf" :
                    textControlEmailText.Load(FileName, StreamType.AdobePDF);
                    return true; 
                default :
                    return false; 
            }
        }
	}
}
