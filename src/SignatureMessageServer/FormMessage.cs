using System;
using System.IO;
using System.Windows.Forms;
using GalvoTix;

namespace SignatureMessageServer
{
    /// <summary>
    /// Hauptfenster: listet die Meldungen der Aktionen und startet eMail und Dokumentdruck für den aktuellen Patienten.
    /// </summary>
    public class FormMessage : Form
    {
        private ListBox listBoxInfo;
        private Button buttonEmail;
        private Button buttonDokument;
        private Label labelKopien;
        private NumericUpDown numericUpDownKopien;

        private Ini.IniFile ini = new Ini.IniFile();

        public FormMessage()
        {
            InitializeComponent();
            // The settings file sits next to the program under its name, e.g. Server.exe reads
            // Server.ini.
            this.ini.LoadFromFile(Path.ChangeExtension(Application.ExecutablePath, "ini"));
        }

        public void SetActionInfo(int Art, string Text)
        {
            // Only Art 2 is logged as an error; every other value shows as Info.
            string artText = (Art == 2) ? "Fehler" : "Info";
            this.listBoxInfo.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + artText + ": " + Text);
        }

        // absolut, damit Mono (MONO_IOMAP) den Windows-Pfaden des Programms in den Praxisordner folgen kann;
        // ohne Eintrag liegt die DMLocal.ini im Arbeitsverzeichnis
        private string DMLocalIni()
        {
            return Path.GetFullPath(this.ini.ReadString("DM", "LocalIni", "DMLocal.ini"));
        }

        private string PraxisPfad()
        {
            // The practice folder is the folder of DMLocal.ini, e.g. C:\Praxis\DMLocal.ini gives
            // C:\Praxis.
            return Path.GetDirectoryName(DMLocalIni());
        }

        /// <summary>
        /// Open failing and no current patient both give the same error entry; the caller closes
        /// praxis in either case.
        /// </summary>
        private bool AktuellerPatient(JalririaClass praxis, ref int PatNr, ref string Name, ref string Vorname, ref string GebDatum)
        {
            if (praxis.Open(PraxisPfad()) && praxis.PatientSuchen(ref PatNr, ref Name, ref Vorname, ref GebDatum))
                return true;

            SetActionInfo(2, "Kein Patient in der Praxissoftware gefunden.");
            return false;
        }

        private void buttonEmail_Click(object sender, EventArgs e)
        {
            JalririaClass praxis = new JalririaClass();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            bool gefunden = AktuellerPatient(praxis, ref patNr, ref name, ref vorname, ref gebDatum);
            // Close runs before the result is checked, so the practice connection is released even
            // when no patient was found.
            praxis.Close();
            if (!gefunden)
                return;

            FormEmail formEmail = new FormEmail();
            formEmail.formMessage = this;
            formEmail.Prepare(
                this.ini.ReadString("Datenbank", "Host", "127.0.0.1"),
                this.ini.ReadInteger("Datenbank", "Port", 5432),
                this.ini.ReadString("Datenbank", "Passwort", ""),
                patNr, vorname, name, gebDatum,
                this.ini.ReadString("Benutzer", "Behandler", ""),
                this.ini.ReadString("Benutzer", "Helfer", ""),
                DMLocalIni(),
                this.ini.ReadString("DM", "SystIni", ""));
            formEmail.Show(this);
        }

        private void buttonDokument_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.InitialDirectory = new AppConfig(PraxisPfad()).StorageRoot;
                dialog.Filter = "Formulare|*.tx;*.docx;*.txt;*.rtf;*.pdf";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    DokumentDrucken(dialog.FileName, (int)this.numericUpDownKopien.Value);
            }
        }

        public bool DokumentDrucken(string FileName, int Kopien)
        {
            JalririaClass praxis = new JalririaClass();
            int patNr = 0;
            string name = "", vorname = "", gebDatum = "";
            bool gedruckt = false;
            if (AktuellerPatient(praxis, ref patNr, ref name, ref vorname, ref gebDatum))
            {
                AppConfig appConfig = new AppConfig(PraxisPfad());
                TXReplaceContainer rc = new TXReplaceContainer();
                praxis.SetDocumentData(patNr, 0, "", Kopien, 0, FileName);
                if (rc.LoadDocument(FileName))
                {
                    rc.PrepareDocument(appConfig.StorageRoot, Kopien, ref praxis, false);
                    gedruckt = rc.PrintDocument(appConfig.StorageRoot, FileName, Kopien, ref praxis, rc.OptionalPrinter, Path.GetFileName(FileName), 0);
                }
            }
            // Closed whether or not a patient was found or the document loaded.
            praxis.Close();

            // Also reports failure when no patient was found, so that case logs two error lines.
            SetActionInfo(gedruckt ? 1 : 2, (gedruckt ? "Dokument gedruckt: " : "Dokument nicht gedruckt: ") + Path.GetFileName(FileName));
            return gedruckt;
        }

        private void InitializeComponent()
        {
            this.listBoxInfo = new ListBox();
            this.buttonEmail = new Button();
            this.buttonDokument = new Button();
            this.labelKopien = new Label();
            this.numericUpDownKopien = new NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)this.numericUpDownKopien).BeginInit();
            this.SuspendLayout();

            this.listBoxInfo.Location = new System.Drawing.Point(12, 12);
            this.listBoxInfo.Name = "listBoxInfo";
            this.listBoxInfo.Size = new System.Drawing.Size(560, 290);
            this.listBoxInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            this.buttonEmail.Location = new System.Drawing.Point(12, 312);
            this.buttonEmail.Name = "buttonEmail";
            this.buttonEmail.Size = new System.Drawing.Size(106, 40);
            this.buttonEmail.Text = "eMail";
            this.buttonEmail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonEmail.Click += new EventHandler(this.buttonEmail_Click);

            this.buttonDokument.Location = new System.Drawing.Point(124, 312);
            this.buttonDokument.Name = "buttonDokument";
            this.buttonDokument.Size = new System.Drawing.Size(106, 40);
            this.buttonDokument.Text = "Dokument";
            this.buttonDokument.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.buttonDokument.Click += new EventHandler(this.buttonDokument_Click);

            this.labelKopien.AutoSize = true;
            this.labelKopien.Location = new System.Drawing.Point(246, 324);
            this.labelKopien.Name = "labelKopien";
            this.labelKopien.Text = "Kopien:";
            this.labelKopien.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            this.numericUpDownKopien.Location = new System.Drawing.Point(300, 321);
            this.numericUpDownKopien.Name = "numericUpDownKopien";
            this.numericUpDownKopien.Size = new System.Drawing.Size(50, 20);
            this.numericUpDownKopien.Minimum = 1;
            this.numericUpDownKopien.Value = 1;
            this.numericUpDownKopien.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            this.ClientSize = new System.Drawing.Size(584, 364);
            this.Controls.Add(this.listBoxInfo);
            this.Controls.Add(this.buttonEmail);
            this.Controls.Add(this.buttonDokument);
            this.Controls.Add(this.labelKopien);
            this.Controls.Add(this.numericUpDownKopien);
            this.Name = "FormMessage";
            this.Text = "SIGNATURE - MessageServer";
            ((System.ComponentModel.ISupportInitialize)this.numericUpDownKopien).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
