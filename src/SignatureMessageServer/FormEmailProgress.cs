/*
 * Small always-on-top window that shows how a send is going. Its public On... methods take a ref
 * bool cancel flag, and each writes a step text to labelStep or moves progressBar. Every one then
 * calls Application.DoEvents so the window repaints between callbacks.
 */
using System.Windows.Forms;

namespace SignatureMessageServer
{
    /// <summary>
    /// Zeigt den Fortschritt beim Versenden einer eMail: die einzelnen Schritte und die gesendeten Bytes.
    /// </summary>
    public class FormEmailProgress : Form
    {
        public Label labelStep;
        public ProgressBar progressBar;

        public FormEmailProgress()
        {
            this.labelStep = new Label();
            this.labelStep.Location = new System.Drawing.Point(12, 12);
            this.labelStep.Size = new System.Drawing.Size(360, 20);
            this.labelStep.Name = "labelStep";
            this.labelStep.Text = "Verbindung wird aufgebaut ...";

            this.progressBar = new ProgressBar();
            this.progressBar.Location = new System.Drawing.Point(12, 40);
            this.progressBar.Size = new System.Drawing.Size(360, 20);
            this.progressBar.Name = "progressBar";

            this.ClientSize = new System.Drawing.Size(384, 72);
            this.Controls.Add(this.labelStep);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Name = "FormEmailProgress";
            this.Text = "eMail wird gesendet";
        }

        /// <summary>
        /// DoEvents handles pending window messages, so the new text is drawn even while the
        /// sending code holds the thread. Input to other windows can also run in between.
        /// </summary>
        private void ShowStep(string Text)
        {
            this.labelStep.Text = Text;
            Application.DoEvents();
        }

        /// <summary>
        /// None of the handlers sets cancel, so nothing here stops the send.
        /// </summary>
        public void OnIdle(object sender, ref bool cancel)
        {
            Application.DoEvents();
        }

        public void OnConnected(object sender, ref bool cancel)
        {
            ShowStep("Mit dem Server verbunden");
        }

        public void OnSecuring(object sender, ref bool cancel)
        {
            ShowStep("Verbindung wird gesichert ...");
        }

        public void OnAuthorized(object sender, ref bool cancel)
        {
            ShowStep("Angemeldet");
        }

        public void OnSendingDataStream(object sender, int sent, int total, ref bool cancel)
        {
            // Maximum is at least 1, so a total of 0 still gives a valid bar. Value is clamped
            // because a ProgressBar throws when Value exceeds Maximum: sent 5000 of total 4096
            // shows a full bar at 4096.
            this.progressBar.Maximum = System.Math.Max(total, 1);
            this.progressBar.Value = System.Math.Min(sent, this.progressBar.Maximum);
            ShowStep(string.Format("Gesendet: {0} von {1} Bytes", sent, total));
        }
    }
}
