/*
 * Serves a meter-reading app on Android devices with SQLite files that it builds from, and reads
 * back into, a SQL Server company database. SQLToSQLite_AGLeitura checks the access code and the
 * license, then has CriaDBAGLeitura create an empty SQLite file with a "___" suffix. It returns
 * that file's final name at once, while a BackgroundWorker runs SQLToSQLite_AGLeitura0 to copy
 * company data, meter summaries, recent readings history and itineraries into it. The worker
 * renames the file to drop the suffix when it succeeds, or records the error in
 * MainMod.preparedb_erros under the final name. DeviceTOSQL_AGLeitura takes an uploaded device
 * file, stores its readings for later integration and replaces the user's itinerary on the server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Web.Services.Protocols;
using System.Text;
using System.IO;

namespace AndroidImportService
{
    /// <summary>
    /// Creates, fills and reads back device databases for meter readings; all work is done through
    /// explicit open/close calls on SQL Server and SQLite connections.
    /// </summary>
    public class CAGLeitura
    {

        /// <summary>
        /// Holds the worker started by the most recent SQLToSQLite_AGLeitura call; each call
        /// replaces it with a new worker.
        /// </summary>
        private BackgroundWorker bgwLoadDB;

        #region CriaDBAGLeitura
        /// <summary>
        /// Creates an empty SQLite file with the four device tables and returns its connection
        /// string, or "exp_" plus a message on failure; filecreated receives the path as soon as it
        /// is known, so a caller can learn it even when table creation fails.
        /// </summary>
        private string CriaDBAGLeitura(SqlConnection connSQL, string db, string uid, ref string filecreated)
        {
            string basePath = MainMod.GetServerBasePath();
            // The name is built from the base path, the database name, the user and the current
            // time down to the second, plus a ".db3___" suffix; e.g. db "Empresa" and uid "u1"
            // give "<base>\Empresa_u1_yyyy_MM_dd_HH_mm_ss.db3___".
            string fileName = string.Format("{0}\\{1}_{2}_{3}.db3___", basePath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            if (System.IO.File.Exists(fileName))
            {
                // Waiting one second before reporting "exp_exists" ensures that the caller's retry
                // builds a name with a later timestamp and so does not hit the same file again.
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = fileName;

            string sqlConnectionString = string.Format("Data Source={0};", fileName);

            // CreateFile makes an empty database file, and the connection then opens it to run the
            // schema statements.
            SQLiteConnection.CreateFile(fileName);
            SQLiteConnection connLite = new SQLiteConnection(sqlConnectionString);
            connLite.Open();
            var cmdLite = new SQLiteCommand(connLite);
            // With no rollback journal and no waiting on disk syncs, writes go faster but are not
            // protected against a crash; the file is rebuilt from scratch anyway.
            cmdLite.CommandText = "PRAGMA journal_mode = OFF"; // mais rapido
            cmdLite.ExecuteNonQuery();
            cmdLite.CommandText = "PRAGMA synchronous = 0";
            cmdLite.ExecuteNonQuery();
            StringBuilder sb = new StringBuilder();

            { //ParamGeral
                // Each table block uses a fresh builder, and on a SQLite error it closes the
                // command and connection and returns "exp_" plus the message, so later tables are
                // not created.
                sb = new StringBuilder();
                sb.Append("Create Table ParamGeral (");
                // NumRegisto is an autoincrement primary key here and in every other table, so
                // insert statements leave it out and SQLite numbers the rows.
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", NomeEmpresa text null COLLATE NOCASE");
                sb.Append(", ContribuinteEmpresa text null COLLATE NOCASE");
                sb.Append(", CasaDecQuant integer null");
                sb.Append(")");
                try
                {
                    cmdLite.CommandText = sb.ToString();
                    cmdLite.ExecuteNonQuery();
                    cmdLite.CommandText = "CREATE UNIQUE INDEX ParamGeral0 ON ParamGeral (NumRegisto)";
                    cmdLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); return string.Format("exp_{0}", ex.Message); }
            }

            { //MovLeituras
                // One row per meter identifier, holding the client, product, address and reading
                // statistics that SQLToSQLite_AGLeitura0 computes on the server.
                sb = new StringBuilder();
                sb.Append("Create Table MovLeituras (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Identificador text null COLLATE NOCASE");
                sb.Append(", Cliente text null COLLATE NOCASE");
                sb.Append(", ClienteDescricao text null COLLATE NOCASE");
                sb.Append(", AgrupamentoDescricao text null COLLATE NOCASE");
                sb.Append(", Produto text null COLLATE NOCASE");
                sb.Append(", ProdutoDescricao text null COLLATE NOCASE");

                sb.Append(", Morada text null COLLATE NOCASE");
                sb.Append(", Localidade text null COLLATE NOCASE");

                sb.Append(", Minimo real Null");
                sb.Append(", Maximo real Null");
                sb.Append(", UltLeitura real Null");
                sb.Append(", UltData text null COLLATE NOCASE");
                sb.Append(", NumContagens integer Null");
                sb.Append(")");
                try
                {
                    cmdLite.CommandText = sb.ToString();
                    cmdLite.ExecuteNonQuery();
                    cmdLite.CommandText = "CREATE INDEX IMovLeituras0 ON MovLeituras (Identificador)";
                    cmdLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); return string.Format("exp_{0}", ex.Message); }
            }

            { //MovLeiturasHist
                // Past readings per meter; RegistoServer and Guid are columns the server copy
                // fills or leaves empty, as SQLToSQLite_AGLeitura0 shows.
                sb = new StringBuilder();
                sb.Append("Create Table MovLeiturasHist (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Identificador text null COLLATE NOCASE");
                sb.Append(", Data text null COLLATE NOCASE");
                sb.Append(", Leitura real Null");
                sb.Append(", Faturado text null COLLATE NOCASE");
                sb.Append(", TipoFAC text null COLLATE NOCASE");
                sb.Append(", NumeroFAC text null COLLATE NOCASE");
                sb.Append(", DataFAC text null COLLATE NOCASE");
                sb.Append(", Estimativa text null COLLATE NOCASE");
                sb.Append(", RegistoServer integer Null");
                sb.Append(", Guid text null COLLATE NOCASE");
                sb.Append(")");
                try
                {
                    cmdLite.CommandText = sb.ToString();
                    cmdLite.ExecuteNonQuery();
                    // The index leads with Data, matching lookups by date and then by meter.
                    cmdLite.CommandText = "CREATE INDEX IMovLeiturasHist0 ON MovLeiturasHist (Data,Identificador)";
                    cmdLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); return string.Format("exp_{0}", ex.Message); }
            }

            { //ItinerarioLeituras
                // Visit order of meters for each user; the index covers user, meter and order
                // together.
                sb = new StringBuilder();
                sb.Append("Create Table ItinerarioLeituras (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Utilizador text null COLLATE NOCASE");
                sb.Append(", UtilizadorNome text null COLLATE NOCASE");
                sb.Append(", Identificador text null COLLATE NOCASE");
                sb.Append(", Ordem integer null ");

                sb.Append(")");
                try
                {
                    cmdLite.CommandText = sb.ToString();
                    cmdLite.ExecuteNonQuery();
                    cmdLite.CommandText = "CREATE INDEX ItinerarioLeituras0 ON ItinerarioLeituras (Utilizador, Identificador, Ordem)";
                    cmdLite.ExecuteNonQuery();
                }
                catch (SQLiteException ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); return string.Format("exp_{0}", ex.Message); }
            }
            // Reached only when all four tables were created; the returned connection string is
            // the success signal, since it does not start with "exp_".
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            return sqlConnectionString;
        }
        #endregion

        /// <summary>
        /// Public entry point that prepares a device database: it returns "exp_" plus a reason on a
        /// rejected request, or otherwise the final ".db3" path of a file that is still being
        /// filled in the background.
        /// </summary>
        public string SQLToSQLite_AGLeitura(string i_pp, string i_ser, string i_db, string i_l, string i_p, string i_ls, string i_lu, string i_lp, int i_numdiashist, string i_util)
        {
            // Requests without the expected access code are rejected before any license or
            // database work.
            if (i_pp != "<SERVICE_ACCESS_CODE>") { return "exp_invalid"; }
            try
            {
                var lic = new FenraTroLic();
                // Loads license data from the three license arguments; any exception from this
                // block is returned as "exp_" plus its message.
                LicencasMan.Licenca_File licInfo = lic.LicInfo(154826, i_ls, i_lu, i_lp);
                LicencasMan.Aplicacao MGR = null;
                MGR = licInfo.Lic.GetAplicacao("GEI123");
                if (MGR != null)
                {
                    // The contract end date is text and is compared as a string against today in
                    // "yyyy-MM-dd", which orders correctly only when both use the same zero-padded
                    // year-month-day form.
                    if (MGR.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", MGR.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            DateTime datai = DateTime.Now;

            SqlConnection connSQL = new SqlConnection();
            // This connection is opened here and closed after the file is created; it is passed to
            // CriaDBAGLeitura, but the data copy uses its own connections.
            connSQL.ConnectionString = MainMod.ConnStrManual(i_ser, i_db, i_l, i_p);
            connSQL.Open();

            string db_filename = ""; string connStrLite = "";
            // Only "exp_exists" repeats the attempt; success or any other "exp_" result ends the
            // loop, and the result is handed to the worker as its SQLite connection string.
            while (true)
            {
                db_filename = "";
                connStrLite = CriaDBAGLeitura(connSQL, i_db, i_l, ref db_filename);
                if (connStrLite.StartsWith("exp_"))
                {
                    if (connStrLite.ToLower() == "exp_exists")
                    {
                        continue;
                    }
                }
                break;
            }
            // The connection is closed before the background work starts, so the worker depends
            // only on the values copied into bgwArgs.
            connSQL.Close();
            connSQL.Dispose();

            // The worker receives all inputs in one object, because DoWork gets a single argument.
            var bgwArgs = new bgwArgs_AGLeitura_CriaDB();
            bgwArgs.connstrLite = connStrLite;
            bgwArgs.i_db = i_db;
            bgwArgs.i_l = i_l;
            bgwArgs.i_p = i_p;
            bgwArgs.i_pp = i_pp;
            bgwArgs.i_ser = i_ser;
            bgwArgs.db_filename = db_filename;
            bgwArgs.i_numdiashist = i_numdiashist;
            bgwArgs.i_util = i_util;

            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += bgwLoadDB_DoWork_AGLeitura;
            // RunWorkerAsync returns at once, so this method returns while the copy is still
            // running.
            bgwLoadDB.RunWorkerAsync(bgwArgs);

            // The error dictionary is created on first use; the worker writes failures into it
            // under the final file name.
            if (MainMod.preparedb_erros == null) { MainMod.preparedb_erros = new Dictionary<string, string>(); }

            // Removing the last three characters drops the "___" suffix, e.g. "X.db3___" becomes
            // "X.db3", which is the name the file gets once the worker finishes successfully.
            string retval = db_filename.Substring(0, db_filename.Length - 3);

            return retval;
        }

        /// <summary>
        /// Runs on a thread-pool thread: it fills the file and records a failure message under the
        /// final file name.
        /// </summary>
        private void bgwLoadDB_DoWork_AGLeitura(object sender, DoWorkEventArgs e)
        {
            var bgwArgs = (bgwArgs_AGLeitura_CriaDB)e.Argument;
            try
            {
                string res = SQLToSQLite_AGLeitura0(bgwArgs.i_pp, bgwArgs.i_ser, bgwArgs.i_db, bgwArgs.i_l, bgwArgs.i_p, bgwArgs.connstrLite, bgwArgs.db_filename, bgwArgs.i_numdiashist, bgwArgs.i_util);
                // An empty result is success; any other text is the error message.
                e.Result = (res.Trim().Length == 0);
                // The key uses the same suffix trimming as the name returned to the caller, so
                // both refer to the same "X.db3" entry.
                if (!((bool)e.Result)) { string key = bgwArgs.db_filename.Substring(0, bgwArgs.db_filename.Length - 3); MainMod.preparedb_erros[key] = res; }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies server data into the prepared SQLite file in four sections and returns "" on
        /// success or "exp_&lt;section&gt; &lt;message&gt;" on the first failure. Every failure
        /// path closes what it has opened before returning.
        /// </summary>
        private string SQLToSQLite_AGLeitura0(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, int numdiashist, string i_util)
        {
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex2)
            {
                return string.Format("exp_{0}", ex2.Message);
            }
            // A second connection is opened and closed at once only to test that the server
            // accepts it; its failure is reported like the first.
            SqlConnection connSQL2 = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                connSQL2.Open();
                connSQL2.Close();
            }
            catch (Exception ex2)
            {
                return string.Format("exp_{0}", ex2.Message);
            }
            var cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // Command timeout comes from MainMod and applies to all four source queries.
            cmdSQL.CommandTimeout = MainMod.cmdTimeout;

            // The connection string is the one CriaDBAGLeitura returned for the ".db3___" file.
            var connLite = new SQLiteConnection(connstrLite);
            try
            {
                connLite.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            SQLiteCommand cmdLite;
            cmdLite = new SQLiteCommand();
            cmdLite.Connection = connLite;
            try
            {
                // These settings belong to the connection, so this new connection has to set them
                // again to get the fast write mode.
                cmdLite.CommandText = "PRAGMA journal_mode = OFF"; // mais rapido
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "PRAGMA synchronous = 0";
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            StringBuilder sb = new StringBuilder();
            StringBuilder sbInsert = new StringBuilder();

            {///// ParamGeral
                // Company parameters: only the first row of the server table is copied, and if
                // there is none the device table stays empty.
                sb = new StringBuilder();
                sb.Append("SELECT ParamGeral.NomeEmpresa, ParamGeral.ContribuinteEmpresa, ParamGeral.CasaDecQuant ");
                sb.Append("FROM ParamGeral WITH (nolock) ");
                cmdSQL.CommandText = sb.ToString();

                try
                {
                    SqlDataReader drSQL = cmdSQL.ExecuteReader();
                    if (drSQL.Read())
                    {
                        cmdLite.Parameters.Clear();
                        cmdLite.Parameters.Add("@NomeEmpresa", System.Data.DbType.String).Value = drSQL["NomeEmpresa"].ToString();
                        cmdLite.Parameters.Add("@ContribuinteEmpresa", System.Data.DbType.String).Value = drSQL["ContribuinteEmpresa"].ToString();
                        // The decimal-places setting is converted through MainMod.drint before
                        // being bound as a small integer.
                        cmdLite.Parameters.Add("@CasaDecQuant", System.Data.DbType.Int16).Value = MainMod.drint(drSQL["CasaDecQuant"]);
                        sbInsert = new StringBuilder();
                        sbInsert.Append("Insert Into ParamGeral (");
                        sbInsert.Append("NomeEmpresa, ContribuinteEmpresa, CasaDecQuant ");
                        sbInsert.Append(") values (");
                        sbInsert.Append("@NomeEmpresa, @ContribuinteEmpresa,@CasaDecQuant ");
                        sbInsert.Append(")");
                        cmdLite.CommandText = sbInsert.ToString();
                        try { cmdLite.ExecuteNonQuery(); }
                        catch (Exception ex) { drSQL.Close(); cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "ParamGeral", ex.Message); }
                    }
                    drSQL.Close();
                }
                catch (Exception ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "ParamGeral", ex.Message); }
            }

            {
                // Meter summary: one row per meter whose collection flag is 'Sim', ordered by
                // client, with statistics worked out by subqueries on the server's readings table.
                sb = new StringBuilder();
                sbInsert = new StringBuilder();
                sb.AppendLine("SELECT ");
                sb.AppendLine(" Clientes_Leituras.Identificador as Identificador");
                sb.AppendLine(",Clientes_Leituras.Cliente as Cliente ");
                sb.AppendLine(",Clientes.Descricao as ClienteDescricao");
                sb.AppendLine(",IsNull(TabAgrupamentos.Descricao ,'') as AgrupamentoDescricao");
                sb.AppendLine(",Clientes_Leituras.Produto as Produto");
                sb.AppendLine(",Produtos.Descricao as ProdutoDescricao");
                // Minimo is the smallest Diferenca among collected readings with a positive
                // Quantidade, and Maximo the largest among collected readings of any quantity;
                // with no matching rows both become 0.
                sb.AppendLine(",IsNull((Select MIN(MovLeituras.Diferenca) from MovLeituras Where MovLeituras.Identificador=Clientes_Leituras.Identificador and MovLeituras.ProdutoRecolha='Sim' and MovLeituras.Quantidade>0 ),0) as Minimo");
                sb.AppendLine(",IsNull((Select Max(MovLeituras.Diferenca) from MovLeituras Where MovLeituras.Identificador=Clientes_Leituras.Identificador and MovLeituras.ProdutoRecolha='Sim' ),0) as Maximo");
                // The latest reading and its date both take the top row ordered by Data and then
                // NumRegisto descending, so readings on the same day are resolved by the higher
                // record number.
                sb.AppendLine(",IsNull((Select Top 1 MovLeituras.Quantidade from MovLeituras Where MovLeituras.Identificador=Clientes_Leituras.Identificador  order by MovLeituras.Data Desc,MovLeituras.NumRegisto DESC  ),0) as UltLeitura");
                sb.AppendLine(",IsNull((Select Top 1 MovLeituras.Data from MovLeituras Where MovLeituras.Identificador=Clientes_Leituras.Identificador  order by MovLeituras.Data Desc,MovLeituras.NumRegisto DESC  ),'') as UltData");
                // NumContagens counts collected readings whose InicioContagem is 0, or 0 when
                // there are none.
                sb.AppendLine(",IsNull((Select Count(MovLeituras.NumRegisto) from MovLeituras Where MovLeituras.Identificador=Clientes_Leituras.Identificador and InicioContagem=0  and MovLeituras.ProdutoRecolha='Sim'),0) as NumContagens ");

                // MoradaContador '000' selects the client's main address; any other code selects
                // the matching row of the client's address list through the left join below, and a
                // missing match gives null.
                sb.AppendLine(",(Case Clientes_Leituras.MoradaContador ");
                sb.AppendLine("When '000' Then Clientes.Morada ");
                sb.AppendLine("Else ClientesMoradasLE.Morada");
                sb.AppendLine("End) as Morada ");
                sb.AppendLine(",(Case Clientes_Leituras.MoradaContador ");
                sb.AppendLine("When '000' Then Clientes.Local");
                sb.AppendLine("Else ClientesMoradasLE.Local");
                sb.AppendLine("End) as Localidade");

                sb.AppendLine(" FROM Clientes_Leituras WITH (NoLock) ");
                sb.AppendLine(" INNER JOIN Clientes ON Clientes_Leituras.Cliente=Clientes.Codigo ");
                sb.AppendLine(" INNER JOIN Produtos ON Produtos.Codigo=Clientes_Leituras.Produto ");
                sb.AppendLine(" LEFT OUTER JOIN TabAgrupamentos ON TabAgrupamentos.Codigo=Clientes_Leituras.Agrupamento ");
                sb.AppendLine(" Left Outer Join ClientesMoradas as ClientesMoradasLE With (NoLock) on  ClientesMoradasLE.Cliente = Clientes_Leituras.Cliente and ClientesMoradasLE.Codigo = Clientes_Leituras.MoradaContador");
                sb.AppendLine(" WHERE Clientes_Leituras.ProdutoRecolha='Sim'");

                sb.AppendLine(" ORDER by Clientes_Leituras.Cliente");


                cmdSQL.CommandText = sb.ToString();
                cmdSQL.Parameters.Clear();

                cmdLite.Parameters.Clear();

                // Parameters are declared once with their types and only their values change per
                // row, so one insert command serves the whole result set.
                cmdLite.Parameters.Add("@Identificador", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Cliente", System.Data.DbType.String);
                cmdLite.Parameters.Add("@ClienteDescricao", System.Data.DbType.String);
                cmdLite.Parameters.Add("@AgrupamentoDescricao", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Produto", System.Data.DbType.String);
                cmdLite.Parameters.Add("@ProdutoDescricao", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Minimo", System.Data.DbType.Decimal);
                cmdLite.Parameters.Add("@Maximo", System.Data.DbType.Decimal);
                cmdLite.Parameters.Add("@UltLeitura", System.Data.DbType.Decimal);
                cmdLite.Parameters.Add("@UltData", System.Data.DbType.String);

                cmdLite.Parameters.Add("@Morada", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Localidade", System.Data.DbType.String);

                cmdLite.Parameters.Add("@NumContagens", System.Data.DbType.Int32);


                sbInsert.Append("Insert Into MovLeituras (");
                sbInsert.Append("Identificador,  Cliente, ClienteDescricao, AgrupamentoDescricao, Produto, ProdutoDescricao, Minimo, Maximo, UltLeitura, UltData, Morada, Localidade, NumContagens ");
                sbInsert.Append(") Values (");
                sbInsert.Append("@Identificador,  @Cliente, @ClienteDescricao, @AgrupamentoDescricao, @Produto, @ProdutoDescricao, @Minimo, @Maximo, @UltLeitura, @UltData, @Morada, @Localidade, @NumContagens ");
                sbInsert.Append(")");
                cmdLite.CommandText = sbInsert.ToString();
                try
                {
                    SqlDataReader drSQL = cmdSQL.ExecuteReader();

                    while (drSQL.Read())
                    {
                        try
                        {
                            // ToString turns database nulls into empty strings, so text columns on
                            // the device receive "" instead of null.
                            cmdLite.Parameters["@Identificador"].Value = drSQL["Identificador"].ToString();
                            cmdLite.Parameters["@Cliente"].Value = drSQL["Cliente"].ToString();
                            cmdLite.Parameters["@ClienteDescricao"].Value = drSQL["ClienteDescricao"].ToString();
                            cmdLite.Parameters["@AgrupamentoDescricao"].Value = drSQL["AgrupamentoDescricao"].ToString();
                            cmdLite.Parameters["@Produto"].Value = drSQL["Produto"].ToString();
                            cmdLite.Parameters["@ProdutoDescricao"].Value = drSQL["ProdutoDescricao"].ToString();
                            cmdLite.Parameters["@Minimo"].Value = MainMod.drdecimal(drSQL["Minimo"]);
                            cmdLite.Parameters["@Maximo"].Value = MainMod.drdecimal(drSQL["Maximo"]);
                            cmdLite.Parameters["@UltLeitura"].Value = MainMod.drdecimal(drSQL["UltLeitura"]);
                            cmdLite.Parameters["@UltData"].Value = drSQL["UltData"].ToString();
                            cmdLite.Parameters["@Morada"].Value = drSQL["Morada"].ToString();
                            cmdLite.Parameters["@Localidade"].Value = drSQL["Localidade"].ToString();
                            // NumContagens is passed as text into an Int32 parameter, to be
                            // converted when the command runs.
                            cmdLite.Parameters["@NumContagens"].Value = drSQL["NumContagens"].ToString();

                            // Any failing row ends the whole copy with "exp_MovLeituras" and its
                            // message; rows already inserted stay in the file.
                            cmdLite.ExecuteNonQuery();

                        }
                        catch (Exception ex) { drSQL.Close(); cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeituras", ex.Message); }
                    }
                    drSQL.Close();

                }
                catch (Exception ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeituras", ex.Message); }
            }

            { //// MovLeiturasHist (ultimos numdiashist dias)
                sb = new StringBuilder();
                sbInsert = new StringBuilder();
                // Truncating to midnight before subtracting makes the cutoff a whole day; e.g.
                // numdiashist 30 takes today at 00:00 minus 30 days, and readings dated on or
                // after that day are copied.
                DateTime dat = DateTime.Now;
                dat = dat.AddMilliseconds(dat.Millisecond * -1);
                dat = dat.AddSeconds(dat.Second * -1);
                dat = dat.AddMinutes(dat.Minute * -1);
                dat = dat.AddHours(dat.Hour * -1);
                string data = dat.AddDays(numdiashist * -1).ToString("yyyy-MM-dd");
                // The cutoff is placed in the SQL text as a "yyyy-MM-dd" string, so the comparison
                // depends on how the server's Data column compares to such a string.
                sb.AppendFormat("SELECT * from MovLeituras Where Data>='{0}' Order by Data Desc", data);
                cmdSQL.CommandText = sb.ToString();
                cmdSQL.Parameters.Clear();

                cmdLite.Parameters.Clear();
                cmdLite.Parameters.Add("@Identificador", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Leitura", System.Data.DbType.Decimal);
                cmdLite.Parameters.Add("@Data", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Faturado", System.Data.DbType.String);
                cmdLite.Parameters.Add("@TipoFAC", System.Data.DbType.String);
                cmdLite.Parameters.Add("@NumeroFAC", System.Data.DbType.String);
                cmdLite.Parameters.Add("@DataFAC", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Estimativa", System.Data.DbType.String);
                cmdLite.Parameters.Add("@RegistoServer", System.Data.DbType.Int32);

                sbInsert.Append("Insert Into MovLeiturasHist (");
                sbInsert.Append("Identificador,  Leitura, Data, Faturado, TipoFAC, NumeroFAC, DataFAC, Estimativa, RegistoServer");
                sbInsert.Append(") Values (");
                // RegistoServer is always 1 for rows copied here, marking them as coming from the
                // server; Guid is left null.
                sbInsert.Append("@Identificador,  @Leitura, @Data, @Faturado, @TipoFAC, @NumeroFAC, @DataFAC, @Estimativa, 1 ");
                sbInsert.Append(")");
                cmdLite.CommandText = sbInsert.ToString();
                try
                {
                    SqlDataReader drSQL = cmdSQL.ExecuteReader();

                    while (drSQL.Read())
                    {
                        try
                        {
                            cmdLite.Parameters["@Identificador"].Value = drSQL["Identificador"].ToString();
                            cmdLite.Parameters["@Leitura"].Value = MainMod.drdecimal(drSQL["Quantidade"]);
                            cmdLite.Parameters["@Data"].Value = drSQL["Data"].ToString();
                            // The server column is spelt Facturado while the device column is
                            // Faturado.
                            cmdLite.Parameters["@Faturado"].Value = drSQL["Facturado"].ToString();
                            cmdLite.Parameters["@TipoFAC"].Value = drSQL["TipoFAC"].ToString();
                            cmdLite.Parameters["@NumeroFAC"].Value = drSQL["NumeroFAC"].ToString();
                            cmdLite.Parameters["@DataFAC"].Value = drSQL["DataFAC"].ToString();
                            cmdLite.Parameters["@Estimativa"].Value = drSQL["Estimativa"].ToString();

                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex) { drSQL.Close(); cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeiturasHist", ex.Message); }
                    }
                    drSQL.Close();
                }
                catch (Exception ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeiturasHist", ex.Message); }
            }


            //Itinerario
            {
                // Itinerary rows joined to the user table, so the device also gets each user's
                // login as UtilizadorNome.
                sb = new StringBuilder();
                sbInsert = new StringBuilder();
                sb.AppendLine("Select ItinerarioLeituras.Utilizador, ItinerarioLeituras.Identificador, ItinerarioLeituras.Ordem, Utilizador.Login as UtilizadorNome");
                sb.AppendLine("from ItinerarioLeituras ");
                sb.AppendLine("Inner Join Utilizador on Utilizador.Codigo = ItinerarioLeituras.Utilizador ");
                cmdSQL.Parameters.Clear();
                cmdSQL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = i_util;

                cmdSQL.CommandText = sb.ToString();
                cmdLite.Parameters.Clear();

                cmdLite.Parameters.Add("@Utilizador", System.Data.DbType.String);
                cmdLite.Parameters.Add("@UtilizadorNome", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Identificador", System.Data.DbType.String);
                cmdLite.Parameters.Add("@Ordem", System.Data.DbType.Int32);

                sbInsert.Append("Insert Into ItinerarioLeituras (");
                sbInsert.Append("Utilizador, UtilizadorNome, Identificador, Ordem");
                sbInsert.Append(") Values (");
                sbInsert.Append("@Utilizador, @UtilizadorNome, @Identificador, @Ordem");
                sbInsert.Append(")");
                cmdLite.CommandText = sbInsert.ToString();
                try
                {
                    SqlDataReader drSQL = cmdSQL.ExecuteReader();

                    while (drSQL.Read())
                    {
                        try
                        {
                            cmdLite.Parameters["@Utilizador"].Value = drSQL["Utilizador"].ToString();
                            cmdLite.Parameters["@UtilizadorNome"].Value = drSQL["UtilizadorNome"].ToString();
                            cmdLite.Parameters["@Identificador"].Value = drSQL["Identificador"].ToString();
                            // Ordem is converted through MainMod.drint before being bound.
                            cmdLite.Parameters["@Ordem"].Value = MainMod.drint(drSQL["Ordem"]);
                            cmdLite.ExecuteNonQuery();
                        }
                        catch (Exception ex) { drSQL.Close(); cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeiturasHist", ex.Message); }
                    }
                    drSQL.Close();

                }
                catch (Exception ex) { cmdLite.Dispose(); connLite.Close(); connLite.Dispose(); cmdSQL.Dispose(); connSQL.Close(); connSQL.Dispose(); return string.Format("exp_{0} {1}", "MovLeiturasHist", ex.Message); }
            }

            // Reached only after every section has succeeded.
            cmdLite.Dispose();
            connLite.Close();
            connLite.Dispose();
            cmdSQL.Dispose();
            connSQL.Close();
            connSQL.Dispose();
            // Renaming to the name without "___" happens only after all data is written and the
            // connection is closed, so a file under the final ".db3" name is complete.
            System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));

            return "";
        }

        /// <summary>
        /// Receives a device database as bytes, writes it under the base path and copies its
        /// readings and itinerary to SQL Server; returns "" on success, otherwise a message that is
        /// kept in retval.
        /// </summary>
        public string DeviceTOSQL_AGLeitura(string pp, string s, string db, string u, string p, string db_filename, byte[] db_data, string utilizador, string i_ls, string i_lu, string i_lp)
        {
            // Same access code and license checks as SQLToSQLite_AGLeitura, with the same "exp_"
            // messages.
            if (pp != "<SERVICE_ACCESS_CODE>") { return "exp_invalid"; }
            try
            {
                var lic = new FenraTroLic();
                LicencasMan.Licenca_File licInfo = lic.LicInfo(154826, i_ls, i_lu, i_lp);
                LicencasMan.Aplicacao MGR = null;
                MGR = licInfo.Lic.GetAplicacao("GEI123");
                if (MGR != null)
                {
                    if (MGR.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", MGR.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            string retval = "";

            string basePath = MainMod.GetServerBasePath();
            string connFile = string.Format("{0}\\{1}", basePath, db_filename);
            // db_filename comes from the caller, so the joined path is checked to resolve inside
            // the base folder before anything is written to it.
            if (!FicheiroDentroDaPasta(basePath, connFile))
            {
                return "exp_Ficheiro inválido!";
            }

            var connSQLite = new SQLiteConnection(MainMod.ConnStrDB(connFile));
            var connSQL = new SqlConnection();
            connSQL.ConnectionString = MainMod.ConnStrManual(s, db, u, p);

            var cmdLite = new SQLiteCommand(connSQLite);
            var cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;

            try
            {
                //grava ficheiro para disco
                try
                {
                    // FileMode.Create replaces any existing file of that name with the uploaded
                    // bytes.
                    FileStream objfilestream = new FileStream(connFile, FileMode.Create);
                    objfilestream.Write(db_data, 0, db_data.Length);
                    objfilestream.Close();
                }
                catch (Exception exf) { retval = exf.Message; }

                //Processa ficheiro
                connSQLite.Open();
                DateTime datai = DateTime.Now;
                connSQL.Open();


                { //copia registos da MovLeituras do device para BD SQL               
                    // Device readings are read in insertion order and each becomes a pending row
                    // on the server.
                    cmdLite.CommandText = "Select * from MovLeituras order by NumRegisto";
                    var drGeral = cmdLite.ExecuteReader();
                    cmdSQL.CommandText = "INSERT INTO MovLeiturasREC (Data,Cliente,Identificador,Quantidade,Origem,Integrado,Utilizador) VALUES (@Data,@Cliente,@Identificador,@Quantidade,@Origem,@Integrado,@Utilizador)";
                    cmdSQL.Parameters.Add("@Data", SqlDbType.VarChar, 10);
                    cmdSQL.Parameters.Add("@Cliente", SqlDbType.VarChar, 10);
                    cmdSQL.Parameters.Add("@Identificador", SqlDbType.VarChar, 20);
                    cmdSQL.Parameters.Add("@Quantidade", SqlDbType.Money);
                    cmdSQL.Parameters.Add("@Origem", SqlDbType.Int);
                    cmdSQL.Parameters.Add("@Integrado", SqlDbType.Int);
                    cmdSQL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);

                    // Every row is inserted with Origem 2 and Integrado 0 for the given user; an
                    // insert failure here ends the whole method through the outer catch.
                    while (drGeral.Read())
                    {
                        string ident = drGeral["Identificador"].ToString();
                        string cliente = drGeral["Cliente"].ToString();
                        string mdata = drGeral["Data"].ToString();
                        decimal quantidade = MainMod.drdecimal(drGeral["Leitura"]);

                        cmdSQL.Parameters["@Data"].Value = mdata;
                        cmdSQL.Parameters["@Cliente"].Value = cliente;
                        cmdSQL.Parameters["@Identificador"].Value = ident;
                        cmdSQL.Parameters["@Quantidade"].Value = quantidade;
                        cmdSQL.Parameters["@Origem"].Value = 2;
                        cmdSQL.Parameters["@Integrado"].Value = 0;
                        cmdSQL.Parameters["@Utilizador"].Value = utilizador;
                        cmdSQL.ExecuteNonQuery();
                    }
                    drGeral.Close(); drGeral.Dispose();

                    // The server itinerary for this user is deleted before it is rebuilt from the
                    // device, so the device copy fully replaces it.
                    cmdSQL.Parameters.Clear();
                    //limpa o Itinerario no Server
                    cmdSQL.CommandText = "Delete from ItinerarioLeituras Where Utilizador=@Utilizador";
                    cmdSQL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                    cmdSQL.ExecuteNonQuery();

                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@Identificador", SqlDbType.VarChar, 20);
                    cmdSQL.Parameters.Add("@Ordem", SqlDbType.BigInt, 20);
                    cmdSQL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);

                    // Rebuilding uses the device rows for the same user ordered by their Ordem,
                    // but stores a new sequence instead of the device values.
                    cmdSQL.CommandText = "Insert Into ItinerarioLeituras (Utilizador, Identificador, Ordem) values (@Utilizador, @Identificador, @Ordem)";

                    cmdLite.Parameters.Clear();
                    cmdLite.CommandText = "Select * from ItinerarioLeituras Where Utilizador=@Utilizador Order By ItinerarioLeituras.Ordem";
                    cmdLite.Parameters.Add("@Utilizador", System.Data.DbType.String).Value = utilizador;
                    // Orders are renumbered from 1; e.g. device orders 5, 9 and 12 are stored as
                    // 1, 2 and 3.
                    int ordem = 1;
                    var drItin = cmdLite.ExecuteReader();
                    while (drItin.Read())
                    {
                        string ident = drItin["Identificador"].ToString();
                        string util = drItin["Utilizador"].ToString();

                        cmdSQL.Parameters["@Utilizador"].Value = util;
                        cmdSQL.Parameters["@Identificador"].Value = ident;
                        cmdSQL.Parameters["@Ordem"].Value = ordem;
                        // The counter advances before the insert, so a row whose insert fails
                        // leaves a gap, e.g. a failure on the second row gives orders 1 and 3.
                        ordem++;
                        try
                        {
                            // Failures on single itinerary rows are swallowed, so the remaining
                            // rows are still inserted.
                            cmdSQL.ExecuteNonQuery();
                        }
                        catch (Exception Exitin) { }
                    }
                }
            }
            catch (Exception ex) { retval = string.Format("exp_{0}", ex.Message); }
            finally
            {
                cmdLite.Dispose();
                connSQL.Close(); connSQL.Dispose();
                connSQLite.Close(); connSQLite.Dispose();
            }
            // The uploaded file is deleted only when everything succeeded; on any message it stays
            // on disk.
            if (retval.Trim().Length == 0)
            {
                try
                {
                    System.IO.File.Delete(connFile);
                }
                catch (Exception ex) { }
            }

            return retval;
        }

        /// <summary>
        /// Tells whether filePath resolves to a location strictly inside basePath, comparing
        /// case-insensitively.
        /// </summary>
        private static bool FicheiroDentroDaPasta(string basePath, string filePath)
        {
            try
            {
                // The trailing separator makes a sibling folder fail the test, e.g. base "C:\base"
                // gives "C:\base\", which "C:\base2\f.db3" does not start with.
                string baseFull = Path.GetFullPath(string.Format("{0}\\", basePath));
                // GetFullPath resolves ".." parts, so "C:\base\..\f.db3" becomes "C:\f.db3" and
                // fails the prefix test.
                string fileFull = Path.GetFullPath(filePath);
                // The length check rejects the base folder itself, which matches the prefix but
                // names no file inside it.
                return fileFull.Length > baseFull.Length && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path the framework cannot resolve counts as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Carries the inputs of one SQLToSQLite_AGLeitura call to its background worker;
        /// db_filename is the ".db3___" path and connstrLite is the value CriaDBAGLeitura returned.
        /// </summary>
        private class bgwArgs_AGLeitura_CriaDB
        {
            public string db_filename;
            public string i_util = "";

            public string i_pp = "";
            public string i_ser = "";
            public string i_db = "";
            public string i_l = "";
            public string i_p = "";
            public int i_numdiashist = 0;

            public string connstrLite = "";
        }
    }
}
