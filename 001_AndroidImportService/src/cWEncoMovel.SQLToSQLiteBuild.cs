/*
 * Refills one salesperson's handheld SQLite database from the SQL Server company database. After a
 * licence check, the single method takes a lock on its own connection, deletes the salesperson's
 * pda_config rows, starts the server export and polls until such a row returns. It then empties
 * and refills each SQLite table from its PDA_ view row by row, copies reference tables through
 * CSQLSQLite.SQLiteBulkInsert, and writes movement types and their last hashes. Config is copied
 * first, because it sets the shared MainMod decimal counts used for Produtos prices and the user,
 * warehouse and receipt codes that later queries filter on.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// Wraps a SQL Server identifier in brackets and doubles any closing bracket inside it. For
        /// example, "a]b" becomes "[a]]b]", so the name cannot close the identifier early.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            // Inside a bracketed name, only the closing bracket has to be doubled. Opening
            // brackets, quotes and spaces are kept as they are. Below, this quotes the ## table
            // name and its default constraint name. Both are built from Vendedor and i_db, and
            // names cannot be passed as parameters, so quoting is the only way they reach the
            // statement.
            return "[" + name.Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Builds the handheld SQLite file for one salesperson. It takes the lock, starts the
        /// server export and waits for it, refills each table, then releases the lock and renames
        /// the file. It returns "" on success, and errors come back as text starting with "exp_",
        /// except the text from ExecuteJobSteps, which is passed on unchanged. A failing row in a
        /// per-row table stores its message in vRes and stops only that table. Later tables are
        /// still copied, and vRes is returned at the end.
        /// </summary>
        private string SQLToSQLite_WEncoMovel0(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename, string devid, string ilic_s, string ilic_l, string ilic_p, string appversion, string androidversion)
        {

            // The licence check runs before the lock is taken, so a failure here returns with
            // nothing to release. Access is logged only when LogAcessoAtivo is 1.
            try //Licenciamento  
            {
                // Every call in this block shares the catch below: the FenraTroLic constructor,
                // LicInfo, getInfoAdd and LogAcesso. A failure to write the access log therefore
                // stops the import just as a failed licence lookup does. No connection has been
                // opened yet, so that catch only has to return the message.
                FenraTroLic wlic = new FenraTroLic();
                // The three ilic_ arguments are passed on unchanged. Below, the returned record is
                // read only for LogAcessoAtivo, HaspId and Contribuinte, and only LogAcessoAtivo
                // changes what the method does next.
                LicencasMan.Licenca_File Lic_Info = wlic.LicInfo(154826, ilic_s, ilic_l, ilic_p);
                if (Lic_Info.Lic.LogAcessoAtivo == 1)
                {
                    // getInfoAdd supplies the salesperson description and company code that go
                    // into the access log.
                    InfoAddPregos infoadd = MainMod.getInfoAdd(i_ser, i_l, i_p, i_db, Vendedor);
                    // The salesperson description from getInfoAdd is passed in two separate
                    // argument positions, and the final text argument marks the access as an
                    // import. The app version, device id and Android version come straight from
                    // the caller's arguments.
                    wlic.LogAcesso(ilic_s, ilic_l, ilic_p, Lic_Info.Lic.HaspId, "WEC543", appversion, devid, androidversion, infoadd.vendedor_desc, infoadd.empresa_codigo, Lic_Info.Lic.Contribuinte, infoadd.vendedor_desc, "Importação");
                }
            }
            catch (Exception vExp2)
            {
                // Only the exception message is kept. The exception type and stack trace are
                // dropped, and the caller sees the exp_ prefix followed by that message.
                return string.Format("exp_{0}", vExp2.Message);
            }
            // vRes is what the normal path returns at the end. It stays empty unless a per-row
            // table copy or the outer catch stores an error. Each later failure overwrites it, so
            // when Clientes and then Bonus both fail, only the Bonus message reaches the caller.
            string vRes = "";

            //Abre a lock para indicar que está a importar
            SqlConnection LockServer = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p)); try { LockServer.Open(); } catch (Exception ex) { return string.Format("exp_{0}", ex.Message); }
            // LockVendedor with false takes the salesperson lock, and with true releases it. When
            // the lock is refused, no other connection is open yet, so only LockServer has to be
            // closed. LockServer then stays open until the end, where the same connection releases
            // the lock.
            if (!MainMod.LockVendedor(LockServer, i_db, Vendedor, false))
            {
                LockServer.Close();
                LockServer.Dispose();
                // A refused lock is reported like any other error, with the exp_ prefix. No SQLite
                // connection has been opened, so the file is neither touched nor renamed.
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }

            //Abre um canal SQL
            SqlConnection n_constrW = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p)); try { n_constrW.Open(); } catch (Exception ex) { MainMod.LockVendedor(LockServer, i_db, Vendedor, true); LockServer.Close(); LockServer.Dispose(); return string.Format("exp_{0}", ex.Message); }
            //Abre outro canal SQL
            SqlConnection n_constrWD = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p)); try { n_constrWD.Open(); n_constrWD.Close(); } catch (Exception ex) { n_constrW.Close(); n_constrW.Dispose(); MainMod.LockVendedor(LockServer, i_db, Vendedor, true); LockServer.Close(); LockServer.Dispose(); return string.Format("exp_{0}", ex.Message); }
            //Cria o comando executor
            SqlCommand n_cmdW = new SqlCommand();
            // n_constrW carries almost all of the server work from here on: the pda_config delete,
            // the TabJobs checks, the wait loop, the ## table and every read of the PDA_ views and
            // reference tables. Its session owns the ## table, so it has to stay open until the
            // last table has been copied.
            n_cmdW.Connection = n_constrW;
            n_cmdW.CommandTimeout = MainMod.cmdTimeout;

            //Abre a ligação ao SQLite
            SQLiteConnection dbconnec = new SQLiteConnection(connstrLite); try { dbconnec.Open(); } catch (Exception ex) { n_cmdW.Dispose(); n_constrW.Close(); n_constrW.Dispose(); MainMod.LockVendedor(LockServer, i_db, Vendedor, true); LockServer.Close(); LockServer.Dispose(); return string.Format("exp_{0}", ex.Message); }
            //Cria o comando de SQLite
            SQLiteCommand dbcomand = new SQLiteCommand();
            dbcomand.Connection = dbconnec;
            //Configura o SQLite JournalModeOff
            try
            {
                // Turning the journal off and setting synchronous to 0 skip SQLite's rollback
                // journal and its waits for the disk. As a result, a crash in the middle can leave
                // the file unusable. Every table is refilled from the server on each run, and
                // synchronous is set back to 1 just before the connection closes.
                dbcomand.CommandText = "PRAGMA journal_mode = OFF";
                dbcomand.ExecuteNonQuery();
                dbcomand.CommandText = "PRAGMA synchronous = 0";
                dbcomand.ExecuteNonQuery();
            }
            catch (Exception pException)
            {
                // Cleanup runs in the reverse order of opening: first the SQLite command and
                // connection, then the export command and connection, then the lock release, and
                // last the LockServer connection.
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                // LockVendedor releases the lock through LockServer, so LockServer has to stay
                // open until this call returns. Wherever this method closes LockServer, it does so
                // only after the release call.
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0}", pException.Message);
            }

            // dbCmdW1 is the command that sets synchronous back to 1 at the end, once the copy is
            // done.
            SQLiteCommand dbCmdW1 = new SQLiteCommand(dbconnec);
            dbCmdW1.CommandText = "PRAGMA journal_mode = OFF";
            dbCmdW1.ExecuteNonQuery();
            dbCmdW1.CommandText = "PRAGMA synchronous = 0";
            dbCmdW1.ExecuteNonQuery();



            // i_numexist carries the choice of path into the wait loop. It ends non-zero exactly
            // when ExecuteJobSteps was chosen. It stays 0 when the Agent job was started,
            // including the case where the existence query itself failed.
            int i_numexist = 0;
            // On the TabJobs path, desde keeps DateTime.MinValue and is never read, because the
            // wait loop's || skips JobTerminou. On the Agent path it holds the server time taken
            // just before sp_start_job.
            DateTime desde = DateTime.MinValue;
            // This outer try covers the job start, the wait loop, every table copy and the final
            // close of n_constrW. The inner try just below covers only the choice and start of the
            // export.
            try
            {
            // This inner try handles only SqlException. An exception of another type raised while
            // the export is chosen or started, such as one thrown out of ExecuteJobSteps that is
            // not a SqlException, passes through to the outer catch instead.
            try //SQL Server i_ser
            {
                // n_cmdJob keeps every parameter it is given. @v is still attached when the two
                // counts run, and @Vendedor is added to it for the second count. SQL Server
                // accepts parameters that the command text does not name, so the extra @v does not
                // disturb either count.
                SqlCommand n_cmdJob = new SqlCommand();
                n_cmdJob.Connection = n_constrW;

                //Delete da configuração do vendedor
                n_cmdJob.CommandText = "Delete from pda_config where vendedor=@v";
                // This parameter is sized 2, so the salesperson code is sent as at most two
                // characters here. The TabJobs count uses the same size.
                n_cmdJob.Parameters.Add("@v", SqlDbType.NChar, 2).Value = Vendedor;
                // A SqlException from this delete goes to the inner handler and ends the import.
                // Errors from the two counts that follow are absorbed by their own empty catch and
                // never reach that handler.
                n_cmdJob.ExecuteNonQuery();

                // This chooses how the export runs. When a TabJobs table exists and holds rows for
                // this salesperson, the steps run through MainMod.ExecuteJobSteps. Otherwise the
                // SQL Server Agent job is started.
                n_cmdJob.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                // The empty catch keeps whatever count was reached. If the existence query fails,
                // the count stays 0 and the Agent job is started. If only the TabJobs count fails,
                // the non-zero table count remains and ExecuteJobSteps is used.
                try
                {
                    // drint turns the scalar into an int. The SysObjects count is 0 when no user
                    // table of that name exists, and in that case the TabJobs count is never run.
                    i_numexist = MainMod.drint(n_cmdJob.ExecuteScalar());
                    if (i_numexist != 0)
                    {
                        // On this branch i_numexist is replaced by the number of TabJobs rows for
                        // the salesperson. For example, three job rows give 3 and send the import
                        // to ExecuteJobSteps. A TabJobs table with no rows for this salesperson
                        // gives 0, and the Agent job is started instead.
                        n_cmdJob.CommandText = string.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                        n_cmdJob.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                        i_numexist = MainMod.drint(n_cmdJob.ExecuteScalar());
                    }
                }
                catch (Exception pException)
                {
                }

                // Neither branch below uses n_cmdJob. The Agent branch builds its own msdb
                // command, and the other branch calls ExecuteJobSteps with the connection details.
                n_cmdJob.Dispose();

                if (i_numexist == 0)
                {
                    // The Agent job name is built from the database and the salesperson. For
                    // example, i_db "GEST" and Vendedor "01" give "GEST - Export to PDA -
                    // (Vendedor 01)". A job must exist under exactly that name in msdb.
                    string jobName = string.Format("{0} - Export to PDA - (Vendedor {1})", i_db, Vendedor);

                    // The Agent job is started from msdb on its own connection, built from the
                    // same server and login. The using blocks close that connection and its
                    // command even when a call inside them throws. A SqlException from here is
                    // caught below and ends the import with the lock released.
                    using (SqlConnection connJob = new SqlConnection(MainMod.ConnStrManual(i_ser, "msdb", i_l, i_p)))
                    {
                        // The msdb connection uses the same login as the company database. If that
                        // login cannot open msdb, the failure is a SqlException and ends the
                        // import like any other failure to start the job.
                        connJob.Open();
                        using (SqlCommand cmdJob = new SqlCommand())
                        {
                            cmdJob.Connection = connJob;
                            // The server's time before the start; the loop below asks msdb whether
                            // a run of the job requested since then has finished.
                            cmdJob.CommandText = "Select GetDate()";
                            // GetDate returns datetime, so the unboxing cast to DateTime holds.
                            // desde is therefore on the server's clock, not on this machine's
                            // clock.
                            desde = (DateTime)cmdJob.ExecuteScalar();
                            // sp_start_job returns once the job has been started, not when it
                            // finishes. That is why the code below polls pda_config before reading
                            // any export table.
                            cmdJob.CommandText = "exec sp_start_job @job_name = @jobname";
                            // No size is given, so SqlClient sizes the NVarChar parameter from its
                            // value. The whole job name is sent, however long i_db makes it.
                            cmdJob.Parameters.Add("@jobname", SqlDbType.NVarChar).Value = jobName;
                            // When no job exists under that exact name, sp_start_job raises an
                            // error. It arrives here as a SqlException and ends the import through
                            // the catch below, before any SQLite table has been touched.
                            cmdJob.ExecuteNonQuery();
                        }
                        connJob.Close();
                    }
                }
                else
                {
                    // A non-empty result is error text. It is returned to the caller as it is,
                    // after the lock has been released.
                    string vJobEx = MainMod.ExecuteJobSteps(i_ser, i_db, i_l, i_p, Vendedor);
                    // Text made only of whitespace counts as success. The method then goes on to
                    // the wait loop as if the steps had returned nothing.
                    if (vJobEx.Trim().Length != 0)
                    {
                        // Desbloqueia o vendedor para importar
                        MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                        // Fecha as ligações
                        n_constrW.Close();
                        // This return comes before the end of the method. The SQLite file is
                        // therefore closed with synchronous still at 0, and it keeps its working
                        // name because the rename never runs.
                        dbconnec.Close();
                        dbcomand.Dispose();
                        dbCmdW1.Dispose();
                        n_constrW.Dispose();
                        dbconnec.Dispose();
                        return vJobEx;
                    }
                }

            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                // Desbloqueia o vendedor para importar
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                // A SqlException raised while the export is being started ends the import at once.
                // No table is copied, this text is returned, and the SQLite file keeps its working
                // name.
                vRes = string.Format("exp_Ocorreu um erro!\n{0}", sqlEx.Message);
                // Fecha as ligações
                n_constrW.Close();
                dbconnec.Close();
                n_constrW.Dispose(); dbconnec.Dispose();
                dbcomand.Dispose(); dbCmdW1.Dispose();
                return vRes;
            }



            // waitCmd is declared outside the loop so that the command of the final poll, still
            // bound to n_constrW, can be reused after the loop for the CREATE TABLE.
            SqlCommand waitCmd;
            // The usual way out of this loop is a pda_config row for this salesperson existing
            // again. Because that row was deleted before the export was started, its return is the
            // sign that the server export has produced fresh data. MainMod.Espera(2000) separates
            // the polls. Once the export has finished, a missing row ends the import with an
            // error: steps run by ExecuteJobSteps have all finished before the loop, and for the
            // Agent job msdb tells whether its run has ended. That is asked before the count, so a
            // row written just before the run ends is still found.
            while (true)
            {
                // When i_numexist is non-zero, || skips JobTerminou and terminou is true on the
                // first pass. On the TabJobs path, a pda_config row that is still missing
                // therefore makes the loop throw at once instead of polling for it.
                bool terminou = i_numexist != 0 || MainMod.JobTerminou(n_constrW, i_db, Vendedor, desde);
                // Each pass builds a new command and disposes it right after its scalar is read,
                // so no reader is left open on n_constrW between polls.
                waitCmd = new SqlCommand();
                waitCmd.Connection = n_constrW;
                waitCmd.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@vendedor";
                // VarChar has no size here, so it is sized from the value and the full salesperson
                // code is compared. The delete before the export, by contrast, sent at most two
                // characters.
                waitCmd.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
                // SQL Server returns count(*) as int, so the direct cast holds.
                int exist = (int)waitCmd.ExecuteScalar(); waitCmd.Dispose();
                // Once a row is back, the loop does not wait for the Agent job to finish. The copy
                // starts as soon as any pda_config row exists for the salesperson.
                if (exist != 0) break;
                if (terminou)
                    throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                // The loop has no limit on the number of passes. It ends when a row is found, when
                // terminou is true, or when a query throws into the outer catch.
                MainMod.Espera(2000);
            }

            // Clearing removes the @vendedor parameter left by the last poll. The CREATE TABLE
            // takes no parameters, because table and constraint names cannot be passed as
            // parameters and are quoted with QuoteIdentifier instead.
            waitCmd.Parameters.Clear();
            // This creates a global temporary table named after the salesperson and the database.
            // For example, Vendedor "ab" and i_db "gest" give [##PDAABGEST] with the constraint
            // [DF_AB_datasys]. A ## table is visible to other sessions and lasts only while
            // n_constrW stays open. If the table still exists, creating it raises an error that
            // ends the import through the outer catch.
            waitCmd.CommandText = string.Format(" create table {0} ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT {1}  DEFAULT (getdate()) )", QuoteIdentifier("##PDA" + Vendedor.ToUpper() + i_db.ToUpper()), QuoteIdentifier("DF_" + Vendedor.ToUpper() + "_datasys"));
            waitCmd.ExecuteNonQuery();


            n_cmdW = new SqlCommand();
            // n_cmdWL is the SQLite command for the per-row tables. Before most tables it is
            // disposed and replaced, so each table starts with a command that has no text or
            // parameters left over from the table before it.
            SQLiteCommand n_cmdWL = new SQLiteCommand();

            int n_VarLinha1 = -1;
            long n_linhas1 = 0;


            string vcategcommand = "";
            SqlCommand csql_cli = new SqlCommand();
            csql_cli.Connection = n_constrW;
            csql_cli.CommandText = "Select Comando from PDA_Servico";

            // Only the first PDA_Servico row is used. When there is none, Comando is stored empty.
            SqlDataReader drsql_cli = csql_cli.ExecuteReader();
            if (drsql_cli.Read())
            {
                // ToString turns a null Comando into an empty string, the same value Config gets
                // when PDA_Servico has no rows at all.
                vcategcommand = drsql_cli["Comando"].ToString();
            }
            // The reader is closed before the next query runs on n_constrW. SqlClient allows only
            // one open reader per connection unless multiple active result sets are turned on.
            drsql_cli.Close();
            drsql_cli.Dispose();
            csql_cli.Dispose();

            string cnfg_AcessoFichaCliente = "";
            // When there is no Config row, cnfg_TipoRec and cnfg_TipoRec1 stay empty. No receipt
            // check then runs, and the TabTipoMovSeriesAT copy asks only for the order type's
            // series.
            string cnfg_Utilizador = "", cnfg_Armazem = "", cnfg_TipoRec = "", cnfg_TipoRec1 = "";
            n_linhas1 = 0;

            string cnfg_contrib = "";
            SqlCommand c_ctr = new SqlCommand();
            c_ctr.Connection = n_constrW;
            // The company tax number is read once, outside the Config loop, and the same text is
            // written to every Config row.
            cnfg_contrib = MainMod.GetFieldValue(n_constrW, "Select ContribuinteEmpresa from ParamGeral").ToString();

            string cnfg_QRCode_AnoIniValidaSeries = "", cnfg_QRCode_AnoIniQRCode = "";
            c_ctr.CommandText = "Select QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode from ParamGeral_OutrosDados";
            SqlDataReader drc_ctr = c_ctr.ExecuteReader();
            // Without a ParamGeral_OutrosDados row, both QR code years stay empty.
            if (drc_ctr.Read())
            {
                // Only the first ParamGeral_OutrosDados row is read. ToString turns a null year
                // column into an empty string.
                cnfg_QRCode_AnoIniValidaSeries = drc_ctr["QRCode_AnoIniValidaSeries"].ToString();
                cnfg_QRCode_AnoIniQRCode = drc_ctr["QRCode_AnoIniQRCode"].ToString();
            }
            drc_ctr.Close();
            drc_ctr.Dispose();


            n_VarLinha1 += 1;
            //Cria um comando SqlCommand
            n_cmdW = new SqlCommand();
            // FenraTroGest supplies the VAT change date. It is read once, before the Config loop,
            // and written to every Config row.
            FenraTroGest mData = new FenraTroGest();
            n_cmdW.Connection = n_constrW;
            // n_cmdW, already on n_constrW, is passed to GetDataAltIva before the Config query is
            // set on it. Any command text left by that call is replaced by the next assignment.
            string dataAltIva = mData.GetDataAltIva(n_cmdW);

            // The reader over this query stays open for the whole Config loop. That is why the
            // ControloHash lookups inside the loop use n_constrWD: n_constrW is busy with this
            // reader until the loop ends.
            n_cmdW.CommandText = "Select PDA_Config.*, isnull(PDA_Config.AcessoFichaCliente,'S') as AcessoFichaCliente from PDA_Config where vendedor=@vendedor ";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            // Config is emptied first, and each PDA_Config row for the salesperson then adds one
            // Config row.
            n_cmdWL.CommandText = string.Format("Delete from Config");
            n_cmdWL.ExecuteNonQuery();
            //Executa o comando e vai buscar os valores de config do servidor e corre-os no SQLite, na tabela Config
            SqlDataReader drsql_config = n_cmdW.ExecuteReader();
            // Each PDA_Config row adds one Config row. With two rows for the salesperson, Config
            // gets two rows. The cnfg_ values, the MainMod decimal counts and the receipt checks
            // end up holding those of the last row read.
            while (drsql_config.Read())
            {
                try
                {
                    // The parameters are added afresh for each row, so the list is emptied first.
                    // Without this, the second row would find the first row's parameters still
                    // attached.
                    n_cmdWL.Parameters.Clear();
                    StringBuilder sb_config = new StringBuilder();
                    sb_config.Append("Insert into Config (AcessoFichaCliente, DataAltIva, TipoEnc, Utilizador, NomeEmpresa,Armazem,VendedorNome,TabDescontosMandaDataVazia,TipoPreco,Preco,TipoDesconto,Desconto1,Desconto2,Desconto3,DecimaisPreco,DecimaisQuantidade,DecimaisGeral,Fornecedor_Contribuinte,Fornecedor_CodigoECN,AlteraPrecos,AlteraDescontos,TipoRec,UltNumeroRec,UltHashRec, UltDataRec,ControloHash, TipoRec1,UltNumeroRec1,UltHashRec1, UltDataRec1, ControloHash1, MovimentaClientesBloqueados,EmpresaCab1,EmpresaCab2,EmpresaCab3,EmpresaCab4,EmpresaCab5,EmpresaCab6,EmpresaCab7,EliminaRecibos,AlteraNumerosRecibos,UltimaImportacao,UltimaExportacao, Comando, VerExistenciasInv, ContribuinteEmpresa, QRCode_AnoIniValidaSeries, QRCode_AnoIniQRCode)");
                    sb_config.Append(" Values (@AcessoFichaCliente, @DataAltIva, @TipoEnc, @Utilizador, @NomeEmpresa,@Armazem,@VendedorNome,@TabDescontosMandaDataVazia,@TipoPreco,@Preco,@TipoDesconto,@Desconto1,@Desconto2,@Desconto3,@DecimaisPreco,@DecimaisQuantidade,@DecimaisGeral,@Fornecedor_Contribuinte,@Fornecedor_CodigoECN,@AlteraPrecos,@AlteraDescontos,@TipoRec,@UltNumeroRec,@UltHashRec, @UltDataRec, @ControloHash, @TipoRec1, @UltNumeroRec1, @UltHashRec1, @UltDataRec1, @ControloHash1, @MovimentaClientesBloqueados,@EmpresaCab1,@EmpresaCab2,@EmpresaCab3,@EmpresaCab4,@EmpresaCab5,@EmpresaCab6,@EmpresaCab7,@EliminaRecibos,@AlteraNumerosRecibos,@UltimaImportacao,@UltimaExportacao, @Comando, @VerExistenciasInv, @ContribuinteEmpresa, @QRCode_AnoIniValidaSeries, @QRCode_AnoIniQRCode)");
                    n_cmdWL.CommandText = sb_config.ToString();

                    //Armazens
                    cnfg_Utilizador = drsql_config["Utilizador"].ToString();
                    cnfg_Armazem = drsql_config["Armazem"].ToString();
                    n_cmdWL.Parameters.Add("@Utilizador", DbType.String).Value = cnfg_Utilizador;
                    // The order document type is "ENCOMOV" followed by the salesperson code. The
                    // same code is written to TabTipoMov and used to read TipoMovHash and to
                    // select the TabTipoMovSeriesAT rows, so all of these must stay in step.
                    n_cmdWL.Parameters.Add("@TipoEnc", DbType.String).Value = string.Format("ENCOMOV{0}", Vendedor);
                    // Values assigned straight from the reader keep DBNull, so a null server
                    // column is stored as NULL in Config. The fields read through ToString above,
                    // by contrast, become empty text.
                    n_cmdWL.Parameters.Add("@NomeEmpresa", DbType.String).Value = drsql_config["NomeEmpresa"];
                    n_cmdWL.Parameters.Add("@Armazem", DbType.String).Value = cnfg_Armazem;
                    n_cmdWL.Parameters.Add("@VendedorNome", DbType.String).Value = drsql_config["VendedorDescricao"];
                    n_cmdWL.Parameters.Add("@TabDescontosMandaDataVazia", DbType.String, 1).Value = drsql_config["TabDescontosMandaDataVazia"];
                    //Preço
                    n_cmdWL.Parameters.Add("@TipoPreco", DbType.String).Value = drsql_config["tipopreco"];
                    n_cmdWL.Parameters.Add("@Preco", DbType.String).Value = drsql_config["preco"];
                    n_cmdWL.Parameters.Add("@TipoDesconto", DbType.String).Value = drsql_config["tipodesconto"];
                    n_cmdWL.Parameters.Add("@Desconto1", DbType.String).Value = drsql_config["desconto1"];
                    n_cmdWL.Parameters.Add("@Desconto2", DbType.String).Value = drsql_config["desconto2"];
                    n_cmdWL.Parameters.Add("@Desconto3", DbType.String).Value = drsql_config["Desconto3"];
                    n_cmdWL.Parameters.Add("@DecimaisPreco", DbType.Int16).Value = drsql_config["DecimaisPreco"];
                    n_cmdWL.Parameters.Add("@DecimaisQuantidade", DbType.Int16).Value = drsql_config["DecimaisQuantidade"];
                    n_cmdWL.Parameters.Add("@DecimaisGeral", DbType.Int16).Value = drsql_config["DecimaisGeral"];
                    //Opções Gerais
                    n_cmdWL.Parameters.Add("@Fornecedor_Contribuinte", DbType.String).Value = drsql_config["fornecedor_contribuinte"];
                    n_cmdWL.Parameters.Add("@Fornecedor_CodigoECN", DbType.String).Value = drsql_config["fornecedor_codigoecn"];
                    n_cmdWL.Parameters.Add("@AlteraPrecos", DbType.String).Value = drsql_config["AlteraPrecos"];
                    // dataAltIva was read once before the loop, so every Config row gets the same
                    // VAT change date.
                    n_cmdWL.Parameters.Add("@DataAltIva", DbType.String).Value = dataAltIva;
                    n_cmdWL.Parameters.Add("@AlteraDescontos", DbType.String).Value = drsql_config["AlteraDescontos"];
                    cnfg_AcessoFichaCliente = drsql_config["AcessoFichaCliente"].ToString();
                    // Only the exact value "N" gives 0. A null reaches this point as an empty
                    // string and, like any other text, gives 1.
                    if (cnfg_AcessoFichaCliente.Equals("N")) n_cmdWL.Parameters.Add("@AcessoFichaCliente", DbType.Int16).Value = 0;
                    else n_cmdWL.Parameters.Add("@AcessoFichaCliente", DbType.Int16).Value = 1;
                    //Recibos
                    cnfg_TipoRec = drsql_config["TipoRec"].ToString();
                    cnfg_TipoRec1 = drsql_config["TipoRec1"].ToString();
                    int cnfg_ControloHash = 0;
                    // A receipt type is accepted only when its TabTipoMov ControloHash is 1. Any
                    // other value aborts the whole import after the lock is released. A blank
                    // TipoRec skips the check, and ControloHash is then stored as 0.
                    if (cnfg_TipoRec.Trim().Length > 0)
                    {
                        // n_constrWD was opened and closed once at the start, only to check that
                        // it could connect. Each lookup here opens it, runs one query and closes
                        // it again.
                        n_constrWD.Open();
                        // The code is spliced into the query text with single quotes doubled, so
                        // O'X becomes 'O''X'.
                        cnfg_ControloHash = MainMod.drint(MainMod.GetFieldValue(n_constrWD, string.Format("Select ControloHash from TabTipoMov Where Codigo='{0}'", cnfg_TipoRec.Replace("'", "''"))));
                        n_constrWD.Close();
                        // The test is for exactly 1, so 0 and 2 are refused alike, and the import
                        // stops at the first receipt type that fails.
                        if (cnfg_ControloHash != 1)
                        {
                            //Pára de Lançar Linhas!
                            MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                            LockServer.Close();
                            LockServer.Dispose();
                            dbconnec.Close();
                            dbconnec.Dispose();
                            n_cmdW.Dispose();
                            n_constrW.Close();
                            n_constrW.Dispose();
                            n_cmdWL.Dispose();
                            dbCmdW1.Dispose();
                            dbcomand.Dispose();
                            // This return comes before the synchronous reset and the rename, so
                            // the SQLite file keeps its working name. Closing n_constrW also ends
                            // the session that created the ## table.
                            return "exp_Não pode importar porque os tipos de movimentos de recibos não estão configurados para assinatura digital AT";                            
                        }
                    }
                    // The ControloHash written to Config is the value just checked. A Config row
                    // with a non-blank TipoRec therefore always stores 1, and a row with a blank
                    // TipoRec stores 0.
                    n_cmdWL.Parameters.Add("@TipoRec", DbType.String).Value = cnfg_TipoRec;
                    n_cmdWL.Parameters.Add("@UltNumeroRec", DbType.String).Value = drsql_config["UltNumeroRec"];
                    n_cmdWL.Parameters.Add("@UltHashRec", DbType.String).Value = drsql_config["UltHashRec"];
                    n_cmdWL.Parameters.Add("@UltDataRec", DbType.String).Value = drsql_config["UltDataRec"];
                    n_cmdWL.Parameters.Add("@ControloHash", DbType.Int16).Value = cnfg_ControloHash;
                    cnfg_TipoRec1 = drsql_config["TipoRec1"].ToString();
                    int cnfg_ControloHash1 = 0;
                    // This check is the same as the one for TipoRec and applies to the second
                    // receipt type. A blank TipoRec1 likewise stores ControloHash1 as 0.
                    if (cnfg_TipoRec1.Trim().Length > 0)
                    {
                        // This lookup runs only when TipoRec passed its own check or was blank. A
                        // failure here returns the same message as a failure for TipoRec.
                        n_constrWD.Open();
                        cnfg_ControloHash1 = MainMod.drint(MainMod.GetFieldValue(n_constrWD, string.Format("Select ControloHash from TabTipoMov Where Codigo='{0}'", cnfg_TipoRec1.Replace("'", "''"))));
                        n_constrWD.Close();
                        if (cnfg_ControloHash1 != 1)
                        {
                            //Pára de Lançar Linhas!
                            MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                            LockServer.Close();
                            LockServer.Dispose();
                            dbconnec.Close();
                            dbconnec.Dispose();
                            n_cmdW.Dispose();
                            n_constrW.Close();
                            n_constrW.Dispose();
                            n_cmdWL.Dispose();
                            dbCmdW1.Dispose();
                            dbcomand.Dispose();
                            return "exp_Não pode importar porque os tipos de movimentos de recibos não estão configurados para assinatura digital AT";                            
                        }
                    }
                    n_cmdWL.Parameters.Add("@TipoRec1", DbType.String).Value = cnfg_TipoRec1;
                    n_cmdWL.Parameters.Add("@UltNumeroRec1", DbType.String).Value = drsql_config["UltNumeroRec1"];
                    n_cmdWL.Parameters.Add("@UltHashRec1", DbType.String).Value = drsql_config["UltHashRec1"];
                    n_cmdWL.Parameters.Add("@UltDataRec1", DbType.String).Value = drsql_config["UltDataRec1"];
                    n_cmdWL.Parameters.Add("@ControloHash1", DbType.Int16).Value = cnfg_ControloHash1;
                    n_cmdWL.Parameters.Add("@MovimentaClientesBloqueados", DbType.String).Value = drsql_config["MovimentaClientesBloqueados"];
                    //Empresa Cabecalho
                    n_cmdWL.Parameters.Add("@EmpresaCab1", DbType.String).Value = drsql_config["Cabecalho1"];
                    n_cmdWL.Parameters.Add("@EmpresaCab2", DbType.String).Value = drsql_config["Cabecalho2"];
                    n_cmdWL.Parameters.Add("@EmpresaCab3", DbType.String).Value = drsql_config["Cabecalho3"];
                    n_cmdWL.Parameters.Add("@EmpresaCab4", DbType.String).Value = drsql_config["Cabecalho4"];
                    n_cmdWL.Parameters.Add("@EmpresaCab5", DbType.String).Value = drsql_config["Cabecalho5"];
                    n_cmdWL.Parameters.Add("@EmpresaCab6", DbType.String).Value = drsql_config["Cabecalho6"];
                    n_cmdWL.Parameters.Add("@EmpresaCab7", DbType.String).Value = drsql_config["Cabecalho7"];
                    //Permissões Arquivo Clientes
                    n_cmdWL.Parameters.Add("@EliminaRecibos", DbType.String).Value = drsql_config["PermiteEliminarRecibos"];
                    n_cmdWL.Parameters.Add("@AlteraNumerosRecibos", DbType.String).Value = drsql_config["AlterarNumeroRecibo"];
                    //Última importação!
                    n_cmdWL.Parameters.Add("@UltimaImportacao", DbType.String).Value = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // UltimaExportacao is set back to empty text on every import.
                    n_cmdWL.Parameters.Add("@UltimaExportacao", DbType.String).Value = "";
                    n_cmdWL.Parameters.Add("@Comando", DbType.String).Value = vcategcommand;
                    n_cmdWL.Parameters.Add("@VerExistenciasInv", DbType.Int16).Value = drsql_config["VerExistenciasInventario"];
                    n_cmdWL.Parameters.Add("@ContribuinteEmpresa", DbType.String).Value = cnfg_contrib;
                    n_cmdWL.Parameters.Add("@QRCode_AnoIniValidaSeries", DbType.String).Value = cnfg_QRCode_AnoIniValidaSeries;
                    n_cmdWL.Parameters.Add("@QRCode_AnoIniQRCode", DbType.String).Value = cnfg_QRCode_AnoIniQRCode;

                    // Product prices are rounded with these shared MainMod fields, so the Config
                    // table must be copied before Produtos. When the salesperson has no PDA_Config
                    // row, they keep whatever value they held before this call.
                    MainMod.Config_DecimaisPreco = MainMod.drint(drsql_config["DecimaisPreco"]);
                    MainMod.Config_DecimaisQuantidade = MainMod.drint(drsql_config["DecimaisQuantidade"]);
                    MainMod.Config_DecimaisGeral = MainMod.drint(drsql_config["DecimaisGeral"]);

                    // The MainMod decimal counts are set before this insert runs. Even when the
                    // insert throws, this row's counts stay in effect for the Produtos prices.
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    // A failing Config row stops this table only. The copy goes on with Clientes,
                    // and the message stays in vRes.
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Configurações\n{0}", pException.Message);
                    break;
                }
            }
            // The Config reader is closed before n_cmdW is reused for the Clientes query on the
            // same connection.
            drsql_config.Close();
            n_linhas1 = 0L;


            // This is an inner join, so a PDA_Clientes code with no matching Clientes row is not
            // exported.
            StringBuilder sb_Clientes = new StringBuilder();
            sb_Clientes.Append("Select Clientes.Distrito, Clientes.Rua, Clientes.Policia, Clientes.Impostos, Clientes.CodPost,Clientes.Local,Clientes.Pais, Clientes.TipoRetencao,");
            sb_Clientes.Append(" Clientes.MotivoRetencao,Clientes.ClienteIRS,Clientes.SujeitoPassivo, DocVencRecebeAviso, DocVencDiasControlo, ");
            sb_Clientes.Append(" PDA_Clientes.* from PDA_Clientes ");
            sb_Clientes.Append(" Inner Join Clientes on PDA_Clientes.Codigo=Clientes.Codigo ");
            sb_Clientes.Append(" where PDA_Clientes.vendedor=@vendedor order by PDA_Clientes.Codigo");
            n_cmdW.CommandText = sb_Clientes.ToString();
            // The command still carries @vendedor from the Config query, so its parameters are
            // cleared before @vendedor is added again.
            n_cmdW.Parameters.Clear();
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Connection = dbconnec;
            // Clientes is emptied before its reader opens. If the server query then fails, the
            // file is left with no clients and the outer catch records the error.
            n_cmdWL.CommandText = "Delete from Clientes";
            n_cmdWL.ExecuteNonQuery();
            n_cmdWL.Parameters.Clear();
            // Parameters are declared once, and only their values change per row. Every parameter
            // must therefore be set on each row, or the previous client's value would be written
            // again.
            n_cmdWL.Parameters.Add("@Codigo", DbType.String);
            n_cmdWL.Parameters.Add("@Descricao", DbType.String);
            n_cmdWL.Parameters.Add("@Deferencia", DbType.String);
            n_cmdWL.Parameters.Add("@Morada", DbType.String);
            n_cmdWL.Parameters.Add("@Localidade", DbType.String);
            n_cmdWL.Parameters.Add("@CodigoPostal", DbType.String);
            n_cmdWL.Parameters.Add("@Grupo", DbType.String);
            n_cmdWL.Parameters.Add("@Familia", DbType.String);
            n_cmdWL.Parameters.Add("@SubFamilia", DbType.String);
            n_cmdWL.Parameters.Add("@Contribuinte", DbType.String);
            n_cmdWL.Parameters.Add("@Situacao", DbType.String);
            n_cmdWL.Parameters.Add("@Telefone", DbType.String);
            n_cmdWL.Parameters.Add("@Telemovel", DbType.String);
            n_cmdWL.Parameters.Add("@Fax", DbType.String);
            n_cmdWL.Parameters.Add("@Email", DbType.String);
            // The money and discount columns are bound as Currency. Their values are copied as
            // they come from the reader, without the rounding applied to product prices.
            n_cmdWL.Parameters.Add("@LimiteCredito", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto1", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto2", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto3", DbType.Currency);
            n_cmdWL.Parameters.Add("@Precario", DbType.String);
            n_cmdWL.Parameters.Add("@Saldo", DbType.Currency);
            n_cmdWL.Parameters.Add("@DecValor", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecDesc", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecIva", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecMerLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecDescLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecIvaLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecMerGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecDescGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecIvaGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@DecTotalGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreValor", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreDesc", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreIva", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreMerLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreDescLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreIvaLin", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreMerGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreDescGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreIvaGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@ArreTotalGeral", DbType.Int16);
            n_cmdWL.Parameters.Add("@FormulaIVA", DbType.Int16);
            n_cmdWL.Parameters.Add("@CodPost", DbType.String);
            n_cmdWL.Parameters.Add("@Local", DbType.String);
            n_cmdWL.Parameters.Add("@Pais", DbType.String);
            n_cmdWL.Parameters.Add("@TipoRetencao", DbType.String);
            n_cmdWL.Parameters.Add("@MotivoRetencao", DbType.String);
            n_cmdWL.Parameters.Add("@ClienteIRS", DbType.Int16);
            n_cmdWL.Parameters.Add("@SujeitoPassivo", DbType.Int16);
            n_cmdWL.Parameters.Add("@Impostos", DbType.String);
            n_cmdWL.Parameters.Add("@Distrito", DbType.String);
            n_cmdWL.Parameters.Add("@Rua", DbType.String);
            n_cmdWL.Parameters.Add("@Policia", DbType.String);
            n_cmdWL.Parameters.Add("@DocVencRecebeAviso", DbType.Int16);
            n_cmdWL.Parameters.Add("@DocVencDiasControlo", DbType.Int16);
            // The reader runs on n_constrW with the @vendedor value just added. Rows arrive
            // ordered by client code, and they are inserted in that order.
            SqlDataReader drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                // Codigo is read before the try so that the error message can name the client
                // whose insert failed.
                string codigo = drsql_Cli["codigo"].ToString();
                string descricao = drsql_Cli["descricao"].ToString();
                try
                {
                    // The INSERT text is the same on every row. Rebuilding and reassigning it
                    // leaves the parameter collection alone, so the values set below are the ones
                    // sent.
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into Clientes (Codigo,Descricao,Deferencia,Morada,Localidade,CodigoPostal,Grupo,Familia,SubFamilia,");
                    sqlInsert.Append("Contribuinte,Situacao,Telefone,Telemovel,Fax,Email,");
                    sqlInsert.Append("LimiteCredito,Desconto1,Desconto2,Desconto3,Precario,Saldo, ");
                    sqlInsert.Append("DecValor, DecDesc, DecIva, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                    sqlInsert.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, ArreValor, ArreDesc, ArreIva, ");
                    sqlInsert.Append("ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ");
                    sqlInsert.Append("ArreTotalGeral, FormulaIVA,Local,Pais,TipoRetencao,MotivoRetencao,ClienteIRS,SujeitoPassivo,CodPost,Impostos,Distrito,Rua,Policia, DocVencRecebeAviso, DocVencDiasControlo)");
                    sqlInsert.Append("Values (@Codigo,@Descricao,@Deferencia,@Morada,@Localidade,@CodigoPostal,@Grupo,@Familia,@SubFamilia,");
                    sqlInsert.Append("@Contribuinte,@Situacao,@Telefone,@Telemovel,@Fax,@Email,");
                    sqlInsert.Append("@LimiteCredito,@Desconto1,@Desconto2,@Desconto3,@Precario,@Saldo, ");
                    sqlInsert.Append("@DecValor, @DecDesc, @DecIva, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                    sqlInsert.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @ArreValor, @ArreDesc, @ArreIva, ");
                    sqlInsert.Append("@ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, ");
                    sqlInsert.Append("@ArreTotalGeral, @FormulaIVA,@Local,@Pais,@TipoRetencao,@MotivoRetencao,@ClienteIRS,@SujeitoPassivo, @CodPost,@Impostos,@Distrito,@Rua,@Policia, @DocVencRecebeAviso, @DocVencDiasControlo)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters["@Codigo"].Value = codigo;
                    n_cmdWL.Parameters["@Descricao"].Value = descricao;
                    // Each remaining value is assigned as the reader returns it. DBNull becomes
                    // NULL, and every value keeps its server type until SQLite stores it.
                    n_cmdWL.Parameters["@Deferencia"].Value = drsql_Cli["Deferencia"];
                    n_cmdWL.Parameters["@Morada"].Value = drsql_Cli["Morada"];
                    n_cmdWL.Parameters["@Localidade"].Value = drsql_Cli["Localidade"];
                    n_cmdWL.Parameters["@CodigoPostal"].Value = drsql_Cli["CodigoPostal"];
                    n_cmdWL.Parameters["@Grupo"].Value = drsql_Cli["Grupo"];
                    n_cmdWL.Parameters["@Familia"].Value = drsql_Cli["Familia"];
                    n_cmdWL.Parameters["@SubFamilia"].Value = drsql_Cli["SubFamilia"];
                    n_cmdWL.Parameters["@Contribuinte"].Value = drsql_Cli["Contribuinte"];
                    n_cmdWL.Parameters["@Situacao"].Value = drsql_Cli["Situacao"];
                    n_cmdWL.Parameters["@Telefone"].Value = drsql_Cli["Telefone"];
                    n_cmdWL.Parameters["@Telemovel"].Value = drsql_Cli["Telemovel"];
                    n_cmdWL.Parameters["@Fax"].Value = drsql_Cli["Fax"];
                    n_cmdWL.Parameters["@Email"].Value = drsql_Cli["Email"];
                    n_cmdWL.Parameters["@LimiteCredito"].Value = drsql_Cli["LimiteCredito"];
                    n_cmdWL.Parameters["@Desconto1"].Value = drsql_Cli["Desconto1"];
                    n_cmdWL.Parameters["@Desconto2"].Value = drsql_Cli["Desconto2"];
                    n_cmdWL.Parameters["@Desconto3"].Value = drsql_Cli["Desconto3"];
                    n_cmdWL.Parameters["@Precario"].Value = drsql_Cli["Precario"];
                    n_cmdWL.Parameters["@Saldo"].Value = drsql_Cli["Saldo"];
                    n_cmdWL.Parameters["@DecValor"].Value = drsql_Cli["DecValor"];
                    n_cmdWL.Parameters["@DecDesc"].Value = drsql_Cli["DecDesc"];
                    n_cmdWL.Parameters["@DecIva"].Value = drsql_Cli["DecIva"];
                    n_cmdWL.Parameters["@DecMerLin"].Value = drsql_Cli["DecMerLin"];
                    n_cmdWL.Parameters["@DecDescLin"].Value = drsql_Cli["DecDescLin"];
                    n_cmdWL.Parameters["@DecIvaLin"].Value = drsql_Cli["DecIvaLin"];
                    n_cmdWL.Parameters["@DecMerGeral"].Value = drsql_Cli["DecMerGeral"];
                    n_cmdWL.Parameters["@DecDescGeral"].Value = drsql_Cli["DecDescGeral"];
                    n_cmdWL.Parameters["@DecIvaGeral"].Value = drsql_Cli["DecIvaGeral"];
                    n_cmdWL.Parameters["@DecTotalGeral"].Value = drsql_Cli["DecTotalGeral"];
                    n_cmdWL.Parameters["@ArreValor"].Value = drsql_Cli["ArreValor"];
                    n_cmdWL.Parameters["@ArreDesc"].Value = drsql_Cli["ArreDesc"];
                    n_cmdWL.Parameters["@ArreIva"].Value = drsql_Cli["ArreIva"];
                    n_cmdWL.Parameters["@ArreMerLin"].Value = drsql_Cli["ArreMerLin"];
                    n_cmdWL.Parameters["@ArreDescLin"].Value = drsql_Cli["ArreDescLin"];
                    n_cmdWL.Parameters["@ArreIvaLin"].Value = drsql_Cli["ArreIvaLin"];
                    n_cmdWL.Parameters["@ArreMerGeral"].Value = drsql_Cli["ArreMerGeral"];
                    n_cmdWL.Parameters["@ArreDescGeral"].Value = drsql_Cli["ArreDescGeral"];
                    n_cmdWL.Parameters["@ArreIvaGeral"].Value = drsql_Cli["ArreIvaGeral"];
                    n_cmdWL.Parameters["@ArreTotalGeral"].Value = drsql_Cli["ArreTotalGeral"];
                    n_cmdWL.Parameters["@FormulaIVA"].Value = drsql_Cli["FormulaIVA"];
                    n_cmdWL.Parameters["@Local"].Value = drsql_Cli["Local"];
                    n_cmdWL.Parameters["@Pais"].Value = drsql_Cli["Pais"];
                    n_cmdWL.Parameters["@TipoRetencao"].Value = drsql_Cli["TipoRetencao"];
                    n_cmdWL.Parameters["@MotivoRetencao"].Value = drsql_Cli["MotivoRetencao"];
                    n_cmdWL.Parameters["@ClienteIRS"].Value = drsql_Cli["ClienteIRS"];
                    n_cmdWL.Parameters["@SujeitoPassivo"].Value = drsql_Cli["SujeitoPassivo"];
                    n_cmdWL.Parameters["@CodPost"].Value = drsql_Cli["CodPost"];
                    n_cmdWL.Parameters["@Impostos"].Value = drsql_Cli["Impostos"];
                    n_cmdWL.Parameters["@Distrito"].Value = drsql_Cli["Distrito"];
                    n_cmdWL.Parameters["@Rua"].Value = drsql_Cli["Rua"];
                    n_cmdWL.Parameters["@Policia"].Value = drsql_Cli["Policia"];

                    n_cmdWL.Parameters["@DocVencRecebeAviso"].Value = drsql_Cli["DocVencRecebeAviso"];
                    n_cmdWL.Parameters["@DocVencDiasControlo"].Value = drsql_Cli["DocVencDiasControlo"];

                    // Each client is its own INSERT with no explicit transaction, so every row is
                    // committed on its own.
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    // The break ends the Clientes copy at the failing client. The clients inserted
                    // before it stay in the table, and the copy goes on with Produtos.
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Clientes({0})\n{1}", codigo, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();
            n_linhas1 = 0L;

            // A fresh SqlCommand has no parameters, so @vendedor is added below without clearing.
            // The connection is assigned after the text has been set.
            n_cmdW = new SqlCommand();

            //Produtos
            StringBuilder sb_Produtos = new StringBuilder();
            sb_Produtos.Append("Select Produtos.IvaTabVenda, Produtos.OutUnidades, Produtos.IvaTabCompra, Produtos.IvaTaxaCompra, Produtos.Servico,Produtos.TaxaIRS,PDA_Produtos.*, Produtos.Template, Produtos.TemplateDescricao ");
            sb_Produtos.Append(" from PDA_Produtos ");
            sb_Produtos.Append("Inner Join Produtos on PDA_Produtos.Codigo=Produtos.Codigo ");
            // Products flagged with Referencia '1' or Servico '1' are left out. A null in either
            // column counts as not flagged.
            sb_Produtos.Append(" where PDA_Produtos.vendedor=@vendedor and isnull(Produtos.Referencia,'0')<>'1' and isnull(Produtos.Servico,'')<>'1' ");
            sb_Produtos.Append(" order by PDA_Produtos.Codigo");
            n_cmdW.CommandText = sb_Produtos.ToString();
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from Produtos";
            n_cmdWL.ExecuteNonQuery();
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Codigo", DbType.String);
            n_cmdWL.Parameters.Add("@Descricao", DbType.String);
            n_cmdWL.Parameters.Add("@Situacao", DbType.String);
            n_cmdWL.Parameters.Add("@Unidade", DbType.String);
            n_cmdWL.Parameters.Add("@IvaIncluido", DbType.String);
            n_cmdWL.Parameters.Add("@Grupo", DbType.String);
            n_cmdWL.Parameters.Add("@Familia", DbType.String);
            n_cmdWL.Parameters.Add("@SubFamilia", DbType.String);
            n_cmdWL.Parameters.Add("@Servico", DbType.String);
            n_cmdWL.Parameters.Add("@TaxaIRS", DbType.Currency);
            n_cmdWL.Parameters.Add("@TabIva", DbType.String);
            n_cmdWL.Parameters.Add("@TaxaIva", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda1", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda2", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda3", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda4", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda5", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda6", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoVenda7", DbType.Currency);
            n_cmdWL.Parameters.Add("@UltPrecoCusto", DbType.Currency);
            n_cmdWL.Parameters.Add("@UltPrecoCompra", DbType.Currency);
            n_cmdWL.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto1", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto2", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto3", DbType.Currency);
            n_cmdWL.Parameters.Add("@Lote", DbType.String);
            n_cmdWL.Parameters.Add("@Existencia", DbType.Currency);
            n_cmdWL.Parameters.Add("@QtyConverteEtiquetas", DbType.Currency);
            n_cmdWL.Parameters.Add("@ValorImposto", DbType.Currency);
            n_cmdWL.Parameters.Add("@IvaTabCompra", DbType.String);
            n_cmdWL.Parameters.Add("@IvaTaxaCompra", DbType.Currency);
            n_cmdWL.Parameters.Add("@OutUnidades", DbType.String);
            n_cmdWL.Parameters.Add("@ParaCriar", DbType.Int16);
            n_cmdWL.Parameters.Add("@Template", DbType.Int16);
            n_cmdWL.Parameters.Add("@TemplateDescricao", DbType.String);
            // drsql_Cli is the reader variable for this and for every later per-row table. Each
            // reader is closed before the next ExecuteReader runs on n_constrW.
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string codigo = drsql_Cli["codigo"].ToString();
                string descricao = drsql_Cli["descricao"].ToString();
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into Produtos (Codigo,Descricao,Situacao,Unidade,IvaIncluido,TabIva, TaxaIva,Grupo,Familia,Subfamilia,");
                    sqlInsert.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7,Desconto1,Desconto2,Desconto3,");
                    sqlInsert.Append("Lote,Existencia,QtyConverteEtiquetas,UltPrecoCusto,UltPrecoCompra,PrecoMedioCusto,ValorImposto, Servico, TaxaIRS, IvaTabCompra, IvaTaxaCompra, OutUnidades, ParaCriar, Template, TemplateDescricao)");
                    sqlInsert.Append(" Values (");
                    sqlInsert.Append("@Codigo,@Descricao,@Situacao,@Unidade,@IvaIncluido,@TabIva, @TaxaIva,@Grupo,@Familia,@Subfamilia,@PrecoVenda1,");
                    sqlInsert.Append("@PrecoVenda2,@PrecoVenda3,@PrecoVenda4,@PrecoVenda5,@PrecoVenda6,@PrecoVenda7,@Desconto1,@Desconto2,@Desconto3,");
                    sqlInsert.Append("@Lote,@Existencia,@QtyConverteEtiquetas,@UltPrecoCusto,@UltPrecoCompra,@PrecoMedioCusto,@ValorImposto, @Servico, @TaxaIRS, @IvaTabCompra, @IvaTaxaCompra, @OutUnidades, @ParaCriar, @Template, @TemplateDescricao)");
                    // The seven sale prices are converted with drdecimal because they are passed
                    // to ArredondaVal as decimals. TaxaIva itself is written from the raw reader
                    // value further down, not from this variable.
                    decimal taxaIva = MainMod.drdecimal(drsql_Cli["TaxaIva"]);
                    decimal precoVenda1 = MainMod.drdecimal(drsql_Cli["PrecoVenda1"]);
                    decimal precoVenda2 = MainMod.drdecimal(drsql_Cli["PrecoVenda2"]);
                    decimal precoVenda3 = MainMod.drdecimal(drsql_Cli["PrecoVenda3"]);
                    decimal precoVenda4 = MainMod.drdecimal(drsql_Cli["PrecoVenda4"]);
                    decimal precoVenda5 = MainMod.drdecimal(drsql_Cli["PrecoVenda5"]);
                    decimal precoVenda6 = MainMod.drdecimal(drsql_Cli["PrecoVenda6"]);
                    decimal precoVenda7 = MainMod.drdecimal(drsql_Cli["PrecoVenda7"]);
                    string ivaIncluido = drsql_Cli["IvaIncluido"].ToString();
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters["@Codigo"].Value = codigo;
                    n_cmdWL.Parameters["@Descricao"].Value = descricao;
                    n_cmdWL.Parameters["@Situacao"].Value = drsql_Cli["Situacao"];
                    n_cmdWL.Parameters["@Unidade"].Value = drsql_Cli["Unidade"];
                    n_cmdWL.Parameters["@IvaIncluido"].Value = drsql_Cli["IvaIncluido"];
                    n_cmdWL.Parameters["@Grupo"].Value = drsql_Cli["Grupo"];
                    n_cmdWL.Parameters["@Familia"].Value = drsql_Cli["Familia"];
                    n_cmdWL.Parameters["@SubFamilia"].Value = drsql_Cli["SubFamilia"];
                    // Produtos.IvaTabVenda, the sale VAT table, is stored as TabIva. The purchase
                    // VAT table and rate go to IvaTabCompra and IvaTaxaCompra.
                    n_cmdWL.Parameters["@TabIva"].Value = drsql_Cli["IvaTabVenda"];
                    n_cmdWL.Parameters["@TaxaIva"].Value = drsql_Cli["TaxaIva"];
                    // Prices are rounded with the decimals taken from the Config row above.
                    // TaxaIva and the three cost prices are not rounded this way.
                    n_cmdWL.Parameters["@PrecoVenda1"].Value = MainMod.ArredondaVal(precoVenda1, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda2"].Value = MainMod.ArredondaVal(precoVenda2, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda3"].Value = MainMod.ArredondaVal(precoVenda3, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda4"].Value = MainMod.ArredondaVal(precoVenda4, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda5"].Value = MainMod.ArredondaVal(precoVenda5, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda6"].Value = MainMod.ArredondaVal(precoVenda6, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@PrecoVenda7"].Value = MainMod.ArredondaVal(precoVenda7, MainMod.Config_DecimaisPreco, 1);
                    n_cmdWL.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(drsql_Cli["UltPrecoCusto"]);
                    n_cmdWL.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(drsql_Cli["UltPrecoCompra"]);
                    n_cmdWL.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(drsql_Cli["PrecoMedioCusto"]);
                    n_cmdWL.Parameters["@Desconto1"].Value = drsql_Cli["Desconto1"];
                    n_cmdWL.Parameters["@Desconto2"].Value = drsql_Cli["Desconto2"];
                    n_cmdWL.Parameters["@Desconto3"].Value = drsql_Cli["Desconto3"];
                    n_cmdWL.Parameters["@Lote"].Value = drsql_Cli["Lote"];
                    // Existencia comes from PDA_Produtos, because the select names no stock column
                    // from Produtos. Stock per warehouse is copied to ArmazensExistencia further
                    // down.
                    n_cmdWL.Parameters["@Existencia"].Value = drsql_Cli["Existencia"];
                    n_cmdWL.Parameters["@QtyConverteEtiquetas"].Value = drsql_Cli["QtyConverteEtiquetas"];
                    n_cmdWL.Parameters["@ValorImposto"].Value = drsql_Cli["ValorImposto"];
                    // Every imported product starts with ParaCriar 0.
                    n_cmdWL.Parameters["@ParaCriar"].Value = 0;
                    n_cmdWL.Parameters["@Servico"].Value = drsql_Cli["Servico"];
                    n_cmdWL.Parameters["@TaxaIRS"].Value = drsql_Cli["TaxaIRS"];
                    n_cmdWL.Parameters["@IvaTabCompra"].Value = drsql_Cli["IvaTabCompra"];
                    n_cmdWL.Parameters["@IvaTaxaCompra"].Value = drsql_Cli["IvaTaxaCompra"];
                    n_cmdWL.Parameters["@OutUnidades"].Value = drsql_Cli["OutUnidades"];
                    n_cmdWL.Parameters["@Template"].Value = drsql_Cli["Template"];
                    n_cmdWL.Parameters["@TemplateDescricao"].Value = drsql_Cli["TemplateDescricao"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    // The break stops the Produtos copy at the failing code. The OutUnidades pass
                    // below still runs, over the products that were inserted before the failure.
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Produtos({0})\n{1}", codigo, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();


            // For products with OutUnidades '1', the alternate unit code and quantity come from
            // the most recent movproduto row for that code, which is the one with the highest
            // NumRegisto. When there is no such movement, or its unit code is blank, the product's
            // unit columns are left unchanged. Fill reads every code before the loop, so the same
            // SQLite command can then be reused for the updates.
            SQLiteCommand UpdateOUProdutos = new SQLiteCommand();
            UpdateOUProdutos.Connection = dbconnec;
            // The codes are read back from the SQLite Produtos table just filled. Only imported
            // products flagged '1' there are looked up on the server.
            UpdateOUProdutos.CommandText = "Select Codigo from Produtos where OutUnidades='1' ";
            SQLiteDataAdapter daOUProduto = new SQLiteDataAdapter(UpdateOUProdutos);
            DataTable tbProdutosOU = new DataTable();
            // Fill finds dbconnec already open and leaves it open. Afterwards every code is held
            // in the DataTable, and the command is free for the updates.
            daOUProduto.Fill(tbProdutosOU);
            foreach (DataRow rProdutosOU in tbProdutosOU.Rows)
            {
                string outunicod = "";
                decimal outuniquant = 0;

                // Each product gets a new SqlCommand on n_constrW. The Produtos reader was closed
                // above, so no other reader is open on that connection.
                SqlCommand OU = new SqlCommand();
                OU.Connection = n_constrW;
                OU.Parameters.Clear();
                // top 1 with order by NumRegisto desc keeps only the newest movement. For a code
                // with movements numbered 10 and 42, the unit code and quantity come from row 42.
                OU.CommandText = "select top 1 OutUniCod, OutUniQuant from movproduto With (NoLock) where codigo=@codigo  order by NumRegisto desc";
                // This parameter is sized 15, so a longer product code is truncated before the
                // lookup.
                OU.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = rProdutosOU["Codigo"];

                SqlDataReader ou_dr = OU.ExecuteReader();
                if (ou_dr.Read())
                {
                    outunicod = ou_dr["OutUniCod"].ToString();
                    outuniquant = MainMod.drdecimal(ou_dr["OutUniQuant"]);
                }
                ou_dr.Close();

                if (outunicod.Trim().Length > 0)
                {
                    UpdateOUProdutos.Parameters.Clear();
                    UpdateOUProdutos.CommandText = "Update Produtos set OutUniCod=@outunicod, OutUniQuant=@outuniquant where Codigo=@codigo ";
                    UpdateOUProdutos.Parameters.Add("@codigo", DbType.String).Value = rProdutosOU["Codigo"];
                    UpdateOUProdutos.Parameters.Add("@outunicod", DbType.String).Value = outunicod;
                    // outuniquant is bound as Double, so the decimal read through drdecimal
                    // reaches SQLite as a floating-point value.
                    UpdateOUProdutos.Parameters.Add("@outuniquant", DbType.Double).Value = outuniquant;
                    UpdateOUProdutos.ExecuteNonQuery();
                }

            }
            daOUProduto.Dispose();
            UpdateOUProdutos.Dispose();

            n_linhas1 = 0L;



            //Armazens
            n_cmdW = new SqlCommand();
            // Stock rows come ordered by warehouse and product, one SQLite row per server row. The
            // lot, location and dates are kept alongside each quantity.
            n_cmdW.CommandText = "Select * from PDA_ArmazensExistencia where vendedor=@vendedor order by Armazem,Produto";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from ArmazensExistencia";
            n_cmdWL.ExecuteNonQuery();
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string produto = drsql_Cli["produto"].ToString();
                string armazem = drsql_Cli["Armazem"].ToString();
                try
                {
                    // Unlike Clientes, this table rebuilds its parameter list on every row, so
                    // each insert carries only the values set for that row.
                    n_cmdWL.Parameters.Clear();
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into ArmazensExistencia (Produto,Armazem,Existencia,lote,localizacao,datafabrico,datavalidade)"); ;
                    sqlInsert.Append(" Values (@Produto,@Armazem,@Existencia,@lote,@localizacao,@datafabrico,@datavalidade)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters.Add("@Produto", DbType.String).Value = produto;
                    n_cmdWL.Parameters.Add("@Armazem", DbType.String).Value = armazem;
                    n_cmdWL.Parameters.Add("@Lote", DbType.String).Value = drsql_Cli["lote"];
                    n_cmdWL.Parameters.Add("@Localizacao", DbType.String).Value = drsql_Cli["localizacao"];
                    n_cmdWL.Parameters.Add("@DataFabrico", DbType.String).Value = drsql_Cli["datafabrico"];
                    n_cmdWL.Parameters.Add("@DataValidade", DbType.String).Value = drsql_Cli["datavalidade"];
                    n_cmdWL.Parameters.Add("@Existencia", DbType.Currency).Value = drsql_Cli["Existencia"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Armazens({0})\n{1}", produto, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();
            n_linhas1 = 0L;




            //Mov Clientes
            n_cmdW = new SqlCommand();
            // Client movements come ordered by client and date. The NumDocAT, QRCode and ATCUD
            // values are copied with each document.
            n_cmdW.CommandText = "Select * from PDA_MovCliente where vendedor=@vendedor order by cliente,data";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from MovCliente";
            n_cmdWL.ExecuteNonQuery();
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Cliente", DbType.String);
            n_cmdWL.Parameters.Add("@Data", DbType.String);
            n_cmdWL.Parameters.Add("@DataVenc", DbType.String);
            n_cmdWL.Parameters.Add("@Tipo", DbType.String);
            n_cmdWL.Parameters.Add("@Numero", DbType.String);
            n_cmdWL.Parameters.Add("@Afecta", DbType.String);
            n_cmdWL.Parameters.Add("@TotalDoc", DbType.Currency);
            n_cmdWL.Parameters.Add("@SaldoDoc", DbType.Currency);
            n_cmdWL.Parameters.Add("@NumDocAT", DbType.String);
            n_cmdWL.Parameters.Add("@QRCode", DbType.String);
            n_cmdWL.Parameters.Add("@ATCUD", DbType.String);
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string cliente = drsql_Cli["Cliente"].ToString();
                // data is read through ToString. When the column holds a date, the text is
                // formatted with this machine's current culture settings rather than a fixed
                // pattern.
                string data = drsql_Cli["data"].ToString();
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into MovCliente (Cliente,Data,DataVenc,Tipo,Numero,Afecta,TotalDoc,SaldoDoc, NumDocAT, QRCode, ATCUD)");
                    sqlInsert.Append(" Values (@Cliente,@Data,@DataVenc,@Tipo,@Numero,@Afecta,@TotalDoc,@SaldoDoc, @NumDocAT, @QRCode, @ATCUD)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters["@Cliente"].Value = cliente;
                    n_cmdWL.Parameters["@Data"].Value = data;
                    n_cmdWL.Parameters["@DataVenc"].Value = drsql_Cli["datavenc"];
                    n_cmdWL.Parameters["@Tipo"].Value = drsql_Cli["tipo"];
                    n_cmdWL.Parameters["@Numero"].Value = drsql_Cli["numero"];
                    n_cmdWL.Parameters["@Afecta"].Value = drsql_Cli["afecta"];
                    n_cmdWL.Parameters["@TotalDoc"].Value = drsql_Cli["totaldoc"];
                    n_cmdWL.Parameters["@SaldoDoc"].Value = drsql_Cli["saldodoc"];
                    n_cmdWL.Parameters["@NumDocAT"].Value = drsql_Cli["NumDocAT"];
                    n_cmdWL.Parameters["@QRCode"].Value = drsql_Cli["QRCode"];
                    n_cmdWL.Parameters["@ATCUD"].Value = drsql_Cli["ATCUD"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Movimentos Clientes({0})\n{1}", cliente, pException.Message); ;
                    break;
                }
            }
            drsql_Cli.Close();
            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Product movements come ordered by client, product and date. The parameters are
            // declared once, after the reader has opened, and overwritten on each row.
            n_cmdW.CommandText = "Select * from PDA_MovProduto where vendedor=@vendedor order by cliente,produto,data";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from MovProduto";
            n_cmdWL.ExecuteNonQuery();
            drsql_Cli = n_cmdW.ExecuteReader();
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Cliente", DbType.String);
            n_cmdWL.Parameters.Add("@Produto", DbType.String);
            n_cmdWL.Parameters.Add("@Data", DbType.String);
            n_cmdWL.Parameters.Add("@Tipo", DbType.String);
            n_cmdWL.Parameters.Add("@Numero", DbType.String);
            n_cmdWL.Parameters.Add("@AfectaStk", DbType.String);
            n_cmdWL.Parameters.Add("@AfectaCli", DbType.String);
            n_cmdWL.Parameters.Add("@Quantidade", DbType.Currency);
            n_cmdWL.Parameters.Add("@Preco", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto1", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto2", DbType.Currency);
            n_cmdWL.Parameters.Add("@Desconto3", DbType.Currency);
            n_cmdWL.Parameters.Add("@Bonus", DbType.String);
            while (drsql_Cli.Read())
            {
                string cliente = drsql_Cli["Cliente"].ToString();
                string produto = drsql_Cli["produto"].ToString();
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into MovProduto (Cliente,Produto,Data,Tipo,Numero,AfectaStk,AfectaCli,Quantidade,Preco,Desconto1,Desconto2,Desconto3,Bonus)");
                    sqlInsert.Append(" Values (@Cliente,@Produto,@Data,@Tipo,@Numero,@AfectaStk,@AfectaCli,@Quantidade,@Preco,@Desconto1,@Desconto2,@Desconto3,@Bonus)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters["@Cliente"].Value = cliente;
                    n_cmdWL.Parameters["@Produto"].Value = produto;
                    // Unlike in MovCliente, Data here is passed as the raw reader value rather
                    // than through ToString.
                    n_cmdWL.Parameters["@Data"].Value = drsql_Cli["data"];
                    n_cmdWL.Parameters["@Tipo"].Value = drsql_Cli["tipo"];
                    n_cmdWL.Parameters["@Numero"].Value = drsql_Cli["numero"];
                    n_cmdWL.Parameters["@AfectaStk"].Value = drsql_Cli["afectastk"];
                    n_cmdWL.Parameters["@AfectaCli"].Value = drsql_Cli["afectacli"];
                    n_cmdWL.Parameters["@Quantidade"].Value = drsql_Cli["quantidade"];
                    n_cmdWL.Parameters["@Preco"].Value = drsql_Cli["preco"];
                    n_cmdWL.Parameters["@Desconto1"].Value = drsql_Cli["desconto1"];
                    n_cmdWL.Parameters["@Desconto2"].Value = drsql_Cli["desconto2"];
                    n_cmdWL.Parameters["@Desconto3"].Value = drsql_Cli["desconto3"];
                    n_cmdWL.Parameters["@Bonus"].Value = drsql_Cli["bonus"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro. Movimento Produtos({0},{1})\n{2}", cliente, produto, pException.Message); ;
                    break;
                }
            }
            drsql_Cli.Close();


            // The empty catch below swallows any exception that escapes the discount copy. The
            // import then goes on to Bonus with TabDescontos only partly filled.
            try
            {
                n_linhas1 = 0L;
                n_cmdWL.Dispose();
                n_cmdWL = new SQLiteCommand();
                n_cmdWL.Connection = dbconnec;
                n_cmdWL.CommandText = "Delete from TabDescontos";
                n_cmdWL.ExecuteNonQuery();
                int ultNumRegisto = 0;
                while (true)
                {
                    // n_linhas0 records whether the current page returned any row. It is set
                    // before the insert, so a page whose inserts fail still counts as non-empty,
                    // and the next page is still requested.
                    bool n_linhas0 = false;
                    // Each page uses a new SqlCommand with its own @vendedor parameter. The page
                    // start is written into the text by string.Format from an int rather than
                    // passed as a parameter.
                    n_cmdW = new SqlCommand();
                    // Discounts are read in pages of 1000 rows, keyed on numregisto. Each page
                    // asks for rows above the last numregisto read, so after a page ending at 1500
                    // the next one asks for numregisto>1500. The loop stops when a page returns
                    // nothing. Rows with numregisto 0 or below are never read, because the first
                    // page asks for numregisto>0.
                    n_cmdW.CommandText = string.Format("Select top 1000 * from PDA_TabDescontos where vendedor=@vendedor and numregisto>{0} order by numregisto ", ultNumRegisto);
                    n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
                    n_cmdW.Connection = n_constrW;
                    // Each page's reader is on n_constrW, so it is closed at the end of the page
                    // before the next page's query runs.
                    drsql_Cli = n_cmdW.ExecuteReader();
                    while (drsql_Cli.Read())
                    {
                        n_linhas0 = true;
                        // numregisto is taken before the insert. When an insert fails and the
                        // inner loop breaks, the next page starts just after the failed row, so
                        // only that row is lost and the rest of its page comes back in the next
                        // query.
                        ultNumRegisto = MainMod.drint(drsql_Cli["numregisto"]);
                        string cliente = drsql_Cli["Cliente"].ToString();
                        string produto = drsql_Cli["produto"].ToString();
                        try
                        {
                            // Unlike the other per-row tables, each discount row gets its own
                            // SQLiteCommand with fresh parameters, created, run and disposed
                            // inside the try.
                            SQLiteCommand cmd = new SQLiteCommand();
                            cmd.Connection = dbconnec;
                            StringBuilder sqlInsert = new StringBuilder();
                            sqlInsert.Append("Insert into TabDescontos (Cliente,Produto,Armazem,DataInicial,DataFinal,PrecoDesc,PrecoDigit,Desc1Digit,Desc2Digit,Desc3Digit,DescCli,DescPro,PrecoPro)");
                            sqlInsert.Append(" Values (@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@PrecoDesc,@PrecoDigit,@Desc1Digit,@Desc2Digit,@Desc3Digit,@DescCli,@DescPro,@PrecoPro)");
                            cmd.CommandText = sqlInsert.ToString();
                            cmd.Parameters.Add("@Cliente", DbType.String).Value = cliente;
                            cmd.Parameters.Add("@Produto", DbType.String).Value = produto;
                            // Warehouse, dates and the PrecoDesc, DescCli, DescPro and PrecoPro
                            // columns are bound as text. The three discount digits and PrecoDigit
                            // are bound as Currency, and all values are copied as they come.
                            cmd.Parameters.Add("@Armazem", DbType.String).Value = drsql_Cli["armazem"];
                            cmd.Parameters.Add("@DataInicial", DbType.String).Value = drsql_Cli["datainicial"];
                            cmd.Parameters.Add("@DataFinal", DbType.String).Value = drsql_Cli["datafinal"];
                            cmd.Parameters.Add("@PrecoDesc", DbType.String).Value = drsql_Cli["precodesc"];
                            cmd.Parameters.Add("@PrecoDigit", DbType.Currency).Value = drsql_Cli["precodigit"];
                            cmd.Parameters.Add("@Desc1Digit", DbType.Currency).Value = drsql_Cli["desc1digit"];
                            cmd.Parameters.Add("@Desc2Digit", DbType.Currency).Value = drsql_Cli["desc2digit"];
                            cmd.Parameters.Add("@Desc3Digit", DbType.Currency).Value = drsql_Cli["desc3digit"];
                            cmd.Parameters.Add("@DescCli", DbType.String).Value = drsql_Cli["desccli"];
                            cmd.Parameters.Add("@DescPro", DbType.String).Value = drsql_Cli["descPro"];
                            cmd.Parameters.Add("@PrecoPro", DbType.String).Value = drsql_Cli["precopro"];
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                            cmd = null;
                            sqlInsert = null;
                            n_linhas1 = n_linhas1 + 1L;
                        }
                        catch (Exception pException)
                        {
                            vRes = string.Format("exp_Ocorreu um erro.\nTabela de Descontos({0},{1})\n{2}", cliente, produto, pException.Message);
                            break;
                        }
                    }
                    drsql_Cli.Close();
                    drsql_Cli = null;
                    // An empty page ends the paging. For example, 2300 matching rows give pages of
                    // 1000, 1000 and 300, and the fourth query returns nothing and stops the loop.
                    if (!n_linhas0) break;
                }
            }
            catch
            {

            }




            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Bonus rules come ordered by client, product and date range. Each rule is copied with
            // its warehouse and its two formula columns as they are.
            n_cmdW.CommandText = "Select * from PDA_Bonus where vendedor=@vendedor order by cliente,produto,DataInicial,DataFinal";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from Bonus";
            n_cmdWL.ExecuteNonQuery();
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Codigo", DbType.String);
            n_cmdWL.Parameters.Add("@Cliente", DbType.String);
            n_cmdWL.Parameters.Add("@Produto", DbType.String);
            n_cmdWL.Parameters.Add("@Armazem", DbType.String);
            n_cmdWL.Parameters.Add("@DataInicial", DbType.String);
            n_cmdWL.Parameters.Add("@DataFinal", DbType.String);
            n_cmdWL.Parameters.Add("@FormulaAcumulativa", DbType.String);
            n_cmdWL.Parameters.Add("@FormulaPatamar", DbType.String);
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string cliente = drsql_Cli["Cliente"].ToString();
                string produto = drsql_Cli["produto"].ToString();
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into Bonus (Codigo,Cliente,Produto,Armazem,DataInicial,DataFinal,FormulaAcumulativa,FormulaPatamar)");
                    sqlInsert.Append(" Values (@Codigo,@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@FormulaAcumulativa,@FormulaPatamar)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    // Codigo is taken straight from the reader. cliente and produto were read
                    // before the try so that the error message can name the failing pair.
                    n_cmdWL.Parameters["@Codigo"].Value = drsql_Cli["codigo"];
                    n_cmdWL.Parameters["@Cliente"].Value = cliente;
                    n_cmdWL.Parameters["@Produto"].Value = produto;
                    n_cmdWL.Parameters["@Armazem"].Value = drsql_Cli["armazem"];
                    n_cmdWL.Parameters["@DataInicial"].Value = drsql_Cli["datainicial"];
                    n_cmdWL.Parameters["@DataFinal"].Value = drsql_Cli["datafinal"];
                    n_cmdWL.Parameters["@FormulaAcumulativa"].Value = drsql_Cli["FormulaAcumulativa"];
                    n_cmdWL.Parameters["@FormulaPatamar"].Value = drsql_Cli["FormulaPatamar"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Bónus({0},{1})\n{2}", cliente, produto, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();









            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Bonus tiers come ordered by Codigo. Each one carries a minimum, a maximum and a
            // bonus quantity, all bound as Currency.
            n_cmdW.CommandText = "Select * from PDA_BonusPatamares where vendedor=@vendedor order by Codigo";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from BonusPatamares";
            n_cmdWL.ExecuteNonQuery();
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Codigo", DbType.String);
            n_cmdWL.Parameters.Add("@LimiteMinimo", DbType.Currency);
            n_cmdWL.Parameters.Add("@LimiteMaximo", DbType.Currency);
            n_cmdWL.Parameters.Add("@BonusQuantidade", DbType.Currency);
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string codigo = drsql_Cli["Codigo"].ToString();
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into BonusPatamares (Codigo,LimiteMinimo,LimiteMaximo,BonusQuantidade)");
                    sqlInsert.Append(" Values (@Codigo,@LimiteMinimo,@LimiteMaximo,@BonusQuantidade)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    // codigo is read twice: as text before the try, for the error message, and
                    // here as the raw reader value for the insert.
                    n_cmdWL.Parameters["@Codigo"].Value = drsql_Cli["codigo"];
                    n_cmdWL.Parameters["@LimiteMinimo"].Value = drsql_Cli["limiteminimo"];
                    n_cmdWL.Parameters["@LimiteMaximo"].Value = drsql_Cli["limitemaximo"];
                    n_cmdWL.Parameters["@BonusQuantidade"].Value = drsql_Cli["bonusquantidade"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Bónus Patamares({0})\n{1}", codigo, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();


            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Objectives come ordered by product. Each row holds a date range, a product and a
            // quantity, and has no client column.
            n_cmdW.CommandText = "Select * from PDA_TabObjectivos where vendedor=@vendedor order by produto";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from TabObjectivos";
            n_cmdWL.ExecuteNonQuery();
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                string produto = drsql_Cli["produto"].ToString();
                try
                {
                    // The parameters are cleared and added again for each objective, so no value
                    // can carry over from the previous row.
                    n_cmdWL.Parameters.Clear();
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into TabObjectivos (DataInicial,DataFinal,Produto,Quantidade)");
                    sqlInsert.Append(" Values (@DataInicial,@DataFinal,@Produto,@Quantidade)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters.Add("@DataInicial", DbType.String).Value = drsql_Cli["DataInicial"];
                    n_cmdWL.Parameters.Add("@DataFinal", DbType.String).Value = drsql_Cli["DataFinal"];
                    n_cmdWL.Parameters.Add("@Produto", DbType.String).Value = drsql_Cli["Produto"];
                    n_cmdWL.Parameters.Add("@Quantidade", DbType.Currency).Value = drsql_Cli["Quantidade"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Objectivos({0})\n{1}", produto, pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();
            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Payment methods are copied for the salesperson, ordered by codigo. No code is read
            // before the try, so the error message for this table does not name the failing row.
            n_cmdW.CommandText = "Select * from PDA_PagaComo where vendedor=@vendedor order by codigo";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from PagaComo";
            n_cmdWL.ExecuteNonQuery();
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                try
                {
                    n_cmdWL.Parameters.Clear();
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into PagaComo (Codigo,Descricao)");
                    sqlInsert.Append(" Values (@codigo,@descricao)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters.Add("@codigo", DbType.String).Value = drsql_Cli["codigo"];
                    n_cmdWL.Parameters.Add("@descricao", DbType.String).Value = drsql_Cli["descricao"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Formas de Pagamento\n{0}", pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();
            n_linhas1 = 0L;
            n_cmdW = new SqlCommand();
            // Client and product pairs for the salesperson come ordered by client. Each pair is
            // copied as two text columns.
            n_cmdW.CommandText = "Select * from PDA_ClienteProdutos where vendedor=@vendedor order by Cliente";
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.CommandText = "Delete from ClienteProdutos";
            n_cmdWL.ExecuteNonQuery();
            drsql_Cli = n_cmdW.ExecuteReader();
            while (drsql_Cli.Read())
            {
                try
                {
                    n_cmdWL.Parameters.Clear();
                    StringBuilder sqlInsert = new StringBuilder();
                    // The table name is written CLienteProdutos here. SQLite matches table names
                    // without regard to case, so the rows go into the ClienteProdutos table
                    // emptied above.
                    sqlInsert.Append("Insert into CLienteProdutos (Cliente,Produto)");
                    sqlInsert.Append(" Values (@cliente,@produto)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters.Add("@cliente", DbType.String).Value = drsql_Cli["cliente"];
                    n_cmdWL.Parameters.Add("@produto", DbType.String).Value = drsql_Cli["produto"];
                    n_cmdWL.ExecuteNonQuery();
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de Produtos por Cliente\n{0}", pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();






            n_cmdWL.Dispose();





            //ACTUALIZA -> SQLite
            StringBuilder sqlSelect = new StringBuilder();
            // Actualiza is copied whole, with no salesperson filter. ParamGeral, ProdutosImpostos,
            // TabIva, TabMotivosIseIva, ImpostosConfig, TabCAE and TabDescProQuant are copied the
            // same way below.
            sqlSelect.Append("Select * ");
            sqlSelect.Append(" From Actualiza with (nolock) ");
            // From here on, each bulk copy that fails returns at once with "exp_" followed by the
            // table name and the message.
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlSelect.ToString(), "Actualiza", "", "");
            }
            catch (Exception pException)
            {
                // drsql_Cli is already closed at this point, and closing a closed reader does
                // nothing.
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                // This return comes before the synchronous reset and the rename. Any message an
                // earlier per-row table stored in vRes is dropped in favour of this one.
                return string.Format("exp_{0} {1}", "Actualiza", pException.Message);
            }





            //PARAMGERAL -> SQLite
            try
            {
                // Every ParamGeral row is copied. The TipoMovHash query below also reads
                // ParamGeral, joining it on each row with NumRegisto>0.
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, string.Format("Select * from ParamGeral with (nolock) "), "ParamGeral", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "ParamGeral", pException.Message);
            }




            //ProdutosImpostos -> SQLite
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, string.Format("Select * from ProdutosImpostos with (nolock) "), "ProdutosImpostos", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "ProdutosImpostos", pException.Message);
            }





            //TabTipoMov -> SQLite
            try
            {
                // The order type's Situacao is the lowest TabSituacao code with Movimenta 1.
                string i_situ = MainMod.GetFieldValue(n_constrW, "Select Top 1 Codigo from TabSituacao Where isnull(Movimenta,0)=1 Order By Codigo").ToString();

                // cmdIS first inserts the fixed order type row, and is then reused for the receipt
                // type rows read from the server.
                SQLiteCommand cmdIS = new SQLiteCommand();
                cmdIS.Connection = dbconnec;
                StringBuilder sqlInsert = new StringBuilder();
                sqlInsert.Append("INSERT INTO TabTipoMov ");
                sqlInsert.Append("(Codigo, Descricao, Modulo, AfectaIva, Devolucao, Proforma, GuiaTransp, AfectaCli, AfectaFor, AfectaBan, AfectaCaixa, AfectaStk, Observa, Situacao, Utilizador, DataSys, UltNumero, ImpDoc, AbreCaixa, ConfPassa, Vias, AfectaLOJAS, TipoTransit, CodigoEDI, PermiteLancarStkZero, EfectuaReconciliacao, ValorParaImpressao, CopiaDocumentoOriginal, ControloHash, TipoMovClassifica, Autorizacao, RecebePorEMailPDF, IncrementaMes, CopiaDocumentoOriginal_Manual, AutoFacturacao, Adiantamento, MotivoIseIVA, TipoSubstitui, JaExistiaAntesEquivalencias, AutoFacturacaoAtribNA, CopiaDocumentoOriginal_ConfirmaEnvioWebS, PedeDadosTransp, DocTranspEnviaAT, PedeRefGuia, DocContaTerc, GtTipoCriar, CopiaDocumentoOriginal_Integrado, IvaCaixa, IvaCaixaTipoCriar, SNG_PedeDepartamento, SNG_ObrigDepartamento, SNG_PedePrograma, SNG_ObrigPrograma, SNG_PedeMeio, SNG_ObrigMeio, SNG_InibirQuandoCompleto, SNG_PrecoEntMov, ImpDoc2Via, TipoDesconto, Recibo, ReciboEquiv)");
                sqlInsert.Append(" VALUES ");
                sqlInsert.Append("(@Codigo, @Descricao, @Modulo, @AfectaIva, @Devolucao, @Proforma, @GuiaTransp, @AfectaCli, @AfectaFor, @AfectaBan, @AfectaCaixa, @AfectaStk, @Observa, @Situacao, @Utilizador, @DataSys, @UltNumero, @ImpDoc, @AbreCaixa, @ConfPassa, @Vias, @AfectaLOJAS, @TipoTransit, @CodigoEDI, @PermiteLancarStkZero, @EfectuaReconciliacao, @ValorParaImpressao, @CopiaDocumentoOriginal, @ControloHash, @TipoMovClassifica, @Autorizacao, @RecebePorEMailPDF, @IncrementaMes, @CopiaDocumentoOriginal_Manual, @AutoFacturacao, @Adiantamento, @MotivoIseIVA, @TipoSubstitui, @JaExistiaAntesEquivalencias, @AutoFacturacaoAtribNA, @CopiaDocumentoOriginal_ConfirmaEnvioWebS, @PedeDadosTransp, @DocTranspEnviaAT, @PedeRefGuia, @DocContaTerc, @GtTipoCriar, @CopiaDocumentoOriginal_Integrado, @IvaCaixa, @IvaCaixaTipoCriar, @SNG_PedeDepartamento, @SNG_ObrigDepartamento, @SNG_PedePrograma, @SNG_ObrigPrograma, @SNG_PedeMeio, @SNG_ObrigMeio, @SNG_InibirQuandoCompleto, @SNG_PrecoEntMov, @ImpDoc2Via, @TipoDesconto, @Recibo, @ReciboEquiv)");
                cmdIS.CommandText = sqlInsert.ToString();
                // The order type is not read from the server. It is written with fixed values,
                // including ControloHash 1 and UltNumero "00000000".
                cmdIS.Parameters.Add("@Codigo", DbType.String).Value = "ENCOMOV" + Vendedor;
                // The description, the module EC and the NA flags are the same constants for every
                // salesperson. Only Codigo, Situacao, Utilizador and DataSys vary from one import
                // to another.
                cmdIS.Parameters.Add("@Descricao", DbType.String).Value = "Encomenda de Cliente";
                cmdIS.Parameters.Add("@Modulo", DbType.String).Value = "EC";
                cmdIS.Parameters.Add("@AfectaIva", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@Devolucao", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@Proforma", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@GuiaTransp", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@AfectaCli", DbType.String).Value = "NA";
                cmdIS.Parameters.Add("@AfectaFor", DbType.String).Value = "NA";
                cmdIS.Parameters.Add("@AfectaBan", DbType.String).Value = "NA";
                cmdIS.Parameters.Add("@AfectaCaixa", DbType.String).Value = "NA";
                cmdIS.Parameters.Add("@AfectaStk", DbType.String).Value = "NA";
                cmdIS.Parameters.Add("@Observa", DbType.String).Value = "Encomenda de Cliente";
                cmdIS.Parameters.Add("@Situacao", DbType.String).Value = i_situ;
                // The user is the one from the last Config row read. When there is no Config row,
                // it is empty text.
                cmdIS.Parameters.Add("@Utilizador", DbType.String).Value = cnfg_Utilizador;
                // DataSys takes this machine's current time. The receipt type rows below keep the
                // server's DataSys, read through drDateTime.
                cmdIS.Parameters.Add("@DataSys", DbType.DateTime).Value = System.DateTime.Now;
                cmdIS.Parameters.Add("@UltNumero", DbType.String).Value = "00000000";
                cmdIS.Parameters.Add("@ImpDoc", DbType.String).Value = "";
                cmdIS.Parameters.Add("@AbreCaixa", DbType.String).Value = "";
                cmdIS.Parameters.Add("@ConfPassa", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@Vias", DbType.Int32).Value = 1;
                cmdIS.Parameters.Add("@AfectaLOJAS", DbType.String).Value = "";
                cmdIS.Parameters.Add("@TipoTransit", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@CodigoEDI", DbType.String).Value = "";
                cmdIS.Parameters.Add("@PermiteLancarStkZero", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@EfectuaReconciliacao", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@ValorParaImpressao", DbType.Double).Value = 0;
                cmdIS.Parameters.Add("@CopiaDocumentoOriginal", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@ControloHash", DbType.Int32).Value = 1;
                cmdIS.Parameters.Add("@TipoMovClassifica", DbType.String).Value = "NE";
                cmdIS.Parameters.Add("@Autorizacao", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@RecebePorEMailPDF", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@IncrementaMes", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@CopiaDocumentoOriginal_Manual", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@AutoFacturacao", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@Adiantamento", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@MotivoIseIVA", DbType.String).Value = "";
                cmdIS.Parameters.Add("@TipoSubstitui", DbType.String).Value = "";
                cmdIS.Parameters.Add("@JaExistiaAntesEquivalencias", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@AutoFacturacaoAtribNA", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@CopiaDocumentoOriginal_ConfirmaEnvioWebS", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@PedeDadosTransp", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@DocTranspEnviaAT", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@PedeRefGuia", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@DocContaTerc", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@GtTipoCriar", DbType.String).Value = "";
                cmdIS.Parameters.Add("@CopiaDocumentoOriginal_Integrado", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@IvaCaixa", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@IvaCaixaTipoCriar", DbType.String).Value = "";
                cmdIS.Parameters.Add("@SNG_PedeDepartamento", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_ObrigDepartamento", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_PedePrograma", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_ObrigPrograma", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_PedeMeio", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_ObrigMeio", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_InibirQuandoCompleto", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@SNG_PrecoEntMov", DbType.String).Value = "";
                cmdIS.Parameters.Add("@ImpDoc2Via", DbType.String).Value = 0;
                cmdIS.Parameters.Add("@TipoDesconto", DbType.String).Value = "";
                cmdIS.Parameters.Add("@Recibo", DbType.Int32).Value = 0;
                cmdIS.Parameters.Add("@ReciboEquiv", DbType.String).Value = "";
                cmdIS.ExecuteNonQuery();
                // cmdW1 reads on n_constrW, where the ClienteProdutos reader has already been
                // closed.
                SqlCommand cmdW1 = new SqlCommand();
                cmdW1.Connection = n_constrW;
                // The two receipt types are copied with the same INSERT, and its parameters are
                // rebuilt for each row. Both codes are sized 3, so longer codes are truncated, and
                // a blank code matches only a blank Codigo.
                cmdW1.CommandText = string.Format("Select * from TabTipoMov Where (Codigo=@Rec1 or Codigo=@Rec2)");
                cmdW1.Parameters.Add("@Rec1", SqlDbType.VarChar, 3).Value = cnfg_TipoRec;
                cmdW1.Parameters.Add("@Rec2", SqlDbType.VarChar, 3).Value = cnfg_TipoRec1;
                // This reader stays open while cmdIS inserts each row. That works because cmdIS
                // runs on the SQLite connection, not on n_constrW.
                SqlDataReader dr = cmdW1.ExecuteReader();
                while (dr.Read())
                {
                    cmdIS.Parameters.Clear();
                    // ToString turns null text columns into empty strings before they reach
                    // SQLite.
                    cmdIS.Parameters.Add("@Codigo", DbType.String).Value = dr["Codigo"].ToString();
                    cmdIS.Parameters.Add("@Descricao", DbType.String).Value = dr["Descricao"].ToString();
                    cmdIS.Parameters.Add("@Modulo", DbType.String).Value = dr["Modulo"].ToString();
                    cmdIS.Parameters.Add("@AfectaIva", DbType.Int32).Value = MainMod.drint(dr["AfectaIva"]);
                    cmdIS.Parameters.Add("@Devolucao", DbType.Int32).Value = MainMod.drint(dr["Devolucao"]);
                    cmdIS.Parameters.Add("@Proforma", DbType.Int32).Value = MainMod.drint(dr["Proforma"]);
                    cmdIS.Parameters.Add("@GuiaTransp", DbType.Int32).Value = MainMod.drint(dr["GuiaTransp"]);
                    cmdIS.Parameters.Add("@AfectaCli", DbType.String).Value = dr["AfectaCli"].ToString();
                    cmdIS.Parameters.Add("@AfectaFor", DbType.String).Value = dr["AfectaFor"].ToString();
                    cmdIS.Parameters.Add("@AfectaBan", DbType.String).Value = dr["AfectaBan"].ToString();
                    cmdIS.Parameters.Add("@AfectaCaixa", DbType.String).Value = dr["AfectaCaixa"].ToString();
                    cmdIS.Parameters.Add("@AfectaStk", DbType.String).Value = dr["AfectaStk"].ToString();
                    cmdIS.Parameters.Add("@Observa", DbType.String).Value = dr["Observa"].ToString();
                    cmdIS.Parameters.Add("@Situacao", DbType.String).Value = dr["Situacao"].ToString();
                    cmdIS.Parameters.Add("@Utilizador", DbType.String).Value = dr["Utilizador"].ToString();
                    // drDateTime turns the server's DataSys into the DateTime value bound to the
                    // DbType.DateTime parameter.
                    cmdIS.Parameters.Add("@DataSys", DbType.DateTime).Value = MainMod.drDateTime(dr["DataSys"]);
                    cmdIS.Parameters.Add("@UltNumero", DbType.String).Value = dr["UltNumero"].ToString();
                    cmdIS.Parameters.Add("@ImpDoc", DbType.String).Value = dr["ImpDoc"].ToString();
                    cmdIS.Parameters.Add("@AbreCaixa", DbType.String).Value = dr["AbreCaixa"].ToString();
                    cmdIS.Parameters.Add("@ConfPassa", DbType.Int32).Value = MainMod.drint(dr["ConfPassa"]);
                    cmdIS.Parameters.Add("@Vias", DbType.Int32).Value = MainMod.drint(dr["Vias"]);
                    cmdIS.Parameters.Add("@AfectaLOJAS", DbType.String).Value = dr["AfectaLojas"].ToString();
                    cmdIS.Parameters.Add("@TipoTransit", DbType.Int32).Value = MainMod.drint(dr["TipoTransit"]);
                    cmdIS.Parameters.Add("@CodigoEDI", DbType.String).Value = dr["CodigoEDI"].ToString();
                    cmdIS.Parameters.Add("@PermiteLancarStkZero", DbType.Int32).Value = MainMod.drint(dr["PermiteLancarStkZero"]);
                    cmdIS.Parameters.Add("@EfectuaReconciliacao", DbType.Int32).Value = MainMod.drint(dr["EfectuaReconciliacao"]);
                    cmdIS.Parameters.Add("@ValorParaImpressao", DbType.Double).Value = MainMod._drdouble(dr["ValorParaImpressao"]);
                    cmdIS.Parameters.Add("@CopiaDocumentoOriginal", DbType.Int32).Value = MainMod.drint(dr["CopiaDocumentoOriginal"]);
                    // Unlike the order type's fixed 1, each receipt row keeps the server's
                    // ControloHash. The Config checks have already stopped the import unless that
                    // value is 1 for every non-blank receipt code.
                    cmdIS.Parameters.Add("@ControloHash", DbType.Int32).Value = MainMod.drint(dr["ControloHash"]);
                    cmdIS.Parameters.Add("@TipoMovClassifica", DbType.String).Value = dr["TipoMovClassifica"].ToString();
                    cmdIS.Parameters.Add("@Autorizacao", DbType.Int32).Value = MainMod.drint(dr["Autorizacao"]);
                    cmdIS.Parameters.Add("@RecebePorEMailPDF", DbType.Int32).Value = MainMod.drint(dr["RecebePorEMailPDF"]);
                    cmdIS.Parameters.Add("@IncrementaMes", DbType.Int32).Value = MainMod.drint(dr["IncrementaMes"]);
                    cmdIS.Parameters.Add("@CopiaDocumentoOriginal_Manual", DbType.Int32).Value = MainMod.drint(dr["CopiaDocumentoOriginal_Manual"]);
                    cmdIS.Parameters.Add("@AutoFacturacao", DbType.Int32).Value = MainMod.drint(dr["AutoFacturacao"]);
                    cmdIS.Parameters.Add("@Adiantamento", DbType.Int32).Value = MainMod.drint(dr["Adiantamento"]);
                    cmdIS.Parameters.Add("@MotivoIseIVA", DbType.String).Value = dr["MotivoIseIVA"].ToString();
                    cmdIS.Parameters.Add("@TipoSubstitui", DbType.String).Value = dr["TipoSubstitui"].ToString();
                    cmdIS.Parameters.Add("@JaExistiaAntesEquivalencias", DbType.Int32).Value = MainMod.drint(dr["JaExistiaAntesEquivalencias"]);
                    cmdIS.Parameters.Add("@AutoFacturacaoAtribNA", DbType.Int32).Value = MainMod.drint(dr["AutoFacturacaoAtribNA"]);
                    cmdIS.Parameters.Add("@CopiaDocumentoOriginal_ConfirmaEnvioWebS", DbType.Int32).Value = MainMod.drint(dr["CopiaDocumentoOriginal_ConfirmaEnvioWebS"]);
                    cmdIS.Parameters.Add("@PedeDadosTransp", DbType.Int32).Value = MainMod.drint(dr["PedeDadosTransp"]);
                    cmdIS.Parameters.Add("@DocTranspEnviaAT", DbType.Int32).Value = MainMod.drint(dr["DocTranspEnviaAT"]);
                    cmdIS.Parameters.Add("@PedeRefGuia", DbType.Int32).Value = MainMod.drint(dr["PedeRefGuia"]);
                    cmdIS.Parameters.Add("@DocContaTerc", DbType.Int32).Value = MainMod.drint(dr["DocContaTerc"]);
                    cmdIS.Parameters.Add("@GtTipoCriar", DbType.String).Value = dr["GtTipoCriar"].ToString();
                    cmdIS.Parameters.Add("@CopiaDocumentoOriginal_Integrado", DbType.Int32).Value = MainMod.drint(dr["CopiaDocumentoOriginal_Integrado"]);
                    cmdIS.Parameters.Add("@IvaCaixa", DbType.Int32).Value = MainMod.drint(dr["IvaCaixa"]);
                    cmdIS.Parameters.Add("@IvaCaixaTipoCriar", DbType.String).Value = dr["IvaCaixaTipoCriar"].ToString();
                    cmdIS.Parameters.Add("@SNG_PedeDepartamento", DbType.Int32).Value = MainMod.drint(dr["SNG_PedeDepartamento"]);
                    cmdIS.Parameters.Add("@SNG_ObrigDepartamento", DbType.Int32).Value = MainMod.drint(dr["SNG_ObrigDepartamento"]);
                    cmdIS.Parameters.Add("@SNG_PedePrograma", DbType.Int32).Value = MainMod.drint(dr["SNG_PedePrograma"]);
                    cmdIS.Parameters.Add("@SNG_ObrigPrograma", DbType.Int32).Value = MainMod.drint(dr["SNG_ObrigPrograma"]);
                    cmdIS.Parameters.Add("@SNG_PedeMeio", DbType.Int32).Value = MainMod.drint(dr["SNG_PedeMeio"]);
                    cmdIS.Parameters.Add("@SNG_ObrigMeio", DbType.Int32).Value = MainMod.drint(dr["SNG_ObrigMeio"]);
                    cmdIS.Parameters.Add("@SNG_InibirQuandoCompleto", DbType.Int32).Value = MainMod.drint(dr["SNG_InibirQuandoCompleto"]);
                    cmdIS.Parameters.Add("@SNG_PrecoEntMov", DbType.String).Value = dr["SNG_PrecoEntMov"].ToString();
                    cmdIS.Parameters.Add("@ImpDoc2Via", DbType.String).Value = MainMod.drint(dr["ImpDoc2Via"]);
                    cmdIS.Parameters.Add("@TipoDesconto", DbType.String).Value = dr["TipoDesconto"].ToString();
                    cmdIS.Parameters.Add("@Recibo", DbType.Int32).Value = MainMod.drint(dr["Recibo"]);
                    cmdIS.Parameters.Add("@ReciboEquiv", DbType.String).Value = dr["ReciboEquiv"].ToString();
                    // One row is inserted for each matching TabTipoMov row. When TipoRec and
                    // TipoRec1 are the same code, the OR still matches that row once, so it is
                    // inserted once. A code with no TabTipoMov row adds nothing.
                    cmdIS.ExecuteNonQuery();
                }
                dr.Close();
                dr.Dispose();
                cmdIS.Dispose();
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TabTipoMov", pException.Message);
            }





            //TabIva -> SQLite
            StringBuilder sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            sqlTabela.Append(" From TabIva with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "TabIva", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TabIva", pException.Message);
            }

            //UtilConfGeral -> SQLite
            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            sqlTabela.Append(" From UtilConfGeral with (nolock) ");
            // Only the rows for the user named in the Config row are copied, with that name
            // spliced in and its quotes doubled.
            sqlTabela.AppendFormat(" Where Utilizador='{0}'", cnfg_Utilizador.Replace("'", "''"));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "UtilConfGeral", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "UtilConfGeral", pException.Message);
            }

            //TabMotivosIseIva -> SQLite
            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            sqlTabela.Append(" From TabMotivosIseIva with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "TabMotivosIseIva", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TabMotivosIseIva", pException.Message);
            }

            //TipoMovHash -> SQLite
            try
            {
                sqlTabela = new StringBuilder();
                StringBuilder sbi = new StringBuilder();
                // For the order type, this builds one row per year from ParamGeral.AnoCalculo on.
                // Each row holds the hash, date and number of that year's document with the
                // highest Numero, and the hash is cut to its first 4000 characters. Every
                // ParamGeral row with NumRegisto>0 joins each movement, and Distinct folds the
                // resulting repeats, since the selected columns do not depend on ParamGeral.
                sqlTabela.Append(" Select Distinct MovProcessos.Tipo as Tipo ,MovProcessos.Ano as Ano, ");
                sqlTabela.Append(" (Select top 1 substring(Hash,1,4000) from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltHash,");
                sqlTabela.Append(" (Select top 1 Data from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltData,");
                sqlTabela.Append(" (Select top 1 Numero from MovProcessos as mc with (nolock) Where mc.Tipo=MovProcessos.Tipo and mc.Ano=MovProcessos.Ano Order By Numero Desc) as UltNum");
                sqlTabela.Append(" from MovProcessos with (nolock)");
                sqlTabela.Append(" Inner Join ParamGeral with (nolock) on ParamGeral.NumRegisto>0");
                // AnoCalculo sets the first year. When AnoCalculo holds some year N, the hash rows
                // start at N, and documents from earlier years are not read.
                sqlTabela.Append(" Where MovProcessos.Ano>=ParamGeral.AnoCalculo and MovProcessos.Tipo=@tipoenc");
                sqlTabela.Append(" Order by Tipo,Ano");
                // n_cmdW here is the command last used for ClienteProdutos. Its text, timeout and
                // parameters are all replaced before it runs again.
                n_cmdW.CommandText = sqlTabela.ToString();
                // Of the commands reading export data, only this one sets MainMod.cmdTimeout. The
                // commands created with new SqlCommand() above keep the SqlClient default of 30
                // seconds.
                n_cmdW.CommandTimeout = MainMod.cmdTimeout;
                n_cmdW.Parameters.Clear();
                // The code is built as in Config and TabTipoMov. Vendedor "01", for example, looks
                // for Tipo ENCOMOV01 in MovProcessos.
                n_cmdW.Parameters.Add("@tipoenc", SqlDbType.VarChar).Value = string.Format("ENCOMOV{0}", Vendedor);
                DataTable n_tableI = new DataTable();
                SqlDataAdapter n_daI = new SqlDataAdapter(n_cmdW);
                // A year with no MovProcessos row for the order type yields no row. The device
                // therefore gets hash rows only for years that already hold documents of that
                // type.
                n_daI.Fill(n_tableI);
                dbcomand.Parameters.Clear();
                dbcomand.Parameters.Add("@Tipo", DbType.String);
                dbcomand.Parameters.Add("@Ano", DbType.String);
                dbcomand.Parameters.Add("@UltHash", DbType.String);
                dbcomand.Parameters.Add("@UltData", DbType.String);
                dbcomand.Parameters.Add("@UltNum", DbType.String);
                sbi.Append("Insert Into TipoMovHash (");
                sbi.Append("  Tipo, Ano, UltHash, UltData, UltNum ");
                sbi.Append(") Values (");
                sbi.Append("  @Tipo, @Ano, @UltHash, @UltData, @UltNum ");
                sbi.Append(")");
                dbcomand.CommandText = sbi.ToString();
                // Rows are inserted from an already filled DataTable, so no reader is open on
                // n_constrW. The first failing row ends the import with "exp_TipoMovHash".
                foreach (DataRow nrtableI in n_tableI.Rows)
                {
                    try
                    {
                        dbcomand.Parameters["@Tipo"].Value = nrtableI["Tipo"];
                        dbcomand.Parameters["@Ano"].Value = nrtableI["Ano"];
                        dbcomand.Parameters["@UltHash"].Value = nrtableI["UltHash"];
                        dbcomand.Parameters["@UltData"].Value = nrtableI["UltData"];
                        dbcomand.Parameters["@UltNum"].Value = nrtableI["UltNum"];
                        // Each hash row is inserted as its own statement, with no explicit
                        // transaction around the loop.
                        dbcomand.ExecuteNonQuery();
                    }
                    catch (Exception pException)
                    {
                        n_cmdWL.Dispose();
                        dbcomand.Dispose();
                        dbCmdW1.Dispose();
                        dbconnec.Close();
                        dbconnec.Dispose();
                        n_cmdW.Dispose();
                        n_constrW.Close();
                        n_constrW.Dispose();
                        MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                        LockServer.Close();
                        LockServer.Dispose();
                        return string.Format("exp_{0} {1}", "TipoMovHash", pException.Message);
                    }
                }
                n_daI.Dispose();
            }
            catch (Exception pException)
            {
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbCmdW1.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TipoMovHash", pException.Message);
            }


            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            sqlTabela.Append(" From ImpostosConfig with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "ImpostosConfig", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "ImpostosConfig", pException.Message);
            }






            //ProdutosCliente
            n_linhas1 = 0L;
            StringBuilder sbProdutosCliente = new StringBuilder();
            sbProdutosCliente.Append("Select ProdutosCliente.* ");
            sbProdutosCliente.Append(" from ProdutosCliente ");
            // Rows are selected through PDA_Clientes, so only customers assigned to this
            // salesperson are included.
            sbProdutosCliente.Append(" Inner Join Pda_Clientes on ProdutosCliente.Cliente=Pda_Clientes.Codigo ");
            sbProdutosCliente.Append(" where PDA_Clientes.vendedor=@vendedor order by ProdutosCliente.Cliente");
            n_cmdW.CommandText = sbProdutosCliente.ToString();
            // Clearing removes the @tipoenc parameter left by the TipoMovHash query. n_cmdW also
            // keeps the cmdTimeout set there, so this query runs with that timeout too.
            n_cmdW.Parameters.Clear();
            n_cmdW.Parameters.Add("@vendedor", SqlDbType.VarChar).Value = Vendedor;
            n_cmdW.Connection = n_constrW;
            n_cmdWL.Dispose();
            n_cmdWL = new SQLiteCommand();
            n_cmdWL.Connection = dbconnec;
            n_cmdWL.Parameters.Clear();
            n_cmdWL.Parameters.Add("@Cliente", DbType.String);
            n_cmdWL.Parameters.Add("@Produto", DbType.String);
            n_cmdWL.Parameters.Add("@Grupo", DbType.String);
            n_cmdWL.Parameters.Add("@Familia", DbType.String);
            n_cmdWL.Parameters.Add("@Subfamilia", DbType.String);
            drsql_Cli = n_cmdW.ExecuteReader();
            // Each ProdutosCliente row for an assigned customer becomes one SQLite row. The join
            // repeats a customer's rows once for each PDA_Clientes row that matches that customer
            // for this salesperson.
            while (drsql_Cli.Read())
            {
                try
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append("Insert into ProdutosCliente (Cliente,Produto,Grupo,Familia,SubFamilia)");
                    sqlInsert.Append("Values (@Cliente,@Produto,@Grupo,@Familia,@SubFamilia)");
                    n_cmdWL.CommandText = sqlInsert.ToString();
                    n_cmdWL.Parameters["@Cliente"].Value = drsql_Cli["Cliente"];
                    n_cmdWL.Parameters["@Produto"].Value = drsql_Cli["Produto"];
                    n_cmdWL.Parameters["@Grupo"].Value = drsql_Cli["Grupo"];
                    n_cmdWL.Parameters["@Familia"].Value = drsql_Cli["Familia"];
                    n_cmdWL.Parameters["@Subfamilia"].Value = drsql_Cli["SubFamilia"];
                    n_cmdWL.ExecuteNonQuery();
                    n_linhas1 = n_linhas1 + 1L;
                }
                catch (Exception pException)
                {
                    vRes = string.Format("exp_Ocorreu um erro.\nTabela de ProdutosCliente\n{0}", pException.Message);
                    break;
                }
            }
            drsql_Cli.Close();
            n_cmdWL.Dispose();

            //Armazens -> SQLite
            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            // Only the warehouse named in the Config row is copied. When Config received no row,
            // this asks for Codigo=''.
            sqlTabela.AppendFormat(" From Armazens with (nolock) Where Codigo='{0}'", cnfg_Armazem.Replace("'", "''"));
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "Armazens", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "Armazens", pException.Message);
            }

            //TabTipoMovSeriesAT -> SQLite
            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * from TabTipoMovSeriesAT ");
            // Series are copied for the order type and for each receipt type that is set. For
            // example, Vendedor "01" and TipoRec "RC" with a blank TipoRec1 give Where
            // (Tipo='ENCOMOV01'  or Tipo='RC').
            sqlTabela.AppendFormat("Where (Tipo='{0}' ", string.Format("ENCOMOV{0}", Vendedor).Replace("'", "''"));
            // A blank receipt type adds no condition. With TipoRec and TipoRec1 both blank, only
            // the order type's series are copied.
            if (cnfg_TipoRec.Trim().Length > 0)
            {
                sqlTabela.AppendFormat(" or Tipo='{0}'", cnfg_TipoRec.Replace("'", "''"));
            }
            if (cnfg_TipoRec1.Trim().Length > 0)
            {
                sqlTabela.AppendFormat(" or Tipo='{0}'", cnfg_TipoRec1.Replace("'", "''"));
            }
            sqlTabela.Append(")");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "TabTipoMovSeriesAT", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TipoMovSeriesAT", pException.Message);
            }

            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * from TabCAE ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "TabCAE", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                n_cmdWL.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TabCAE", pException.Message);
            }


            sqlTabela = new StringBuilder();
            sqlTabela.Append("Select * ");
            sqlTabela.Append(" From TabDescProQuant with (nolock) ");
            try
            {
                CSQLSQLite.SQLiteBulkInsert(n_constrW, dbconnec, sqlTabela.ToString(), "TabDescProQuant", "", "");
            }
            catch (Exception pException)
            {
                drsql_Cli.Close();
                dbCmdW1.Dispose();
                dbcomand.Dispose();
                dbconnec.Close();
                dbconnec.Dispose();
                n_cmdW.Dispose();
                n_constrW.Close();
                n_constrW.Dispose();
                MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
                LockServer.Close();
                LockServer.Dispose();
                return string.Format("exp_{0} {1}", "TabDescProQuant", pException.Message);
            }



            // Closing n_constrW ends the session that created the ## table after the wait loop,
            // which drops that table.
            n_constrW.Close();
            }
            catch (Exception pException)
            {
                // Any error not handled above ends up here. Execution then still goes on to
                // restore synchronous, release the lock and rename the file.
                if (n_constrW.State == ConnectionState.Open)
                {
                    n_constrW.Close();
                }
                if (dbconnec.State == ConnectionState.Open)
                {
                    // Closing dbconnec here means the synchronous reset below is skipped on this
                    // path, because that reset runs only while the connection is open.
                    dbconnec.Close();
                }
                // This message replaces any text a per-row table left in vRes.
                vRes = string.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", pException.Message);
            }


            if (n_constrW.State == ConnectionState.Open)
            {
                n_constrW.Close();
            }

            if (dbconnec.State == ConnectionState.Open)
            {
                // synchronous goes back to 1 (NORMAL) before the file is closed.
                dbCmdW1.CommandText = "PRAGMA synchronous = 1";
                dbCmdW1.ExecuteNonQuery();
                dbconnec.Close();
            }


            //Fecha o canal SQLite e liberta o vendedor
            MainMod.LockVendedor(LockServer, i_db, Vendedor, true);
            LockServer.Close();
            LockServer.Dispose();
            n_cmdW.Dispose();
            dbcomand.Dispose();
            dbCmdW1.Dispose();
            // dbconnec and n_constrW are usually closed already by this point. Close on a closed
            // connection does nothing, so these calls behave the same on every path that reaches
            // them.
            dbconnec.Close();
            n_constrW.Close();
            n_constrW.Dispose();
            dbconnec.Dispose();

            // The rename drops the last three characters of db_filename. It happens whatever vRes
            // holds, including after the outer catch has recorded an error. The SQLite connection
            // must already be closed, because Windows does not let an open file be moved.
            // File.Move also throws when a file with the new name already exists, and by that
            // point the salesperson lock has already been released.
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            // An empty result means no step recorded an error. Text starting with exp_ at this
            // point comes from a per-row table or from the outer catch, and in both cases the file
            // has already been renamed.
            return vRes;
        }
    }
}
