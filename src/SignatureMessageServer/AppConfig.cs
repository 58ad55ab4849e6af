using System.IO;
using System.Windows.Forms;

namespace SignatureMessageServer
{
    /// <summary>
    /// Pfade der Praxisdaten: Formularordner (variablen.txt, header\, footer\, include\) und Haupt-Ini ([Drucker]).
    /// </summary>
    public class AppConfig
    {
        public string StorageRoot;
        public string MainDataPath;

        public AppConfig(string PraxisPfad)
        {
            this.StorageRoot = Path.Combine(PraxisPfad, "Formulare");
            this.MainDataPath = Path.ChangeExtension(Application.ExecutablePath, "ini");
        }
    }
}
