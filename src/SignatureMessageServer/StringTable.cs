using System.Collections.Generic;

// Texts of the program by number: SQL of DatabaseAccess (DatabaseAccess.cs), its parameter and
// column names, message captions, the connection string pieces and a few resource names.
// The tables and columns named here are those of src/schema.sql.
//
// Conventions:
// - SQL parameters are written "@name" in the statements; the parameter names handed to
//   AddWithValue are the bare names ("patnr"), which Npgsql matches to "@patnr".
// - A number that is used in several places has one value that serves all of them
//   (e.g. 19990 "email" is a WriteLogEntry category and the e-mail parameter of the
//   doctor statements; 17270 "hausarzt" is the column LoadCounter reads and the id
//   parameter of the family-doctor insert).
// - An unknown number answers "".
internal static class StringTable
{
    /// <summary>
    /// The collection initializer calls Add, so a key listed twice throws ArgumentException when
    /// the class is first touched, and every pl call after that fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<int, string> Strings = new Dictionary<int, string>
    {
        // ---------------------------------------------------------------- resources, misc
        { 26117, "" },                                              // initial birth-date buffer (PatientSuchen)
        { 26178, "Fehler" },                                        // ReadEmbeddedBytes caption
        { 26183, ".png" },                                          // LoadBitmapResource: extension
        { 26532, "SignatureMessageServer." },                       // LoadBitmapResource: resource prefix
        { 26225, "SignatureMessageServer.Properties.Resources" },   // ResourceManager base name
        { 26538, @"{\rtf" },                                        // FileStartsWithMarker: RTF marker

        // ---------------------------------------------------------------- Connect
        { 22835, "signature" },                                     // database
        { 22828, "signature" },                                     // user name
        { 22818, "Host=" },
        { 23004, ";Port=" },
        { 22997, ";Database=" },
        { 22987, ";Username=" },
        { 22976, ";Password=" },
        { 23029, ";Timeout=5;" },
        { 22930, "Datenbankverbindung" },

        // ---------------------------------------------------------------- shared parameters
        { 23311, "patnr" },                                         // patient number parameter (@patnr)
        { 21862, "id" },                                            // id parameter of a linked kontakt row (@id)

        // ---------------------------------------------------------------- AppendNotes
        { 22960, "Ungültige Patientennummer: " },
        { 22617, " - die Notizen wurden nicht gespeichert." },
        { 22558, "Notizen" },
        { 22548, "SELECT notizen FROM patient WHERE patnr = " },
        { 22565, "Notizen lesen" },
        { 22733, "Notiz vom " },
        { 22731, "dd.MM.yyyy HH:mm" },
        { 22720, "\r\n" },
        { 22781, "UPDATE patient SET notizen = @notizen" },
        { 22676, "WHERE patnr = " },
        { 22659, "notizen" },
        { 22712, "Notizen speichern" },

        // ---------------------------------------------------------------- UpdateStatusCodes
        { 22688, "UPDATE patient SET status = @status WHERE patnr = @patnr" },
        { 23323, "status" },
        { 23300, "Status speichern" },

        // ---------------------------------------------------------------- InsertDocument
        { 23335, " - das Dokument wurde nicht gespeichert." },
        { 23541, "Dokument" },
        { 23524, "SELECT max(id) FROM dokument" },
        { 23467, "INSERT INTO dokument (id, name, geloescht, version)" },
        { 23145, "VALUES (@dokid, @dokname, @geloescht, @version)" },
        { 23093, "dokid" },
        { 23082, "dokname" },
        { 23074, "geloescht" },
        { 23256, "version" },
        { 23246, "Dokument anlegen" },
        // the patient's document row: one INSERT over these twelve lines
        { 23291, "INSERT INTO patient_dokument" },
        { 23170, "(pat_code, datum, gueltig_bis, behandler, helfer," },
        { 23913, " betreff, bemerkung, kategorie, schlagworte, seiten, quelle," },
        { 24022, " drucker_nr, kopien, dok_version, dok_status, dok_code, pfad," },
        { 23989, " prioritaet, erstellt_von, signatur_code, gesperrt, sichtbar, freigabe_code," },
        { 23652, " dok_typ, ordner_nr, reihenfolge, dateiname, signatur, geaendert_von)" },
        { 23613, "VALUES (@pat_code, @datum, @gueltig_bis, @behandler, @helfer," },
        { 23760, " @betreff, @bemerkung, @kategorie, @schlagworte, @seiten, @quelle," },
        { 23729, " @drucker_nr, @kopien, @dok_version, @dok_status, @dok_code, @pfad," },
        { 24345, " @prioritaet, @erstellt_von, @signatur_code, @gesperrt, @sichtbar, @freigabe_code," },
        { 24562, " @dok_typ, @ordner_nr, @reihenfolge, @dateiname, @signatur, @geaendert_von)" },
        { 24155, "RETURNING id" },
        { 24177, "pat_code" },                                      // Code.EncryptPatientNumber(patientNumber), bigint
        { 24166, "datum" },
        { 24092, "gueltig_bis" },
        { 24080, "behandler" },
        { 24126, "helfer" },
        { 24109, "betreff" },
        { 24100, "bemerkung" },
        { 24272, "kategorie" },
        { 24260, "schlagworte" },
        { 24312, "seiten" },
        { 24295, "quelle" },
        { 24211, "SMS" },                                           // value: source / author of the row
        { 24209, "drucker_nr" },
        { 24198, "kopien" },
        { 24239, "dok_version" },
        { 24228, "dok_status" },
        { 20818, "dok_code" },                                      // Code.EncryptPatientNumber(document id), bigint
        { 20804, "pfad" },
        { 20857, "prioritaet" },
        { 20837, "erstellt_von" },
        { 20757, "signatur_code" },
        { 20740, "gesperrt" },
        { 20792, "sichtbar" },
        { 20776, "freigabe_code" },
        { 20956, "dok_typ" },
        { 20943, "EMAIL" },                                         // value: document type
        { 20941, "ordner_nr" },
        { 20928, "reihenfolge" },
        { 20978, "dateiname" },
        { 20963, "signatur" },
        { 20888, "geaendert_von" },
        { 20876, "Dokument dem Patienten zuordnen" },

        // ---------------------------------------------------------------- ResolveExportPath
        { 20919, "Export" },                                        // DM local ini: section
        { 20911, "Pfad" },                                          // DM local ini: key of the export folder
        { 20901, "Email/" },                                        // subfolder (ends with the separator)
        { 20573, "Email_" },
        { 20571, "_" },
        { 20569, "yyyyMMdd_HHmmss" },
        { 20556, "E-Mail " },
        { 20552, " gespeichert als " },

        // ---------------------------------------------------------------- ResolveExportFile, EnsureTrailingSlash
        { 20607, "Patienten" },
        { 20597, "/" },                                             // path separator (Mono on Linux)
        { 20595, "Vorhandene Datei: " },
        { 20588, "/" },
        { 20576, "." },
        { 20510, "yyyyMMddHHmmss" },
        { 20494, ".txt" },
        { 20489, "Neue Datei: " },

        // ---------------------------------------------------------------- LoadTextField (e-mail address)
        { 20536, "SELECT k.email FROM patient p" },
        { 20693, "JOIN kontakt k ON k.id = p.kontakt_id WHERE p.patnr = " },
        { 20732, "LIMIT 1" },
        { 20707, "email" },                                         // column kontakt.email
        { 20637, "E-Mail-Adresse lesen" },

        // ---------------------------------------------------------------- LoadAddressLine
        { 20613, "SELECT strasse, hausnr, plz, ort" },
        { 21337, "FROM patient" },
        { 21373, "WHERE patient.patnr = " },
        { 21354, "strasse" },
        { 21277, "hausnr" },
        { 21268, "plz" },                                           // column patient.plz
        { 21257, "ort" },                                           // column patient.ort
        { 21249, "{0} {1}, {2} {3}" },
        { 21296, "Adresse lesen" },

        // ---------------------------------------------------------------- GetOrCreateId / GetOrCreateCode
        { 21463, "SELECT kontakt_id FROM patient WHERE patnr = @patnr" },
        { 21209, "UPDATE patient SET kontakt_id = @kontakt_id WHERE patnr = @patnr" },
        { 21138, "kontakt_id" },
        { 21125, "Kontakt anlegen" },
        { 21161, "Kontakt lesen" },
        { 21404, "INSERT INTO kontakt DEFAULT VALUES RETURNING id" },
        { 19938, "SELECT notfallkontakt_id FROM patient WHERE patnr = @patnr" },
        { 19546, "UPDATE patient SET notfallkontakt_id = @notfallkontakt_id WHERE patnr = @patnr" },
        { 19513, "notfallkontakt_id" },
        { 19679, "Notfallkontakt anlegen" },
        { 19711, "Notfallkontakt lesen" },

        // ---------------------------------------------------------------- LoadRange
        { 21846, "SELECT arbeitgeber_id, beruf_id FROM kontakt WHERE id = @id" },
        { 21788, "arbeitgeber_id" },
        { 21781, "beruf_id" },
        { 21774, "Verknüpfungen lesen" },

        // ---------------------------------------------------------------- LookupId (declared length of a column)
        { 21819, "SELECT character_maximum_length FROM information_schema.columns WHERE table_name = @tabelle AND column_name = @spalte" },
        { 21889, "tabelle" },
        { 21941, "spalte" },
        { 21928, "character_maximum_length" },
        { 21583, "Feldlänge ermitteln" },

        // ---------------------------------------------------------------- Update*Text on the kontakt rows
        { 21619, "kontakt" },
        { 21610, "name" },
        { 21605, "UPDATE kontakt SET name = @name WHERE id = @id" },
        { 21549, "name" },
        { 21543, "Name des Kontakts speichern" },
        { 21716, "telefon" },
        { 21711, "UPDATE kontakt SET telefon = @telefon WHERE id = @id" },
        { 21655, "telefon" },
        { 21649, "Telefon speichern" },
        { 21694, "mobil" },
        { 21689, "UPDATE kontakt SET mobil = @mobil WHERE id = @id" },
        { 22337, "mobil" },
        { 22395, "Mobilnummer speichern" },
        { 22379, "UPDATE kontakt SET email = @email WHERE id = @id" },
        { 22321, "email" },
        { 22314, "E-Mail-Adresse speichern" },
        { 22490, "hinweis" },
        { 22482, "UPDATE kontakt SET hinweis = @hinweis WHERE id = @id" },
        { 22420, "hinweis" },
        { 22411, "Hinweis speichern" },
        { 19688, "Hinweis zum Notfallkontakt speichern" },
        { 19602, "Notfallkontakt speichern" },

        // ---------------------------------------------------------------- Update*Text on the patient row
        { 22457, "patient" },
        { 22449, "nachname" },
        { 22437, "UPDATE patient SET nachname = @nachname WHERE patnr = @patnr" },
        { 22046, "nachname" },
        { 22033, "Nachname speichern" },
        { 22075, "vorname" },
        { 22066, "UPDATE patient SET vorname = @vorname WHERE patnr = @patnr" },
        { 22257, "vorname" },
        { 22247, "Vorname speichern" },
        { 22167, "UPDATE patient SET ort = @ort WHERE patnr = @patnr" },
        { 18776, "ort" },
        { 18767, "Ort speichern" },
        { 18752, "UPDATE patient SET plz = @plz WHERE patnr = @patnr" },
        { 18747, "plz" },
        { 18735, "Postleitzahl speichern" },
        { 19167, "titel" },
        { 19146, "UPDATE patient SET titel = @titel WHERE patnr = @patnr" },
        { 19121, "titel" },
        { 19803, "Titel speichern" },
        { 19784, "anrede" },
        { 19824, "UPDATE patient SET anrede = @anrede WHERE patnr = @patnr" },
        { 19921, "anrede" },
        { 19960, "Anrede speichern" },

        // ---------------------------------------------------------------- SaveLink* (looked-up arbeitgeber / beruf)
        { 18909, "arbeitgeber" },
        { 18899, "name" },
        { 18895, "SELECT id AS arbeitgeber_id FROM arbeitgeber WHERE name = @name ORDER BY id" },
        { 18915, "name" },                                          // also LoadCounter/LoadOtherCounter: name
        { 18846, "UPDATE kontakt SET arbeitgeber_id = @arbeitgeber_id WHERE id = @id" },
        { 18850, "arbeitgeber_id" },
        { 18540, "INSERT INTO arbeitgeber (name) VALUES (@name) RETURNING id" },
        { 18522, "Arbeitgeber zuordnen" },
        { 18499, "Arbeitgeber suchen" },
        { 18630, "Arbeitgeber anlegen" },
        { 18671, "beruf" },
        { 18661, "bezeichnung" },
        { 18657, "SELECT id AS beruf_id FROM beruf WHERE bezeichnung = @bezeichnung ORDER BY id" },
        { 18613, "bezeichnung" },
        { 18608, "UPDATE kontakt SET beruf_id = @beruf_id WHERE id = @id" },
        { 19316, "beruf_id" },
        { 19262, "INSERT INTO beruf (bezeichnung) VALUES (@bezeichnung) RETURNING id" },
        { 19308, "Beruf zuordnen" },
        { 19221, "Beruf suchen" },
        { 19352, "Beruf anlegen" },
        { 19329, "Arbeitgeber des Notfallkontakts zuordnen" },
        { 19366, "Arbeitgeber des Notfallkontakts suchen" },
        { 19019, "Arbeitgeber des Notfallkontakts anlegen" },
        { 19056, "Beruf des Notfallkontakts zuordnen" },
        { 18965, "Beruf des Notfallkontakts suchen" },
        { 19002, "Beruf des Notfallkontakts anlegen" },

        // ---------------------------------------------------------------- dates and comment of the patient
        { 19643, "UPDATE patient SET beginn = @beginn WHERE patnr = @patnr" },
        { 20248, "beginn" },
        { 20285, "Beginn speichern" },
        { 20260, "UPDATE patient SET kommentar = @kommentar WHERE patnr = @patnr" },
        { 20455, "kommentar" },
        { 20383, "Kommentar speichern" },
        { 20366, "UPDATE patient SET ende = @ende WHERE patnr = @patnr" },
        { 20037, "ende" },
        { 20087, "Ende speichern" },
        { 16678, "ende" },                                          // UpdateDateField: field name (any case)
        { 16833, "beginn" },                                        // UpdateDateField: field name (any case)
        { 16859, "Ende speichern (Datumsfeld)" },
        { 16873, "Beginn speichern (Datumsfeld)" },
        { 16778, "UPDATE patient SET wiedervorlage = @wiedervorlage WHERE patnr = @patnr" },
        { 16451, "wiedervorlage" },
        { 16502, "Wiedervorlage speichern" },
        { 16405, "SELECT wiedervorlage FROM patient WHERE patnr = @patnr AND wiedervorlage IS NOT NULL" },
        { 16602, "Wiedervorlage lesen" },

        // ---------------------------------------------------------------- WriteLogEntry (versandprotokoll)
        { 20066, "druck" },                                         // category 0
        { 19996, "sms" },                                           // category 1
        { 19990, "email" },                                         // category 2; also the doctors' e-mail parameter
        { 19984, "brief" },                                         // category 3
        { 19980, "fax" },                                           // category 4; also the doctors' fax parameter
        { 19976, "SELECT id FROM versandprotokoll WHERE patnr = " },
        { 20000, " ORDER BY id" },
        { 20167, "UPDATE versandprotokoll SET art = " },
        { 20197, ", nummer = " },
        { 20116, ", datum = '" },
        { 20096, "' WHERE id = " },
        { 20149, "INSERT INTO versandprotokoll (patnr, art, nummer, datum) VALUES (" },
        { 16656, ", " },
        { 16642, ", " },
        { 16694, ", '" },
        { 16691, "')" },
        { 16687, "Fehler beim Schreiben des Versandprotokolls: " },

        // ---------------------------------------------------------------- LoadCounter / LoadOtherCounter
        { 16633, "SELECT count(*) AS hausarzt FROM hausarzt WHERE name = @name AND vorname = @vorname AND ort = @ort" },
        { 17172, "SELECT count(*) AS ueberweiser FROM ueberweiser WHERE name = @name AND vorname = @vorname AND ort = @ort" },
        { 17221, "vorname" },
        { 17279, "ort" },
        { 17270, "hausarzt" },                                      // count column of LoadCounter; id parameter of the hausarzt insert
        { 17309, "ueberweiser" },                                   // count column of LoadOtherCounter; id parameter of the ueberweiser insert
        { 17257, "Hausärzte zählen" },
        { 17293, "Überweiser zählen" },

        // ---------------------------------------------------------------- SaveFamilyDoctor / SaveReferral
        { 17900, "titel" },
        { 17894, "anrede" },
        { 17823, "name" },
        { 17818, "vorname" },
        { 17810, "strasse" },
        { 17802, "plz" },
        { 17798, "ort" },
        { 17794, "telefon1" },
        { 17853, "telefon2" },
        { 17333, "UPDATE hausarzt SET titel = @titel, anrede = @anrede, name = @name, vorname = @vorname, strasse = @strasse, plz = @plz, ort = @ort, telefon1 = @telefon1, telefon2 = @telefon2, fax = @fax, email = @email WHERE id = " },
        { 17147, "INSERT INTO hausarzt (id, titel, anrede, name, vorname, strasse, plz, ort, telefon1, telefon2, fax, email) VALUES (@hausarzt, @titel, @anrede, @name, @vorname, @strasse, @plz, @ort, @telefon1, @telefon2, @fax, @email)" },
        { 17699, "SELECT max(id) FROM hausarzt" },
        { 17848, "UPDATE patient SET hausarzt_id = @hausarzt_id WHERE patnr = @patnr" },
        { 17519, "hausarzt_id" },
        { 17505, "Arzt dem Patienten zuordnen" },
        { 17421, "Fehler beim Speichern des Hausarztes: " },
        { 17471, "UPDATE ueberweiser SET titel = @titel, anrede = @anrede, name = @name, vorname = @vorname, strasse = @strasse, plz = @plz, ort = @ort, telefon1 = @telefon1, telefon2 = @telefon2, fax = @fax, email = @email WHERE id = " },
        { 18303, "INSERT INTO ueberweiser (id, titel, anrede, name, vorname, strasse, plz, ort, telefon1, telefon2, fax, email) VALUES (@ueberweiser, @titel, @anrede, @name, @vorname, @strasse, @plz, @ort, @telefon1, @telefon2, @fax, @email)" },
        { 18014, "SELECT max(id) FROM ueberweiser" },
        { 17950, "UPDATE patient SET ueberweiser_id = @ueberweiser_id WHERE patnr = @patnr" },
        { 18127, "ueberweiser_id" },
        { 18174, "Fehler beim Speichern des Überweisers: " },
    };

    /// <summary>
    /// An unknown id gives "" instead of throwing, so a mistyped number shows up only as an empty
    /// caption, parameter name or SQL piece.
    /// </summary>
    public static string pl(int id)
    {
        string value;
        return Strings.TryGetValue(id, out value) ? value : "";
    }
}
