/*
 * Imitates a SQL Server instance on top of SQLite. Tables and views keep their SQL Server column
 * types in side tables. Catalog views are built as temporary tables on demand. Transactions are
 * rolled back by replaying an undo log that triggers fill.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class Col
    {
        public string Name; public SqlType Type; public bool Identity; public bool Nullable = true;
        public Col(string name, SqlType type, bool identity = false) { Name = name; Type = type; Identity = identity; }
    }

    /// <summary>A table or view of one database, with the SQL Server types of its columns.</summary>
    public class TableInfo
    {
        public string Db, Name, Schema; public List<Col> Cols; public bool IsView, IsCatalog;
        public string Sql => Schema == "temp" ? Q(Name) : Q(Schema) + "." + Q(Name);
        public Col Identity => Cols.FirstOrDefault(c => c.Identity);
        public Col Find(string n) => Cols.FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));
        public static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>One result set of a statement: columns and rows (CLR values of the columns' types).</summary>
    public class ResultSet { public List<Col> Cols = new List<Col>(); public List<object[]> Rows = new List<object[]>(); }

    /// <summary>What a statement gave back: result sets, a row count, messages.</summary>
    public class StmtResult
    {
        public List<ResultSet> Sets = new List<ResultSet>(); public long Count = -1; public int CurCmd = 0xC1;
        public List<(int, string)> Infos = new List<(int, string)>(); public string NewDatabase;
    }

    public class Param { public string Name; public SqlType Type; public object Value; public bool Output; }

    /// <summary>The storage: one SQLite connection for the whole server, each SQL Server database an attached file
    /// (tempdb in memory). SQLite attaches at most ten at once: a user database is attached while a statement or an
    /// open transaction names it and detached when room is needed for another. Statements run one at a time; a
    /// transaction keeps an undo log, so other connections read its rows at once (as NOLOCK does) and a rollback puts
    /// the rows back.</summary>
    public class Engine : IDisposable
    {
        public readonly string Folder;
        public readonly object Lock = new object();
        readonly SQLiteConnection db;
        readonly Dictionary<string, string> attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> schema alias
        readonly Dictionary<string, TableInfo> tableCache = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> undoTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string[]> undoCols = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Session> GlobalTempOwners = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tables whose schema an open transaction changed (created, dropped, altered): SQL Server holds a
        /// schema lock on them until it ends. Another session touching one gets the lock-timeout error at once
        /// instead of waiting.</summary>
        readonly Dictionary<string, Session> schemaLocks = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);
        static string LockKey(string schema, string name) => schema + "." + name;
        public void CheckSchemaLock(string schema, string name, Session s)
        {
            if (schemaLocks.TryGetValue(LockKey(schema, name), out var owner) && owner != s && owner.TxId != 0)
                throw new SqlError(1222, "Lock request time out period exceeded.", 16, 51);
        }
        public void TakeSchemaLock(string schema, string name, Session s)
        {
            if (s.TxId != 0 && schema != "tempdb") schemaLocks[LockKey(schema, name)] = s;
        }
        public static readonly string[] SystemDbs = { "master", "tempdb", "model", "msdb" };
        [ThreadStatic] public static SqlError PendingError;
        public Session Current; bool replaying;
        long txCounter, tempCounter, useClock;
        const int MaxAttached = 10; // SQLite's SQLITE_MAX_ATTACHED
        readonly Dictionary<string, long> lastUse = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The databases the running statement names, and those each open transaction has named: kept attached.</summary>
        readonly HashSet<string> needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<Session, HashSet<string>> txDbs = new Dictionary<Session, HashSet<string>>();

        public Engine(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            db = new SQLiteConnection("Data Source=:memory:");
            db.Open();
            Functions.Register(db, this);
            Exec("ATTACH DATABASE ':memory:' AS \"tempdb\"");
            attached["tempdb"] = "tempdb";
            Exec("CREATE TABLE \"tempdb\".\"__identity\" (tbl TEXT COLLATE NOCASE PRIMARY KEY, col TEXT, type TEXT)");
            Exec("CREATE TABLE \"tempdb\".\"__viewcols\" (vw TEXT COLLATE NOCASE, ord INT, col TEXT, type TEXT)");
            Attach("master"); Attach("msdb"); Attach("model");
            // User databases are attached before each statement (Need): SQLite cannot attach inside the savepoint it runs in.
            Exec("CREATE TABLE IF NOT EXISTS \"db_msdb\".\"sysjobs\" (\"job_id\" varchar(36) COLLATE SQLSRV, \"name\" nvarchar(128) COLLATE SQLSRV, \"enabled\" tinyint DEFAULT 1)");
            Exec("CREATE TABLE IF NOT EXISTS \"db_msdb\".\"sysjobsteps\" (\"job_id\" varchar(36) COLLATE SQLSRV, \"step_id\" int, \"step_name\" nvarchar(128), \"subsystem\" nvarchar(40) DEFAULT 'TSQL', \"command\" nvarchar(4000), \"database_name\" nvarchar(128))");
            Exec("CREATE TABLE IF NOT EXISTS \"db_msdb\".\"sysjobactivity\" (\"job_id\" varchar(36) COLLATE SQLSRV, \"run_requested_date\" datetime, \"start_execution_date\" datetime, \"stop_execution_date\" datetime)");
        }

        public void Dispose() { lock (Lock) db.Dispose(); }

        // ---------------------------------------------------------------- databases
        string FileOf(string name) => Path.Combine(Folder, name + ".mdf.sqlite");
        public bool DatabaseExists(string name) =>
            name != null && (attached.ContainsKey(name) || File.Exists(FileOf(name)) || Directory.GetFiles(Folder, "*.mdf.sqlite").Any(f => string.Equals(DbNameOf(f), name, StringComparison.OrdinalIgnoreCase)));
        static string DbNameOf(string file) { var n = Path.GetFileName(file); return n.Substring(0, n.Length - ".mdf.sqlite".Length); }
        public IEnumerable<string> Databases() =>
            new[] { "master", "tempdb", "model", "msdb" }.Concat(Directory.GetFiles(Folder, "*.mdf.sqlite").Select(DbNameOf)
                .Where(n => !SystemDbs.Contains(n, StringComparer.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

        /// <summary>The SQLite schema alias of a database, attaching its file on first use.</summary>
        public string Schema(string name)
        {
            if (attached.TryGetValue(name, out var s)) { lastUse[name] = ++useClock; return s; }
            if (!DatabaseExists(name))
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            return Attach(Directory.GetFiles(Folder, "*.mdf.sqlite").Select(DbNameOf).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name);
        }
        string Attach(string name)
        {
            string alias = "db_" + name.ToLowerInvariant();
            if (attached.Count >= MaxAttached)
            {
                // Room is made by detaching the user database used longest ago that nothing running needs.
                var old = attached.Keys.Where(n => !SystemDbs.Contains(n, StringComparer.OrdinalIgnoreCase) && !needed.Contains(n) && !txDbs.Values.Any(h => h.Contains(n)))
                    .OrderBy(n => lastUse.TryGetValue(n, out var u) ? u : 0).FirstOrDefault();
                if (old != null) Detach(old);
            }
            Exec($"ATTACH DATABASE {Lit(FileOf(name))} AS {TableInfo.Q(alias)}");
            Exec($"PRAGMA {TableInfo.Q(alias)}.journal_mode=MEMORY; PRAGMA {TableInfo.Q(alias)}.synchronous=OFF");
            Exec($"CREATE TABLE IF NOT EXISTS {TableInfo.Q(alias)}.\"__identity\" (tbl TEXT COLLATE NOCASE PRIMARY KEY, col TEXT, type TEXT)");
            Exec($"CREATE TABLE IF NOT EXISTS {TableInfo.Q(alias)}.\"__viewcols\" (vw TEXT COLLATE NOCASE, ord INT, col TEXT, type TEXT)");
            attached[name] = alias; lastUse[name] = ++useClock;
            return alias;
        }
        void Detach(string name)
        {
            string prefix = TableInfo.Q(attached[name]) + ".";
            foreach (var key in undoTables.Where(k => k.StartsWith(prefix)).ToList()) ForgetUndo(key);
            Exec($"DETACH DATABASE {TableInfo.Q(attached[name])}");
            attached.Remove(name); lastUse.Remove(name); Invalidate();
        }
        /// <summary>Before a statement, outside any savepoint: the databases it names and the session's own are attached,
        /// and an open transaction keeps them attached until it ends.</summary>
        public void Need(Session s, IEnumerable<string> names)
        {
            needed.Clear();
            foreach (var n in names.Append(s.Database)) if (n != null && DatabaseExists(n)) needed.Add(n);
            if (s.TxId != 0) { if (!txDbs.TryGetValue(s, out var h)) txDbs[s] = h = new HashSet<string>(StringComparer.OrdinalIgnoreCase); h.UnionWith(needed); }
            foreach (var n in needed) Schema(n);
        }
        public void CreateDatabase(string name)
        {
            if (DatabaseExists(name)) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
            Attach(name); Invalidate();
        }
        public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

        // ---------------------------------------------------------------- low level
        public int Exec(string sql, IEnumerable<SQLiteParameter> ps = null)
        {
            using (var c = new SQLiteCommand(sql, db))
            {
                if (ps != null) foreach (var p in ps) c.Parameters.Add(p);
                PendingError = null;
                int n;
                try { n = c.ExecuteNonQuery(); }
                catch (SQLiteException e) { throw Translate(e); }
                if (PendingError != null) { var pe = PendingError; PendingError = null; throw pe; }
                return n;
            }
        }
        public List<object[]> Query(string sql, IEnumerable<SQLiteParameter> ps, out string[] declTypes)
        {
            using (var c = new SQLiteCommand(sql, db))
            {
                if (ps != null) foreach (var p in ps) c.Parameters.Add(p);
                PendingError = null;
                var rows = new List<object[]>();
                try
                {
                    using (var r = c.ExecuteReader())
                    {
                        declTypes = new string[r.FieldCount];
                        for (int i = 0; i < r.FieldCount; i++) { try { declTypes[i] = r.GetDataTypeName(i); } catch { } }
                        while (r.Read()) { var a = new object[r.FieldCount]; r.GetValues(a); rows.Add(a); }
                    }
                }
                catch (SQLiteException e) { throw Translate(e); }
                if (PendingError != null) { var pe = PendingError; PendingError = null; throw pe; }
                return rows;
            }
        }
        public List<object[]> Query(string sql) => Query(sql, null, out _);
        public long LastRowId => db.LastInsertRowId;

        /// <summary>SQLite's errors as the SQL Server errors the callers expect.</summary>
        public static SqlError Translate(SQLiteException e)
        {
            string m = e.Message;
            int i = m.IndexOf('\n'); if (i >= 0) m = m.Substring(i + 1).Trim();
            if (m.StartsWith("no such table:")) return new SqlError(208, $"Invalid object name '{Tail(m)}'.");
            if (m.StartsWith("no such column:")) return new SqlError(207, $"Invalid column name '{Tail(m)}'.");
            if (m.StartsWith("NOT NULL constraint failed:"))
            {
                var t = m.Substring(m.IndexOf(':') + 1).Trim().Split('.');
                // SQL Server names the table in three parts (database, schema and table) and ends
                // with "UPDATE fails." when the statement is an update. This stub gives only the
                // table name and always says "INSERT fails."
                return new SqlError(515, $"Cannot insert the value NULL into column '{t.Last()}', table '{t[0]}'; column does not allow nulls. INSERT fails.", 16, 2);
            }
            if (m.StartsWith("UNIQUE constraint failed:"))
                return new SqlError(2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object 'dbo.{m.Substring(m.IndexOf(':') + 1).Trim().Split('.')[0]}'.", 14, 1);
            // Any failed SQLite CHECK becomes the truncation error 8152. SQL Server reports a
            // violated CHECK constraint as error 547.
            if (m.StartsWith("CHECK constraint failed")) return new SqlError(8152, "String or binary data would be truncated.", 16, 14);
            if (m.Contains("already exists")) return new SqlError(2714, $"There is already an object named '{m.Split(' ').Skip(1).FirstOrDefault()}' in the database.");
            return new SqlError(8180, m);
        }
        static string Tail(string m) { var s = m.Substring(m.IndexOf(':') + 1).Trim(); int d = s.LastIndexOf('.'); return d >= 0 && s.StartsWith("db_") ? s.Substring(d + 1) : s; }

        // ---------------------------------------------------------------- tables and catalog
        public void Invalidate() { tableCache.Clear(); catalogBuilt.Clear(); }
        readonly Dictionary<string, TableInfo> catalogBuilt = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A table or view by SQL Server name in a database; null when there is none.</summary>
        public TableInfo Table(string dbName, string name)
        {
            string key = dbName + "\u0001" + name;
            if (tableCache.TryGetValue(key, out var t)) return t;
            string schema = Schema(dbName);
            var m = Query($"SELECT name, type FROM {TableInfo.Q(schema)}.sqlite_master WHERE type IN ('table','view') AND name = {Lit(name)} COLLATE NOCASE");
            if (m.Count == 0) return null;
            t = new TableInfo { Db = dbName, Schema = schema, Name = (string)m[0][0], IsView = (string)m[0][1] == "view", Cols = new List<Col>() };
            if (t.IsView)
            {
                foreach (var r in Query($"SELECT col, type FROM {TableInfo.Q(schema)}.\"__viewcols\" WHERE vw = {Lit(t.Name)} ORDER BY ord"))
                    t.Cols.Add(new Col((string)r[0], SqlType.Parse((string)r[1]) ?? SqlType.VarChar));
            }
            else
            {
                var ident = Query($"SELECT col, type FROM {TableInfo.Q(schema)}.\"__identity\" WHERE tbl = {Lit(t.Name)}");
                foreach (var r in Query($"PRAGMA {TableInfo.Q(schema)}.table_info({TableInfo.Q(t.Name)})"))
                {
                    string cn = (string)r[1];
                    bool id = ident.Count > 0 && string.Equals((string)ident[0][0], cn, StringComparison.OrdinalIgnoreCase);
                    var c = new Col(cn, id ? SqlType.Parse((string)ident[0][1]) : SqlType.Parse((string)r[2]) ?? SqlType.VarChar, id);
                    c.Nullable = Convert.ToInt64(r[3]) == 0 && !id;
                    t.Cols.Add(c);
                }
            }
            tableCache[key] = t;
            return t;
        }

        /// <summary>User tables and views of a database with an object id each, in creation order.</summary>
        public List<(int Id, string Name, bool View)> Objects(string dbName)
        {
            string schema = Schema(dbName);
            return Query($"SELECT rowid, name, type FROM {TableInfo.Q(schema)}.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%' ORDER BY rowid")
                .Select(r => (1000 + (int)Convert.ToInt64(r[0]) * 7 + (Math.Abs(dbName.ToLowerInvariant().GetHashCode()) % 1000) * 100000, (string)r[1], (string)r[2] == "view")).ToList();
        }

        static readonly Dictionary<string, Col[]> catalogCols = new Dictionary<string, Col[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["sysobjects"] = Cols("name sysname", "id int", "xtype char(2)", "uid smallint", "parent_obj int", "crdate datetime", "type char(2)", "category int"),
            ["syscolumns"] = Cols("name sysname", "id int", "xtype tinyint", "typestat tinyint", "xusertype smallint", "length smallint", "colid smallint",
                "colorder smallint", "status tinyint", "usertype smallint", "prec smallint", "scale int", "iscomputed int", "isnullable int", "collation sysname"),
            ["systypes"] = Cols("name sysname", "xtype tinyint", "status tinyint", "xusertype smallint", "length smallint", "xprec tinyint", "xscale tinyint", "usertype smallint", "variable bit", "allownulls bit", "type tinyint", "prec smallint", "scale tinyint"),
            ["sys.columns"] = Cols("object_id int", "name sysname", "column_id int", "system_type_id tinyint", "user_type_id int", "max_length smallint",
                "precision tinyint", "scale tinyint", "is_nullable bit", "is_identity bit", "is_computed bit"),
            ["sys.indexes"] = Cols("object_id int", "name sysname", "index_id int", "type tinyint", "type_desc nvarchar(60)", "is_unique bit", "is_primary_key bit"),
            ["sys.tables"] = Cols("name sysname", "object_id int", "schema_id int", "type char(2)", "create_date datetime"),
            ["sys.objects"] = Cols("name sysname", "object_id int", "schema_id int", "type char(2)", "type_desc nvarchar(60)", "create_date datetime"),
            ["sysdatabases"] = Cols("name sysname", "dbid smallint", "sid varbinary(85)", "mode smallint", "status int", "crdate datetime", "filename nvarchar(260)"),
            ["sys.databases"] = Cols("name sysname", "database_id int", "create_date datetime", "state tinyint"),
            ["information_schema.columns"] = Cols("TABLE_CATALOG nvarchar(128)", "TABLE_SCHEMA nvarchar(128)", "TABLE_NAME sysname", "COLUMN_NAME sysname",
                "ORDINAL_POSITION int", "COLUMN_DEFAULT nvarchar(4000)", "IS_NULLABLE varchar(3)", "DATA_TYPE nvarchar(128)", "CHARACTER_MAXIMUM_LENGTH int",
                "CHARACTER_OCTET_LENGTH int", "NUMERIC_PRECISION tinyint", "NUMERIC_SCALE int", "DATETIME_PRECISION smallint", "COLLATION_NAME sysname"),
            ["information_schema.tables"] = Cols("TABLE_CATALOG nvarchar(128)", "TABLE_SCHEMA nvarchar(128)", "TABLE_NAME sysname", "TABLE_TYPE varchar(10)"),
        };
        static Col[] Cols(params string[] d) => d.Select(x => { int i = x.IndexOf(' '); return new Col(x.Substring(0, i), SqlType.Parse(x.Substring(i + 1))); }).ToArray();
        public static bool IsCatalog(string name) => catalogCols.ContainsKey(name);

        static readonly (string Name, byte XType, short XUser, short Len, byte Prec, byte Scale, bool Var)[] SysTypes =
        {
            ("image",34,34,16,0,0,false), ("text",35,35,16,0,0,false), ("uniqueidentifier",36,36,16,0,0,false), ("date",40,40,3,10,0,false),
            ("tinyint",48,48,1,3,0,false), ("smallint",52,52,2,5,0,false), ("int",56,56,4,10,0,false), ("smalldatetime",58,58,4,16,0,false),
            ("real",59,59,4,24,0,false), ("money",60,60,8,19,4,false), ("datetime",61,61,8,23,3,false), ("float",62,62,8,53,0,false),
            ("ntext",99,99,16,0,0,false), ("bit",104,104,1,1,0,false), ("decimal",106,106,17,38,38,false), ("numeric",108,108,17,38,38,false),
            ("smallmoney",122,122,4,10,4,false), ("bigint",127,127,8,19,0,false), ("varbinary",165,165,8000,0,0,true), ("varchar",167,167,8000,0,0,true),
            ("binary",173,173,8000,0,0,false), ("char",175,175,8000,0,0,false), ("timestamp",189,189,8,0,0,false), ("nvarchar",231,231,8000,0,0,true),
            ("nchar",239,239,8000,0,0,false), ("sysname",231,256,256,0,0,true),
        };

        /// <summary>Fills a scratch table with the rows SQL Server's catalog view would give for a database, and
        /// returns it as the table the query reads.</summary>
        public TableInfo Catalog(string dbName, string view, Session s)
        {
            var cols = catalogCols[view];
            string tname = "cat_" + view.Replace('.', '_') + "_" + dbName.ToLowerInvariant();
            // Built again only after DDL (or a #table coming or going) changed what it shows.
            if (catalogBuilt.TryGetValue(tname, out var built)) return built;
            Exec($"DROP TABLE IF EXISTS temp.{TableInfo.Q(tname)}");
            Exec($"CREATE TEMP TABLE {TableInfo.Q(tname)} ({string.Join(", ", cols.Select(c => TableInfo.Q(c.Name) + " " + c.Type + (c.Type.IsString ? " COLLATE SQLSRV" : "")))})");
            var rows = new List<object[]>();
            var objs = view.StartsWith("sysdatabases") || view == "sys.databases" || view == "systypes" ? null : Objects(dbName);
            // Every object in the view gets the moment the catalog table was built as its creation
            // date. SQL Server stores the real creation time of each object and database.
            string crdate = DateTime.Now.ToString(Values.DateFormat, CultureInfo.InvariantCulture);
            switch (view.ToLowerInvariant())
            {
                case "sysobjects": case "sys.tables": case "sys.objects":
                    foreach (var o in objs)
                    {
                        string name = o.Name;
                        if (view == "sysobjects") rows.Add(new object[] { name, o.Id, o.View ? "V " : "U ", 1, 0, crdate, o.View ? "V " : "U ", 0 });
                        else if (view == "sys.objects") rows.Add(new object[] { name, o.Id, 1, o.View ? "V " : "U ", o.View ? "VIEW" : "USER_TABLE", crdate });
                        else if (!o.View) rows.Add(new object[] { name, o.Id, 1, "U ", crdate });
                    }
                    break;
                case "syscolumns": case "sys.columns": case "information_schema.columns":
                    foreach (var o in objs)
                    {
                        var t = Table(dbName, o.Name); int i = 0;
                        foreach (var c in t.Cols)
                        {
                            i++; var ty = c.Type;
                            if (view == "syscolumns")
                                rows.Add(new object[] { c.Name, o.Id, ty.XType, 0, ty.XType, ty.ByteLength, i, i, 8, 0, ty.CatalogPrecision,
                                    ty.IsNumeric || ty.IsDate ? (object)ty.CatalogScale : null, 0, c.Nullable ? 1 : 0, ty.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null });
                            else if (view == "sys.columns")
                                rows.Add(new object[] { o.Id, c.Name, i, ty.XType, ty.XType, ty.ByteLength, ty.IsString || ty.IsBinary ? 0 : ty.CatalogPrecision, ty.CatalogScale, c.Nullable ? 1 : 0, c.Identity ? 1 : 0, 0 });
                            else
                                rows.Add(new object[] { dbName, "dbo", o.Name, c.Name, i, null, c.Nullable ? "YES" : "NO", ty.Name, ty.IsString || ty.IsBinary ? (object)(ty.IsLob ? int.MaxValue : ty.Length) : null,
                                    ty.IsString || ty.IsBinary ? (object)(ty.IsLob ? int.MaxValue : ty.ByteLength) : null, ty.IsNumeric ? (object)ty.CatalogPrecision : null,
                                    ty.IsNumeric ? (object)ty.CatalogScale : null, ty.IsDate ? (object)3 : null, ty.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null });
                        }
                    }
                    break;
                case "systypes":
                    foreach (var y in SysTypes) rows.Add(new object[] { y.Name, y.XType, 0, y.XUser, y.Len, y.Prec, y.Scale, 0, y.Var ? 1 : 0, 1, 0, y.Prec, y.Scale });
                    break;
                case "sys.indexes":
                    // The named indexes and unique constraints of each table (kept in SQLite as "table.name").
                    foreach (var o in objs.Where(x => !x.View))
                    {
                        int k = 1;
                        foreach (var ix in Query($"SELECT name, sql FROM {TableInfo.Q(Schema(dbName))}.sqlite_master WHERE type = 'index' AND tbl_name = {Lit(o.Name)} AND name LIKE {Lit(o.Name + ".%")} ORDER BY rowid"))
                        {
                            bool unique = Convert.ToString(ix[1]).StartsWith("CREATE UNIQUE", StringComparison.OrdinalIgnoreCase);
                            rows.Add(new object[] { o.Id, ((string)ix[0]).Substring(o.Name.Length + 1), ++k, 2, "NONCLUSTERED", unique ? 1 : 0, 0 });
                        }
                    }
                    break;
                case "information_schema.tables":
                    foreach (var o in objs) rows.Add(new object[] { dbName, "dbo", o.Name, o.View ? "VIEW" : "BASE TABLE" });
                    break;
                default: // sysdatabases, sys.databases
                    // Databases are numbered in the order Databases() lists them. The system
                    // databases therefore get the same ids as in SQL Server, but user databases
                    // are numbered by name order, not by creation order as SQL Server does.
                    int id = 0;
                    foreach (var d in Databases())
                    {
                        id++;
                        if (view == "sysdatabases") rows.Add(new object[] { d, id, null, 0, 0, crdate, FileOf(d) });
                        else rows.Add(new object[] { d, id, crdate, 0 });
                    }
                    break;
            }
            string ins = $"INSERT INTO temp.{TableInfo.Q(tname)} VALUES ({string.Join(",", cols.Select((c, i) => "@p" + i))})";
            Exec("SAVEPOINT cat");
            foreach (var r in rows) Exec(ins, r.Select((v, i) => new SQLiteParameter("@p" + i, v ?? DBNull.Value)));
            Exec("RELEASE cat");
            string key = cols.Any(c => c.Name == "id") ? "id" : cols.Any(c => c.Name == "object_id") ? "object_id" : null;
            if (key != null) Exec($"CREATE INDEX temp.{TableInfo.Q(tname + "_ix")} ON {TableInfo.Q(tname)} ({TableInfo.Q(key)})");
            return catalogBuilt[tname] = new TableInfo { Db = dbName, Schema = "temp", Name = tname, Cols = cols.ToList(), IsCatalog = true };
        }

        // ---------------------------------------------------------------- temp tables
        /// <summary>The name a #table has in tempdb's sysobjects: padded with '_' to 116 characters and a number.</summary>
        public string LocalTempName(string name)
        {
            long n = System.Threading.Interlocked.Increment(ref tempCounter);
            return name.PadRight(116, '_') + n.ToString("X12", CultureInfo.InvariantCulture);
        }
        public void DropTempTables(Session s, bool globalToo)
        {
            if (s.LocalTemps.Count == 0 && (!globalToo || !GlobalTempOwners.ContainsValue(s))) return;
            foreach (var t in s.LocalTemps.Values.ToList()) { try { Exec($"DROP TABLE IF EXISTS \"tempdb\".{TableInfo.Q(t)}"); } catch { } }
            s.LocalTemps.Clear();
            if (globalToo)
                foreach (var g in GlobalTempOwners.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList())
                {
                    try { Exec($"DROP TABLE IF EXISTS \"tempdb\".{TableInfo.Q(g)}"); } catch { }
                    GlobalTempOwners.Remove(g);
                }
            Invalidate();
        }

        // ---------------------------------------------------------------- transactions
        public long BeginTran(Session s)
        {
            if (s.TxId == 0) { s.TxId = System.Threading.Interlocked.Increment(ref txCounter); s.Undo.Clear(); }
            s.TranCount++;
            return s.TxId;
        }
        public void Commit(Session s)
        {
            s.TranCount = 0; s.TxId = 0; s.Undo.Clear(); txDbs.Remove(s);
            foreach (var k in schemaLocks.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList()) schemaLocks.Remove(k);
        }
        public void Rollback(Session s)
        {
            replaying = true;
            try
            {
                for (int i = s.Undo.Count - 1; i >= 0; i--)
                {
                    var u = s.Undo[i];
                    try
                    {
                        if (u.Op == "C") // a table the transaction created goes again
                        {
                            string sch = (string)u.Values[0], name = (string)u.Values[1];
                            Exec($"DROP TABLE IF EXISTS {TableInfo.Q(sch)}.{TableInfo.Q(name)}");
                            Exec($"DELETE FROM {TableInfo.Q(sch)}.\"__identity\" WHERE tbl = {Lit(name)}");
                            undoTables.Remove(u.Table); Invalidate();
                            continue;
                        }
                        if (!undoCols.TryGetValue(u.Table, out var cols)) continue;
                        var ps = new List<SQLiteParameter> { new SQLiteParameter("@rid", u.RowId) };
                        if (u.Op == "I") Exec($"DELETE FROM {u.Table} WHERE rowid = @rid", ps);
                        else
                        {
                            for (int k = 0; k < cols.Length && k < u.Values.Length; k++) ps.Add(new SQLiteParameter("@c" + k, u.Values[k] ?? DBNull.Value));
                            var cs = cols.Take(u.Values.Length).ToArray();
                            if (u.Op == "D")
                                Exec($"INSERT INTO {u.Table} (rowid, {string.Join(",", cs.Select(TableInfo.Q))}) VALUES (@rid, {string.Join(",", cs.Select((c, k) => "@c" + k))})", ps);
                            else
                                Exec($"UPDATE {u.Table} SET {string.Join(",", cs.Select((c, k) => TableInfo.Q(c) + "=@c" + k))} WHERE rowid = @rid", ps);
                        }
                    }
                    catch (SqlError) { }
                }
            }
            finally { replaying = false; Commit(s); }
        }
        public void RecordUndo(object[] a)
        {
            var s = Current;
            if (replaying || s == null || s.TxId == 0) return;
            if ((string)a[0] == "+") { var last = s.Undo[s.Undo.Count - 1]; last.Values = last.Values.Concat(a.Skip(3)).ToArray(); return; }
            s.Undo.Add(new UndoEntry { Op = (string)a[0], Table = (string)a[1], RowId = Convert.ToInt64(a[2]), Values = a.Skip(3).ToArray() });
        }
        /// <summary>Makes writes to a table go to the undo log of the writing connection's transaction.</summary>
        public void EnsureUndo(TableInfo t)
        {
            if (t == null || t.IsView || t.IsCatalog || undoTables.Contains(t.Sql)) return;
            var cols = Query($"PRAGMA {TableInfo.Q(t.Schema)}.table_info({TableInfo.Q(t.Name)})").Select(r => (string)r[1]).ToArray();
            string key = t.Sql, n = "undo_" + Math.Abs(key.GetHashCode()).ToString(CultureInfo.InvariantCulture) + "_", k = Lit(key);
            // SQLite takes at most 127 arguments: wide rows go in pieces of 100 columns.
            string old = string.Join("); SELECT tsql_undo('+', " + k + ", OLD.rowid", Enumerable.Range(0, (cols.Length + 99) / 100)
                .Select(i => string.Join("", cols.Skip(i * 100).Take(100).Select(c => ", OLD." + TableInfo.Q(c)))));
            foreach (var tr in new[] { "i", "d", "u" }) Exec($"DROP TRIGGER IF EXISTS temp.{TableInfo.Q(n + tr)}");
            Exec($"CREATE TEMP TRIGGER {TableInfo.Q(n + "i")} AFTER INSERT ON {key} BEGIN SELECT tsql_undo('I', {k}, NEW.rowid); END");
            Exec($"CREATE TEMP TRIGGER {TableInfo.Q(n + "d")} AFTER DELETE ON {key} BEGIN SELECT tsql_undo('D', {k}, OLD.rowid{old}); END");
            Exec($"CREATE TEMP TRIGGER {TableInfo.Q(n + "u")} AFTER UPDATE ON {key} BEGIN SELECT tsql_undo('U', {k}, OLD.rowid{old}); END");
            undoTables.Add(key); undoCols[key] = cols;
        }
        /// <summary>After a table's columns change its undo triggers are made again on next use.</summary>
        public void ForgetUndo(TableInfo t) { if (t != null) ForgetUndo(t.Sql); }
        void ForgetUndo(string key)
        {
            if (!undoTables.Remove(key)) return;
            string n = "undo_" + Math.Abs(key.GetHashCode()).ToString(CultureInfo.InvariantCulture) + "_";
            foreach (var tr in new[] { "i", "d", "u" }) { try { Exec($"DROP TRIGGER IF EXISTS temp.{TableInfo.Q(n + tr)}"); } catch { } }
        }
    }

    public class UndoEntry { public string Op, Table; public long RowId; public object[] Values; }
}
