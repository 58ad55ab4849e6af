/*
 * Wraps static RtextDbInterop calls behind instance methods, and each method first demands
 * UIPermission for all windows, so a caller without it gets a security exception before any call
 * is made. Output strings are gathered by creating StringBuilder buffers, passing them to the
 * call, and copying their contents into ref parameters or return values. A static field remembers
 * which instance last called Open, and the finalizer uses it to close the database when that
 * instance is collected without Close. Open comes before the data methods, and Close comes after
 * them.
 */
namespace GalvoTix
{
    using System;
    using System.Security.Permissions;
    using System.Text;
    using System.Windows.Forms;

    public class JalririaClassHandler
    {
        /// <summary>
        /// Shared by all instances: Close on any handler clears it, and after that no finalizer
        /// closes the database.
        /// </summary>
        private static JalririaClassHandler openHandler = null;   // der zuletzt geöffnete, noch nicht geschlossene Handler

        /// <summary>
        /// Runs on the finalizer thread and closes only while this instance is still the recorded
        /// opener, so a handler that was never opened, or was already closed, does nothing here.
        /// </summary>
        ~JalririaClassHandler()
        {
            if (openHandler == this)
                this.Close();
        }

        /// <summary>
        /// Static, so it needs no handler instance, unlike Restore_ApplicationHandle.
        /// </summary>
        public static void Set_ApplicationHandle(IntPtr ApplicationHandle)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            RtextDbInterop.SetApplicationHandle(ApplicationHandle);
        }

        public void Restore_ApplicationHandle()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            RtextDbInterop.RestoreApplicationHandle();
        }

        /// <summary>
        /// The opener mark is set before OpenDB runs, so it stays set even when OpenDB returns
        /// false or throws, until Close clears it.
        /// </summary>
        public bool Open(string BrasarexArbeitsVerzeichnis)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            openHandler = this;
            return RtextDbInterop.OpenDB(BrasarexArbeitsVerzeichnis);
        }

        /// <summary>
        /// Clears the mark whichever instance opened, but only after CloseDB returns; if CloseDB
        /// throws, the mark stays.
        /// </summary>
        public void Close()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            RtextDbInterop.CloseDB();
            openHandler = null;
        }

        /// <summary>
        /// The name and first-name buffers start empty, but the birth-date buffer is filled with a
        /// table string before the call, so the search receives it as input. Name, Vorname and
        /// GebDatum are written only when the search returns true; on false they keep the caller's
        /// values, while Index is passed by ref to the search either way.
        /// </summary>
        public bool PatientSuchen(ref int Index, ref string Name, ref string Vorname, ref string GebDatum)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder name = new StringBuilder(0x400);
            StringBuilder vorname = new StringBuilder(0x400);
            StringBuilder gebDatum = new StringBuilder(0x400);
            gebDatum.Insert(0, StringTable.pl(26117));
            if (RtextDbInterop.PatSuchen(ref Index, name, vorname, gebDatum))
            {
                Name = name.ToString();
                Vorname = vorname.ToString();
                GebDatum = gebDatum.ToString();
                return true;
            }
            return false;
        }

        public bool SetDocumentData(int PatIndex, int Index, string Abrechner, int Kopien, int DruckerNr, string FileX)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return RtextDbInterop.SetData(PatIndex, Index, Abrechner, Kopien, DruckerNr, FileX);
        }

        /// <summary>
        /// The text buffer starts with a capacity of 600000 characters. Any exception is shown in a
        /// message box and becomes a false result, with Text unchanged; TextType goes in and comes
        /// back by ref.
        /// </summary>
        public bool ReplaceText(string Token, ref string Text, ref int TextType)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            bool flag = false;
            try
            {
                StringBuilder text = new StringBuilder(600000);

                RtextDbInterop.GetText(Token, text, ref TextType);
                Text = text.ToString();
                flag = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            return flag;
        }

        /// <summary>
        /// Follows the ReplaceText pattern with a 1000000-character buffer, holding a monitor on
        /// the local builder during GetTextBlock; on an exception it shows the message and returns
        /// false with TextBlock unchanged.
        /// </summary>
        public bool ReplaceBlock(string TokenBlock, ref string TextBlock)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            bool flag = false;
            try
            {
                StringBuilder textBlock = new StringBuilder(1000000);
                System.Threading.Monitor.Enter(textBlock);

                RtextDbInterop.GetTextBlock(TokenBlock, textBlock);
                System.Threading.Monitor.Exit(textBlock);
                TextBlock = textBlock.ToString();
                flag = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            return flag;
        }

        /// <summary>
        /// Unlike PatientSuchen, both strings are assigned whether the call succeeds or not, so on
        /// false the caller gets whatever the buffers hold, an empty string if nothing was written.
        /// Exceptions are not caught here.
        /// </summary>
        public bool Brasarex_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder destinationName = new StringBuilder(60000);
            StringBuilder karteiEintrag = new StringBuilder(60000);

            bool flag = RtextDbInterop.Create_Brasarex_DocName(PatIndex, SourceName, destinationName, karteiEintrag);
            DestinationName = destinationName.ToString();
            Kartei_Eintrag = karteiEintrag.ToString();
            return flag;
        }

        /// <summary>
        /// Same pattern as Brasarex_Create_DocName with UseForDMArchiv passed through; both outputs
        /// are always assigned, regardless of the returned flag.
        /// </summary>
        public bool DMArchiv_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag, bool UseForDMArchiv)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();

            StringBuilder destinationName = new StringBuilder(60000);
            StringBuilder karteiEintrag = new StringBuilder(60000);
            bool flag = RtextDbInterop.Create_DMArchiv_DocName(PatIndex, SourceName, destinationName, karteiEintrag, UseForDMArchiv);

            DestinationName = destinationName.ToString();

            Kartei_Eintrag = karteiEintrag.ToString();

            return flag;
        }

        public bool KarteiEintrag(int PatIndex, string Text, string Datum, string Zeit, string BenutzerKuerzel)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return RtextDbInterop.AddKarteiEintrag(PatIndex, Text, Datum, Zeit, BenutzerKuerzel);
        }

        /// <summary>
        /// No result of GetEmailAddresse is checked; the buffer's text is returned, empty if
        /// nothing was written into it.
        /// </summary>
        public string EmailAdresseFromPatient(int PatIndex)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder emailAdresse = new StringBuilder(60000);
            RtextDbInterop.GetEmailAddresse(PatIndex, emailAdresse);
            return emailAdresse.ToString();
        }

        /// <summary>
        /// Returns the call's flag but assigns all three strings in any case, so on false they hold
        /// whatever the buffers contain.
        /// </summary>
        public bool GetPatientData(int PatIndex, ref string PatName, ref string PatVorname, ref string PatDatum)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder patName = new StringBuilder(60000);
            StringBuilder patVorname = new StringBuilder(60000);
            StringBuilder patDatum = new StringBuilder(60000);
            bool flag = RtextDbInterop.GetPatient(PatIndex, patName, patVorname, patDatum);

            PatName = patName.ToString();
            PatVorname = patVorname.ToString();

            PatDatum = patDatum.ToString();
            return flag;
        }

        /// <summary>
        /// DruckerName, DruckerSchacht1 and DruckerSchacht2 each read into a fresh buffer and
        /// return its text, empty if the call writes nothing.
        /// </summary>
        public string DruckerName()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder druckerName = new StringBuilder(60000);
            RtextDbInterop.GetDruckerName(druckerName);
            return druckerName.ToString();
        }

        public string DruckerSchacht1()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder schachtName = new StringBuilder(60000);
            RtextDbInterop.GetDruckerSchacht1(schachtName);
            return schachtName.ToString();
        }

        public string DruckerSchacht2()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder schachtName = new StringBuilder(60000);
            RtextDbInterop.GetDruckerSchacht2(schachtName);
            return schachtName.ToString();
        }

        public bool DruckerDuplex()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return RtextDbInterop.GetDruckerDuplex();
        }

        public void ProcessMessagesDLL()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            RtextDbInterop.ProcessMessages();
        }
    }
}
