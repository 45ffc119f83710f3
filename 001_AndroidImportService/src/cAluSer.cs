/*
 * Builds SQLite files holding one technician's service requests, read from a SQL Server database,
 * and writes back the changes a mobile client sends. PrepareDB creates a file whose name ends in
 * ___ and starts a BackgroundWorker. The worker checks the licence, fills the file through
 * InsertTablesMovimentos in history mode and renames it to its .db3 name, recording failures under
 * that name in MainMod.preparedb_erros. CheckPedidos does the same fill synchronously in transfer
 * mode, returns the file as Base64 and then deletes it. SetPedidoRead, CheckPedidoEliminado,
 * SetDatasPedido and UpdateGPSPolo each write a single change back to the server. The failures
 * these methods catch come back as strings that begin with exp_.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Data.SQLite;

namespace AndroidImportService
{
    /// <summary>
    /// Keeps no state besides the worker field. Each public method opens and closes its own SQL
    /// Server and SQLite connections from the server, database, login and password strings it
    /// receives, and only PrepareDB checks the pp argument.
    /// </summary>
    public class cAluSer
    {
        /// <summary>
        /// Replaced on every PrepareDB call, so it refers only to the most recently started
        /// preparation; earlier workers keep running on their own.
        /// </summary>
        BackgroundWorker backAluSer;

        /// <summary>
        /// Creates the SQLite file that PrepareDB fills in the background, with ParamGeral plus the
        /// tables from CreateTablesTransf. On success it returns true with the file path in
        /// filecreated. On failure it returns false and overwrites filecreated with an exp_ text,
        /// which PrepareDB hands straight back to its caller.
        /// </summary>
        private bool CreateDB(string sqldatabase, string tecnico, ref string filecreated)
        {
            string pathdb = MainMod.GetServerBasePath();
            // The trailing ___ keeps the name from ending in .db3 while the file is being filled;
            // PrepareDB and BackDoWork strip the last three characters to get the final name. The
            // timestamp has one-second resolution, so two calls for the same database and
            // technician in the same second compute the same name, and creating ParamGeral then
            // fails into the catch below.
            string filePath = string.Format("{0}\\AluSer{1}_{2}_{3}.db3___", pathdb, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"), FileNamePart(sqldatabase), FileNamePart(tecnico));
            filecreated = filePath;
            string strConnectionSqlite = string.Format("Data Source={0};", filePath);

            try
            {
                // Opening the connection creates an empty file at filePath when none exists; the
                // commands below build the schema on it.
                SQLiteConnection conn = new SQLiteConnection();
                conn.ConnectionString = strConnectionSqlite;
                SQLiteCommand cmdSqlite = new SQLiteCommand();
                cmdSqlite.Connection = conn;
                conn.Open();
                StringBuilder SQLstr = new StringBuilder();
                // ParamGeral holds the single settings row that BackDoWork copies from the server;
                // files from CreateDBTransf get only the CreateTablesTransf tables, not this one.
                SQLstr.AppendLine("Create Table ParamGeral (");
                SQLstr.AppendLine("NumRegisto integer primary key autoincrement");
                SQLstr.AppendLine(", NomeEmpresa text null COLLATE NOCASE");
                SQLstr.AppendLine(", ContribEmpresa text null COLLATE NOCASE");
                SQLstr.AppendLine(", NomeTecnico text null COLLATE NOCASE");
                SQLstr.AppendLine(", CasaDec integer null");
                SQLstr.AppendLine(", LastSync text null COLLATE NOCASE");
                SQLstr.Append(")");
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                


                cmdSqlite.Dispose();


                // CreateTablesTransf returns an empty string on success and an exp_ message
                // otherwise, so any non-blank result counts as failure and is passed out through
                // filecreated.
                string trans = CreateTablesTransf(conn).Trim();
                if (trans.Length > 0)
                {
                    filecreated = trans;
                    conn.Close();
                    conn.Dispose();
                    return false;
                }
                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                // Errors from opening the file or creating ParamGeral land here, with the
                // exception message prefixed by exp_ to match the other failure strings.
                filecreated = string.Format("exp_{0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Entry point for the history-mode file. It checks pp, fills in missing licence
        /// credentials, creates the file synchronously, then starts BackDoWork and returns at once
        /// with the final .db3 path. That path is all the caller gets back, and it is also the key
        /// under which BackDoWork records its errors.
        /// </summary>
        public string PrepareDB(string pp, string s, string db, string u, string p, string tec, string licSrv, string licUid, string licPwd)
        {
            // Any other value of pp stops here, before a file is created or a connection is
            // opened.
            if (!pp.Equals("451263"))
            {
                return "exp_Aplicação não suportada";
            }

            //Preenche valores de login da licença com a conexão actual
            if (licSrv == null)
                licSrv = s;
            // Each licence credential left null falls back to the matching credential of the data
            // connection, so all three can be null when the licence is read from the same server.
            if (licUid == null)
                licUid = u;
            if (licPwd == null)
                licPwd = p;

            string filedb = "";
            string createddb_file = "";
            // On failure, createddb_file already holds the exp_ text set by CreateDB.
            if (!CreateDB(db, tec, ref createddb_file))
            {
                return createddb_file;
            }

            // A new empty dictionary replaces the previous one before the worker starts, so errors
            // recorded by earlier preparations are no longer visible once a new preparation
            // begins.
            MainMod.preparedb_erros = new Dictionary<string, string>();

            // Everything the worker needs travels in this object, including the temporary ___
            // path, because BackDoWork runs on a thread-pool thread and receives it through
            // DoWorkEventArgs.Argument.
            BackParameters objAgu = new BackParameters(s, db, u, p, tec, createddb_file);
            objAgu.LicSrv = licSrv;
            objAgu.LicUid = licUid;
            objAgu.LicPwd = licPwd;

            backAluSer = new BackgroundWorker();
            backAluSer.DoWork += new DoWorkEventHandler(BackDoWork);
            // RunWorkerAsync returns immediately; the licence check, data copy and final rename
            // all happen in BackDoWork after this method has returned.
            backAluSer.RunWorkerAsync(objAgu);

            // Drops the three trailing underscores, so a temporary path ending in .db3___ yields
            // the same path ending in .db3. The file gets that name only after BackDoWork finishes
            // the copy.
            filedb = createddb_file.Substring(0, createddb_file.Length - 3);
            return filedb;
        }

        /// <summary>
        /// Runs on the worker thread with the BackParameters built by PrepareDB. It validates the
        /// licence, copies ParamGeral and the request data into the temporary file, then copies the
        /// file and renames it to its final name. It returns nothing, and failures are recorded
        /// through MainMod.AddPrepDbError under the final name. A failed read of ConfigAluguer is
        /// the exception: it is swallowed and only narrows the history window to today.
        /// </summary>
        private void BackDoWork(object sender, DoWorkEventArgs e)
        {
            BackParameters objCA = (BackParameters)e.Argument;
            string pathdb = MainMod.GetServerBasePath();
            string strConnectionSqlite = string.Format("Data Source={0};", objCA.SqLiteDB);
            // The final name the client sees. It matches what PrepareDB returned and is the key
            // for every error recorded below.
            string filedb = objCA.SqLiteDB.Substring(0, objCA.SqLiteDB.Length - 3);
            string fase = "";

            // Writes to the Application log of the local machine under the EN_EAndroidTransfer
            // source; it is used only in the error paths below.
            System.Diagnostics.EventLog Log = new System.Diagnostics.EventLog("Application", ".", "EN_EAndroidTransfer");

            //Validação da Licença...
            try
            {
                FenraTroLic objLic = new FenraTroLic();

                // Reads the licence with the licence credentials, which PrepareDB may have filled
                // from the data connection. Any exception from the licence calls aborts the
                // preparation with an exp_ entry and leaves the file under its ___ name.
                LicencasMan.Licenca_File objLicFile = objLic.LicInfo(154826, objCA.LicSrv, objCA.LicUid, objCA.LicPwd);
                
                LicencasMan.Aplicacao appLic = null;
                appLic = objLicFile.Lic.GetAplicacao("ALU123");

                if (appLic != null)
                {
                    // The comparison is on text against today's yyyy-MM-dd, so it follows calendar
                    // order only when DataFimContrato has the same layout. A result below zero
                    // means the end date sorts before today and stops the work; an end date equal
                    // to today still passes.
                    if (appLic.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        MainMod.AddPrepDbError(filedb, string.Format("Contrato expirado a {0}", appLic.DataFimContrato));
                        return;
                    }
                }
                else
                {
                    MainMod.AddPrepDbError(filedb, "Aplicação não suportada!");
                    return;
                }
            }
            catch (Exception exlic)
            {
                MainMod.AddPrepDbError(filedb, string.Format("exp_{0}", exlic.Message));
                return;
            }


            try
            {
                // The temporary file already has its schema from CreateDB, and this separate
                // connection is needed because CreateDB closed its own.
                SQLiteConnection connSQLite = new SQLiteConnection(strConnectionSqlite);
                connSQLite.Open();
                
                SQLiteCommand cmdSqlite = new SQLiteCommand();
                cmdSqlite.Connection = connSQLite;
                cmdSqlite.CommandText = "PRAGMA journal_mode = OFF";
                cmdSqlite.ExecuteNonQuery();

                cmdSqlite.CommandText = "PRAGMA synchronous = 0";
                cmdSqlite.ExecuteNonQuery();


                SqlConnection connSQL = new SqlConnection();
                connSQL.ConnectionString = MainMod.ConnStrManual(objCA.SQLServer, objCA.DBName, objCA.Login, objCA.Pwd);
                connSQL.Open();

                // fase names the step shown in the event log entry written by the outer catch; it
                // stays ParamGeral for everything after this point, including the request copy.
                fase = "ParamGeral";

                StringBuilder SQLstrSel = new StringBuilder();
                SQLstrSel.AppendLine("Select ParamGeral.NomeEmpresa, ParamGeral.ContribuinteEmpresa, ParamGeral.CasaDec, ");
                // The technician name comes from a correlated subquery, and IsNull turns an
                // unknown technician code into an empty string instead of a null column.
                SQLstrSel.AppendLine("IsNull((Select top 1  TabTecnicos.Descricao from TabTecnicos Where Codigo=@Tecnico),'') as NomeTecnico ");
                SQLstrSel.AppendLine("from ParamGeral");


                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                // Declared as varchar(5), so at most five characters of the technician code are
                // sent.
                cmdSQL.Parameters.Add("@Tecnico", SqlDbType.VarChar, 5).Value = objCA.Tec;
                cmdSQL.CommandText = SQLstrSel.ToString();

                SqlDataReader reader = cmdSQL.ExecuteReader();

                // Only the first server row is copied. With no row, the local ParamGeral stays
                // empty and the work carries on.
                if (reader.Read())
                {
                    cmdSqlite = new SQLiteCommand();
                    cmdSqlite.Connection = connSQLite;
                    cmdSqlite.Parameters.Add("@NomeEmpresa", DbType.String).Value = reader["NomeEmpresa"].ToString();
                    cmdSqlite.Parameters.Add("@ContribEmpresa", DbType.String).Value = reader["ContribuinteEmpresa"].ToString();
                    cmdSqlite.Parameters.Add("@NomeTecnico", DbType.String).Value = reader["NomeTecnico"].ToString();
                    // CasaDec passes through MainMod.drint before it is stored in the integer
                    // column, and LastSync starts empty in every new file.
                    cmdSqlite.Parameters.Add("@CasaDec", DbType.Int16).Value = MainMod.drint(reader["CasaDec"]);
                    cmdSqlite.Parameters.Add("@LastSync", DbType.String).Value = "";

                    StringBuilder SQLisertSqlite = new StringBuilder();
                    SQLisertSqlite.AppendLine("Insert Into ParamGeral (");
                    SQLisertSqlite.AppendLine("NomeEmpresa, ContribEmpresa, NomeTecnico, CasaDec, LastSync ");
                    SQLisertSqlite.AppendLine(") values (");
                    SQLisertSqlite.AppendLine("@NomeEmpresa, @ContribEmpresa, @NomeTecnico, @CasaDec, @LastSync");
                    SQLisertSqlite.Append(")");

                    cmdSqlite.CommandText = SQLisertSqlite.ToString();
                    cmdSqlite.ExecuteNonQuery();
                }
                reader.Close();
                reader.Dispose();

                

                //Apenas obter pedidos registados nos últimos dias de histórico...
                int diasTransfere = 0;
                try
                {
                    cmdSQL = new SqlCommand();
                    // A failure here, such as a missing table or column, is swallowed and leaves
                    // diasTransfere at 0. With 0, the history filter in InsertTablesMovimentos
                    // keeps only requests registered from today onward.
                    cmdSQL.CommandText = "Select Android_DiasHistorico from ConfigAluguer";
                    cmdSQL.Connection = connSQL;
                    diasTransfere = MainMod.drint(cmdSQL.ExecuteScalar());
                }
                catch { }

                // History mode: Transfer is false and the equipment id is empty, so the request
                // query filters on the date window rather than on LastEquipamento. The call
                // returns 1 or 0 on success. On failure it returns an exp_ text after it has
                // already closed both connections.
                string result = InsertTablesMovimentos(connSQL, connSQLite, objCA.Tec, "", false, diasTransfere, objCA.Login);
                // A length above one separates the exp_ failure text from the one-character
                // success codes. The work still closes, copies and renames the file afterwards, so
                // a client can find both a file and a recorded error under the same name.
                if (result.Length > 1)
                {
                    Log.WriteEntry(string.Format(
               "Current Step: {0}\r\nMessage: {1}\r\nSource: {2}\r\nStack: {3}",
               "Movimentos",
               "",
               "",
               ""), System.Diagnostics.EventLogEntryType.Error);
                    Log.Close();
                    MainMod.AddPrepDbError(filedb, string.Format("exp_{0}", result));
                    
                }
                
                // Both connections are closed before the file operations below so that no
                // connection still holds the file open.
                connSQL.Close();
                connSQL.Dispose();

                connSQLite.Close();
                connSQLite.Dispose();

                //Cria uma cópia para o caso do servidor apagar...
                File.Copy(objCA.SqLiteDB, string.Format("{0} - Copy.db3", objCA.SqLiteDB));
                // The spare copy keeps the ___ path with " - Copy.db3" appended, so it never takes
                // the final name; the move then publishes the file under the .db3 name PrepareDB
                // returned. File.Copy throws when a file with the copy's name already exists, and
                // that exception lands in the catch below.
                File.Move(objCA.SqLiteDB, filedb);

            }
            catch (Exception dd)
            {
                // Database, copy and rename errors end up here. The log entry carries fase, the
                // message, the source and the stack, and the error is also recorded under the
                // final file name.
                Log.WriteEntry(string.Format(
                  "Current Step: {0}\r\nMessage: {1}\r\nSource: {2}\r\nStack: {3}",
                  fase,
                  dd.Message,
                  dd.Source,
                  dd.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                Log.Close();
                MainMod.AddPrepDbError(filedb, string.Format("exp_{0}", dd.Message));
                return;
            }
        }

        //Função que cria as tabelas SQLite necessárias à transferencia...
        private string CreateTablesTransf(SQLiteConnection conn)
        {
            // Builds the tables that both file kinds share, on a connection that is already open.
            // Each table and its indexes are created inside their own try. The first
            // SQLiteException returns its message as exp_ text and leaves any tables made so far
            // in place, while an empty return means all five tables exist.
            SQLiteCommand cmdSqlite = new SQLiteCommand(conn);
            cmdSqlite.CommandText = "PRAGMA journal_mode = OFF";
            cmdSqlite.ExecuteNonQuery();

            cmdSqlite.CommandText = "PRAGMA synchronous = 0";
            cmdSqlite.ExecuteNonQuery();

            StringBuilder SQLstr = new StringBuilder();
            SQLstr.Append("Create Table Pedidos (");
            // Not autoincrement, because NumRegisto takes the server's MovOcorrencias number. The
            // unique index below rejects a second copy of the same request, and so does the index
            // on NumProcesso.
            SQLstr.Append("NumRegisto integer");
            SQLstr.Append(", NumProcesso text null COLLATE NOCASE");
            SQLstr.Append(", DataRegisto text null COLLATE NOCASE");
            SQLstr.Append(", HoraRegisto text null COLLATE NOCASE");
            SQLstr.Append(", Cliente text null COLLATE NOCASE");
            SQLstr.Append(", ClienteDesc text null COLLATE NOCASE");
            SQLstr.Append(", Ocorrencia text null COLLATE NOCASE");
            SQLstr.Append(", OcorrenciaDesc text null COLLATE NOCASE");
            SQLstr.Append(", Contactos text null COLLATE NOCASE");
            SQLstr.Append(", Responsavel text null COLLATE NOCASE");
            SQLstr.Append(", Morada text null COLLATE NOCASE");
            SQLstr.Append(", Localidade text null COLLATE NOCASE");
            SQLstr.Append(", CodPostal text null COLLATE NOCASE");
            SQLstr.Append(", CodPostalDesc text null COLLATE NOCASE");
            SQLstr.Append(", Polo text null COLLATE NOCASE");
            SQLstr.Append(", PoloDesc text null COLLATE NOCASE");
            SQLstr.Append(", Latitude text null COLLATE NOCASE");
            SQLstr.Append(", Longitude text null COLLATE NOCASE");
            SQLstr.Append(", Observacao text null COLLATE NOCASE");
            SQLstr.Append(", DataSaidaTecPolo text null COLLATE NOCASE");
            SQLstr.Append(", HoraSaidaTecPolo text null COLLATE NOCASE");
            // Each Enviou column is set to 1 by InsertTablesMovimentos when the server already
            // holds the date for that stage, and to 0 otherwise.
            SQLstr.Append(", EnviouSaidaTecPolo integer null ");
            SQLstr.Append(", DataChegadaTecCli text null COLLATE NOCASE");
            SQLstr.Append(", HoraChegadaTecCli text null COLLATE NOCASE");
            SQLstr.Append(", EnviouChegadaTecCli integer null");
            SQLstr.Append(", DataSaidaTecCli text null COLLATE NOCASE");
            SQLstr.Append(", HoraSaidaTecCli text null COLLATE NOCASE");
            SQLstr.Append(", EnviouSaidaTecCli integer null");
            SQLstr.Append(", DataConclusao text null COLLATE NOCASE");
            SQLstr.Append(", HoraConclusao text null COLLATE NOCASE");
            SQLstr.Append(", EnviouConclusao integer null");
            SQLstr.Append(", Intervencao text null COLLATE NOCASE");
            // Holds the deadline that InsertTablesMovimentos computes from the registration time
            // and the contract's maximum intervention time, stored as yyyy-MM-ddTHH:mm:ss text.
            SQLstr.Append(", DtLimIntervencao text null COLLATE NOCASE");
            SQLstr.Append(")");
            try
            {
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_Pedidos0 ON Pedidos (NumRegisto)";
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_Pedidos1 ON Pedidos (NumProcesso)";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                // Returning here skips all later tables, so a failure on Pedidos leaves a file
                // without ProdutosPedido, Intervencoes, TabTipoMov and MovOcorrenciasGTR.
                return string.Format("exp_{0}", ex.Message);
            }

            //Tabela que guarda produtos a levar...
            SQLstr = new StringBuilder();
            SQLstr.Append("Create Table ProdutosPedido (");
            SQLstr.Append("NumRegisto integer primary key autoincrement"); //1
            SQLstr.Append(", NumProcesso text null COLLATE NOCASE"); //2
            SQLstr.Append(", Produto text null COLLATE NOCASE"); //3
            SQLstr.Append(", ProdutoDesc text null COLLATE NOCASE"); //4
            SQLstr.Append(", ProdutoDescAlt text null COLLATE NOCASE"); //5
            SQLstr.Append(", Levar integer null"); //6
            // Levar and Trazer receive the 0 or 1 values produced by the CASE expressions in the
            // product query.
            SQLstr.Append(", Trazer integer null "); //7
            SQLstr.Append(")");
            try
            {
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_ProdutosPedido0 ON ProdutosPedido (NumRegisto)";
                cmdSqlite.ExecuteNonQuery();
                // A product listed twice for the same process and direction breaks this index, and
                // the insert in InsertTablesMovimentos then aborts the whole fill with an exp_
                // text.
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_ProdutosPedido1 ON ProdutosPedido (NumProcesso, Produto, Levar, Trazer)";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            //End Tabela...

            SQLstr = new StringBuilder();
            SQLstr.Append("Create Table Intervencoes (");
            SQLstr.Append("NumRegisto integer primary key autoincrement");
            SQLstr.Append(", Codigo text null COLLATE NOCASE");
            SQLstr.Append(", Descricao text null COLLATE NOCASE");
            SQLstr.Append(")");
            try
            {
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_Intervencoes0 ON Intervencoes (NumRegisto)";
                cmdSqlite.ExecuteNonQuery();
                // Codigo is unique, so a repeated code in TabIntervencoes stops the intervention
                // copy with an exp_ text.
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_Intervencoes1 ON Intervencoes (Codigo)";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            SQLstr = new StringBuilder();
            SQLstr.Append("Create Table TabTipoMov (");
            SQLstr.Append("NumRegisto integer primary key autoincrement");
            SQLstr.Append(", Codigo text null COLLATE NOCASE");
            SQLstr.Append(", Descricao text null COLLATE NOCASE");
            SQLstr.Append(")");
            try
            {
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_TabTipoMov0 ON TabTipoMov (NumRegisto)";
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_TabTipoMov1 ON TabTipoMov (Codigo)";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }



            SQLstr = new StringBuilder();
            SQLstr.Append("Create Table MovOcorrenciasGTR (");
            SQLstr.Append("NumRegisto integer primary key autoincrement"); //1
            SQLstr.Append(", NumProcesso text null COLLATE NOCASE"); //2
            SQLstr.Append(", Tipo text null COLLATE NOCASE"); //3
            SQLstr.Append(", Numero text null COLLATE NOCASE"); //4
            SQLstr.Append(", Data text null COLLATE NOCASE"); //5
            SQLstr.Append(", Hora text null COLLATE NOCASE"); //6
            SQLstr.Append(", ATDocCodeID text null COLLATE NOCASE"); //7
            SQLstr.Append(")");
            try
            {
                cmdSqlite.CommandText = SQLstr.ToString();
                cmdSqlite.ExecuteNonQuery();
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_MovOcorrenciasGTR0 ON MovOcorrenciasGTR (NumRegisto)";
                cmdSqlite.ExecuteNonQuery();
                // Together with the insert, this allows one row per process, document type, number
                // and date.
                cmdSqlite.CommandText = "CREATE UNIQUE INDEX idx_MovOcorrenciasGTR1 ON MovOcorrenciasGTR (NumProcesso, Tipo, Numero, Data)";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            // The empty return is the success signal that both CreateDB and CreateDBTransf test
            // with Trim().Length.
            cmdSqlite.Dispose();

            return ""; //SUCESSO...
        }

        


        //Substitui caracteres não permitidos num nome de ficheiro...
        private static string FileNamePart(string value)
        {
            // Null and empty values come back unchanged; string.Format renders null as nothing, so
            // the file name simply gets an empty segment.
            if (string.IsNullOrEmpty(value))
                return value;
            // Each character the platform forbids in file names becomes an underscore, so a value
            // such as A:B turns into A_B before it goes into the name.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(c, '_');
            }
            return value;
        }

        //Cria de base de dados SQLite para utilização pelo dispositivo android
        private string CreateDBTransf(string db, string uid, string tec, ref string filecreated)
        {
            // Creates the response file for CheckPedidos. It returns the SQLite connection string
            // on success, exp_exists when a file with the computed name is already there, or the
            // exp_ text from CreateTablesTransf. filecreated is set only after the name has been
            // found free.
            string pathdb = MainMod.GetServerBasePath();
            // Database, login, a timestamp with one-second resolution and the technician make up
            // the name, so it repeats only for the same database, login and technician within one
            // second.
            string filePath = string.Format("{0}\\{1}_{2}_{3}_{4}.db3", pathdb, FileNamePart(db), FileNamePart(uid), DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"), FileNamePart(tec));
            
            if (File.Exists(filePath))
            {
                // MainMod.Espera is called with 1000 before the clash is reported; CheckPedidos
                // then retries, and the retry builds its name from a newer clock reading.
                MainMod.Espera(1 * 1000);
                return "exp_exists";
            }
            filecreated = filePath;
            string strConnectionSqlite = string.Format("Data Source={0};", filePath);

            // CreateFile makes an empty database file before the connection below opens it.
            SQLiteConnection.CreateFile(filePath);

            SQLiteConnection conn = new SQLiteConnection(strConnectionSqlite);
            conn.Open();
            // Any non-blank result from CreateTablesTransf is returned unchanged as the failure
            // text.
            string trans = CreateTablesTransf(conn).Trim();
            if (trans.Length > 0)
            {
                conn.Close();
                conn.Dispose();
                return trans;
            }

            conn.Close();
            conn.Dispose();
            // The success value is the connection string, not the path. CheckPedidos opens its
            // SQLite connection with it directly and tells it apart from failures because it
            // begins with Data Source= instead of exp_.
            return strConnectionSqlite;
        }


        /// <summary>
        /// Copies one technician's requests and the lookup data into an open SQLite file that
        /// already has the CreateTablesTransf schema. Transfer true selects unfinished requests not
        /// yet marked for idequip; Transfer false selects requests registered in the last
        /// DiasTransfere days. Products and transport documents are read only when the request
        /// query returned rows. Intervencoes is always copied, and TabTipoMov whenever utilsql
        /// resolves to a user code. An exp_ failure also closes and disposes both connections
        /// passed in.
        /// </summary>
        string InsertTablesMovimentos(SqlConnection connSQL, SQLiteConnection connSQLite,
            string tec, string idequip, bool Transfer, int DiasTransfere, string utilsql)
        {
            // got is reassigned from HasRows after each query, so the final 1 or 0 reflects the
            // last query that ran: TabTipoMov when the user code was found, otherwise
            // Intervencoes.
            bool got = false;
            try
            {
                SqlCommand cmdS = new SqlCommand();
                cmdS.Connection = connSQL;
                // Adds the LastEquipamento column on first use. Once the column exists the
                // statement throws, the empty catch ignores it, and later runs carry on unchanged.
                cmdS.CommandText = "Alter Table MovOcorrencias Add LastEquipamento varchar (30) null";
                cmdS.ExecuteNonQuery();
                cmdS.Dispose();
                
            }
            catch { }

            
            StringBuilder SQLstrSel = new StringBuilder();
            StringBuilder SQLisert = new StringBuilder();
            SqlCommand cmdSQL = new SqlCommand();
            // One SQL Server command and one SQLite command are reused for each table in turn; the
            // SQLite parameters are cleared and declared again before each insert.
            cmdSQL.Connection = connSQL;

            SQLiteCommand cmdSqlite = new SQLiteCommand();
            cmdSqlite.Connection = connSQLite;

            //TABELA PEDIDOS...
            SQLstrSel.AppendLine("Select MovOcorrencias.NumRegisto, MovOcorrencias.NumProcesso, MovOcorrencias.DataRegisto,  ");
            SQLstrSel.AppendLine("MovOcorrencias.HoraRegisto, MovOcorrencias.Cliente, Clientes.Descricao as ClienteDesc,");
            SQLstrSel.AppendLine("MovOcorrencias.Ocorrencia, TabOcorrencias.Descricao as OcorrenciaDesc,");
            SQLstrSel.AppendLine("MovOcorrencias.Contactos, MovOcorrencias.Responsavel, TabPolos.Morada, TabPolos.Localidade,");
            SQLstrSel.AppendLine("TabPolos.CodPostal, V_TabPostal.Descricao as CodPostalDesc,  ");
            SQLstrSel.AppendLine("MovOcorrencias.Polo as Polo,  TabPolos.Descricao as PoloDesc, ");
            SQLstrSel.AppendLine("TabPolos.Latitude, TabPolos.Longitude, MovOcorrencias.Observacao,");
            SQLstrSel.AppendLine("IsNull(DataSaidaTecPolo,'') as DataSaidaTecPolo, IsNull(HoraSaidaTecPolo,'') as HoraSaidaTecPolo, ");

            SQLstrSel.AppendLine("IsNull(DataChegadaTecCli,'') as DataChegadaTecCli, IsNull(HoraChegadaTecCli,'') as HoraChegadaTecCli, ");
            SQLstrSel.AppendLine("IsNull(DataSaidaTecCli,'') as DataSaidaTecCli, IsNull(HoraSaidaTecCli,'') as HoraSaidaTecCli, ");
            SQLstrSel.AppendLine("IsNull(DataConclusao,'') as DataConclusao, IsNull(HoraConclusao,'') as HoraConclusao, Intervencao, ");
            SQLstrSel.AppendLine("TabContratos.TempoMaxIntervencao, TabContratos.TipoTempoIntervencao ");
            
            SQLstrSel.AppendLine("From MovOcorrencias");
            // Because these are inner joins, a request whose Ocorrencia, Cliente, Polo or
            // NumContrato has no matching row is left out of the file. Only the postal code lookup
            // is an outer join, so CodPostalDesc can come back empty.
            SQLstrSel.AppendLine("Inner Join TabOcorrencias on TabOcorrencias.Codigo = MovOcorrencias.Ocorrencia");
            SQLstrSel.AppendLine("Inner Join Clientes on Clientes.Codigo = MovOcorrencias.Cliente");
            SQLstrSel.AppendLine("Inner Join TabPolos on TabPolos.Codigo = MovOcorrencias.Polo");
            SQLstrSel.AppendLine("Left Outer Join V_TabPostal on V_TabPostal.Codigo = TabPolos.CodPostal ");
            SQLstrSel.AppendLine("Inner Join TabContratos on TabContratos.NumContrato = MovOcorrencias.NumContrato ");
            SQLstrSel.AppendLine("Where MovOcorrencias.Tecnico=@Tecnico");
            // Transfer mode leaves out concluded requests and any request whose LastEquipamento
            // already equals idequip, a value that SetPedidoRead writes and CheckPedidoEliminado
            // clears. IsNull lets requests never marked by any device through.
            if (Transfer)
            {
                
                SQLstrSel.AppendLine("and MovOcorrencias.DataConclusao=''");
                SQLstrSel.AppendLine("and IsNull(MovOcorrencias.LastEquipamento,'') <> @LastEquipamento ");
            }
            else
            {
                //Apenas obter pedidos registados nos últimos dias de histórico...
                
                cmdSQL.Parameters.Add("@DataIni", SqlDbType.VarChar, 10).Value = DateTime.Now.AddDays(-1 * DiasTransfere).ToString("yyyy-MM-dd");
                // DataIni is today minus DiasTransfere in yyyy-MM-dd form: 30 gives the date
                // thirty days back, and 0 gives today. The comparison is on text, so it follows
                // date order only for DataRegisto values in the same layout, which the deadline
                // parsing below also assumes.
                SQLstrSel.AppendLine("and MovOcorrencias.DataRegisto >=@DataIni ");
            }

            cmdSQL.Parameters.Add("@Tecnico", SqlDbType.VarChar, 5).Value = tec;
            // Both parameters are added in either mode, and a parameter that the query text
            // doesn't reference has no effect on the result.
            cmdSQL.Parameters.Add("@LastEquipamento", SqlDbType.VarChar, 30).Value = idequip;
            cmdSQL.CommandText = SQLstrSel.ToString();

            // The parameter list mirrors the Pedidos columns, so each row only sets values and
            // executes the one insert text prepared below.
            cmdSqlite.Parameters.Clear();
            cmdSqlite.Parameters.Add("@NumRegisto", DbType.Int64);
            cmdSqlite.Parameters.Add("@NumProcesso", DbType.String);
            cmdSqlite.Parameters.Add("@DataRegisto", DbType.String);
            cmdSqlite.Parameters.Add("@HoraRegisto", DbType.String);
            cmdSqlite.Parameters.Add("@Cliente", DbType.String);
            cmdSqlite.Parameters.Add("@ClienteDesc", DbType.String);
            cmdSqlite.Parameters.Add("@Ocorrencia", DbType.String);
            cmdSqlite.Parameters.Add("@OcorrenciaDesc", DbType.String);
            cmdSqlite.Parameters.Add("@Contactos", DbType.String);
            cmdSqlite.Parameters.Add("@Responsavel", DbType.String);
            cmdSqlite.Parameters.Add("@Morada", DbType.String);
            cmdSqlite.Parameters.Add("@Localidade", DbType.String);
            cmdSqlite.Parameters.Add("@CodPostal", DbType.String);
            cmdSqlite.Parameters.Add("@CodPostalDesc", DbType.String);
            cmdSqlite.Parameters.Add("@Polo", DbType.String);
            cmdSqlite.Parameters.Add("@PoloDesc", DbType.String);
            cmdSqlite.Parameters.Add("@Latitude", DbType.String);
            cmdSqlite.Parameters.Add("@Longitude", DbType.String);
            cmdSqlite.Parameters.Add("@Observacao", DbType.String);
            cmdSqlite.Parameters.Add("@DataSaidaTecPolo", DbType.String);
            cmdSqlite.Parameters.Add("@HoraSaidaTecPolo", DbType.String);
            cmdSqlite.Parameters.Add("@EnviouSaidaTecPolo", DbType.Int16);
            cmdSqlite.Parameters.Add("@DataChegadaTecCli", DbType.String);
            cmdSqlite.Parameters.Add("@HoraChegadaTecCli", DbType.String);
            cmdSqlite.Parameters.Add("@EnviouChegadaTecCli", DbType.Int16);
            cmdSqlite.Parameters.Add("@DataSaidaTecCli", DbType.String);
            cmdSqlite.Parameters.Add("@HoraSaidaTecCli", DbType.String);
            cmdSqlite.Parameters.Add("@EnviouSaidaTecCli", DbType.Int16);
            cmdSqlite.Parameters.Add("@DataConclusao", DbType.String);
            cmdSqlite.Parameters.Add("@HoraConclusao", DbType.String);
            cmdSqlite.Parameters.Add("@EnviouConclusao", DbType.Int16);
            cmdSqlite.Parameters.Add("@Intervencao", DbType.String);
            cmdSqlite.Parameters.Add("@DtLimIntervencao", DbType.String);

            SQLisert.Append("Insert Into Pedidos (");
            SQLisert.Append("NumRegisto, NumProcesso, DataRegisto, HoraRegisto, Cliente, ClienteDesc, Ocorrencia, OcorrenciaDesc, Contactos, Responsavel, Morada, Localidade, ");
            SQLisert.Append("CodPostal, CodPostalDesc, Polo, PoloDesc, Latitude , Longitude, Observacao, ");
            SQLisert.Append("DataSaidaTecPolo, HoraSaidaTecPolo, EnviouSaidaTecPolo, DataChegadaTecCli, HoraChegadaTecCli, EnviouChegadaTecCli, ");
            SQLisert.Append("DataSaidaTecCli, HoraSaidaTecCli, EnviouSaidaTecCli,  DataConclusao, HoraConclusao, EnviouConclusao, Intervencao, DtLimIntervencao ");
            SQLisert.Append(") Values (");
            SQLisert.Append("@NumRegisto, @NumProcesso, @DataRegisto, @HoraRegisto, @Cliente, @ClienteDesc, @Ocorrencia, @OcorrenciaDesc, @Contactos, @Responsavel, @Morada, @Localidade, ");
            SQLisert.Append("@CodPostal, @CodPostalDesc, @Polo, @PoloDesc, @Latitude, @Longitude, @Observacao, ");
            SQLisert.Append("@DataSaidaTecPolo, @HoraSaidaTecPolo, @EnviouSaidaTecPolo, @DataChegadaTecCli, @HoraChegadaTecCli, @EnviouChegadaTecCli, ");
            SQLisert.Append("@DataSaidaTecCli, @HoraSaidaTecCli, @EnviouSaidaTecCli,  @DataConclusao, @HoraConclusao, @EnviouConclusao, @Intervencao, @DtLimIntervencao ");
            SQLisert.Append(")");
            cmdSqlite.CommandText = SQLisert.ToString();
            try
            {
                SqlDataReader reader = cmdSQL.ExecuteReader();
                // HasRows is read before the loop, so got records whether any request matched,
                // independent of how many rows the loop then consumes.
                got = reader.HasRows;
                while (reader.Read())
                {
                    try
                    {
                        // Values are copied as text, except NumRegisto, which passes through
                        // MainMod.drint into the integer key column.
                        cmdSqlite.Parameters["@NumRegisto"].Value = MainMod.drint(reader["NumRegisto"]);
                        cmdSqlite.Parameters["@NumProcesso"].Value = reader["NumProcesso"].ToString();
                        cmdSqlite.Parameters["@DataRegisto"].Value = reader["DataRegisto"].ToString();
                        cmdSqlite.Parameters["@HoraRegisto"].Value = reader["HoraRegisto"].ToString();
                        cmdSqlite.Parameters["@Cliente"].Value = reader["Cliente"].ToString();
                        cmdSqlite.Parameters["@ClienteDesc"].Value = reader["ClienteDesc"].ToString();
                        cmdSqlite.Parameters["@ClienteDesc"].Value = reader["ClienteDesc"].ToString();
                        cmdSqlite.Parameters["@Ocorrencia"].Value = reader["Ocorrencia"].ToString();
                        cmdSqlite.Parameters["@OcorrenciaDesc"].Value = reader["OcorrenciaDesc"].ToString();
                        cmdSqlite.Parameters["@Contactos"].Value = reader["Contactos"].ToString();
                        cmdSqlite.Parameters["@Responsavel"].Value = reader["Responsavel"].ToString();
                        cmdSqlite.Parameters["@Morada"].Value = reader["Morada"].ToString();
                        cmdSqlite.Parameters["@Localidade"].Value = reader["Localidade"].ToString();
                        cmdSqlite.Parameters["@CodPostal"].Value = reader["CodPostal"].ToString();
                        cmdSqlite.Parameters["@CodPostalDesc"].Value = reader["CodPostalDesc"].ToString();
                        cmdSqlite.Parameters["@Polo"].Value = reader["Polo"].ToString();
                        cmdSqlite.Parameters["@PoloDesc"].Value = reader["PoloDesc"].ToString();
                        cmdSqlite.Parameters["@Latitude"].Value = reader["Latitude"].ToString();
                        cmdSqlite.Parameters["@Longitude"].Value = reader["Longitude"].ToString();
                        cmdSqlite.Parameters["@Observacao"].Value = reader["Observacao"].ToString();
                        cmdSqlite.Parameters["@DataSaidaTecPolo"].Value = reader["DataSaidaTecPolo"].ToString();
                        cmdSqlite.Parameters["@HoraSaidaTecPolo"].Value = reader["HoraSaidaTecPolo"].ToString();
                        // Each Enviou flag starts at 0 and becomes 1 when the server already has a
                        // date for that stage. The IsNull in the query turns a null date into an
                        // empty string, so this test treats both as unset.
                        cmdSqlite.Parameters["@EnviouSaidaTecPolo"].Value = 0;
                        if (!reader["DataSaidaTecPolo"].ToString().Equals(""))
                        {
                            //utilizador inicou viagem ao polo...
                            cmdSqlite.Parameters["@EnviouSaidaTecPolo"].Value = 1;
                        }
                        cmdSqlite.Parameters["@DataChegadaTecCli"].Value = reader["DataChegadaTecCli"].ToString();
                        cmdSqlite.Parameters["@HoraChegadaTecCli"].Value = reader["HoraChegadaTecCli"].ToString();
                        cmdSqlite.Parameters["@EnviouChegadaTecCli"].Value = 0;
                        if (!reader["DataChegadaTecCli"].ToString().Equals(""))
                        {
                            //utilizador inicou intervenção...
                            cmdSqlite.Parameters["@EnviouChegadaTecCli"].Value = 1;
                        }
                        cmdSqlite.Parameters["@DataSaidaTecCli"].Value = reader["DataSaidaTecCli"].ToString();
                        cmdSqlite.Parameters["@HoraSaidaTecCli"].Value = reader["HoraSaidaTecCli"].ToString();
                        cmdSqlite.Parameters["@EnviouSaidaTecCli"].Value = 0;
                        if (!reader["DataSaidaTecCli"].ToString().Equals(""))
                        {
                            //Utilizador já terminou a intervenção...
                            cmdSqlite.Parameters["@EnviouSaidaTecCli"].Value = 1;
                        }
                        cmdSqlite.Parameters["@DataConclusao"].Value = reader["DataConclusao"].ToString();
                        cmdSqlite.Parameters["@HoraConclusao"].Value = reader["HoraConclusao"].ToString();
                        cmdSqlite.Parameters["@EnviouConclusao"].Value = 0;
                        if (!reader["DataConclusao"].ToString().Equals(""))
                        {
                            cmdSqlite.Parameters["@EnviouConclusao"].Value = 1;
                        }
                        cmdSqlite.Parameters["@Intervencao"].Value = reader["Intervencao"].ToString();

                        // Reads DataRegisto as yyyy-MM-dd and HoraRegisto as HH:mm by position:
                        // characters 0-3 give the year, 5-6 the month, 8-9 the day, 0-1 the hour
                        // and 3-4 the minutes. A shorter string makes Substring throw, and the
                        // row's catch then ends the whole fill.
                        int Aa = MainMod.drint(reader["DataRegisto"].ToString().Substring(0, 4)); //Ano
                        int Mm = MainMod.drint(reader["DataRegisto"].ToString().Substring(5, 2)); //Mes
                        int Dd = MainMod.drint(reader["DataRegisto"].ToString().Substring(8, 2)); //Dia
                        int Hh = MainMod.drint(reader["HoraRegisto"].ToString().Substring(0, 2)); //Horas
                        int Min = MainMod.drint(reader["HoraRegisto"].ToString().Substring(3, 2)); //Minutos
                        // Hours and minutes are added to midnight of the registration day, so
                        // 09:30 becomes that day at 09:30, and an hour above 23 rolls into the
                        // next day instead of failing.
                        DateTime SegDt = new DateTime(Aa, Mm, Dd);
                        SegDt = SegDt.AddHours(Hh);
                        SegDt = SegDt.AddMinutes(Min);

                        // The contract's maximum time is added in the unit named by
                        // TipoTempoIntervencao, compared in upper case. A registration at 09:30
                        // with 4 HORAS gives 13:30 the same day, and 2 SEMANAS adds 14 days. MÊS
                        // uses AddMonths, so one month from the 31st lands on the last day of a
                        // shorter month. Any other unit leaves the deadline equal to the
                        // registration time.
                        int tempoMaxIntervencao = MainMod.drint(reader["TempoMaxIntervencao"]);
                        if (reader["TipoTempoIntervencao"].ToString().ToUpper() == "MINUTOS")
                        {
                            SegDt = SegDt.AddMinutes(tempoMaxIntervencao);
                        }
                        else if (reader["TipoTempoIntervencao"].ToString().ToUpper() == "HORAS")
                        {
                            SegDt = SegDt.AddHours(tempoMaxIntervencao);
                        }
                        else if (reader["TipoTempoIntervencao"].ToString().ToUpper() == "DIAS")
                        {
                            SegDt = SegDt.AddDays(tempoMaxIntervencao);
                        }
                        else if (reader["TipoTempoIntervencao"].ToString().ToUpper() == "SEMANAS")
                        {
                            SegDt = SegDt.AddDays(tempoMaxIntervencao * 7);
                        }
                        else if (reader["TipoTempoIntervencao"].ToString().ToUpper() == "MÊS")
                        {
                            SegDt = SegDt.AddMonths(tempoMaxIntervencao);
                        }
                        // The literal T sits between date and time, giving text such as
                        // 2000-01-01T13:30:00 in the DtLimIntervencao column.
                        cmdSqlite.Parameters["@DtLimIntervencao"].Value = SegDt.ToString("yyyy-MM-ddTHH:mm:ss");

                        // A unique index violation on NumRegisto or NumProcesso throws here and
                        // takes the same abort path as a conversion error.
                        cmdSqlite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // A row failure closes the reader, disposes both connections and returns
                        // exp_ followed by the table label, a space and the exception text.
                        reader.Close();
                        cmdSqlite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        cmdSQL.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        return string.Format("exp_{0} {1}", "Pedidos", ex.Message);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (Exception ex)
            {
                // Reached when the query itself fails, for example on a missing column. The
                // cleanup and the message match the per-row path, except that no reader is open.
                cmdSqlite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0} {1}", "Pedidos", ex.Message);
            }
            //EndTabela Pedidos...
            if (got)
            {
                //TABELA PRODUTOS A LEVAR...
                cmdSQL = new SqlCommand();
                // Runs only when the request query matched at least one row. In history mode,
                // products are limited to requests not yet concluded; in transfer mode, only the
                // technician filter applies here.
                cmdSQL.Connection = connSQL;
                SQLstrSel = new StringBuilder();
                SQLisert = new StringBuilder();
                SQLstrSel.AppendLine("Select MovOcorrencias.NumProcesso, MovAluguerProdutos.Produto, Produtos.Descricao as ProdutoDesc, Produtos.DescricaoWelmeNia, ");
                SQLstrSel.AppendLine("(Case ");
                // Trazer is 1 when the product's Polo equals the request's Polo, and Levar is 1
                // when they differ, so each row normally has exactly one of them set. If either
                // Polo is null, both comparisons are unknown and both columns come out 0.
                SQLstrSel.AppendLine("When MovOcorrencias.Polo = MovAluguerProdutos.Polo Then 1");
                SQLstrSel.AppendLine("Else 0");
                SQLstrSel.AppendLine("End) as Trazer,");
                SQLstrSel.AppendLine("(Case ");
                SQLstrSel.AppendLine("When MovOcorrencias.Polo <> MovAluguerProdutos.Polo Then 1");
                SQLstrSel.AppendLine("Else 0");
                SQLstrSel.AppendLine("End) as Levar");
                SQLstrSel.AppendLine("from MovAluguerProdutos ");
                SQLstrSel.AppendLine("Inner Join MovOcorrencias on MovOcorrencias.NumProcesso = MovAluguerProdutos.NumProcesso ");
                SQLstrSel.AppendLine("Inner Join Produtos on Produtos.Codigo = MovAluguerProdutos.Produto ");
                SQLstrSel.AppendLine("where MovOcorrencias.Tecnico=@Tecnico");
                if (!Transfer)
                {
                    //Apenas Obter Aluguéres não terminados...
                    SQLstrSel.AppendLine("and MovOcorrencias.DataConclusao = '' ");
                }
                // Only product movements of type S+ are copied.
                SQLstrSel.AppendLine("and MovAluguerProdutos.Movimento='S+' ");
                cmdSQL.CommandText = SQLstrSel.ToString();
                cmdSQL.Parameters.Add("@Tecnico", SqlDbType.VarChar, 5).Value = tec;

                cmdSqlite.Parameters.Clear();
                cmdSqlite.Parameters.Add("@NumProcesso", DbType.String);
                cmdSqlite.Parameters.Add("@Produto", DbType.String);
                cmdSqlite.Parameters.Add("@ProdutoDesc", DbType.String);
                cmdSqlite.Parameters.Add("@ProdutoDescAlt", DbType.String);
                cmdSqlite.Parameters.Add("@Levar", DbType.Int16);
                cmdSqlite.Parameters.Add("@Trazer", DbType.Int16);

                SQLisert.Append("Insert Into ProdutosPedido (");
                SQLisert.Append("NumProcesso, Produto, ProdutoDesc, ProdutoDescAlt, Levar, Trazer");
                SQLisert.Append(") Values (");
                SQLisert.Append("@NumProcesso, @Produto, @ProdutoDesc, @ProdutoDescAlt, @Levar, @Trazer");
                SQLisert.Append(")");
                cmdSqlite.CommandText = SQLisert.ToString();
                try
                {
                    SqlDataReader reader = cmdSQL.ExecuteReader();
                    got = reader.HasRows;
                    while (reader.Read())
                    {
                        try
                        {

                            cmdSqlite.Parameters["@NumProcesso"].Value = reader["NumProcesso"].ToString();
                            cmdSqlite.Parameters["@Produto"].Value = reader["Produto"].ToString();
                            cmdSqlite.Parameters["@ProdutoDesc"].Value = reader["ProdutoDesc"].ToString();
                            cmdSqlite.Parameters["@ProdutoDescAlt"].Value = reader["DescricaoWelmeNia"].ToString();
                            cmdSqlite.Parameters["@Levar"].Value = MainMod.drint(reader["Levar"]);
                            cmdSqlite.Parameters["@Trazer"].Value = MainMod.drint(reader["Trazer"]);


                            cmdSqlite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            reader.Close();
                            cmdSqlite.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdSQL.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            return string.Format("exp_{0} {1}", "ProdutosLevar", ex.Message);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
                catch (Exception ex)
                {
                    cmdSqlite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return string.Format("exp_{0} {1}", "ProdutosLevar", ex.Message);
                }
                //END TABELA PRODUTOS A LEVAR...

                //TABELA MovOcorrenciasGTR...
                cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                SQLstrSel = new StringBuilder();
                SQLisert = new StringBuilder();
                SQLstrSel.AppendLine("Select MovOcorrenciasGTR.NumProcesso,  ");
                SQLstrSel.AppendLine("MovOcorrenciasGTR.Tipo, MovOcorrenciasGTR.Numero, MovOcorrenciasGTR.Data, MovCliente.ATDocCodeID, MovCliente.DataSys ");
                SQLstrSel.AppendLine("from MovOcorrenciasGTR  ");
                SQLstrSel.AppendLine("Inner Join MovOcorrencias on MovOcorrencias.NumProcesso = MovOcorrenciasGTR.NumProcesso  ");
                SQLstrSel.AppendLine("Left Outer Join MovCliente on  ");
                // MovCliente is matched on type, number and the year taken from the first four
                // characters of the document's Data text. The left join keeps documents without a
                // match, which then store an empty ATDocCodeID.
                SQLstrSel.AppendLine("MovCliente.Tipo = MovOcorrenciasGTR.Tipo and MovCliente.Numero = MovOcorrenciasGTR.Numero and MovCliente.Ano=SUBSTRING(Movocorrenciasgtr.data,1,4) ");
                SQLstrSel.AppendLine("Where MovOcorrencias.Tecnico = @Tecnico ");
                // Applies the same filters as the Pedidos query, but without its inner joins, so
                // this query can also return documents for requests that the Pedidos query
                // dropped.
                if (Transfer)
                {

                    SQLstrSel.AppendLine("and MovOcorrencias.DataConclusao='' ");
                    SQLstrSel.AppendLine("and IsNull(MovOcorrencias.LastEquipamento,'') <> @LastEquipamento ");
                }
                else
                {
                    //Apenas obter pedidos registados nos últimos dias de histórico...
                    cmdSQL.Parameters.Add("@DataIni", SqlDbType.VarChar, 10).Value = DateTime.Now.AddDays(-1 * DiasTransfere).ToString("yyyy-MM-dd");
                    SQLstrSel.AppendLine("and MovOcorrencias.DataRegisto >=@DataIni ");
                }
                cmdSQL.CommandText = SQLstrSel.ToString();
                cmdSQL.Parameters.Add("@Tecnico", SqlDbType.VarChar, 5).Value = tec;
                cmdSQL.Parameters.Add("@LastEquipamento", SqlDbType.VarChar, 30).Value = idequip;

                cmdSqlite.Parameters.Clear();
                cmdSqlite.Parameters.Add("@NumProcesso", DbType.String);
                cmdSqlite.Parameters.Add("@Tipo", DbType.String);
                cmdSqlite.Parameters.Add("@Numero", DbType.String);
                cmdSqlite.Parameters.Add("@Data", DbType.String);
                cmdSqlite.Parameters.Add("@Hora", DbType.String);
                cmdSqlite.Parameters.Add("@ATDocCodeID", DbType.String);

                SQLisert.Append("Insert Into MovOcorrenciasGTR (");
                SQLisert.Append("NumProcesso, Tipo, Numero, Data, Hora, ATDocCodeID");
                SQLisert.Append(") Values (");
                SQLisert.Append("@NumProcesso, @Tipo, @Numero, @Data, @Hora, @ATDocCodeID");
                SQLisert.Append(")");
                cmdSqlite.CommandText = SQLisert.ToString();
                try
                {
                    SqlDataReader reader = cmdSQL.ExecuteReader();
                    got = reader.HasRows;
                    while (reader.Read())
                    {
                        try
                        {

                            cmdSqlite.Parameters["@NumProcesso"].Value = reader["NumProcesso"].ToString();
                            cmdSqlite.Parameters["@Tipo"].Value = reader["Tipo"].ToString();
                            cmdSqlite.Parameters["@Numero"].Value = reader["Numero"].ToString();
                            cmdSqlite.Parameters["@Data"].Value = reader["Data"].ToString();
                            // The time comes from MovCliente.DataSys through MainMod.drDateTime
                            // and is stored as 24-hour HH:mm:ss text.
                            cmdSqlite.Parameters["@Hora"].Value = MainMod.drDateTime(reader["DataSys"]).ToString("HH:mm:ss");
                            cmdSqlite.Parameters["@ATDocCodeID"].Value = reader["ATDocCodeID"].ToString();


                            cmdSqlite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            reader.Close();
                            cmdSqlite.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdSQL.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            return string.Format("exp_{0} {1}", "ProdutosLevar", ex.Message);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
                catch (Exception ex)
                {
                    cmdSqlite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return string.Format("exp_{0} {1}", "ProdutosLevar", ex.Message);
                }
                //END TABELA MovOcorrenciasGTR...
            }

            //TABELA INTERVENÇÕES...
            cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            SQLstrSel = new StringBuilder();
            SQLisert = new StringBuilder();
            // Every intervention code is copied, whatever the technician or the mode, so the
            // device gets the full list of choices.
            SQLstrSel.AppendLine("Select * from TabIntervencoes ");
            cmdSQL.CommandText = SQLstrSel.ToString();

            cmdSqlite.Parameters.Clear();
            cmdSqlite.Parameters.Add("@Codigo", DbType.String);
            cmdSqlite.Parameters.Add("@Descricao", DbType.String);

            SQLisert.Append("Insert Into Intervencoes (");
            SQLisert.Append("Codigo, Descricao");
            SQLisert.Append(") Values (");
            SQLisert.Append("@Codigo, @Descricao");
            SQLisert.Append(")");
            cmdSqlite.CommandText = SQLisert.ToString();
            try
            {
                SqlDataReader reader = cmdSQL.ExecuteReader();
                got = reader.HasRows;
                while (reader.Read())
                {
                    try
                    {
                        cmdSqlite.Parameters["@Codigo"].Value = reader["Codigo"].ToString();
                        cmdSqlite.Parameters["@Descricao"].Value = reader["Descricao"].ToString();

                        cmdSqlite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        reader.Close();
                        cmdSqlite.Dispose();
                        connSQLite.Close();
                        connSQLite.Dispose();
                        cmdSQL.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        return string.Format("exp_{0} {1}", "Intervenções", ex.Message);
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (Exception ex)
            {
                cmdSqlite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0} {1}", "Intervencoes", ex.Message);
            }
            //END TABELA INTERVENÇÕES...


            //INÍCIO GUIAS DE TRANSPORTE....
            string cod = "";
            int Contagem = 0;

            cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // Looks up the user code for the SQL login passed as utilsql. When no row exists,
            // ExecuteScalar returns null, ToString throws and cod stays empty, which skips the
            // whole transport-document section.
            cmdSQL.CommandText = "Select Codigo from Utilizador Where Login=@Login";
            cmdSQL.Parameters.Add("@Login", SqlDbType.VarChar, 128).Value = utilsql;
            string strErrGTR;
            try
            {
                cod = cmdSQL.ExecuteScalar().ToString();
            }
            catch(Exception exgtr)
            {
                strErrGTR = exgtr.Message;
            }

            if (cod.Trim().Length > 0)
            {
                //Verificar se existem registos na tabela de tipos de movimento autorizados para o utilizador...
                cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                // A count of zero means the user has no list of permitted types, so every
                // qualifying movement type is copied; any other count limits the copy to the types
                // listed for the user.
                cmdSQL.CommandText = "Select Count(NumRegisto) as Contagem from TabTipoMovUtilizador Where Util=@Utilizador";
                cmdSQL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = cod;
                try
                {
                    // A failed count leaves Contagem at 0, which falls back to the unrestricted
                    // list.
                    Contagem = MainMod.drint(cmdSQL.ExecuteScalar());
                }
                catch
                {
                }

                SQLstrSel = new StringBuilder();
                SQLisert = new StringBuilder();
                cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                SQLstrSel.AppendLine("Select TabTipoMov.Codigo, TabTipoMov.Descricao ");
                SQLstrSel.AppendLine("from TabTipoMov ");
                //TabSituacao para despreza tipo de movimentos inativos
                SQLstrSel.AppendLine("Inner Join TabSituacao on TabSituacao.Codigo = TabTipoMov.Situacao ");
                if (Contagem != 0)
                {
                    SQLstrSel.AppendLine("Inner Join TabTipoMovUtilizador on TabTipoMovUtilizador.Tipo = TabTipoMov.Codigo and TabTipoMovUtilizador.Util=@Util ");
                }

                //GT
                SQLstrSel.AppendLine("Where TabTipoMov.TipoMovClassifica = 'GT' and TabTipoMov.GuiaTransp = 0 ");
                // Only types that match these fixed classification and module codes, with every
                // Afecta column at NA and a situation whose Movimenta is 1, reach the device.
                SQLstrSel.AppendLine("and TabTipoMov.Modulo = 'FC' and TabTipoMov.AfectaCli='NA' ");
                SQLstrSel.AppendLine("and TabTipoMov.AfectaStk='NA'  ");
                SQLstrSel.AppendLine("and TabTipoMov.AfectaBan = 'NA' ");
                SQLstrSel.AppendLine("and TabTipoMov.AfectaCaixa =  'NA' ");
                SQLstrSel.AppendLine("and TabSituacao.Movimenta = 1 ");

                cmdSQL.CommandText = SQLstrSel.ToString();
                // @Util is added even when Contagem is 0 and the join that uses it is absent from
                // the text.
                cmdSQL.Parameters.Add("@Util", SqlDbType.VarChar, 2).Value = cod;

                cmdSqlite.Parameters.Clear();
                cmdSqlite.Parameters.Add("@Codigo", DbType.String);
                cmdSqlite.Parameters.Add("@Descricao", DbType.String);

                SQLisert.Append("Insert Into TabTipoMov (");
                SQLisert.Append("Codigo, Descricao");
                SQLisert.Append(") Values (");
                SQLisert.Append("@Codigo, @Descricao");
                SQLisert.Append(")");
                cmdSqlite.CommandText = SQLisert.ToString();
                try
                {
                    SqlDataReader reader = cmdSQL.ExecuteReader();
                    got = reader.HasRows;
                    while (reader.Read())
                    {
                        try
                        {
                            cmdSqlite.Parameters["@Codigo"].Value = reader["Codigo"].ToString();
                            cmdSqlite.Parameters["@Descricao"].Value = reader["Descricao"].ToString();

                            cmdSqlite.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            reader.Close();
                            cmdSqlite.Dispose();
                            connSQLite.Close();
                            connSQLite.Dispose();
                            cmdSQL.Dispose();
                            connSQL.Close();
                            connSQL.Dispose();
                            return string.Format("exp_{0} {1}", "TabTipoMov", ex.Message);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
                catch (Exception ex)
                {
                    cmdSqlite.Dispose();
                    connSQLite.Close();
                    connSQLite.Dispose();
                    cmdSQL.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();
                    return string.Format("exp_{0} {1}", "Intervencoes", ex.Message);
                }
            }
            //FIM GUIAS DE TRANSPORTE....
            

            if (got)
            {
                // The success codes are single characters, 1 or 0. BackDoWork tells them apart
                // from exp_ failures by length, and CheckPedidos by prefix.
                return "1";
            }
            return "0";
        }



        /// <summary>
        /// Synchronous, transfer-mode counterpart of PrepareDB. It checks the licence, creates a
        /// fresh response file, fills it through InsertTablesMovimentos for the device idequip and
        /// returns the file's bytes as Base64. It returns 0 when InsertTablesMovimentos reports 0,
        /// and an exp_ text on failure. Unlike PrepareDB, it passes null licence credentials on
        /// unchanged.
        /// </summary>
        public string CheckPedidos(string pp, string s, string db, string u, string p, string tec, string idequip, string licSrv, string licUid, string licPwd)
        {
            bool got = false;
            // The SQL Server connection opens before the licence check, so a connection error is
            // reported before any licence error.
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            //Validação da Licença...
            try
            {
                FenraTroLic objLic = new FenraTroLic();

                LicencasMan.Licenca_File objLicFile = objLic.LicInfo(154826, licSrv, licUid, licPwd);
                
                LicencasMan.Aplicacao appLic = null;
                appLic = objLicFile.Lic.GetAplicacao("ALU123");

                if (appLic != null)
                {
                    if (appLic.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return string.Format("exp_Contrato Expirado a {0}", appLic.DataFimContrato);
                    }
                }
                else
                {
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (Exception exlic)
            {
                return string.Format("exp_{0}", exlic.Message);
            }

            //Criar ficheiro SQLite de resposta...
            string filedb = "";
            string createddb_file = "";
            // Loops until CreateDBTransf finds a free name. Only exp_exists triggers another
            // attempt; any other exp_ text is returned after the server connection is closed.
            while (true)
            {
                createddb_file = CreateDBTransf(db, u, tec, ref filedb);
                if (createddb_file.StartsWith("exp_"))
                {
                    if (createddb_file.ToLower() == "exp_exists")
                    {
                        continue; //tenta criar a db até não existir... 
                    }
                    
                    connSQL.Close();
                    connSQL.Dispose();
                    return createddb_file;
                }
                break;
            }

            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            // createddb_file holds a connection string at this point, not a path; the path is in
            // filedb, set through the ref argument.
            SQLiteConnection connSQLite = new SQLiteConnection(createddb_file);
            try
            {
                connSQLite.Open();
                
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            SQLiteCommand cmdSqlite = new SQLiteCommand();
            cmdSqlite.Connection = connSQLite;
            try
            {
                cmdSqlite.CommandText = "PRAGMA journal_mode = OFF";
                cmdSqlite.ExecuteNonQuery();

                cmdSqlite.CommandText = "PRAGMA synchronous = 0";
                cmdSqlite.ExecuteNonQuery();
            }
            catch (Exception exsqlite)
            {
                cmdSqlite.Dispose();
                connSQLite.Close();
                connSQLite.Dispose();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0}", exsqlite.Message);
            }
            cmdSqlite.Dispose();
            
            // Transfer mode with zero history days. The login u also resolves the user code used
            // for the movement types.
            string insertResult = InsertTablesMovimentos(connSQL, connSQLite, tec, idequip, true, 0, u);
            if (insertResult.StartsWith("exp_"))
            {
                // InsertTablesMovimentos has already closed both connections on failure, so these
                // calls change nothing; the partial file is then deleted, and a failed delete is
                // ignored.
                connSQLite.Close();
                connSQLite.Dispose();
                connSQL.Close();
                connSQL.Dispose();
                try
                {
                    File.Delete(filedb);
                }
                catch
                {
                }
                return insertResult;
            }
            // A success value other than 0, which means 1, signals that there is data to send.
            if (!insertResult.Equals("0"))
            {
                got = true;
            }
            
            

            // The SQLite connection is closed before the file is read and deleted below.
            connSQLite.Close();
            connSQLite.Dispose();

            string sqlResp = "0";
            if (got)
            {
                // Reads the whole file into one buffer and Base64-encodes it, which adds a third
                // to the size: a 3,000-byte file becomes a 4,000-character string.
                FileStream fs = File.Open(filedb, FileMode.Open);
                byte[] FileData = new byte[fs.Length];
                fs.Read(FileData, 0, (int)(fs.Length));
                sqlResp = Convert.ToBase64String(FileData);
                fs.Close();
            }

            try
            {
                // The file is deleted whether or not it was sent, and a failed delete is ignored.
                File.Delete(filedb);
            }
            catch (Exception ex)
            {
            }

            connSQL.Close();
            connSQL.Dispose();
            // Returns 0 or the Base64 text; a database file encodes to far more than one
            // character, so the two can't be confused.
            return sqlResp;
        }


        /// <summary>
        /// Records that device idequip has received request numregisto by writing idequip into
        /// LastEquipamento. The transfer-mode queries then leave the request out for that same
        /// device. Returns 0 on success or an exp_ text.
        /// </summary>
        public string SetPedidoRead(string pp, string s, string db, string u, string p, string tec, string idequip, string numregisto)
        {
            string ok = "";
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connSQL.Open();
                SqlCommand cmdSQL = new SqlCommand();
                // numregisto arrives as text and passes through MainMod.drint into the bigint
                // parameter.
                cmdSQL.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = MainMod.drint(numregisto);
                cmdSQL.Parameters.Add("@LastEquipamento", SqlDbType.VarChar, 30).Value = idequip;
                // Matches on NumRegisto alone, without a technician filter, and returns 0 even
                // when no row matches.
                cmdSQL.CommandText = "Update MovOcorrencias set LastEquipamento=@LastEquipamento Where NumRegisto=@NumRegisto";
                cmdSQL.Connection = connSQL;
                cmdSQL.ExecuteNonQuery();
                cmdSQL.Dispose();
                connSQL.Close();
                connSQL.Dispose();
            }
            catch (Exception ex)
            {
                // The failure may have happened while opening, so Close is called only on an open
                // connection; Dispose runs either way.
                if (connSQL.State == ConnectionState.Open) 
                {
                    connSQL.Close();
                }
                connSQL.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            return "0";
        }


        /// <summary>
        /// Writes the date and time of one stage of a request, together with its intervention code,
        /// in a single transaction. For the conclusion stage it also resets the pending products of
        /// the request's process. Returns D:&lt;dt&gt;H:&lt;hr&gt; on success, echoing the stored
        /// values, or an exp_ text.
        /// </summary>
        public string SetDatasPedido(string pp, string s, string db, string u, string p, string Field, string numregisto, string dt, string hr, string interv)
        {
            string ok = "";
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            
            // The empty date is checked before the empty time, so when both are empty the reply is
            // exp_EmptyDate.
            if (dt.Equals(""))
            {
                connSQL.Close();
                connSQL.Dispose();
                return "exp_EmptyDate";
            }
            else if (hr.Equals(""))
            {
                connSQL.Close();
                connSQL.Dispose();
                return "exp_EmptyTime";
            }
            try
            {
                DateTime Agora = DateTime.Now;

                string Data = dt;
                string Hora = hr;

                string Campo1 = "";
                string Campo2 = "";
                bool isConcluido = false;
                // Field is matched case-insensitively against four stage names, each mapped to its
                // date and time column pair. An unknown name leaves both column names empty, so
                // the UPDATE text built below is invalid and the error returns as exp_ text.
                Field = Field.ToLower();
                if (Field.Equals("saidatecpolo"))
                {
                    Campo1 = "DataSaidaTecPolo";
                    Campo2 = "HoraSaidaTecPolo";
                }
                else if (Field.Equals("chegadateccli"))
                {
                    Campo1 = "DataChegadaTecCli";
                    Campo2 = "HoraChegadaTecCli";
                }
                else if (Field.Equals("saidateccli"))
                {
                    Campo1 = "DataSaidaTecCli";
                    Campo2 = "HoraSaidaTecCli";
                }
                else if (Field.Equals("conclusao"))
                {
                    Campo1 = "DataConclusao";
                    Campo2 = "HoraConclusao";
                    isConcluido = true;
                }

                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = connSQL;
                // The transaction covers the stage update and, on conclusion, the product reset,
                // so both are committed together.
                SqlTransaction trans = connSQL.BeginTransaction();
                cmdSQL.Transaction = trans;

                cmdSQL.Parameters.Add("@Intervencao", SqlDbType.VarChar, 5).Value = interv;
                // The sizes fit a yyyy-MM-dd date in 10 characters and an HH:mm time in 5.
                cmdSQL.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                cmdSQL.Parameters.Add("@Hora", SqlDbType.VarChar, 5).Value = Hora;
                cmdSQL.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = MainMod.drint(numregisto);

                StringBuilder SQLstr = new StringBuilder();
                SQLstr.AppendLine("Update MovOcorrencias Set ");
                SQLstr.AppendLine("Intervencao=@Intervencao, ");
                // The column names come from the fixed pairs above, never from Field itself, so
                // only those four pairs can be written.
                SQLstr.AppendFormat("{0}=@Data, {1}=@Hora\r\n", Campo1, Campo2);
                SQLstr.AppendLine("Where NumRegisto=@NumRegisto");
                cmdSQL.CommandText = SQLstr.ToString();
                cmdSQL.ExecuteNonQuery();

                if (isConcluido)
                {
                    cmdSQL.Parameters.Clear();
                    cmdSQL.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = MainMod.drint(numregisto);
                    cmdSQL.CommandText = "Select NumProcesso from MovOcorrencias Where NumRegisto=@NumRegisto";
                    string NumProcesso = "";
                    try
                    {
                        // If no row matches, ExecuteScalar returns null, ToString throws, and the
                        // empty catch leaves NumProcesso empty, which skips the product update.
                        NumProcesso = cmdSQL.ExecuteScalar().ToString();
                    }
                    catch { }
                    if (NumProcesso == null)
                        NumProcesso = "";
                    if (NumProcesso.Trim().Length > 0)
                    {
                        cmdSQL.Parameters.Clear();
                        cmdSQL.Parameters.Add("@NumProcesso", SqlDbType.VarChar, 10).Value = NumProcesso;
                        //ATUALIZAÇÂO da Tabela de Aluguér de Produtos
                        cmdSQL.CommandText = "Update MovAluguerProdutos Set Estado='' Where NumProcesso=@NumProcesso and Estado='P'";
                        // Clears the state of every product row of the process that is still in
                        // state P.
                        cmdSQL.ExecuteNonQuery();
                    }
                }

                trans.Commit();
                trans.Dispose();
                cmdSQL.Dispose();

                // For an hr of 09:30, the reply ends in H:09:30.
                ok = string.Format("D:{0}H:{1}", Data, Hora);
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            connSQL.Close();
            connSQL.Dispose();
            return ok;
        }

        /// <summary>
        /// Always answers exp_Não suportado! without opening a connection or reading any argument.
        /// </summary>
        public string GeraGTR(string pp, string s, string db, string u, string p, string tipomov, string semprec, string numprocesso, string listapro, string AssemblyKeyp)
        {
            string retorno = "";
            return "exp_Não suportado!";
        }


        /// <summary>
        /// Stores the coordinates sent for a Polo as text on its TabPolos row and returns OK. A
        /// Polo code with no matching row changes nothing and still returns OK.
        /// </summary>
        public string UpdateGPSPolo(string pp, string s, string db, string u, string p, string Polo, string Lat, string Lon)
        {
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandText = "Update TabPolos Set Latitude= @Lat, Longitude = @Long Where Codigo=@Polo";
            cmdSQL.Parameters.Add("@Polo", SqlDbType.VarChar, 5).Value = Polo;
            cmdSQL.Parameters.Add("@Lat", SqlDbType.VarChar).Value = Lat;
            cmdSQL.Parameters.Add("@Long", SqlDbType.VarChar).Value = Lon;
            try
            {
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            connSQL.Close();
            connSQL.Dispose();
            return "OK";
        }

        /// <summary>
        /// Reports whether request NumRegistoPedido still belongs to Tecnico by returning the count
        /// of matching rows as text. A positive count means it does, and 0 means no row matches,
        /// because the request was deleted or assigned elsewhere. In the 0 case, LastEquipamento is
        /// also cleared for that number, so the transfer-mode queries no longer treat the request
        /// as already sent.
        /// </summary>
        public string CheckPedidoEliminado(string pp, string s, string db, string u, string p, string NumRegistoPedido, string Tecnico)
        {
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            int Contagem = 0;

            SqlCommand cmdSQL = new SqlCommand();
            cmdSQL.Connection = connSQL;
            cmdSQL.CommandText = "Select Count(NumRegisto) as Contagem from MovOcorrencias Where NumRegisto=@NumRegisto and Tecnico=@Tecnico";
            // The string is converted to int when the command runs; text that isn't a number makes
            // the call throw, and the reply becomes an exp_ text.
            cmdSQL.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = NumRegistoPedido;
            cmdSQL.Parameters.Add("@Tecnico", SqlDbType.VarChar, 5).Value = Tecnico;

            try
            {
                Contagem = MainMod.drint(cmdSQL.ExecuteScalar());
                if (Contagem == 0)
                {
                    // Reuses the same command and its @NumRegisto parameter; the @Tecnico
                    // parameter stays attached, but this text doesn't reference it.
                    cmdSQL.CommandText = "Update MovOcorrencias Set LastEquipamento='' Where NumRegisto=@NumRegisto";
                    cmdSQL.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                connSQL.Close();
                connSQL.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            connSQL.Close();
            connSQL.Dispose();
            return Contagem.ToString();
        }

    }
}
