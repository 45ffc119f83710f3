/*
 * Builds the SQLite file for one salesperson (args.vendedor) from the company's SQL Server
 * database, as the DoWork handler of a BackgroundWorker. It opens the server connection, takes a
 * per-salesperson lock through MainMod.LockVendedor and sets the SQLite file up for fast writes.
 * It then has the server rebuild the PDA_* staging data, either through a SQL Server Agent job or
 * by running the job steps directly, and polls until the salesperson's PDA_Config row appears.
 * Next it writes rows into eighteen SQLite tables in a fixed order, each from one server query,
 * reporting problems through MainMod.AddPrepDbError. Unless it returned early, it then releases
 * the lock, closes both connections and renames the file by cutting the last three characters from
 * its name.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Data.SQLite;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        /// <summary>
        /// The worker receives a bgwArgs_MobVet_CriaDB in e.Argument. It carries the server,
        /// database, user and password; the salesperson code; the SQLite connection string and file
        /// name; and licence details passed on to guide generation. e.Result is set only when the
        /// directly run job steps return an error text. Every other failure is reported through
        /// MainMod.AddPrepDbError and leaves e.Result unset, so the completion handler has to check
        /// both.
        /// </summary>
        private void MobilVet_DoWork(object sender, DoWorkEventArgs e)
        {
            // These hold the last transport-guide type, number, year and document code written to
            // Config. For each Config row they are either copied from UtilConfGeral or reset to
            // empty, depending on whether guide generation returned an error.
            string strGTRCode = ""; string strSerieCode = ""; string strSerieANR = ""; string strGTRMasterIDCode = "";
            // The cast throws if the worker was started with any other argument type. That happens
            // before any connection is opened, so nothing is left to clean up.
            bgwArgs_MobVet_CriaDB args = (bgwArgs_MobVet_CriaDB)e.Argument;
            // This connection string points at the company database. The same server, user and
            // password are used again later with the database swapped for MSDB, to start the Agent
            // job.
            string sconnstr = MainMod.ConnStrManual(args.s, args.db, args.u, args.p);

            SqlConnection conn = new SqlConnection(sconnstr);
            // A failed open returns before the lock is attempted, so nothing needs releasing and
            // the SQLite file keeps its working name.
            try
            {
                conn.Open();
            }
            catch (Exception exp)
            {
                // The key passed to AddPrepDbError is the SQLite file name without its last three
                // characters, the same name the file is renamed to at the end. Every error report
                // in this method uses it, so errors and the finished file share one name. For
                // example, a 15-character file name gives a key made of its first 12 characters.
                MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro!\n" + exp.Message);
                return;
            }

            // The false form of LockVendedor returns false when, as the message below says, the
            // salesperson is already using the transfer service. The call with true, made on every
            // exit after this one succeeds, is the matching release.
            if (MainMod.LockVendedor(conn, args.db, args.vendedor, false) == false)
            {
                // Only the server connection exists here. The lock was not obtained, so it is not
                // released, and the method returns without renaming the file.
                conn.Close();
                conn.Dispose();
                MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro!\n" + "Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar");
                return;
            }

            // The SQLite file is opened only after the lock is held. A refused lock therefore
            // never touches the file.
            SQLiteConnection sqlite_conn = new SQLiteConnection(args.connstrLite);
            // opens a connection with the file 
            DateTime datastart = DateTime.Now;
            SQLiteCommand sqlite_cmd = new SQLiteCommand(sqlite_conn);
            try
            {
                sqlite_conn.Open();

                // journal_mode OFF stops SQLite keeping a rollback journal, and synchronous 0
                // stops it waiting for the disk after each write. Together they speed up the
                // thousands of single-row inserts below, at the cost of crash safety for this file
                // while the import runs.
                sqlite_cmd.CommandText = "PRAGMA journal_mode = OFF";
                sqlite_cmd.ExecuteNonQuery();
                sqlite_cmd.CommandText = "PRAGMA synchronous = 0";
                sqlite_cmd.ExecuteNonQuery();
            }
            catch (Exception exp)
            {
                // The lock was taken before this point, so it is released before the server and
                // SQLite objects are closed and disposed.
                MainMod.LockVendedor(conn, args.db, args.vendedor, true);
                MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro!\n" + exp.Message);
                sqlite_cmd.Dispose();
                conn.Close();
                sqlite_conn.Close();
                conn.Dispose();
                sqlite_conn.Dispose();
                return;
            }

            // njobs ends up non-zero only when a TabJobs table exists and holds rows for this
            // salesperson. That is what chooses running the export steps directly instead of
            // through the Agent job. desde stays MinValue on the direct path. There JobTerminou is
            // never called, because njobs != 0 short-circuits the test in the wait loop.
            int njobs = 0;
            DateTime desde = DateTime.MinValue;
            try
            {
                try
                {
                    //******************************Lancar a Exportação
                    SqlCommand sqlCmd = new SqlCommand();
                    sqlCmd.Connection = conn;

                    // Deleting the row first means any PDA_Config row found later was written by
                    // this run's export, not left over from an earlier import.
                    sqlCmd.CommandText = "Delete from pda_config where vendedor=@v";
                    sqlCmd.Parameters.Add("@v", SqlDbType.NChar, 2).Value = args.vendedor;
                    sqlCmd.ExecuteNonQuery();

                    // COUNT over sysobjects gives 1 when a user table (xtype 'u') named tabjobs
                    // exists and 0 otherwise. The TabJobs query is therefore sent only when that
                    // table can be queried.
                    sqlCmd.CommandText = "Select COUNT(Name) from SysObjects With (NoLock) Where xtype='u' and name='tabjobs'";
                    // Errors from either query are swallowed, and njobs keeps the value it had at
                    // that point. A failing first query leaves 0, so the Agent job is started. A
                    // failing second query leaves the table count of 1, so the steps run directly.
                    try
                    {
                        njobs = MainMod.drint(sqlCmd.ExecuteScalar());
                        if (njobs != 0)
                        {
                            sqlCmd.CommandText = string.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                            // Parameters build up on sqlCmd, so @Vendedor is added next to the @v
                            // parameter still attached from the delete.
                            sqlCmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = args.vendedor;
                            njobs = MainMod.drint(sqlCmd.ExecuteScalar());
                        }
                    }
                    catch (Exception)
                    {
                    }
                    sqlCmd.Dispose();
                    // No TabJobs rows means the export runs as an Agent job named from the
                    // database and salesperson. For example, database Loja and salesperson 01 give
                    // "Loja - Export to PDA - (Vendedor 01)". sp_start_job raises a SqlException
                    // when no job has that name, and the catch below handles it.
                    if (njobs == 0)
                    {
                        string stepname = string.Format("{0} - Export to PDA - (Vendedor {1})", args.db, args.vendedor);
                        // sp_start_job lives in msdb, so a second connection is opened just long
                        // enough to read the server clock and request the job.
                        SqlConnection conn2 = new SqlConnection(MainMod.ConnStrManual(args.s, "MSDB", args.u, args.p));
                        conn2.Open();
                        SqlCommand cmd2 = new SqlCommand();
                        cmd2.Connection = conn2;
                        // The server's time before the start; the loop below asks msdb whether a
                        // run of the job requested since then has finished.
                        cmd2.CommandText = "Select GetDate()";
                        desde = (DateTime)cmd2.ExecuteScalar();
                        // sp_start_job only queues the job and returns at once. Completion is
                        // therefore detected by the polling loop, not by this call.
                        cmd2.CommandText = "sp_start_job @job_name = @jobname";
                        cmd2.Parameters.Add("@jobname", SqlDbType.NVarChar, 128).Value = stepname;
                        cmd2.ExecuteNonQuery();
                        cmd2.Dispose();
                        conn2.Close();
                        conn2.Dispose();
                    }
                    else
                    {
                        // The steps run on the server before this call returns. The returned text
                        // is blank on success, and any non-blank text is treated as an error.
                        string exp = MainMod.ExecuteJobSteps(args.s, args.db, args.u, args.p, args.vendedor);
                        if (exp.Trim().Length > 0)
                        {
                            // On an error text the lock is released first. Only texts starting
                            // with "exp_" are logged. Every error text becomes e.Result, so texts
                            // without that prefix reach the caller only that way. sqlite_cmd is
                            // not closed on this path.
                            MainMod.LockVendedor(conn, args.db, args.vendedor, true);
                            if (exp.StartsWith("exp_"))
                            {
                                MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro!\n" + exp);
                            }
                            conn.Close();
                            sqlite_conn.Close();
                            conn.Dispose();
                            sqlite_conn.Dispose();
                            e.Result = exp;
                            return;
                        }
                    }
                }
                catch (SqlException exp)
                {
                    MainMod.LockVendedor(conn, args.db, args.vendedor, true);
                    MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro!\n" + exp.Message);
                    conn.Close();
                    sqlite_conn.Close();
                    conn.Dispose();
                    sqlite_conn.Dispose();
                    return;
                }

                // The variable is declared outside the loop so that the command from the last poll
                // can be reused for the CREATE TABLE below.
                SqlCommand sqlcmd1;
                // Waits for the export to finish. The pda_config row for this salesperson was
                // deleted before the job started, so the row coming back is the sign of success.
                // It checks again every two seconds. Once the export has finished, a missing row
                // ends the import with an error: the steps run directly have all finished before
                // the loop, and for the Agent job msdb tells whether its run has ended. That is
                // asked before the count, so a row written just before the run ends is still found.
                while (true)
                {
                    bool terminou = njobs != 0 || MainMod.JobTerminou(conn, args.db, args.vendedor, desde);
                    sqlcmd1 = new SqlCommand();
                    sqlcmd1.Connection = conn;
                    sqlcmd1.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@Vendedor";
                    sqlcmd1.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = args.vendedor;
                    // count(*) yields an int, so the direct cast holds. The nolock hint lets the
                    // poll see the row even while the export's own transaction is still open.
                    int exist = (int)sqlcmd1.ExecuteScalar();
                    sqlcmd1.Dispose();
                    if (exist != 0)
                    {
                        break;
                    }
                    if (terminou)
                        throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                    // Espera(2000) is the pause between polls. While the Agent job reports that it
                    // is still running, nothing else limits how many polls are made.
                    MainMod.Espera(2000);
                }

                //******************************Criar Tabela Final de Informação
                sqlcmd1.Parameters.Clear();
                // Creates a global temporary table named from the upper-cased salesperson and
                // database. For example, salesperson ab and database Loja give [##PDAABLOJA]. Any
                // ']' is doubled so it stays inside the bracketed name. NumRegisto numbers rows
                // from 1, and Datasys defaults to the insert time.
                sqlcmd1.CommandText = string.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )", args.vendedor.ToUpper().Replace("]", "]]"), args.db.ToUpper().Replace("]", "]]"));
                // SQL Server rejects this if a table with that name still exists, for instance one
                // held by another session. The outer catch then ends the import before any SQLite
                // table is written.
                sqlcmd1.ExecuteNonQuery();

                // From here on, sqlcmd and insert_cmd are either replaced or reused from section
                // to section. A section that reuses sqlcmd also inherits its parameters. That is
                // why each section either clears them first, or relies on the @Vendedor already
                // attached for its own filter.
                SqlCommand sqlcmd = new SqlCommand();
                SQLiteCommand insert_cmd = new SQLiteCommand();

                SqlDataReader sqldr;

                int pdaimp_type = -1;
                // nr counts the rows written in the current section and is set back to 0 before
                // each new one.
                long nr = 0;
                string comando = "";

                SqlCommand servicocmd = new SqlCommand();
                servicocmd.Connection = conn;
                servicocmd.CommandText = "Select Comando from PDA_Servico";
                // Only the first row of PDA_Servico is read. comando stays empty when the table
                // has no rows, and the same value is written into every Config row.
                SqlDataReader servicodr = servicocmd.ExecuteReader();
                if (servicodr.Read())
                {
                    comando = servicodr["Comando"].ToString();
                }
                servicodr.Close();
                servicodr.Dispose();
                servicocmd.Dispose();

                // These company-wide settings are read once and copied into each Config row. The
                // isnull wrappers turn missing values into 0 or an empty string, so drint and
                // ToString always receive a value.
                int ClassificaRGPD = MainMod.drint(MainMod.GetFieldValue(conn, "Select isnull(ClassificaRGPD,0) as ClassificaRGPD   from ParamGeral_OutrosDados"));
                string QRCode_AnoIniValidaSeries = MainMod.GetFieldValue(conn, "Select isnull(QRCode_AnoIniValidaSeries,'') as QRCode_AnoIniValidaSeries from ParamGeral_OutrosDados").ToString();
                string QRCode_AnoIniQRCode = MainMod.GetFieldValue(conn, "Select isnull(QRCode_AnoIniQRCode,'') as QRCode_AnoIniQRCode from ParamGeral_OutrosDados").ToString();
                string ContribuinteEmpresa = MainMod.GetFieldValue(conn, "Select ContribuinteEmpresa from ParamGeral").ToString();
                // This is read after the wait loop, because the PDA_Config row exists again only
                // once the export has recreated it. When there is no row, or the column is NULL,
                // Convert.ToString gives an empty string.
                SqlCommand utilcmd = new SqlCommand("Select Utilizador from PDA_Config Where Vendedor=@Vendedor", conn);
                utilcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = args.vendedor;
                object utilval = utilcmd.ExecuteScalar();
                utilcmd.Dispose();
                string utilizador = Convert.ToString(utilval);

                // FenraTroGest is set up with the same server credentials and that user.
                // AWVendedor_GeraGTR also receives the salesperson and the licence details from
                // args. Its returned text is checked for each Config row: any non-blank text stops
                // the last-guide fields from being copied from UtilConfGeral.
                FenraTroGest eurogest = new FenraTroGest();
                eurogest.Init(args.s, args.db, args.u, args.p, utilizador, "");
                string strErroGeraGTR = eurogest.AWVendedor_GeraGTR(args.s, args.db, args.u, args.p, utilizador, null, true, args.vendedor, args.licsrv, args.licuid, args.licpwd, true);

                //----------------------Config
                nr = 0;

                pdaimp_type++;
                // The left outer join keeps the PDA_Config row even when its user has no
                // UtilConfGeral row. In that case the isnull wrappers give empty strings for the
                // four Vet_LastGuia columns.
                sqlcmd = new SqlCommand();
                sqlcmd.CommandText = "Select PDA_Config.*, "
                    + " isnull(UtilConfGeral.Vet_LastGuiaTipo,'') as Vet_LastGuiaTipo,isnull(UtilConfGeral.Vet_LastGuiaNumero,'') as Vet_LastGuiaNumero, "
                    + " isnull(UtilConfGeral.Vet_LastGuiaAno,'') as Vet_LastGuiaAno, isnull(UtilConfGeral.Vet_LastGuiaAtDocCodeID,'') as Vet_LastGuiaAtDocCodeID "
                    + " from PDA_Config "
                    + " Left Outer Join UtilConfGeral on UtilConfGeral.Utilizador=Pda_Config.Utilizador "
                    + " where vendedor=@Vendedor ";
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = args.vendedor;
                sqlcmd.Connection = conn;

                // A fresh SQLite command starts the Config section. The table is emptied before
                // the server reader opens, so a failure on the first row leaves Config empty
                // rather than holding an older import's values.
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Config";
                insert_cmd.ExecuteNonQuery();

                // No other command uses conn while this reader is open, which matters because a
                // SqlConnection without multiple active result sets refuses a second command. The
                // inserts go to the separate SQLite connection.
                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        // Config rebuilds its parameter list for every row. Most later sections
                        // instead add the parameters once and only change their values per row.
                        insert_cmd.Parameters.Clear();
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into Config (");
                        strSQL.Append("NomeEmpresa,Armazem, ArmazemDescricao, Utilizador,VendedorNome,");
                        strSQL.Append("TabDescontosMandaDataVazia,TipoPreco,Preco,TipoDesconto,Desconto1,Desconto2,Desconto3,");
                        strSQL.Append("DecimaisPreco,DecimaisQuantidade,DecimaisGeral,Fornecedor_Contribuinte,Fornecedor_CodigoECN,");
                        strSQL.Append("AlteraPrecos,AlteraDescontos,TipoRec,UltNumeroRec,TipoRec1,UltNumeroRec1,");
                        strSQL.Append("MovimentaClientesBloqueados,EmpresaCab1,EmpresaCab2,EmpresaCab3,EmpresaCab4,EmpresaCab5,EmpresaCab6,");
                        strSQL.Append("EmpresaCab7,PodeLancarZero,FornecedorDefault,ProdutoDefault,SubCentro,UltimaImportacao,");
                        strSQL.Append("UltimaExportacao, Comando, TextoPrintPDA,ClassificaRGPD, QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode, ContribuinteEmpresa, ");
                        strSQL.Append("LastGuiaTipo, LastGuiaNumero, LastGuiaAno, LastGuiaAtDocCodeID, AplicaDesc_Insem, AplicaDesc_Vet ");
                        strSQL.Append(" ) Values (");
                        strSQL.Append("@NomeEmpresa,@Armazem,@ArmazemDescricao, @Utilizador,@VendedorNome,");
                        strSQL.Append("@TabDescontosMandaDataVazia,@TipoPreco,@Preco,@TipoDesconto,@Desconto1,@Desconto2,@Desconto3,");
                        strSQL.Append("@DecimaisPreco,@DecimaisQuantidade,@DecimaisGeral,@Fornecedor_Contribuinte,@Fornecedor_CodigoECN,");
                        strSQL.Append("@AlteraPrecos,@AlteraDescontos,@TipoRec,@UltNumeroRec,@TipoRec1,@UltNumeroRec1,");
                        strSQL.Append("@MovimentaClientesBloqueados,@EmpresaCab1,@EmpresaCab2,@EmpresaCab3,@EmpresaCab4,@EmpresaCab5,@EmpresaCab6,");
                        strSQL.Append("@EmpresaCab7,@PodeLancarZero,@FornecedorDefault,@ProdutoDefault,@SubCentro,@UltimaImportacao,");
                        strSQL.Append("@UltimaExportacao, @Comando, @TextoPrintPDA,@ClassificaRGPD, @QRCode_AnoIniValidaSeries, @QRCode_AnoIniQRCode, @ContribuinteEmpresa, ");
                        strSQL.Append("@LastGuiaTipo, @LastGuiaNumero, @LastGuiaAno, @LastGuiaAtDocCodeID, @AplicaDesc_Insem, @AplicaDesc_Vet ");
                        strSQL.Append(" )");
                        insert_cmd.CommandText = strSQL.ToString();

                        // Values come from the reader as they are, so a NULL server column is
                        // written as NULL in SQLite. Several SQLite column names differ from the
                        // server ones, for example VendedorNome comes from VendedorDescricao and
                        // EmpresaCab1 from Cabecalho1.
                        insert_cmd.Parameters.Add("@NomeEmpresa", DbType.String).Value = sqldr["NomeEmpresa"];
                        insert_cmd.Parameters.Add("@Armazem", DbType.String).Value = sqldr["armazem"];
                        insert_cmd.Parameters.Add("@ArmazemDescricao", DbType.String).Value = sqldr["armazemDescricao"];
                        insert_cmd.Parameters.Add("@Utilizador", DbType.String).Value = sqldr["Utilizador"];
                        insert_cmd.Parameters.Add("@VendedorNome", DbType.String).Value = sqldr["VendedorDescricao"];
                        insert_cmd.Parameters.Add("@TabDescontosMandaDataVazia", DbType.String, 1).Value = sqldr["TabDescontosMandaDataVazia"];
                        insert_cmd.Parameters.Add("@TipoPreco", DbType.String).Value = sqldr["tipopreco"];
                        insert_cmd.Parameters.Add("@Preco", DbType.String).Value = sqldr["preco"];
                        insert_cmd.Parameters.Add("@TipoDesconto", DbType.String).Value = sqldr["tipodesconto"];
                        insert_cmd.Parameters.Add("@Desconto1", DbType.String).Value = sqldr["desconto1"];
                        insert_cmd.Parameters.Add("@Desconto2", DbType.String).Value = sqldr["desconto2"];
                        insert_cmd.Parameters.Add("@Desconto3", DbType.String).Value = sqldr["Desconto3"];
                        insert_cmd.Parameters.Add("@DecimaisPreco", DbType.Int16).Value = sqldr["DecimaisPreco"];
                        insert_cmd.Parameters.Add("@DecimaisQuantidade", DbType.Int16).Value = sqldr["DecimaisQuantidade"];
                        insert_cmd.Parameters.Add("@DecimaisGeral", DbType.Int16).Value = sqldr["DecimaisGeral"];
                        insert_cmd.Parameters.Add("@Fornecedor_Contribuinte", DbType.String).Value = sqldr["fornecedor_contribuinte"];
                        insert_cmd.Parameters.Add("@Fornecedor_CodigoECN", DbType.String).Value = sqldr["fornecedor_codigoecn"];
                        insert_cmd.Parameters.Add("@AlteraPrecos", DbType.String).Value = sqldr["AlteraPrecos"];
                        insert_cmd.Parameters.Add("@AlteraDescontos", DbType.String).Value = sqldr["AlteraDescontos"];
                        insert_cmd.Parameters.Add("@TipoRec", DbType.String).Value = sqldr["TipoRec"];
                        insert_cmd.Parameters.Add("@UltNumeroRec", DbType.String).Value = sqldr["UltNumeroRec"];
                        insert_cmd.Parameters.Add("@TipoRec1", DbType.String).Value = sqldr["TipoRec1"];
                        insert_cmd.Parameters.Add("@UltNumeroRec1", DbType.String).Value = sqldr["UltNumeroRec1"];
                        insert_cmd.Parameters.Add("@MovimentaClientesBloqueados", DbType.String).Value = sqldr["MovimentaClientesBloqueados"];
                        insert_cmd.Parameters.Add("@EmpresaCab1", DbType.String).Value = sqldr["Cabecalho1"];
                        insert_cmd.Parameters.Add("@EmpresaCab2", DbType.String).Value = sqldr["Cabecalho2"];
                        insert_cmd.Parameters.Add("@EmpresaCab3", DbType.String).Value = sqldr["Cabecalho3"];
                        insert_cmd.Parameters.Add("@EmpresaCab4", DbType.String).Value = sqldr["Cabecalho4"];
                        insert_cmd.Parameters.Add("@EmpresaCab5", DbType.String).Value = sqldr["Cabecalho5"];
                        insert_cmd.Parameters.Add("@EmpresaCab6", DbType.String).Value = sqldr["Cabecalho6"];
                        insert_cmd.Parameters.Add("@EmpresaCab7", DbType.String).Value = sqldr["Cabecalho7"];
                        insert_cmd.Parameters.Add("@PodeLancarZero", DbType.String).Value = sqldr["PermiteMovimentarPrecoVendaZero"];
                        insert_cmd.Parameters.Add("@FornecedorDefault", DbType.String).Value = sqldr["FornecedorDefault"];
                        insert_cmd.Parameters.Add("@ProdutoDefault", DbType.String).Value = sqldr["ProdutoDefault"];
                        insert_cmd.Parameters.Add("@SubCentro", DbType.String).Value = sqldr["SubCentro"];
                        // UltimaImportacao records this import's local time as text in yyyy-MM-dd
                        // HH:mm:ss form. UltimaExportacao starts out empty.
                        insert_cmd.Parameters.Add("@UltimaImportacao", DbType.String).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        insert_cmd.Parameters.Add("@UltimaExportacao", DbType.String).Value = "";
                        // comando, ClassificaRGPD, the two QRCode years and ContribuinteEmpresa
                        // are the values read once before the loop, so they are the same in every
                        // Config row.
                        insert_cmd.Parameters.Add("@Comando", DbType.String).Value = comando;
                        insert_cmd.Parameters.Add("@TextoPrintPDA", DbType.String).Value = sqldr["TextoPrintPDA"];
                        insert_cmd.Parameters.Add("@ClassificaRGPD", DbType.Int16).Value = ClassificaRGPD;
                        insert_cmd.Parameters.Add("@QRCode_AnoIniValidaSeries", DbType.String).Value = QRCode_AnoIniValidaSeries;
                        insert_cmd.Parameters.Add("@QRCode_AnoIniQRCode", DbType.String).Value = QRCode_AnoIniQRCode;
                        insert_cmd.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = ContribuinteEmpresa;
                        if (strErroGeraGTR.Trim().Length > 0)
                        {
                            //Não pode gravar os dados das últimas Guias geradas.
                            strGTRCode = ""; strSerieCode = ""; strSerieANR = ""; strGTRMasterIDCode = "";
                        }
                        else {
                            //Pode gravar os dados das últimas Guias geradas.
                            strGTRCode = sqldr["Vet_LastGuiaTipo"].ToString(); strSerieCode = sqldr["Vet_LastGuiaNumero"].ToString(); strSerieANR = sqldr["Vet_LastGuiaAno"].ToString(); strGTRMasterIDCode = sqldr["Vet_LastGuiaAtDocCodeID"].ToString();
                        }
                        // These four values are never NULL. They are either empty strings or the
                        // ToString of columns already wrapped in isnull.
                        insert_cmd.Parameters.Add("@LastGuiaTipo", DbType.String).Value = strGTRCode;
                        insert_cmd.Parameters.Add("@LastGuiaNumero", DbType.String).Value = strSerieCode;
                        insert_cmd.Parameters.Add("@LastGuiaAno", DbType.String).Value = strSerieANR;
                        insert_cmd.Parameters.Add("@LastGuiaAtDocCodeID", DbType.String).Value = strGTRMasterIDCode;
                        // Veterinario:
                        insert_cmd.Parameters.Add("@AplicaDesc_Insem", DbType.String).Value = sqldr["AplicDesc_Insem"];
                        // The server column is spelled AplicDesc_Vet and the SQLite column
                        // AplicaDesc_Vet. The mapping goes through the parameter, so the two
                        // spellings can differ.
                        insert_cmd.Parameters.Add("@AplicaDesc_Vet", DbType.String).Value = sqldr["AplicDesc_Vet"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;

                        // The decimal places are stored in MainMod's static fields because the
                        // Produtos section later rounds prices with Config_DecimaisPreco. Config
                        // must therefore be imported before Produtos. With several rows the last
                        // one wins. With none, the fields keep whatever values they already held.
                        MainMod.Config_DecimaisPreco = MainMod.drint(sqldr["DecimaisPreco"]);
                        MainMod.Config_DecimaisQuantidade = MainMod.drint(sqldr["DecimaisQuantidade"]);
                        MainMod.Config_DecimaisGeral = MainMod.drint(sqldr["DecimaisGeral"]);
                    }
                    catch (Exception exp)
                    {
                        // A failing row logs the table name and stops this table only. Rows
                        // already inserted stay, and the next section still runs. Every later
                        // section handles row errors the same way.
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Configurações\n" + exp.Message);
                        break;
                    }
                }
                // Closing the reader frees conn for the next server command.
                sqldr.Close();
                // sqlcmd is reused for ConfigSIBS and Clientes. Its @Vendedor is dropped here so
                // that Clientes can add the parameter again without a duplicate name.
                sqlcmd.Parameters.Clear();
                nr = 0;
                //----------------------Config SIBS
                sqlcmd.CommandText = string.Format("Select * from ConfigSIBS");
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from ConfigSIBS";
                insert_cmd.ExecuteNonQuery();
                // The parameters are created once for the table, and only their values change per
                // row. The command text set inside the loop is the same on every pass.
                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Entidade", DbType.String);
                insert_cmd.Parameters.Add("@SubEntidade", DbType.String);
                insert_cmd.Parameters.Add("@CortaNumero", DbType.Int16);
                insert_cmd.Parameters.Add("@CortaAno", DbType.Int16);
                
                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO ConfigSIBS (Entidade, SubEntidade, CortaNumero, CortaAno) ");
                        strSQL.Append("VALUES (@Entidade, @SubEntidade, @CortaNumero, @CortaAno) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Entidade"].Value = sqldr["Entidade"];
                        insert_cmd.Parameters["@SubEntidade"].Value = sqldr["SubEntidade"];
                        insert_cmd.Parameters["@CortaNumero"].Value = sqldr["CortaNumero"];
                        insert_cmd.Parameters["@CortaAno"].Value = sqldr["CortaAno"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                     
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Configurações de Ref. Multibanco\r\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();

                nr = 0;
                //----------------------Clientes
                StringBuilder sb1 = new StringBuilder();
                // The inner join drops any PDA_Clientes row whose code has no Clientes row. It
                // also brings in the RGPD flag and the Situacao code from Clientes under separate
                // column names.
                sb1.AppendLine("Select PDA_Clientes.*, ");
                sb1.AppendLine("Clientes.RGPD as RGPD, CLientes.Situacao as SituacaoCod ");
                sb1.AppendLine("from PDA_Clientes ");
                sb1.AppendLine("Inner Join Clientes on Clientes.Codigo=PDA_Clientes.Codigo ");
                sb1.AppendLine("where PDA_Clientes.vendedor=@Vendedor ");
                sb1.AppendLine("order by PDA_Clientes.Codigo");
                
                sqlcmd.CommandText = sb1.ToString();
                sqlcmd.Connection = conn;
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = args.vendedor;

                // Clientes is emptied before the reader opens, just as Config was.
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Clientes";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@Deferencia", DbType.String);
                insert_cmd.Parameters.Add("@Morada", DbType.String);
                insert_cmd.Parameters.Add("@Localidade", DbType.String);
                insert_cmd.Parameters.Add("@CodigoPostal", DbType.String);
                insert_cmd.Parameters.Add("@Grupo", DbType.String);
                insert_cmd.Parameters.Add("@Familia", DbType.String);
                insert_cmd.Parameters.Add("@SubFamilia", DbType.String);
                insert_cmd.Parameters.Add("@Contribuinte", DbType.String);
                insert_cmd.Parameters.Add("@Situacao", DbType.String);
                insert_cmd.Parameters.Add("@Telefone", DbType.String);
                insert_cmd.Parameters.Add("@Telemovel", DbType.String);
                insert_cmd.Parameters.Add("@Fax", DbType.String);
                insert_cmd.Parameters.Add("@Email", DbType.String);
                insert_cmd.Parameters.Add("@LimiteCredito", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto1", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto2", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto3", DbType.Currency);
                insert_cmd.Parameters.Add("@Precario", DbType.String);
                insert_cmd.Parameters.Add("@Saldo", DbType.Currency);
                insert_cmd.Parameters.Add("@NumSercla", DbType.String);
                insert_cmd.Parameters.Add("@DecValor", DbType.Int16);
                insert_cmd.Parameters.Add("@DecDesc", DbType.Int16);
                insert_cmd.Parameters.Add("@DecIva", DbType.Int16);
                insert_cmd.Parameters.Add("@DecMerLin", DbType.Int16);
                insert_cmd.Parameters.Add("@DecDescLin", DbType.Int16);
                insert_cmd.Parameters.Add("@DecIvaLin", DbType.Int16);
                insert_cmd.Parameters.Add("@DecMerGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@DecDescGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@DecIvaGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@DecTotalGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreValor", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreDesc", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreIva", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreMerLin", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreDescLin", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreIvaLin", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreMerGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreDescGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreIvaGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@ArreTotalGeral", DbType.Int16);
                insert_cmd.Parameters.Add("@FormulaIVA", DbType.Int16);
                insert_cmd.Parameters.Add("@Diversos", DbType.Int16);
                insert_cmd.Parameters.Add("@CodigoPostal_Codigo", DbType.String);
                insert_cmd.Parameters.Add("@CondPag", DbType.Int16);
                insert_cmd.Parameters.Add("@RGPD", DbType.Int16);
                insert_cmd.Parameters.Add("@SituacaoCod", DbType.String);
                
                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // Code and description are read before the try so that the error message can
                    // name the client whose row failed.
                    string st_codigo = sqldr["codigo"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into Clientes (Codigo,Descricao,Deferencia,Morada,Localidade,CodigoPostal,");
                        strSQL.Append("Contribuinte,Situacao,Telefone,Telemovel,Fax,Email,");
                        strSQL.Append("LimiteCredito,Desconto1,Desconto2,Desconto3,Precario,Saldo,NumSercla, ");
                        strSQL.Append("DecValor, DecDesc, DecIva, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                        strSQL.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, ArreValor, ArreDesc, ArreIva, ");
                        strSQL.Append("ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ");
                        strSQL.Append("ArreTotalGeral, FormulaIVA, Diversos, CodigoPostal_Codigo, CondPag,RGPD, SituacaoCod )");
                        strSQL.Append("Values (@Codigo,@Descricao,@Deferencia,@Morada,@Localidade,@CodigoPostal,");
                        strSQL.Append("@Contribuinte,@Situacao,@Telefone,@Telemovel,@Fax,@Email,");
                        strSQL.Append("@LimiteCredito,@Desconto1,@Desconto2,@Desconto3,@Precario,@Saldo,@NumSercla, ");
                        strSQL.Append("@DecValor, @DecDesc, @DecIva, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                        strSQL.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @ArreValor, @ArreDesc, @ArreIva, ");
                        strSQL.Append("@ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, ");
                        strSQL.Append("@ArreTotalGeral, @FormulaIVA,@Diversos, @CodigoPostal_Codigo, @CondPag,@RGPD, @SituacaoCod )");
                        insert_cmd.CommandText = strSQL.ToString();

                        // Money columns are bound as Currency and the Dec/Arre columns as Int16.
                        // The values themselves come straight from the reader, so their conversion
                        // is left to the SQLite provider.
                        insert_cmd.Parameters["@Codigo"].Value = st_codigo;
                        insert_cmd.Parameters["@Descricao"].Value = st_desc;
                        insert_cmd.Parameters["@Deferencia"].Value = sqldr["Deferencia"];
                        insert_cmd.Parameters["@Morada"].Value = sqldr["Morada"];
                        insert_cmd.Parameters["@Localidade"].Value = sqldr["Localidade"];
                        insert_cmd.Parameters["@CodigoPostal"].Value = sqldr["CodigoPostal"];
                        insert_cmd.Parameters["@Grupo"].Value = sqldr["Grupo"];
                        insert_cmd.Parameters["@Familia"].Value = sqldr["Familia"];
                        insert_cmd.Parameters["@SubFamilia"].Value = sqldr["SubFamilia"];
                        insert_cmd.Parameters["@Contribuinte"].Value = sqldr["Contribuinte"];
                        insert_cmd.Parameters["@Situacao"].Value = sqldr["Situacao"];
                        insert_cmd.Parameters["@Telefone"].Value = sqldr["Telefone"];
                        insert_cmd.Parameters["@Telemovel"].Value = sqldr["Telemovel"];
                        insert_cmd.Parameters["@Fax"].Value = sqldr["Fax"];
                        insert_cmd.Parameters["@Email"].Value = sqldr["Email"];
                        insert_cmd.Parameters["@LimiteCredito"].Value = sqldr["LimiteCredito"];
                        insert_cmd.Parameters["@Desconto1"].Value = sqldr["Desconto1"];
                        insert_cmd.Parameters["@Desconto2"].Value = sqldr["Desconto2"];
                        insert_cmd.Parameters["@Desconto3"].Value = sqldr["Desconto3"];
                        insert_cmd.Parameters["@Precario"].Value = sqldr["Precario"];
                        insert_cmd.Parameters["@Saldo"].Value = sqldr["Saldo"];
                        insert_cmd.Parameters["@NumSercla"].Value = sqldr["NumSercla"];
                        insert_cmd.Parameters["@DecValor"].Value = sqldr["DecValor"];
                        insert_cmd.Parameters["@DecDesc"].Value = sqldr["DecDesc"];
                        insert_cmd.Parameters["@DecIva"].Value = sqldr["DecIva"];
                        insert_cmd.Parameters["@DecMerLin"].Value = sqldr["DecMerLin"];
                        insert_cmd.Parameters["@DecDescLin"].Value = sqldr["DecDescLin"];
                        insert_cmd.Parameters["@DecIvaLin"].Value = sqldr["DecIvaLin"];
                        insert_cmd.Parameters["@DecMerGeral"].Value = sqldr["DecMerGeral"];
                        insert_cmd.Parameters["@DecDescGeral"].Value = sqldr["DecDescGeral"];
                        insert_cmd.Parameters["@DecIvaGeral"].Value = sqldr["DecIvaGeral"];
                        insert_cmd.Parameters["@DecTotalGeral"].Value = sqldr["DecTotalGeral"];
                        insert_cmd.Parameters["@ArreValor"].Value = sqldr["ArreValor"];
                        insert_cmd.Parameters["@ArreDesc"].Value = sqldr["ArreDesc"];
                        insert_cmd.Parameters["@ArreIva"].Value = sqldr["ArreIva"];
                        insert_cmd.Parameters["@ArreMerLin"].Value = sqldr["ArreMerLin"];
                        insert_cmd.Parameters["@ArreDescLin"].Value = sqldr["ArreDescLin"];
                        insert_cmd.Parameters["@ArreIvaLin"].Value = sqldr["ArreIvaLin"];
                        insert_cmd.Parameters["@ArreMerGeral"].Value = sqldr["ArreMerGeral"];
                        insert_cmd.Parameters["@ArreDescGeral"].Value = sqldr["ArreDescGeral"];
                        insert_cmd.Parameters["@ArreIvaGeral"].Value = sqldr["ArreIvaGeral"];
                        insert_cmd.Parameters["@ArreTotalGeral"].Value = sqldr["ArreTotalGeral"];
                        insert_cmd.Parameters["@FormulaIVA"].Value = sqldr["FormulaIVA"];
                        insert_cmd.Parameters["@Diversos"].Value = sqldr["Diversos"];
                        insert_cmd.Parameters["@CodigoPostal_Codigo"].Value = sqldr["CodigoPostal_Codigo"];
                        insert_cmd.Parameters["@CondPag"].Value = sqldr["CondPag"];
                        insert_cmd.Parameters["@RGPD"].Value = sqldr["RGPD"];
                        insert_cmd.Parameters["@SituacaoCod"].Value = sqldr["SituacaoCod"];
                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Clientes(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();

                //----------------------Produtos
                nr = 0;
                // Produtos gets a fresh server command, so no parameters carry over. insert_cmd is
                // replaced as well.
                sqlcmd = new SqlCommand();
                StringBuilder sb2 = new StringBuilder();
                // The join adds the product's status code and the MandaObsFact and Observa columns
                // from Produtos. PDA_Produtos rows with no matching product are left out.
                sb2.AppendLine("Select PDA_Produtos.*, Produtos.Situacao as SituacaoCod, Produtos.MandaObsFact, Produtos.Observa ");
                sb2.AppendLine("From PDA_Produtos ");
                sb2.AppendLine("Inner Join Produtos on Produtos.Codigo = PDA_Produtos.Codigo ");
                sb2.AppendFormat("Where PDA_Produtos.Vendedor=@Vendedor");

                sqlcmd.CommandText = sb2.ToString();
                sqlcmd.Connection = conn;
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = args.vendedor;
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Produtos";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@Situacao", DbType.String);
                insert_cmd.Parameters.Add("@Unidade", DbType.String);
                insert_cmd.Parameters.Add("@IvaIncluido", DbType.String);
                insert_cmd.Parameters.Add("@Grupo", DbType.String);
                insert_cmd.Parameters.Add("@Familia", DbType.String);
                insert_cmd.Parameters.Add("@SubFamilia", DbType.String);
                insert_cmd.Parameters.Add("@TaxaIva", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda1", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda2", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda3", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda4", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda5", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda6", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoVenda7", DbType.Currency);
                insert_cmd.Parameters.Add("@UltPrecoCusto", DbType.Currency);
                insert_cmd.Parameters.Add("@UltPrecoCompra", DbType.Currency);
                insert_cmd.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto1", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto2", DbType.Currency);
                insert_cmd.Parameters.Add("@Desconto3", DbType.Currency);
                insert_cmd.Parameters.Add("@Lote", DbType.String);
                insert_cmd.Parameters.Add("@Referencia", DbType.String);
                insert_cmd.Parameters.Add("@Existencia", DbType.Currency);
                insert_cmd.Parameters.Add("@QtyConverteEtiquetas", DbType.Currency);
                insert_cmd.Parameters.Add("@ValorImposto", DbType.Currency);
                insert_cmd.Parameters.Add("@TabIva", DbType.String, 2);
                insert_cmd.Parameters.Add("@SituacaoCod", DbType.String, 2);
                insert_cmd.Parameters.Add("@FormulaLote", DbType.Int32);
                insert_cmd.Parameters.Add("@ControlaDataValidade_Fabrico", DbType.Int32);
                insert_cmd.Parameters.Add("@MandaObsFact", DbType.Int32);
                insert_cmd.Parameters.Add("@Observa", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // Read before the try so that the error message can name the failing product
                    // code.
                    string st_codigo = sqldr["codigo"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into Produtos (Codigo,Descricao,Situacao,Unidade,IvaIncluido, Grupo, Familia, SubFamilia, TaxaIva,");
                        strSQL.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7,Desconto1,Desconto2,Desconto3,");
                        strSQL.Append("Lote, Referencia, Existencia,QtyConverteEtiquetas,UltPrecoCusto,UltPrecoCompra,PrecoMedioCusto,ValorImposto, TabIva, SituacaoCod, FormulaLote, ControlaDataValidade_Fabrico, MandaObsFact, Observa)");
                        strSQL.Append(" Values (");
                        strSQL.Append("@Codigo,@Descricao,@Situacao,@Unidade,@IvaIncluido, @Grupo, @Familia, @SubFamilia, @TaxaIva,@PrecoVenda1,");
                        strSQL.Append("@PrecoVenda2,@PrecoVenda3,@PrecoVenda4,@PrecoVenda5,@PrecoVenda6,@PrecoVenda7,@Desconto1,@Desconto2,@Desconto3,");
                        strSQL.Append("@Lote, @Referencia, @Existencia,@QtyConverteEtiquetas,@UltPrecoCusto,@UltPrecoCompra,@PrecoMedioCusto,@ValorImposto, @TabIva, @SituacaoCod, @FormulaLote, @ControlaDataValidade_Fabrico, @MandaObsFact, @Observa)");
                        insert_cmd.CommandText = strSQL.ToString();

                        // Each raw value is converted to decimal with drdecimal before any
                        // rounding or binding.
                        decimal taxaiva = MainMod.drdecimal(sqldr["TaxaIva"]);
                        decimal preco1 = MainMod.drdecimal(sqldr["PrecoVenda1"]);
                        decimal preco2 = MainMod.drdecimal(sqldr["PrecoVenda2"]);
                        decimal preco3 = MainMod.drdecimal(sqldr["PrecoVenda3"]);
                        decimal preco4 = MainMod.drdecimal(sqldr["PrecoVenda4"]);
                        decimal preco5 = MainMod.drdecimal(sqldr["PrecoVenda5"]);
                        decimal preco6 = MainMod.drdecimal(sqldr["PrecoVenda6"]);
                        decimal preco7 = MainMod.drdecimal(sqldr["PrecoVenda7"]);
                        string ivaincluido = sqldr["IvaIncluido"].ToString();

                        insert_cmd.Parameters["@Codigo"].Value = st_codigo;
                        insert_cmd.Parameters["@Descricao"].Value = st_desc;
                        insert_cmd.Parameters["@Situacao"].Value = sqldr["Situacao"];
                        insert_cmd.Parameters["@Unidade"].Value = sqldr["Unidade"];
                        insert_cmd.Parameters["@IvaIncluido"].Value = sqldr["IvaIncluido"];
                        insert_cmd.Parameters["@Grupo"].Value = sqldr["Grupo"];
                        insert_cmd.Parameters["@Familia"].Value = sqldr["Familia"];
                        insert_cmd.Parameters["@SubFamilia"].Value = sqldr["SubFamilia"];
                        insert_cmd.Parameters["@TaxaIva"].Value = sqldr["TaxaIva"];
                        // Only the seven sale prices are rounded, to MainMod.Config_DecimaisPreco
                        // places as taken from Config above. The cost fields are written as
                        // converted by drdecimal, and the discounts as read.
                        insert_cmd.Parameters["@PrecoVenda1"].Value = MainMod.ArredondaVal(preco1, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda2"].Value = MainMod.ArredondaVal(preco2, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda3"].Value = MainMod.ArredondaVal(preco3, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda4"].Value = MainMod.ArredondaVal(preco4, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda5"].Value = MainMod.ArredondaVal(preco5, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda6"].Value = MainMod.ArredondaVal(preco6, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@PrecoVenda7"].Value = MainMod.ArredondaVal(preco7, MainMod.Config_DecimaisPreco, 1);
                        insert_cmd.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(sqldr["UltPrecoCusto"]);
                        insert_cmd.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(sqldr["UltPrecoCompra"]);
                        insert_cmd.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(sqldr["PrecoMedioCusto"]);
                        insert_cmd.Parameters["@Desconto1"].Value = sqldr["Desconto1"];
                        insert_cmd.Parameters["@Desconto2"].Value = sqldr["Desconto2"];
                        insert_cmd.Parameters["@Desconto3"].Value = sqldr["Desconto3"];
                        insert_cmd.Parameters["@Lote"].Value = sqldr["Lote"];
                        insert_cmd.Parameters["@Referencia"].Value = sqldr["Referencia"];
                        insert_cmd.Parameters["@Existencia"].Value = sqldr["Existencia"];
                        insert_cmd.Parameters["@QtyConverteEtiquetas"].Value = sqldr["QtyConverteEtiquetas"];
                        insert_cmd.Parameters["@ValorImposto"].Value = sqldr["ValorImposto"];
                        insert_cmd.Parameters["@TabIva"].Value = sqldr["TabIva"];
                        insert_cmd.Parameters["@SituacaoCod"].Value = sqldr["SituacaoCod"];
                        insert_cmd.Parameters["@FormulaLote"].Value = sqldr["FormulaLote"];
                        insert_cmd.Parameters["@ControlaDataValidade_Fabrico"].Value = sqldr["ControlaDataValidade_Fabrico"];
                        insert_cmd.Parameters["@MandaObsFact"].Value = sqldr["MandaObsFact"];
                        insert_cmd.Parameters["@Observa"].Value = sqldr["Observa"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Produtos(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();

                // This clears the Produtos @Vendedor so it can be added again. Semen and
                // Vendedores then reuse this command and its parameter without change.
                sqlcmd.Parameters.Clear();
                //----------------------ANIMAIS Veterinário
                nr = 0;

                // Animals are written in NumSanitario order.
                sqlcmd.CommandText = "Select * from PDA_Vet_TabAnimais where vendedor=@Vendedor order by NumSanitario";
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = args.vendedor;
                sqlcmd.Connection = conn;

                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Animais";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@NumSanitario", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@Tipo", DbType.String);
                insert_cmd.Parameters.Add("@Raca", DbType.String);
                insert_cmd.Parameters.Add("@Activo", DbType.String);
                insert_cmd.Parameters.Add("@DiasQuebraParto", DbType.Int16);
                insert_cmd.Parameters.Add("@DiasGestacao", DbType.Int16);
                insert_cmd.Parameters.Add("@ProprietarioActual", DbType.String);
                
                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // NumSanitario is kept so that the error message can name the failing animal.
                    string st_codigo = sqldr["NumSanitario"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();

                        strSQL.Append("INSERT INTO animais (NumSanitario, Descricao, Tipo, Raca, Activo, ProprietarioActual,DiasQuebraParto, DiasGestacao) ");
                        strSQL.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @ProprietarioActual,@DiasQuebraParto, @DiasGestacao ) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@NumSanitario"].Value = sqldr["NumSanitario"];
                        insert_cmd.Parameters["@Descricao"].Value = sqldr["Descricao"];
                        insert_cmd.Parameters["@Tipo"].Value = sqldr["Tipo"];
                        insert_cmd.Parameters["@Raca"].Value = sqldr["Raca"];
                        insert_cmd.Parameters["@Activo"].Value = sqldr["Activo"];
                        insert_cmd.Parameters["@DiasQuebraParto"].Value = sqldr["DiasQuebraParto"];
                        insert_cmd.Parameters["@DiasGestacao"].Value = sqldr["DiasGestacao"];
                        // The column order in the INSERT differs from the order in which the
                        // parameters were added. Binding is by name, so only the names have to
                        // match.
                        insert_cmd.Parameters["@ProprietarioActual"].Value = sqldr["ProprietarioActual"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Animais(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------SEMEN Veterinário
                nr = 0;
                // No parameter is added here: the @Vendedor attached for Animais is still on
                // sqlcmd and supplies the filter.
                sqlcmd.CommandText = "Select * from PDA_Vet_TabSemen where vendedor=@Vendedor order by NumSanitario";
                sqlcmd.Connection = conn;

                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Semen";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@NumSanitario", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@Tipo", DbType.String);
                insert_cmd.Parameters.Add("@Raca", DbType.String);
                insert_cmd.Parameters.Add("@Activo", DbType.String);
                insert_cmd.Parameters.Add("@Fornecedor", DbType.String);
                insert_cmd.Parameters.Add("@Produto", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // NumSanitario identifies the failing semen row in the error message.
                    string st_codigo = sqldr["NumSanitario"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO Semen (NumSanitario, Descricao, Tipo, Raca, Activo, Fornecedor, Produto) ");
                        strSQL.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @Fornecedor, @Produto) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@NumSanitario"].Value = sqldr["NumSanitario"];
                        insert_cmd.Parameters["@Descricao"].Value = sqldr["Descricao"];
                        insert_cmd.Parameters["@Tipo"].Value = sqldr["Tipo"];
                        insert_cmd.Parameters["@Raca"].Value = sqldr["Raca"];
                        insert_cmd.Parameters["@Activo"].Value = sqldr["Activo"];
                        insert_cmd.Parameters["@Fornecedor"].Value = sqldr["Fornecedor"];
                        insert_cmd.Parameters["@Produto"].Value = sqldr["Produto"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Semen(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------Vendedores Veterinário
                nr = 0;
                // This reuses sqlcmd and its @Vendedor in the same way as the Semen section.
                sqlcmd.CommandText = "Select * from PDA_Vet_Vendedores where vendedor=@Vendedor order by Codigo";
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Vendedores";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@ArmazemINS", DbType.String);
                insert_cmd.Parameters.Add("@CodigoInseminador", DbType.String);
                
                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // The code identifies the failing row in the error message.
                    string st_codigo = sqldr["codigo"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO Vendedores (Codigo, Descricao, ArmazemINS,CodigoInseminador) ");
                        strSQL.Append("VALUES (@Codigo, @Descricao, @ArmazemINS, @CodigoInseminador ) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Codigo"].Value = sqldr["Codigo"];
                        insert_cmd.Parameters["@Descricao"].Value = sqldr["Descricao"];
                        insert_cmd.Parameters["@ArmazemINS"].Value = sqldr["ArmazemINS"];
                        insert_cmd.Parameters["@CodigoInseminador"].Value = sqldr["CodigoInseminador"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Vendedores(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------PagaComo
                nr = 0;
                // PagaComo starts a new server command. Its @Vendedor is then reused by
                // ProdutosCliente, TipoMov, the AT series and the history sections.
                sqlcmd = new SqlCommand();
                sqlcmd.CommandText = "Select * from PDA_PagaComo where vendedor=@Vendedor order by codigo";
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = args.vendedor;
                sqlcmd.Connection = conn;
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from PagaComo";
                insert_cmd.ExecuteNonQuery();

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        // Parameters are rebuilt for every row here, as in Config.
                        insert_cmd.Parameters.Clear();
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into PagaComo (Codigo,Descricao)");
                        strSQL.Append(" Values (@codigo,@descricao)");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters.Add("@codigo", DbType.String).Value = sqldr["codigo"];
                        insert_cmd.Parameters.Add("@descricao", DbType.String).Value = sqldr["descricao"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Formas de Pagamento\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------ProdutosCliente
                nr = 0;
                StringBuilder sb3 = new StringBuilder();
                // Takes the product list of every client assigned to the salesperson through
                // PDA_Clientes, ordered by client. The filter uses the @Vendedor that PagaComo
                // left on sqlcmd.
                sb3.Append("Select ProdutosCliente.* ");
                sb3.Append(" from ProdutosCliente ");
                sb3.Append(" Inner Join Pda_Clientes on ProdutosCliente.Cliente=Pda_Clientes.Codigo ");
                sb3.Append(" where PDA_Clientes.vendedor=@Vendedor order by ProdutosCliente.Cliente");

                sqlcmd.CommandText = sb3.ToString();
                sqlcmd.Connection = conn;


                // insert_cmd still holds PagaComo's last parameters, so they are cleared before
                // this table's set is added.
                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Cliente", DbType.String);
                insert_cmd.Parameters.Add("@Produto", DbType.String);
                insert_cmd.Parameters.Add("@Grupo", DbType.String);
                insert_cmd.Parameters.Add("@Familia", DbType.String);
                insert_cmd.Parameters.Add("@Subfamilia", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into ProdutosCliente (Cliente,Produto,Grupo,Familia,SubFamilia)");
                        strSQL.Append("Values (@Cliente,@Produto,@Grupo,@Familia,@SubFamilia)");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Cliente"].Value = sqldr["Cliente"];
                        insert_cmd.Parameters["@Produto"].Value = sqldr["Produto"];
                        insert_cmd.Parameters["@Grupo"].Value = sqldr["Grupo"];
                        insert_cmd.Parameters["@Familia"].Value = sqldr["Familia"];
                        insert_cmd.Parameters["@Subfamilia"].Value = sqldr["SubFamilia"];
                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de ProdutosCliente\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------MovprodutoHist NOVO DE 20150821 (Veterinário)
                nr = 0;

                StringBuilder sb4 = new StringBuilder();

                // Selects the movement types assigned to the salesperson, joined to TabTipoMov for
                // the classification, module, transport-guide, self-billing and SAF-T summary
                // columns. Types missing from TabTipoMov are not sent. UltNumero, UltData and
                // UltHash come from the salesperson's own PDA_Vet_TabTipoMov row.
                sb4.AppendLine("Select PDA_Vet_TabTipoMov.Tipo, PDA_Vet_TabTipoMov.Descricao, PDA_Vet_TabTipoMov.UltNumero,  ");
                sb4.AppendLine("PDA_Vet_TabTipoMov.UltData, PDA_Vet_TabTipoMov.UltHash, PDA_Vet_TabTipoMov.AfectaCli,PDA_Vet_TabTipoMov.AfectaCaixa, ");
                sb4.AppendLine("PDA_Vet_TabTipoMov.AfectaStk, TabTipoMov.TipoMovClassifica, TabTipoMov.Modulo, TabTipoMov.GuiaTransp, ");
                sb4.AppendLine("TabTipoMov.AutoFacturacao, TabTipoMov.SAFT_DocResumo ");
                sb4.AppendLine("from PDA_Vet_TabTipoMov");
                sb4.AppendLine("Inner Join TabTipoMov on TabTipoMov.Codigo = PDA_Vet_TabTipoMov.Tipo");
                sb4.Append("Where PDA_Vet_TabTipoMov.Vendedor=@Vendedor order by PDA_Vet_TabTipoMov.Tipo ");

                sqlcmd.CommandText = sb4.ToString();
                sqlcmd.Connection = conn;
                // TipoMov is emptied before its rows are read.
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from TipoMov";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@AfectaCli", DbType.String);
                insert_cmd.Parameters.Add("@AfectaStk", DbType.String);
                insert_cmd.Parameters.Add("@AfectaCaixa", DbType.String);
                insert_cmd.Parameters.Add("@UltNumero", DbType.String);
                insert_cmd.Parameters.Add("@UltData", DbType.String);
                insert_cmd.Parameters.Add("@UltHash", DbType.String);
                insert_cmd.Parameters.Add("@TipoMovClassifica", DbType.String);
                insert_cmd.Parameters.Add("@Modulo", DbType.String);
                insert_cmd.Parameters.Add("@GuiaTransp", DbType.String);
                insert_cmd.Parameters.Add("@AutoFacturacao", DbType.Int16);
                insert_cmd.Parameters.Add("@SAFT_DocResumo", DbType.Int16);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    string st_codigo = sqldr["Tipo"].ToString();
                    string st_desc = sqldr["descricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO TipoMov (Codigo, Descricao, AfectaCli, AfectaStk, AfectaCaixa, UltNumero, UltData, UltHash, TipoMovClassifica, Modulo, GuiaTransp, AutoFacturacao, SAFT_DocResumo) ");
                        strSQL.Append("VALUES (@Codigo, @Descricao, @AfectaCli, @AfectaStk, @AfectaCaixa, @UltNumero, @UltData, @UltHash, @TipoMovClassifica, @Modulo, @GuiaTransp, @AutoFacturacao, @SAFT_DocResumo ) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        // The server column Tipo becomes the SQLite Codigo.
                        insert_cmd.Parameters["@Codigo"].Value = sqldr["Tipo"];
                        insert_cmd.Parameters["@Descricao"].Value = sqldr["Descricao"];
                        insert_cmd.Parameters["@AfectaCli"].Value = sqldr["AfectaCli"];
                        insert_cmd.Parameters["@AfectaStk"].Value = sqldr["AfectaStk"];
                        insert_cmd.Parameters["@AfectaCaixa"].Value = sqldr["AfectaCaixa"];
                        insert_cmd.Parameters["@UltNumero"].Value = sqldr["UltNumero"];
                        insert_cmd.Parameters["@UltData"].Value = sqldr["UltData"];
                        insert_cmd.Parameters["@UltHash"].Value = sqldr["UltHash"];
                        insert_cmd.Parameters["@TipoMovClassifica"].Value = sqldr["TipoMovClassifica"];
                        // ToString turns a NULL Modulo or GuiaTransp into empty text, and the two
                        // flag columns pass through drint before being bound as Int16.
                        insert_cmd.Parameters["@Modulo"].Value = sqldr["Modulo"].ToString();
                        insert_cmd.Parameters["@GuiaTransp"].Value = sqldr["GuiaTransp"].ToString();
                        insert_cmd.Parameters["@AutoFacturacao"].Value = MainMod.drint(sqldr["AutoFacturacao"]);
                        insert_cmd.Parameters["@SAFT_DocResumo"].Value = MainMod.drint(sqldr["SAFT_DocResumo"]);

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Tipos de Movimento(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------TabTipoMovSeriesAT
                nr = 0;
                StringBuilder sb7 = new StringBuilder();
                // Selects the AT series of every movement type the salesperson has in
                // PDA_Vet_TabTipoMov. A type listed there without any series adds no rows.
                sb7.AppendLine("Select TabTipoMovSeriesAT.Tipo, TabTipoMovSeriesAT.Ano, ");
                sb7.AppendLine("TabTipoMovSeriesAT.CodigoValidaAT, TabTipoMovSeriesAT.DataInicio, TabTipoMovSeriesAT.SerieComunicada, TabTipoMovSeriesAT.Considera_MB, ");
                sb7.AppendLine("TabTipoMovSeriesAT.Considera_IBAN, TabTipoMovSeriesAT.IBAN, TabTipoMovSeriesAT.Anulada, TabTipoMovSeriesAT.Finalizada ");
                sb7.AppendLine("from TabTipoMovSeriesAT  ");
                sb7.AppendLine("Inner Join PDA_Vet_TabTipoMov on PDA_Vet_TabTipoMov.Tipo = TabTipoMovSeriesAT.Tipo  ");
                sb7.Append("Where PDA_Vet_TabTipoMov.Vendedor=@Vendedor");
                sqlcmd.CommandText = string.Format(sb7.ToString());
                sqlcmd.Connection = conn;

                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from TabTipoMovSeriesAT";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Tipo", DbType.String);
                insert_cmd.Parameters.Add("@Ano", DbType.String);
                insert_cmd.Parameters.Add("@CodigoValidaAT", DbType.String);
                insert_cmd.Parameters.Add("@DataInicio", DbType.String);
                insert_cmd.Parameters.Add("@SerieComunicada", DbType.String);
                insert_cmd.Parameters.Add("@Considera_MB", DbType.Int16);
                insert_cmd.Parameters.Add("@Considera_IBAN", DbType.Int16);
                insert_cmd.Parameters.Add("@IBAN", DbType.String);
                insert_cmd.Parameters.Add("@Anulada", DbType.Int16);
                insert_cmd.Parameters.Add("@Finalizada", DbType.Int16);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // The type code is kept so that the error message can name the failing series
                    // row.
                    string st_codigo = sqldr["Tipo"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO TabTipoMovSeriesAT (Tipo, Ano, CodigoValidaAT, DataInicio, SerieComunicada, Considera_MB, Considera_IBAN, IBAN, Anulada, Finalizada) ");
                        strSQL.Append("VALUES (@Tipo, @Ano, @CodigoValidaAT, @DataInicio, @SerieComunicada, @Considera_MB, @Considera_IBAN, @IBAN, @Anulada, @Finalizada ) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Tipo"].Value = sqldr["Tipo"];
                        insert_cmd.Parameters["@Ano"].Value = sqldr["Ano"];
                        insert_cmd.Parameters["@CodigoValidaAT"].Value = sqldr["CodigoValidaAT"];
                        insert_cmd.Parameters["@DataInicio"].Value = sqldr["DataInicio"];
                        insert_cmd.Parameters["@SerieComunicada"].Value = sqldr["SerieComunicada"];
                        // Only Considera_MB and Considera_IBAN pass through drint. Anulada and
                        // Finalizada are bound as read.
                        insert_cmd.Parameters["@Considera_MB"].Value = MainMod.drint(sqldr["Considera_MB"]);
                        insert_cmd.Parameters["@Considera_IBAN"].Value = MainMod.drint(sqldr["Considera_IBAN"]);
                        insert_cmd.Parameters["@IBAN"].Value = sqldr["IBAN"];
                        insert_cmd.Parameters["@Anulada"].Value = sqldr["Anulada"];
                        insert_cmd.Parameters["@Finalizada"].Value = sqldr["Finalizada"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Tipos de Movimento (séries AT)(" + st_codigo + ")\n"  + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------Histórico
                nr = 0;
                // History lines for the salesperson are written in date order.
                sqlcmd.CommandText = "Select * from PDA_Vet_MovProduto where vendedor=@Vendedor order by data";
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from MovProdutoHist";
                insert_cmd.ExecuteNonQuery();

                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Vendedor", DbType.String);
                insert_cmd.Parameters.Add("@Data", DbType.String);
                insert_cmd.Parameters.Add("@Cliente", DbType.String);
                insert_cmd.Parameters.Add("@Movimento", DbType.String);
                insert_cmd.Parameters.Add("@NumSanitario_ANIMAl", DbType.String);
                insert_cmd.Parameters.Add("@NumSanitario_Semen", DbType.String);
                insert_cmd.Parameters.Add("@Patologia", DbType.String);
                insert_cmd.Parameters.Add("@Produto", DbType.String);
                insert_cmd.Parameters.Add("@ProdutoDescricao", DbType.String);
                insert_cmd.Parameters.Add("@Quantidade", DbType.Currency);
                insert_cmd.Parameters.Add("@Preco", DbType.Currency);
                insert_cmd.Parameters.Add("@DescontoPer1", DbType.Currency);
                insert_cmd.Parameters.Add("@DescontoPer2", DbType.Currency);
                insert_cmd.Parameters.Add("@DescontoPer3", DbType.Currency);
                insert_cmd.Parameters.Add("@IvaTaxa", DbType.Currency);
                insert_cmd.Parameters.Add("@ObsLinha", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // The product code names the failing history line in the error message.
                    string st_codigo = sqldr["produto"].ToString();
                    string st_desc = sqldr["produtodescricao"].ToString();
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO MovProdutoHist (Vendedor, Data, Cliente, Movimento, NumSanitario_ANIMAl, NumSanitario_Semen, Patologia, Produto, ProdutoDescricao, Quantidade, Preco, DescontoPer1, DescontoPer2, DescontoPer3, IvaTaxa, ObsLinha, NR_MovPro) ");
                        // NR_MovPro is the constant 0 for every imported history row.
                        strSQL.Append("VALUES (@Vendedor, @Data, @Cliente, @Movimento, @NumSanitario_ANIMAl, @NumSanitario_Semen, @Patologia, @Produto, @ProdutoDescricao, @Quantidade, @Preco, @DescontoPer1, @DescontoPer2, @DescontoPer3, @IvaTaxa, @ObsLinha,0) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Vendedor"].Value = sqldr["Vendedor"];
                        insert_cmd.Parameters["@Data"].Value = sqldr["Data"];
                        insert_cmd.Parameters["@Cliente"].Value = sqldr["Cliente"];
                        insert_cmd.Parameters["@Movimento"].Value = sqldr["Movimento"];
                        insert_cmd.Parameters["@NumSanitario_ANIMAl"].Value = sqldr["NumSanitario_ANIMAl"];
                        insert_cmd.Parameters["@NumSanitario_Semen"].Value = sqldr["NumSanitario_Semen"];
                        insert_cmd.Parameters["@Patologia"].Value = sqldr["Patologia"];
                        insert_cmd.Parameters["@Produto"].Value = sqldr["Produto"];
                        insert_cmd.Parameters["@ProdutoDescricao"].Value = sqldr["ProdutoDescricao"];
                        insert_cmd.Parameters["@Quantidade"].Value = sqldr["Quantidade"];
                        insert_cmd.Parameters["@Preco"].Value = sqldr["Preco"];
                        insert_cmd.Parameters["@DescontoPer1"].Value = sqldr["DescontoPer1"];
                        insert_cmd.Parameters["@DescontoPer2"].Value = sqldr["DescontoPer2"];
                        insert_cmd.Parameters["@DescontoPer3"].Value = sqldr["DescontoPer3"];
                        insert_cmd.Parameters["@IvaTaxa"].Value = sqldr["IvaTaxa"];
                        insert_cmd.Parameters["@ObsLinha"].Value = sqldr["ObsLinha"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Histórico(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------Armazens Existencias NOVO DE 20150821
                nr = 0;
                sqlcmd = new SqlCommand();
                // Groups the stock rows by product, warehouse, lot, dates and location and sums
                // Existencia. For example, two rows for product P in warehouse A with the same
                // lot, dates and location, holding 3 and 5, become a single row with 8.
                sqlcmd.CommandText = "Select distinct  Produto, Armazem, Lote, DataFabrico, DataValidade, Localizacao, Sum(Existencia) as Existencia from PDA_ArmazensExistencia Where Vendedor=@Vendedor Group By Produto, Armazem, Lote, DataFabrico, DataValidade, Localizacao  Order By Produto, Armazem";
                // Another fresh command. This @Vendedor stays attached through the TabIva,
                // Armazens and TabMotivosIseIva sections, whose queries have no placeholder for
                // it.
                sqlcmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 3).Value = args.vendedor;
                sqlcmd.Connection = conn;
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from ArmazensExistencias";
                insert_cmd.ExecuteNonQuery();

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    // Product and warehouse are read first. Only the product code appears in the
                    // error message.
                    string st_codigo = sqldr["produto"].ToString();
                    string st_desc = sqldr["Armazem"].ToString();
                    try
                    {
                        // The parameters are rebuilt for every row, as in PagaComo.
                        insert_cmd.Parameters.Clear();
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO ArmazensExistencias (Produto, Armazem, Existencia, Lote, DataFabrico, DataValidade, Localizacao) ");
                        strSQL.Append("VALUES (@Produto, @Armazem, @Existencia, @Lote, @DataFabrico, @DataValidade, @Localizacao) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters.Add("@produto", DbType.String).Value = sqldr["Produto"];
                        insert_cmd.Parameters.Add("@armazem", DbType.String).Value = sqldr["Armazem"];
                        insert_cmd.Parameters.Add("@existencia", DbType.Currency).Value = sqldr["Existencia"];
                        insert_cmd.Parameters.Add("@Lote", DbType.String).Value = sqldr["Lote"];
                        insert_cmd.Parameters.Add("@DataFabrico", DbType.String).Value = sqldr["DataFabrico"];
                        insert_cmd.Parameters.Add("@DataValidade", DbType.String).Value = sqldr["DataValidade"];
                        insert_cmd.Parameters.Add("@Localizacao", DbType.String).Value = sqldr["Localizacao"];
                        
                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Armazens(" + st_codigo + ")\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------TabIva
                nr = 0;
                // TabIva, Armazens and TabMotivosIseIva are company-wide tables copied in full,
                // without a salesperson filter.
                sqlcmd.CommandText = string.Format("Select * from TabIva");
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from TabIva";
                insert_cmd.ExecuteNonQuery();
                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Descricao", DbType.String);
                insert_cmd.Parameters.Add("@Taxa", DbType.Currency);
                insert_cmd.Parameters.Add("@SAFT_TaxCountryRegion", DbType.String);
                insert_cmd.Parameters.Add("@SAFT_TaxType", DbType.String);
                insert_cmd.Parameters.Add("@SAFT_TaxCode", DbType.String);
                insert_cmd.Parameters.Add("@MotivoIseIva", DbType.String);
                insert_cmd.Parameters.Add("@QRCode_EnquadraIvaNaoSuj", DbType.Int16);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO TabIva (Codigo, Descricao, Taxa, SAFT_TaxCountryRegion, SAFT_TaxType, SAFT_TaxCode, MotivoIseIva, QRCode_EnquadraIvaNaoSuj) ");
                        strSQL.Append("VALUES (@Codigo, @Descricao, @Taxa, @SAFT_TaxCountryRegion, @SAFT_TaxType, @SAFT_TaxCode, @MotivoIseIva, @QRCode_EnquadraIvaNaoSuj) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters["@Codigo"].Value = sqldr["Codigo"];
                        insert_cmd.Parameters["@Descricao"].Value = sqldr["Descricao"];
                        // Taxa is bound as Currency. QRCode_EnquadraIvaNaoSuj is bound as Int16
                        // straight from the reader.
                        insert_cmd.Parameters["@Taxa"].Value = sqldr["Taxa"];
                        insert_cmd.Parameters["@SAFT_TaxCountryRegion"].Value = sqldr["SAFT_TaxCountryRegion"];
                        insert_cmd.Parameters["@SAFT_TaxType"].Value = sqldr["SAFT_TaxType"];
                        insert_cmd.Parameters["@SAFT_TaxCode"].Value = sqldr["SAFT_TaxCode"];
                        insert_cmd.Parameters["@MotivoIseIva"].Value = sqldr["MotivoIseIva"];
                        insert_cmd.Parameters["@QRCode_EnquadraIvaNaoSuj"].Value = sqldr["QRCode_EnquadraIvaNaoSuj"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Iva\r\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------Armazens
                nr = 0;
                sqlcmd.CommandText = string.Format("Select * from Armazens");
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from Armazens";
                insert_cmd.ExecuteNonQuery();
                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@ClassificacaoIvaIsento", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO Armazens (Codigo, ClassificacaoIvaIsento) ");
                        strSQL.Append("VALUES (@Codigo, @ClassificacaoIvaIsento) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        // Only the code and the VAT-exemption classification of each warehouse are
                        // copied.
                        insert_cmd.Parameters["@Codigo"].Value = sqldr["Codigo"];
                        insert_cmd.Parameters["@ClassificacaoIvaIsento"].Value = sqldr["ClassificacaoIvaIsento"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Armazéns\r\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------TabMotivosIseIva
                nr = 0;
                sqlcmd.CommandText = string.Format("Select * from TabMotivosIseIva");
                sqlcmd.Connection = conn;
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from TabMotivosIseIva";
                insert_cmd.ExecuteNonQuery();
                insert_cmd.Parameters.Clear();
                insert_cmd.Parameters.Add("@Codigo", DbType.String);
                insert_cmd.Parameters.Add("@Mencao", DbType.String);
                insert_cmd.Parameters.Add("@Norma", DbType.String);
                insert_cmd.Parameters.Add("@MotivoOficial", DbType.String);

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("INSERT INTO TabMotivosIseIva (Codigo, Mencao, Norma, MotivoOficial) ");
                        strSQL.Append("VALUES (@Codigo, @Mencao, @Norma, @MotivoOficial) ");
                        insert_cmd.CommandText = strSQL.ToString();

                        // The exemption reasons are copied column for column under the same names.
                        insert_cmd.Parameters["@Codigo"].Value = sqldr["Codigo"];
                        insert_cmd.Parameters["@Mencao"].Value = sqldr["Mencao"];
                        insert_cmd.Parameters["@Norma"].Value = sqldr["Norma"];
                        insert_cmd.Parameters["@MotivoOficial"].Value = sqldr["MotivoOficial"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Configurações de Ref. Multibanco\r\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------TabSituacao
                nr = 0;
                // TabSituacao gets fresh server and SQLite commands and is copied in full, in code
                // order.
                sqlcmd = new SqlCommand();
                sqlcmd.CommandText = string.Format("Select * from TabSituacao order by codigo", args.vendedor);
                sqlcmd.Connection = conn;
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from TabSituacao";
                insert_cmd.ExecuteNonQuery();

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        insert_cmd.Parameters.Clear();
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into TabSituacao (Codigo, Descricao, Movimenta, NotaBloqueio)");
                        strSQL.Append(" Values (@Codigo,@Descricao, @Movimenta, @NotaBloqueio)");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters.Add("@Codigo", DbType.String).Value = sqldr["codigo"];
                        insert_cmd.Parameters.Add("@Descricao", DbType.String).Value = sqldr["descricao"];
                        // Movimenta passes through drint so that the Int16 parameter receives a
                        // number.
                        insert_cmd.Parameters.Add("@Movimenta", DbType.Int16).Value = MainMod.drint(sqldr["Movimenta"]);
                        insert_cmd.Parameters.Add("@NotaBloqueio", DbType.String).Value = sqldr["NotaBloqueio"];

                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela de Situações\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------ECU4
                nr = 0;
                // The e-payment configuration is copied in full on fresh commands. Its Int16
                // fields are bound as read from the server.
                sqlcmd = new SqlCommand();
                sqlcmd.CommandText = string.Format("Select * from ECU4_EPagamentos_Configura ", args.vendedor);
                sqlcmd.Connection = conn;
                insert_cmd.Dispose();
                insert_cmd = new SQLiteCommand();
                insert_cmd.Connection = sqlite_conn;
                insert_cmd.CommandText = "Delete from ECU4_EPagamentos_Configura";
                insert_cmd.ExecuteNonQuery();

                sqldr = sqlcmd.ExecuteReader();
                while (sqldr.Read())
                {
                    try
                    {
                        insert_cmd.Parameters.Clear();
                        StringBuilder strSQL = new StringBuilder();
                        strSQL.Append("Insert into ECU4_EPagamentos_Configura (Chave, DevolucaoNaEliminacao, Lista_PagaComo, Lista_TipoMov, Provider, Payment_Timeout_Secs_SIBS, Payment_Timeout_Secs_IFTP )");
                        strSQL.Append(" Values (@Chave, @DevolucaoNaEliminacao, @Lista_PagaComo, @Lista_TipoMov, @Provider, @Payment_Timeout_Secs_SIBS, @Payment_Timeout_Secs_IFTP)");
                        insert_cmd.CommandText = strSQL.ToString();

                        insert_cmd.Parameters.Add("@Chave", DbType.String).Value = sqldr["chave"];
                        insert_cmd.Parameters.Add("@DevolucaoNaEliminacao", DbType.Int16).Value = sqldr["DevolucaoNaEliminacao"];
                        insert_cmd.Parameters.Add("@Lista_PagaComo", DbType.String).Value = sqldr["Lista_PagaComo"];
                        insert_cmd.Parameters.Add("@Lista_TipoMov", DbType.String).Value = sqldr["Lista_TipoMov"];
                        insert_cmd.Parameters.Add("@Provider", DbType.Int16).Value = sqldr["Provider"];
                        insert_cmd.Parameters.Add("@Payment_Timeout_Secs_SIBS", DbType.Int16).Value = sqldr["Payment_Timeout_Secs_SIBS"];
                        insert_cmd.Parameters.Add("@Payment_Timeout_Secs_IFTP", DbType.Int16).Value = sqldr["Payment_Timeout_Secs_IFTP"];
                        insert_cmd.ExecuteNonQuery();
                        nr++;
                    }
                    catch (Exception exp)
                    {
                        MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Ocorreu um erro.\nTabela ECU4_EPagamentos_Configura\n" + exp.Message);
                        break;
                    }
                }
                sqldr.Close();
                //----------------------Fim
                insert_cmd.Dispose();
            }
            catch (Exception exp)
            {
                // Reached when a statement outside the per-row handlers fails, for example a
                // Delete, an ExecuteReader or the throw from the wait loop. The remaining sections
                // are skipped, both connections are closed and the error is logged.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (sqlite_conn.State == ConnectionState.Open)
                {
                    sqlite_conn.Close();
                }
                MainMod.AddPrepDbError(args.db_filename.Substring(0, args.db_filename.Length - 3), "exp_Não foi possível importar a informação porque ocorreu um erro.\n" + exp.Message);
            }
            // The release runs both after a normal finish and after the outer catch. On the
            // failure path, conn has already been closed by this point.
            MainMod.LockVendedor(conn, args.db, args.vendedor, true);
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
            // synchronous is set back to 1 only when the SQLite connection is still open, which
            // means only after a normal finish. After the outer catch, sqlite_cmd is not disposed
            // here.
            if (sqlite_conn.State == ConnectionState.Open)
            {
                sqlite_cmd.CommandText = "PRAGMA synchronous = 1";
                sqlite_cmd.ExecuteNonQuery();
                sqlite_cmd.Dispose();
                sqlite_conn.Close();
            }
            conn.Dispose();
            sqlite_conn.Dispose();
            // Renaming to the shortened name happens after a normal finish and after the outer
            // catch, but not after the early returns above, which leave the file under its working
            // name. For example, a 15-character name becomes its first 12 characters. File.Move
            // throws if a file with the target name already exists.
            File.Move(args.db_filename, args.db_filename.Substring(0, args.db_filename.Length - 3));
        }
    }
}
