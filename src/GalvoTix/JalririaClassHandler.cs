namespace GalvoTix
{
    using System;
    using System.Security.Permissions;
    using System.Text;
    using System.Windows.Forms;

    public class JalririaClassHandler
    {
        private static JalririaClassHandler openHandler = null;   // der zuletzt geöffnete, noch nicht geschlossene Handler

        ~JalririaClassHandler()
        {
            if (openHandler == this)
                this.Close();
        }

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

        public bool Open(string BrasarexArbeitsVerzeichnis)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            openHandler = this;
            return RtextDbInterop.OpenDB(BrasarexArbeitsVerzeichnis);
        }

        public void Close()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            RtextDbInterop.CloseDB();
            openHandler = null;
        }

        public bool PatientSuchen(ref int Index, ref string Name, ref string Vorname, ref string GebDatum)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder name = new StringBuilder(0x400);
            StringBuilder vorname = new StringBuilder(0x400);
            StringBuilder strDateTime = new StringBuilder(0x400);
            StringBuilder GebDatum1 = strDateTime.Insert(0, StringTable.pl(26117));
            if (RtextDbInterop.PatSuchen(ref Index, name, vorname, strDateTime))
            {
                Name = name.ToString();
                Vorname = vorname.ToString();
                GebDatum = strDateTime.ToString();
                return true;
            }
            return false;
        }

        public bool SetDocumentData(int PatIndex, int Index, string Abrechner, int Kopien, int DruckerNr, string FileX)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return RtextDbInterop.SetData(PatIndex, Index, Abrechner, Kopien, DruckerNr, FileX);
        }

        public bool ReplaceText(string Token, ref string Text, ref int TextType)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            bool flag = false;
            try
            {
                StringBuilder strDateTime = new StringBuilder(600000);

                RtextDbInterop.GetText(Token, strDateTime, ref TextType);
                Text = strDateTime.ToString();
                flag = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            return flag;
        }

        public bool ReplaceBlock(string TokenBlock, ref string TextBlock)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            bool flag = false;
            try
            {
                StringBuilder strDateTime = new StringBuilder(0xf4240);
                StringBuilder objA = strDateTime;
                System.Threading.Monitor.Enter(objA);

                RtextDbInterop.GetTextBlock(TokenBlock, strDateTime);
                System.Threading.Monitor.Exit(strDateTime);
                TextBlock = strDateTime.ToString();
                flag = true;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
            return flag;
        }

        public bool Brasarex_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime1 = new StringBuilder(60000);
            StringBuilder strDateTime2 = new StringBuilder(60000);

            bool flag = RtextDbInterop.Create_Brasarex_DocName(PatIndex, SourceName, strDateTime1, strDateTime2);
            DestinationName = strDateTime1.ToString();
            Kartei_Eintrag = strDateTime2.ToString();
            return flag;
        }

        public bool DMArchiv_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag, bool UseForDMArchiv)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();

            StringBuilder strDateTime1 = new StringBuilder(60000);
            StringBuilder strDateTime2 = new StringBuilder(60000);
            bool flag = RtextDbInterop.Create_DMArchiv_DocName(PatIndex, SourceName, strDateTime1, strDateTime2, UseForDMArchiv);

            DestinationName = strDateTime1.ToString();

            Kartei_Eintrag = strDateTime2.ToString();

            return flag;
        }

        public bool KarteiEintrag(int PatIndex, string Text, string Datum, string Zeit, string BenutzerKuerzel)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            return RtextDbInterop.AddKarteiEintrag(PatIndex, Text, Datum, Zeit, BenutzerKuerzel);
        }

        public string EmailAdresseFromPatient(int PatIndex)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime = new StringBuilder(60000);
            RtextDbInterop.GetEmailAddresse(PatIndex, strDateTime);
            string s = strDateTime.ToString();
            return s;
        }

        public bool GetPatientData(int PatIndex, ref string PatName, ref string PatVorname, ref string PatDatum)
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime1 = new StringBuilder(60000);
            StringBuilder strDateTime2 = new StringBuilder(60000);
            StringBuilder strDateTime3 = new StringBuilder(60000);
            bool flag = RtextDbInterop.GetPatient(PatIndex, strDateTime1, strDateTime2, strDateTime3);

            PatName = strDateTime1.ToString();
            PatVorname = strDateTime2.ToString();

            PatDatum = strDateTime3.ToString();
            return flag;
        }

        public string DruckerName()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime = new StringBuilder(60000);
            RtextDbInterop.GetDruckerName(strDateTime);
            return strDateTime.ToString();
        }

        public string DruckerSchacht1()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime = new StringBuilder(60000);
            RtextDbInterop.GetDruckerSchacht1(strDateTime);
            return strDateTime.ToString();
        }

        public string DruckerSchacht2()
        {
            new UIPermission(UIPermissionWindow.AllWindows).Demand();
            StringBuilder strDateTime = new StringBuilder(60000);
            RtextDbInterop.GetDruckerSchacht2(strDateTime);
            return strDateTime.ToString();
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
