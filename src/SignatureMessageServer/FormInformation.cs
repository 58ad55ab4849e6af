/*
 * Small tool window, kept out of the taskbar, that shows one centered message; the caller sets
 * label1.Text and shows and closes the form itself, as it has no buttons.
 */
using System.Windows.Forms;

namespace SignatureMessageServer
{
    /// <summary>
    /// Kurze Information, die eingeblendet und wieder ausgeblendet wird.
    /// </summary>
    public class FormInformation : Form
    {
        public Label label1;

        public FormInformation()
        {
            this.label1 = new Label();
            this.label1.Dock = DockStyle.Fill;
            this.label1.Name = "label1";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // The label fills the form and uses 12 pt in the form's own font family.
            this.label1.Font = new System.Drawing.Font(this.Font.FontFamily, 12F);

            this.ClientSize = new System.Drawing.Size(300, 80);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.Name = "FormInformation";
            this.Text = "Information";
        }
    }
}
