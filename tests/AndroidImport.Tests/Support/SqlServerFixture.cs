using System;
using System.Data.SqlClient;
using System.IO;

namespace AndroidImport.Tests.Support
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) in this process on a free port of 127.0.0.1, with its
    /// databases in a temporary folder, and stops it on Dispose. A test creates a database from
    /// stubs/SqlServer/erp-schema.sql, inserts the rows it needs and points the job at <see cref="Server"/>.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        public const string Login = "sa";
        public const string Password = "sa";

        readonly SqlServerStandIn.Server server;
        readonly string folder;

        public SqlServerFixture()
        {
            folder = Path.Combine(Path.GetTempPath(), "sqlserver_" + Guid.NewGuid().ToString("N"));
            server = new SqlServerStandIn.Server(0, folder);
            server.Start();
        }

        /// <summary>The server name as the code's connection strings take it: "127.0.0.1,PORT".</summary>
        public string Server => "127.0.0.1," + server.Port;

        public string ConnectionString(string database) =>
            $"Data Source={Server};Initial Catalog={database};User ID={Login};Password={Password};Connect Timeout=15";

        /// <summary>Creates the database and the ERP tables of erp-schema.sql in it.</summary>
        public void CreateDatabase(string name)
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(SqlServerStandIn.Server).Assembly.CodeBase).LocalPath);
            string script = File.ReadAllText(Path.Combine(dir, "erp-schema.sql"));
            using (var conn = new SqlConnection(ConnectionString("master")))
            {
                conn.Open();
                new SqlCommand("CREATE DATABASE [" + name.Replace("]", "]]") + "]", conn).ExecuteNonQuery();
            }
            Execute(name, script);
        }

        /// <summary>Runs T-SQL on a database (the rows a test needs).</summary>
        public int Execute(string database, string sql)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            server.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
