/*
 * Builds a SQLite copy of a SQL Server database for a device, and reads or updates single fields
 * in the UserManagement table. SQLToDevice calls CreateDB, which makes a new file whose name ends
 * in ".db3___" and creates the empty SQLite tables from the server's schemas. SQLToDevice then
 * starts a BackgroundWorker that bulk-copies the rows into that file and finally renames it by
 * dropping the last three characters. SQLToDevice returns that final name at once, before the copy
 * ends; copy errors go to the shared MainMod.preparedb_erros dictionary under the final name.
 * ChangePin and GetPassword each open their own connection, and every public method reports
 * failure as a string that starts with "exp_".
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

using System.ComponentModel;





namespace AndroidImportService
{
    /// <summary>
    /// Has no state apart from the worker field, so each call's file name, arguments and
    /// connections are built inside the call itself.
    /// </summary>
    class CGestRendas
    {




        /// <summary>
        /// Replaced on every SQLToDevice call, so it refers only to the most recent copy; no
        /// completion handler is attached, so results leave the worker only through the dictionary
        /// and the renamed file.
        /// </summary>
        BackgroundWorker bgwLoadDB;

        /// <summary>
        /// Returns the final .db3 path right away while the copy continues in the background, or an
        /// "exp_" string if CreateDB fails. A caller can tell the copy is done when a file with the
        /// returned name exists, and can check MainMod.preparedb_erros under that same name for an
        /// error.
        /// </summary>
        public string SQLToDevice(
           string i_pp,
           string srv, string db, string uid, string pwd)
        {
            // Each public method goes on only when i_pp equals this fixed value; any other value
            // gets "exp_invalid" before any connection opens.
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            string res;
            // CreateDB returns "exp_exists" only after waiting one second, when a file with the
            // timestamped name already exists. Because the name includes milliseconds, the next
            // try builds a new name, so this loop stops once a free name is found. Any other
            // "exp_" result, such as a path outside the base folder or a schema error, is returned
            // to the caller.
            while (true)
            {
                res = CreateDB(srv, db, uid, pwd);
                if (res.StartsWith("exp_"))
                {
                    if (res.ToLower() == "exp_exists") continue;
                    return res;
                }
                break;
            }
            string connstrLite = string.Format("Data Source={0};", res);
           

            // Carries the connection details and the temporary file name to the worker thread,
            // because DoWork gets only the single object passed to RunWorkerAsync.
            bgwArgs_CriaDB bgw_args = new bgwArgs_CriaDB();
            bgw_args.connstrLite = connstrLite;
            bgw_args.db_filename = res;
            bgw_args.i_db = db;
            bgw_args.i_l = uid;
            bgw_args.i_p = pwd;
            bgw_args.i_srv = srv;

            // The dictionary is static and shared by all workers, so it is created once here,
            // before the first worker can write an error into it.
            if (MainMod.preparedb_erros == null)
            {
                MainMod.preparedb_erros = new System.Collections.Generic.Dictionary<string, string>();
            }

            // A new worker for each call, so several copies can run at the same time, each on its
            // own uniquely named file.
            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += new DoWorkEventHandler(bgwLoadDB_DoWork);
            bgwLoadDB.RunWorkerAsync(bgw_args);

            // Drops the "___" suffix, so a name ending ".db3___" becomes the same name ending
            // ".db3". This matches the name DoWork computes and moves the file to.
            return res.Substring(0, res.Length - 3);
        }


        /// <summary>
        /// Argument bag for DoWork. db_filename is the temporary ".db3___" path made by CreateDB,
        /// and i_srv, i_db, i_l and i_p are passed to MainMod.ConnStrManual to reach SQL Server.
        /// </summary>
        class bgwArgs_CriaDB
        {
            public string db_filename;
            public string i_srv = "";
            public string i_db = "";
            public string i_l = "";
            public string i_p = "";

            public string connstrLite = "";
        }

        /// <summary>
        /// Runs on a worker thread. It copies the rows of every table that CreateDB created, in one
        /// pass, over one SQL Server connection and one SQLite connection. It then moves the file
        /// to its final name, and it records any exception instead of throwing it.
        /// </summary>
        void bgwLoadDB_DoWork(object sender, DoWorkEventArgs e)
        {
            bgwArgs_CriaDB bgw_args = (bgwArgs_CriaDB)e.Argument;
            // Strips the three-character "___" suffix, giving the same name SQLToDevice returned.
            // It serves both as the rename target and as the error key.
            string db_finalname = bgw_args.db_filename.Substring(0, bgw_args.db_filename.Length - 3);

            SqlConnection con = new SqlConnection();
            SQLiteConnection conLite = new SQLiteConnection();
            SQLiteCommand cmdLite;
            try
            {

                con.ConnectionString = MainMod.ConnStrManual(bgw_args.i_srv, bgw_args.i_db, bgw_args.i_l, bgw_args.i_p);
                con.Open();

                conLite.ConnectionString = string.Format("Data Source={0};", bgw_args.db_filename);
                conLite.Open();

                // Journal mode and synchronous apply to each connection, so this connection sets
                // them again even though CreateDB already set them on its own connection. They
                // speed up the bulk writes but give no rollback journal and no flush on commit,
                // while the file is still under its temporary name.
                cmdLite = new SQLiteCommand(conLite);
                cmdLite.CommandText = "PRAGMA journal_mode = OFF";
                cmdLite.ExecuteNonQuery();
                cmdLite.CommandText = "PRAGMA synchronous = 0";
                cmdLite.ExecuteNonQuery();


                // Each call reads the given SELECT from SQL Server and writes the rows into the
                // SQLite table of the same name, which CreateDB has already created. If one call
                // throws, the rest are skipped and the catch below records the error.
                CSQLSQLite.SQLiteBulkInsert(
                    con,
                    conLite, string.Format("Select * from Classes with (nolock) "),
                    "Classes", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                   con,
                   conLite, string.Format("Select * from Concelhos with (nolock) "),
                   "Concelhos", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from Configura with (nolock) "),
                 "Configura", "", "");
                // Only contracts whose ParcelaActiva is 1 are copied; the other tables are copied
                // whole.
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from Contratos with (nolock) Where ParcelaActiva=1 "),
                 "Contratos", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from ContratosDraw with (nolock) "),
                 "ContratosDraw", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from EstadoSolo with (nolock) "),
                 "EstadoSolo", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from Freguesias with (nolock) "),
                 "Freguesias", "", "");
                // The Predios copy passes two more arguments, a semicolon-separated list of image
                // column names and false. How they are handled is decided by
                // CSQLSQLite.SQLiteBulkInsert.
                CSQLSQLite.SQLiteBulkInsert(
                con,
                conLite, string.Format("Select * from Predios with (nolock) "),
                "Predios", "", "", "Img_Completa;Img_Thumbnail;", false);
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from PrediosImagens with (nolock) "),
                 "PrediosImagens", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from PrediosParcelas with (nolock) "),
                 "PrediosParcelas", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from PrediosParcelasImgs with (nolock) "),
                 "PrediosParcelasImgs", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from QualificaCultura with (nolock) "),
                 "QualificaCultura", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from Rendeiros with (nolock) "),
                 "Rendeiros", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from TipoPredio with (nolock) "),
                 "TipoPredio", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from TipoSolo with (nolock) "),
                 "TipoSolo", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                con,
                conLite, string.Format("Select * from Precos with (nolock) "),
                "Precos", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from Grupos with (nolock) "),
                 "Grupos", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                con,
                conLite, string.Format("Select * from SubGrupos with (nolock) "),
                "SubGrupos", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from TipoOcorrencia with (nolock) "),
                 "TipoOcorrencia", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                    con,
                    conLite, string.Format("Select * from PalavraChave with (nolock) "),
                    "PalavraChave", "", "");

                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from HistRendeiros with (nolock) "),
                 "HistRendeiros", "", "");


                CSQLSQLite.SQLiteBulkInsert(
                con,
                conLite, string.Format("Select * from HistRendeirosDocs with (nolock) "),
                "HistRendeirosDocs", "", "");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, string.Format("Select * from HistRendeirosPalavraChave with (nolock) "),
                 "HistRendeirosPalavraChave", "", "");

               


                // VerbaEmpresa names the database that holds the customer ledger. ExecuteScalar
                // takes the first column of the first row of Configura.
                string verbacod = "";
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandText = "Select VerbaEmpresa from Configura";
                verbacod = Convert.ToString(cmd.ExecuteScalar());
                // Convert.ToString turns a null or DBNull result into an empty string, so it is
                // the Trim length check that skips the ledger tables. When no ledger is set,
                // DocsPendentes and Saldos stay empty but still exist, because CreateDB always
                // creates them.
                if (verbacod != null)
                {
                    if (verbacod.Trim().Length > 0)
                    {
                        // Doubles any "]" so the value stays inside the bracketed name [Verba...].
                        // For example, "A]B" becomes [VerbaA]]B], which SQL Server reads as the
                        // database VerbaA]B.
                        string verbadb = verbacod.Replace("]", "]]");
                        StringBuilder lsSql_Docs = new StringBuilder();
                        // The column aliases here, Rendeiro through SaldoDoc, match the columns of
                        // the DocsPendentes table that CreateDB creates by hand.
                        lsSql_Docs.AppendLine("Select Rendeiros.Codigo as Rendeiro, MovCliente.Tipo, MovCliente.Numero, MovCliente.Ano, MovCliente.Data, MovCliente.TotalDoc, MovCliente.SaldoDoc ");
                        lsSql_Docs.AppendLine("from Rendeiros  With (NoLock) ");
                        lsSql_Docs.AppendFormat("Inner Join [Verba{0}]..MovCliente as MovCliente With (NoLock) on MovCliente.Codigo = Rendeiros.VerbaCod\r\n",verbadb);
                        // Keeps only ledger entries whose Afecta code starts with 'D' and that
                        // still have a positive open balance, joined to tenants through
                        // Rendeiros.VerbaCod.
                        lsSql_Docs.AppendLine("Where Substring(MovCliente.Afecta,1,1)='D' and  MovCliente.SaldoDoc > 0 ");
                        
                        CSQLSQLite.SQLiteBulkInsert(
                       con,
                       conLite, lsSql_Docs.ToString(),
                       "DocsPendentes", "", "");


                        // Computes each tenant's balance as the sum of TotalDoc for 'D+' and 'C-'
                        // entries minus the sum for 'C+' and 'D-' entries, with IsNull turning an
                        // empty sum into 0. For example, D+ entries of 100 and 50 and a C+ entry
                        // of 30 give 150 - 30 = 120, and a tenant with no entries gets 0.
                        StringBuilder lsSql_Saldo = new StringBuilder();
                        lsSql_Saldo.AppendLine("Select Rendeiros.Codigo as Rendeiro, ");
                        lsSql_Saldo.AppendLine("IsNull((Select Sum(MovCliente.TotalDoc)  ");
                        lsSql_Saldo.AppendFormat("from [Verba{0}]..MovCliente as MovCliente\r\n",verbadb);
                        lsSql_Saldo.AppendLine("Where MovCliente.Codigo = Rendeiros.VerbaCod ");
                        lsSql_Saldo.AppendLine("and (MovCliente.Afecta='D+' or MovCliente.Afecta = 'C-')),0) -  ");
                        lsSql_Saldo.AppendLine("IsNull((Select Sum(MovCliente.TotalDoc)  ");
                        lsSql_Saldo.AppendFormat("from [Verba{0}]..MovCliente as MovCliente\r\n",verbadb);
                        lsSql_Saldo.AppendLine("Where MovCliente.Codigo = Rendeiros.VerbaCod ");
                        lsSql_Saldo.AppendLine("and (MovCliente.Afecta='C+' or MovCliente.Afecta = 'D-')), 0) ");
                        lsSql_Saldo.AppendLine("as Saldo ");
                        lsSql_Saldo.AppendLine("from Rendeiros ");
                        // Tenants with an empty VerbaCod are left out, so they have no row in
                        // Saldos.
                        lsSql_Saldo.AppendLine("Where Rendeiros.VerbaCod <> '' ");

                        CSQLSQLite.SQLiteBulkInsert(
                       con,
                       conLite, lsSql_Saldo.ToString(),
                       "Saldos", "", "");

                    }
                }


                // Switches the same open connection to the GestRendasConfig database, so this must
                // come after all the queries above that read from the main database.
                cmd.Connection = con;
                cmd.CommandText = "Use GestRendasConfig";
                cmd.ExecuteNonQuery();
                StringBuilder lsSql = new StringBuilder();
                lsSql.AppendLine("Select * from UserManagement  ");
                // Copies only the users who have at least one Acessos row with Chave equal to
                // Chave1, an empty Form, Ctrl and CtrlCap, and Value 1.
                lsSql.AppendLine("Where (Select COUNT(Acessos.NumRegisto) from Acessos Where Acessos.Utilizador = UserManagement.LoginName and ");
                lsSql.AppendLine("Acessos.Chave = Acessos.Chave1 and Form='' and Ctrl='' and CtrlCap = '' and Value=1) >0 ");
                CSQLSQLite.SQLiteBulkInsert(
                 con,
                 conLite, lsSql.ToString(),
                 "UserManagement", "", "");




                // e.Result is set only when every copy succeeds; on any exception the catch sets
                // no result.
                cmdLite.Dispose();
                e.Result = true;
            }
            catch (Exception ex)
            {
                // Stores the error as "exp_" plus the message under the final file name. A later
                // error for the same name replaces the earlier one.
                MainMod.preparedb_erros[db_finalname] = string.Format("exp_{0}", ex.Message);
            }
            finally
            {
                // Sets synchronous back to 1 on a new command before closing. The state check is
                // needed because the exception may have come before conLite opened.
                if (conLite.State == System.Data.ConnectionState.Open)
                {
                   

                    cmdLite = new SQLiteCommand();
                    cmdLite.Connection = conLite;
                    cmdLite.CommandText = "PRAGMA synchronous = 1";
                    cmdLite.ExecuteNonQuery();
                    cmdLite.Dispose();

                    conLite.Close();
                }
                // The server connection is closed and disposed only if it opened.
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                    con.Dispose();
                }
            }
            // Runs after the finally block, so the file is renamed whether or not the copy
            // succeeded. The final name therefore signals that the copy has ended, and the entry
            // in preparedb_erros shows whether it failed.
            System.IO.File.Move(bgw_args.db_filename, db_finalname);

        }


        /// <summary>
        /// Creates the temporary SQLite file and one empty table for each source table, and returns
        /// the file's path ending in ".db3___". On a failure it returns "exp_" plus the message,
        /// "exp_invalid" for a path outside the base folder, or "exp_exists" for a name already in
        /// use. Every table that DoWork fills must be created here first.
        /// </summary>
        string CreateDB(
           string srv, string db, string uid, string pwd)
        {
           

            string basepath = MainMod.GetServerBasePath();
            // The name joins the database name, the user and a millisecond timestamp, with the
            // suffix "___". DoWork strips that suffix once the data is complete.
            string db_filename = string.Format(@"{0}\{1}_{2}_{3}.db3___", basepath, db, uid, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));

            // GetFullPath resolves segments such as "..". For example, a db value of "..\x"
            // resolves to a path outside basepath, fails the prefix check, and gets "exp_invalid"
            // before any file is created. The trailing separator makes a sibling folder whose name
            // only begins with the base name fail the check too.
            string basefull = Path.GetFullPath(string.Format(@"{0}\", basepath));
            string filefull = Path.GetFullPath(db_filename);
            if (!filefull.StartsWith(basefull, StringComparison.OrdinalIgnoreCase))
            {
                return "exp_invalid";
            }

            // The one-second wait happens here, so SQLToDevice's retry loop does not spin while
            // the same timestamped name is still taken.
            if (System.IO.File.Exists(db_filename))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }

            string result = db_filename;
            string connstrLite = string.Format("Data Source={0};", db_filename);

            // Creates the empty file so the connection below opens an existing database.
            SQLiteConnection.CreateFile(db_filename);

            SQLiteConnection conLite = new SQLiteConnection(connstrLite);
            conLite.Open();


            // The same per-connection speed settings that DoWork uses, set here while the tables
            // are created.
            SQLiteCommand cmdLite = new SQLiteCommand(conLite);
            cmdLite.CommandText = "PRAGMA journal_mode = OFF";
            cmdLite.ExecuteNonQuery();
            cmdLite.CommandText = "PRAGMA synchronous = 0";
            cmdLite.ExecuteNonQuery();	
           

            

            // Each table block below opens this connection, reads the SQL Server table's schema
            // into a SQLite CREATE script, runs it, and closes the connection again. Reopening a
            // closed SqlConnection is allowed, so the same object serves every block.
            SqlConnection con = new SqlConnection();
            con.ConnectionString = MainMod.ConnStrManual(srv, db, uid, pwd);


            // On any failure in a block, the SQLite command and connection are released and the
            // error is returned as "exp_" plus the message. The tables after that point are then
            // not created.
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Classes", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Grupos", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "SubGrupos", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Concelhos", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Configura", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Contratos", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "ContratosDraw", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "EstadoSolo", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Freguesias", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Predios", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                // The PrediosImagens schema call passes a list of image column names as its third
                // argument; how that list changes the script is decided by
                // CSQLSQLite.SQLTable_To_SQLiteCreateScript.
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "PrediosImagens", "", "Img_Completa;Img_Thumbnail;");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "PrediosParcelas", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "PrediosParcelasImgs", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "QualificaCultura", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Rendeiros", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "TipoPredio", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "TipoSolo", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "Precos", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "TipoOcorrencia", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "PalavraChave", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "HistRendeiros", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "HistRendeirosDocs", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }
            try
            {
                con.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(con, "HistRendeirosPalavraChave", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }



            // DocsPendentes and Saldos have no single source table, because their rows come from
            // joined ledger queries in DoWork, so their schemas are written out here by hand.
            try
            {
                StringBuilder lsCreateDocsPendentes = new StringBuilder();
                lsCreateDocsPendentes.AppendLine("create table DocsPendentes (");
                lsCreateDocsPendentes.AppendLine("NumRegisto integer primary key autoincrement");
                // COLLATE NOCASE makes comparisons on these text columns ignore case. NumRegisto
                // does not appear among the query columns in DoWork, so SQLite numbers the rows
                // itself.
                lsCreateDocsPendentes.AppendLine(", Rendeiro text null COLLATE NOCASE");
                lsCreateDocsPendentes.AppendLine(", Tipo text null COLLATE NOCASE");
                lsCreateDocsPendentes.AppendLine(", Numero text null COLLATE NOCASE");
                lsCreateDocsPendentes.AppendLine(", Ano text null COLLATE NOCASE");
                lsCreateDocsPendentes.AppendLine(", Data text null COLLATE NOCASE");
                lsCreateDocsPendentes.AppendLine(", TotalDoc real null");
                lsCreateDocsPendentes.AppendLine(", SaldoDoc real null ");
                lsCreateDocsPendentes.AppendLine(")");
                cmdLite.CommandText = lsCreateDocsPendentes.ToString();
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            // One row per tenant, holding the balance computed by the Saldos query in DoWork.
            try
            {
                StringBuilder lsCreateSaldos = new StringBuilder();
                lsCreateSaldos.AppendLine("create table Saldos (");
                lsCreateSaldos.AppendLine("NumRegisto integer primary key autoincrement");
                lsCreateSaldos.AppendLine(", Rendeiro text null COLLATE NOCASE");
                lsCreateSaldos.AppendLine(", Saldo real null");
                lsCreateSaldos.AppendLine(")");
                cmdLite.CommandText = lsCreateSaldos.ToString();
                cmdLite.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }


            // UserManagement lives in GestRendasConfig, so its schema is read over a separate
            // connection. This matches the "Use GestRendasConfig" switch that DoWork makes before
            // copying its rows.
            try
            {
                SqlConnection conConfig = new SqlConnection(MainMod.ConnStrManual(srv, "GestRendasConfig", uid, pwd));
                conConfig.Open();
                string cmdText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(conConfig, "UserManagement", "", "");
                cmdLite.CommandText = cmdText;
                cmdLite.ExecuteNonQuery();
                conConfig.Close();
                conConfig.Dispose();

            }
            catch (Exception ex)
            {
                cmdLite.Dispose();
                conLite.Close();
                conLite.Dispose();

                return string.Format("exp_{0}", ex.Message);
            }

            // Success path: every handle is released before the path is returned, so DoWork can
            // open the file itself.
            cmdLite.Dispose();
            conLite.Close();
            conLite.Dispose();
            con.Close();
            con.Dispose();

            // Still carries the "___" suffix; the file gets its final name only when DoWork moves
            // it.
            return result;
        }


        /// <summary>
        /// Sets Pin for the login seluser in GestRendasConfig's UserManagement table. Returns an
        /// empty string on success and "exp_" plus a message when the user is missing or any step
        /// throws.
        /// </summary>
        public string ChangePin(string i_pp, string srv, string uid, string pwd, string seluser, string selpin)
        {
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            string result = "";
            // Always connects to GestRendasConfig, whatever database the other methods were given.
            SqlConnection conConfig = new SqlConnection(MainMod.ConnStrManual(srv, "GestRendasConfig", uid, pwd));
            try
            {

                conConfig.Open();

                SqlCommand cmdConfig = new SqlCommand();
                cmdConfig.Connection = conConfig;
                cmdConfig.CommandText = "Select Count(NumRegisto) as Contagem from UserManagement Where LoginName=@LoginName";
                // Both queries use parameters; the same command is reused for the update, so
                // @LoginName is still bound when @Pin is added.
                cmdConfig.Parameters.Add("@LoginName", System.Data.SqlDbType.VarChar, 128).Value = seluser;
                int contagem = MainMod.drint(cmdConfig.ExecuteScalar());
                // The early return still passes through finally, so the connection is closed and
                // disposed.
                if (contagem == 0)
                {
                    return "exp_O utilizador não foi encontrado!";
                }


                // Updates every row that has this LoginName.
                cmdConfig.CommandText = "Update UserManagement Set Pin=@Pin where LoginName=@LoginName";
                cmdConfig.Parameters.Add("@Pin", System.Data.SqlDbType.Text).Value = selpin;
                cmdConfig.ExecuteNonQuery();



            }
            catch (Exception ex)
            {
                result = string.Format("exp_{0}", ex.Message);
            }
            finally
            {
                if (conConfig.State == System.Data.ConnectionState.Open)
                {
                    conConfig.Close();
                }
                conConfig.Dispose();
            }


            // An empty string means the update ran.
            return result;
        }

        /// <summary>
        /// Returns the Password column of the first UserManagement row with this LoginName in the
        /// database named by db. Because errors are also returned as strings, a stored password
        /// that starts with "exp_" cannot be told apart from an error.
        /// </summary>
        public string GetPassword(string i_pp, string srv, string db, string uid, string pwd, string seluser)
        {
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }

            string result = "";
            // Unlike ChangePin, this connects to the database passed in db, not to
            // GestRendasConfig.
            SqlConnection con = new SqlConnection(MainMod.ConnStrManual(srv, db, uid, pwd));
            try
            {
                con.Open();

                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                cmd.CommandText = "Select Password from UserManagement Where LoginName=@LoginName";
                cmd.Parameters.Add("@LoginName", System.Data.SqlDbType.VarChar, 128).Value = seluser;
                // Only the first matching row is read; a NULL password comes back as an empty
                // string through DBNull's ToString.
                SqlDataReader re = cmd.ExecuteReader();
                if (re.Read())
                {
                    result = re["Password"].ToString();
                }
                else
                {
                    // No matching row gives this fixed "exp_" message instead of an empty string.
                    result = "exp_Utilizador Não Encontrado";
                }
                re.Close();
                re.Dispose();

            }
            catch (Exception ex)
            {
                result = string.Format("exp_{0}", ex.Message);
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                con.Dispose();
            }


            // Either the password, the not-found message, or "exp_" plus the exception message.
            return result;
        }
    }
}
