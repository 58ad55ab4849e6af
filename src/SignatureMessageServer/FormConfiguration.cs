/*
 * Edits the [EMAIL] section of the ini file beside the executable in a dialog built in code. The
 * constructor loads the ini, makes one label and text box per key, fills each box from its key and
 * decrypts the password. Speichern writes every box back under its key, encrypting the password,
 * and saves the file. The keys, labels and textBoxes arrays are matched by index, so a new setting
 * needs an entry at the same place in both string arrays.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SignatureMessageServer
{
    /// <summary>
    /// Einstellungen des eMail-Versands ([EMAIL] der Programm-Ini); das SMTP-Passwort wird verschlüsselt abgelegt.
    /// </summary>
    public class FormConfiguration : Form
    {
        private const string iniSection = "EMAIL";
        private const string passPhrase = "Xn2r5u8x/A%D*G)J";

        private static readonly string[] keys = { "FromAddress", "FromName", "SmtpServer", "SmtpPort", "SmtpUser", "SmtpPswd", "SmtpSendTimeout", "SmtpSSL" };
        private static readonly string[] labels = { "Absender-Adresse", "Absender-Name", "SMTP-Server", "SMTP-Port", "SMTP-Benutzer", "SMTP-Passwort", "Timeout (ms)", "SSL/TLS (0/1)" };

        private TextBox[] textBoxes = new TextBox[keys.Length];
        private Button buttonSave;
        private Button buttonCancel;

        private string iniPath = Path.ChangeExtension(Application.ExecutablePath, "ini");
        private Ini.IniFile ini = new Ini.IniFile();

        public FormConfiguration()
        {
            this.ini.LoadFromFile(this.iniPath);

            for (int i = 0; i < keys.Length; i++)
            {
                Label label = new Label();
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(12, 15 + i * 26);
                label.Text = labels[i] + ":";

                this.textBoxes[i] = new TextBox();
                this.textBoxes[i].Location = new System.Drawing.Point(130, 12 + i * 26);
                this.textBoxes[i].Size = new System.Drawing.Size(250, 20);
                this.textBoxes[i].Name = "textBox" + keys[i];
                // A key missing from the ini shows as an empty box.
                this.textBoxes[i].Text = this.ini.ReadString(iniSection, keys[i], "");
                this.Controls.Add(label);
                this.Controls.Add(this.textBoxes[i]);
            }
            // The password box is found by its key, not by a fixed index, so reordering keys still
            // finds it.
            TextBox textBoxPswd = this.textBoxes[Array.IndexOf(keys, "SmtpPswd")];
            textBoxPswd.UseSystemPasswordChar = true;
            // An empty stored value decrypts to an empty string. A value that is not Base64, or is
            // shorter than 32 bytes, makes Decrypt throw, and the constructor throws with it.
            textBoxPswd.Text = StringCipher.Decrypt(textBoxPswd.Text, passPhrase);

            this.buttonSave = new Button();
            this.buttonSave.Location = new System.Drawing.Point(224, 20 + keys.Length * 26);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Text = "Speichern";
            this.buttonSave.Click += new EventHandler(this.buttonSave_Click);

            this.buttonCancel = new Button();
            this.buttonCancel.Location = new System.Drawing.Point(305, 20 + keys.Length * 26);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Text = "Abbrechen";
            this.buttonCancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonCancel);
            this.AcceptButton = this.buttonSave;
            this.CancelButton = this.buttonCancel;
            // The height grows with the rows. With the eight keys the buttons sit at y 20 + 8 * 26
            // = 228, and the client area is 55 + 208 = 263 high.
            this.ClientSize = new System.Drawing.Size(392, 55 + keys.Length * 26);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "FormConfiguration";
            this.Text = "eMail-Konfiguration";
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                string value = this.textBoxes[i].Text.Trim();
                // The password is encrypted from the untrimmed text, so spaces around it are kept.
                // A fresh salt and IV make the stored string differ on every save, even when the
                // password is unchanged.
                if (keys[i] == "SmtpPswd")
                    value = StringCipher.Encrypt(this.textBoxes[i].Text, passPhrase);
                this.ini.WriteString(iniSection, keys[i], value);
            }
            // Only a successful save sets OK and so closes the dialog. If SaveToFile returns
            // false, the dialog stays open and shows no message.
            if (this.ini.SaveToFile(this.iniPath))
            {
                this.DialogResult = DialogResult.OK;
            }
        }
    }
}
