using System;
using System.IO;
using System.Windows.Forms;

namespace SignatureMessageServer.Tests
{
    /// <summary>
    /// What the tests set up as a user would: a practice folder of their own (a copy of the program's sample
    /// Praxis/ beside the exe, exporting into itself) and the program's ini, which lies beside
    /// Application.ExecutablePath (here the test runner) and starts from the program's shipped ini.
    /// </summary>
    internal static class TestSetup
    {
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ProgramIni = Path.ChangeExtension(Application.ExecutablePath, "ini");

        public static string NewPraxis()
        {
            string praxis = Path.Combine(Path.GetTempPath(), "praxis-" + Guid.NewGuid().ToString("N"));
            string sample = Path.Combine(Output, "Praxis");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // The +1 skips the separator after the sample folder's path.
                string target = Path.Combine(praxis, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Export points at the practice itself, so exported files stay in this test's copy.
            File.WriteAllText(Path.Combine(praxis, "DMLocal.ini"), "[Export]\nPfad=" + praxis + "\n");
            return praxis;
        }

        public static Ini.IniFile WriteProgramIni(string praxis, params string[] sectionKeyValues)
        {
            Ini.IniFile ini = new Ini.IniFile();
            ini.LoadFromFile(Path.Combine(Output, "SignatureMessageServer.ini"));
            ini.WriteString("DM", "LocalIni", Path.Combine(praxis, "DMLocal.ini"));
            ini.WriteString("DM", "SystIni", Path.Combine(praxis, "DMSyst.ini"));
            ini.WriteString("SELLERM", "FileName", Path.Combine(praxis, "Formulare", "eMail.txt"));
            // Arguments are taken as section, key, value triples; an incomplete trailing triple is
            // ignored, e.g. 5 items write only the first.
            for (int i = 0; i + 2 < sectionKeyValues.Length; i += 3)
                ini.WriteString(sectionKeyValues[i], sectionKeyValues[i + 1], sectionKeyValues[i + 2]);
            // Overwrites the ini beside the runner, replacing whatever the previous test wrote.
            ini.SaveToFile(ProgramIni);
            return ini;
        }
    }
}
