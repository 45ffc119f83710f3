using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Globalization;
using System.Text;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        #region Connection strings

        /// <summary>
        /// SQL Server connection string for a server, database, login and password. Pooling is off:
        /// the code drops its ## tables and releases its seller locks by closing the connection
        /// that made them, so a Close must end the session.
        /// </summary>
        public static string ConnStrManual(string server, string database, string uid, string pwd)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.DataSource = server ?? "";
            sb.InitialCatalog = database ?? "";
            sb.UserID = uid ?? "";
            sb.Password = pwd ?? "";
            sb.PersistSecurityInfo = false;
            sb.Pooling = false;
            return sb.ConnectionString;
        }

        /// <summary>
        /// ConnStrManual with the time, in seconds, allowed to open the connection.
        /// </summary>
        public static string ConnStrManual(string server, string database, string uid, string pwd, int connectTimeout)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(ConnStrManual(server, database, uid, pwd));
            sb.ConnectTimeout = connectTimeout;
            return sb.ConnectionString;
        }

        /// <summary>
        /// SQLite connection string for a database file.
        /// </summary>
        public static string ConnStrDB(string fileName)
        {
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
            sb.DataSource = fileName;
            sb.Version = 3;
            return sb.ConnectionString;
        }

        /// <summary>
        /// Moves an open connection to the master database, so that it holds no company database
        /// when it is closed.
        /// </summary>
        public static void UseMaster(SqlConnection conn)
        {
            if (conn != null && conn.State == ConnectionState.Open)
            {
                conn.ChangeDatabase("master");
            }
        }

        /// <summary>
        /// Quotes a table, column or index name for SQL Server.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Trim().Replace("]", "]]") + "]";
        }

        #endregion

        #region Field values

        /// <summary>
        /// Runs a query on a connection and returns the first column of its first row; "" when
        /// there is no row or the value is NULL. A closed connection is opened for the query and
        /// closed again.
        /// </summary>
        public static object GetFieldValue(SqlConnection conn, string sql)
        {
            bool opened = false;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
                opened = true;
            }
            try
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = cmdTimeout;
                    return FieldResult(cmd.ExecuteScalar());
                }
            }
            finally
            {
                if (opened) conn.Close();
            }
        }

        /// <summary>
        /// GetFieldValue that, with ignoreErrors set, gives "" when the query fails (for example
        /// on a table an older database does not have) instead of throwing.
        /// </summary>
        public static object GetFieldValue(SqlConnection conn, string sql, bool ignoreErrors)
        {
            if (!ignoreErrors) return GetFieldValue(conn, sql);
            try
            {
                return GetFieldValue(conn, sql);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Runs a query through an existing command, with its connection, transaction and
        /// parameters, and returns the first column of its first row ("" for no row or NULL). The
        /// command's text is restored afterwards.
        /// </summary>
        public static object GetFieldValue(SqlCommand cmd, string sql)
        {
            string oldText = cmd.CommandText;
            try
            {
                cmd.CommandText = sql;
                return FieldResult(cmd.ExecuteScalar());
            }
            finally
            {
                cmd.CommandText = oldText;
            }
        }

        private static object FieldResult(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            return value;
        }

        #endregion

        #region Tables

        /// <summary>
        /// Creates a table with its identity key NumRegisto (ModTordaRexLic.CreateTable); nothing
        /// changes when the table exists already.
        /// </summary>
        public static void CreateTable(SqlConnection conn, string table, bool verify)
        {
            ModTordaRexLic.CreateTable(conn, table, verify);
        }

        /// <summary>
        /// Adds a column with the given definition (e.g. "varchar(50) null") to a table
        /// (ModTordaRexLic.AddField); nothing changes when the column exists already.
        /// </summary>
        public static void AddField(SqlConnection conn, string table, string field, string definition, bool verify)
        {
            ModTordaRexLic.AddField(conn, table, field, definition, verify);
        }

        /// <summary>
        /// Creates an index on the comma-separated columns of a table, unique when asked, unless an
        /// index of that name exists on the table.
        /// </summary>
        public static void CreateIndex(SqlConnection conn, string indexName, string table, string fields, bool unique)
        {
            StringBuilder cols = new StringBuilder();
            foreach (string f in fields.Split(','))
            {
                if (f.Trim().Length == 0) continue;
                if (cols.Length > 0) cols.Append(", ");
                cols.Append(QuoteName(f));
            }
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = string.Format("If Not Exists (Select 1 from sys.indexes Where name=@indice and object_id=Object_Id(@tabela)) Create {0}Index {1} On {2} ({3})",
                    unique ? "Unique " : "", QuoteName(indexName), QuoteName(table), cols);
                cmd.Parameters.Add("@indice", SqlDbType.NVarChar, 256).Value = indexName;
                cmd.Parameters.Add("@tabela", SqlDbType.NVarChar, 256).Value = table;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates, when missing, the support table AndroidImport_ProdutosEquipamento with the
        /// columns the Verba export fills: the product, its references and expiry date, the
        /// salesperson and the user.
        /// </summary>
        public static void CriaTabelaApoio(SqlConnection conn)
        {
            string t = "AndroidImport_ProdutosEquipamento";
            CreateTable(conn, t, true);
            AddField(conn, t, "Produto", "varchar(15) null", true);
            AddField(conn, t, "Ref0", "varchar(30) null", true);
            AddField(conn, t, "Ref1", "varchar(30) null", true);
            AddField(conn, t, "RefDtValidade", "varchar(10) null", true);
            AddField(conn, t, "Vendedor", "varchar(2) null", true);
            AddField(conn, t, "Utilizador", "varchar(2) null", true);
        }

        /// <summary>
        /// Creates, when missing, the support table AndroidImport_ProdutosEquipamento with the
        /// columns the WelraNor export fills: the product with its warehouse, location, lot and
        /// variants, the supplier, the salesperson and the user.
        /// </summary>
        public static void CriaTabelaApoio_WelraNor(SqlConnection conn)
        {
            string t = "AndroidImport_ProdutosEquipamento";
            CreateTable(conn, t, true);
            AddField(conn, t, "Produto", "varchar(15) null", true);
            AddField(conn, t, "Armazem", "varchar(3) null", true);
            AddField(conn, t, "Localizacao", "varchar(5) null", true);
            AddField(conn, t, "Lote", "varchar(20) null", true);
            AddField(conn, t, "Estacao", "varchar(1) null", true);
            AddField(conn, t, "Sexo", "varchar(1) null", true);
            AddField(conn, t, "Referencia", "varchar(20) null", true);
            AddField(conn, t, "Modelo", "varchar(10) null", true);
            AddField(conn, t, "Cor", "varchar(10) null", true);
            AddField(conn, t, "Tamanho", "varchar(5) null", true);
            AddField(conn, t, "Comprimento", "varchar(5) null", true);
            AddField(conn, t, "Fornece", "varchar(10) null", true);
            AddField(conn, t, "Vendedor", "varchar(2) null", true);
            AddField(conn, t, "Utilizador", "varchar(2) null", true);
        }

        /// <summary>
        /// Creates, when missing, the table AndroidImportIDCtrl that maps an id made on a device to
        /// the code (ret) the server gave it, with the origin of the row and the import session.
        /// </summary>
        public static void CriaAndroidImportIDCtrl_Table(SqlConnection conn)
        {
            string t = "AndroidImportIDCtrl";
            CreateTable(conn, t, true);
            AddField(conn, t, "id", "varchar(50) null", true);
            AddField(conn, t, "ret", "varchar(50) null", true);
            AddField(conn, t, "origem", "varchar(10) null", true);
            AddField(conn, t, "session", "varchar(50) null", true);
            AddField(conn, t, "DataSys", "datetime null default getdate()", true);
            CreateIndex(conn, "AndroidImportIDCtrl_IDX1", t, "id", false);
        }

        /// <summary>
        /// Returns the code the server gave earlier to a device id, or "" when the id was never
        /// imported.
        /// </summary>
        public static string CheckAndroidImportIDCtrl(SqlConnection conn, string id)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = "Select Top 1 ret from AndroidImportIDCtrl with (nolock) Where id=@id Order By NumRegisto Desc";
                cmd.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = id ?? "";
                object r = cmd.ExecuteScalar();
                return (r == null || r == DBNull.Value) ? "" : r.ToString();
            }
        }

        #endregion

        #region Salespeople

        /// <summary>
        /// Takes (desbloquear false) or frees (desbloquear true) the transfer lock of a salesperson
        /// in a database: a global temporary table ##AndroidImportLock_db_salesperson held by the
        /// connection, so only one transfer of that salesperson runs at a time and the lock goes
        /// when the connection ends. Taking returns false when another connection holds it.
        /// Freeing always returns true.
        /// </summary>
        public static bool LockVendedor(SqlConnection conn, string db, string vendedor, bool desbloquear)
        {
            string table = QuoteName(string.Format("##AndroidImportLock_{0}_{1}", (db ?? "").ToUpper(), (vendedor ?? "").ToUpper()));
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                if (desbloquear)
                {
                    cmd.CommandText = string.Format("Drop Table {0}", table);
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException)
                    {
                    }
                    return true;
                }

                cmd.CommandText = string.Format("Create Table {0} (NumRegisto int not null)", table);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Runs, in order, the T-SQL steps of the salesperson's export job ("db - Export to PDA -
        /// (Vendedor v)", the job sp_start_job starts where SQL Server Agent runs) directly, each
        /// in the database the step names (db when blank), reading them from msdb's job tables.
        /// Used where the database marks, through TabJobs, that the steps run without the Agent.
        /// Returns "" when all steps ran, or "exp_" and the error (a missing job, or the step that
        /// failed; the later steps are not run).
        /// </summary>
        public static string ExecuteJobSteps(string server, string db, string uid, string pwd, string vendedor)
        {
            try
            {
                string jobName = string.Format("{0} - Export to PDA - (Vendedor {1})", db, vendedor);
                DataTable steps = new DataTable();
                using (SqlConnection conn = new SqlConnection(ConnStrManual(server, "msdb", uid, pwd)))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = conn;
                        cmd.CommandText = "Select s.step_id, s.command, s.database_name from msdb.dbo.sysjobsteps s Inner Join msdb.dbo.sysjobs j on j.job_id=s.job_id Where j.name=@job and s.subsystem='TSQL' Order By s.step_id";
                        cmd.Parameters.Add("@job", SqlDbType.NVarChar, 128).Value = jobName;
                        using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(steps);
                        }
                    }
                }

                if (steps.Rows.Count == 0)
                {
                    return string.Format("exp_O job \"{0}\" não existe.", jobName);
                }

                foreach (DataRow row in steps.Rows)
                {
                    string sql = row["command"].ToString();
                    if (sql.Trim().Length == 0) continue;
                    string stepDb = row["database_name"].ToString().Trim();
                    if (stepDb.Length == 0) stepDb = db;
                    using (SqlConnection conn = new SqlConnection(ConnStrManual(server, stepDb, uid, pwd)))
                    {
                        conn.Open();
                        using (SqlCommand step = new SqlCommand(sql, conn))
                        {
                            step.CommandTimeout = cmdTimeout;
                            step.ExecuteNonQuery();
                        }
                    }
                }
                return "";
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }
        }

        /// <summary>
        /// Whether SQL Server Agent has finished (successfully or not) a run of the salesperson's export
        /// job (the one ExecuteJobSteps reads) requested at or after desde, the server's time read before
        /// sp_start_job, as msdb.dbo.sysjobactivity records it. The exports' wait loops ask it before
        /// they look for the pda_config row, so a run that ended without writing the row ends the wait.
        /// </summary>
        public static bool JobTerminou(SqlConnection conn, string db, string vendedor, DateTime desde)
        {
            using (SqlCommand cmd = new SqlCommand("Select count(*) from msdb.dbo.sysjobactivity a Inner Join msdb.dbo.sysjobs j on j.job_id=a.job_id Where j.name=@job and a.run_requested_date>=@desde and a.stop_execution_date is not null", conn))
            {
                cmd.Parameters.Add("@job", SqlDbType.NVarChar, 128).Value = string.Format("{0} - Export to PDA - (Vendedor {1})", db, vendedor);
                cmd.Parameters.Add("@desde", SqlDbType.DateTime).Value = desde;
                return (int)cmd.ExecuteScalar() != 0;
            }
        }

        /// <summary>
        /// Returns the salesperson's description (TabVendedor) and the company code, which is the
        /// last four characters of the database name, for the access log of the licence. Any
        /// failure leaves the description empty.
        /// </summary>
        public static InfoAddPregos getInfoAdd(string server, string uid, string pwd, string db, string vendedor)
        {
            InfoAddPregos info = new InfoAddPregos();
            if (db != null && db.Length >= 4)
            {
                info.empresa_codigo = db.Substring(db.Length - 4);
            }
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStrManual(server, db, uid, pwd)))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("Select Descricao from TabVendedor with (nolock) Where Codigo=@Codigo", conn))
                    {
                        cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = vendedor ?? "";
                        object r = cmd.ExecuteScalar();
                        if (r != null && r != DBNull.Value) info.vendedor_desc = r.ToString();
                    }
                }
            }
            catch
            {
            }
            return info;
        }

        #endregion

        #region Documents and events

        /// <summary>
        /// Counter-key of a customer document that the device import has just signed (its Hash,
        /// Hash_Elsif and Registo are written by the callers, cAVVendedor.DeviceToSQL.cs and cAwVendedor.DeviceToSQL.cs,
        /// in the same transaction before this call). The first commit names no table or column
        /// that keeps or reads such a key, so there is nothing to store: the call does nothing and
        /// the callers' signing loop goes on.
        /// </summary>
        public static void GuardaContraChave(SqlConnection conn, SqlTransaction trans, string tipo, string numero, string ano)
        {
        }

        /// <summary>
        /// Looks in TabEventos for events not yet done, on the same date, for any of the users to
        /// warn (a ";"-separated list; an empty list on either side counts as everyone), whose
        /// time overlaps the new event (start HoraEvento, length TempoPrevisto in hours, at least
        /// one minute). The event itself is left out: by its NumRegisto when porNumRegisto is set,
        /// otherwise by its Codigo; codigosIgnorar (";"-separated) lists events being replaced in
        /// the same import. Returns "" when there is no collision, otherwise one line per event
        /// that collides.
        /// </summary>
        public static string VerificaColisoesEventos(SqlConnection conn, SqlTransaction trans, int numRegisto, string dataEvento, string horaEvento,
            string utilizadoresAviso, decimal tempoPrevisto, string assunto, bool porNumRegisto, string codigo, string codigosIgnorar)
        {
            DateTime inicio;
            if (!TryHora(dataEvento, horaEvento, out inicio)) return "";
            DateTime fim = inicio.AddMinutes(Math.Max(1.0, (double)tempoPrevisto * 60.0));

            string[] users = (utilizadoresAviso ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string ignorar = ";" + (codigosIgnorar ?? "") + ";";

            StringBuilder res = new StringBuilder();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.CommandText = "Select NumRegisto, Codigo, Assunto, HoraEvento, TempoPrevisto, UtilizadorAviso from TabEventos with (nolock) Where DataEvento=@DataEvento and IsNull(Executado,'N')<>'S'";
                cmd.Parameters.Add("@DataEvento", SqlDbType.VarChar, 10).Value = PData(dataEvento);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string cod = dr["Codigo"].ToString();
                        if (porNumRegisto)
                        {
                            if (numRegisto > 0 && drint(dr["NumRegisto"]) == numRegisto) continue;
                        }
                        else
                        {
                            if (cod.Trim().Length > 0 && cod.Trim() == (codigo ?? "").Trim()) continue;
                        }
                        if (cod.Trim().Length > 0 && ignorar.Contains(";" + cod.Trim() + ";")) continue;

                        string[] other = dr["UtilizadorAviso"].ToString().Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        bool shared = users.Length == 0 || other.Length == 0;
                        foreach (string u in users)
                        {
                            foreach (string o in other)
                            {
                                if (u.Trim().Equals(o.Trim(), StringComparison.OrdinalIgnoreCase)) shared = true;
                            }
                        }
                        if (!shared) continue;

                        DateTime oInicio;
                        if (!TryHora(dataEvento, dr["HoraEvento"].ToString(), out oInicio)) continue;
                        DateTime oFim = oInicio.AddMinutes(Math.Max(1.0, (double)drdecimal(dr["TempoPrevisto"]) * 60.0));
                        if (inicio < oFim && oInicio < fim)
                        {
                            res.AppendFormat("O evento \"{0}\" ({1:HH:mm}-{2:HH:mm}) coincide com o evento {3} \"{4}\" ({5:HH:mm}-{6:HH:mm}).\r\n",
                                assunto, inicio, fim, cod, dr["Assunto"].ToString(), oInicio, oFim);
                        }
                    }
                }
            }
            return res.ToString().TrimEnd();
        }

        private static bool TryHora(string data, string hora, out DateTime value)
        {
            value = DateTime.MinValue;
            DateTime d = drDateTime(PData(data));
            if (d == DateTime.MinValue) return false;
            TimeSpan t;
            string h = (hora ?? "").Trim();
            if (h.Length == 0) h = "00:00";
            if (!TimeSpan.TryParse(h, CultureInfo.InvariantCulture, out t)) return false;
            value = d.Date + t;
            return true;
        }

        /// <summary>
        /// Reads the server's name, version and machine, for the licence server's update check.
        /// </summary>
        public static string ReadServerInfo(SqlConnection conn)
        {
            StringBuilder sb = new StringBuilder();
            using (SqlCommand cmd = new SqlCommand("Select @@SERVERNAME as ServerName, @@VERSION as Versao", conn))
            {
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        sb.AppendFormat("ServerName={0};", dr["ServerName"]);
                        sb.AppendFormat("Versao={0};", dr["Versao"].ToString().Replace("\n", " ").Replace("\r", " ").Replace("\t", " "));
                    }
                }
            }
            sb.AppendFormat("Machine={0};", Environment.MachineName);
            return sb.ToString();
        }

        #endregion

        #region SQLite

        /// <summary>
        /// Runs a statement on a SQLite command and ignores any error, as the upgrades of device
        /// databases need (a column already added, a table missing in an older version).
        /// </summary>
        public static void ExecSQLiteStatement_NoError(SQLiteCommand cmd, string sql)
        {
            try
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns journaling and synchronous writes off on a SQLite connection, for the bulk writes
        /// of a device database that is rebuilt from scratch when a run fails.
        /// </summary>
        public static void SQLite_Pragmas(SQLiteConnection conn)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = "PRAGMA journal_mode = OFF";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "PRAGMA synchronous = 0";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the single quotes from the text columns of a device's SQLite database, so that
        /// its values can be put in SQL text. Only the given table and column when named, all
        /// tables and text columns otherwise.
        /// </summary>
        public static void LimpaPlicasInSQLiteDB(string fileName, string tabela = "", string campo = "")
        {
            using (SQLiteConnection conn = new SQLiteConnection(ConnStrDB(fileName)))
            {
                conn.Open();
                System.Collections.Generic.List<string> tables = new System.Collections.Generic.List<string>();
                using (SQLiteCommand cmd = new SQLiteCommand("Select name from sqlite_master Where type='table' and name not like 'sqlite_%'", conn))
                using (SQLiteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string t = dr.GetString(0);
                        if (string.IsNullOrEmpty(tabela) || t.Equals(tabela, StringComparison.OrdinalIgnoreCase)) tables.Add(t);
                    }
                }

                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    foreach (string t in tables)
                    {
                        string qt = "\"" + t.Replace("\"", "\"\"") + "\"";
                        System.Collections.Generic.List<string> cols = new System.Collections.Generic.List<string>();
                        using (SQLiteCommand cmd = new SQLiteCommand(string.Format("PRAGMA table_info({0})", qt), conn, tr))
                        using (SQLiteDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string c = dr["name"].ToString();
                                string type = dr["type"].ToString().ToUpper();
                                bool text = type.Length == 0 || type.Contains("CHAR") || type.Contains("TEXT") || type.Contains("CLOB");
                                if (text && (string.IsNullOrEmpty(campo) || c.Equals(campo, StringComparison.OrdinalIgnoreCase))) cols.Add(c);
                            }
                        }
                        foreach (string c in cols)
                        {
                            string qc = "\"" + c.Replace("\"", "\"\"") + "\"";
                            using (SQLiteCommand cmd = new SQLiteCommand(string.Format("Update {0} Set {1}=Replace({1}, '''', '') Where typeof({1})='text' and {1} like '%''%'", qt, qc), conn, tr))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    tr.Commit();
                }
            }
        }

        #endregion
    }
}
