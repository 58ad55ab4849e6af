/*
 * Dialog that asks for a file name: the caller shows it and, on DialogResult.OK, reads the name
 * from the public textBox1.
 */
using System.Windows.Forms;

namespace SignatureMessageServer
{
    /// <summary>
    /// Fragt den Dateinamen ab, unter dem ein Dokument abgelegt wird.
    /// </summary>
    public class FormDocumentFileName : Form
    {
        private Label label1;
        /// <summary>
        /// The text is not checked, so an empty or unusable name still comes back with OK and the
        /// caller has to test it.
        /// </summary>
        public TextBox textBox1;
        private Button buttonOk;
        private Button buttonCancel;

        public FormDocumentFileName()
        {
            this.label1 = new Label();
            this.textBox1 = new TextBox();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Text = "Dateiname:";

            // The box starts empty on each new form; a caller can set its Text before showing the
            // dialog to offer a name.
            this.textBox1.Location = new System.Drawing.Point(85, 12);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(300, 20);

            this.buttonOk.Location = new System.Drawing.Point(229, 44);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Text = "OK";
            // Both buttons carry a DialogResult, so a click closes the modal dialog with that
            // result. Through AcceptButton and CancelButton, Enter and Escape do the same.
            this.buttonOk.DialogResult = DialogResult.OK;

            this.buttonCancel.Location = new System.Drawing.Point(310, 44);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Text = "Abbrechen";
            this.buttonCancel.DialogResult = DialogResult.Cancel;

            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(397, 79);
            this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.buttonOk, this.buttonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "FormDocumentFileName";
            this.Text = "Dokument ablegen";
        }
    }
}
