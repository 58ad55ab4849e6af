/*
 * Opens the database through a JalririaClassHandler on a BackgroundWorker while the calling thread
 * pumps window messages until the worker reports it has finished. Open therefore blocks its
 * caller, but queued UI messages keep running. The fields arbeitsVerzeichnis, workerFinished and
 * openFailed are shared between Open and the worker. The other methods forward to the handler
 * unchanged, except KarteiEintrag, which adds the stored user abbreviation.
 */
namespace GalvoTix
{
    using System;
    using System.ComponentModel;
    using System.Security.Permissions;
    using System.Windows.Forms;

    public class JalririaClass
    {
        /// <summary>
        /// Written by the worker and read by Open only after workerFinished has turned true.
        /// </summary>
        private bool openFailed;
        private string benutzerKuerzel;
        public ACCESSTYPE AccessType = ACCESSTYPE.USE_NONE;
        private bool workerFinished = false;
        private string arbeitsVerzeichnis = "";
        private JalririaClassHandler handler = null;

        /// <summary>
        /// If the handler constructor throws, the message is shown and handler stays null; the
        /// worker's call on it then throws, that exception is caught, and Open returns false.
        /// </summary>
        public bool Open(string BrasarexArbeitsVerzeichnis)
        {
            this.arbeitsVerzeichnis = BrasarexArbeitsVerzeichnis;

            try
            {
                handler = new JalririaClassHandler();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += new DoWorkEventHandler(this.OpenWorker_DoWork);

            // Reset before the start so a true left over from an earlier Open does not end the
            // wait loop at once.
            this.workerFinished = false;
            worker.RunWorkerAsync();

            // Application.DoEvents runs queued window messages while waiting; the loop ends in
            // every case, because the worker's catch also sets the flag after failures.
            while (!workerFinished)
                Application.DoEvents();

            if (!openFailed)
            {
                return true;
            }

            return false;
        }

        private void OpenWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.workerFinished = false;

            try
            {
                if (this.handler.Open(this.arbeitsVerzeichnis))
                {
                    this.openFailed = false;
                }
                else
                {
                    // Close after a false open clears the static opener mark that handler.Open
                    // set, so the handler's finalizer will not close the database later.
                    this.handler.Close();

                    this.openFailed = true;
                }
            }
            catch (Exception)
            {
                this.openFailed = true;
            }

            this.workerFinished = true;
        }

        public void Close()
        {
            this.handler.Close();
        }

        public string BenutzerKuerzel
        {
            get
            {
                return this.benutzerKuerzel;
            }
            set
            {
                this.benutzerKuerzel = value;
            }
        }

        public bool ReplaceText(string Token, ref string Text, ref int TextType)
        {
            return this.handler.ReplaceText(Token, ref Text, ref TextType);
        }

        public bool ReplaceBlock(string TokenBlock, ref string TextBlock)
        {
            return this.handler.ReplaceBlock(TokenBlock, ref TextBlock);
        }

        public bool PatientSuchen(ref int Index, ref string Name, ref string Vorname, ref string GebDatum)
        {
            return this.handler.PatientSuchen(ref Index, ref Name, ref Vorname, ref GebDatum);
        }

        public bool SetDocumentData(int PatIndex, int Index, string Abrechner, int Kopien, int DruckerNr, string FileX)
        {
            return this.handler.SetDocumentData(PatIndex, Index, Abrechner, Kopien, DruckerNr, FileX);
        }

        public bool Brasarex_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag)
        {
            return this.handler.Brasarex_Create_DocName(PatIndex, SourceName, ref DestinationName, ref Kartei_Eintrag);
        }

        public bool DMArchiv_Create_DocName(int PatIndex, string SourceName, ref string DestinationName, ref string Kartei_Eintrag, bool UseForDMArchiv)
        {
            return this.handler.DMArchiv_Create_DocName(PatIndex, SourceName, ref DestinationName, ref Kartei_Eintrag, UseForDMArchiv);
        }

        /// <summary>
        /// BenutzerKuerzel is added as the fifth argument, so it needs to be set before this call;
        /// if it was never set, null is passed.
        /// </summary>
        public bool KarteiEintrag(int PatIndex, string Text, string Datum, string Zeit)
        {
            return this.handler.KarteiEintrag(PatIndex, Text, Datum, Zeit, this.BenutzerKuerzel);
        }

        public string EmailAdresseFromPatient(int PatIndex)
        {
            return this.handler.EmailAdresseFromPatient(PatIndex);
        }

        public bool GetPatientData(int PatIndex, ref string PatName, ref string PatVorname, ref string PatDatum)
        {
            return this.handler.GetPatientData(PatIndex, ref PatName, ref PatVorname, ref PatDatum);
        }

        public string DruckerName()
        {
            return this.handler.DruckerName();
        }

        public string DruckerSchacht1()
        {
            return this.handler.DruckerSchacht1();
        }

        public string DruckerSchacht2()
        {
            return this.handler.DruckerSchacht2();
        }

        public bool DruckerDuplex()
        {
            return this.handler.DruckerDuplex();
        }

        public enum TokenTyp
        {
            RC_Single,
            RC_Block,
            RC_NotFound,
            RC_Signment,
            RC_Document,
            RC_Image,
            RC_Duplikat
        }
    }
}
