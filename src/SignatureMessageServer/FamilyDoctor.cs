namespace SignatureMessageServer
{
    /// <summary>
    /// Hausarzt eines Patienten.
    /// </summary>
    public class FamilyDoctor
    {
        public string Titel = "";
        public string Anrede = "";
        public string Name = "";
        public string Vorname = "";
        public string Strasse = "";
        public string Plz = "";
        public string Ort = "";
        public string Telefon1 = "";
        public string Telefon2 = "";
        public string Fax = "";
        public string Email = "";
    }

    /// <summary>
    /// Überweiser eines Patienten, mit denselben Angaben wie der Hausarzt.
    /// </summary>
    public class Ueberweiser : FamilyDoctor
    {
    }
}
