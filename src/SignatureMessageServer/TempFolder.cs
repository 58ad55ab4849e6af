namespace Global
{
    /// <summary>
    /// Temporärer Ordner des Programms.
    /// </summary>
    public class TempFolder
    {
        public string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SignatureMessageServer");
    }
}
