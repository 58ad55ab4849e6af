/*
 * Starts the program through its assembly entry point. A FormWatcher callback grabs the main
 * window's button captions and closes the window, which lets Main return.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SignatureMessageServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainOpensMainWindowWithBothButtons()
        {
            string[] buttons = null;
            using (new FormWatcher(form =>
            {
                if (!(form is FormMessage))
                    return false;
                buttons = form.Controls.OfType<Button>().Select(b => b.Text).ToArray();
                form.Close();
                return true;
            }))
            {
                MethodInfo main = typeof(FormMessage).Assembly.EntryPoint;
                // Main may be declared with or without a string[] parameter; an empty array is
                // passed only when it takes one.
                main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
            }
            Assert.Equal(new[] { "eMail", "Dokument" }, buttons);
        }
    }
}
