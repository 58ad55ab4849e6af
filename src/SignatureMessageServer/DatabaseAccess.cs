/*
 * Wraps one PostgreSQL connection and runs the queries and updates the server needs on it. Connect
 * opens the shared Connection field, and each other method builds an NpgsqlCommand on that
 * connection, runs it, and closes its reader before the next command starts. Most failures are
 * caught, shown in an error message box, and turned into a false, 0, empty-string or default
 * return value rather than an exception. Many text updates follow the same path: ask LookupId for
 * a length limit, cut the text with TruncateToLength, resolve the row key through GetOrCreateId or
 * GetOrCreateCode, then write through ExecuteUpdate. Link values go through SaveLinkValue, which
 * reuses or inserts a row and stores its key with WriteLink.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DBExtensions;

internal class DatabaseAccess
{
    /// <summary>
    /// Null until Connect runs. If Open fails it stays assigned but unopened. Every command in the
    /// class runs on this single connection, so Connect must return true before any other method is
    /// used, and Disconnect releases it.
    /// </summary>
    public NpgsqlConnection Connection = null;

    // --> Prüft, ob die Datenbank erreichbar ist
    public bool Connect(String host, int port, String password)
    {
        // Database name and user name are fixed here; only host, port and password come from the
        // caller.
        String database = StringTable.pl(22835);
        String userName = StringTable.pl(22828);
        try
        {
            Connection = new NpgsqlConnection();
            // The caller's host, port and password are concatenated directly between fixed pieces,
            // in the order host, port, database, user name, password.
            Connection.ConnectionString = StringTable.pl(22818) + host + StringTable.pl(23004) + port + StringTable.pl(22997) + database + StringTable.pl(22987) + userName + StringTable.pl(22976) + password + StringTable.pl(23029);
            // Open throws on an unreachable server or a rejected login. The catch turns that into
            // a message box and a false result.
            Connection.Open();
            return true;
        }
        catch (Exception ex) 
        {
            MessageBox.Show(ex.Message, StringTable.pl(22930), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    // --> DB-Connection dispose
    public void Disconnect()
    {
        // Requires Connect to have been called first; otherwise Connection is still null and this
        // line throws.
        Connection.Close();
        Connection.Dispose();
    }
    
    /// <summary>
    /// Appends a timestamped block of notes to the text stored for record id. It reads the current
    /// value, builds the new block, and writes old and new text back in one parameterised update. A
    /// non-positive id, a failing read or a failing write each produce a message box and false. A
    /// failed read stops the method before anything is written.
    /// </summary>
    public bool AppendNotes(int id, String[] notes)
    {
        if (id<=0)
        {
            MessageBox.Show(StringTable.pl(22960) + id.ToString() + StringTable.pl(22617), StringTable.pl(22558), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Stays empty when the query returns no row or a NULL first column. In that case the write
        // stores just a separator followed by the new block.
        string existingText = "";
        try
        {
            // Only positive ints reach this point, so the id concatenated into the query is a
            // plain digit string.
            string sql = StringTable.pl(22548) + id.ToString();
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    existingText = reader.GetString(0);
                }
            }
            // The reader must be closed before the update, because the connection cannot run a
            // second command while a reader on it is still open.
            reader.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(22565), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The block starts with a fixed header holding the current local time in a fixed format.
        // Each note follows after the same separator that later joins old and new text. For
        // example, existing "A" and notes {"x", "y"} give: A, separator, header with time,
        // separator, x, separator, y. An empty notes array adds only the header.
        string newText = StringTable.pl(22733) + DateTime.Now.ToString(StringTable.pl(22731));
        foreach (string note in notes)
        {
            newText = newText + StringTable.pl(22720) + note;
        }
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.pl(22781));
            sb.AppendLine(StringTable.pl(22676) + id.ToString());
            NpgsqlCommand cmd = new NpgsqlCommand(sb.ToString(), Connection);
            cmd.Parameters.Clear();
            // Old and new text are passed as one parameter value rather than spliced into the
            // command text.
            cmd.Parameters.AddWithValue(StringTable.pl(22659), existingText + StringTable.pl(22720) + newText);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(22712), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Writes status into record id through ExecuteUpdate. Returns false after a message box if the
    /// update throws.
    /// </summary>
    public bool UpdateStatusCodes(int id, int status)
    {
        return ExecuteUpdate(StringTable.pl(22688), StringTable.pl(23323), status, StringTable.pl(23311), id, StringTable.pl(23300));
    }
    
    /// <summary>
    /// Creates two rows for a new document. First it inserts a small row under a freshly computed
    /// key nextId. Then it inserts a larger row carrying the patient number, both dates, both texts
    /// and many fixed defaults, with nextId passed on through Code.EncryptPatientNumber. A
    /// non-positive patientNumber is rejected with a message box before any query runs.
    /// </summary>
    public bool InsertDocument(int patientNumber, string name, DateTime startDate, DateTime endDate, string firstText, string secondText)
    {
        if (patientNumber <= 0)
        {
            MessageBox.Show(StringTable.pl(22960) + patientNumber.ToString() + StringTable.pl(23335), StringTable.pl(23541), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        int nextId = 0;
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(23524), Connection);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    // The first column of the first row is taken as the current highest key. A
                    // NULL becomes 0, which the increment below turns into 1; a value of 41
                    // becomes 42.
                    nextId = reader.GetInt32(0);
                }
                // The increment happens only when a row was read. With no row, nextId stays 0, the
                // first insert still runs with 0, and the check after the try returns false before
                // the second insert.
                nextId++;
            }
            // The reader is closed before cmd is rebuilt for the insert on the same connection.
            reader.Close();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.pl(23467));
            sb.AppendLine(StringTable.pl(23145));
            cmd = new NpgsqlCommand(sb.ToString(), Connection);
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue(StringTable.pl(23093), nextId);
            cmd.Parameters.AddWithValue(StringTable.pl(23082), name);
            cmd.Parameters.AddWithValue(StringTable.pl(23074), false);
            cmd.Parameters.AddWithValue(StringTable.pl(23256), 0);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }
        catch (Exception ex)
        {
            nextId = 0;
            MessageBox.Show(ex.Message, StringTable.pl(23246), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Reaching here with 0 only happens when the key query returned no row. The second insert
        // is then skipped.
        if (nextId <= 0)
            return false;
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.pl(23291));
            sb.AppendLine(StringTable.pl(23170));
            sb.AppendLine(StringTable.pl(23913));
            sb.AppendLine(StringTable.pl(24022));
            sb.AppendLine(StringTable.pl(23989));
            sb.AppendLine(StringTable.pl(23652));
            sb.AppendLine(StringTable.pl(23613));
            sb.AppendLine(StringTable.pl(23760));
            sb.AppendLine(StringTable.pl(23729));
            sb.AppendLine(StringTable.pl(24345));
            sb.AppendLine(StringTable.pl(24562));
            sb.AppendLine(StringTable.pl(24155));
            NpgsqlCommand cmd = new NpgsqlCommand(sb.ToString(), Connection);
            cmd.Parameters.Clear();
            // The patient number, and further down nextId and 0, are not sent as plain ints but as
            // whatever Code.EncryptPatientNumber returns for them.
            cmd.Parameters.AddWithValue(StringTable.pl(24177), Code.EncryptPatientNumber(patientNumber));
            cmd.Parameters.AddWithValue(StringTable.pl(24166), startDate);
            // SqlDateTime throws for values outside its supported range, for example
            // DateTime.MinValue. Such an endDate fails here, after the first insert has already
            // run. startDate is passed without this conversion.
            cmd.Parameters.AddWithValue(StringTable.pl(24092), new SqlDateTime(endDate).Value);
            cmd.Parameters.AddWithValue(StringTable.pl(24080), firstText);
            cmd.Parameters.AddWithValue(StringTable.pl(24126), secondText);
            // Empty strings, zeros, fixed booleans and repeated fixed values fill the remaining
            // columns of the new row.
            cmd.Parameters.AddWithValue(StringTable.pl(24109), "");
            cmd.Parameters.AddWithValue(StringTable.pl(24100), "");
            cmd.Parameters.AddWithValue(StringTable.pl(24272), "");
            cmd.Parameters.AddWithValue(StringTable.pl(24260), "");
            cmd.Parameters.AddWithValue(StringTable.pl(24312), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(24295), StringTable.pl(24211));
            cmd.Parameters.AddWithValue(StringTable.pl(24209), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(24198), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(24239), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(24228), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(20818), Code.EncryptPatientNumber(nextId));
            cmd.Parameters.AddWithValue(StringTable.pl(20804), "");
            cmd.Parameters.AddWithValue(StringTable.pl(20857), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(20837), StringTable.pl(24211));
            cmd.Parameters.AddWithValue(StringTable.pl(20757), Code.EncryptPatientNumber(0));
            cmd.Parameters.AddWithValue(StringTable.pl(20740), false);
            cmd.Parameters.AddWithValue(StringTable.pl(20792), true);
            cmd.Parameters.AddWithValue(StringTable.pl(20776), Code.EncryptPatientNumber(0));
            cmd.Parameters.AddWithValue(StringTable.pl(20956), StringTable.pl(20943));
            cmd.Parameters.AddWithValue(StringTable.pl(20941), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(20928), 0);
            cmd.Parameters.AddWithValue(StringTable.pl(20978), "");
            cmd.Parameters.AddWithValue(StringTable.pl(20963), "");
            cmd.Parameters.AddWithValue(StringTable.pl(20888), StringTable.pl(24211));
            // The scalar result is discarded. Completing the command is enough for a true result.
            cmd.ExecuteScalar();
            cmd.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            // A failure here leaves the row from the first insert in place, since the two commands
            // are not wrapped in a transaction.
            MessageBox.Show(ex.Message, StringTable.pl(20876), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Builds a target path for exporting sourceFile into a folder read from the INI file at
    /// iniPath. That folder must already exist; a fixed subfolder is created under it, and the file
    /// name is formed from number, the current time and the source extension. If the INI file or
    /// the folder is missing, both ref outputs are cleared and false is returned.
    /// </summary>
    public bool ResolveExportPath(string iniPath, int number, string sourceFile, ref string targetFile, ref string description)
    {
        if (File.Exists(iniPath))
        {
            Ini.IniFile ini = new Ini.IniFile(iniPath);
            // Falls back to an empty string when the entry is missing. Directory.Exists("") is
            // false, so a missing entry ends in the failure branch.
            string folder = ini.ReadString(StringTable.pl(20919), StringTable.pl(20911), "");
            if (Directory.Exists(folder))
            {
                folder = EnsureTrailingSlash(folder) + StringTable.pl(20901);
                // CreateDirectory returns the existing or new directory and throws rather than
                // returning null. Its exceptions are not caught here and reach the caller.
                if (Directory.CreateDirectory(folder) != null)
                {
                    // For number 7 and source "scan.pdf", the name is a prefix, 7, a separator,
                    // the formatted current time and ".pdf". Path.GetExtension gives "" when the
                    // source has no extension.
                    targetFile = StringTable.pl(20573) + number.ToString() + StringTable.pl(20571) + DateTime.Now.ToString(StringTable.pl(20569)) + Path.GetExtension(sourceFile);
                    // The description is built from the bare target name, before the folder is
                    // prepended on the next line, so it shows file names only.
                    description = StringTable.pl(20556) + Path.GetFileName(sourceFile) + StringTable.pl(20552) + targetFile;
                    targetFile = folder + targetFile;
                    return true;
                }
            }
        }
        targetFile = "";
        description = "";
        return false;
    }
    
    /// <summary>
    /// Resolves a file inside the per-number folder below baseFolder and a fixed subfolder. When
    /// alreadyExported is true, sourceFile is accepted only if it lies under that folder, and it is
    /// returned unchanged. Otherwise the folder is created and a new name is built by stamping the
    /// current time into the source file name. A missing baseFolder or a failed match clears both
    /// outputs and returns false.
    /// </summary>
    public bool ResolveExportFile(string baseFolder, int number, string sourceFile, ref string targetFile, ref string description, bool alreadyExported)
    {
        string subFolder = StringTable.pl(20607);
        if (Directory.Exists(baseFolder))
        {
            if (alreadyExported)
            {
                // StripPrefix is non-empty when one path starts with the other, ignoring case. For
                // a folder F and a source F plus "a.pdf", the remainder "a.pdf" becomes part of
                // the description. A sourceFile that is itself a shorter prefix of F also gives a
                // non-empty remainder.
                string relative = StripPrefix(EnsureTrailingSlash(baseFolder) + EnsureTrailingSlash(subFolder) + number.ToString() + StringTable.pl(20597), sourceFile);
                if (relative != "")
                {
                    targetFile = sourceFile;
                    description = StringTable.pl(20595) + relative;
                    return true;
                }
            }
            else
            {
                // baseFolder is overwritten with the full per-number folder and is used from here
                // on as the target directory.
                baseFolder = EnsureTrailingSlash(baseFolder) + EnsureTrailingSlash(subFolder) + number.ToString() + StringTable.pl(20588);
                if (Directory.CreateDirectory(baseFolder) != null)
                {
                    string fileName = Path.GetFileName(sourceFile);
                    // The timestamp goes in just before the last occurrence of the marker. When
                    // the marker is absent, the timestamp is appended together with an extra fixed
                    // suffix instead.
                    int index = fileName.LastIndexOf(StringTable.pl(20576));
                    if (index > -1)
                        fileName = fileName.Insert(index, StringTable.pl(20571) + Convert.ToString(DateTime.Now.ToString(StringTable.pl(20510))));
                    else
                        fileName = fileName + StringTable.pl(20571) + DateTime.Now.ToString(StringTable.pl(20510)) + StringTable.pl(20494);
                    targetFile = baseFolder + fileName;
                    description = StringTable.pl(20489) + fileName;
                    return true;
                }
            }
        }
        targetFile = "";
        description = "";
        return false;
    }
    
    /// <summary>
    /// Cuts text to its first maxLength characters. A maxLength of 0 or below means no limit, so a
    /// 0 from a failed LookupId leaves the text whole. For example, "abcdef" with 4 gives "abcd". A
    /// null text throws at the Length check, so callers must pass a string.
    /// </summary>
    private string TruncateToLength(string text, int maxLength)
    {
        if (text.Length > 0)
        {
            if (maxLength > 0 && text.Length > maxLength)
                text = text.Substring(0, maxLength);
        }
        return text;
    }
    
    /// <summary>
    /// Appends the separator unless the path already ends with it. A path that contains the
    /// separator only earlier still gets one added at the end.
    /// </summary>
    public string EnsureTrailingSlash(string path)
    {
        if (path.LastIndexOf(StringTable.pl(20597)) != path.Length - 1)
            path += StringTable.pl(20597);
        return path;
    }
    
    /// <summary>
    /// Returns what is left of the longer string after removing the shorter one from its start,
    /// compared ignoring case, or "" when the shorter is not its prefix. Equal strings return first
    /// itself, and an empty shorter string returns the longer one unchanged. For example, "ab" and
    /// "ABcd" give "cd", while "ab" and "xbcd" give "".
    /// </summary>
    public string StripPrefix(string first, string second)
    {
        if (first.Length < second.Length)
            return second.StartsWith(first, StringComparison.OrdinalIgnoreCase) ? second.Remove(0, first.Length) : "";
        if (first.Length > second.Length)
            return first.StartsWith(second, StringComparison.OrdinalIgnoreCase) ? first.Remove(0, second.Length) : "";
        return first.Equals(second, StringComparison.OrdinalIgnoreCase) ? first : "";
    }
    
    /// <summary>
    /// Reads one text value for id. Returns "" when there is no row, the first column is NULL, or
    /// the query fails after its message box.
    /// </summary>
    public string LoadTextField(int id)
    {
        string value = "";
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.pl(20536));
            sb.AppendLine(StringTable.pl(20693) + id.ToString());
            sb.AppendLine(StringTable.pl(20732));
            NpgsqlCommand cmd = new NpgsqlCommand(sb.ToString(), Connection);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    // The cast requires the named column to hold text. Any other type throws,
                    // which the catch reports and answers with "".
                    value = (string)reader[StringTable.pl(20707)];
                }
            }
            reader.Close();
            reader.Dispose();
            return value;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(20637), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return value;
        }
    }
    
    /// <summary>
    /// Joins four columns of the row for id into one line through a format string. Convert.ToString
    /// turns DBNull into "", so NULL parts leave empty slots instead of failing. No row gives "".
    /// </summary>
    public string LoadAddressLine(int id)
    {
        string value = "";
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(StringTable.pl(20613));
            sb.AppendLine(StringTable.pl(21337));
            sb.AppendLine(StringTable.pl(21373) + id.ToString());
            NpgsqlCommand cmd = new NpgsqlCommand(sb.ToString(), Connection);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                string part1 = Convert.ToString(reader[StringTable.pl(21354)]);
                string part2 = Convert.ToString(reader[StringTable.pl(21277)]);
                string part3 = Convert.ToString(reader[StringTable.pl(21268)]);
                string part4 = Convert.ToString(reader[StringTable.pl(21257)]);
                value = string.Format(StringTable.pl(21249), part1, part2, part3, part4);
            }
            reader.Close();
            reader.Dispose();
            return value;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(21296), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return value;
        }
    }
    
    /// <summary>
    /// Returns the key stored for id, creating and storing a new one on first use. A result of 0
    /// means a failure that has already been shown in a message box.
    /// </summary>
    public int GetOrCreateId(int id)
    {
        return GetOrCreateValue(StringTable.pl(21463), StringTable.pl(21209), StringTable.pl(21138), id, StringTable.pl(21125), StringTable.pl(21161));
    }
    
    /// <summary>
    /// Shared get-or-create logic. selectSql reads an int for id, and any nonzero value is returned
    /// as is. Zero, NULL or a missing row count as absent: a fixed command produces a new value,
    /// updateSql stores it against id, and that value is returned. For example, stored 15 returns
    /// 15 with no writes, while stored 0 with a generated 16 writes and returns 16. The two
    /// captions separate creation failures from read failures.
    /// </summary>
    private int GetOrCreateValue(string selectSql, string updateSql, string valueParameter, int id, string createCaption, string readCaption)
    {
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(selectSql, Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(23311), id);
            int value = 0;
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    value = reader.GetInt32(0);
                }
            }
            // The reader is closed before the generator command runs on the same connection.
            reader.Close();
            reader.Dispose();
            if (value != 0)
                return value;
            try
            {
                NpgsqlCommand nextCmd = new NpgsqlCommand(StringTable.pl(21404), Connection);
                // Convert.ToInt32 turns a null scalar into 0, which would then be stored. A DBNull
                // throws and lands in the inner catch.
                value = Convert.ToInt32(nextCmd.ExecuteScalar());
                nextCmd.Dispose();
                NpgsqlCommand updateCmd = new NpgsqlCommand(updateSql, Connection);
                updateCmd.Parameters.AddWithValue(valueParameter, value);
                updateCmd.Parameters.AddWithValue(StringTable.pl(23311), id);
                updateCmd.ExecuteNonQuery();
                updateCmd.Dispose();
                return value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, createCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, readCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 0;
        }
    }
    
    /// <summary>
    /// Fills first and second from two columns of the row for id. Both are reset to 0 up front, so
    /// no row, NULL columns or a failure all leave zeros. Returns true even when no row exists;
    /// false only when the query throws.
    /// </summary>
    public bool LoadRange(int id, ref int first, ref int second)
    {
        first = 0;
        second = 0;
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(21846), Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(21862), id);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!DBNull.Value.Equals(reader[StringTable.pl(21788)]))
                    first = Convert.ToInt32(reader[StringTable.pl(21788)]);
                if (!DBNull.Value.Equals(reader[StringTable.pl(21781)]))
                    second = Convert.ToInt32(reader[StringTable.pl(21781)]);
            }
            reader.Close();
            reader.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(21774), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Reads an int from the row matching two strings. Returns 0 on no row, NULL or error. The text
    /// updates use the result as a maximum length, so 0 there means no truncation.
    /// </summary>
    public int LookupId(string first, string second)
    {
        try
        {
            int value = 0;
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(21819), Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(21889), first);
            cmd.Parameters.AddWithValue(StringTable.pl(21941), second);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!DBNull.Value.Equals(reader[StringTable.pl(21928)]))
                    value = Convert.ToInt32(reader[StringTable.pl(21928)]);
            }
            reader.Close();
            reader.Dispose();
            cmd.Dispose();
            return value;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(21583), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 0;
        }
    }
    
    /// <summary>
    /// Runs sql with one value parameter and one id parameter. Returns true once ExecuteNonQuery
    /// completes, even when no row matched, and false after a message box when it throws.
    /// </summary>
    private bool ExecuteUpdate(string sql, string valueParameter, object value, string idParameter, int id, string errorCaption)
    {
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection);
            cmd.Parameters.AddWithValue(valueParameter, value);
            cmd.Parameters.AddWithValue(idParameter, id);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Cuts text to the limit from LookupId, resolves the row key through GetOrCreateId, and writes
    /// the trimmed text. Truncation happens before trimming, so leading spaces count: a limit of 5
    /// turns "  abcdef" into "  abc", which is stored as "abc". If GetOrCreateId fails, it returns
    /// 0 and the update still runs with key 0.
    /// </summary>
    public bool UpdateFirstText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21610)));
        int targetId = GetOrCreateId(id);
        return ExecuteUpdate(StringTable.pl(21605), StringTable.pl(21549), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(21543));
    }
    
    /// <summary>
    /// Same steps as UpdateFirstText, with its own limit lookup, command, value parameter and
    /// caption.
    /// </summary>
    public bool UpdateSecondText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21716)));
        int targetId = GetOrCreateId(id);
        return ExecuteUpdate(StringTable.pl(21711), StringTable.pl(21655), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(21649));
    }
    
    /// <summary>
    /// Same steps as UpdateFirstText, with its own limit lookup, command, value parameter and
    /// caption.
    /// </summary>
    public bool UpdateThirdText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21694)));
        int targetId = GetOrCreateId(id);
        return ExecuteUpdate(StringTable.pl(21689), StringTable.pl(22337), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(22395));
    }
    
    /// <summary>
    /// Same steps as UpdateFirstText. UpdateTwelfthText reuses this exact limit, command and
    /// caption but resolves the key through GetOrCreateCode.
    /// </summary>
    public bool UpdateFourthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(20707)));
        int targetId = GetOrCreateId(id);
        return ExecuteUpdate(StringTable.pl(22379), StringTable.pl(22321), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(22314));
    }
    
    /// <summary>
    /// Same steps as UpdateFirstText. UpdateThirteenthText reuses this limit and command but
    /// resolves the key through GetOrCreateCode.
    /// </summary>
    public bool UpdateFifthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(22490)));
        int targetId = GetOrCreateId(id);
        return ExecuteUpdate(StringTable.pl(22482), StringTable.pl(22420), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(22411));
    }
    
    /// <summary>
    /// Unlike the first five text updates, this one takes its limit from a different lookup and
    /// keys the update directly by id, with no get-or-create step.
    /// </summary>
    public bool UpdateSixthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(22449)));
        return ExecuteUpdate(StringTable.pl(22437), StringTable.pl(22046), text.Trim(), StringTable.pl(23311), id, StringTable.pl(22033));
    }
    
    /// <summary>
    /// Same pattern as UpdateSixthText: the limit is applied before trimming, and the update is
    /// keyed directly by id.
    /// </summary>
    public bool UpdateSeventhText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(22075)));
        return ExecuteUpdate(StringTable.pl(22066), StringTable.pl(22257), text.Trim(), StringTable.pl(23311), id, StringTable.pl(22247));
    }
    
    /// <summary>
    /// Same pattern as UpdateSixthText, with its own limit lookup, command and caption.
    /// </summary>
    public bool UpdateEighthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(21257)));
        return ExecuteUpdate(StringTable.pl(22167), StringTable.pl(18776), text.Trim(), StringTable.pl(23311), id, StringTable.pl(18767));
    }
    
    /// <summary>
    /// Same pattern as UpdateSixthText, with its own limit lookup, command and caption.
    /// </summary>
    public bool UpdateNinthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(21268)));
        return ExecuteUpdate(StringTable.pl(18752), StringTable.pl(18747), text.Trim(), StringTable.pl(23311), id, StringTable.pl(18735));
    }
    
    /// <summary>
    /// Cuts text, resolves the key through GetOrCreateId, loads both stored link values with
    /// LoadRange, and hands the first one to SaveLinkValue as the current value. LoadRange's result
    /// is ignored. A failure there leaves 0, so SaveLinkValue then either reuses a matching row or
    /// inserts a new one.
    /// </summary>
    public bool SaveLink(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(18909), StringTable.pl(18899)));
        int targetId = GetOrCreateId(id);
        int first = 0;
        int second = 0;
        LoadRange(targetId, ref first, ref second);
        return SaveLinkValue(targetId, text, first, StringTable.pl(18895), StringTable.pl(18915), StringTable.pl(21788), StringTable.pl(18846), StringTable.pl(18850), StringTable.pl(18540), StringTable.pl(18522), StringTable.pl(18499), StringTable.pl(18630));
    }
    
    /// <summary>
    /// Same flow as SaveLink, but it works on the second stored value with its own lookup,
    /// commands, column and parameters.
    /// </summary>
    public bool SaveLinkAlternate(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(18671), StringTable.pl(18661)));
        int targetId = GetOrCreateId(id);
        int first = 0;
        int second = 0;
        LoadRange(targetId, ref first, ref second);
        return SaveLinkValue(targetId, text, second, StringTable.pl(18657), StringTable.pl(18613), StringTable.pl(21781), StringTable.pl(18608), StringTable.pl(19316), StringTable.pl(19262), StringTable.pl(19308), StringTable.pl(19221), StringTable.pl(19352));
    }
    
    /// <summary>
    /// Same flow as SaveLink, but the key comes from GetOrCreateCode and the error captions differ.
    /// </summary>
    public bool SaveLinkUsingNewId(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(18909), StringTable.pl(18899)));
        int targetId = GetOrCreateCode(id);
        int first = 0;
        int second = 0;
        LoadRange(targetId, ref first, ref second);
        return SaveLinkValue(targetId, text, first, StringTable.pl(18895), StringTable.pl(18915), StringTable.pl(21788), StringTable.pl(18846), StringTable.pl(18850), StringTable.pl(18540), StringTable.pl(19329), StringTable.pl(19366), StringTable.pl(19019));
    }
    
    /// <summary>
    /// Same flow as SaveLinkAlternate, but the key comes from GetOrCreateCode and the error
    /// captions differ.
    /// </summary>
    public bool SaveLinkAlternateUsingNewId(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(18671), StringTable.pl(18661)));
        int targetId = GetOrCreateCode(id);
        int first = 0;
        int second = 0;
        LoadRange(targetId, ref first, ref second);
        return SaveLinkValue(targetId, text, second, StringTable.pl(18657), StringTable.pl(18613), StringTable.pl(21781), StringTable.pl(18608), StringTable.pl(19316), StringTable.pl(19262), StringTable.pl(19056), StringTable.pl(18965), StringTable.pl(19002));
    }
    
    /// <summary>
    /// Finds the row whose text matches the trimmed text and makes targetId point to its key. A
    /// positive key different from currentValue is written. A missing row or a non-positive key
    /// leads to an insert whose returned key is written. For example, with current 7: finding 7
    /// returns true with no write, finding 9 writes 9, and finding nothing inserts and writes the
    /// returned key, say 12.
    /// </summary>
    private bool SaveLinkValue(int targetId, string text, int currentValue, string selectSql, string textParameter, string valueColumn, string updateSql, string valueParameter, string insertSql, string updateCaption, string selectCaption, string insertCaption)
    {
        bool createNew = false;
        try
        {
            NpgsqlCommand selectCmd = new NpgsqlCommand(selectSql, Connection);
            selectCmd.Parameters.AddWithValue(textParameter, text.Trim());
            // The using block disposes the reader on every exit. The explicit Close further down
            // frees the connection for the update while execution is still inside the block.
            using (NpgsqlDataReader reader = selectCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // When the row exists but the column is NULL, createNew stays false. An insert
                    // then happens below only if currentValue is not positive.
                    if (!DBNull.Value.Equals(reader[valueColumn]))
                    {
                        int existing = Convert.ToInt32(reader[valueColumn]);
                        if (existing <= 0)
                        {
                            createNew = true;
                        }
                        else if (existing != currentValue)
                        {
                            reader.Close();
                            // The update runs as soon as the reader is closed, and the method
                            // returns its result without reaching the insert logic.
                            return WriteLink(updateSql, targetId, valueParameter, existing, updateCaption);
                        }
                    }
                }
                else
                {
                    createNew = true;
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, selectCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The non-short-circuit | evaluates two plain bools, so the result is the same as with ||.
        // A positive currentValue equal to the found key skips both writes and returns true.
        if (currentValue <= 0 | createNew)
        {
            try
            {
                NpgsqlCommand insertCmd = new NpgsqlCommand(insertSql, Connection);
                insertCmd.Parameters.AddWithValue(textParameter, text.Trim());
                // The insert's scalar is taken as the new key. Convert.ToInt32 turns a null scalar
                // into 0, which is then written.
                int newValue = Convert.ToInt32(insertCmd.ExecuteScalar());
                insertCmd.Dispose();
                return WriteLink(updateSql, targetId, valueParameter, newValue, updateCaption);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, insertCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        return true;
    }
    
    /// <summary>
    /// Updates the row for targetId with value through updateSql. Returns true once the command
    /// completes, and false after a message box on an exception.
    /// </summary>
    private bool WriteLink(string updateSql, int targetId, string valueParameter, int value, string errorCaption)
    {
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(updateSql, Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(21862), targetId);
            cmd.Parameters.AddWithValue(valueParameter, value);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Same pattern as UpdateSixthText, with its own limit lookup, command and caption.
    /// </summary>
    public bool UpdateTenthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(19167)));
        return ExecuteUpdate(StringTable.pl(19146), StringTable.pl(19121), text.Trim(), StringTable.pl(23311), id, StringTable.pl(19803));
    }
    
    /// <summary>
    /// Same pattern as UpdateSixthText, with its own limit lookup, command and caption.
    /// </summary>
    public bool UpdateEleventhText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(22457), StringTable.pl(19784)));
        return ExecuteUpdate(StringTable.pl(19824), StringTable.pl(19921), text.Trim(), StringTable.pl(23311), id, StringTable.pl(19960));
    }
    
    public bool UpdateTwelfthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(20707)));
        int targetId = GetOrCreateCode(id);
        return ExecuteUpdate(StringTable.pl(22379), StringTable.pl(22321), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(22314));
    }
    
    /// <summary>
    /// Same get-or-create logic as GetOrCreateId, but with different read and store commands. Both
    /// share the fixed generator command inside GetOrCreateValue.
    /// </summary>
    public int GetOrCreateCode(int id)
    {
        return GetOrCreateValue(StringTable.pl(19938), StringTable.pl(19546), StringTable.pl(19513), id, StringTable.pl(19679), StringTable.pl(19711));
    }
    
    /// <summary>
    /// Uses UpdateFifthText's limit and command with a GetOrCreateCode key and its own caption.
    /// </summary>
    public bool UpdateThirteenthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(22490)));
        int targetId = GetOrCreateCode(id);
        return ExecuteUpdate(StringTable.pl(22482), StringTable.pl(22420), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(19688));
    }
    
    /// <summary>
    /// Uses UpdateFirstText's limit and command with a GetOrCreateCode key. It shares its caption
    /// with UpdateFifteenthText.
    /// </summary>
    public bool UpdateFourteenthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21610)));
        int targetId = GetOrCreateCode(id);
        return ExecuteUpdate(StringTable.pl(21605), StringTable.pl(21549), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(19602));
    }
    
    /// <summary>
    /// Uses UpdateSecondText's limit and command with a GetOrCreateCode key.
    /// </summary>
    public bool UpdateFifteenthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21716)));
        int targetId = GetOrCreateCode(id);
        return ExecuteUpdate(StringTable.pl(21711), StringTable.pl(21655), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(19602));
    }
    
    /// <summary>
    /// Uses UpdateThirdText's limit, command and caption with a GetOrCreateCode key.
    /// </summary>
    public bool UpdateSixteenthText(int id, string text)
    {
        text = TruncateToLength(text, LookupId(StringTable.pl(21619), StringTable.pl(21694)));
        int targetId = GetOrCreateCode(id);
        return ExecuteUpdate(StringTable.pl(21689), StringTable.pl(22337), text.Trim(), StringTable.pl(21862), targetId, StringTable.pl(22395));
    }
    
    /// <summary>
    /// Sends the same command and parameters as the second branch of UpdateDateField, but takes a
    /// DateTime directly.
    /// </summary>
    public bool UpdateDate(int id, DateTime date)
    {
        return ExecuteUpdate(StringTable.pl(19643), StringTable.pl(20248), date, StringTable.pl(23311), id, StringTable.pl(20285));
    }
    
    /// <summary>
    /// The comment is written as given, without the trimming or length limit the text updates
    /// apply.
    /// </summary>
    public bool UpdateComment(int id, string comment)
    {
        return ExecuteUpdate(StringTable.pl(20260), StringTable.pl(20455), comment, StringTable.pl(23311), id, StringTable.pl(20383));
    }
    
    /// <summary>
    /// Sends the same command and parameters as the first branch of UpdateDateField, but takes a
    /// DateTime directly.
    /// </summary>
    public bool UpdateEndDate(int id, DateTime date)
    {
        return ExecuteUpdate(StringTable.pl(20366), StringTable.pl(20037), date, StringTable.pl(23311), id, StringTable.pl(20087));
    }
    
    /// <summary>
    /// Maps category to a code from 0 to 4 by exact, case-sensitive match, then writes code, number
    /// and today's date for id. It updates the existing row for id, or inserts one when none is
    /// found. An unknown category or a value that does not parse to a nonzero int returns false
    /// without touching the database. For example, "12" with the third category gives code 2 and
    /// number 12.
    /// </summary>
    public bool WriteLogEntry(int id, string category, string value)
    {
        int categoryCode = -1;
        if (category == StringTable.pl(20066))
            categoryCode = 0;
        else if (category == StringTable.pl(19996))
            categoryCode = 1;
        else if (category == StringTable.pl(19990))
            categoryCode = 2;
        else if (category == StringTable.pl(19984))
            categoryCode = 3;
        else if (category == StringTable.pl(19980))
            categoryCode = 4;
        int number = 0;
        // TryParse leaves 0 on failure, so "abc", "" and "0" are all rejected by the check below.
        int.TryParse(value, out number);
        if (categoryCode == -1 || number == 0)
            return false;
        bool result = false;
        try
        {
            NpgsqlCommand selectCmd = new NpgsqlCommand(StringTable.pl(19976) + id.ToString() + StringTable.pl(20000), Connection);
            NpgsqlDataReader reader = selectCmd.ExecuteReader();
            int existingId = 0;
            // The loop keeps the first column of the last row read. A NULL there makes
            // Convert.ToInt32 throw, which goes to the catch.
            while (reader.Read())
            {
                existingId = Convert.ToInt32(reader[0]);
            }
            reader.Close();
            string sql = "";
            // Values are concatenated into the command text. The date comes from
            // ToShortDateString, so its format follows the current culture.
            if (existingId > 0)
                sql = StringTable.pl(20167) + categoryCode + StringTable.pl(20197) + number.ToString() + StringTable.pl(20116) + DateTime.Now.ToShortDateString() + StringTable.pl(20096) + existingId.ToString();
            else
                sql = StringTable.pl(20149) + id.ToString() + StringTable.pl(16656) + categoryCode.ToString() + StringTable.pl(16642) + number.ToString() + StringTable.pl(16694) + DateTime.Now.ToShortDateString() + StringTable.pl(16691);
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            result = true;
        }
        catch (Exception ex)
        {
            // The message gets a fixed prefix and the application's product name as title. result
            // stays false.
            MessageBox.Show(StringTable.pl(16687) + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return result;
    }
    
    /// <summary>
    /// Compares field, ignoring case, against two names and writes the parsed date with the
    /// matching command. Convert.ToDateTime parses with the current culture, and unparsable text
    /// throws a FormatException, which the catch reports with false.
    /// </summary>
    public bool UpdateDateField(int id, string field, string value)
    {
        if (string.Compare(field, StringTable.pl(16678), true) == 0)
        {
            try
            {
                DateTime date = Convert.ToDateTime(value);
                NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(20366), Connection);
                cmd.Parameters.AddWithValue(StringTable.pl(20037), date);
                cmd.Parameters.AddWithValue(StringTable.pl(23311), id);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.pl(16859), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        if (string.Compare(field, StringTable.pl(16833), true) == 0)
        {
            try
            {
                DateTime date = Convert.ToDateTime(value);
                NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(19643), Connection);
                cmd.Parameters.AddWithValue(StringTable.pl(20248), date);
                cmd.Parameters.AddWithValue(StringTable.pl(23311), id);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.pl(16873), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        // An unrecognised field returns false without any message.
        return false;
    }
    
    /// <summary>
    /// Writes date into record id through ExecuteUpdate, with its own command, parameter and
    /// caption.
    /// </summary>
    public bool UpdateReminderDate(int id, DateTime date)
    {
        return ExecuteUpdate(StringTable.pl(16778), StringTable.pl(16451), date, StringTable.pl(23311), id, StringTable.pl(16502));
    }
    
    /// <summary>
    /// ExecuteScalar gives null for no row and DBNull for a NULL value. Both return defaultValue,
    /// as does a failure after its message box.
    /// </summary>
    public DateTime GetDateValue(int id, DateTime defaultValue)
    {
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(16405), Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(23311), id);
            object value = cmd.ExecuteScalar();
            cmd.Dispose();
            if (value != null && value != DBNull.Value)
                return Convert.ToDateTime(value);
            return defaultValue;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(16602), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return defaultValue;
        }
    }
    
    /// <summary>
    /// Reads one int column from the row matching three strings. Returns 0 on no row or NULL. On an
    /// exception it shows a message and falls through to return the current value.
    /// </summary>
    public int LoadCounter(string first, string second, string third)
    {
        int value = 0;
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(16633), Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(18915), first);
            cmd.Parameters.AddWithValue(StringTable.pl(17221), second);
            cmd.Parameters.AddWithValue(StringTable.pl(17279), third);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!DBNull.Value.Equals(reader[StringTable.pl(17270)]))
                    value = Convert.ToInt32(reader[StringTable.pl(17270)]);
            }
            reader.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(17257), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return value;
    }
    
    /// <summary>
    /// Same shape as LoadCounter, with its own query, result column and caption.
    /// </summary>
    public int LoadOtherCounter(string first, string second, string third)
    {
        int value = 0;
        try
        {
            NpgsqlCommand cmd = new NpgsqlCommand(StringTable.pl(17172), Connection);
            cmd.Parameters.AddWithValue(StringTable.pl(18915), first);
            cmd.Parameters.AddWithValue(StringTable.pl(17221), second);
            cmd.Parameters.AddWithValue(StringTable.pl(17279), third);
            NpgsqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                if (!DBNull.Value.Equals(reader[StringTable.pl(17309)]))
                    value = Convert.ToInt32(reader[StringTable.pl(17309)]);
            }
            reader.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, StringTable.pl(17293), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return value;
    }
    
    /// <summary>
    /// A positive doctorId updates that record, whose id is concatenated into the command. A
    /// doctorId of 0 takes the highest key plus one, inserts the doctor under it, and links the new
    /// key to record id with a second command. A negative doctorId runs the second command without
    /// a key parameter and skips the key step and the link. Errors show messages and return false.
    /// </summary>
    public bool SaveFamilyDoctor(int id, int doctorId, SignatureMessageServer.FamilyDoctor doctor)
    {
        bool result = false;
        try
        {
            string sql = "";
            if (doctorId > 0)
                sql = StringTable.pl(17333) + doctorId.ToString();
            else
                sql = StringTable.pl(17147);
            int nextId = 0;
            if (doctorId == 0)
            {
                NpgsqlCommand maxCmd = new NpgsqlCommand(StringTable.pl(17699), Connection);
                NpgsqlDataReader reader = maxCmd.ExecuteReader();
                if (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        nextId = Convert.ToInt32(reader[0]);
                    }
                    // As in InsertDocument, a NULL highest key yields 1. With no row, the key
                    // stays 0 and the insert runs with it.
                    nextId++;
                }
                reader.Close();
            }
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection);
            if (doctorId == 0)
                cmd.Parameters.AddWithValue(StringTable.pl(17270), nextId);
            cmd.Parameters.AddWithValue(StringTable.pl(17900), doctor.Titel);
            cmd.Parameters.AddWithValue(StringTable.pl(17894), doctor.Anrede);
            cmd.Parameters.AddWithValue(StringTable.pl(17823), doctor.Name);
            cmd.Parameters.AddWithValue(StringTable.pl(17818), doctor.Vorname);
            cmd.Parameters.AddWithValue(StringTable.pl(17810), doctor.Strasse);
            cmd.Parameters.AddWithValue(StringTable.pl(17802), doctor.Plz);
            cmd.Parameters.AddWithValue(StringTable.pl(17798), doctor.Ort);
            cmd.Parameters.AddWithValue(StringTable.pl(17794), doctor.Telefon1);
            cmd.Parameters.AddWithValue(StringTable.pl(17853), doctor.Telefon2);
            cmd.Parameters.AddWithValue(StringTable.pl(19980), doctor.Fax);
            cmd.Parameters.AddWithValue(StringTable.pl(19990), doctor.Email);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            // Only a newly inserted doctor is linked. A failing link returns false although the
            // doctor row is already written.
            if (doctorId == 0)
            {
                try
                {
                    NpgsqlCommand linkCmd = new NpgsqlCommand(StringTable.pl(17848), Connection);
                    linkCmd.Parameters.AddWithValue(StringTable.pl(17519), nextId);
                    linkCmd.Parameters.AddWithValue(StringTable.pl(23311), id);
                    linkCmd.ExecuteNonQuery();
                    linkCmd.Dispose();
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, StringTable.pl(17505), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            result = true;
        }
        catch (Exception ex)
        {
            // An outer failure shows a prefixed message with the product name as title, and result
            // stays false.
            MessageBox.Show(StringTable.pl(17421) + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return result;
    }
    
    /// <summary>
    /// Follows the same flow as SaveFamilyDoctor, with its own commands, key parameter and link
    /// parameter. It reuses the same detail parameter names and the same link-failure caption.
    /// </summary>
    public bool SaveReferral(int id, int referrerId, SignatureMessageServer.Ueberweiser referrer)
    {
        bool result = false;
        try
        {
            string sql = "";
            if (referrerId > 0)
                sql = StringTable.pl(17471) + referrerId.ToString();
            else
                sql = StringTable.pl(18303);
            int nextId = 0;
            if (referrerId == 0)
            {
                NpgsqlCommand maxCmd = new NpgsqlCommand(StringTable.pl(18014), Connection);
                NpgsqlDataReader reader = maxCmd.ExecuteReader();
                if (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        nextId = Convert.ToInt32(reader[0]);
                    }
                    nextId++;
                }
                reader.Close();
            }
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection);
            if (referrerId == 0)
                cmd.Parameters.AddWithValue(StringTable.pl(17309), nextId);
            cmd.Parameters.AddWithValue(StringTable.pl(17900), referrer.Titel);
            cmd.Parameters.AddWithValue(StringTable.pl(17894), referrer.Anrede);
            cmd.Parameters.AddWithValue(StringTable.pl(17823), referrer.Name);
            cmd.Parameters.AddWithValue(StringTable.pl(17818), referrer.Vorname);
            cmd.Parameters.AddWithValue(StringTable.pl(17810), referrer.Strasse);
            cmd.Parameters.AddWithValue(StringTable.pl(17802), referrer.Plz);
            cmd.Parameters.AddWithValue(StringTable.pl(17798), referrer.Ort);
            cmd.Parameters.AddWithValue(StringTable.pl(17794), referrer.Telefon1);
            cmd.Parameters.AddWithValue(StringTable.pl(17853), referrer.Telefon2);
            cmd.Parameters.AddWithValue(StringTable.pl(19980), referrer.Fax);
            cmd.Parameters.AddWithValue(StringTable.pl(19990), referrer.Email);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
            if (referrerId == 0)
            {
                try
                {
                    NpgsqlCommand linkCmd = new NpgsqlCommand(StringTable.pl(17950), Connection);
                    linkCmd.Parameters.AddWithValue(StringTable.pl(18127), nextId);
                    linkCmd.Parameters.AddWithValue(StringTable.pl(23311), id);
                    linkCmd.ExecuteNonQuery();
                    linkCmd.Dispose();
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, StringTable.pl(17505), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            result = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(StringTable.pl(18174) + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return result;
    }
}
