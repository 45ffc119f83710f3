// Stands in for Microsoft SQL Server, for the project's tests and tries: a TDS server on 127.0.0.1 that the
// project's System.Data.SqlClient code talks to unchanged. Each database is a SQLite file in the data folder;
// T-SQL is parsed with ScriptDom and run on SQLite (see Translator.cs). It takes the T-SQL and protocol the
// project sends, no more. Any SQL login is accepted (the password is not checked); an empty login is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>One client connection's state.</summary>
    public class Session
    {
        readonly Engine E;
        public Session(Engine e) { E = e; Spid = Interlocked.Increment(ref spids); }
        static int spids = 50;
        public readonly int Spid;
        public string Database = "master", LoginDatabase = "master", Login = "";
        public readonly Dictionary<string, string> LocalTemps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public long TxId; public int TranCount; public readonly List<UndoEntry> Undo = new List<UndoEntry>();
        public object Identity; public long RowCount; public bool FmtOnly; public TableInfo BulkTarget;

        /// <summary>What sp_reset_connection does for a pooled connection: open transaction rolled back, #tables
        /// dropped, the login's database back.</summary>
        public void Reset()
        {
            if (TxId != 0) E.Rollback(this);
            E.DropTempTables(this, false);
            Database = LoginDatabase; Identity = null; FmtOnly = false; BulkTarget = null;
        }
        public void Close()
        {
            lock (E.Lock)
            {
                if (TxId != 0) E.Rollback(this);
                E.DropTempTables(this, true);
            }
        }
    }

    public class Server : IDisposable
    {
        public const string ServerName = "SQLSTANDIN";
        public const string VersionText = "Microsoft SQL Server 2019 (stand-in over SQLite)";
        public readonly Engine Engine;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool stopping;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        /// <summary>Listens on 127.0.0.1:port (0 = a free port) with its databases in folder.</summary>
        public Server(int port, string folder)
        {
            Engine = new Engine(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (!stopping)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { break; }
                    lock (clients) clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopping = true;
            try { listener.Stop(); } catch { }
            lock (clients) foreach (var c in clients) { try { c.Close(); } catch { } }
            Engine.Dispose();
        }

        // ---------------------------------------------------------------- packets
        class Conn
        {
            public Stream S; public int PacketSize = 4096;
            public byte[] Read(out byte type, out byte status)
            {
                var ms = new MemoryStream(); type = 0; status = 0; bool first = true;
                while (true)
                {
                    var h = Full(8); if (h == null) return null;
                    if (first) { type = h[0]; status = h[1]; first = false; }
                    int len = (h[2] << 8) | h[3];
                    var body = Full(len - 8); if (body == null) return null;
                    ms.Write(body, 0, body.Length);
                    if ((h[1] & 1) != 0) return ms.ToArray();
                }
            }
            byte[] Full(int n)
            {
                var b = new byte[n]; int o = 0;
                while (o < n) { int k = S.Read(b, o, n - o); if (k <= 0) return null; o += k; }
                return b;
            }
            public void Send(byte type, byte[] data)
            {
                int max = PacketSize - 8, o = 0; byte id = 1;
                do
                {
                    int n = Math.Min(max, data.Length - o);
                    var p = new byte[n + 8];
                    p[0] = type; p[1] = (byte)(o + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
                    Buffer.BlockCopy(data, o, p, 8, n);
                    S.Write(p, 0, p.Length); o += n;
                } while (o < data.Length);
                S.Flush();
            }
        }

        void Serve(TcpClient client)
        {
            var c = new Conn { S = client.GetStream() };
            var s = new Session(Engine);
            try
            {
                while (!stopping)
                {
                    var msg = c.Read(out byte type, out byte status);
                    if (msg == null) break;
                    var w = new TdsWriter(Ansi);
                    if ((status & 0x08) != 0 || (status & 0x10) != 0)
                    {
                        string before = s.Database;
                        lock (Engine.Lock) s.Reset();
                        w.EnvChange(18, "", "");
                        if (before != s.Database) w.EnvChange(1, s.Database, before);
                    }
                    switch (type)
                    {
                        case 0x12: c.Send(0x04, PreLogin()); continue;
                        case 0x10: if (!Login(msg, s, w, c)) { c.Send(0x04, w.S.ToArray()); return; } break;
                        case 0x01: SqlBatch(msg, s, w); break;
                        case 0x03: Rpc(msg, s, w); break;
                        case 0x0E: Tm(msg, s, w); break;
                        case 0x07: BulkLoad(msg, s, w); break;
                        case 0x06: w.Done(0xFD, 0x20, -1, 0); break;
                        default: w.Message(true, 40000, 1, 20, "Unsupported TDS message type " + type); break;
                    }
                    c.Send(0x04, w.S.ToArray());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("SqlServer stand-in: " + e); }
            finally
            {
                try { s.Close(); } catch { }
                try { client.Close(); } catch { }
                lock (clients) clients.Remove(client);
            }
        }

        static byte[] PreLogin()
        {
            // VERSION 15.0.2000, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS off.
            var opts = new List<(byte, byte[])> { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }) };
            var ms = new MemoryStream(); int off = opts.Count * 5 + 1;
            foreach (var (t, d) in opts) { ms.WriteByte(t); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)d.Length); off += d.Length; }
            ms.WriteByte(0xFF);
            foreach (var (_, d) in opts) ms.Write(d, 0, d.Length);
            return ms.ToArray();
        }

        bool Login(byte[] m, Session s, TdsWriter w, Conn c)
        {
            var r = new TdsReader(m);
            r.Pos = 8; int packet = r.I32();
            string Str(int at) { r.Pos = at; int off = r.U16(), len = r.U16(); return Encoding.Unicode.GetString(m, off, len * 2); }
            string user = Str(36 + 4), db = Str(36 + 32), lang = Str(36 + 28);
            s.Login = user;
            if (string.IsNullOrEmpty(user))
            {
                w.Message(true, 18456, 1, 14, "Login failed for user ''."); w.Done(0xFD, 2, -1, 0); return false;
            }
            if (string.IsNullOrEmpty(db)) db = "master";
            lock (Engine.Lock)
            {
                if (!Engine.DatabaseExists(db))
                {
                    w.Message(true, 4060, 1, 11, $"Cannot open database \"{db}\" requested by the login. The login failed.");
                    w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.");
                    w.Done(0xFD, 2, -1, 0); return false;
                }
                Engine.Schema(db);
                db = Engine.Databases().FirstOrDefault(d => string.Equals(d, db, StringComparison.OrdinalIgnoreCase)) ?? db;
            }
            s.Database = s.LoginDatabase = db;
            c.PacketSize = packet >= 512 && packet <= 32767 ? packet : 4096;
            w.EnvChange(1, db, "master");
            w.Message(false, 5701, 2, 0, $"Changed database context to '{db}'.");
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.Message(false, 5703, 1, 0, "Changed language setting to us_english.");
            // LOGINACK: SQL interface, TDS 7.4, program name and version 15.0.2000.
            var la = new TdsWriter(Ansi); la.U8(1); la.Raw(new byte[] { 0x74, 0, 0, 4 }); la.BVarChar("Microsoft SQL Server"); la.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
            w.U8(0xAD); w.U16((int)la.S.Length); w.Raw(la.S.ToArray());
            w.EnvChange(4, c.PacketSize.ToString(), "4096");
            w.Done(0xFD, 0, -1, 0);
            return true;
        }

        // ---------------------------------------------------------------- requests
        void SqlBatch(byte[] m, Session s, TdsWriter w)
        {
            var r = new TdsReader(m); r.AllHeaders();
            string sql = Encoding.Unicode.GetString(m, r.Pos, m.Length - r.Pos);
            Run(s, w, false, b => b.Run(sql, x => Write(w, s, x, false)), null);
        }

        /// <summary>Runs a request under the engine's lock; an error goes out as SQL Server's ERROR and DONE tokens.</summary>
        void Run(Session s, TdsWriter w, bool rpc, Action<Batch> body, List<Param> ps)
        {
            Batch b = null;
            lock (Engine.Lock)
            {
                Engine.Current = s;
                try
                {
                    b = new Batch(Engine, s, ps);
                    body(b);
                    if (rpc)
                    {
                        w.U8(0x79); w.I32(b.ReturnStatus); // RETURNSTATUS, then the output parameters, then DONEPROC
                        int ord = 0;
                        foreach (var p in ps ?? new List<Param>())
                        {
                            ord++;
                            if (!p.Output) continue;
                            var bp = b.Params.FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) ?? p;
                            w.U8(0xAC); w.U16(ord - 1); w.BVarChar(p.Name); w.U8(1); w.I32(0); w.U16(0x09); w.TypeInfo(p.Type);
                            if (p.Type.IsLob) w.UsVarChar("");
                            w.Value(p.Type, Values.ToClr(Values.ToStorage(bp.Value), p.Type));
                        }
                        w.Done(0xFE, 0, -1, 0xE0);
                    }
                    else w.Done(0xFD, 0, -1, 0xC1);
                }
                catch (SqlError e)
                {
                    w.Message(true, e.Number, e.State, e.Class, e.Message);
                    if (rpc) { w.U8(0x79); w.I32(e.Number == 2812 ? -6 : -4); }
                    w.Done(rpc ? 0xFE : 0xFD, 0x02, -1, 0xC1);
                }
                catch (Exception e)
                {
                    w.Message(true, 40000, 1, 16, e.Message);
                    w.Done(rpc ? 0xFE : 0xFD, 0x02, -1, 0xC1);
                }
                finally { Engine.Current = null; }
            }
        }

        void Write(TdsWriter w, Session s, StmtResult r, bool rpc)
        {
            foreach (var (n, msg) in r.Infos) w.Message(false, n, 1, n == 0 ? 0 : 10, msg);
            if (r.NewDatabase != null && r.NewDatabase != s.Database)
            {
                w.EnvChange(1, r.NewDatabase, s.Database);
                w.Message(false, 5701, 1, 0, $"Changed database context to '{r.NewDatabase}'.");
                s.Database = r.NewDatabase;
            }
            foreach (var set in r.Sets)
            {
                // An identity column read through an outer join may hold NULL: then it goes out as nullable.
                for (int i = 0; i < set.Cols.Count; i++)
                    if (set.Cols[i].Identity && set.Rows.Any(x => x[i] == null || x[i] is DBNull)) set.Cols[i] = new Col(set.Cols[i].Name, set.Cols[i].Type);
                w.ColMetadata(set.Cols);
                foreach (var row in set.Rows) { w.U8(0xD1); for (int i = 0; i < row.Length; i++) w.Value(set.Cols[i], row[i]); }
                if (r.CurCmd != 0xC1 || set != r.Sets.Last()) w.Done(rpc ? 0xFF : 0xFD, 0x01, set.Rows.Count, 0xC1);
            }
            w.Done(rpc ? 0xFF : 0xFD, 0x01, r.Count, r.CurCmd);
        }

        void Rpc(byte[] m, Session s, TdsWriter w)
        {
            var r = new TdsReader(m); r.AllHeaders();
            int nl = r.U16(); string proc; int procId = 0;
            if (nl == 0xFFFF) { procId = r.U16(); proc = procId == 10 ? "sp_executesql" : procId == 13 ? "sp_prepexec" : "proc#" + procId; }
            else proc = r.UStr(nl);
            r.U16(); // option flags
            var ps = new List<Param>();
            while (!r.Eof && r.B[r.Pos] != 0x80 && r.B[r.Pos] != 0xFF)
            {
                string name = r.BVarChar(); byte st = r.U8(); var t = r.TypeInfo();
                var v = r.Value(t, Ansi);
                ps.Add(new Param { Name = name, Type = t, Value = v, Output = (st & 1) != 0 });
            }
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                string sql = ps.Count > 0 ? Convert.ToString(ps[0].Value) : "";
                var args = ps.Skip(2).ToList();
                Run(s, w, true, b => b.Run(sql, x => Write(w, s, x, true)), args);
            }
            else
            {
                var parts = proc.Split('.');
                Run(s, w, true, b => Write(w, s, b.Procedure(parts.Length >= 3 ? parts[0].Trim('[', ']') : null, parts.Last().Trim('[', ']'), ps), true), ps);
            }
        }

        void Tm(byte[] m, Session s, TdsWriter w)
        {
            var r = new TdsReader(m); r.AllHeaders();
            int req = r.U16();
            lock (Engine.Lock)
            {
                long old = s.TxId;
                switch (req)
                {
                    case 5: // begin
                        Engine.BeginTran(s);
                        w.EnvChangeBytes(8, BitConverter.GetBytes(s.TxId), new byte[0]); break;
                    case 7: // commit
                        Engine.Commit(s);
                        w.EnvChangeBytes(9, new byte[0], BitConverter.GetBytes(old)); break;
                    case 8: // rollback
                        Engine.Rollback(s);
                        w.EnvChangeBytes(10, new byte[0], BitConverter.GetBytes(old)); break;
                    case 9: break; // save point: nothing to keep
                    default:
                        w.Message(true, 8524, 1, 16, "Distributed transactions are not supported by this SQL Server stand-in.");
                        w.Done(0xFD, 2, -1, 0); return;
                }
            }
            w.Done(0xFD, 0, -1, 0);
        }

        /// <summary>SqlBulkCopy's rows: COLMETADATA and ROW tokens for the table named by the INSERT BULK before.</summary>
        void BulkLoad(byte[] m, Session s, TdsWriter w)
        {
            Run(s, w, false, b =>
            {
                var t = s.BulkTarget ?? throw new SqlError(4819, "Cannot bulk load. The bulk data stream was incorrectly specified as sorted or the data violates a uniqueness constraint.");
                var r = new TdsReader(m);
                if (r.U8() != 0x81) throw new SqlError(4804, "While reading current row from host, a premature end-of-message was encountered--an incoming data stream was interrupted when the server expected to see more data.");
                int n = r.U16(); var cols = new List<(string, SqlType)>();
                for (int i = 0; i < n; i++) { r.I32(); r.U16(); var ty = r.TypeInfo(true); cols.Add((r.BVarChar(), ty)); }
                var targets = cols.Select(c => t.Find(c.Item1) ?? throw new SqlError(207, $"Invalid column name '{c.Item1}'.")).ToList();
                if (s.TxId != 0) Engine.EnsureUndo(t);
                string sql = $"INSERT INTO {t.Sql} ({string.Join(", ", targets.Select(c => TableInfo.Q(c.Name)))}) VALUES ({string.Join(", ", targets.Select((c, i) => "@b" + i))})";
                long count = 0; int mark = s.Undo.Count;
                Engine.Exec("SAVEPOINT bulk");
                try
                {
                    while (!r.Eof && r.B[r.Pos] == 0xD1)
                    {
                        r.U8();
                        var ps = new List<System.Data.SQLite.SQLiteParameter>();
                        for (int i = 0; i < cols.Count; i++)
                        {
                            var v = r.Value(cols[i].Item2, Ansi, true);
                            object clr = Values.ToClr(Values.ToStorage(v), targets[i].Type);
                            if (targets[i].Type.IsString && !targets[i].Type.IsLob && targets[i].Type.Length > 0 && clr is string str && str.TrimEnd(' ').Length > targets[i].Type.Length)
                                throw new SqlError(4815, $"Received an invalid column length from the bcp client for colid {i + 1}.", 16, 1);
                            ps.Add(new System.Data.SQLite.SQLiteParameter("@b" + i, Values.ToStorage(clr)));
                        }
                        Engine.Exec(sql, ps); count++;
                    }
                    Engine.Exec("RELEASE bulk");
                }
                catch
                {
                    try { Engine.Exec("ROLLBACK TO bulk"); Engine.Exec("RELEASE bulk"); } catch { }
                    if (s.Undo.Count > mark) s.Undo.RemoveRange(mark, s.Undo.Count - mark);
                    throw;
                }
                s.BulkTarget = null;
                w.Done(0xFD, 0x01, count, 0xF0);
            }, null);
        }
    }
}
