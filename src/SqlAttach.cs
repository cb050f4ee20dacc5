/*
 * Finds the local SQL Server instances, lists the .mdf files in one instance's default data
 * folder, sorts each into a state, and attaches a chosen one. Scan opens one master connection and
 * calls Info, which gathers the data path, the format version, the collation and every attached
 * file. Each .mdf that is not attached then goes to Examine, which reads its header through Dbcc
 * and picks a log file. Scan then settles shared logs and repeated names among the candidates and
 * preselects the Ready ones. Attach checks the name again, attaches, tries to change the owner and
 * confirms the database is ONLINE; the console verbs wrap Scan and Attach.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Podgotvitelyat
{
    // Re-attaches SQL databases whose files lie in the instance's default data folder.
    //
    // The instance's default data folder is read off the instance. The database
    // header is read through DBCC CHECKPRIMARYFILE on the instance itself. The log
    // file is looked up from the header's file list first. CREATE DATABASE ... FOR
    // ATTACH does the attaching. A log that does not match the data is refused and
    // the operator is told so.
    internal static class SqlAttach
    {
        // "" (or "MSSQLSERVER") is the default instance; the rest are installed names.
        public static List<string> LocalInstances()
        {
            // Any registry failure is swallowed, so a missing key or denied access gives an empty
            // list; ConsoleCheck reads an empty list as no SQL Server.
            var names = new List<string>();
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    // Each value name under the key is an instance name; the unnamed default value
                    // is skipped.
                    if (k != null) names.AddRange(k.GetValueNames().Where(n => !string.IsNullOrEmpty(n)));
                }
            }
            catch (Exception) { }
            // Example: {"SQLEXPRESS","MSSQLSERVER","dev"} becomes MSSQLSERVER, dev, SQLEXPRESS:
            // the default instance first, then the rest ignoring case. ConsoleCheck takes the
            // first entry when no instance is given.
            return names.OrderBy(n => n == "MSSQLSERVER" ? 0 : 1)
                        .ThenBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string ServerName(string inst)
        {
            // Example: null, "" and "MSSQLSERVER" give ".", while "SQLEXPRESS" gives
            // ".\SQLEXPRESS" on the local machine.
            return string.IsNullOrEmpty(inst) || inst == "MSSQLSERVER" ? "." : ".\\" + inst;
        }

        private static SqlConnection Open(string inst)
        {
            // Uses Windows authentication against master and returns the connection already open;
            // the caller must dispose it, as Scan and Attach do with using.
            var cn = new SqlConnection("Server=" + ServerName(inst)
                + ";Database=master;Integrated Security=true;TrustServerCertificate=true;Connect Timeout=30");
            cn.Open();
            return cn;
        }

        // What the instance can tell us about its own folder, version and collation.
        private static SqlServerInfo Info(SqlConnection cn, string inst)
        {
            // Version is the internal format number of master, which Examine compares with each
            // file header's version.
            var i = new SqlServerInfo { Instance = inst };
            using (var c = new SqlCommand(@"
SELECT CONVERT(nvarchar(260), SERVERPROPERTY('InstanceDefaultDataPath')),
       CAST(DATABASEPROPERTYEX('master', 'Version') AS int),
       CONVERT(nvarchar(128), SERVERPROPERTY('Collation')),
       CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')),
       (SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1)", cn))
            using (var r = c.ExecuteReader())
            {
                if (!r.Read()) throw new Exception("Сървърът не върна свойствата си.");
                // If InstanceDefaultDataPath comes back NULL, the folder of master's primary file
                // (database_id 1, file_id 1) is used instead.
                i.DataPath = r.IsDBNull(0) ? null : r.GetString(0);
                i.Version = r.GetInt32(1);
                i.Collation = r.IsDBNull(2) ? "" : r.GetString(2);
                i.Product = r.IsDBNull(3) ? "" : r.GetString(3);
                if (string.IsNullOrEmpty(i.DataPath) && !r.IsDBNull(4))
                    i.DataPath = Path.GetDirectoryName(r.GetString(4));
            }
            if (string.IsNullOrEmpty(i.DataPath)) throw new Exception("Сървърът не казва къде е папката на базите по подразбиране.");
            // Trailing backslashes are cut so the folder is logged and searched in one form.
            i.DataPath = i.DataPath.TrimEnd('\\');

            // Reads every file of every database. AttachedFiles maps each physical path to its
            // database name, Names gathers the names, and SystemDbs gathers those with ids up to
            // 4.
            using (var c = new SqlCommand(
                   "SELECT d.name, d.database_id, f.physical_name"
                   + " FROM sys.master_files f JOIN sys.databases d ON d.database_id = f.database_id", cn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    string name = r.GetString(0);
                    i.Names.Add(name);
                    // On SQL Server, database ids 1 to 4 are master, tempdb, model and msdb.
                    if (r.GetInt32(1) <= 4) i.SystemDbs.Add(name);
                    // The indexer is used, so a path listed twice keeps the last name instead of
                    // throwing.
                    i.AttachedFiles[r.GetString(2)] = name;
                }
            return i;
        }

        // Inventory of .mdf files in the data folder: already attached user
        // databases, and the detached ones with their state. Loose .ldf files
        // without an .mdf are not shown.
        public static List<DbCandidate> Scan(string inst, Action<string> log, out SqlServerInfo info)
        {
            var result = new List<DbCandidate>();
            // One connection serves Info and every Examine call; it is closed before the later
            // passes, which work only on the candidates in memory.
            using (SqlConnection cn = Open(inst))
            {
                info = Info(cn, inst);
                if (log != null) log("  SQL Server " + info.Product + " (" + inst + "), вътрешна версия на базите "
                    + info.Version + ", колация " + info.Collation);
                if (log != null) log("  папка: " + info.DataPath);
                // Directory.Exists is also false when this process lacks rights to the folder,
                // even if the instance can read it.
                if (!Directory.Exists(info.DataPath))
                    throw new Exception("Папката " + info.DataPath + " не се вижда от тук (права?).");

                // Only the top folder is searched. The order is by name ignoring case, which fixes
                // which candidate counts as "first" in the grouping passes.
                foreach (string mdf in Directory.GetFiles(info.DataPath, "*.mdf").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    string attachedAs;
                    var d = new DbCandidate { Mdf = mdf };
                    // An .mdf that is already attached is never read through DBCC; its log is
                    // taken as the first attached .ldf of the same database.
                    if (info.AttachedFiles.TryGetValue(mdf, out attachedAs))
                    {
                        // master/model/msdb/tempdb also live there; system databases
                        // are not shown.
                        if (!info.SystemDbs.Contains(attachedAs))
                        {
                            d.Name = attachedAs;
                            d.State = DbState.Attached;
                            d.Message = "като „" + attachedAs + "“";
                            d.Ldf = info.AttachedFiles.Where(kv => string.Equals(kv.Value, attachedAs, StringComparison.OrdinalIgnoreCase)
                                                                && kv.Key.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase))
                                        .Select(kv => kv.Key).FirstOrDefault();
                            result.Add(d);
                        }
                        // System databases hit this continue without being added, so master and
                        // its kind never appear.
                        continue;
                    }

                    // A failure on one file marks only that file as Problem, and the scan goes on
                    // to the next .mdf.
                    try { Examine(cn, info, d); }
                    catch (SqlException ex) { d.State = DbState.Problem; d.Message = Friendly(ex); }
                    catch (Exception ex) { d.State = DbState.Problem; d.Message = ex.Message; }
                    // Templates are dropped after Examine, so a model_ copy, or a header naming a
                    // system database, disappears even when its state is Problem.
                    if (!IsTemplate(d)) result.Add(d);
                }
            }

            // Two databases claiming the same log file: the log belongs to the
            // database whose name it carries (mdf_log.ldf → mdf), otherwise to the
            // first one. The others are marked incomplete with an explanation.
            foreach (IGrouping<string, DbCandidate> b in result
                .Where(x => x.Ldf != null && (x.State == DbState.Ready || x.State == DbState.NameTaken))
                .GroupBy(x => x.Ldf, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                // Example: Sales.mdf and Sales2.mdf both resolved to Sales_log.ldf. The stem
                // "Sales_log" equals "Sales"+"_log", so Sales.mdf keeps the log and Sales2.mdf
                // becomes Incomplete. With no match, the first in folder order keeps it. Only
                // Ready and NameTaken rows take part in this.
                string logStem = Path.GetFileNameWithoutExtension(b.Key);
                DbCandidate owner = b.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x.Mdf) + "_log", logStem, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(Path.GetFileNameWithoutExtension(x.Mdf), logStem, StringComparison.OrdinalIgnoreCase))
                                     ?? b.First();
                foreach (DbCandidate x in b.Where(x => !ReferenceEquals(x, owner)))
                {
                    x.State = DbState.Incomplete;
                    x.Message = "дневникът " + x.LdfName + " е на " + owner.MdfName
                              + "; собственият на този файл липсва — комплектът не е пълен";
                }
            }

            // Two headers carrying the same name: only one can be attached.
            foreach (IGrouping<string, DbCandidate> g in result.Where(x => x.State == DbState.Ready && !string.IsNullOrEmpty(x.Name))
                                                                   .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                foreach (DbCandidate d in g.Skip(1))
                {
                    // This runs after the log pass, so rows demoted to Incomplete there no longer
                    // compete for the name. In each group the first in folder order stays Ready;
                    // the others become NameTaken, with any earlier upgrade or collation notes
                    // added after the new text.
                    d.State = DbState.NameTaken;
                    d.Message = "същото име като " + g.First().MdfName + " — смени името в колоната"
                              + (d.Message == "" ? "" : "; " + d.Message);
                }

            // Only Ready rows start selected; a NameTaken row can still be attached once it is
            // renamed.
            foreach (var d in result) d.Selected = d.State == DbState.Ready;
            return result;
        }

        /// <summary>
        /// Header names that mark a copy of a system database; IsTemplate matches them ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> SystemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {"master", "model", "msdb", "tempdb", "replicatedmaster", "msdbdata"};

        // model is a template, not a database one would attach.
        private static bool IsTemplate(DbCandidate d)
        {
            // Example: model_replicatedmaster.mdf is dropped by its file name, and a detached copy
            // whose header says "msdb" is dropped by its header name. A row whose name could not
            // be read is judged by file name alone.
            return d.MdfName.StartsWith("model_", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(d.Name) && SystemNames.Contains(d.Name));
        }

        private static string CollationName(SqlConnection cn, string idOrName)
        {
            int id;
            // Text that is empty or not a number is returned as it is; a number is taken as a
            // collation id and looked up on the instance.
            if (string.IsNullOrEmpty(idOrName) || !int.TryParse(idOrName, out id)) return idOrName;
            try
            {
                using (var c = new SqlCommand("SELECT CONVERT(nvarchar(128), COLLATIONPROPERTYFROMID(@id, 'Name'))", cn))
                {
                    c.Parameters.AddWithValue("@id", id);
                    object n = c.ExecuteScalar();
                    // An unknown id gives NULL, and that case and any SqlException fall back to
                    // the raw id text, so Collation can still hold a number.
                    return n == null || n is DBNull ? idOrName : Convert.ToString(n);
                }
            }
            catch (SqlException) { return idOrName; }
        }

        // One .mdf, read through the instance: is it ours to attach, and how.
        private static void Examine(SqlConnection cn, SqlServerInfo info, DbCandidate d)
        {
            // The read-only attribute is checked before any DBCC call touches the file.
            if ((File.GetAttributes(d.Mdf) & FileAttributes.ReadOnly) != 0)
            {
                d.State = DbState.Problem;
                d.Message = "файлът е само за четене — махни атрибута";
                return;
            }

            // Type = 1 means this file holds the primary database file header.
            List<object[]> t = Dbcc(cn, d.Mdf, 0);
            // Option 0 must return a row whose first column is 1; an empty result or any other
            // value stops here.
            if (t.Count == 0 || Convert.ToInt32(t[0][0]) != 1)
            {
                d.State = DbState.Problem;
                d.Message = "не е първичен файл на база (.mdf)";
                return;
            }

            // Option 2 returns ParameterName/ParameterValue rows: the header's own
            // words, not a guess from the file name.
            foreach (object[] p in Dbcc(cn, d.Mdf, 2))
            {
                // Names and values are trimmed before the match, which ignores case. Unknown
                // parameters are skipped, and a version that is not a number leaves Version at 0.
                string pn = Convert.ToString(p[0]).Trim(), pv = Convert.ToString(p[1]).Trim();
                if (pn.Equals("Database name", StringComparison.OrdinalIgnoreCase))
                    d.Name = pv;
                else if (pn.Equals("Database version", StringComparison.OrdinalIgnoreCase))
                {
                    int v;
                    if (int.TryParse(pv, out v)) d.Version = v;
                }
                else if (pn.Equals("Collation", StringComparison.OrdinalIgnoreCase))
                    d.Collation = CollationName(cn, pv);
            }
            // Without a name the file cannot be attached or compared with others, so this is a
            // hard stop.
            if (string.IsNullOrEmpty(d.Name))
            {
                d.State = DbState.Problem;
                d.Message = "името на базата не се чете от файла";
                return;
            }

            var dataFiles = new List<string>();
            var logFiles = new List<string>();
            // Option 3 lists the files the header records. A row counts as a log when bit 0x40 of
            // column 0 is set or column 1 is 2; every other row counts as data, the .mdf's own row
            // included. Column 3 is the recorded path.
            foreach (object[] r in Dbcc(cn, d.Mdf, 3))
            {
                int status = Convert.ToInt32(r[0]), type = Convert.ToInt32(r[1]);
                string phys = Convert.ToString(r[3]).Trim();
                if ((status & 0x40) != 0 || type == 2) logFiles.Add(phys);
                else dataFiles.Add(phys);
            }
            // Example: a header listing the .mdf, one .ndf and one .ldf gives two data files and
            // becomes Incomplete. A header with no log row gives 0 logs and goes on.
            if (dataFiles.Count > 1 || logFiles.Count > 1)
            {
                // Only a plain mdf + ldf pair is attached; no guessing which file goes where.
                d.State = DbState.Incomplete;
                d.Message = "базата е от " + dataFiles.Count + " файла с данни и " + logFiles.Count
                          + " дневника — инструментът закача само комплект mdf + ldf";
                return;
            }

            // The log file named in the header, then <name>_log.ldf, then <name>.ldf,
            // all in the folder of the .mdf. The file has to exist and not be attached.
            string dir = Path.GetDirectoryName(d.Mdf), stem = Path.GetFileNameWithoutExtension(d.Mdf);
            var candidates = new List<string>();
            // Only the file name of the recorded log is kept, placed in the .mdf's folder, so a
            // pair moved together from another folder is still found.
            if (logFiles.Count == 1) candidates.Add(Path.Combine(dir, Path.GetFileName(logFiles[0])));
            candidates.Add(Path.Combine(dir, stem + "_log.ldf"));
            candidates.Add(Path.Combine(dir, stem + ".ldf"));
            // Example: Sales.mdf whose header names D:\Old\Sales_Log.LDF tries
            // <dir>\Sales_Log.LDF, then <dir>\Sales_log.ldf, then <dir>\Sales.ldf; the first file
            // that exists wins.
            d.Ldf = candidates.FirstOrDefault(File.Exists);
            if (d.Ldf == null)
            {
                d.State = DbState.Incomplete;
                // The message names the header's log if there was one, otherwise the
                // <name>_log.ldf form.
                d.Message = "липсва дневникът " + (logFiles.Count == 1 ? Path.GetFileName(logFiles[0]) : stem + "_log.ldf")
                          + " — комплектът не е пълен";
                return;
            }
            string otherDb;
            // A log that an attached database already uses is refused, not shared.
            if (info.AttachedFiles.TryGetValue(d.Ldf, out otherDb))
            {
                d.State = DbState.Problem;
                d.Message = "дневникът " + d.LdfName + " е на закачената база „" + otherDb + "“";
                return;
            }
            if ((File.GetAttributes(d.Ldf) & FileAttributes.ReadOnly) != 0)
            {
                d.State = DbState.Problem;
                d.Message = "дневникът е само за четене — махни атрибута";
                return;
            }

            // Upgrades are allowed (the instance converts and says so); a file from a
            // newer instance is not, and the instance would refuse it anyway.
            if (d.Version > info.Version)
            {
                d.State = DbState.TooNew;
                d.Message = "записана от по-нов SQL Server (вътрешна версия " + d.Version
                          + ", този е " + info.Version + ") — не може да се закачи тук";
                return;
            }

            var notes = new List<string>();
            // These notes do not block Ready. The Version > 0 guard skips the upgrade note when
            // the header gave no version, and a version of 0 never counts as too new above.
            if (d.Version > 0 && d.Version < info.Version)
                notes.Add("ще бъде обновена до формата на този сървър (" + d.Version + " → " + info.Version + ") — после не се връща на стария");
            if (!string.IsNullOrEmpty(d.Collation) && !string.Equals(d.Collation, info.Collation, StringComparison.OrdinalIgnoreCase))
                notes.Add("колация " + d.Collation + " (сървърът е " + info.Collation + ")");

            // info.Names holds every attached database name. A clash here gives NameTaken rather
            // than Problem, because renaming in the column clears it.
            if (info.Names.Contains(d.Name))
            {
                d.State = DbState.NameTaken;
                d.Message = "вече има база с име „" + d.Name + "“ — смени името в колоната или махни другата"
                          + (notes.Count > 0 ? "; " + string.Join("; ", notes) : "");
                return;
            }
            d.State = DbState.Ready;
            // An empty message means no notes; the duplicate-name pass in Scan tests Message == ""
            // before joining.
            d.Message = notes.Count > 0 ? string.Join("; ", notes) : "";
        }

        // DBCC CHECKPRIMARYFILE on the instance, every row of the result as an
        // object array. The path in the statement is escaped by doubling quotes.
        private static List<object[]> Dbcc(SqlConnection cn, string path, int option)
        {
            var rows = new List<object[]>();
            // The path goes into an N'' literal with its single quotes doubled, and the int option
            // is appended as digits; NO_INFOMSGS leaves only the result rows.
            using (var c = new SqlCommand("DBCC CHECKPRIMARYFILE (N'" + path.Replace("'", "''") + "', "
                                          + option + ") WITH NO_INFOMSGS", cn))
            {
                // Each call is allowed 120 seconds, longer than the 30-second connect timeout.
                c.CommandTimeout = 120;
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read())
                    {
                        // Rows are copied whole, so callers read columns by position; a NULL stays
                        // DBNull.
                        var row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        // Attaches the mdf + ldf pair under the chosen name. The database owner is
        // then made the server principal with sid 0x01, read off the instance and
        // quoted. If that cannot be done, the owner stays the current login and the
        // instance's own error is reported.
        public static void Attach(string inst, DbCandidate d, Action<string> log)
        {
            // The name is trimmed, so spaces typed around it are not kept; 128 characters is the
            // sysname limit.
            string name = (d.Name ?? "").Trim();
            if (name.Length == 0) throw new Exception("Няма име на базата.");
            if (name.Length > 128) throw new Exception("Името е по-дълго от 128 знака.");
            if (d.Ldf == null) throw new Exception("Няма дневник — комплектът не е пълен.");

            using (SqlConnection cn = Open(inst))
            {
                // The name is checked again on a new connection, as another database may have
                // taken it since the scan; it is passed as a parameter.
                using (var c = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @n", cn))
                {
                    c.Parameters.AddWithValue("@n", name);
                    if (Convert.ToInt32(c.ExecuteScalar()) > 0)
                        throw new Exception("Вече има база с име „" + name + "“.");
                }

                // The name is bracket-quoted by Quote and both paths have their quotes doubled.
                // Only the two files are listed, matching Examine's single mdf + ldf rule.
                string stmt = "CREATE DATABASE " + Quote(name) + " ON (FILENAME = N'" + d.Mdf.Replace("'", "''")
                            + "'), (FILENAME = N'" + d.Ldf.Replace("'", "''") + "') FOR ATTACH";
                log("  " + d.MdfName + " + " + d.LdfName + " → „" + name + "“…");
                try
                {
                    // 1800 seconds allows for the format upgrade that Examine may have noted.
                    using (var c = new SqlCommand(stmt, cn)) { c.CommandTimeout = 1800; c.ExecuteNonQuery(); }
                }
                catch (SqlException ex) { throw new Exception(Friendly(ex)); }

                string owner = null;
                try
                {
                    // The sid 0x01 login is looked up by sid, so its current name is used. This
                    // step runs only after a successful attach. A SqlException here is logged, not
                    // thrown, and owner is reset so the final log line leaves it out.
                    using (var c = new SqlCommand("SELECT name FROM sys.server_principals WHERE sid = 0x01", cn))
                        owner = Convert.ToString(c.ExecuteScalar());
                    // With no such principal, ExecuteScalar gives null, Convert.ToString turns it
                    // into "", and ALTER is skipped.
                    if (!string.IsNullOrEmpty(owner))
                        using (var c = new SqlCommand("ALTER AUTHORIZATION ON DATABASE::" + Quote(name) + " TO " + Quote(owner), cn))
                            c.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    log("  (собственикът остава текущият вход: " + ex.Message.Trim() + ")");
                    owner = null;
                }

                // Reads back the status, format version and compatibility_level; the last is
                // tinyint, so it is read with GetByte.
                using (var c = new SqlCommand(@"SELECT CONVERT(nvarchar(60), DATABASEPROPERTYEX(@n, 'Status')),
       CAST(DATABASEPROPERTYEX(@n, 'Version') AS int), compatibility_level
FROM sys.databases WHERE name = @n", cn))
                {
                    c.Parameters.AddWithValue("@n", name);
                    using (SqlDataReader r = c.ExecuteReader())
                    {
                        if (!r.Read()) throw new Exception("Базата „" + name + "“ не се вижда след закачането.");
                        string status = r.GetString(0);
                        log("  закачена: „" + name + "“ — " + status + ", вътрешна версия " + (r.IsDBNull(1) ? "?" : r.GetInt32(1).ToString()) + ", съвместимост "
                            + r.GetByte(2) + (owner != null ? ", собственик " + owner : ""));
                        // A database that is attached but not ONLINE, for example RECOVERING or
                        // SUSPECT, throws here but stays attached.
                        if (!string.Equals(status, "ONLINE", StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Базата „" + name + "“ е закачена, но е в състояние " + status + ".");
                    }
                }
            }
        }

        /// <summary>
        /// Example: a]b becomes [a]]b].
        /// </summary>
        private static string Quote(string name) { return "[" + name.Replace("]", "]]") + "]"; }

        private static string Friendly(SqlException ex)
        {
            string m = ex.Message.Trim();
            // Known error numbers get an explanation in front of the server's text; any other
            // number gets the text with the number added.
            switch (ex.Number)
            {
                case 5120: case 5123:
                    return "SQL Server няма достъп до файла (грешка " + ex.Number + "): дай права на услугата на SQL върху файловете или виж не е ли отворен от друга програма. " + m;
                case 948: case 1813:
                    return "версията на файла не отговаря на този SQL Server (грешка " + ex.Number + ") — базата е от по-нов сървър или дневникът не е нейният. " + m;
                case 5171: case 5172: case 5173:
                    return "файлът не е валиден файл на SQL Server или дневникът не е от тази база (грешка " + ex.Number + "). " + m;
                case 1802:
                    return "SQL Server не можа да създаде базата (грешка 1802): " + m;
                case 1832:
                    return "дневникът не може да се отвори (грешка 1832): " + m;
                default:
                    return m + " (грешка " + ex.Number + ")";
            }
        }

        // Console verbs, for where there is no GUI.

        public static int ConsoleCheck(string inst)
        {
            // Returns 1 when no instance is registered and 0 otherwise; exceptions from Scan are
            // not caught.
            var locals = LocalInstances();
            if (locals.Count == 0) { Console.WriteLine("на тази машина няма SQL Server"); return 1; }
            // With no instance given, the first entry is used, which is MSSQLSERVER when it is
            // installed.
            inst = inst ?? locals[0];
            Console.WriteLine("инстанции: " + string.Join(", ", locals) + "; гледам " + inst);
            SqlServerInfo info;
            List<DbCandidate> rows = Scan(inst, Console.WriteLine, out info);
            if (rows.Count == 0) Console.WriteLine("  в папката няма .mdf файлове на потребителски бази");
            // The .mdf and .ldf columns are padded to 32 characters and the name to 24; a version
            // of 0 prints as blanks.
            foreach (DbCandidate d in rows)
                Console.WriteLine("  " + d.MdfName.PadRight(32) + " " + (d.LdfName == "" ? "(без дневник)" : d.LdfName).PadRight(32)
                                  + " " + (d.Name ?? "?").PadRight(24) + (d.Version == 0 ? "     " : " v" + d.Version) + "  " + d.StateText
                                  + (d.Message == "" ? "" : " — " + d.Message));
            return 0;
        }

        public static int ConsoleAttach(string inst, string mdfName)
        {
            SqlServerInfo info;
            // Runs a full Scan on each call and matches by file name only, ignoring case; a null
            // inst reaches ServerName as ".".
            DbCandidate d = Scan(inst, Console.WriteLine, out info)
                .FirstOrDefault(x => string.Equals(x.MdfName, mdfName, StringComparison.OrdinalIgnoreCase));
            if (d == null) { Console.WriteLine("няма " + mdfName + " в огледа"); return 1; }
            Console.WriteLine("  " + d.MdfName + ": " + d.StateText + (d.Message == "" ? "" : " — " + d.Message));
            // A NameTaken row is passed on under its header name, since there is no rename step
            // here, so Attach's own name check refuses it while the other database is still
            // attached.
            if (d.State != DbState.Ready && d.State != DbState.NameTaken) { Console.WriteLine("  не се закача"); return 1; }
            // Gives 0 on success and 1 on any exception, after printing its message.
            try { Attach(inst, d, Console.WriteLine); return 0; }
            catch (Exception ex) { Console.WriteLine("  ✗ " + ex.Message); return 1; }
        }
    }
}
