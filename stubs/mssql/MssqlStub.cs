// Stand-in for a SQL Server instance: listens on 127.0.0.1, speaks TDS 7.4 without encryption,
// takes a SQL login, and runs only the statements NorviZo's MssqlConnect sends (database list,
// BACKUP, RESTORE FILELISTONLY / DATABASE, default paths, ALTER DATABASE ... USER).
// Its databases are files in its data folder: <name>.files lists a database's files
// ("type<TAB>logical name<TAB>path"); master, model, msdb and tempdb count as present.
// A .bak it writes holds the database's name and each file's type, logical name, path and bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.Mssql
{
    /// <summary>A SQL Server stand-in on 127.0.0.1; port 0 picks a free port.</summary>
    public sealed class MssqlStub : IDisposable
    {
        private static readonly string[] SystemDbs = { "master", "model", "msdb", "tempdb" };
        private const string BakMagic = "MSSQLSTUBBAK1";
        private const string Name = @"\[((?:[^\]]|\]\])*)\]";
        private const string Str = @"N'((?:[^']|'')*)'";

        private readonly string user, password;
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly object gate = new object();

        public MssqlStub(int port, string dataDir, string user, string password)
        {
            DataDir = Path.GetFullPath(dataDir);
            this.user = user;
            this.password = password;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string DataDir { get; private set; }

        /// <summary>Databases that ALTER DATABASE ... SET SINGLE_USER left in single-user mode.</summary>
        public readonly HashSet<string> SingleUser = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>mono MssqlStub.exe port dataDir user password [database ...]: runs until killed.</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: MssqlStub.exe <port> <dataDir> <user> <password> [database ...]");
                Environment.Exit(2);
            }
            var stub = new MssqlStub(int.Parse(args[0]), args[1], args[2], args[3]);
            stub.Start();
            foreach (var db in args.Skip(4))
                if (!stub.Exists(db)) stub.AddDatabase(db);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + stub.Port + ", data in " + stub.DataDir);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(DataDir);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients) foreach (var c in clients) c.Close();
        }

        /// <summary>Makes user database <paramref name="name"/>: name.mdf and name_log.ldf in the data folder.</summary>
        public void AddDatabase(string name)
        {
            var mdf = Path.Combine(DataDir, name + ".mdf");
            var ldf = Path.Combine(DataDir, name + "_log.ldf");
            File.WriteAllText(mdf, "rows of " + name + ", made " + DateTime.UtcNow.ToString("o"));
            File.WriteAllText(ldf, "log of " + name);
            WriteCatalog(name, new List<DbFile> { new DbFile("D", name, mdf, null), new DbFile("L", name + "_log", ldf, null) });
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var c = listener.AcceptTcpClient();
                    lock (clients) clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                var s = c.GetStream();
                bool loggedIn = false;
                while (true)
                {
                    int type;
                    var msg = TdsWire.Read(s, out type);
                    if (msg == null) break;
                    var w = new TdsWriter();
                    if (type == 0x12) w.Raw(PreloginReply());
                    else if (type == 0x10) loggedIn = Login(msg, w);
                    else if (!loggedIn) break;
                    else if (type == 0x01) Reply(w, false, () => Batch(msg));
                    else if (type == 0x03) Reply(w, true, () => Rpc(msg));
                    else break;
                    TdsWire.Write(s, 0x04, w.ToArray());
                    if (type == 0x10 && !loggedIn) break;
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                c.Close();
                lock (clients) clients.Remove(c);
            }
        }

        /// <summary>Version 15.0.2000; encryption not supported (2), so the login goes in the clear.</summary>
        private static byte[] PreloginReply()
        {
            // Option table: token, BE offset, BE length; the data follows the 0xFF terminator.
            var data = new byte[][] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var w = new TdsWriter();
            int at = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.Raw(new byte[] { (byte)i, (byte)(at >> 8), (byte)at, 0, (byte)data[i].Length });
                at += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (var d in data) w.Raw(d);
            return w.ToArray();
        }

        private bool Login(byte[] msg, TdsWriter w)
        {
            string login = Text(msg, U16(msg, 40), U16(msg, 42) * 2);
            int at = U16(msg, 44), len = U16(msg, 46) * 2;
            var pw = new byte[len];
            for (int i = 0; i < len; i++)
            {
                // The client swapped each byte's nibbles and then XORed it with 0xA5.
                int b = msg[at + i] ^ 0xA5;
                pw[i] = (byte)((b << 4) | (b >> 4));
            }
            if (!string.Equals(login, user, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != password)
            {
                w.Message(0xAA, 18456, 14, "Login failed for user '" + login + "'.");
                w.Done(0xFD, 0x02, 0);
                return false;
            }
            // The initial database named in the login packet is ignored: every session starts in
            // master, where SQL Server would switch to the requested database.
            w.EnvChange(1, "master", "master");
            w.Token(0xE3, t => { t.Byte(7); t.Byte(5); t.Raw(TdsWriter.Collation); t.Byte(0); });
            w.EnvChange(4, "4096", "4096");
            w.Token(0xAD, t => { t.Byte(1); t.Raw(new byte[] { 0x74, 0, 0, 4 }); t.BText("MssqlStub"); t.Raw(new byte[] { 15, 0, 0x07, 0xD0 }); });
            w.Done(0xFD, 0, 0);
            return true;
        }

        /// <summary>Runs one request; errors become ERROR tokens and a DONE with the error bit.</summary>
        private void Reply(TdsWriter w, bool rpc, Func<Request> parse)
        {
            var result = new TdsWriter();
            int status;
            long rows = 0;
            try
            {
                var req = parse();
                lock (gate) rows = Execute(req.Sql, req.Params, result);
                status = rows >= 0 ? 0x10 : 0;
                w.Raw(result.ToArray());
            }
            catch (Exception e)
            {
                var err = e as StubError ?? new StubError(50000, e.Message, null);
                foreach (var m in err.Messages) w.Message(0xAA, m.Key, 16, m.Value);
                status = 0x02;
            }
            if (!rpc)
            {
                w.Done(0xFD, status, Math.Max(rows, 0));
                return;
            }
            w.Done(0xFF, status | 0x01, Math.Max(rows, 0));
            w.Byte(0x79);
            w.Int(status == 0x02 ? 1 : 0);
            w.Done(0xFE, status & 0x02, 0);
        }

        private sealed class Request
        {
            public string Sql;
            public Dictionary<string, string> Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>SQL batch: ALL_HEADERS (its first DWORD is its length), then the text.</summary>
        private static Request Batch(byte[] msg)
        {
            int at = BitConverter.ToInt32(msg, 0);
            return new Request { Sql = Text(msg, at, msg.Length - at) };
        }

        /// <summary>RPC: only sp_executesql (by name or ProcID 10) with NVARCHAR parameters.</summary>
        private static Request Rpc(byte[] msg)
        {
            int at = BitConverter.ToInt32(msg, 0);
            int nameLen = U16(msg, at);
            at += 2;
            string proc;
            if (nameLen == 0xFFFF) { proc = U16(msg, at) == 10 ? "sp_executesql" : "procid " + U16(msg, at); at += 2; }
            else { proc = Text(msg, at, nameLen * 2); at += nameLen * 2; }
            at += 2;
            if (!string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new StubError(2812, "Could not find stored procedure '" + proc + "'.", null);
            var values = new List<KeyValuePair<string, string>>();
            while (at < msg.Length)
            {
                int n = msg[at++];
                string name = Text(msg, at, n * 2);
                at += n * 2 + 1;
                if (msg[at++] != 0xE7)
                    throw new StubError(8016, "The stand-in takes only nvarchar parameters (" + name + ").", null);
                int max = U16(msg, at);
                at += 7;
                string value = null;
                if (max == 0xFFFF)
                {
                    // PLP: total length (all ones = NULL), then chunks ended by a zero length.
                    long total = BitConverter.ToInt64(msg, at);
                    at += 8;
                    if (total != -1)
                    {
                        var sb = new StringBuilder();
                        for (int chunk; (chunk = BitConverter.ToInt32(msg, at)) != 0; at += chunk)
                        {
                            at += 4;
                            sb.Append(Text(msg, at, chunk));
                        }
                        at += 4;
                        value = sb.ToString();
                    }
                }
                else
                {
                    int len = U16(msg, at);
                    at += 2;
                    if (len != 0xFFFF) { value = Text(msg, at, len); at += len; }
                }
                values.Add(new KeyValuePair<string, string>(name, value));
            }
            var req = new Request { Sql = values.Count > 0 ? values[0].Value : "" };
            foreach (var v in values.Skip(2)) req.Params[v.Key] = v.Value;
            return req;
        }

        /// <summary>Answers one statement; returns its row count, or -1 when it returns no rows.</summary>
        private long Execute(string sql, Dictionary<string, string> prms, TdsWriter w)
        {
            Match m;
            if (Is(sql, @"SELECT @@VERSION", out m))
            {
                var ver = "SQL Server stand-in (MssqlStub) 15.0.2000, TDS 7.4\n\tdata folder " + DataDir +
                          ", " + Databases().Count + " databases";
                w.Result(new[] { "" }, new[] { new object[] { ver } });
                return 1;
            }
            if (Is(sql, @"SELECT name FROM sys\.databases WHERE state = 0 ORDER BY name", out m))
            {
                var names = Databases();
                w.Result(new[] { "name" }, names.Select(n => new object[] { n }).ToArray());
                return names.Count;
            }
            if (Is(sql, @"SELECT COUNT\(1\) FROM sys\.databases WHERE name = @n", out m))
            {
                string n;
                if (!prms.TryGetValue("@n", out n)) throw new StubError(137, "Must declare the scalar variable \"@n\".", null);
                w.Result(new[] { "" }, new[] { new object[] { Exists(n) ? 1 : 0 } });
                return 1;
            }
            if (Is(sql, @"SELECT CONVERT\(nvarchar\(260\), SERVERPROPERTY\('InstanceDefaultDataPath'\)\), " +
                        @"CONVERT\(nvarchar\(260\), SERVERPROPERTY\('InstanceDefaultLogPath'\)\)", out m))
            {
                // Both default paths are the data folder, whereas SQL Server can keep separate
                // data and log defaults.
                w.Result(new[] { "", "" }, new[] { new object[] { DataDir, DataDir } });
                return 1;
            }
            if (Is(sql, @"SELECT TOP 1 physical_name FROM master\.sys\.master_files WHERE database_id = 1 AND type = 0", out m))
            {
                w.Result(new[] { "physical_name" }, new[] { new object[] { Path.Combine(DataDir, "master.mdf") } });
                return 1;
            }
            if (Is(sql, "BACKUP DATABASE " + Name + " TO DISK = " + Str + " WITH INIT, COPY_ONLY", out m))
            {
                Backup(Unname(m.Groups[1].Value), Unquote(m.Groups[2].Value));
                return -1;
            }
            if (Is(sql, "RESTORE FILELISTONLY FROM DISK = " + Str, out m))
            {
                var files = ReadBak(Unquote(m.Groups[1].Value), "RESTORE FILELIST", out _);
                // Only these three columns come back, where SQL Server's RESTORE FILELISTONLY
                // returns many more, such as FileId and Size; Type is the letter kept in the
                // catalog file (D or L).
                w.Result(new[] { "LogicalName", "PhysicalName", "Type" },
                    files.Select(f => new object[] { f.Logical, f.Physical, f.Type }).ToArray());
                return files.Count;
            }
            if (Is(sql, "ALTER DATABASE " + Name + " SET (SINGLE_USER WITH ROLLBACK IMMEDIATE|MULTI_USER)", out m))
            {
                var db = Unname(m.Groups[1].Value);
                if (!Exists(db))
                    throw new StubError(5011, "User does not have permission to alter database '" + db +
                        "', the database does not exist, or the database is not in a state that allows access checks.", "ALTER DATABASE");
                // The mode is only recorded in SingleUser: other sessions are neither cut off nor
                // refused, unlike SQL Server, where SINGLE_USER WITH ROLLBACK IMMEDIATE ends other
                // connections and then admits just one.
                if (m.Groups[2].Value.Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase)) SingleUser.Remove(db); else SingleUser.Add(db);
                return -1;
            }
            if (Is(sql, "RESTORE DATABASE " + Name + " FROM DISK = " + Str + " WITH (REPLACE, )?RECOVERY((?:, MOVE " + Str + " TO " + Str + ")*)", out m))
            {
                var moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match mv in Regex.Matches(m.Groups[4].Value, "MOVE " + Str + " TO " + Str))
                    moves[Unquote(mv.Groups[1].Value)] = Unquote(mv.Groups[2].Value);
                Restore(Unname(m.Groups[1].Value), Unquote(m.Groups[2].Value), m.Groups[3].Success, moves);
                return -1;
            }
            throw new StubError(102, "Incorrect syntax: the SQL Server stand-in does not run this statement: " + sql, null);
        }

        private void Backup(string db, string bakPath)
        {
            const string label = "BACKUP DATABASE";
            // SQL Server can back up master, model and msdb (only tempdb is refused); here every
            // system database is refused with 3147, since none of them has a catalog file.
            if (IsSystem(db))
                throw new StubError(3147, "The stand-in keeps no files for system database '" + db + "'.", label);
            var catalog = Catalog(db);
            if (catalog == null)
                throw new StubError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.", label);
            var files = ReadCatalog(catalog);
            try
            {
                using (var bw = new BinaryWriter(File.Create(bakPath), Encoding.UTF8))
                {
                    bw.Write(Encoding.ASCII.GetBytes(BakMagic));
                    bw.Write(Path.GetFileNameWithoutExtension(catalog));
                    bw.Write(files.Count);
                    foreach (var f in files)
                    {
                        var data = File.ReadAllBytes(f.Physical);
                        bw.Write(f.Type); bw.Write(f.Logical); bw.Write(f.Physical);
                        bw.Write(data.Length); bw.Write(data);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new StubError(3201, "Cannot open backup device '" + bakPath + "'. Operating system error: " + e.Message, label);
            }
        }

        /// <summary>The files a .bak holds, with their bytes; a missing or malformed file is refused.</summary>
        private static List<DbFile> ReadBak(string bakPath, string label, out string db)
        {
            if (!File.Exists(bakPath))
                throw new StubError(3201, "Cannot open backup device '" + bakPath +
                    "'. Operating system error 2(The system cannot find the file specified.).", label);
            try
            {
                using (var br = new BinaryReader(File.OpenRead(bakPath), Encoding.UTF8))
                {
                    if (Encoding.ASCII.GetString(br.ReadBytes(BakMagic.Length)) != BakMagic) throw new InvalidDataException();
                    db = br.ReadString();
                    var files = new List<DbFile>();
                    for (int i = br.ReadInt32(); i > 0; i--)
                        files.Add(new DbFile(br.ReadString(), br.ReadString(), br.ReadString(), br.ReadBytes(br.ReadInt32())));
                    return files;
                }
            }
            catch (Exception e) when (!(e is StubError))
            {
                throw new StubError(3241, "The media family on device '" + bakPath +
                    "' is incorrectly formed. SQL Server cannot process this media family.", label);
            }
        }

        private void Restore(string target, string bakPath, bool replace, Dictionary<string, string> moves)
        {
            const string label = "RESTORE DATABASE";
            string source;
            var files = ReadBak(bakPath, label, out source);
            // Any system database as target is refused with 3101, whatever its mode, whereas SQL
            // Server can restore master once the instance runs in single-user mode.
            if (IsSystem(target))
                throw new StubError(3101, "Exclusive access could not be obtained because the database is in use.", label);
            var old = Catalog(target);
            if (old != null && !replace)
            {
                if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                    throw new StubError(3159, "The tail of the log for the database \"" + target + "\" has not been backed up. " +
                        "Use the WITH REPLACE or WITH STOPAT clause of the RESTORE statement to just overwrite the contents of the log.", label);
                throw new StubError(3154, "The backup set holds a backup of a database other than the existing '" + target + "' database.", label);
            }
            foreach (var logical in moves.Keys)
                if (!files.Any(f => string.Equals(f.Logical, logical, StringComparison.OrdinalIgnoreCase)))
                    throw new StubError(3234, "Logical file '" + logical + "' is not part of database '" + target +
                        "'. Use RESTORE FILELISTONLY to list the logical file names.", label);
            var made = new List<DbFile>();
            foreach (var f in files)
            {
                string to;
                if (!moves.TryGetValue(f.Logical, out to)) to = f.Physical;
                // Files are written over whatever is at the target path, even a file listed for
                // another database; SQL Server refuses to restore over a file that another
                // database uses.
                File.WriteAllBytes(to, f.Data);
                made.Add(new DbFile(f.Type, f.Logical, to, null));
            }
            // A restore that fails while writing leaves the old database listed.
            if (old != null)
            {
                foreach (var f in ReadCatalog(old))
                    if (!made.Any(n => n.Physical == f.Physical)) File.Delete(f.Physical);
                File.Delete(old);
            }
            WriteCatalog(target, made);
        }

        private List<string> Databases()
        {
            var names = SystemDbs.Concat(Directory.GetFiles(DataDir, "*.files").Select(Path.GetFileNameWithoutExtension)).ToList();
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private bool Exists(string db) { return IsSystem(db) || Catalog(db) != null; }

        private static bool IsSystem(string db) { return SystemDbs.Contains(db ?? "", StringComparer.OrdinalIgnoreCase); }

        /// <summary>The list file of a user database, names compared ignoring case; null when there is none.</summary>
        private string Catalog(string db)
        {
            return Directory.GetFiles(DataDir, "*.files").FirstOrDefault(
                p => string.Equals(Path.GetFileNameWithoutExtension(p), db, StringComparison.OrdinalIgnoreCase));
        }

        private static List<DbFile> ReadCatalog(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split('\t'))
                .Select(p => new DbFile(p[0], p[1], p[2], null)).ToList();
        }

        private void WriteCatalog(string db, List<DbFile> files)
        {
            File.WriteAllLines(Path.Combine(DataDir, db + ".files"), files.Select(f => f.Type + "\t" + f.Logical + "\t" + f.Physical));
        }

        private static bool Is(string sql, string pattern, out Match m)
        {
            // Only statements whose whole text fits one of these anchored patterns run (case
            // ignored, outer whitespace trimmed); any other wording, even of an equivalent query,
            // ends in error 102, unlike SQL Server, which parses any T-SQL.
            m = Regex.Match((sql ?? "").Trim(), "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success;
        }

        /// <summary>Undoes the doubling of ] in [names].</summary>
        private static string Unname(string s) { return s.Replace("]]", "]"); }

        /// <summary>Undoes the doubling of ' in N'strings'.</summary>
        private static string Unquote(string s) { return s.Replace("''", "'"); }

        private static int U16(byte[] b, int at) { return b[at] | (b[at + 1] << 8); }

        private static string Text(byte[] b, int at, int bytes) { return Encoding.Unicode.GetString(b, at, bytes); }

        private sealed class DbFile
        {
            public DbFile(string type, string logical, string physical, byte[] data)
            {
                Type = type; Logical = logical; Physical = physical; Data = data;
            }

            public string Type, Logical, Physical;
            public byte[] Data;
        }

        /// <summary>One or more server messages; with a label, SQL Server's "... is terminating abnormally." (3013) follows.</summary>
        private sealed class StubError : Exception
        {
            public StubError(int number, string text, string label) : base(text)
            {
                Messages.Add(new KeyValuePair<int, string>(number, text));
                if (label != null) Messages.Add(new KeyValuePair<int, string>(3013, label + " is terminating abnormally."));
            }

            public readonly List<KeyValuePair<int, string>> Messages = new List<KeyValuePair<int, string>>();
        }
    }
}
