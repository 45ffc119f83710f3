/*
 * Builds SQLite database files from a SQL Server database for a mobile client, and writes event
 * records from an uploaded SQLite file back into SQL Server. For an export,
 * SQLToSQLite_AWVendedor_Ev checks a passcode, the licence and the device, then
 * SQLToSQLite_AWVendedor_Ev0 creates an empty schema file whose name ends in "___" and starts a
 * BackgroundWorker that fills it table by table and finally renames it without those three
 * characters. The caller gets the final name at once; the file appears under that name only when
 * the copy succeeds, otherwise the error text is stored in MainMod.preparedb_erros under the same
 * name. GetHistoricoMaquina follows the same create, fill and rename pattern for one machine's
 * history, and DeviceToSQL_Ev reads TabEventos from an uploaded file and inserts or updates the
 * rows inside a SQL Server transaction. CaminhoDentroDe keeps every path built from request values
 * inside the server base path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace AndroidImportService
 {
    /// <summary>
    /// Groups the export and import routines; the only instance state is the worker field, which
    /// each export start overwrites. Errors travel back as strings starting with "exp_" (or "exi_"
    /// for event clashes) rather than as exceptions, and callers test that prefix.
    /// </summary>
    public class cAwVendedor_Mar
    {
        /// <summary>
        /// Holds the BackgroundWorker most recently started by SQLToSQLite_AWVendedor_Ev0 or
        /// GetHistoricoMaquina; a later call on the same instance replaces the reference, while an
        /// earlier worker keeps running on its own.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgwLoadDB;

        /// <summary>
        /// Runs on the worker thread and fills the schema file made by CriaDBAWVendedor_Ev: it
        /// opens SQL Server and SQLite connections, copies seventeen tables in a fixed order, from
        /// ConfigEventos and TabEventos through the customer, supplier, work and product tables to
        /// Utilizador, and finally renames the file. It returns an empty string on success and an
        /// "exp_" message naming the failed table otherwise; a failure stops the run at that table,
        /// so earlier tables stay filled and the file keeps its "___" name.
        /// </summary>
        private string SQLToSQLite_AWVendedor0_Ev(string i_pp, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string utilizador, string deviceid
            , int importaImg, int fontSize, int imgSize)
        {
            string res = "";
            // The main SQL Server connection, read by every bulk copy below; an open failure
            // returns its message prefixed "exp_" before any SQLite work starts.
            SqlConnection sqlConn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            { sqlConn.Open(); }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            //criar tabela apoio no SQl Server
            //-----------------------------------------------------------------
            MainMod.CriaTabelaApoio_WelraNor(sqlConn);
            //-----------------------------------------------------------------

            SqlConnection sqlConnRR = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            // Opens and immediately closes a second connection with the same settings, so the
            // export stops here with "exp_" if a further connection to the server cannot be
            // established; nothing else uses this connection.
            try
            {
                sqlConnRR.Open();
                sqlConnRR.Close();
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            // Set up with MainMod.cmdTimeout and disposed together with the two connections on
            // every exit path below.
            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = sqlConn;
            sqlCmd.CommandTimeout = MainMod.cmdTimeout;

            // connstrLite is the "Data Source=..." string returned by CriaDBAWVendedor_Ev, so this
            // opens the "___" file that the schema step has just created.
            SQLiteConnection sqliteConn = new SQLiteConnection(connstrLite);
            try { sqliteConn.Open(); }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            SQLiteCommand sqliteCmd = new SQLiteCommand();
            sqliteCmd.Connection = sqliteConn;

            try
            {
                // Turns off the rollback journal and disk syncing for this connection, which
                // speeds up the bulk inserts at the cost of durability; an interrupted copy can
                // leave the file inconsistent, but it would still carry its "___" name. These
                // settings apply per connection, so they are set again here after the schema step
                // set them on its own connection.
                sqliteCmd.CommandText = "PRAGMA journal_mode = OFF";
                sqliteCmd.ExecuteNonQuery();

                sqliteCmd.CommandText = "PRAGMA synchronous = 0";
                sqliteCmd.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                // Each catch below releases the SQLite command and connection, then the SQL Server
                // command and connection, before returning; a new copy step needs the same six
                // calls in its catch.
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", exp.Message);
            }

            StringBuilder sb = new StringBuilder();

            // Copies the whole ConfigEventos table into the SQLite table that
            // CSQLSQLite.SQLTable_To_SQLiteCreateScript created for the same name, so no column
            // list has to be kept in step here.
            sb.AppendLine("Select  * ");
            sb.AppendLine("from ConfigEventos ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "ConfigEventos", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "ConfigEventos", exp.Message);
            }

            //TabEventos
            sb = new StringBuilder();
            // NumRegOri keeps the server's NumRegisto and Avisou starts at 0 for every row; these
            // two extra columns match the ", Avisou int null, NumRegOri int null" text added when
            // the SQLite TabEventos table was created, so both places must change together. The
            // NumRegisto = NumRegisto test holds for every row with a non-null NumRegisto.
            sb.AppendLine("Select  TabEventos.*, TabEventos.NumRegisto as NumRegOri, 0 as Avisou ");
            sb.AppendLine("from TabEventos ");
            sb.AppendLine("Where TabEventos.NumRegisto = TabEventos.NumRegisto ");
            // Keeps events with an empty UtilizadorAviso or whose semicolon-separated
            // UtilizadorAviso list contains the user. Both sides are wrapped in semicolons so only
            // whole entries match: for user "AB", the list "XY;AB" becomes ";XY;AB;" and contains
            // ";AB;", while "ABC" becomes ";ABC;" and does not. Single quotes in the user are
            // doubled and a null user is treated as empty.
            sb.AppendFormat("and (TabEventos.UtilizadorAviso='' or Charindex(';{0};', ';' + TabEventos.UtilizadorAviso + ';') > 0) ", (utilizador ?? "").Replace("'", "''"));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabEventos", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabEventos", exp.Message);
            }

            sb = new StringBuilder();
            // TabSituacao is copied in full, like ConfigEventos, into a table whose shape came
            // from SQLTable_To_SQLiteCreateScript.
            sb.AppendLine("Select * from TabSituacao ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabSituacao", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabSituacao", exp.Message);
            }

            sb = new StringBuilder();
            // These eleven columns are exactly the non-key columns of the hand-built SQLite
            // Clientes table; NumRegisto is not selected, so SQLite numbers the rows through its
            // autoincrement key. Adding a column means changing both this list and the Create
            // Table in CriaDBAWVendedor_Ev.
            sb.AppendLine("Select Codigo, Descricao, Contribuinte, Grupo, Familia, SubFamilia, Telefone, Telemovel, Fax, Email, Situacao  from Clientes ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "Clientes", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "Clientes", exp.Message);
            }

            sb = new StringBuilder();
            // The group, family and sub-family lookup tables for customers, suppliers and products
            // all carry only Codigo and Descricao, matching their two-column SQLite definitions.
            sb.AppendLine("Select Codigo, Descricao from TabGrupoCli ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabGrupoCli", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabGrupoCli", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabFamCli ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabFamCli", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabFamCli", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabSubFamCli ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabSubFamCli", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabSubFamCli", exp.Message);
            }

            //-----------------------------------------------------------------
            sb = new StringBuilder();
            // Suppliers use the same eleven-column shape as Clientes, and the SQLite Fornece table
            // mirrors it column for column.
            sb.AppendLine("Select Codigo, Descricao, Contribuinte, Grupo, Familia, SubFamilia, Telefone, Telemovel, Fax, Email, Situacao from Fornece ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "Fornece", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "Fornece", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabGrupoFor ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabGrupoFor", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabGrupoFor", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabFamFor ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabFamFor", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabFamFor", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabSubFamFor ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabSubFamFor", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabSubFamFor", exp.Message);
            }

            sb = new StringBuilder();
            // Unlike Clientes, NumRegisto is part of this select, followed by eight columns that
            // match the SQLite Obras definition, where the three date columns are declared as
            // text.
            sb.AppendLine("Select NumRegisto, NumObra, Descricao, Cliente, DesCliente, DataInicio, DataFim, DataPrevista, Observa ");
            sb.AppendLine("from Obras ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "Obras", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "Obras", exp.Message);
            }

            //-----------------------------------------------------------------
            sb = new StringBuilder();
            // Products also include NumRegisto plus seven columns, DescricaoWelmeNia last, as
            // defined for the SQLite Produtos table.
            sb.AppendLine("Select NumRegisto, Codigo, Descricao, Grupo, Familia, SubFamilia, Situacao, DescricaoWelmeNia ");
            sb.AppendLine("from Produtos ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "Produtos", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "Produtos", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabGrupoPro ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabGrupoPro", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabGrupoPro", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabFamPro ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabFamPro", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabFamPro", exp.Message);
            }

            sb = new StringBuilder();
            sb.AppendLine("Select Codigo, Descricao from TabSubFamPro ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "TabSubFamPro", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "TabSubFamPro", exp.Message);
            }
            //-----------------------------------------------------------------
            sb = new StringBuilder();
            // Only Codigo and Login are exported from Utilizador, matching its two-column SQLite
            // table.
            sb.AppendLine("Select Codigo, Login from Utilizador ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "Utilizador", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "Utilizador", exp.Message);
            }
            

            // Success path: both connections are released before the rename, because an open
            // SQLite connection keeps the file in use and the move could then fail.
            sqliteCmd.Dispose();
            sqliteConn.Close();
            sqliteConn.Dispose();

            sqlCmd.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            try
            {
                // Drops the last three characters, the "___" added by CriaDBAWVendedor_Ev, so
                // "<base>\DB_U_<timestamp>_Ev.db3___" becomes "<base>\DB_U_<timestamp>_Ev.db3".
                // This rename is what makes the file appear under the name the caller was given.
                System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0} {1}", "Move Final", exp.Message);
            }

                // res is still the empty string here, which the worker handler reads as success.
                return res;
        }
        /// <summary>
        /// BackgroundWorker handler for an event export: unpacks the argument object, runs
        /// SQLToSQLite_AWVendedor0_Ev and reports through e.Result and MainMod.preparedb_erros,
        /// since no completion handler is attached.
        /// </summary>
        private void bgwLoadDB_DoWork_AWVendedor_Ev(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bgwArgs_AWVendedor_CriaDB args = (bgwArgs_AWVendedor_CriaDB)e.Argument;
            try
            {
                // The argument fields do not all share the parameter names: img feeds importaImg
                // and ftSize feeds fontSize.
                string res = SQLToSQLite_AWVendedor0_Ev(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.connstrLite, args.db_filename, args.utilizador, args.deviceid,
                    args.img, args.ftSize, args.imgSize);
                // True only when the export returned an empty or blank string; any "exp_" text
                // makes it false.
                e.Result = (res.Trim().Length == 0);
                if (!((bool)e.Result))
                {
                    // The error key is the name SQLToSQLite_AWVendedor_Ev0 returned to the caller,
                    // db_filename without its "___", so a client that never sees the file appear
                    // can look up the reason under that same name. An exception thrown anywhere in
                    // this block is swallowed and produces no error entry.
                    string fname = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[fname] = res;
                }

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Creates a new SQLite file under the server base path and builds the schema for all
        /// seventeen tables the export fills, returning the SQLite connection string on success. A
        /// name that already exists returns "exp_exists" after a one-second pause; any other
        /// failure returns "exp_" plus the message. The file name actually used is passed back
        /// through filecreated.
        /// </summary>
        private string CriaDBAWVendedor_Ev(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {
            string serverpath = MainMod.GetServerBasePath();
            // The name joins db, uid and the current time to the millisecond, then "_Ev.db3___";
            // for db "DB" and uid "U" it is "<base>\DB_U_<yyyy_MM_dd_HH_mm_ss_fff>_Ev.db3___".
            string fileName = string.Format("{0}\\{1}_{2}_{3}_Ev.db3___", serverpath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));
            // db and uid come from the request, so they could hold separators or ".." segments;
            // the path is refused unless it still resolves inside the base path.
            if (!CaminhoDentroDe(serverpath, fileName))
            {
                return "exp_Ficheiro inválido";
            }
            // Two requests in the same millisecond would build the same name; the one-second wait
            // before returning means the retry loop in SQLToSQLite_AWVendedor_Ev0 builds a
            // different timestamp.
            if (System.IO.File.Exists(fileName))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            // filecreated is set only once the name has passed both checks, so on the two early
            // returns the caller's variable keeps the value it had.
            filecreated = fileName;
            // This exact string is what the export worker opens later; it starts with "Data
            // Source=", never with "exp_", which is how the caller tells success from error.
            string connectionString = string.Format("Data Source={0};", fileName);
            // CreateFile makes an empty database file; the failure returns below leave it on disk
            // under its "___" name.
            SQLiteConnection.CreateFile(fileName);
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            conn.Open();
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            // Used to read table definitions for the generated scripts; it is opened and closed
            // around each step instead of staying open.
            SqlConnection sqlConn = new SqlConnection();
            sqlConn.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);

            //ConfigEventos
            try
            {
                // The ConfigEventos Create Table is built by SQLTable_To_SQLiteCreateScript from
                // the server connection, and that connection is closed again before the SQLite
                // statement runs.
                sqlConn.Open();
                string sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlConn, "ConfigEventos", "", "");
                sqlConn.Close();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //TabEventos
            try
            {
                sqlConn.Open();
                // The extra column text for Avisou and NumRegOri is passed into the generated
                // TabEventos definition; the export's TabEventos select fills exactly these two
                // columns.
                string sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlConn, "TabEventos", ", Avisou int null, NumRegOri int null", "");
                sqlConn.Close();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //TabSituacao
            try
            {
                sqlConn.Open();
                string sql = CSQLSQLite.SQLTable_To_SQLiteCreateScript(sqlConn, "TabSituacao", "", "");
                sqlConn.Close();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //Clientes
            try
            {
                // From Clientes onward the tables are written by hand: each has a NumRegisto
                // integer autoincrement key plus text columns declared COLLATE NOCASE, so
                // comparisons in this file ignore ASCII letter case. The server connection is
                // still opened and closed although no server query runs, so an unreachable server
                // still aborts the schema step here.
                sqlConn.Open();
                //Codigo, Descricao, Contribuinte, Grupo, Familia, SubFamilia, Telefone, Telemovel, Fax, Email, Situacao
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table Clientes (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(", Contribuinte text null COLLATE NOCASE");
                sb.Append(", Grupo text null COLLATE NOCASE");
                sb.Append(", Familia text null COLLATE NOCASE");
                sb.Append(", SubFamilia text null COLLATE NOCASE");
                sb.Append(", Telefone text null COLLATE NOCASE");
                sb.Append(", Telemovel text null COLLATE NOCASE");
                sb.Append(", Fax text null COLLATE NOCASE");
                sb.Append(", Email text null COLLATE NOCASE");
                sb.Append(", Situacao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //TabGrupoCli
            try
            {
                // The three customer lookup tables share one try block, so a failure on any of
                // them returns one "exp_" message without naming the table.
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table TabGrupoCli (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabFamCli
                sb = new StringBuilder();
                sb.Append("Create Table TabFamCli (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabSubFamCli
                sb = new StringBuilder();
                sb.Append("Create Table TabSubFamCli (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //Fornecedores
            try
            {
                //Codigo, Descricao, Contribuinte, Grupo, Familia, SubFamilia, Telefone, Telemovel, Fax, Email, Situacao
                StringBuilder sb = new StringBuilder();
                // Fornece repeats the Clientes column set, with every column, Situacao included,
                // stored as text.
                sb.Append("Create Table Fornece (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(", Contribuinte text null COLLATE NOCASE");
                sb.Append(", Grupo text null COLLATE NOCASE");
                sb.Append(", Familia text null COLLATE NOCASE");
                sb.Append(", SubFamilia text null COLLATE NOCASE");
                sb.Append(", Telefone text null COLLATE NOCASE");
                sb.Append(", Telemovel text null COLLATE NOCASE");
                sb.Append(", Fax text null COLLATE NOCASE");
                sb.Append(", Email text null COLLATE NOCASE");
                sb.Append(", Situacao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //TabGrupoFor
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table TabGrupoFor (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabFamFor
                sb = new StringBuilder();
                sb.Append("Create Table TabFamFor (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabSubFamFor
                sb = new StringBuilder();
                sb.Append("Create Table TabSubFamFor (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //Obras
            try
            {
                //NumRegisto, NumObra, Descricao, Cliente, DesCliente, DataInicio, DataFim, DataPrevista, Observa
                StringBuilder sb = new StringBuilder();
                // The Obras date columns DataInicio, DataFim and DataPrevista are text here, so in
                // SQLite they sort and compare as strings.
                sb.Append("Create Table Obras (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", NumObra text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(", Cliente text null COLLATE NOCASE");
                sb.Append(", DesCliente text null COLLATE NOCASE");
                sb.Append(", DataInicio text null COLLATE NOCASE");
                sb.Append(", DataFim text null COLLATE NOCASE");
                sb.Append(", DataPrevista text null COLLATE NOCASE");
                sb.Append(", Observa text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //Produtos
            try
            {
                StringBuilder sb = new StringBuilder();
                // Produtos ends with DescricaoWelmeNia, matching the select used by the export.
                sb.Append("Create Table Produtos (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(", Grupo text null COLLATE NOCASE");
                sb.Append(", Familia text null COLLATE NOCASE");
                sb.Append(", SubFamilia text null COLLATE NOCASE");
                sb.Append(", Situacao text null COLLATE NOCASE");
                sb.Append(", DescricaoWelmeNia text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //TabGrupoPro
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table TabGrupoPro (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabFamPro
                sb = new StringBuilder();
                sb.Append("Create Table TabFamPro (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();

                //TabSubFamPro
                sb = new StringBuilder();
                sb.Append("Create Table TabSubFamPro (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }

            //Utilizador
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table Utilizador (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Login text null COLLATE NOCASE");
                sb.Append(")");
                sqlConn.Open();
                sqlConn.Close();
                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return string.Format("exp_{0}", e.Message);
            }
                
            // All seventeen tables now exist; the SQLite connection is released so the worker can
            // open the file again with the returned string.
            cmd.Dispose();
            conn.Close();
            conn.Dispose();
            return connectionString;
        }
        /// <summary>
        /// Public entry for an export request. It refuses any i_pp other than one fixed value, then
        /// checks the licence read through FenraTroLic.LicInfo from ls, lu and lp: the application
        /// entry must exist, its contract end must not be before today, and deviceid must be
        /// registered for it. When access logging is on it records the request, and only then hands
        /// over to SQLToSQLite_AWVendedor_Ev0; every refusal comes back as an "exp_" string.
        /// </summary>
        public string SQLToSQLite_AWVendedor_Ev(string i_pp, string i_ser, string i_db, string i_l, string i_p
            , string utilizador, string deviceid, string ls, string lu, string lp, int img, int imgSize, int fontSize, string appversion, string androidversion)
        {
            if (i_pp != "142536")
                return "exp_invalid";

            try
            {
                // LicInfo takes the three licence arguments together with a fixed number, and the
                // returned licence object answers every check below.
                FenraTroLic lic = new FenraTroLic();
                LicencasMan.Licenca_File l = lic.LicInfo(154826,ls,lu,lp);
                LicencasMan.Aplicacao ap = null;
                // The same application code is used here, for the device check and for the access
                // log entry.
                ap = l.Lic.GetAplicacao("AWV963");
                if (ap != null)
                {
                    // The end date is compared as a string with today in yyyy-MM-dd form, which
                    // orders correctly when DataFimContrato uses the same zero-padded layout; a
                    // contract ending today compares equal and is still accepted.
                    if (ap.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", ap.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }

                //verifica se foi registado o deviceid para esta licença
                if (!l.Lic.ExisteImeiApp("AWV963", deviceid))
                {
                    return string.Format("exp_Equipamento não registado ( {0} )!", deviceid);
                }

                // When the licence has access logging switched on, the vendedor description and
                // company code from MainMod.getInfoAdd are sent to LogAcesso together with the app
                // and Android versions, the device id and the label "Importação".
                if (l.Lic.LogAcessoAtivo == 1)
                {
                    InfoAddPregos ia = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, utilizador);
                    lic.LogAcesso(ls, lu, lp, l.Lic.HaspId, "AWV963", appversion, deviceid, androidversion, ia.vendedor_desc, ia.empresa_codigo, l.Lic.Contribuinte
                        , ia.vendedor_desc, "Importação");
                }
            }
            catch (Exception e)
            {
                // An exception in any check or in the log call is returned as "exp_" with its
                // message, and no file is created.
                return string.Format("exp_{0}", e.Message);
            }
            // The argument order changes here: i_pp moves after the four connection values, while
            // img, imgSize and fontSize keep their order.
            return SQLToSQLite_AWVendedor_Ev0(i_ser, i_db, i_l, i_p, i_pp, utilizador, deviceid, img, imgSize, fontSize);
        }

        /// <summary>
        /// What SQLToSQLite_AWVendedor_Ev does once the licence check above lets it through.
        /// </summary>
        private string SQLToSQLite_AWVendedor_Ev0(string i_ser, string i_db, string i_l, string i_p, string i_pp, string utilizador, string deviceid, int img, int imgSize, int fontSize)
        {

            DateTime dt = DateTime.Now;
            string connstrLite = "";
            string db_filename = "";
            // Loops until CriaDBAWVendedor_Ev succeeds or fails with something other than
            // "exp_exists"; each retry follows its one-second wait, so the timestamped name
            // differs. Any other "exp_" result is returned to the caller unchanged.
            while (true)
            {
                db_filename = "";
                // db_filename is cleared before each attempt, and i_db and i_l serve both as the
                // file name parts db and uid and as server connection values.
                connstrLite = CriaDBAWVendedor_Ev(i_db, i_l, ref db_filename, i_ser, i_db, i_l, i_p);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;
                    else
                        return connstrLite;
                }
                else
                {
                    break;
                }
            }

            // Everything the worker needs is copied into the argument object, because the worker
            // keeps running after this method has returned.
            bgwArgs_AWVendedor_CriaDB args = new bgwArgs_AWVendedor_CriaDB();
            args.connstrLite = connstrLite;
            args.i_db = i_db;
            args.i_l = i_l;
            args.i_p = i_p;
            args.i_pp = i_pp;
            args.i_ser = i_ser;
            args.db_filename = db_filename;
            args.utilizador = utilizador;
            args.deviceid = deviceid;
            args.img = img;
            args.imgSize = imgSize;
            args.ftSize = fontSize;

            // A new worker is created per request and its DoWork handler attached before
            // RunWorkerAsync; results reach callers only through the file rename or
            // MainMod.preparedb_erros.
            bgwLoadDB = new System.ComponentModel.BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwLoadDB_DoWork_AWVendedor_Ev);
            bgwLoadDB.RunWorkerAsync(args);

            // Creates the shared error dictionary if it has never been set; the worker stores
            // failures in it keyed by the name returned below.
            if (MainMod.preparedb_erros == null)
                MainMod.preparedb_erros = new Dictionary<string, string>();

            // Returns the final name, without "___", straight away while the worker is still
            // copying; the caller can watch for that file to exist or for an entry under the same
            // key in preparedb_erros.
            return db_filename.Substring(0, db_filename.Length - 3);
        }
        //Lado AWVendedor
        public string DeviceToSQL_Ev(int pp, string assembly, string s, string db, string u, string p, string ls, string lu, string lp, string did, string db_filename
            , bool ShowMsgContinua, Boolean Importa)
        {
            // Import entry: a zero pp is refused at once, and other values go through the same
            // licence, contract and device checks as an export, with did as the device id but
            // without an access log entry; DeviceToSQL_Ev0 then decides whether pp allows the
            // import.
            if (pp == 0)
                return "exp_Não Autorizado";
            try
            {
                FenraTroLic lic = new FenraTroLic();
                LicencasMan.Licenca_File l = lic.LicInfo(154826, ls, lu, lp);
                LicencasMan.Aplicacao ap = null;
                ap = l.Lic.GetAplicacao("AWV963");
                if (ap != null)
                {
                    if (ap.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", ap.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }

                //verifica se foi registado o deviceid para esta licença
                if (!l.Lic.ExisteImeiApp("AWV963", did))
                {
                    return string.Format("exp_Equipamento não registado ( {0} )!", did);
                }
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            // Only the values the import reads are passed on; the licence values stay in this
            // method.
            return DeviceToSQL_Ev0(pp, s, db, u, p, db_filename, ShowMsgContinua, Importa);
        }

        /// <summary>
        /// What DeviceToSQL_Ev does once the licence check above lets it through.
        /// </summary>
        private string DeviceToSQL_Ev0(int pp, string s, string db, string u, string p, string db_filename, bool ShowMsgContinua, Boolean Importa)
        {
            // The result starts as "ok" and is replaced by an exception message on failure; pp
            // values other than the two accepted below skip all work and still return "ok".
            string xRes = "ok";
            string serverBasePath = MainMod.GetServerBasePath();
            // db_filename is a name supplied by the device side and is joined to the server base
            // path; the containment check refuses names such as "..\x.db3" that would resolve
            // outside it.
            string fileName = string.Format("{0}\\{1}", serverBasePath, db_filename);
            if (!CaminhoDentroDe(serverBasePath, fileName))
            {
                return "exp_Ficheiro inválido";
            }

            // Both connections are created here but opened only inside the accepted-pp branch,
            // whose finally block releases them.
            SqlConnection sqlConn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));

            SQLiteConnection sqliteConn = new SQLiteConnection(MainMod.ConnStrDB(fileName));

            DateTime now = DateTime.Now;

            bool truc = false;
            // Only these two pp values import; any other non-zero value falls through to the final
            // return without opening anything or deleting the file.
            if (pp == 451263 || pp == 784512)
            {
                // These opens sit outside the try, so an open failure leaves the method as an
                // exception instead of a returned message.
                sqlConn.Open();
                sqliteConn.Open();

                SqlCommand sqlCmd = null;
                SqlTransaction sqlTran = null;
                SQLiteCommand cmdSQLite = null;
                SQLiteDataReader rCmdSQLite = null;
                bool tranON = false;
                try
                {
                    //ver se existe colisões de eventos
                    FenraTroGest g = new FenraTroGest();
                    // ControloAgenda from ConfigEventos chooses how event clashes are checked: 0
                    // or less skips checking, 1 checks every uploaded event before any write when
                    // ShowMsgContinua is set, and 2 checks each event inside the transaction just
                    // before it is written.
                    int iControloAgenda = MainMod.drint(g.ResultaCampo("ConfigEventos", "ControloAgenda", "", "", "", sqlConn));
                    StringBuilder sbCodigosEvs = new StringBuilder();
                    string sCodigosEvs = "";
                    // For any positive mode, the codes of all uploaded events are joined as "A;B;"
                    // with blank codes left out, and that one list is passed to every clash check
                    // below.
                    if (iControloAgenda > 0) //controlar agenda
                    {
                        cmdSQLite = new SQLiteCommand();
                        cmdSQLite.Connection = sqliteConn;
                        // NumRegisto >= 0 is the filter used for every read of the uploaded
                        // TabEventos table.
                        cmdSQLite.CommandText = "Select Codigo from TabEventos Where NumRegisto >= 0 ";
                        rCmdSQLite = cmdSQLite.ExecuteReader();
                        while (rCmdSQLite.Read())
                        {
                            if (rCmdSQLite["Codigo"].ToString().Trim().Length > 0)
                            {
                                sbCodigosEvs.AppendFormat("{0};", rCmdSQLite["Codigo"].ToString());
                            }
                        }
                        rCmdSQLite.Close();
                        sCodigosEvs = sbCodigosEvs.ToString();
                    }

                    // Mode 1 checks all rows and gathers every clash message before anything is
                    // written; sqlTran is still null at this point, so these checks run outside
                    // any transaction.
                    if (ShowMsgContinua)
                    {
                        if (iControloAgenda == 1)
                        {
                            truc = true;
                            StringBuilder sbErros = new StringBuilder();
                            try
                            {
                                cmdSQLite = new SQLiteCommand();
                                cmdSQLite.Connection = sqliteConn;
                                cmdSQLite.CommandText = "Select * from TabEventos Where NumRegisto >= 0 ";
                                rCmdSQLite = cmdSQLite.ExecuteReader();
                                while (rCmdSQLite.Read())
                                {
                                    // Each check gets the row's date, time, users to warn,
                                    // expected duration, subject and its own Codigo, with 0 and
                                    // false as fixed values and the collected code list; a
                                    // non-empty result means a clash.
                                    string res = MainMod.VerificaColisoesEventos(sqlConn
                                        , sqlTran
                                        , 0
                                        , rCmdSQLite["DataEvento"].ToString()
                                        , rCmdSQLite["HoraEvento"].ToString()
                                        , rCmdSQLite["UtilizadorAviso"].ToString()
                                        , MainMod.drdecimal(rCmdSQLite["TempoPrevisto"])
                                         , rCmdSQLite["Assunto"].ToString()
                                         , false
                                        , rCmdSQLite["Codigo"].ToString()
                                        , sCodigosEvs);
                                    if (res.Length > 0)
                                    {
                                        sbErros.AppendLine(res);
                                    }
                                }
                                rCmdSQLite.Close();
                            }
                            catch (Exception exp)
                            {
                                // Rethrows with the message only, which the outer catch then turns
                                // into the return value.
                                throw new Exception(exp.Message);
                            }
                            if (sbErros.Length > 0)
                            {
                                // The gathered messages are returned with the prefix "exi_"
                                // instead of "exp_", which separates a clash list from other
                                // failures; nothing has been written and the uploaded file is
                                // kept.
                                throw new Exception(string.Format("exi_{0}", sbErros.ToString()));
                            }
                            else
                            {
                                truc = false;
                            }
                        }
                    }

                    // The transaction begins only after the mode 1 checks pass; every code
                    // allocation, mode 2 check, insert and update below runs inside it.
                    sqlTran = sqlConn.BeginTransaction();

                    // Rows are written, and Commit reached, only when Importa is true.
                    if (Importa)
                    {
                            SQLiteCommand sqliteCmd = new SQLiteCommand(sqliteConn);

                            // The uploaded table is loaded fully into a DataTable before any
                            // write, so no SQLite reader stays open while the server statements
                            // run.
                            sqliteCmd.CommandText = "Select * from TabEventos Where NumRegisto >= 0 ";
                            SQLiteDataAdapter da = new SQLiteDataAdapter(sqliteCmd);
                            DataTable dataTable = new DataTable();
                            da.Fill(dataTable);

                            sqlCmd = new SqlCommand();
                            sqlCmd.Connection = sqlConn;
                            sqlCmd.Transaction = sqlTran;

                            // Insert used for uploaded events whose Codigo is blank; the code
                            // value is the one generated for that row.
                            StringBuilder sqlBuilder = new StringBuilder();
                            sqlBuilder.AppendLine("INSERT INTO TabEventos( ");
                            sqlBuilder.AppendLine("Codigo ");
                            sqlBuilder.AppendLine(",Assunto");
                            sqlBuilder.AppendLine(",Descricao");
                            sqlBuilder.AppendLine(",UtilizadorAviso");
                            sqlBuilder.AppendLine(",DataAviso");
                            sqlBuilder.AppendLine(",DataEvento");
                            sqlBuilder.AppendLine(",HoraAviso");
                            sqlBuilder.AppendLine(",HoraEvento");
                            sqlBuilder.AppendLine(",InibirMensagens");
                            sqlBuilder.AppendLine(",Executado");
                            sqlBuilder.AppendLine(",Utilizador");
                            sqlBuilder.AppendLine(",DataSys");
                            sqlBuilder.AppendLine(",ObservaEXE");
                            sqlBuilder.AppendLine(",DataRegisto");
                            sqlBuilder.AppendLine(",NumContrato");
                            sqlBuilder.AppendLine(",CliFor");
                            sqlBuilder.AppendLine(",Entidade");
                            sqlBuilder.AppendLine(",Produto");
                            sqlBuilder.AppendLine(",NumObra");
                            sqlBuilder.AppendLine(",TempoPrevisto");
                            sqlBuilder.AppendLine(",UtilizadorCriacao");
                            sqlBuilder.AppendLine(") VALUES (");
                            sqlBuilder.AppendLine("@Codigo ");
                            sqlBuilder.AppendLine(",@Assunto ");
                            sqlBuilder.AppendLine(",@Descricao ");
                            sqlBuilder.AppendLine(",@UtilizadorAviso ");
                            sqlBuilder.AppendLine(",@DataAviso ");
                            sqlBuilder.AppendLine(",@DataEvento ");
                            sqlBuilder.AppendLine(",@HoraAviso ");
                            sqlBuilder.AppendLine(",@HoraEvento ");
                            sqlBuilder.AppendLine(",@InibirMensagens ");
                            sqlBuilder.AppendLine(",@Executado ");
                            sqlBuilder.AppendLine(",@Utilizador ");
                            sqlBuilder.AppendLine(",@DataSys");
                            sqlBuilder.AppendLine(",@ObservaEXE ");
                            sqlBuilder.AppendLine(",@DataRegisto ");
                            sqlBuilder.AppendLine(",@NumContrato ");
                            sqlBuilder.AppendLine(",@CliFor ");
                            sqlBuilder.AppendLine(",@Entidade ");
                            sqlBuilder.AppendLine(",@Produto ");
                            sqlBuilder.AppendLine(",@NumObra ");
                            sqlBuilder.AppendLine(",@TempoPrevisto ");
                            // UtilizadorCriacao takes the same @Utilizador parameter as
                            // Utilizador, so both columns get the uploaded row's Utilizador value.
                            sqlBuilder.AppendLine(",@Utilizador");
                            sqlBuilder.AppendLine(")");

                            // Update used for events that already have a code, matched on Codigo;
                            // it sets every inserted column except Codigo and UtilizadorCriacao.
                            StringBuilder sqlBuilder2 = new StringBuilder();
                            sqlBuilder2.AppendLine("Update TabEventos Set ");
                            sqlBuilder2.AppendLine("Assunto=@Assunto");
                            sqlBuilder2.AppendLine(",Descricao=@Descricao");
                            sqlBuilder2.AppendLine(",UtilizadorAviso=@UtilizadorAviso");
                            sqlBuilder2.AppendLine(",DataAviso=@DataAviso");
                            sqlBuilder2.AppendLine(",DataEvento=@DataEvento");
                            sqlBuilder2.AppendLine(",HoraAviso=@HoraAviso");
                            sqlBuilder2.AppendLine(",HoraEvento=@HoraEvento");
                            sqlBuilder2.AppendLine(",InibirMensagens=@InibirMensagens");
                            sqlBuilder2.AppendLine(",Executado=@Executado");
                            sqlBuilder2.AppendLine(",Utilizador=@Utilizador");
                            sqlBuilder2.AppendLine(",DataSys=@DataSys");
                            sqlBuilder2.AppendLine(",ObservaEXE=@ObservaEXE");
                            sqlBuilder2.AppendLine(",DataRegisto=@DataRegisto");
                            sqlBuilder2.AppendLine(",NumContrato=@NumContrato");
                            sqlBuilder2.AppendLine(",CliFor=@CliFor");
                            sqlBuilder2.AppendLine(",Entidade=@Entidade");
                            sqlBuilder2.AppendLine(",Produto=@Produto");
                            sqlBuilder2.AppendLine(",NumObra=@NumObra");
                            sqlBuilder2.AppendLine(",TempoPrevisto=@TempoPrevisto");
                            sqlBuilder2.AppendLine("Where Codigo=@Codigo");

                            // The parameters are added once and shared by both statements; each
                            // row only swaps CommandText and values. For VarChar parameters the
                            // given size caps what is sent, so @Codigo carries at most 10
                            // characters and @Utilizador at most 2.
                            sqlCmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@Assunto", SqlDbType.VarChar, 50);
                            sqlCmd.Parameters.Add("@Descricao", SqlDbType.Text);
                            sqlCmd.Parameters.Add("@UtilizadorAviso", SqlDbType.VarChar, 300);
                            sqlCmd.Parameters.Add("@DataAviso", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@DataEvento", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@HoraAviso", SqlDbType.VarChar, 5);
                            sqlCmd.Parameters.Add("@HoraEvento", SqlDbType.VarChar, 5);
                            // @InibirMensagens has no size, so its length is taken from each value
                            // sent.
                            sqlCmd.Parameters.Add("@InibirMensagens", SqlDbType.VarChar);
                            sqlCmd.Parameters.Add("@Executado", SqlDbType.VarChar, 1);
                            sqlCmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);
                            // DataSys is the only DateTime parameter and TempoPrevisto the only
                            // Money one; all other values go as VarChar or Text.
                            sqlCmd.Parameters.Add("@DataSys", SqlDbType.DateTime);
                            sqlCmd.Parameters.Add("@ObservaEXE", SqlDbType.VarChar, 100);
                            sqlCmd.Parameters.Add("@DataRegisto", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@NumContrato", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1);
                            sqlCmd.Parameters.Add("@Entidade", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@Produto", SqlDbType.VarChar, 50);
                            sqlCmd.Parameters.Add("@NumObra", SqlDbType.VarChar, 10);
                            sqlCmd.Parameters.Add("@TempoPrevisto", SqlDbType.Money);


                            // Example: an uploaded row with a blank Codigo gets a new code and is
                            // inserted; a row with Codigo "0000000012" updates the server event
                            // with that code, and if no such event exists the update changes no
                            // row and raises no error.
                            foreach (DataRow dr in dataTable.Rows)
                            {
                                string Codigo = dr["Codigo"].ToString();
                                if (Codigo.Trim().Length == 0)
                                {
                                    // The next code is read with GetProximoCodigo inside sqlTran
                                    // and passed through MainMod.Zerar with 10 and "0", so its
                                    // lookup runs in the same transaction as the insert that uses
                                    // it.
                                    Codigo = MainMod.Zerar(g.GetProximoCodigo(sqlConn, "TabEventos", "Codigo", "", sqlTran), 10, "0");
                                    sqlCmd.CommandText = sqlBuilder.ToString();
                                }
                                else
                                {
                                    sqlCmd.CommandText = sqlBuilder2.ToString();
                                }

                                // Mode 2 checks each row just before it is written; the first
                                // clash throws, the outer catch returns its text, and the rows
                                // already sent stay uncommitted, so closing the connection in
                                // finally ends the transaction without them.
                                if (iControloAgenda == 2)
                                {
                                    string res = MainMod.VerificaColisoesEventos(sqlConn
                                        , sqlTran
                                        , 0
                                        , dr["DataEvento"].ToString()
                                        , dr["HoraEvento"].ToString()
                                        , dr["UtilizadorAviso"].ToString()
                                        , MainMod.drdecimal(dr["TempoPrevisto"])
                                        , dr["Assunto"].ToString()
                                        , false
                                        , dr["Codigo"].ToString()
                                        , sCodigosEvs);
                                    if (res.Trim().Length > 0)
                                    {
                                        throw new Exception(res);
                                    }
                                }

                                // Codigo holds the existing or newly generated code; every other
                                // value comes from the DataRow as loaded, DBNull included.
                                sqlCmd.Parameters["@Codigo"].Value = Codigo;
                                sqlCmd.Parameters["@Assunto"].Value = dr["Assunto"];
                                sqlCmd.Parameters["@Descricao"].Value = dr["Descricao"];
                                sqlCmd.Parameters["@UtilizadorAviso"].Value = dr["UtilizadorAviso"];
                                sqlCmd.Parameters["@DataAviso"].Value = dr["DataAviso"];
                                sqlCmd.Parameters["@DataEvento"].Value = dr["DataEvento"];
                                sqlCmd.Parameters["@HoraAviso"].Value = dr["HoraAviso"];
                                sqlCmd.Parameters["@HoraEvento"].Value = dr["HoraEvento"];
                                sqlCmd.Parameters["@InibirMensagens"].Value = dr["InibirMensagens"];
                                sqlCmd.Parameters["@Executado"].Value = dr["Executado"];
                                sqlCmd.Parameters["@Utilizador"].Value = dr["Utilizador"];
                                sqlCmd.Parameters["@DataSys"].Value = dr["DataSys"];
                                sqlCmd.Parameters["@ObservaEXE"].Value = dr["ObservaEXE"];
                                sqlCmd.Parameters["@DataRegisto"].Value = dr["DataRegisto"];
                                sqlCmd.Parameters["@NumContrato"].Value = dr["NumContrato"];
                                sqlCmd.Parameters["@CliFor"].Value = dr["CliFor"];
                                sqlCmd.Parameters["@Entidade"].Value = dr["Entidade"];
                                sqlCmd.Parameters["@Produto"].Value = dr["Produto"];
                                sqlCmd.Parameters["@NumObra"].Value = dr["NumObra"];
                                sqlCmd.Parameters["@TempoPrevisto"].Value = dr["TempoPrevisto"];

                                sqlCmd.ExecuteNonQuery();
                            }

                            // Commit runs once after all rows, so a failure on any row leaves none
                            // of them committed.
                            sqlTran.Commit();
                    }
                }
                catch (Exception exp)
                {
                    if (sqlTran != null)
                    {
                        if (tranON)
                        {
                            sqlTran.Rollback();
                        }
                    }
                    // The message becomes the return value as it stands, with no "exp_" prefix
                    // added; a mode 1 clash list keeps its "exi_" prefix.
                    xRes = exp.Message;
                }
                finally
                {
                    // Runs on success and failure alike: releases the command, the reader and the
                    // SQLite command when they were created, then closes each connection only if
                    // it is open before disposing it.
                    if (sqlCmd != null)
                    {
                        sqlCmd.Dispose();
                    }
                    if (rCmdSQLite != null)
                    {
                        if (!rCmdSQLite.IsClosed)
                            rCmdSQLite.Close();
                        rCmdSQLite.Dispose();
                    }
                    if (cmdSQLite != null)
                    {
                        cmdSQLite.Dispose();
                    }
                    if (sqliteConn.State == System.Data.ConnectionState.Open)
                    {
                        sqliteConn.Close();
                    }
                    sqliteConn.Dispose();
                    if (sqlConn.State == System.Data.ConnectionState.Open)
                    {
                        sqlConn.Close();
                    }
                    sqlConn.Dispose();
                }

                // When xRes is still "ok" the uploaded file is deleted and a failed delete is
                // ignored, leaving the result "ok"; any error result keeps the file on disk.
                if (xRes == "ok")
                try
                {
                    System.IO.File.Delete(fileName);
                }
                catch { }

            }
            return xRes;
        }

        /// <summary>
        /// Returns true only when filePath resolves to a location strictly below basePath. Both
        /// paths are made absolute with Path.GetFullPath, which collapses "." and ".." segments,
        /// the base gets a trailing separator, and the test is a case-insensitive prefix match.
        /// Example: base "C:\srv" becomes "C:\srv\"; "C:\srv\a.db3" passes, "C:\srv\..\a.db3"
        /// resolves to "C:\a.db3" and fails, and "C:\srv2\a.db3" fails because of the separator.
        /// Any exception, such as invalid path characters, gives false.
        /// </summary>
        private static bool CaminhoDentroDe(string basePath, string filePath)
        {
            try
            {
                // A backslash is appended before resolving so the base is treated as a directory;
                // a null base is treated as an empty string.
                string baseFull = System.IO.Path.GetFullPath((basePath ?? "") + "\\");
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                string fileFull = System.IO.Path.GetFullPath(filePath);
                // The length test excludes the base directory itself: a path equal to "C:\srv\"
                // has the same length as the base and is refused.
                return fileFull.Length > baseFull.Length
                    && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //HistMaquina
        private string CriaDBAWVendedor_HistMaq(string fileName)
        {
            // Creates the SQLite file for a machine history export with its single HistMaquina
            // table and returns the connection string, or "exp_" plus the message if the table
            // cannot be created.
            string connectionString = string.Format("Data Source={0};", fileName);
            SQLiteConnection.CreateFile(fileName);
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            conn.Open();
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = "PRAGMA journal_mode = OFF";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "PRAGMA synchronous = 0";
            cmd.ExecuteNonQuery();

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Create Table HistMaquina (");
                sb.Append("NumRegisto integer primary key autoincrement");
                sb.Append(", Codigo text null COLLATE NOCASE");
                sb.Append(", Descricao text null COLLATE NOCASE");
                sb.Append(", Motor text null COLLATE NOCASE");
                sb.Append(", NumObra text null COLLATE NOCASE");
                sb.Append(", DescObra text null COLLATE NOCASE");
                sb.Append(", InicioObra text null COLLATE NOCASE");
                sb.Append(", MovObraData text null COLLATE NOCASE");
                sb.Append(", Produto text null COLLATE NOCASE");
                sb.Append(", DescProduto text null COLLATE NOCASE");
                // Quantidade is the only non-text column, stored as real; the other nine data
                // columns are NOCASE text named after the aliases in the history query.
                sb.Append(", Quantidade real null");
                sb.Append(")");

                cmd.CommandText = sb.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                return string.Format("exp_{0}", e.Message);
            }
            finally
            {
                // The finally releases the command and connection on both paths, so the file is
                // closed before the worker opens it.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return connectionString;
        }
        /// <summary>
        /// Starts a machine history export for machine maq: builds a timestamped "HistMaq" file
        /// name under the server base path, creates its schema, starts a worker to fill it and
        /// returns the final name without "___" at once.
        /// </summary>
        public string GetHistoricoMaquina(string i_pp, string i_ser, string i_db, string i_l, string i_p
            , string deviceid, string ls, string lu, string lp, string maq)
        {            
            string s  = "";
            string db_filename = "";
            string serverpath = MainMod.GetServerBasePath();
            // The name concatenates i_db, deviceid, maq and the time to the millisecond with no
            // separators; i_db "DB", device "D1" and machine "M1" give
            // "<base>\HistMaqDBD1M1<timestamp>.db3___".
            db_filename = string.Format("{0}\\HistMaq{1}{2}{3}{4}.db3___", serverpath, i_db, deviceid, maq, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));
            // deviceid and maq come from the request and end up in the path, so it is accepted
            // only if it still resolves inside the base path.
            if (!CaminhoDentroDe(serverpath, db_filename))
            {
                return "exp_Ficheiro inválido";
            }
            s = CriaDBAWVendedor_HistMaq(db_filename);

            // Only the fields the history copy reads are filled; utilizador is empty and maquina
            // carries the machine code used in the query filter.
            bgwArgs_AWVendedor_CriaDB args = new bgwArgs_AWVendedor_CriaDB();
            args.connstrLite = s;
            args.i_db = i_db;
            args.i_l = i_l;
            args.i_p = i_p;
            args.i_pp = i_pp;
            args.i_ser = i_ser;
            args.db_filename = db_filename;
            args.utilizador = "";
            args.deviceid = deviceid;
            args.maquina = maq;

            // Replaces the instance worker field and, as for the event export, reports only
            // through the final rename or MainMod.preparedb_erros.
            bgwLoadDB = new System.ComponentModel.BackgroundWorker();
            bgwLoadDB.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwLoadDBHistMaq_DoWork);
            bgwLoadDB.RunWorkerAsync(args);

            // Returns the name the file will have once the worker renames it.
            return db_filename.Substring(0, db_filename.Length - 3);
        }
        /// <summary>
        /// Worker handler for the history export; it mirrors bgwLoadDB_DoWork_AWVendedor_Ev,
        /// storing any non-empty result in preparedb_erros under the file name minus "___" and
        /// swallowing exceptions.
        /// </summary>
        private void bgwLoadDBHistMaq_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bgwArgs_AWVendedor_CriaDB args = (bgwArgs_AWVendedor_CriaDB)e.Argument;
            try
            {
                string res = SQLToSQLite_AWVendedor0_HistMaq(args.i_pp, args.i_ser, args.i_db, args.i_l, args.i_p, args.connstrLite, args.db_filename, args.utilizador,args.maquina);
                e.Result = (res.Trim().Length == 0);
                if (!((bool)e.Result))
                {
                    string fname = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[fname] = res;
                }

            }
            catch (Exception)
            {
            }
        }
        private string SQLToSQLite_AWVendedor0_HistMaq(string i_pp, string i_ser, string i_db, string i_l, string i_p,
            string connstrLite, string db_filename, string utilizador, string maquina)
        {
            string res = "";
            SqlConnection sqlConn = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            { sqlConn.Open(); }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            // Same second-connection test as the event export: opened and closed only to confirm a
            // further connection can be made.
            SqlConnection sqlConnRR = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                sqlConnRR.Open();
                sqlConnRR.Close();
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            SqlCommand sqlCmd = new SqlCommand();
            sqlCmd.Connection = sqlConn;
            sqlCmd.CommandTimeout = MainMod.cmdTimeout;

            // connstrLite is the string CriaDBAWVendedor_HistMaq returned for the "___" file.
            SQLiteConnection sqliteConn = new SQLiteConnection(connstrLite);
            try { sqliteConn.Open(); }
            catch (Exception exp)
            {
                return string.Format("exp_{0}", exp.Message);
            }

            SQLiteCommand sqliteCmd = new SQLiteCommand();
            sqliteCmd.Connection = sqliteConn;

            try
            {
                sqliteCmd.CommandText = "PRAGMA journal_mode = OFF";
                sqliteCmd.ExecuteNonQuery();

                sqliteCmd.CommandText = "PRAGMA synchronous = 0";
                sqliteCmd.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0}", exp.Message);
            }

            StringBuilder sb = null;

            //HistMaquina
            sb = new StringBuilder();
            // One row per MovObra movement on every work whose Maquina is this machine, with the
            // machine and work details repeated on each row; aliases such as DescObra, InicioObra
            // and MovObraData match the HistMaquina columns. Inner joins drop a machine with no
            // works or works with no movements, so such a machine yields an empty table rather
            // than an error.
            sb.AppendLine("Select TabMaquinas.Codigo, TabMaquinas.Descricao, TabMaquinas.Motor,");
            sb.AppendLine("Obras.NumObra, Obras.Descricao as DescObra, Obras.DataInicio as InicioObra, ");
            sb.AppendLine("MovObra.Data as MovObraData, MovObra.Produto, MovObra.DescProduto, MovObra.Quantidade");
            sb.AppendLine("from TabMaquinas ");
            sb.AppendLine("Inner Join Obras on Obras.Maquina = TabMaquinas.Codigo ");
            sb.AppendLine("Inner Join MovObra on MovObra.NumObra = Obras.NumObra ");
            // The machine code is embedded as a literal with single quotes doubled, so O'B becomes
            // 'O''B'; a null code is treated as empty.
            sb.AppendFormat("Where TabMaquinas.Codigo = '{0}' \r\n", (maquina ?? "").Replace("'", "''"));
            // Rows come out grouped by work number and, within a work, in movement record order.
            sb.AppendLine("Order By MovObra.NumObra, MovObra.NumRegisto ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(sqlConn, sqliteConn, sb.ToString(), "HistMaquina", "", "");
            }
            catch (Exception exp)
            {
                sqliteCmd.Dispose();
                sqliteConn.Close();
                sqliteConn.Dispose();

                sqlCmd.Dispose();
                sqlConn.Close();
                sqlConn.Dispose();

                return string.Format("exp_{0} {1}", "HistMaquinas", exp.Message);
            }

            sqliteCmd.Dispose();
            sqliteConn.Close();
            sqliteConn.Dispose();

            sqlCmd.Dispose();
            sqlConn.Close();
            sqlConn.Dispose();

            try
            {
                // Makes the file appear under its final name by dropping "___", exactly as the
                // event export does.
                System.IO.File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            }
            catch (Exception exp)
            {
                return string.Format("exp_{0} {1}", "Move Final", exp.Message);
            }

            // Still the empty string, which the history worker reads as success.
            return res;
        }
    }
}
