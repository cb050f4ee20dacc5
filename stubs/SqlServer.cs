// Заместител на SQL Server (на Linux го няма): TDS на 127.0.0.1:1433 за инстанцията по
// подразбиране, записана в регистъра (на Mono) там, където SqlAttach.LocalInstances я търси.
// Отговаря на prelogin и Login7 (SSPI токенът на клиента се приема какъвто е) и изпълнява точно
// изразите от src/SqlAttach.cs — като пакет или като sp_executesql. Отговорите се смятат от
// папката с данни <var>/sql/data и собствения каталог <var>/sql/catalog.txt; DBCC CHECKPRIMARYFILE
// чете собствения формат на заглавката на примерните файлове в stubs/sql (ред „PREP-STUB-MDF“,
// после ключ=стойност). Отказите са TDS грешки с номерата на SQL Server.
// Пуска се: mono SqlServer.exe <stubs> <var>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

static class SqlServer
{
    const int Version = 957;                     // вътрешната версия на базите на SQL Server 2022
    const string Product = "16.0.1000.6", Collation = "Cyrillic_General_CI_AS";
    static readonly Dictionary<int, string> Collations = new Dictionary<int, string> { { 53256, "Cyrillic_General_CI_AS" }, { 53252, "SQL_Latin1_General_CP1_CI_AS" } };
    static string Data, Catalog;
    static readonly object Lock = new object();

    sealed class Db { public string Name, Mdf, Ldf, Owner; public int Id, Version, Compat; }
    sealed class SqlError : Exception { public readonly int Number; public SqlError(int n, string m) : base(m) { Number = n; } }
    sealed class Result { public string[] Names; public byte[] Types; public List<object[]> Rows = new List<object[]>(); }

    static void Main(string[] args)
    {
        string var = Path.Combine(args[1], "sql");
        Data = Path.Combine(var, "data");
        Catalog = Path.Combine(var, "catalog.txt");
        if (!File.Exists(Catalog))
        {
            // Първи старт: примерните файлове в папката с данни; master и „Склад“ са закачени.
            Directory.CreateDirectory(Data);
            foreach (var f in Directory.GetFiles(Path.Combine(args[0], "sql")))
                File.Copy(f, Path.Combine(Data, Path.GetFileName(f)), true);
            File.SetAttributes(Path.Combine(Data, "Zaklyuchena.mdf"), FileAttributes.ReadOnly);
            Save(new List<Db>
            {
                new Db { Id = 1, Name = "master", Mdf = Path.Combine(Data, "master.mdf"), Ldf = Path.Combine(Data, "mastlog.ldf"), Owner = "sa", Version = Version, Compat = 160 },
                new Db { Id = 5, Name = "Склад", Mdf = Path.Combine(Data, "Sklad.mdf"), Ldf = Path.Combine(Data, "Sklad_log.ldf"), Owner = "sa", Version = Version, Compat = 160 },
            });
        }
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            k.SetValue("MSSQLSERVER", "MSSQL16.MSSQLSERVER");
        var l = new TcpListener(IPAddress.Loopback, 1433);
        l.Start();
        Console.WriteLine("SQL Server-заместителят слуша на 127.0.0.1:1433, данни в " + Data);
        while (true)
        {
            var c = l.AcceptTcpClient();
            new Thread(() => { try { using (c) Serve(c.GetStream()); } catch (Exception e) { Console.WriteLine("връзката прекъсна: " + e.Message); } }) { IsBackground = true }.Start();
        }
    }

    // ------------------------------------------------------------ каталог

    static List<Db> Load()
    {
        return File.ReadAllLines(Catalog, Encoding.UTF8).Where(x => x.Length > 0).Select(x => x.Split('\t')).Select(p => new Db
        { Id = int.Parse(p[0]), Name = p[1], Mdf = p[2], Ldf = p[3], Owner = p[4], Version = int.Parse(p[5]), Compat = int.Parse(p[6]) }).ToList();
    }

    static void Save(List<Db> dbs)
    {
        File.WriteAllLines(Catalog, dbs.Select(d => string.Join("\t", d.Id, d.Name, d.Mdf, d.Ldf, d.Owner, d.Version, d.Compat)), Encoding.UTF8);
    }

    /// <summary>The stand-in's own header: "PREP-STUB-MDF" or "PREP-STUB-LDF", then key=value lines.</summary>
    static Dictionary<string, string> Header(string path, string kind)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path, Encoding.UTF8); }
        catch (Exception e) { throw new SqlError(5120, "Unable to open the physical file \"" + path + "\". Operating system error 2: \"" + e.Message + "\"."); }
        if (lines.Length == 0 || lines[0] != kind)
            throw new SqlError(kind.EndsWith("MDF") ? 5172 : 5173, kind.EndsWith("MDF")
                ? "The header for file '" + path + "' is not a valid database file header."
                : "One or more files do not match the primary file of the database. The log file '" + path + "' is not valid.");
        return lines.Skip(1).Where(x => x.Contains("=")).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
    }

    // ------------------------------------------------------------ изразите от SqlAttach.cs

    static Result Run(string sql, Dictionary<string, object> p)
    {
        string s = Regex.Replace(sql, @"\s+", " ").Trim();
        Console.WriteLine(DateTime.Now.ToString("s") + " " + s);
        Match m;
        lock (Lock)
        {
            var dbs = Load();
            if (s.Contains("SERVERPROPERTY('InstanceDefaultDataPath')"))
                return Rows(new[] { "", "", "", "", "" }, new byte[] { S, I, S, S, S }, new object[] { Data, Version, Collation, Product, dbs[0].Mdf });
            if (s.Contains("FROM sys.master_files f JOIN sys.databases d"))
                return Rows(new[] { "name", "database_id", "physical_name" }, new byte[] { S, I, S },
                    dbs.SelectMany(d => new[] { new object[] { d.Name, d.Id, d.Mdf }, new object[] { d.Name, d.Id, d.Ldf } }).ToArray());
            if (s.Contains("COLLATIONPROPERTYFROMID(@id, 'Name')"))
            {
                string n;
                return Rows(new[] { "" }, new byte[] { S }, new object[] { Collations.TryGetValue(Convert.ToInt32(p["@id"]), out n) ? n : null });
            }
            if ((m = Regex.Match(s, @"^DBCC CHECKPRIMARYFILE \(N'((?:[^']|'')*)', (\d)\) WITH NO_INFOMSGS$")).Success)
                return Dbcc(m.Groups[1].Value.Replace("''", "'"), int.Parse(m.Groups[2].Value));
            if (s == "SELECT COUNT(*) FROM sys.databases WHERE name = @n")
                return Rows(new[] { "" }, new byte[] { I }, new object[] { dbs.Count(d => Same(d.Name, p["@n"])) });
            if ((m = Regex.Match(s, @"^CREATE DATABASE \[((?:[^\]]|\]\])+)\] ON \(FILENAME = N'((?:[^']|'')*)'\), \(FILENAME = N'((?:[^']|'')*)'\) FOR ATTACH$")).Success)
            {
                Attach(dbs, m.Groups[1].Value.Replace("]]", "]"), m.Groups[2].Value.Replace("''", "'"), m.Groups[3].Value.Replace("''", "'"));
                return new Result();
            }
            if (s == "SELECT name FROM sys.server_principals WHERE sid = 0x01")
                return Rows(new[] { "name" }, new byte[] { S }, new object[] { "sa" });
            if ((m = Regex.Match(s, @"^ALTER AUTHORIZATION ON DATABASE::\[((?:[^\]]|\]\])+)\] TO \[((?:[^\]]|\]\])+)\]$")).Success)
            {
                var d = dbs.FirstOrDefault(x => Same(x.Name, m.Groups[1].Value.Replace("]]", "]")));
                if (d == null) throw new SqlError(15151, "Cannot find the database '" + m.Groups[1].Value + "', because it does not exist or you do not have permission.");
                // Only the principal sa exists in this stub, so any other login name gives error
                // 15151, while SQL Server would accept any existing principal.
                if (m.Groups[2].Value != "sa") throw new SqlError(15151, "Cannot find the principal '" + m.Groups[2].Value + "', because it does not exist or you do not have permission.");
                d.Owner = "sa";
                Save(dbs);
                return new Result();
            }
            if (s.StartsWith("SELECT CONVERT(nvarchar(60), DATABASEPROPERTYEX(@n, 'Status'))"))
                return Rows(new[] { "", "", "compatibility_level" }, new byte[] { S, I, T },
                    dbs.Where(d => Same(d.Name, p["@n"])).Select(d => new object[] { "ONLINE", d.Version, d.Compat }).ToArray());
        }
        // Any statement outside the matched set gives error 102 here, whereas SQL Server would
        // parse and run it.
        throw new SqlError(102, "Incorrect syntax near '" + s.Split(' ')[0] + "'. (заместителят знае само изразите на SqlAttach)");
    }

    static bool Same(string a, object b) { return string.Equals(a, Convert.ToString(b), StringComparison.OrdinalIgnoreCase); }

    static Result Dbcc(string path, int option)
    {
        // This reads the text header with its PREP-STUB-MDF line, where SQL Server's DBCC
        // CHECKPRIMARYFILE reads the file header pages of a real primary data file.
        var h = Header(path, "PREP-STUB-MDF");
        if (option == 0) return Rows(new[] { "IsMDF" }, new byte[] { I }, new object[] { 1 });
        if (option == 2)
            return Rows(new[] { "property", "value" }, new byte[] { S, S },
                new object[] { "Database name", h["name"] }, new object[] { "Database version", h["version"] }, new object[] { "Collation", h["collation"] });
        if (option == 3)
            return Rows(new[] { "status", "fileid", "name", "filename" }, new byte[] { I, I, S, S },
                h["files"].Split(';').Select((f, i) => new object[] { i == 0 ? 2 : 0x42, i + 1, Path.GetFileNameWithoutExtension(f), f }).ToArray());
        throw new SqlError(2560, "Parameter 2 is incorrect for this DBCC statement.");
    }

    static void Attach(List<Db> dbs, string name, string mdf, string ldf)
    {
        if (dbs.Any(d => Same(d.Name, name))) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
        var used = dbs.FirstOrDefault(d => Same(d.Mdf, mdf) || Same(d.Ldf, mdf) || Same(d.Mdf, ldf) || Same(d.Ldf, ldf));
        if (used != null) throw new SqlError(5120, "Unable to open the physical file. Operating system error 32: \"The process cannot access the file because it is being used by another process.\" (" + used.Name + ")");
        var h = Header(mdf, "PREP-STUB-MDF");
        var lh = Header(ldf, "PREP-STUB-LDF");
        int v = int.Parse(h["version"]);
        if (v > Version) throw new SqlError(948, "The database '" + name + "' cannot be opened because it is version " + v + ". This server supports version " + Version + " and earlier. A downgrade path is not supported.");
        if (lh["name"] != h["name"]) throw new SqlError(5173, "One or more files do not match the primary file of the database. If you are attempting to attach a database, retry the operation with the correct files.");
        if ((File.GetAttributes(mdf) & FileAttributes.ReadOnly) != 0) throw new SqlError(5120, "Unable to open the physical file \"" + mdf + "\". Operating system error 5: \"Access is denied.\"");
        dbs.Add(new Db { Id = Math.Max(4, dbs.Max(d => d.Id)) + 1, Name = name, Mdf = mdf, Ldf = ldf, Owner = "", Version = Version, Compat = v >= 957 ? 160 : v >= 904 ? 150 : 140 });
        Save(dbs);
    }

    // ------------------------------------------------------------ TDS

    const byte S = 0xE7, I = 0x26, T = 0x01;     // NVARCHAR, INTN(4); T е INTN(1) — tinyint
    static readonly byte[] Coll = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static Result Rows(string[] names, byte[] types, params object[][] rows)
    {
        var r = new Result { Names = names, Types = types };
        r.Rows.AddRange(rows);
        return r;
    }

    static void Serve(NetworkStream ns)
    {
        while (true)
        {
            int type;
            byte[] msg = ReadMessage(ns, out type);
            if (msg == null) return;
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            if (type == 0x12) Prelogin(w);
            else if (type == 0x10) Login(w);
            else if (type == 0x06) Done(w, 0xFD, 0x20, 0);
            else
            {
                try
                {
                    var p = new Dictionary<string, object>();
                    string sql = type == 0x01 ? Encoding.Unicode.GetString(msg, SkipHeaders(msg), msg.Length - SkipHeaders(msg)) : Rpc(msg, p);
                    Write(w, Run(sql, p), type == 0x03);
                }
                catch (SqlError e) { Error(w, e.Number, e.Message); Done(w, type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02, 0); }
            }
            Send(ns, o.ToArray());
        }
    }

    static byte[] ReadMessage(NetworkStream ns, out int type)
    {
        var body = new MemoryStream();
        type = 0;
        while (true)
        {
            var h = new byte[8];
            if (!Fill(ns, h)) return null;
            type = h[0];
            var b = new byte[((h[2] << 8) | h[3]) - 8];
            if (!Fill(ns, b)) return null;
            body.Write(b, 0, b.Length);
            if ((h[1] & 1) != 0) return body.ToArray();
        }
    }

    static bool Fill(NetworkStream ns, byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = ns.Read(b, n, b.Length - n)) <= 0) return false;
        return true;
    }

    static void Send(NetworkStream ns, byte[] data)
    {
        // по пакети от 4096 байта, последният с EOM
        byte id = 1;
        int at = 0;
        do
        {
            int n = Math.Min(4096 - 8, data.Length - at);
            // Every packet header carries the fixed SPID 51, where SQL Server puts the session's
            // own id.
            var h = new byte[] { 0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 };
            ns.Write(h, 0, 8);
            ns.Write(data, at, n);
            at += n;
        } while (at < data.Length);
    }

    /// <summary>
    /// The client's prelogin options are ignored and ENCRYPTION is always answered with 2 (not
    /// supported), so nothing is ever encrypted. SQL Server can encrypt at least the login.
    /// </summary>
    static void Prelogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (2 — не се поддържа), INSTOPT, THREADID, MARS, край
        byte[][] opts = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 51 }, new byte[] { 0 } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            w.Write((byte)i); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write((byte)opts[i].Length);
            off += opts[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var x in opts) w.Write(x);
    }

    /// <summary>
    /// The Login7 message is never read, so any user name, password or SSPI token is accepted. SQL
    /// Server checks the credentials before sending LOGINACK.
    /// </summary>
    static void Login(BinaryWriter w)
    {
        EnvChange(w, 1, "master", "master");
        var coll = new MemoryStream();
        coll.WriteByte(7); coll.WriteByte(5); coll.Write(Coll, 0, 5); coll.WriteByte(0);
        w.Write((byte)0xE3); w.Write((ushort)coll.Length); w.Write(coll.ToArray());
        EnvChange(w, 4, "4096", "4096");
        // LOGINACK: интерфейс SQL, TDS 7.4, име и версия на програмата
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 });
        w.Write((byte)(name.Length / 2)); w.Write(name);
        w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        Done(w, 0xFD, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte type, string nv, string old)
    {
        var a = Encoding.Unicode.GetBytes(nv); var b = Encoding.Unicode.GetBytes(old);
        w.Write((byte)0xE3); w.Write((ushort)(3 + a.Length + b.Length));
        w.Write(type); w.Write((byte)nv.Length); w.Write(a); w.Write((byte)old.Length); w.Write(b);
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(count);
    }

    static void Error(BinaryWriter w, int number, string text)
    {
        var t = Encoding.Unicode.GetBytes(text); var srv = Encoding.Unicode.GetBytes(Environment.MachineName);
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + t.Length + 1 + srv.Length + 1 + 4));
        // Every error is sent with state 1 and severity 16, whatever its number, unlike SQL
        // Server, which sets both for each error.
        w.Write(number); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)text.Length); w.Write(t);
        w.Write((byte)(srv.Length / 2)); w.Write(srv); w.Write((byte)0); w.Write(1);
    }

    static void Write(BinaryWriter w, Result r, bool rpc)
    {
        if (r.Names != null)
        {
            w.Write((byte)0x81); w.Write((ushort)r.Names.Length);
            for (int i = 0; i < r.Names.Length; i++)
            {
                w.Write(0); w.Write((ushort)1);
                if (r.Types[i] == S) { w.Write((byte)S); w.Write((ushort)8000); w.Write(Coll); }
                else { w.Write(I); w.Write((byte)(r.Types[i] == I ? 4 : 1)); }
                w.Write((byte)r.Names[i].Length); w.Write(Encoding.Unicode.GetBytes(r.Names[i]));
            }
            foreach (var row in r.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (r.Types[i] == S)
                    {
                        if (row[i] == null) { w.Write((ushort)0xFFFF); continue; }
                        var b = Encoding.Unicode.GetBytes(Convert.ToString(row[i])); w.Write((ushort)b.Length); w.Write(b);
                    }
                    else if (r.Types[i] == I) { w.Write((byte)4); w.Write(Convert.ToInt32(row[i])); }
                    else { w.Write((byte)1); w.Write(Convert.ToByte(row[i])); }
                }
            }
        }
        ushort count = (ushort)(r.Names != null ? 0x10 : 0);
        if (!rpc) { Done(w, 0xFD, count, r.Rows.Count); return; }
        Done(w, 0xFF, (ushort)(count | 1), r.Rows.Count);
        w.Write((byte)0x79); w.Write(0);
        Done(w, 0xFE, 0, 0);
    }

    /// <summary>ALL_HEADERS at the start of a batch or RPC: its own total length first.</summary>
    static int SkipHeaders(byte[] m) { return BitConverter.ToInt32(m, 0); }

    /// <summary>sp_executesql (id 10): the statement, the declarations, then the parameters by name.</summary>
    static string Rpc(byte[] m, Dictionary<string, object> p)
    {
        var r = new BinaryReader(new MemoryStream(m, SkipHeaders(m), m.Length - SkipHeaders(m)));
        int len = r.ReadUInt16();
        string proc = len == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(len * 2));
        // Only sp_executesql, by id 10 or by name, is accepted; any other procedure gives error
        // 2812.
        if (proc != "10" && proc != "sp_executesql") throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
        r.ReadUInt16();
        var values = new List<KeyValuePair<string, object>>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add(new KeyValuePair<string, object>(name, Value(r)));
        }
        for (int i = 2; i < values.Count; i++) p[values[i].Key] = values[i].Value;
        return Convert.ToString(values[0].Value);
    }

    static object Value(BinaryReader r)
    {
        byte t = r.ReadByte();
        if (t == 0xE7 || t == 0xEF || t == 0xA7)
        {
            int max = r.ReadUInt16(); r.ReadBytes(5);
            var enc = t == 0xA7 ? Encoding.GetEncoding(1252) : Encoding.Unicode;
            if (max != 0xFFFF) { int n = r.ReadUInt16(); return n == 0xFFFF ? null : enc.GetString(r.ReadBytes(n)); }
            // PLP: обща дължина, после парчета с дължина, до 0
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var b = new MemoryStream();
            for (uint n; (n = r.ReadUInt32()) != 0; ) b.Write(r.ReadBytes((int)n), 0, (int)n);
            return enc.GetString(b.ToArray());
        }
        if (t == 0x26 || t == 0x6E || t == 0x68)
        {
            r.ReadByte();
            int n = r.ReadByte();
            return n == 0 ? null : n == 1 ? r.ReadByte() : n == 2 ? r.ReadInt16() : n == 4 ? (object)r.ReadInt32() : r.ReadInt64();
        }
        if (t == 0x38) return r.ReadInt32();
        // Only character, integer and int parameter types are read; any other type gives error
        // 8016, though SQL Server accepts every TDS parameter type.
        throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + t.ToString("X2") + ".");
    }
}
