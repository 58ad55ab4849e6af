using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// Under Xvfb nobody clicks: watches the open forms on the test's UI thread, records and closes every
    /// MessageBox, and hands each other new form to the test's handler (which answers whether it took it).
    /// </summary>
    internal sealed class FormWatcher : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly Func<Form, bool> handler;
        private readonly HashSet<Form> handled = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, including inside the modal loops of
        /// ShowDialog and MessageBox that block the test's click.
        /// </summary>
        private readonly Timer timer = new Timer();

        public FormWatcher(Func<Form, bool> handler = null)
        {
            this.handler = handler;
            this.timer.Interval = 50;
            this.timer.Tick += (s, e) => Check();
            this.timer.Start();
        }

        private void Check()
        {
            // A copy, because closing a form changes OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // A form is handed on once. If the handler answers false, it is offered again on
                // the next tick.
                if (this.handled.Contains(form) || !form.Visible)
                    continue;
                if (form.GetType().Name == "MessageBoxForm")
                {
                    // A private field read by reflection. Without it, only the caption is
                    // recorded.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    this.Messages.Add(form.Text + ": " + (text == null ? "" : text.GetValue(form)));
                    this.handled.Add(form);
                    form.Close();
                }
                else if (this.handler != null && this.handler(form))
                {
                    this.handled.Add(form);
                }
            }
        }

        public void Dispose()
        {
            this.timer.Stop();
            this.timer.Dispose();
        }
    }
}
