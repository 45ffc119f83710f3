using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AndroidImportService;
using Xunit;
using Svc = AndroidImportService.AndroidImport;

namespace AndroidImport.Tests.Support
{
    /// <summary>
    /// What the job tests share: the class's database on the SQL Server stand-in (made once per fixture), the
    /// service's file folder (MainMod.FilePath: a temporary folder per test, unset and removed afterwards), SQLite
    /// files read and written, the device's poll of a background export and the call of the work behind a check.
    /// </summary>
    public abstract class JobTestBase : IClassFixture<SqlServerFixture>, IDisposable
    {
        protected const string U = SqlServerFixture.Login, P = SqlServerFixture.Password;
        protected readonly SqlServerFixture fx;
        protected readonly string db;
        protected readonly string basePath;
        protected readonly Svc svc = new Svc();

        /// <summary>The databases made, by fixture (a later fixture may get an earlier one's port).</summary>
        static readonly HashSet<Tuple<SqlServerFixture, string>> created = new HashSet<Tuple<SqlServerFixture, string>>();

        /// <param name="rows">T-SQL run once, when the database is made</param>
        protected JobTestBase(SqlServerFixture fx, string dbName, string rows = null)
        {
            this.fx = fx;
            db = dbName;
            lock (created)
            {
                if (created.Add(Tuple.Create(fx, db)))
                {
                    fx.CreateDatabase(db);
                    if (rows != null) Sql(rows);
                }
            }
            basePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "job_" + db + "_" + Guid.NewGuid().ToString("N"))).FullName;
            MainMod.FilePath = basePath;
        }

        public virtual void Dispose()
        {
            MainMod.FilePath = null;
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(basePath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        protected string S => fx.Server;

        protected void Sql(string sql) => fx.Execute(db, sql);

        protected object Scalar(string sql, string database = null)
        {
            using (var c = new SqlConnection(fx.ConnectionString(database ?? db)))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        /// <summary>The ERP's "Export to PDA" job of a seller in msdb ("db - Export to PDA - (Vendedor v)"): one T-SQL step.</summary>
        protected void ExportJob(string vendedor, string step)
        {
            string id = Guid.NewGuid().ToString();
            fx.Execute("msdb", $"INSERT INTO sysjobs (job_id, name) VALUES ('{id}', '{db} - Export to PDA - (Vendedor {vendedor})'); " +
                $"INSERT INTO sysjobsteps (job_id, step_id, step_name, command, database_name) VALUES ('{id}', 1, 'export', '{step.Replace("'", "''")}', '{db}')");
        }

        /// <summary>
        /// The licence database (EuroUpdates) on the fixture's server, once: with a licence document that nothing here
        /// decodes, or empty. Either way every licence check refuses, at once.
        /// </summary>
        protected void LicenceServer(bool empty = false)
        {
            lock (created)
            {
                if (!created.Add(Tuple.Create(fx, "EuroUpdates"))) return;
                fx.Execute("master", "CREATE DATABASE EuroUpdates");
                if (!empty)
                    fx.Execute("EuroUpdates", "CREATE TABLE Licenca (NumRegisto int IDENTITY(1,1) NOT NULL, Licenca text NULL) " +
                        "INSERT INTO Licenca (Licenca) VALUES ('<Licenca><id>A1</id><ver>8</ver><data>c2VhbGVk</data></Licenca>')");
            }
        }

        /// <summary>Rows of a SQLite file for a query.</summary>
        protected static DataTable Lite(string file, string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                var t = new DataTable();
                new SQLiteDataAdapter(sql, c).Fill(t);
                return t;
            }
        }

        /// <summary>The first value of a query on a SQLite file.</summary>
        protected static object One(string file, string sql) => Lite(file, sql).Rows[0][0];

        /// <summary>Rows of the SQLite file a job returned as base64.</summary>
        protected static DataTable Lite64(string b64, string sql)
        {
            Assert.False(b64.StartsWith("exp_"), b64);
            string f = Path.GetTempFileName();
            File.WriteAllBytes(f, Convert.FromBase64String(b64));
            try { return Lite(f, sql); } finally { SQLiteConnection.ClearAllPools(); File.Delete(f); }
        }

        /// <summary>The SQLite file a job returned as base64, saved in the test's folder.</summary>
        protected string Db3(string b64)
        {
            Assert.False(b64.StartsWith("exp_"), b64);
            string f = Path.Combine(basePath, "got_" + Guid.NewGuid().ToString("N") + ".db3");
            File.WriteAllBytes(f, Convert.FromBase64String(b64));
            return f;
        }

        /// <summary>Runs SQLite statements on a file (made when missing).</summary>
        protected static void LiteExec(string file, string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                new SQLiteCommand(sql, c).ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>A device file in the service's folder, made by the given SQLite statements.</summary>
        protected string DeviceFile(string name, string sql)
        {
            string f = Path.Combine(basePath, name);
            LiteExec(f, sql);
            return f;
        }

        /// <summary>A device SQLite file made of the given statements, as bytes (what the device uploads).</summary>
        protected static byte[] Device(string sql)
        {
            string f = Path.GetTempFileName();
            try
            {
                LiteExec(f, sql);
                return File.ReadAllBytes(f);
            }
            finally { File.Delete(f); }
        }

        /// <summary>Polls CheckFile_New, as the device does, until the background export is done: "name|size" or its error.</summary>
        protected static string WaitExport(string path, int seconds = 60)
        {
            var s = new Svc();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string r;
            while ((r = s.CheckFile_New(0, path)) == "0" && DateTime.Now < end) System.Threading.Thread.Sleep(200);
            return r;
        }

        /// <summary>
        /// Calls a non-public method (the work behind a licence check) as C# would: numbers take the parameter's type
        /// (0 for a decimal); its own exception comes out.
        /// </summary>
        protected static object Invoke(object target, string method, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length && i < args.Length; i++)
            {
                Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                if (args[i] is IConvertible && !t.IsInstanceOfType(args[i])) args[i] = Convert.ChangeType(args[i], t, System.Globalization.CultureInfo.InvariantCulture);
            }
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }

    /// <summary>The stand-ins of outside servers that run as processes (stubs/UpdateServer, stubs/PaymentGateway).</summary>
    public static class StandIn
    {
        /// <summary>An SMTP server for one message on a free port (PRINTDOCS_SMTPHOST/PORT point the print library at it): the dialogue it read.</summary>
        public static Task<string> Smtp()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("PRINTDOCS_SMTPHOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("PRINTDOCS_SMTPPORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            return Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    StreamReader r = new StreamReader(c.GetStream());
                    StreamWriter w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    StringBuilder all = new StringBuilder();
                    w.WriteLine("220 sink");
                    bool data = false;
                    for (string line = r.ReadLine(); line != null; line = r.ReadLine())
                    {
                        all.AppendLine(line);
                        if (data) { if (line == ".") { data = false; w.WriteLine("250 ok"); } }
                        else if (line.StartsWith("DATA")) { data = true; w.WriteLine("354 go"); }
                        else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
                        else w.WriteLine("250 ok");
                    }
                    listener.Stop();
                    return all.ToString();
                }
            });
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts stubs/&lt;name&gt; (built with the solution) under Mono and waits until it tells it listens.</summary>
        public static Process Start(string name, string args)
        {
            DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "AndroidImport.slnx"))) root = root.Parent;
            string exe = Path.Combine(root.FullName, "stubs", name, "bin", "Debug", "net48", name + ".exe");
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith(name + ":", p.StandardOutput.ReadLine() ?? "(exited)");
            return p;
        }

        /// <summary>The update server on a free port serving dataDir; returns its process and its URL (JalridorURL).</summary>
        public static Process UpdateServer(string dataDir, out string url)
        {
            int port = FreePort();
            url = "http://127.0.0.1:" + port + "/pda/Android/";
            return Start("UpdateServer", port + " \"" + dataDir + "\" pda/Android/");
        }
    }
}
