/*
 * Builds one seller's SQLite database from SQL Server data and returns the whole file as a Base64
 * string. One connection holds the seller lock for the entire call. A second connection clears
 * pda_config, starts the server-side export either as a SQL Server Agent job or through
 * MainMod.ExecuteJobSteps, and polls until that export has written a pda_config row for the
 * seller. Each PDA_ table is then read in a fixed order and copied row by row into its SQLite
 * table. Config goes first because the decimal settings it stores in MainMod drive price rounding
 * in Produtos. Last, the file is read, the lock released and the file deleted.
 */
using System;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web.Services;
using System.Diagnostics;

namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// Builds this seller's local SQLite database from the PDA_ tables that the server job
        /// fills, then returns the file as Base64 text. Failures up to the start of the job return
        /// text beginning with "exp_". s, db, u and p are handed unchanged to
        /// MainMod.ConnStrManual, and the seller code is a query parameter in every read.
        /// </summary>
        public string SQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
        {
            bool Resultado = false;
            // r_erro holds the text that most exits hand back. The SqlException path and the table
            // steps write exp_ messages into it. Near the end it is set to the Base64 form of the
            // SQLite file, and the final return of the normal path sends that value to the caller.
            string r_erro = "";

            // oConn is used only for the seller lock and stays open until the end, so the lock is
            // taken and released through the same connection. All data work goes through separate
            // connections.
            SqlConnection oConn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // If this first connection cannot be opened, the method stops here; a wrong server,
            // database or login passed through s, db, u and p would do it. No lock has been asked
            // for and CriaDatabase has not yet run, so there is nothing to undo. The exception
            // text is returned behind the exp_ prefix, the same marker every later error exit
            // uses.
            try
            {
                oConn.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            // Called with false before the work, and with true on the paths below that leave
            // afterwards. A false result means the seller is already in a transfer, as the message
            // says, so the method returns without touching any data.
            if (!MainMod.LockVendedor(oConn, db, Vendedor, false))
            {
                // This is the only exit that makes no LockVendedor call with true. The check
                // itself returned false, so the method just closes and disposes the connection it
                // opened and leaves without any further call on the lock. No SQLite file has been
                // created by this call yet, so nothing needs deleting either.
                oConn.Close();
                oConn.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }
            DateTime Inicio = DateTime.Now;
            string databasefich = "";
            try
            {

               // CriaDatabase returns the connection string for the local SQLite file and puts the
               // file's path into databasefich. That path is read and deleted at the end.
               String r_database = CriaDatabase(Vendedor, s, db, ref databasefich, u, p);
            // conn is a second connection to the same database, used for the job check and all
            // reads, while oConn stays reserved for the lock.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // sqLiteconn is built on the connection string CriaDatabase returned, so it works on
            // the file whose path now sits in databasefich. The same path is later opened as a
            // plain file for the Base64 read and then deleted. This connection and that later file
            // access must therefore refer to one file.
            SQLiteConnection sqLiteconn = new SQLiteConnection(r_database);

            DateTime Obter = DateTime.Now;
            conn.Open();
            sqLiteconn.Open();

            SQLiteCommand myCommand = new SQLiteCommand(sqLiteconn);
            // Journaling off and synchronous 0 let the bulk inserts below run without a rollback
            // journal or flushes to disk. The file is built anew on every call, and nothing here
            // relies on rolling back a half-copied table. The SQLite connection is set back to
            // synchronous 1 before it is closed at the end.
            myCommand.CommandText = "PRAGMA journal_mode = OFF";
            myCommand.ExecuteNonQuery();
            myCommand.CommandText = "PRAGMA synchronous = 0";
            myCommand.ExecuteNonQuery();
            // This try spans the job start, the wait and every table step. Its catch closes both
            // data connections and sets exp_ text, but it does not return. Control therefore goes
            // on to the shared tail that reads the file and returns it. The returns inside this
            // block release the lock and close everything themselves, because they leave before
            // that tail runs.
            try
            {
            // r_err stays null when the Agent job is started and receives the ExecuteJobSteps
            // result otherwise. The polling loop relies on that difference. A non-null r_err tells
            // it the steps have already finished in this process, so msdb is not asked about any
            // job run.
            String r_err = null;
            // desde keeps DateTime.MinValue unless the Agent path reads the server time into it.
            // Its only reader is MainMod.JobTerminou in the polling loop. That call is made only
            // while r_err is null, which can only happen after the Agent path has set desde.
            DateTime desde = DateTime.MinValue;
            try
            {
                // One SqlCommand runs the delete and both counts. Its parameters accumulate, so @v
                // is still attached when @Vendedor is added for the TabJobs count. SQL Server
                // accepts a declared parameter that the text does not use, and both carry the same
                // seller value.
                SqlCommand myCommandSql = new SqlCommand();
                myCommandSql.Connection = conn;
                // Clearing this seller's pda_config rows before the job runs gives the polling
                // loop further down its meaning: a row found there afterwards was written by this
                // run. Without the delete, the loop would exit at once on data left by an earlier
                // run.
                myCommandSql.CommandText = "Delete from pda_config where vendedor=@v";
                // A fixed-length parameter of size 2 cuts a longer seller code to its first two
                // characters. The VarChar parameter below has the same size.
                myCommandSql.Parameters.Add("@v", System.Data.SqlDbType.NChar,2).Value = Vendedor;
                myCommandSql.ExecuteNonQuery();

                // SysObjects rows with xtype 'u' are user tables, so this count is non-zero when a
                // table named tabjobs exists in the current database and 0 when it does not.
                // NoLock lets the read go through without waiting on row locks that other sessions
                // hold on the catalog.
                myCommandSql.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                int cnt = 0;
                // Any failure in these two queries is swallowed, and cnt keeps the value it held
                // at that point. If the first query fails, cnt is 0, which chooses the Agent job
                // path. If only the second fails, cnt still holds the table count from the first.
                try
                {
                    cnt = MainMod.drint(myCommandSql.ExecuteScalar());
                    // The choice below depends on the final value of cnt. With no tabjobs table it
                    // stays 0. With the table present, it is replaced by the seller's TabJobs row
                    // count. A table holding rows only for other sellers therefore still gives 0
                    // and picks the Agent job. Three rows for this seller give 3 and pick
                    // ExecuteJobSteps.
                    if (cnt != 0)
                    {
                        myCommandSql.CommandText = string.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                        myCommandSql.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                        cnt = MainMod.drint(myCommandSql.ExecuteScalar());
                    }
                
                }
                catch (Exception ex)
                {

                }

                myCommandSql.Dispose();
                // When cnt is 0, the work runs as the SQL Server Agent job named "{db} - Export to
                // PDA - (Vendedor {Vendedor})". For example, db "GESTAO" and seller "01" give
                // "GESTAO - Export to PDA - (Vendedor 01)". A job must exist under that exact
                // name, or sp_start_job raises an error that lands in the SqlException handler
                // below. Otherwise the steps run through MainMod.ExecuteJobSteps.
                if (cnt==0)
                {
                    String r_schjob = String.Format("{0} - Export to PDA - (Vendedor {1})", db, Vendedor);
                    // Same server and credentials as the data connection; only the database is
                    // msdb, where the Agent procedures live.
                    SqlConnection connJob = new SqlConnection(MainMod.ConnStrManual(s, "msdb", u, p));
                    connJob.Open();
                    SqlCommand myCommandJob = new SqlCommand();
                    myCommandJob.Connection = connJob;
                    // The server's time before the start; the loop below asks msdb whether a run
                    // of the job requested since then has finished.
                    myCommandJob.CommandText = "Select GetDate()";
                    // GetDate reads the server's clock, so desde uses the same time base as the
                    // run records SQL Server Agent keeps in msdb, not this web server's clock. The
                    // cast from the scalar result to DateTime holds because GetDate yields a
                    // datetime value.
                    desde = (DateTime)myCommandJob.ExecuteScalar();
                    // With CommandType left as Text, a procedure name at the start of a batch runs
                    // without EXEC. The name resolves in msdb because that is this connection's
                    // database.
                    myCommandJob.CommandText = "sp_start_job @job_name = @JobName";
                    // AddWithValue binds the job name as a parameter value instead of splicing it
                    // into the command text. A db or Vendedor value containing quotes or brackets
                    // therefore reaches sp_start_job unchanged and needs no escaping here.
                    myCommandJob.Parameters.AddWithValue("@JobName", r_schjob);
                    // sp_start_job also raises an error when the named job is already running.
                    // Like a missing job, that error ends in the SqlException handler below, which
                    // releases the lock and returns exp_ text without copying any table.
                    myCommandJob.ExecuteNonQuery();
                    // connJob serves only these two statements and is closed straight after the
                    // start request. The wait below needs no msdb connection of its own here,
                    // since the polling loop works through conn and MainMod.JobTerminou.
                    myCommandJob.Dispose();
                    connJob.Close();
                    connJob.Dispose();
                }
                else
                {
                    // A non-empty result from ExecuteJobSteps is error text, returned as given
                    // after the lock is released.
                    r_err = MainMod.ExecuteJobSteps(s, db, u, p, Vendedor);
                    if (r_err.Trim().Length != 0)
                    {
                        // Each early return from here on repeats one cleanup. It releases the lock
                        // on oConn, closes and disposes oConn, then closes and disposes conn and
                        // sqLiteconn and disposes myCommand. On these paths the SQLite file named
                        // in databasefich stays on disk, because only the normal tail deletes it.
                        MainMod.LockVendedor(oConn, db, Vendedor, true);
                        oConn.Close();
                        oConn.Dispose();

                        conn.Close();
                        sqLiteconn.Close();
                        myCommand.Dispose();
                        conn.Dispose();
                        sqLiteconn.Dispose();
                        return r_err;
                    }
                }
              
            }
            catch(SqlException ex)
            {
                // Only a SqlException raised in this block stops the method here. Any other
                // exception type passes to the catch after the table steps. That catch does not
                // return, so the method still reads the file and returns it.
                MainMod.LockVendedor(oConn, db, Vendedor, true);
                oConn.Close();
                oConn.Dispose();
                r_erro =string.Format("exp_Ocorreu um erro!\n{0}", ex.Message);

                conn.Close();
                sqLiteconn.Close();
                myCommand.Dispose();
                conn.Dispose();
                sqLiteconn.Dispose();
                return r_erro;
            }

          

            // sp_start_job returns as soon as the job is started, without waiting for it to
            // finish. This loop waits until at least one pda_config row exists for this
            // seller. The delete before the job start means no such row existed when the job
            // began. The loop ends when such a row appears, or with an error once the export has
            // finished without one: when r_err is set the steps ran here and have all finished,
            // otherwise msdb tells whether the Agent's run has ended. That is asked before the
            // count, so a row written just before the run ends is still found. The steps below
            // read the other PDA_ tables straight after, so they rely on the job having filled
            // them by then.
            while (true)
            {
                bool terminou = r_err != null || MainMod.JobTerminou(conn, db, Vendedor, desde);
                SqlCommand mySqlCmdBefore = new SqlCommand();
                mySqlCmdBefore.Connection = conn;
                // With NoLock the count also sees rows the export has written but not yet
                // committed, so the poll does not wait behind the row locks the job holds. A row
                // counted this way is enough to end the wait.
                mySqlCmdBefore.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@Vendedor";
                mySqlCmdBefore.Parameters.AddWithValue("@Vendedor", Vendedor);
                    int cnt=MainMod.drint(mySqlCmdBefore.ExecuteScalar());
                mySqlCmdBefore.Dispose();
                // A row found wins over a finished export. On the ExecuteJobSteps path terminou is
                // already true, so the loop runs once: it breaks here when a row exists, or
                // returns the error below. On the Agent path it repeats, with 2000 passed to
                // MainMod.Espera between rounds, until one of the two happens.
                if (cnt != 0)
                {
                    break;
                }
                // Reached only when the count came back zero. On the Agent path, msdb reported the
                // run as finished before the count was taken. On the ExecuteJobSteps path, the
                // steps returned without writing any pda_config row for this seller.
                if (terminou)
                {
                    MainMod.LockVendedor(oConn, db, Vendedor, true);
                    oConn.Close();
                    oConn.Dispose();

                    conn.Close();
                    sqLiteconn.Close();
                    myCommand.Dispose();
                    conn.Dispose();
                    sqLiteconn.Dispose();
                    return "exp_" + MainMod.ErroExportacaoSemPDAConfig;
                }
                // There is no limit on rounds. On the Agent path the call keeps waiting as long as
                // the job keeps running without writing pda_config. Each round costs one
                // JobTerminou call and one count on conn.
                MainMod.Espera(2000);
            }

            SqlCommand mySqlCmdText = new SqlCommand();
                // This creates a global temporary table named from seller and database, with ']'
                // doubled for the bracketed name. For example, seller "01" and database "gestao"
                // give [##PDA01GESTAO] with the default constraint DF_01_datasys. The name is
                // visible to every session, so a second create with the same name fails while the
                // first table exists. The LockVendedor check at the top turns away a second
                // transfer for the seller.
                mySqlCmdText.CommandText =string.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )",Vendedor.ToUpper().Replace("]", "]]"), db.ToUpper().Replace("]", "]]"));
                mySqlCmdText.Connection = conn;
                // This runs on conn, outside any per-table handler. If the create fails, for
                // example because [##PDA01GESTAO] still exists from another session, no table step
                // runs. Control moves to the catch after the steps, and the file read below still
                // happens.
                mySqlCmdText.ExecuteNonQuery();
                
                SqlCommand mySqlcmd = new SqlCommand();
                SQLiteCommand mySqlitecmd = new SQLiteCommand();
                int tpstep = -1;
                long qtd = 0;
                    String comandoCentral = "";
                    SqlCommand myComandcentral = new SqlCommand();
                    myComandcentral.Connection = conn;
                    // Only the first row of PDA_Servico is used. With no rows, comandoCentral
                    // stays empty and Config.Comando is written as an empty string.
                    myComandcentral.CommandText = "Select Comando from PDA_Servico";
                    // PDA_Servico is read with no seller filter, so every seller's file gets the
                    // same Comando text. With several rows and no ORDER BY, which row comes first
                    // is left to SQL Server.
                    SqlDataReader objReadercomandocentral = myComandcentral.ExecuteReader();
                    if (objReadercomandocentral.Read())
                    {
                        // ToString gives an empty string for a NULL Comando, the same value Config
                        // receives when PDA_Servico has no rows at all.
                        comandoCentral = objReadercomandocentral["Comando"].ToString();

                    }
                    objReadercomandocentral.Close();
                    objReadercomandocentral.Dispose();
                    myComandcentral.Dispose();

                    qtd = 0;
                    tpstep++;

                    mySqlcmd = new SqlCommand();

                    // Like every step, this one reads with Select * and then looks columns up by
                    // name. A column the reader lacks throws inside the per-row try, which stops
                    // the step with an error message. Each PDA_ table must therefore keep every
                    // column named below it.
                    mySqlcmd.CommandText = "Select * from PDA_Config where vendedor=@Vendedor ";
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    mySqlitecmd.Dispose();
                    mySqlitecmd = new SQLiteCommand();

                    mySqlitecmd.Connection = sqLiteconn;

                    // Each target table is emptied before it is filled, so the file holds only
                    // rows from this run, whatever it contained before. Every step below starts
                    // the same way.
                    mySqlitecmd.CommandText = "Delete from Config";

                    mySqlitecmd.ExecuteNonQuery();

                    // A SqlDataReader keeps its connection busy until it is closed, unless
                    // multiple active result sets are enabled. That is why each step closes its
                    // reader before the next command runs on conn. The SQLite inserts do not clash
                    // with the open reader, since they go through sqLiteconn.
                    SqlDataReader objReadercategorias = mySqlcmd.ExecuteReader();
                    while (objReadercategorias.Read())
                    {
                        try
                        {
                            // The Config step adds its parameters inside the loop, so they are
                            // cleared first on every row. Without the clear, a second config row
                            // would add another @NomeEmpresa and the rest beside the first set.
                            mySqlitecmd.Parameters.Clear();
                            StringBuilder SqlInsert = new StringBuilder();
                            SqlInsert.Append("Insert into Config (NomeEmpresa,Armazem,VendedorNome,TabDescontosMandaDataVazia,TipoPreco,Preco,TipoDesconto,Desconto1,Desconto2,Desconto3,DecimaisPreco,DecimaisQuantidade,DecimaisGeral,Fornecedor_Contribuinte,Fornecedor_CodigoECN,AlteraPrecos,AlteraDescontos,TipoRec,UltNumeroRec,TipoRec1,UltNumeroRec1,MovimentaClientesBloqueados,EmpresaCab1,EmpresaCab2,EmpresaCab3,EmpresaCab4,EmpresaCab5,EmpresaCab6,EmpresaCab7,EliminaRecibos,AlteraNumerosRecibos,UltimaImportacao,UltimaExportacao, Comando)");
                            SqlInsert.Append(" Values (@NomeEmpresa,@Armazem,@VendedorNome,@TabDescontosMandaDataVazia,@TipoPreco,@Preco,@TipoDesconto,@Desconto1,@Desconto2,@Desconto3,@DecimaisPreco,@DecimaisQuantidade,@DecimaisGeral,@Fornecedor_Contribuinte,@Fornecedor_CodigoECN,@AlteraPrecos,@AlteraDescontos,@TipoRec,@UltNumeroRec,@TipoRec1,@UltNumeroRec1,@MovimentaClientesBloqueados,@EmpresaCab1,@EmpresaCab2,@EmpresaCab3,@EmpresaCab4,@EmpresaCab5,@EmpresaCab6,@EmpresaCab7,@EliminaRecibos,@AlteraNumerosRecibos,@UltimaImportacao,@UltimaExportacao, @Comando)");
                            mySqlitecmd.CommandText = SqlInsert.ToString();

                            // Reader values are handed over as they are, so a NULL on the server
                            // arrives as DBNull and is stored as NULL in SQLite. The reader's
                            // indexer falls back to a case-insensitive name match, which is why
                            // both armazem and NomeEmpresa find their columns.
                            mySqlitecmd.Parameters.Add("@NomeEmpresa", DbType.String).Value = objReadercategorias["NomeEmpresa"];
                            mySqlitecmd.Parameters.Add("@Armazem", DbType.String).Value = objReadercategorias["armazem"];
                            mySqlitecmd.Parameters.Add("@VendedorNome", DbType.String).Value = objReadercategorias["VendedorDescricao"];
                            mySqlitecmd.Parameters.Add("@TabDescontosMandaDataVazia", DbType.String,1).Value = objReadercategorias["TabDescontosMandaDataVazia"];
                            mySqlitecmd.Parameters.Add("@TipoPreco", DbType.String).Value = objReadercategorias["tipopreco"];
                            mySqlitecmd.Parameters.Add("@Preco", DbType.String).Value = objReadercategorias["preco"];
                            mySqlitecmd.Parameters.Add("@TipoDesconto", DbType.String).Value = objReadercategorias["tipodesconto"];
                            mySqlitecmd.Parameters.Add("@Desconto1", DbType.String).Value = objReadercategorias["desconto1"];
                            mySqlitecmd.Parameters.Add("@Desconto2", DbType.String).Value = objReadercategorias["desconto2"];
                            mySqlitecmd.Parameters.Add("@Desconto3", DbType.String).Value = objReadercategorias["Desconto3"];
                            mySqlitecmd.Parameters.Add("@DecimaisPreco", DbType.Int16).Value = objReadercategorias["DecimaisPreco"];
                            mySqlitecmd.Parameters.Add("@DecimaisQuantidade", DbType.Int16).Value = objReadercategorias["DecimaisQuantidade"];
                            mySqlitecmd.Parameters.Add("@DecimaisGeral", DbType.Int16).Value = objReadercategorias["DecimaisGeral"];
                            mySqlitecmd.Parameters.Add("@Fornecedor_Contribuinte", DbType.String).Value = objReadercategorias["fornecedor_contribuinte"];
                            mySqlitecmd.Parameters.Add("@Fornecedor_CodigoECN", DbType.String).Value = objReadercategorias["fornecedor_codigoecn"];
                            mySqlitecmd.Parameters.Add("@AlteraPrecos", DbType.String).Value = objReadercategorias["AlteraPrecos"];
                            mySqlitecmd.Parameters.Add("@AlteraDescontos", DbType.String).Value = objReadercategorias["AlteraDescontos"];
                            mySqlitecmd.Parameters.Add("@TipoRec", DbType.String).Value = objReadercategorias["TipoRec"];
                            mySqlitecmd.Parameters.Add("@UltNumeroRec", DbType.String).Value = objReadercategorias["UltNumeroRec"];
                            mySqlitecmd.Parameters.Add("@TipoRec1", DbType.String).Value = objReadercategorias["TipoRec1"];
                            mySqlitecmd.Parameters.Add("@UltNumeroRec1", DbType.String).Value = objReadercategorias["UltNumeroRec1"];
                            mySqlitecmd.Parameters.Add("@MovimentaClientesBloqueados", DbType.String).Value = objReadercategorias["MovimentaClientesBloqueados"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab1", DbType.String).Value = objReadercategorias["Cabecalho1"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab2", DbType.String).Value = objReadercategorias["Cabecalho2"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab3", DbType.String).Value = objReadercategorias["Cabecalho3"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab4", DbType.String).Value = objReadercategorias["Cabecalho4"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab5", DbType.String).Value = objReadercategorias["Cabecalho5"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab6", DbType.String).Value = objReadercategorias["Cabecalho6"];
                            mySqlitecmd.Parameters.Add("@EmpresaCab7", DbType.String).Value = objReadercategorias["Cabecalho7"];
                            mySqlitecmd.Parameters.Add("@EliminaRecibos", DbType.String).Value = objReadercategorias["PermiteEliminarRecibos"];
                            mySqlitecmd.Parameters.Add("@AlteraNumerosRecibos", DbType.String).Value = objReadercategorias["AlterarNumeroRecibo"];
                            // UltimaImportacao gets the server's local time as text in the form
                            // yyyy-MM-dd HH:mm:ss on a 24-hour clock. UltimaExportacao starts
                            // empty.
                            mySqlitecmd.Parameters.Add("@UltimaImportacao", DbType.String).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            mySqlitecmd.Parameters.Add("@UltimaExportacao", DbType.String).Value ="";
                            mySqlitecmd.Parameters.Add("@Comando", DbType.String).Value = comandoCentral;
                            // The product step rounds prices with MainMod.Config_DecimaisPreco, so
                            // Config must be copied before Produtos. With several config rows the
                            // last one read wins. With none, these keep whatever values they
                            // already held.
                            MainMod.Config_DecimaisPreco = MainMod.drint(objReadercategorias["DecimaisPreco"]);
                            MainMod.Config_DecimaisQuantidade = MainMod.drint(objReadercategorias["DecimaisQuantidade"]);
                            MainMod.Config_DecimaisGeral = MainMod.drint(objReadercategorias["DecimaisGeral"]);


                            mySqlitecmd.ExecuteNonQuery();
                            qtd++;

                        }
                        catch (Exception ex)
                        {
                            // A failing row sets r_erro and stops this table's loop, so the rows
                            // after it are not copied. The method then moves on to the next table.
                            // The tables below follow the same rule, except TabDescontos.
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Configurações\n{0}", ex.Message);
                            break;
                        }
                    }
                    objReadercategorias.Close();

                    qtd = 0;
                    // mySqlcmd is still the PDA_Config command, so its @Vendedor parameter is
                    // already present. The later steps create a new command and add the parameter
                    // again.
                    mySqlcmd.CommandText = "Select * from PDA_Clientes where vendedor=@Vendedor order by Codigo";


                    mySqlcmd.Connection = conn;

                    mySqlitecmd.Connection = sqLiteconn;

                    mySqlitecmd.CommandText = "Delete from Clientes";

                    mySqlitecmd.ExecuteNonQuery();

                    // Parameters are declared once with their types, and only their values change
                    // per row. CommandText is set to the same text on every row.
                    mySqlitecmd.Parameters.Clear();
                    mySqlitecmd.Parameters.Add("@Codigo", DbType.String);
                    mySqlitecmd.Parameters.Add("@Descricao", DbType.String);
                    mySqlitecmd.Parameters.Add("@Deferencia", DbType.String);
                    mySqlitecmd.Parameters.Add("@Morada", DbType.String);
                    mySqlitecmd.Parameters.Add("@Localidade", DbType.String);
                    mySqlitecmd.Parameters.Add("@CodigoPostal", DbType.String);
                    mySqlitecmd.Parameters.Add("@Grupo", DbType.String);
                    mySqlitecmd.Parameters.Add("@Familia", DbType.String);
                    mySqlitecmd.Parameters.Add("@SubFamilia", DbType.String);
                    mySqlitecmd.Parameters.Add("@Contribuinte", DbType.String);
                    mySqlitecmd.Parameters.Add("@Situacao", DbType.String);
                    mySqlitecmd.Parameters.Add("@Telefone", DbType.String);
                    mySqlitecmd.Parameters.Add("@Telemovel", DbType.String);
                    mySqlitecmd.Parameters.Add("@Fax", DbType.String);
                    mySqlitecmd.Parameters.Add("@Email", DbType.String);
                    mySqlitecmd.Parameters.Add("@LimiteCredito", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto1", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto2", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto3", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Precario", DbType.String);
                    mySqlitecmd.Parameters.Add("@Saldo", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@DecValor", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecDesc", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecIva", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecMerLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecDescLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecIvaLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecMerGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecDescGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecIvaGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@DecTotalGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreValor", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreDesc", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreIva", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreMerLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreDescLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreIvaLin", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreMerGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreDescGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreIvaGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@ArreTotalGeral", DbType.Int16);
                    mySqlitecmd.Parameters.Add("@FormulaIVA", DbType.Int16);


                    objReadercategorias = mySqlcmd.ExecuteReader();
                    while (objReadercategorias.Read())
                    {
                        // Code and name are read before the try, so the error message can name the
                        // customer whose insert failed.
                        String r_cod = objReadercategorias["codigo"].ToString();
                        String r_nom = objReadercategorias["descricao"].ToString();
                        try
                        {
                            StringBuilder SqlInsert = new StringBuilder();
                            SqlInsert.Append("Insert into Clientes (Codigo,Descricao,Deferencia,Morada,Localidade,CodigoPostal,Grupo,Familia,SubFamilia,");
                            SqlInsert.Append("Contribuinte,Situacao,Telefone,Telemovel,Fax,Email,");
                            SqlInsert.Append("LimiteCredito,Desconto1,Desconto2,Desconto3,Precario,Saldo, ");
                            SqlInsert.Append("DecValor, DecDesc, DecIva, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                            SqlInsert.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, ArreValor, ArreDesc, ArreIva, ");
                            SqlInsert.Append("ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ");
                            SqlInsert.Append("ArreTotalGeral, FormulaIVA)");
                            SqlInsert.Append("Values (@Codigo,@Descricao,@Deferencia,@Morada,@Localidade,@CodigoPostal,@Grupo,@Familia,@SubFamilia,");
                            SqlInsert.Append("@Contribuinte,@Situacao,@Telefone,@Telemovel,@Fax,@Email,");
                            SqlInsert.Append("@LimiteCredito,@Desconto1,@Desconto2,@Desconto3,@Precario,@Saldo, ");
                            SqlInsert.Append("@DecValor, @DecDesc, @DecIva, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                            SqlInsert.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @ArreValor, @ArreDesc, @ArreIva, ");
                            SqlInsert.Append("@ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, ");
                            SqlInsert.Append("@ArreTotalGeral, @FormulaIVA)");
                            mySqlitecmd.CommandText = SqlInsert.ToString();
                            // r_cod and r_nom were made with ToString, so a NULL code or
                            // description is stored as an empty string. The other customer columns
                            // keep a NULL as DBNull and store NULL.
                            mySqlitecmd.Parameters["@Codigo"].Value = r_cod;
                            mySqlitecmd.Parameters["@Descricao"].Value = r_nom;
                            mySqlitecmd.Parameters["@Deferencia"].Value = objReadercategorias["Deferencia"];
                            mySqlitecmd.Parameters["@Morada"].Value = objReadercategorias["Morada"];
                            mySqlitecmd.Parameters["@Localidade"].Value = objReadercategorias["Localidade"];
                            mySqlitecmd.Parameters["@CodigoPostal"].Value = objReadercategorias["CodigoPostal"];
                            mySqlitecmd.Parameters["@Grupo"].Value = objReadercategorias["Grupo"];
                            mySqlitecmd.Parameters["@Familia"].Value = objReadercategorias["Familia"];
                            mySqlitecmd.Parameters["@SubFamilia"].Value = objReadercategorias["SubFamilia"];
                            mySqlitecmd.Parameters["@Contribuinte"].Value = objReadercategorias["Contribuinte"];
                            mySqlitecmd.Parameters["@Situacao"].Value = objReadercategorias["Situacao"];
                            mySqlitecmd.Parameters["@Telefone"].Value = objReadercategorias["Telefone"];
                            mySqlitecmd.Parameters["@Telemovel"].Value = objReadercategorias["Telemovel"];
                            mySqlitecmd.Parameters["@Fax"].Value = objReadercategorias["Fax"];
                            mySqlitecmd.Parameters["@Email"].Value = objReadercategorias["Email"];
                            mySqlitecmd.Parameters["@LimiteCredito"].Value = objReadercategorias["LimiteCredito"];
                            mySqlitecmd.Parameters["@Desconto1"].Value = objReadercategorias["Desconto1"];
                            mySqlitecmd.Parameters["@Desconto2"].Value = objReadercategorias["Desconto2"];
                            mySqlitecmd.Parameters["@Desconto3"].Value = objReadercategorias["Desconto3"];
                            mySqlitecmd.Parameters["@Precario"].Value = objReadercategorias["Precario"];
                            mySqlitecmd.Parameters["@Saldo"].Value = objReadercategorias["Saldo"];
                            mySqlitecmd.Parameters["@DecValor"].Value = objReadercategorias["DecValor"];
                            mySqlitecmd.Parameters["@DecDesc"].Value = objReadercategorias["DecDesc"];
                            mySqlitecmd.Parameters["@DecIva"].Value = objReadercategorias["DecIva"];
                            mySqlitecmd.Parameters["@DecMerLin"].Value = objReadercategorias["DecMerLin"];
                            mySqlitecmd.Parameters["@DecDescLin"].Value = objReadercategorias["DecDescLin"];
                            mySqlitecmd.Parameters["@DecIvaLin"].Value = objReadercategorias["DecIvaLin"];
                            mySqlitecmd.Parameters["@DecMerGeral"].Value = objReadercategorias["DecMerGeral"];
                            mySqlitecmd.Parameters["@DecDescGeral"].Value = objReadercategorias["DecDescGeral"];
                            mySqlitecmd.Parameters["@DecIvaGeral"].Value = objReadercategorias["DecIvaGeral"];
                            mySqlitecmd.Parameters["@DecTotalGeral"].Value = objReadercategorias["DecTotalGeral"];
                            mySqlitecmd.Parameters["@ArreValor"].Value = objReadercategorias["ArreValor"];
                            mySqlitecmd.Parameters["@ArreDesc"].Value = objReadercategorias["ArreDesc"];
                            mySqlitecmd.Parameters["@ArreIva"].Value = objReadercategorias["ArreIva"];
                            mySqlitecmd.Parameters["@ArreMerLin"].Value = objReadercategorias["ArreMerLin"];
                            mySqlitecmd.Parameters["@ArreDescLin"].Value = objReadercategorias["ArreDescLin"];
                            mySqlitecmd.Parameters["@ArreIvaLin"].Value = objReadercategorias["ArreIvaLin"];
                            mySqlitecmd.Parameters["@ArreMerGeral"].Value = objReadercategorias["ArreMerGeral"];
                            mySqlitecmd.Parameters["@ArreDescGeral"].Value = objReadercategorias["ArreDescGeral"];
                            mySqlitecmd.Parameters["@ArreIvaGeral"].Value = objReadercategorias["ArreIvaGeral"];
                            mySqlitecmd.Parameters["@ArreTotalGeral"].Value = objReadercategorias["ArreTotalGeral"];
                            mySqlitecmd.Parameters["@FormulaIVA"].Value = objReadercategorias["FormulaIVA"];
                            mySqlitecmd.ExecuteNonQuery();
                            qtd++;

                        }
                        catch (Exception ex)
                        {
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Clientes({0})\n{1}", r_cod, ex.Message);
                            break;
                        }
                    }
                    objReadercategorias.Close();


                    qtd = 0;
                    mySqlcmd = new SqlCommand();
                    // The ORDER BY sets the sequence of inserts. Because a failing row stops the
                    // step, it also decides which products are already in the file when an insert
                    // fails. With codes A1, A2 and B1 and a failure on A2, only A1 is copied.
                    mySqlcmd.CommandText = "Select * from PDA_Produtos where vendedor=@Vendedor order by Codigo";
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    // Replacing the command drops the customer parameters, so the product set
                    // below starts empty. The SQL side also gets a fresh command with its own
                    // @Vendedor, unlike the customer step, which reused the Config command.
                    mySqlitecmd.Dispose();
                    mySqlitecmd = new SQLiteCommand();
                    mySqlitecmd.Connection = sqLiteconn;

                    mySqlitecmd.CommandText = "Delete from Produtos";

                    mySqlitecmd.ExecuteNonQuery();

                    mySqlitecmd.Parameters.Clear();
                    mySqlitecmd.Parameters.Add("@Codigo", DbType.String);
                    mySqlitecmd.Parameters.Add("@Descricao", DbType.String);
                    mySqlitecmd.Parameters.Add("@Situacao", DbType.String);
                    mySqlitecmd.Parameters.Add("@Unidade", DbType.String);
                    mySqlitecmd.Parameters.Add("@IvaIncluido", DbType.String);
                    mySqlitecmd.Parameters.Add("@Grupo", DbType.String);
                    mySqlitecmd.Parameters.Add("@Familia", DbType.String);
                    mySqlitecmd.Parameters.Add("@SubFamilia", DbType.String);
                    mySqlitecmd.Parameters.Add("@TaxaIva", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda1", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda2", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda3", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda4", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda5", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda6", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoVenda7", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@UltPrecoCusto", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@UltPrecoCompra", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto1", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto2", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Desconto3", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@Lote", DbType.String);
                    mySqlitecmd.Parameters.Add("@Existencia", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@QtyConverteEtiquetas", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@ValorImposto", DbType.Currency);
                    mySqlitecmd.Parameters.Add("@ParaCriar", DbType.Int16);

            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                String r_cod = objReadercategorias["codigo"].ToString();
                String r_nom = objReadercategorias["descricao"].ToString();
                try
                {
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into Produtos (Codigo,Descricao,Situacao,Unidade,IvaIncluido,TaxaIva,Grupo,Familia,Subfamilia,");
                    SqlInsert.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7,Desconto1,Desconto2,Desconto3,");
                    SqlInsert.Append("Lote,Existencia,QtyConverteEtiquetas,UltPrecoCusto,UltPrecoCompra,PrecoMedioCusto,ValorImposto, ParaCriar)");
                    SqlInsert.Append(" Values (");
                    SqlInsert.Append("@Codigo,@Descricao,@Situacao,@Unidade,@IvaIncluido,@TaxaIva,@Grupo,@Familia,@Subfamilia,@PrecoVenda1,");
                    SqlInsert.Append("@PrecoVenda2,@PrecoVenda3,@PrecoVenda4,@PrecoVenda5,@PrecoVenda6,@PrecoVenda7,@Desconto1,@Desconto2,@Desconto3,");
                    SqlInsert.Append("@Lote,@Existencia,@QtyConverteEtiquetas,@UltPrecoCusto,@UltPrecoCompra,@PrecoMedioCusto,@ValorImposto, @ParaCriar)");
                   
                            // The seven prices and TaxaIva are turned into decimals first, so the
                            // VAT division and rounding below work on decimal values. The TaxaIva
                            // column itself is still passed unchanged to @TaxaIva further down.
                            decimal xTaxaIva=MainMod.drdecimal(objReadercategorias["TaxaIva"]);
                            decimal xprecovenda1 = MainMod.drdecimal(objReadercategorias["PrecoVenda1"]);
                            decimal xprecovenda2 = MainMod.drdecimal(objReadercategorias["PrecoVenda2"]);
                            decimal xprecovenda3 = MainMod.drdecimal(objReadercategorias["PrecoVenda3"]);
                            decimal xprecovenda4 = MainMod.drdecimal(objReadercategorias["PrecoVenda4"]);
                            decimal xprecovenda5 = MainMod.drdecimal(objReadercategorias["PrecoVenda5"]);
                            decimal xprecovenda6 = MainMod.drdecimal(objReadercategorias["PrecoVenda6"]);
                            decimal xprecovenda7 = MainMod.drdecimal(objReadercategorias["PrecoVenda7"]);
                            
                            String r_iva = objReadercategorias["IvaIncluido"].ToString();
                            // With IvaIncluido "1", the stored prices include VAT and are turned
                            // into net prices. For example, 12.30 at TaxaIva 23 becomes 12.30 /
                            // 1.23 = 10.00. Any other value, including "0" or an empty field,
                            // leaves the prices as they are. A TaxaIva of -100 makes the divisor
                            // zero, and the exception ends the product step at that row.
                            if (r_iva == "1")
                            {
                                xprecovenda1 = xprecovenda1 / (1 + xTaxaIva / 100);
                                xprecovenda2 = xprecovenda2 / (1 + xTaxaIva / 100);
                                xprecovenda3 = xprecovenda3 / (1 + xTaxaIva / 100);
                                xprecovenda4 = xprecovenda4 / (1 + xTaxaIva / 100);
                                xprecovenda5 = xprecovenda5 / (1 + xTaxaIva / 100);
                                xprecovenda6 = xprecovenda6 / (1 + xTaxaIva / 100);
                                xprecovenda7 = xprecovenda7 / (1 + xTaxaIva / 100);
                            }

                    mySqlitecmd.CommandText = SqlInsert.ToString();
                    mySqlitecmd.Parameters["@Codigo"].Value = r_cod;
                    mySqlitecmd.Parameters["@Descricao"].Value = r_nom;
                    mySqlitecmd.Parameters["@Situacao"].Value = objReadercategorias["Situacao"];
                    mySqlitecmd.Parameters["@Unidade"].Value = objReadercategorias["Unidade"];
                    // The flag is copied unchanged, even when the prices above were converted to
                    // net values.
                    mySqlitecmd.Parameters["@IvaIncluido"].Value = objReadercategorias["IvaIncluido"];
                    mySqlitecmd.Parameters["@Grupo"].Value = objReadercategorias["Grupo"];
                    mySqlitecmd.Parameters["@Familia"].Value = objReadercategorias["Familia"];
                    mySqlitecmd.Parameters["@SubFamilia"].Value = objReadercategorias["SubFamilia"];
                    // @TaxaIva gets the raw column, not xTaxaIva, so the stored rate keeps the
                    // server's value and type. This holds even when that same rate was used to
                    // strip VAT from the prices.
                    mySqlitecmd.Parameters["@TaxaIva"].Value = objReadercategorias["TaxaIva"];
                            // Rounding comes after any VAT division. For example, 12.30 at TaxaIva
                            // 23 is first divided to 10.00 and then passed to ArredondaVal with
                            // Config_DecimaisPreco and 1. Prices that were not converted go
                            // through the same call.
                            mySqlitecmd.Parameters["@PrecoVenda1"].Value = MainMod.ArredondaVal(xprecovenda1, MainMod.Config_DecimaisPreco,1);
                            mySqlitecmd.Parameters["@PrecoVenda2"].Value = MainMod.ArredondaVal(xprecovenda2, MainMod.Config_DecimaisPreco, 1);
                            mySqlitecmd.Parameters["@PrecoVenda3"].Value = MainMod.ArredondaVal(xprecovenda3, MainMod.Config_DecimaisPreco, 1);
                            mySqlitecmd.Parameters["@PrecoVenda4"].Value = MainMod.ArredondaVal(xprecovenda4, MainMod.Config_DecimaisPreco, 1);
                            mySqlitecmd.Parameters["@PrecoVenda5"].Value = MainMod.ArredondaVal(xprecovenda5, MainMod.Config_DecimaisPreco, 1);
                            mySqlitecmd.Parameters["@PrecoVenda6"].Value = MainMod.ArredondaVal(xprecovenda6, MainMod.Config_DecimaisPreco, 1);
                            mySqlitecmd.Parameters["@PrecoVenda7"].Value = MainMod.ArredondaVal(xprecovenda7, MainMod.Config_DecimaisPreco, 1);
                            // Cost prices go through MainMod.drdecimal, while the discounts and
                            // stock fields below are passed as the raw column values.
                            mySqlitecmd.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(objReadercategorias["UltPrecoCusto"]);
                            mySqlitecmd.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(objReadercategorias["UltPrecoCompra"]);
                            mySqlitecmd.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(objReadercategorias["PrecoMedioCusto"]);
                            mySqlitecmd.Parameters["@Desconto1"].Value = objReadercategorias["Desconto1"];
                    mySqlitecmd.Parameters["@Desconto2"].Value = objReadercategorias["Desconto2"];
                    mySqlitecmd.Parameters["@Desconto3"].Value = objReadercategorias["Desconto3"];
                    mySqlitecmd.Parameters["@Lote"].Value = objReadercategorias["Lote"];
                    mySqlitecmd.Parameters["@Existencia"].Value = objReadercategorias["Existencia"];
                    mySqlitecmd.Parameters["@QtyConverteEtiquetas"].Value = objReadercategorias["QtyConverteEtiquetas"];
                    mySqlitecmd.Parameters["@ValorImposto"].Value = objReadercategorias["ValorImposto"];
                    // Products copied from the server are always written with ParaCriar 0.
                    mySqlitecmd.Parameters["@ParaCriar"].Value = 0;

                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;

                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Produtos({0})\n{1}", r_cod, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();




            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_ArmazensExistencia where vendedor=@Vendedor order by Armazem,Produto";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from ArmazensExistencia";

            mySqlitecmd.ExecuteNonQuery();


            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                // Stock rows are ordered by warehouse, then product. The error message for a
                // failing row names only the product code. A NULL product or warehouse becomes an
                // empty string through ToString before the insert.
                String r_cod = objReadercategorias["produto"].ToString();
                String r_arm = objReadercategorias["Armazem"].ToString();
                try
                {
                    mySqlitecmd.Parameters.Clear();
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into ArmazensExistencia (Produto,Armazem,Existencia,lote,localizacao,datafabrico,datavalidade)");
                    SqlInsert.Append(" Values (@Produto,@Armazem,@Existencia,@lote,@localizacao,@datafabrico,@datavalidade)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();

                    mySqlitecmd.Parameters.Add("@Produto", DbType.String).Value = r_cod;
                    mySqlitecmd.Parameters.Add("@Armazem", DbType.String).Value = r_arm;

                    mySqlitecmd.Parameters.Add("@Lote", DbType.String).Value = objReadercategorias["lote"];
                    mySqlitecmd.Parameters.Add("@Localizacao", DbType.String).Value = objReadercategorias["localizacao"];
                    mySqlitecmd.Parameters.Add("@DataFabrico", DbType.String).Value = objReadercategorias["datafabrico"];
                    mySqlitecmd.Parameters.Add("@DataValidade", DbType.String).Value = objReadercategorias["datavalidade"];

                    mySqlitecmd.Parameters.Add("@Existencia", DbType.Currency).Value = objReadercategorias["Existencia"];

                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;

                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Armazens({0})\n{1}", r_cod, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();


            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_MovCliente where vendedor=@Vendedor order by cliente,data";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from MovCliente";

            mySqlitecmd.ExecuteNonQuery();
            mySqlitecmd.Parameters.Clear();
            mySqlitecmd.Parameters.Add("@Cliente", DbType.String);
            mySqlitecmd.Parameters.Add("@Data", DbType.String);
            mySqlitecmd.Parameters.Add("@DataVenc", DbType.String);
            mySqlitecmd.Parameters.Add("@Tipo", DbType.String);
            mySqlitecmd.Parameters.Add("@Numero", DbType.String);
            mySqlitecmd.Parameters.Add("@Afecta", DbType.String);
            mySqlitecmd.Parameters.Add("@TotalDoc", DbType.Currency);
            mySqlitecmd.Parameters.Add("@SaldoDoc", DbType.Currency);
            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                String r_cli = objReadercategorias["Cliente"].ToString();
                // Data goes through ToString(), so a date value arrives in the current culture's
                // text form. DataVenc, by contrast, is handed over as the raw column value and
                // converted by the SQLite provider.
                String r_dat = objReadercategorias["data"].ToString();
                try
                {
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into MovCliente (Cliente,Data,DataVenc,Tipo,Numero,Afecta,TotalDoc,SaldoDoc)");
                    SqlInsert.Append(" Values (@Cliente,@Data,@DataVenc,@Tipo,@Numero,@Afecta,@TotalDoc,@SaldoDoc)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();
                    mySqlitecmd.Parameters["@Cliente"].Value = r_cli;
                    mySqlitecmd.Parameters["@Data"].Value = r_dat;
                    mySqlitecmd.Parameters["@DataVenc"].Value = objReadercategorias["datavenc"];
                    mySqlitecmd.Parameters["@Tipo"].Value = objReadercategorias["tipo"];
                    mySqlitecmd.Parameters["@Numero"].Value = objReadercategorias["numero"];
                    mySqlitecmd.Parameters["@Afecta"].Value = objReadercategorias["afecta"];
                    mySqlitecmd.Parameters["@TotalDoc"].Value = objReadercategorias["totaldoc"];
                    mySqlitecmd.Parameters["@SaldoDoc"].Value = objReadercategorias["saldodoc"];
                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;
                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Movimentos Clientes({0})\n{1}", r_cli, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();

            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_MovProduto where vendedor=@Vendedor order by cliente,produto,data";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from MovProduto";

            mySqlitecmd.ExecuteNonQuery();

            // Here the reader is opened before the parameters are declared, and the order does not
            // matter. The reader belongs to conn, the parameters belong to the SQLite command, and
            // no insert runs until the loop begins.
            objReadercategorias = mySqlcmd.ExecuteReader();
            mySqlitecmd.Parameters.Clear();
            mySqlitecmd.Parameters.Add("@Cliente", DbType.String);
            mySqlitecmd.Parameters.Add("@Produto", DbType.String);
            mySqlitecmd.Parameters.Add("@Data", DbType.String);
            mySqlitecmd.Parameters.Add("@Tipo", DbType.String);
            mySqlitecmd.Parameters.Add("@Numero", DbType.String);
            mySqlitecmd.Parameters.Add("@AfectaStk", DbType.String);
            mySqlitecmd.Parameters.Add("@AfectaCli", DbType.String);
            mySqlitecmd.Parameters.Add("@Quantidade", DbType.Currency);
            mySqlitecmd.Parameters.Add("@Preco", DbType.Currency);
            mySqlitecmd.Parameters.Add("@Desconto1", DbType.Currency);
            mySqlitecmd.Parameters.Add("@Desconto2", DbType.Currency);
            mySqlitecmd.Parameters.Add("@Desconto3", DbType.Currency);
            mySqlitecmd.Parameters.Add("@Bonus", DbType.String);

            while (objReadercategorias.Read())
            {
                String r_cli = objReadercategorias["Cliente"].ToString();
                String r_pro = objReadercategorias["produto"].ToString();
                try
                {
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into MovProduto (Cliente,Produto,Data,Tipo,Numero,AfectaStk,AfectaCli,Quantidade,Preco,Desconto1,Desconto2,Desconto3,Bonus)");
                    SqlInsert.Append(" Values (@Cliente,@Produto,@Data,@Tipo,@Numero,@AfectaStk,@AfectaCli,@Quantidade,@Preco,@Desconto1,@Desconto2,@Desconto3,@Bonus)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();
                    mySqlitecmd.Parameters["@Cliente"].Value = r_cli;
                    mySqlitecmd.Parameters["@Produto"].Value = r_pro;
                    // Data goes in as the raw column value here, while the MovCliente step first
                    // turns its Data into text with ToString. The two SQLite tables may therefore
                    // hold dates in different text forms.
                    mySqlitecmd.Parameters["@Data"].Value = objReadercategorias["data"];
                    mySqlitecmd.Parameters["@Tipo"].Value = objReadercategorias["tipo"];
                    mySqlitecmd.Parameters["@Numero"].Value = objReadercategorias["numero"];
                    mySqlitecmd.Parameters["@AfectaStk"].Value = objReadercategorias["afectastk"];
                    mySqlitecmd.Parameters["@AfectaCli"].Value = objReadercategorias["afectacli"];
                    mySqlitecmd.Parameters["@Quantidade"].Value = objReadercategorias["quantidade"];
                    mySqlitecmd.Parameters["@Preco"].Value = objReadercategorias["preco"];
                    mySqlitecmd.Parameters["@Desconto1"].Value = objReadercategorias["desconto1"];
                    mySqlitecmd.Parameters["@Desconto2"].Value = objReadercategorias["desconto2"];
                    mySqlitecmd.Parameters["@Desconto3"].Value = objReadercategorias["desconto3"];
                    mySqlitecmd.Parameters["@Bonus"].Value = objReadercategorias["bonus"];
                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;
                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro. Movimento Produtos({0},{1})\n{2}", r_cli, r_pro, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();

            // This step has its own try with an empty catch. An exception from the delete, a page
            // query or a reader that no inner handler catches is dropped there. The method then
            // goes on to Bonus with the discount rows copied so far. The error text of a failing
            // row insert still lands in r_erro.
            try
            {
                qtd = 0;
                mySqlitecmd.Dispose();
                mySqlitecmd = new SQLiteCommand();
                mySqlitecmd.Connection = sqLiteconn;

                mySqlitecmd.CommandText = "Delete from TabDescontos";

                mySqlitecmd.ExecuteNonQuery();

                // Discounts are read in pages of 1000 keyed on numregisto, and r_reg holds the
                // last one read. After a page ending at numregisto 1000, the next query asks for
                // numregisto > 1000. The loop stops at the first empty page. Rows must have
                // unique, rising numregisto values, since a row sharing the value that ends a page
                // is not fetched again.
                int r_reg = 0;
                while (true)
                {
                    bool r_continuar = false;
                    // Each page gets a new SqlCommand whose text carries the current r_reg,
                    // together with its own @Vendedor parameter. For the first page r_reg is 0, so
                    // every row with numregisto greater than 0 qualifies, up to the first 1000 in
                    // order.
                    mySqlcmd = new SqlCommand();
                    // r_reg comes from MainMod.drint, so only an int is formatted into the query
                    // text.
                    mySqlcmd.CommandText = string.Format("Select top 1000 * from PDA_TabDescontos where vendedor=@Vendedor and numregisto>{0} order by numregisto ", r_reg);
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    SqlDataReader objReaderDesc = mySqlcmd.ExecuteReader();
                    while (objReaderDesc.Read())
                    {
                        // r_continuar turns true for any row read, even one whose insert then
                        // fails. A page whose single row fails therefore still leads to a further
                        // query. Only a page with no rows at all ends the loop.
                        r_continuar = true;
                        r_reg = MainMod.drint(objReaderDesc["numregisto"]);
                        String r_cli = objReaderDesc["Cliente"].ToString();
                        String r_pro = objReaderDesc["produto"].ToString();
                        // Each discount row gets its own SQLite command with freshly added
                        // parameters. After a successful insert it is disposed and set to null, so
                        // the null check after the try finds nothing left to dispose.
                        SQLiteCommand mySqlitecmdDesc = new SQLiteCommand();
                        try
                        {
                            mySqlitecmdDesc.Connection = sqLiteconn;
                            StringBuilder SqlInsert = new StringBuilder();
                            SqlInsert.Append("Insert into TabDescontos (Cliente,Produto,Armazem,DataInicial,DataFinal,PrecoDesc,PrecoDigit,Desc1Digit,Desc2Digit,Desc3Digit,DescCli,DescPro,PrecoPro)");
                            SqlInsert.Append(" Values (@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@PrecoDesc,@PrecoDigit,@Desc1Digit,@Desc2Digit,@Desc3Digit,@DescCli,@DescPro,@PrecoPro)");
                            mySqlitecmdDesc.CommandText = SqlInsert.ToString();
                            mySqlitecmdDesc.Parameters.Add("@Cliente", DbType.String).Value = r_cli;
                            mySqlitecmdDesc.Parameters.Add("@Produto", DbType.String).Value = r_pro;
                            mySqlitecmdDesc.Parameters.Add("@Armazem", DbType.String).Value = objReaderDesc["armazem"];
                            mySqlitecmdDesc.Parameters.Add("@DataInicial", DbType.String).Value = objReaderDesc["datainicial"];
                            mySqlitecmdDesc.Parameters.Add("@DataFinal", DbType.String).Value = objReaderDesc["datafinal"];
                            mySqlitecmdDesc.Parameters.Add("@PrecoDesc", DbType.String).Value = objReaderDesc["precodesc"];
                            mySqlitecmdDesc.Parameters.Add("@PrecoDigit", DbType.Currency).Value = objReaderDesc["precodigit"];
                            mySqlitecmdDesc.Parameters.Add("@Desc1Digit", DbType.Currency).Value = objReaderDesc["desc1digit"];
                            mySqlitecmdDesc.Parameters.Add("@Desc2Digit", DbType.Currency).Value = objReaderDesc["desc2digit"];
                            mySqlitecmdDesc.Parameters.Add("@Desc3Digit", DbType.Currency).Value = objReaderDesc["desc3digit"];
                            mySqlitecmdDesc.Parameters.Add("@DescCli", DbType.String).Value = objReaderDesc["desccli"];
                            mySqlitecmdDesc.Parameters.Add("@DescPro", DbType.String).Value = objReaderDesc["descPro"];
                            mySqlitecmdDesc.Parameters.Add("@PrecoPro", DbType.String).Value = objReaderDesc["precopro"];
                            mySqlitecmdDesc.ExecuteNonQuery();
                            mySqlitecmdDesc.Dispose();
                            mySqlitecmdDesc = null;
                            SqlInsert = null;
                            qtd++;

                        }
                        catch (Exception ex)
                        {
                            // The break leaves only this page. r_reg already points at the failing
                            // row, so the next page starts right after it and the remaining
                            // discounts are still copied; only the failing row is lost. Elsewhere,
                            // a failing row ends that table's step.
                            mySqlitecmdDesc.Dispose();
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Descontos({0},{1})\n{2}", r_cli, r_pro, ex.Message);
                            break;
                        }
                        if (mySqlitecmdDesc != null)
                        {
                            mySqlitecmdDesc.Dispose();
                        }
                    }
                    // The reader is closed after a full page and after a break alike. This frees
                    // conn for the next page query and, once the loop ends, for the Bonus step.
                    objReaderDesc.Close();
                    objReaderDesc = null;

                    if (!r_continuar)
                    {
                        break;
                    }
                }

            }
            catch
            {
            }






            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_Bonus where vendedor=@Vendedor order by cliente,produto,DataInicial,DataFinal";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from Bonus";

            mySqlitecmd.ExecuteNonQuery();
            mySqlitecmd.Parameters.Clear();
            mySqlitecmd.Parameters.Add("@Codigo", DbType.String);
            mySqlitecmd.Parameters.Add("@Cliente", DbType.String);
            mySqlitecmd.Parameters.Add("@Produto", DbType.String);
            mySqlitecmd.Parameters.Add("@Armazem", DbType.String);
            mySqlitecmd.Parameters.Add("@DataInicial", DbType.String);
            mySqlitecmd.Parameters.Add("@DataFinal", DbType.String);
            mySqlitecmd.Parameters.Add("@FormulaAcumulativa", DbType.String);
            mySqlitecmd.Parameters.Add("@FormulaPatamar", DbType.String);
            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                String r_cli = objReadercategorias["Cliente"].ToString();
                String r_pro = objReadercategorias["produto"].ToString();
                try
                {
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into Bonus (Codigo,Cliente,Produto,Armazem,DataInicial,DataFinal,FormulaAcumulativa,FormulaPatamar)");
                    SqlInsert.Append(" Values (@Codigo,@Cliente,@Produto,@Armazem,@DataInicial,@DataFinal,@FormulaAcumulativa,@FormulaPatamar)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();
                    mySqlitecmd.Parameters["@Codigo"].Value = objReadercategorias["codigo"];
                    mySqlitecmd.Parameters["@Cliente"].Value = r_cli;
                    mySqlitecmd.Parameters["@Produto"].Value = r_pro;
                    mySqlitecmd.Parameters["@Armazem"].Value = objReadercategorias["armazem"];
                    mySqlitecmd.Parameters["@DataInicial"].Value = objReadercategorias["datainicial"];
                    mySqlitecmd.Parameters["@DataFinal"].Value = objReadercategorias["datafinal"];
                    mySqlitecmd.Parameters["@FormulaAcumulativa"].Value = objReadercategorias["FormulaAcumulativa"];
                    mySqlitecmd.Parameters["@FormulaPatamar"].Value = objReadercategorias["FormulaPatamar"];
                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;
                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Bónus({0},{1})\n{2}", r_cli, r_pro, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();


            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_BonusPatamares where vendedor=@Vendedor order by Codigo";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from BonusPatamares";

            mySqlitecmd.ExecuteNonQuery();
            mySqlitecmd.Parameters.Clear();
            mySqlitecmd.Parameters.Add("@Codigo", DbType.String);
            mySqlitecmd.Parameters.Add("@LimiteMinimo", DbType.Currency);
            mySqlitecmd.Parameters.Add("@LimiteMaximo", DbType.Currency);
            mySqlitecmd.Parameters.Add("@BonusQuantidade", DbType.Currency);

            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                // r_cod is read before the try only so the error message can name the code. The
                // insert itself reads codigo from the reader again.
                String r_cod = objReadercategorias["Codigo"].ToString();
                try
                {
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into BonusPatamares (Codigo,LimiteMinimo,LimiteMaximo,BonusQuantidade)");
                    SqlInsert.Append(" Values (@Codigo,@LimiteMinimo,@LimiteMaximo,@BonusQuantidade)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();
                    mySqlitecmd.Parameters["@Codigo"].Value = objReadercategorias["codigo"];
                    mySqlitecmd.Parameters["@LimiteMinimo"].Value = objReadercategorias["limiteminimo"];
                    mySqlitecmd.Parameters["@LimiteMaximo"].Value = objReadercategorias["limitemaximo"];
                    mySqlitecmd.Parameters["@BonusQuantidade"].Value = objReadercategorias["bonusquantidade"];
                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;
                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Bónus Patamares({0})\n{1}", r_cod, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();

            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_TabObjectivos where vendedor=@Vendedor order by produto";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from TabObjectivos";

            mySqlitecmd.ExecuteNonQuery();

            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                // r_cod holds the product code only for the error message. Parameters are cleared
                // and added again for every row, the same pattern the Config and stock steps use.
                String r_cod = objReadercategorias["produto"].ToString();
                try
                {
                    mySqlitecmd.Parameters.Clear();
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into TabObjectivos (DataInicial,DataFinal,Produto,Quantidade)");
                    SqlInsert.Append(" Values (@DataInicial,@DataFinal,@Produto,@Quantidade)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();

                    mySqlitecmd.Parameters.Add("@DataInicial", DbType.String).Value = objReadercategorias["DataInicial"];
                    mySqlitecmd.Parameters.Add("@DataFinal", DbType.String).Value = objReadercategorias["DataFinal"];
                    mySqlitecmd.Parameters.Add("@Produto", DbType.String).Value = objReadercategorias["Produto"];
                    mySqlitecmd.Parameters.Add("@Quantidade", DbType.Currency).Value = objReadercategorias["Quantidade"];

                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;

                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Objectivos({0})\n{1}", r_cod, ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();

            qtd = 0;
            mySqlcmd = new SqlCommand();
            mySqlcmd.CommandText = "Select * from PDA_PagaComo where vendedor=@Vendedor order by codigo";
            mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

            mySqlcmd.Connection = conn;

            mySqlitecmd.Dispose();
            mySqlitecmd = new SQLiteCommand();
            mySqlitecmd.Connection = sqLiteconn;

            mySqlitecmd.CommandText = "Delete from PagaComo";

            mySqlitecmd.ExecuteNonQuery();

            objReadercategorias = mySqlcmd.ExecuteReader();
            while (objReadercategorias.Read())
            {
                try
                {
                    mySqlitecmd.Parameters.Clear();
                    StringBuilder SqlInsert = new StringBuilder();
                    SqlInsert.Append("Insert into PagaComo (Codigo,Descricao)");
                    SqlInsert.Append(" Values (@codigo,@descricao)");
                    mySqlitecmd.CommandText = SqlInsert.ToString();

                    mySqlitecmd.Parameters.Add("@codigo", DbType.String).Value = objReadercategorias["codigo"];
                    mySqlitecmd.Parameters.Add("@descricao", DbType.String).Value = objReadercategorias["descricao"];


                    mySqlitecmd.ExecuteNonQuery();
                    qtd++;

                }
                catch (Exception ex)
                {
                    r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Formas de Pagamento\n{0}", ex.Message);
                    break;
                }
            }
            objReadercategorias.Close();

                    qtd = 0;
                    mySqlcmd = new SqlCommand();
                    mySqlcmd.CommandText = "Select * from PDA_ClienteProdutos where vendedor=@Vendedor order by Cliente";
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    mySqlitecmd.Dispose();
                    mySqlitecmd = new SQLiteCommand();
                    mySqlitecmd.Connection = sqLiteconn;

                    mySqlitecmd.CommandText = "Delete from ClienteProdutos";

                    mySqlitecmd.ExecuteNonQuery();

                    objReadercategorias = mySqlcmd.ExecuteReader();
                    while (objReadercategorias.Read())
                    {
                        try
                        {
                            mySqlitecmd.Parameters.Clear();
                            StringBuilder SqlInsert = new StringBuilder();
                            // SQLite matches table names without regard to case, so
                            // CLienteProdutos here refers to the ClienteProdutos table emptied
                            // above.
                            SqlInsert.Append("Insert into CLienteProdutos (Cliente,Produto)");
                            SqlInsert.Append(" Values (@cliente,@produto)");
                            mySqlitecmd.CommandText = SqlInsert.ToString();

                            mySqlitecmd.Parameters.Add("@cliente", DbType.String).Value = objReadercategorias["cliente"];
                            mySqlitecmd.Parameters.Add("@produto", DbType.String).Value = objReadercategorias["produto"];


                            mySqlitecmd.ExecuteNonQuery();

                        }
                        catch (Exception ex)
                        {
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Produtos por Cliente\n{0}", ex.Message);
                            break;
                        }
                    }
                    objReadercategorias.Close();

                    qtd = 0;
                    mySqlcmd = new SqlCommand();
                    mySqlcmd.CommandText = "Select * from PDA_ProdutosInventario where vendedor=@Vendedor order by Produto";
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    mySqlitecmd.Dispose();
                    mySqlitecmd = new SQLiteCommand();
                    mySqlitecmd.Connection = sqLiteconn;

                    mySqlitecmd.CommandText = "Delete from ProdutosInventario";

                    mySqlitecmd.ExecuteNonQuery();

                    objReadercategorias = mySqlcmd.ExecuteReader();
                    while (objReadercategorias.Read())
                    {
                        try
                        {
                            mySqlitecmd.Parameters.Clear();
                            StringBuilder SqlInsert = new StringBuilder();
                            SqlInsert.Append("Insert into ProdutosInventario (grupo,familia,subfamilia,tipoproduto,produto,produtodescricao,armazem,localizacao,lote,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornecedor)");
                            SqlInsert.Append(" Values (@grupo,@familia,@subfamilia,@tipoproduto,@produto,@produtodescricao,@armazem,@localizacao,@lote,@estacao,@sexo,@referencia,@modelo,@cor,@tamanho,@comprimento,@fornecedor)");
                            mySqlitecmd.CommandText = SqlInsert.ToString();

                            mySqlitecmd.Parameters.Add("@grupo", DbType.String).Value = objReadercategorias["grupo"];
                            mySqlitecmd.Parameters.Add("@familia", DbType.String).Value = objReadercategorias["familia"];
                            mySqlitecmd.Parameters.Add("@subfamilia", DbType.String).Value = objReadercategorias["subfamilia"];
                            mySqlitecmd.Parameters.Add("@tipoproduto", DbType.String).Value = objReadercategorias["tipoproduto"];
                            mySqlitecmd.Parameters.Add("@produto", DbType.String).Value = objReadercategorias["produto"];
                            mySqlitecmd.Parameters.Add("@produtodescricao", DbType.String).Value = objReadercategorias["produtodescricao"];
                            mySqlitecmd.Parameters.Add("@armazem", DbType.String).Value = objReadercategorias["armazem"];
                            mySqlitecmd.Parameters.Add("@localizacao", DbType.String).Value = objReadercategorias["localizacao"];
                            mySqlitecmd.Parameters.Add("@lote", DbType.String).Value = objReadercategorias["lote"];
                            mySqlitecmd.Parameters.Add("@estacao", DbType.String).Value = objReadercategorias["estacao"];
                            mySqlitecmd.Parameters.Add("@sexo", DbType.String).Value = objReadercategorias["sexo"];
                            mySqlitecmd.Parameters.Add("@referencia", DbType.String).Value = objReadercategorias["referencia"];
                            mySqlitecmd.Parameters.Add("@modelo", DbType.String).Value = objReadercategorias["modelo"];
                            mySqlitecmd.Parameters.Add("@cor", DbType.String).Value = objReadercategorias["cor"];
                            mySqlitecmd.Parameters.Add("@tamanho", DbType.String).Value = objReadercategorias["tamanho"];
                            mySqlitecmd.Parameters.Add("@comprimento", DbType.String).Value = objReadercategorias["comprimento"];
                            mySqlitecmd.Parameters.Add("@fornecedor", DbType.String).Value = objReadercategorias["fornecedor"];


                            mySqlitecmd.ExecuteNonQuery();

                        }
                        catch (Exception ex)
                        {
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de ProdutosInventario\n{0}", ex.Message);
                            break;
                        }
                    }
                    objReadercategorias.Close();

                     qtd = 0;
                    mySqlcmd = new SqlCommand();
                    mySqlcmd.CommandText = "Select * from PDA_ProdutosInventarioTabelas where vendedor=@Vendedor order by Tabela,Codigo";
                    mySqlcmd.Parameters.AddWithValue("@Vendedor", Vendedor);

                    mySqlcmd.Connection = conn;

                    mySqlitecmd.Dispose();
                    mySqlitecmd = new SQLiteCommand();
                    mySqlitecmd.Connection = sqLiteconn;

                    mySqlitecmd.CommandText = "Delete from ProdutosInventarioTabelas";

                    mySqlitecmd.ExecuteNonQuery();

                    objReadercategorias = mySqlcmd.ExecuteReader();
                    while (objReadercategorias.Read())
                    {
                        try
                        {
                            mySqlitecmd.Parameters.Clear();
                            StringBuilder SqlInsert = new StringBuilder();
                            SqlInsert.Append("Insert into ProdutosInventarioTabelas (Tabela,Codigo,Descricao)");
                            SqlInsert.Append(" Values (@Tabela,@Codigo,@Descricao)");
                            mySqlitecmd.CommandText = SqlInsert.ToString();

                            mySqlitecmd.Parameters.Add("@Tabela", DbType.String).Value = objReadercategorias["tabela"];
                            mySqlitecmd.Parameters.Add("@Codigo", DbType.String).Value = objReadercategorias["codigo"];
                            mySqlitecmd.Parameters.Add("@Descricao", DbType.String).Value = objReadercategorias["Descricao"];

                            mySqlitecmd.ExecuteNonQuery();

                        }
                        catch (Exception ex)
                        {
                            r_erro = string.Format("exp_Ocorreu um erro.\nTabela de Produtos por Cliente\n{0}", ex.Message);
                            break;
                        }
                    }
                    objReadercategorias.Close();

                    conn.Close();
                    Resultado = true;
                }
                catch (Exception ex)
                {
                    // This catch handles any exception from the block above that no narrower
                    // handler caught, including one thrown while creating the global temporary
                    // table. It closes whichever data connections are open and records exp_ text.
                    // It then falls through to the shared tail below instead of returning.
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                    if (sqLiteconn.State == ConnectionState.Open)
                    {
                        sqLiteconn.Close();
                    }
                    r_erro = string.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}",ex.Message);

                }
                // This tail runs after both the normal end and the catch above, so each close is
                // guarded by a State check. On the catch path both connections are already closed,
                // and the checks skip them.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (sqLiteconn.State == ConnectionState.Open)
                {
                    // Reached only while the SQLite connection is still open. When the catch above
                    // has already closed it, this is skipped.
                    myCommand.CommandText = "PRAGMA synchronous = 1";
                    myCommand.ExecuteNonQuery();
                    sqLiteconn.Close();
                }

                // After these three disposals only oConn stays open. It remains open until the
                // lock is released after the file read.
                myCommand.Dispose();
                conn.Dispose();
                sqLiteconn.Dispose();

                FileStream oFileStream = null;
                // The file is opened only after sqLiteconn has been disposed. This constructor
                // asks for read-write access and shares the file for reading only, so it fails
                // while another handle has the file open for writing. The length is cast to int,
                // so the file must stay under 2 GB to fit one array.
                oFileStream = new FileStream(databasefich, System.IO.FileMode.Open);
                byte[] Dados = new Byte[oFileStream.Length];
                oFileStream.Read(Dados, 0, (int)oFileStream.Length);
                oFileStream.Close();
                // Base64 turns every 3 bytes into 4 characters, so a 3,000,000-byte file becomes a
                // 4,000,000-character string.
                r_erro = Convert.ToBase64String(Dados);



                    // The lock is released after the file has been read and before it is deleted.
                    MainMod.LockVendedor(oConn, db, Vendedor, true);

                oConn.Close();
                oConn.Dispose();

                // The delete comes after oConn is closed and the lock released. A slow or failing
                // delete therefore does not keep the seller locked.
                try
                {
                    // A failed delete is only logged in the event log. The string built above is
                    // still returned, and the file stays on disk.
                    System.IO.File.Delete(databasefich);
                }
                catch (Exception ex)
                {
                    MainMod.WriteEventLog(ex, "SQLToDevice", "DeleteFile", EventLogEntryType.Error);
                }

                DateTime Fim = DateTime.Now;
                TimeSpan duracao = Fim - Inicio;
                
                // Base64 text is made only of letters, digits, plus, slash and equals signs and
                // never contains an underscore. A result from this return therefore cannot start
                // with the exp_ prefix that marks the error exits.
                return r_erro;
            }
            catch (Exception ex)
            {
                MainMod.LockVendedor(oConn, db, Vendedor, true);
                oConn.Close();
                oConn.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }
            }
        }
    }
