/*
 * Builds a SQLite file for one seller's device from SQL Server data and returns its bytes as
 * Base64, or a text starting with "exp_" when something fails. A lock on the seller is taken
 * through a first connection and held until the end, while a second connection does all the
 * reading. The server side first fills the PDA_* tables, either by starting a SQL Server Agent job
 * through msdb or through MainMod.ExecuteJobSteps, and the method polls PDA_Config until a row for
 * the seller shows up. Each device table is then emptied and refilled row by row from its PDA_*
 * source, Config first, because its decimal settings drive the price rounding used for Produtos.
 * Finally the file is read, encoded and deleted, and the seller is released.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Diagnostics;

namespace AndroidImportService
{
    public partial class cMobilVet
    {
        /// <summary>
        /// Returns either Base64 or a text that begins with "exp_", and callers tell the two apart
        /// by that prefix. s, db, u and p go to MainMod.ConnStrManual to build the connections to
        /// the seller database and to msdb. Vendedor is the seller code used in every filtered
        /// query, in the lock and in the job and temporary table names. pp and cecnVend are not
        /// read in this body.
        /// </summary>
        public string SQLToDevice(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
        {
            // nf holds the result throughout. It stays empty while every step succeeds, gets an
            // "exp_" message when a step fails, and is replaced by the Base64 text of the file
            // only when it is still empty at the end.
            String nf = "";
            bool ok = false;
            // This first connection is used only for the seller lock. It stays open from the lock
            // until the lock is given back, so the lock lives on a session separate from the reads
            // on cn2.
            SqlConnection cn = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            // Several catch blocks store the exception they caught here, and later code builds the
            // message in nf from it.
            Exception ex;
            DateTime dataHoraInicio = DateTime.Now;

            try
            {
                // If this connection can't be opened the call ends at once. No lock has been taken
                // yet, so there is nothing to give back.
                cn.Open();
            }
            catch (Exception e)
            {
                ex = e;
                return "exp_" + ex.Message;
            }
            // Calling LockVendedor with false takes the lock for this seller in db. A false result
            // means the lock can't be had, so the call returns before any file is made or any
            // server table is touched. Every later path that returns calls LockVendedor with true
            // on the same connection to give the seller back.
            if ((MainMod.LockVendedor(cn, db, Vendedor, false) == false))
            {
                cn.Close();
                cn.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }
            // file3 is filled by CriaDatabaseMobilVet through ref with the path of the SQLite file
            // it creates. The same path is opened and deleted at the end.
            string file3;

            file3 = "";
            String cs = "";
            // This second connection to the same database carries the job checks, the polling and
            // every PDA_* read, so the lock connection cn is never busy with a data reader.
            SqlConnection cn2 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SQLiteConnection cs2 = null;
            SQLiteCommand cmd2 = null;
            DateTime t1 = DateTime.Now;
            try
            {
                // CriaDatabaseMobilVet returns the SQLite connection string for the new file, or
                // an "exp_" text that makes the SQLiteConnection constructor or Open fail and is
                // handed back by the catch below.
                cs = CriaDatabaseMobilVet(Vendedor, s, db, ref file3);
                cs2 = new SQLiteConnection(cs);

                cn2.Open();
                cs2.Open();
                cmd2 = new SQLiteCommand(cs2);
                // With the rollback journal off and synchronous at 0, SQLite skips the journal
                // writes and disk flushes on each insert, which makes the many single-row inserts
                // below much faster. A crash in the middle can leave the file damaged, and the
                // file is only sent after a run that completes. synchronous is set back to 1
                // before cs2 is closed.
                cmd2.CommandText = "PRAGMA journal_mode = OFF";
                cmd2.ExecuteNonQuery();
                cmd2.CommandText = "PRAGMA synchronous = 0";
                cmd2.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // The file can't be made or opened (or the second connection fails): the seller is
                // given back and every connection closed, as after a failed copy. An "exp_" text
                // from CriaDatabaseMobilVet is returned as it is.
                ex = e;
                MainMod.LockVendedor(cn, db, Vendedor, true);
                cn.Close();
                cn.Dispose();
                cn2.Dispose();
                if (cs2 != null) cs2.Dispose();
                return cs.StartsWith("exp_") ? cs : "exp_" + ex.Message;
            }

            // conta picks the branch below and also the end rule of the polling loop. Non-zero
            // means the job steps path was taken and has already finished, and 0 means an Agent
            // job was started and msdb has to be asked when its run ends.
            int conta = 0;
            try
            {
                // desde keeps DateTime.MinValue unless the Agent job is started. When conta is
                // non-zero the loop never reads it, because the || stops before
                // MainMod.JobTerminou is called.
                DateTime desde = DateTime.MinValue;
                try
                {
                    SqlCommand cmdJobs = new SqlCommand();
                    cmdJobs.Connection = cn2;
                    // Old PDA_Config rows for this seller are removed first, so the wait loop
                    // below only finds rows written by the export started in this call and not
                    // rows left from an earlier one.
                    cmdJobs.CommandText = "Delete from pda_config where vendedor=@v";
                    cmdJobs.Parameters.Add("@v", SqlDbType.NChar, 2).Value = Vendedor;
                    cmdJobs.ExecuteNonQuery();
                    // verifica se o job que trata das importações do MobilVet está criado
                    cmdJobs.CommandText = "Select COUNT(Name) from SysObjects With (NoLock) Where xtype='u' and name='tabjobs'";
                    //Verifica primeiro se a Tabela de JOBS existe
                    try
                    {
                        // If the table is missing, conta stays 0 and the second query is never
                        // run.
                        conta = MainMod.drint(cmdJobs.ExecuteScalar());
                        if (conta != 0)
                        {
                            cmdJobs.CommandText = "Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor";
                            // This parameter is added next to @v, which is still on the command
                            // from the delete, and that parameter is ignored because the new text
                            // doesn't use it.
                            cmdJobs.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            // se nao tiver nenhum Vendedor é porque a tabela de jobs está vazia!
                            conta = MainMod.drint(cmdJobs.ExecuteScalar());
                        }
                    }
                    catch (Exception e)
                    {
                        // conta keeps whatever was last assigned. When the first count succeeds
                        // with 1 and the second query then fails, conta is still 1 and the
                        // ExecuteJobSteps branch is taken, not the Agent job branch.
                        ex = e; // Continua com o 0
                    }

                    cmdJobs.Dispose();

                    // No TabJobs rows for this seller, or no TabJobs table at all, leads to
                    // starting the SQL Server Agent job built for this database and seller. For
                    // example, db "Loja" and Vendedor "01" give the job name "Loja - Export to PDA
                    // - (Vendedor 01)", which must match the job name as it exists in msdb.
                    if (conta == 0)
                    {
                        // Se conta=0 é porque não existem jobs!
                        string nomeJob = string.Format("{0} - Export to PDA - (Vendedor {1})", db, Vendedor);
                        // sp_start_job is run in msdb, so this connection uses the same server and
                        // credentials with "MSDB" as the database.
                        SqlConnection cnMsdb = new SqlConnection(MainMod.ConnStrManual(s, "MSDB", u, p));
                        cnMsdb.Open();
                        SqlCommand cmdjob = new SqlCommand();
                        cmdjob.Connection = cnMsdb;
                        // The server's time before the start; the loop below asks msdb whether a
                        // run of the job requested since then has finished.
                        cmdjob.CommandText = "Select GetDate()";
                        // The server clock is used instead of DateTime.Now, so the comparison
                        // MainMod.JobTerminou makes against msdb's run history is not thrown off
                        // by a clock gap between this machine and the server.
                        desde = (DateTime)cmdjob.ExecuteScalar();
                        cmdjob.CommandText = "exec sp_start_job @job_name = @nomeJob";
                        cmdjob.Parameters.Add("@nomeJob", SqlDbType.NVarChar, 128).Value = nomeJob;
                        // sp_start_job only asks the Agent to start the job and returns without
                        // waiting for it to finish. The wait happens in the polling loop below.
                        cmdjob.ExecuteNonQuery();
                        cmdjob.Dispose();
                        cnMsdb.Close();
                        cnMsdb.Dispose();
                    }
                    else
                    {
                        //esta rotina manda executar o job especifico no caso de existirem tarefas ligadas a Vendedor
                        nf = MainMod.ExecuteJobSteps(s, db, u, p, Vendedor);

                        // A non-blank text from the steps is returned unchanged after the seller
                        // is given back and both data connections are closed. No "exp_" prefix is
                        // added here, so the text itself has to carry whatever prefix the caller
                        // expects.
                        if (nf.Trim().Length != 0)
                        {
                            MainMod.LockVendedor(cn, db, Vendedor, true);
                            cn2.Close();
                            cs2.Close();
                            cn2.Dispose();
                            cs2.Dispose();
                            return nf;
                        }
                    }
                }
                catch (SqlException sqle)
                {
                    MainMod.LockVendedor(cn, db, Vendedor, true);
                    // The SQL error text is wrapped with the "exp_" prefix after the seller is
                    // released, and the SQLite file made above is not deleted on this path.
                    nf = string.Format("exp_Ocorreu um erro!\n{0}", sqle.Message);
                    cn2.Close();
                    cs2.Close();
                    cn2.Dispose();
                    cs2.Dispose();
                    return nf;
                }

                SqlCommand cmdPda;
                // Checks every 2 seconds for at least one PDA_Config row for this seller, so the
                // wait lasts as long as the job takes to write it, and the seller lock stays taken
                // meanwhile. Once the export has finished, a missing row ends the call with an
                // error: steps run by ExecuteJobSteps have all finished before the loop, and for
                // the Agent job msdb tells whether its run has ended. That is asked before the
                // count, so a row written just before the run ends is still found.
                while (true)
                {
                    // For example, with the Agent job still running and no row yet, terminou is
                    // false and contador is 0, so the loop waits. If the next pass finds that the
                    // run has ended and the count is still 0, the loop throws.
                    bool terminou = conta != 0 || MainMod.JobTerminou(cn2, db, Vendedor, desde);
                    cmdPda = new SqlCommand();
                    cmdPda.Connection = cn2;
                    cmdPda.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@Vendedor";
                    cmdPda.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                    // COUNT(*) returns an int in SQL Server, so the scalar casts straight to
                    // Int32.
                    int contador = (Int32)cmdPda.ExecuteScalar();
                    cmdPda.Dispose();

                    if (contador > 0)
                    {
                        break;
                    }
                    else if (terminou)
                    {
                        // This exception is caught by the outer catch, which puts its message
                        // after the generic "exp_" text. The seller is then released in the else
                        // branch near the end.
                        throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                    }
                    else
                    {
                        //Procedimentos de import demoram algum tempo a fazer até criar a tabela pelo que eu fui obrigado a fazer este espera até a tabela
                        //..estar criada e ai sim pode continuar o processo depois do if
                        MainMod.Espera(2000);  // Espera 2 segundos.
                    }
                }

                // The command and connection of the last loop pass are reused. The global
                // temporary table name joins the upper-cased seller and database codes, with any
                // "]" doubled so the bracketed name stays closed. For example, Vendedor "ab" and
                // db "Loja" give [##PDAABLOJA]. If a table with that name already exists,
                // ExecuteNonQuery throws and the outer catch returns an "exp_" text.
                cmdPda.CommandText = string.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )", Vendedor.ToUpper().Replace("]", "]]"), db.ToUpper().Replace("]", "]]"));
                cmdPda.ExecuteNonQuery();

                SqlCommand cmd = new SqlCommand();
                SQLiteCommand cmd1 = new SQLiteCommand();
                int tab = -1;
                long cnt;
                string comando = "";
                SqlCommand cmdSQLServico = new SqlCommand();
                cmdSQLServico.Connection = cn2; ;
                // Only the first row of PDA_Servico is read. When the table is empty, comando
                // stays an empty string, and that value is stored in every Config row inserted
                // below.
                cmdSQLServico.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drem = cmdSQLServico.ExecuteReader();
                if (drem.Read())
                {
                    comando = drem["Comando"].ToString();
                }
                drem.Close();
                drem.Dispose();
                cmdSQLServico.Dispose();

                cnt = 0;
                tab += 1;

                cmd = new SqlCommand();
                // Each PDA_* query on cn2 opens a data reader, and a SqlConnection allows only one
                // open reader unless multiple active result sets are enabled. Each reader below is
                // therefore closed before the next query runs on cn2.
                cmd.CommandText = "Select * from PDA_Config where vendedor=@Vendedor ";
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;

                // cmd1 is disposed and recreated here and again before some later tables. Where
                // that happens, no parameter from the previous table stays on the command.
                cmd1.Dispose();
                cmd1 = new SQLiteCommand();
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Config";
                // Each device table is emptied before it is filled, so the file holds only the
                // rows copied in this call.
                cmd1.ExecuteNonQuery();

                SqlDataReader dr = cmd.ExecuteReader();
                // Every table loop works the same way. A row that fails to insert stops that
                // table's loop and writes its message to nf, but the following tables are still
                // copied. When several tables fail, nf holds the last message set, and any
                // non-empty nf means no file is returned.
                while (dr.Read())
                {
                    try
                    {
                        // For Config the parameters are cleared and added again for every row,
                        // because they are created together with their values.
                        cmd1.Parameters.Clear();
                        StringBuilder sql = new StringBuilder();
                        sql.Append("Insert into Config (");
                        sql.Append("NomeEmpresa,Armazem, ArmazemDescricao, Utilizador,VendedorNome,");
                        sql.Append("TabDescontosMandaDataVazia,TipoPreco,Preco,TipoDesconto,Desconto1,Desconto2,Desconto3,");
                        sql.Append("DecimaisPreco,DecimaisQuantidade,DecimaisGeral,Fornecedor_Contribuinte,Fornecedor_CodigoECN,");
                        sql.Append("AlteraPrecos,AlteraDescontos,TipoRec,UltNumeroRec,TipoRec1,UltNumeroRec1,");
                        sql.Append("MovimentaClientesBloqueados,EmpresaCab1,EmpresaCab2,EmpresaCab3,EmpresaCab4,EmpresaCab5,EmpresaCab6,");
                        sql.Append("EmpresaCab7,PodeLancarZero,FornecedorDefault,ProdutoDefault,SubCentro,UltimaImportacao,");
                        sql.Append("UltimaExportacao, Comando, AplicaDesc_Insem, AplicaDesc_Vet)");
                        sql.Append(" Values (");
                        sql.Append("@NomeEmpresa,@Armazem,@ArmazemDescricao, @Utilizador,@VendedorNome,");
                        sql.Append("@TabDescontosMandaDataVazia,@TipoPreco,@Preco,@TipoDesconto,@Desconto1,@Desconto2,@Desconto3,");
                        sql.Append("@DecimaisPreco,@DecimaisQuantidade,@DecimaisGeral,@Fornecedor_Contribuinte,@Fornecedor_CodigoECN,");
                        sql.Append("@AlteraPrecos,@AlteraDescontos,@TipoRec,@UltNumeroRec,@TipoRec1,@UltNumeroRec1,");
                        sql.Append("@MovimentaClientesBloqueados,@EmpresaCab1,@EmpresaCab2,@EmpresaCab3,@EmpresaCab4,@EmpresaCab5,@EmpresaCab6,");
                        sql.Append("@EmpresaCab7,@PodeLancarZero,@FornecedorDefault,@ProdutoDefault,@SubCentro,@UltimaImportacao,");
                        sql.Append("@UltimaExportacao, @Comando, @AplicaDesc_Insem, @AplicaDesc_Vet)");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters.Add("@NomeEmpresa", DbType.String).Value = dr["NomeEmpresa"];
                        cmd1.Parameters.Add("@Armazem", DbType.String).Value = dr["armazem"];
                        cmd1.Parameters.Add("@ArmazemDescricao", DbType.String).Value = dr["armazemDescricao"];
                        cmd1.Parameters.Add("@Utilizador", DbType.String).Value = dr["Utilizador"];
                        cmd1.Parameters.Add("@VendedorNome", DbType.String).Value = dr["VendedorDescricao"];
                        // The size 1 given to this parameter is carried on the parameter along
                        // with its value.
                        cmd1.Parameters.Add("@TabDescontosMandaDataVazia", DbType.String, 1).Value = dr["TabDescontosMandaDataVazia"];
                        cmd1.Parameters.Add("@TipoPreco", DbType.String).Value = dr["tipopreco"];
                        cmd1.Parameters.Add("@Preco", DbType.String).Value = dr["preco"];
                        cmd1.Parameters.Add("@TipoDesconto", DbType.String).Value = dr["tipodesconto"];
                        cmd1.Parameters.Add("@Desconto1", DbType.String).Value = dr["desconto1"];
                        cmd1.Parameters.Add("@Desconto2", DbType.String).Value = dr["desconto2"];
                        cmd1.Parameters.Add("@Desconto3", DbType.String).Value = dr["Desconto3"];
                        cmd1.Parameters.Add("@DecimaisPreco", DbType.Int16).Value = dr["DecimaisPreco"];
                        cmd1.Parameters.Add("@DecimaisQuantidade", DbType.Int16).Value = dr["DecimaisQuantidade"];
                        cmd1.Parameters.Add("@DecimaisGeral", DbType.Int16).Value = dr["DecimaisGeral"];
                        cmd1.Parameters.Add("@Fornecedor_Contribuinte", DbType.String).Value = dr["fornecedor_contribuinte"];
                        cmd1.Parameters.Add("@Fornecedor_CodigoECN", DbType.String).Value = dr["fornecedor_codigoecn"];
                        cmd1.Parameters.Add("@AlteraPrecos", DbType.String).Value = dr["AlteraPrecos"];
                        cmd1.Parameters.Add("@AlteraDescontos", DbType.String).Value = dr["AlteraDescontos"];
                        cmd1.Parameters.Add("@TipoRec", DbType.String).Value = dr["TipoRec"];
                        cmd1.Parameters.Add("@UltNumeroRec", DbType.String).Value = dr["UltNumeroRec"];
                        cmd1.Parameters.Add("@TipoRec1", DbType.String).Value = dr["TipoRec1"];
                        cmd1.Parameters.Add("@UltNumeroRec1", DbType.String).Value = dr["UltNumeroRec1"];
                        cmd1.Parameters.Add("@MovimentaClientesBloqueados", DbType.String).Value = dr["MovimentaClientesBloqueados"];
                        cmd1.Parameters.Add("@EmpresaCab1", DbType.String).Value = dr["Cabecalho1"];
                        cmd1.Parameters.Add("@EmpresaCab2", DbType.String).Value = dr["Cabecalho2"];
                        cmd1.Parameters.Add("@EmpresaCab3", DbType.String).Value = dr["Cabecalho3"];
                        cmd1.Parameters.Add("@EmpresaCab4", DbType.String).Value = dr["Cabecalho4"];
                        cmd1.Parameters.Add("@EmpresaCab5", DbType.String).Value = dr["Cabecalho5"];
                        cmd1.Parameters.Add("@EmpresaCab6", DbType.String).Value = dr["Cabecalho6"];
                        cmd1.Parameters.Add("@EmpresaCab7", DbType.String).Value = dr["Cabecalho7"];
                        cmd1.Parameters.Add("@PodeLancarZero", DbType.String).Value = dr["PermiteMovimentarPrecoVendaZero"];
                        cmd1.Parameters.Add("@FornecedorDefault", DbType.String).Value = dr["FornecedorDefault"];
                        cmd1.Parameters.Add("@ProdutoDefault", DbType.String).Value = dr["ProdutoDefault"];
                        cmd1.Parameters.Add("@SubCentro", DbType.String).Value = dr["SubCentro"];
                        // The local time of this machine is stored as text with a four-digit year
                        // and a 24-hour clock, marking when the device data was built.
                        // UltimaExportacao starts as an empty string.
                        cmd1.Parameters.Add("@UltimaImportacao", DbType.String).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        cmd1.Parameters.Add("@UltimaExportacao", DbType.String).Value = "";
                        cmd1.Parameters.Add("@Comando", DbType.String).Value = comando;
                        cmd1.Parameters.Add("@AplicaDesc_Insem", DbType.String).Value = dr["AplicaDesc_Insem"];
                        cmd1.Parameters.Add("@AplicaDesc_Vet", DbType.String).Value = dr["AplicaDesc_Vet"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                        //recebe valores de configuração para uso na conversão da receção dos valores muitos precisos
                        MainMod.Config_DecimaisPreco = MainMod.drint(dr["DecimaisPreco"]);
                        MainMod.Config_DecimaisQuantidade = MainMod.drint(dr["DecimaisQuantidade"]);
                        MainMod.Config_DecimaisGeral = MainMod.drint(dr["DecimaisGeral"]);
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Configurações\n{0}", ex.Message);
                        break;
                    }
                }
                dr.Close();

                //----------Clientes (nf=0 corresponde a boa importação caso contrário houve um erro e este já é mostrado)
                cnt = 0;
                // The same SqlCommand is reused for Clientes. Its parameters are cleared and
                // @Vendedor is added again so that exactly one parameter matches the new text.
                cmd.CommandText = "Select * from PDA_Clientes where vendedor=@Vendedor order by Codigo";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Clientes";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                // For Clientes, every parameter is declared once with its type before the loop,
                // and each row only overwrites the values. The insert text is rebuilt for each
                // row, but it is the same every time.
                cmd1.Parameters.Add("@Codigo", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@Deferencia", DbType.String);
                cmd1.Parameters.Add("@Morada", DbType.String);
                cmd1.Parameters.Add("@Localidade", DbType.String);
                cmd1.Parameters.Add("@CodigoPostal", DbType.String);
                cmd1.Parameters.Add("@Grupo", DbType.String);
                cmd1.Parameters.Add("@Familia", DbType.String);
                cmd1.Parameters.Add("@SubFamilia", DbType.String);
                cmd1.Parameters.Add("@Contribuinte", DbType.String);
                cmd1.Parameters.Add("@Situacao", DbType.String);
                cmd1.Parameters.Add("@Telefone", DbType.String);
                cmd1.Parameters.Add("@Telemovel", DbType.String);
                cmd1.Parameters.Add("@Fax", DbType.String);
                cmd1.Parameters.Add("@Email", DbType.String);
                cmd1.Parameters.Add("@LimiteCredito", DbType.Currency);
                cmd1.Parameters.Add("@Desconto1", DbType.Currency);
                cmd1.Parameters.Add("@Desconto2", DbType.Currency);
                cmd1.Parameters.Add("@Desconto3", DbType.Currency);
                cmd1.Parameters.Add("@Precario", DbType.String);
                cmd1.Parameters.Add("@Saldo", DbType.Currency);
                cmd1.Parameters.Add("@NumSercla", DbType.String);
                cmd1.Parameters.Add("@DecValor", DbType.Int16);
                cmd1.Parameters.Add("@DecDesc", DbType.Int16);
                cmd1.Parameters.Add("@DecIva", DbType.Int16);
                cmd1.Parameters.Add("@DecMerLin", DbType.Int16);
                cmd1.Parameters.Add("@DecDescLin", DbType.Int16);
                cmd1.Parameters.Add("@DecIvaLin", DbType.Int16);
                cmd1.Parameters.Add("@DecMerGeral", DbType.Int16);
                cmd1.Parameters.Add("@DecDescGeral", DbType.Int16);
                cmd1.Parameters.Add("@DecIvaGeral", DbType.Int16);
                cmd1.Parameters.Add("@DecTotalGeral", DbType.Int16);
                cmd1.Parameters.Add("@ArreValor", DbType.Int16);
                cmd1.Parameters.Add("@ArreDesc", DbType.Int16);
                cmd1.Parameters.Add("@ArreIva", DbType.Int16);
                cmd1.Parameters.Add("@ArreMerLin", DbType.Int16);
                cmd1.Parameters.Add("@ArreDescLin", DbType.Int16);
                cmd1.Parameters.Add("@ArreIvaLin", DbType.Int16);
                cmd1.Parameters.Add("@ArreMerGeral", DbType.Int16);
                cmd1.Parameters.Add("@ArreDescGeral", DbType.Int16);
                cmd1.Parameters.Add("@ArreIvaGeral", DbType.Int16);
                cmd1.Parameters.Add("@ArreTotalGeral", DbType.Int16);
                cmd1.Parameters.Add("@FormulaIVA", DbType.Int16);
                cmd1.Parameters.Add("@Diversos", DbType.Int16);
                cmd1.Parameters.Add("@CodigoPostal_Codigo", DbType.String);
                cmd1.Parameters.Add("@CondPag", DbType.Int16);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // The code is read before the try so the error message can name the failing
                    // row. For example, a failure on code C001 produces "Tabela de Clientes(C001)"
                    // followed by the exception text.
                    string codigo = dr["codigo"].ToString();
                    string descricao = dr["descricao"].ToString();

                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("Insert into Clientes (Codigo,Descricao,Deferencia,Morada,Localidade,CodigoPostal,");
                        sql.Append("Contribuinte,Situacao,Telefone,Telemovel,Fax,Email,");
                        sql.Append("LimiteCredito,Desconto1,Desconto2,Desconto3,Precario,Saldo,NumSercla, ");
                        sql.Append("DecValor, DecDesc, DecIva, DecMerLin, DecDescLin, DecIvaLin, DecMerGeral, ");
                        sql.Append("DecDescGeral, DecIvaGeral, DecTotalGeral, ArreValor, ArreDesc, ArreIva, ");
                        sql.Append("ArreMerLin, ArreDescLin, ArreIvaLin, ArreMerGeral, ArreDescGeral, ArreIvaGeral, ");
                        sql.Append("ArreTotalGeral, FormulaIVA, Diversos, CodigoPostal_Codigo, CondPag )");
                        sql.Append("Values (@Codigo,@Descricao,@Deferencia,@Morada,@Localidade,@CodigoPostal,");
                        sql.Append("@Contribuinte,@Situacao,@Telefone,@Telemovel,@Fax,@Email,");
                        sql.Append("@LimiteCredito,@Desconto1,@Desconto2,@Desconto3,@Precario,@Saldo,@NumSercla, ");
                        sql.Append("@DecValor, @DecDesc, @DecIva, @DecMerLin, @DecDescLin, @DecIvaLin, @DecMerGeral, ");
                        sql.Append("@DecDescGeral, @DecIvaGeral, @DecTotalGeral, @ArreValor, @ArreDesc, @ArreIva, ");
                        sql.Append("@ArreMerLin, @ArreDescLin, @ArreIvaLin, @ArreMerGeral, @ArreDescGeral, @ArreIvaGeral, ");
                        sql.Append("@ArreTotalGeral, @FormulaIVA,@Diversos, @CodigoPostal_Codigo, @CondPag )");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@Codigo"].Value = codigo;
                        cmd1.Parameters["@Descricao"].Value = descricao;
                        cmd1.Parameters["@Deferencia"].Value = dr["Deferencia"];
                        cmd1.Parameters["@Morada"].Value = dr["Morada"];
                        cmd1.Parameters["@Localidade"].Value = dr["Localidade"];
                        cmd1.Parameters["@CodigoPostal"].Value = dr["CodigoPostal"];
                        cmd1.Parameters["@Grupo"].Value = dr["Grupo"];
                        cmd1.Parameters["@Familia"].Value = dr["Familia"];
                        cmd1.Parameters["@SubFamilia"].Value = dr["SubFamilia"];
                        cmd1.Parameters["@Contribuinte"].Value = dr["Contribuinte"];
                        cmd1.Parameters["@Situacao"].Value = dr["Situacao"];
                        cmd1.Parameters["@Telefone"].Value = dr["Telefone"];
                        cmd1.Parameters["@Telemovel"].Value = dr["Telemovel"];
                        cmd1.Parameters["@Fax"].Value = dr["Fax"];
                        cmd1.Parameters["@Email"].Value = dr["Email"];
                        cmd1.Parameters["@LimiteCredito"].Value = dr["LimiteCredito"];
                        cmd1.Parameters["@Desconto1"].Value = dr["Desconto1"];
                        cmd1.Parameters["@Desconto2"].Value = dr["Desconto2"];
                        cmd1.Parameters["@Desconto3"].Value = dr["Desconto3"];
                        cmd1.Parameters["@Precario"].Value = dr["Precario"];
                        cmd1.Parameters["@Saldo"].Value = dr["Saldo"];
                        cmd1.Parameters["@NumSercla"].Value = dr["NumSercla"];
                        cmd1.Parameters["@DecValor"].Value = dr["DecValor"];
                        cmd1.Parameters["@DecDesc"].Value = dr["DecDesc"];
                        cmd1.Parameters["@DecIva"].Value = dr["DecIva"];
                        cmd1.Parameters["@DecMerLin"].Value = dr["DecMerLin"];
                        cmd1.Parameters["@DecDescLin"].Value = dr["DecDescLin"];
                        cmd1.Parameters["@DecIvaLin"].Value = dr["DecIvaLin"];
                        cmd1.Parameters["@DecMerGeral"].Value = dr["DecMerGeral"];
                        cmd1.Parameters["@DecDescGeral"].Value = dr["DecDescGeral"];
                        cmd1.Parameters["@DecIvaGeral"].Value = dr["DecIvaGeral"];
                        cmd1.Parameters["@DecTotalGeral"].Value = dr["DecTotalGeral"];
                        cmd1.Parameters["@ArreValor"].Value = dr["ArreValor"];
                        cmd1.Parameters["@ArreDesc"].Value = dr["ArreDesc"];
                        cmd1.Parameters["@ArreIva"].Value = dr["ArreIva"];
                        cmd1.Parameters["@ArreMerLin"].Value = dr["ArreMerLin"];
                        cmd1.Parameters["@ArreDescLin"].Value = dr["ArreDescLin"];
                        cmd1.Parameters["@ArreIvaLin"].Value = dr["ArreIvaLin"];
                        cmd1.Parameters["@ArreMerGeral"].Value = dr["ArreMerGeral"];
                        cmd1.Parameters["@ArreDescGeral"].Value = dr["ArreDescGeral"];
                        cmd1.Parameters["@ArreIvaGeral"].Value = dr["ArreIvaGeral"];
                        cmd1.Parameters["@ArreTotalGeral"].Value = dr["ArreTotalGeral"];
                        cmd1.Parameters["@FormulaIVA"].Value = dr["FormulaIVA"];
                        cmd1.Parameters["@Diversos"].Value = dr["Diversos"];
                        cmd1.Parameters["@CodigoPostal_Codigo"].Value = dr["CodigoPostal_Codigo"];
                        cmd1.Parameters["@CondPag"].Value = dr["CondPag"];

                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Clientes({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();


                // -------- Tabela de produtos
                cnt = 0;
                // A fresh SqlCommand is used for Produtos, which starts with no parameters before
                // @Vendedor is added.
                cmd = new SqlCommand();
                cmd.CommandText = "Select * from PDA_Produtos where vendedor=@Vendedor order by Codigo";
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Dispose();
                cmd1 = new SQLiteCommand();
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Produtos";
                cmd1.ExecuteNonQuery();

                //---------------- Neste caso no Produtos eu trato os preços com casas decimais tal como configurados
                cmd1.Parameters.Clear();
                // For Produtos the types are set once here, with Currency for the money and
                // quantity columns, and the loop only fills in values.
                cmd1.Parameters.Add("@Codigo", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@Situacao", DbType.String);
                cmd1.Parameters.Add("@Unidade", DbType.String);
                cmd1.Parameters.Add("@IvaIncluido", DbType.String);
                cmd1.Parameters.Add("@Grupo", DbType.String);
                cmd1.Parameters.Add("@Familia", DbType.String);
                cmd1.Parameters.Add("@SubFamilia", DbType.String);
                cmd1.Parameters.Add("@TaxaIva", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda1", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda2", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda3", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda4", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda5", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda6", DbType.Currency);
                cmd1.Parameters.Add("@PrecoVenda7", DbType.Currency);
                cmd1.Parameters.Add("@UltPrecoCusto", DbType.Currency);
                cmd1.Parameters.Add("@UltPrecoCompra", DbType.Currency);
                cmd1.Parameters.Add("@PrecoMedioCusto", DbType.Currency);
                cmd1.Parameters.Add("@Desconto1", DbType.Currency);
                cmd1.Parameters.Add("@Desconto2", DbType.Currency);
                cmd1.Parameters.Add("@Desconto3", DbType.Currency);
                cmd1.Parameters.Add("@Lote", DbType.String);
                cmd1.Parameters.Add("@Existencia", DbType.Currency);
                cmd1.Parameters.Add("@QtyConverteEtiquetas", DbType.Currency);
                cmd1.Parameters.Add("@ValorImposto", DbType.Currency);
                cmd1.Parameters.Add("@TabIva", DbType.String, 2);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["codigo"].ToString();
                    string descricao = dr["descricao"].ToString();

                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("Insert into Produtos (Codigo,Descricao,Situacao,Unidade,IvaIncluido, Grupo, Familia, SubFamilia, TaxaIva,");
                        sql.Append("PrecoVenda1,PrecoVenda2,PrecoVenda3,PrecoVenda4,PrecoVenda5,PrecoVenda6,PrecoVenda7,Desconto1,Desconto2,Desconto3,");
                        sql.Append("Lote,Existencia,QtyConverteEtiquetas,UltPrecoCusto,UltPrecoCompra,PrecoMedioCusto,ValorImposto, TabIva)");
                        sql.Append(" Values (");
                        sql.Append("@Codigo,@Descricao,@Situacao,@Unidade,@IvaIncluido, @Grupo, @Familia, @SubFamilia, @TaxaIva,@PrecoVenda1,");
                        sql.Append("@PrecoVenda2,@PrecoVenda3,@PrecoVenda4,@PrecoVenda5,@PrecoVenda6,@PrecoVenda7,@Desconto1,@Desconto2,@Desconto3,");
                        sql.Append("@Lote,@Existencia,@QtyConverteEtiquetas,@UltPrecoCusto,@UltPrecoCompra,@PrecoMedioCusto,@ValorImposto, @TabIva)");

                        // MainMod.drdecimal turns each price column into a decimal before
                        // rounding, so the values given to ArredondaVal are decimals and not raw
                        // column values.
                        decimal taxa = MainMod.drdecimal(dr["TaxaIva"]);
                        decimal pv1 = MainMod.drdecimal(dr["PrecoVenda1"]);
                        decimal pv2 = MainMod.drdecimal(dr["PrecoVenda2"]);
                        decimal pv3 = MainMod.drdecimal(dr["PrecoVenda3"]);
                        decimal pv4 = MainMod.drdecimal(dr["PrecoVenda4"]);
                        decimal pv5 = MainMod.drdecimal(dr["PrecoVenda5"]);
                        decimal pv6 = MainMod.drdecimal(dr["PrecoVenda6"]);
                        decimal pv7 = MainMod.drdecimal(dr["PrecoVenda7"]);
                        string iva = dr["IvaIncluido"].ToString();

                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@Codigo"].Value = codigo;
                        cmd1.Parameters["@Descricao"].Value = descricao;
                        cmd1.Parameters["@Situacao"].Value = dr["Situacao"];
                        cmd1.Parameters["@Unidade"].Value = dr["Unidade"];
                        cmd1.Parameters["@IvaIncluido"].Value = dr["IvaIncluido"];
                        cmd1.Parameters["@Grupo"].Value = dr["Grupo"];
                        cmd1.Parameters["@Familia"].Value = dr["Familia"];
                        cmd1.Parameters["@SubFamilia"].Value = dr["SubFamilia"];
                        cmd1.Parameters["@TaxaIva"].Value = dr["TaxaIva"];
                        // The seven sale prices go through MainMod.ArredondaVal with the price
                        // decimals taken from the Config rows above. For example, with
                        // Config_DecimaisPreco 2 a price stored as 12.3456 is written with two
                        // decimals.
                        cmd1.Parameters["@PrecoVenda1"].Value = MainMod.ArredondaVal(pv1, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda2"].Value = MainMod.ArredondaVal(pv2, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda3"].Value = MainMod.ArredondaVal(pv3, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda4"].Value = MainMod.ArredondaVal(pv4, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda5"].Value = MainMod.ArredondaVal(pv5, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda6"].Value = MainMod.ArredondaVal(pv6, MainMod.Config_DecimaisPreco, 1);
                        cmd1.Parameters["@PrecoVenda7"].Value = MainMod.ArredondaVal(pv7, MainMod.Config_DecimaisPreco, 1);
                     
                        // The cost prices are converted by MainMod.drdecimal but are not rounded,
                        // so they keep the precision they have on the server.
                        cmd1.Parameters["@UltPrecoCusto"].Value = MainMod.drdecimal(dr["UltPrecoCusto"]);
                        cmd1.Parameters["@UltPrecoCompra"].Value = MainMod.drdecimal(dr["UltPrecoCompra"]);
                        cmd1.Parameters["@PrecoMedioCusto"].Value = MainMod.drdecimal(dr["PrecoMedioCusto"]);
                        cmd1.Parameters["@Desconto1"].Value = dr["Desconto1"];
                        cmd1.Parameters["@Desconto2"].Value = dr["Desconto2"];
                        cmd1.Parameters["@Desconto3"].Value = dr["Desconto3"];
                        cmd1.Parameters["@Lote"].Value = dr["Lote"];
                        cmd1.Parameters["@Existencia"].Value = dr["Existencia"];
                        cmd1.Parameters["@QtyConverteEtiquetas"].Value = dr["QtyConverteEtiquetas"];
                        cmd1.Parameters["@ValorImposto"].Value = dr["ValorImposto"];
                        cmd1.Parameters["@TabIva"].Value = dr["TabIva"];

                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Produtos({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                //---------Tabela de Animais
                cnt = 0;
                // Animais, Semen, Vendedores and TipoMov reuse cmd and cmd1 and only reset their
                // parameters, unlike the tables that get new command objects.
                cmd.CommandText = "Select * from PDA_Vet_TabAnimais where vendedor=@Vendedor order by NumSanitario";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Animais";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                cmd1.Parameters.Add("@NumSanitario", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@Tipo", DbType.String);
                cmd1.Parameters.Add("@Raca", DbType.String);
                cmd1.Parameters.Add("@Activo", DbType.String);
                cmd1.Parameters.Add("@DiasQuebraParto", DbType.Int16);
                cmd1.Parameters.Add("@DiasGestacao", DbType.Int16);
                cmd1.Parameters.Add("@ProprietarioActual", DbType.String);
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // For animals the row is named in error messages by NumSanitario and not by a
                    // Codigo column.
                    string codigo = dr["NumSanitario"].ToString();
                    string descricao = dr["descricao"].ToString();

                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO animais (NumSanitario, Descricao, Tipo, Raca, Activo, ProprietarioActual,DiasQuebraParto, DiasGestacao) ");
                        sql.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @ProprietarioActual,@DiasQuebraParto, @DiasGestacao ) ");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@NumSanitario"].Value = dr["NumSanitario"];
                        cmd1.Parameters["@Descricao"].Value = dr["Descricao"];
                        cmd1.Parameters["@Tipo"].Value = dr["Tipo"];
                        cmd1.Parameters["@Raca"].Value = dr["Raca"];
                        cmd1.Parameters["@Activo"].Value = dr["Activo"];
                        cmd1.Parameters["@DiasQuebraParto"].Value = dr["DiasQuebraParto"];
                        cmd1.Parameters["@DiasGestacao"].Value = dr["DiasGestacao"];
                        cmd1.Parameters["@ProprietarioActual"].Value = dr["ProprietarioActual"];
                        cmd1.ExecuteNonQuery();

                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Animais({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                //----------------Tabela de Sémen
                cnt = 0;
                // Semen rows are filtered by seller and ordered by NumSanitario, just like the
                // animal rows.
                cmd.CommandText = "Select * from PDA_Vet_TabSemen where vendedor=@Vendedor order by NumSanitario";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Semen";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                cmd1.Parameters.Add("@NumSanitario", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@Tipo", DbType.String);
                cmd1.Parameters.Add("@Raca", DbType.String);
                cmd1.Parameters.Add("@Activo", DbType.String);
                cmd1.Parameters.Add("@Fornecedor", DbType.String);
                cmd1.Parameters.Add("@Produto", DbType.String);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["NumSanitario"].ToString();
                    string descricao = dr["descricao"].ToString();
                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO Semen (NumSanitario, Descricao, Tipo, Raca, Activo, Fornecedor, Produto) ");
                        sql.Append("VALUES (@NumSanitario, @Descricao, @Tipo, @Raca, @Activo, @Fornecedor, @Produto) ");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@NumSanitario"].Value = dr["NumSanitario"];
                        cmd1.Parameters["@Descricao"].Value = dr["Descricao"];
                        cmd1.Parameters["@Tipo"].Value = dr["Tipo"];
                        cmd1.Parameters["@Raca"].Value = dr["Raca"];
                        cmd1.Parameters["@Activo"].Value = dr["Activo"];
                        cmd1.Parameters["@Fornecedor"].Value = dr["Fornecedor"];
                        cmd1.Parameters["@Produto"].Value = dr["Produto"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Semen({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                //------- Tabela de Vendedores
                cnt = 0;
                // This query has no seller filter, so the device gets every row of
                // PDA_Vet_Vendedores. The @Vendedor parameter left on cmd from the previous table
                // is not used by this text.
                cmd.CommandText = string.Format("Select * from PDA_Vet_Vendedores order by Codigo");
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from Vendedores";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                cmd1.Parameters.Add("@Codigo", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@ArmazemINS", DbType.String);
                cmd1.Parameters.Add("@CodigoInseminador", DbType.String);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["codigo"].ToString();
                    string descricao = dr["descricao"].ToString();
                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO Vendedores (Codigo, Descricao, ArmazemINS,CodigoInseminador) ");
                        sql.Append("VALUES (@Codigo, @Descricao, @ArmazemINS, @CodigoInseminador ) ");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@Codigo"].Value = dr["Codigo"];
                        cmd1.Parameters["@Descricao"].Value = dr["Descricao"];
                        cmd1.Parameters["@ArmazemINS"].Value = dr["ArmazemINS"];
                        cmd1.Parameters["@CodigoInseminador"].Value = dr["CodigoInseminador"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Vendedores({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                //-Forma de Pagamento
                cnt = 0;
                // A new SqlCommand and a new SQLiteCommand are made for PagaComo. Here cmd1's
                // parameters are added for each row after being cleared, like in Config.
                cmd = new SqlCommand();
                cmd.CommandText = "Select * from PDA_PagaComo where vendedor=@Vendedor order by codigo";
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;

                cmd1.Dispose();
                cmd1 = new SQLiteCommand();
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from PagaComo";
                cmd1.ExecuteNonQuery();

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        cmd1.Parameters.Clear();
                        StringBuilder sql = new StringBuilder();
                        sql.Append("Insert into PagaComo (Codigo,Descricao)");
                        sql.Append(" Values (@codigo,@descricao)");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters.Add("@codigo", DbType.String).Value = dr["codigo"];
                        cmd1.Parameters.Add("@descricao", DbType.String).Value = dr["descricao"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Formas de Pagamento\n{0}", ex.Message);
                        break;
                    }
                }
                dr.Close();

                //---------- Tabela de Tipos de Movimento
                cnt = 0;
                // TipoMov rows are ordered by Tipo, and that column becomes the Codigo of the
                // device row.
                cmd.CommandText = "Select * from PDA_Vet_TabTipoMov where vendedor=@Vendedor order by Tipo";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from TipoMov";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                cmd1.Parameters.Add("@Codigo", DbType.String);
                cmd1.Parameters.Add("@Descricao", DbType.String);
                cmd1.Parameters.Add("@AfectaCli", DbType.String);
                cmd1.Parameters.Add("@AfectaStk", DbType.String);
                // UltNumero, UltData and UltHash are copied as they are, so the device continues
                // from the same values held on the server.
                cmd1.Parameters.Add("@UltNumero", DbType.String);
                cmd1.Parameters.Add("@UltData", DbType.String);
                cmd1.Parameters.Add("@UltHash", DbType.String);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["Tipo"].ToString();
                    string descricao = dr["descricao"].ToString();

                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO TipoMov (Codigo, Descricao, AfectaCli, AfectaStk, UltNumero, UltData, UltHash) ");
                        sql.Append("VALUES (@Codigo, @Descricao, @AfectaCli, @AfectaStk, @UltNumero, @UltData, @UltHash ) ");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@Codigo"].Value = dr["Tipo"];
                        cmd1.Parameters["@Descricao"].Value = dr["Descricao"];
                        cmd1.Parameters["@AfectaCli"].Value = dr["AfectaCli"];
                        cmd1.Parameters["@AfectaStk"].Value = dr["AfectaStk"];
                        cmd1.Parameters["@UltNumero"].Value = dr["UltNumero"];
                        cmd1.Parameters["@UltData"].Value = dr["UltData"];
                        cmd1.Parameters["@UltHash"].Value = dr["UltHash"];

                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Tipos de Movimento({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                //----------- Tabela de Histórico de Movimentos
                cnt = 0;
                // The history rows are copied in date order. NR_MovPro is written as the literal 0
                // in the insert text, not taken from the source row.
                cmd.CommandText = "Select * from PDA_Vet_MovProduto where vendedor=@Vendedor order by data";
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from MovProdutoHist";
                cmd1.ExecuteNonQuery();

                cmd1.Parameters.Clear();
                cmd1.Parameters.Add("@Vendedor", DbType.String);
                cmd1.Parameters.Add("@Data", DbType.String);
                cmd1.Parameters.Add("@Cliente", DbType.String);
                cmd1.Parameters.Add("@Movimento", DbType.String);
                cmd1.Parameters.Add("@NumSanitario_ANIMAl", DbType.String);
                cmd1.Parameters.Add("@NumSanitario_Semen", DbType.String);
                cmd1.Parameters.Add("@Patologia", DbType.String);
                cmd1.Parameters.Add("@Produto", DbType.String);
                cmd1.Parameters.Add("@ProdutoDescricao", DbType.String);
                cmd1.Parameters.Add("@Quantidade", DbType.Currency);
                cmd1.Parameters.Add("@Preco", DbType.Currency);
                cmd1.Parameters.Add("@DescontoPer1", DbType.Currency);
                cmd1.Parameters.Add("@DescontoPer2", DbType.Currency);
                cmd1.Parameters.Add("@DescontoPer3", DbType.Currency);
                cmd1.Parameters.Add("@IvaTaxa", DbType.Currency);
                cmd1.Parameters.Add("@ObsLinha", DbType.String);

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["produto"].ToString();
                    string descricao = dr["produtodescricao"].ToString();
                    try
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO MovProdutoHist (Vendedor, Data, Cliente, Movimento, NumSanitario_ANIMAl, NumSanitario_Semen, Patologia, Produto, ProdutoDescricao, Quantidade, Preco, DescontoPer1, DescontoPer2, DescontoPer3, IvaTaxa, ObsLinha, NR_MovPro) ");
                        sql.Append("VALUES (@Vendedor, @Data, @Cliente, @Movimento, @NumSanitario_ANIMAl, @NumSanitario_Semen, @Patologia, @Produto, @ProdutoDescricao, @Quantidade, @Preco, @DescontoPer1, @DescontoPer2, @DescontoPer3, @IvaTaxa, @ObsLinha,0 ) ");
                        cmd1.CommandText = sql.ToString();
                        cmd1.Parameters["@Vendedor"].Value = dr["Vendedor"];
                        cmd1.Parameters["@Data"].Value = dr["Data"];
                        cmd1.Parameters["@Cliente"].Value = dr["Cliente"];
                        cmd1.Parameters["@Movimento"].Value = dr["Movimento"];
                        cmd1.Parameters["@NumSanitario_ANIMAl"].Value = dr["NumSanitario_ANIMAl"];
                        cmd1.Parameters["@NumSanitario_Semen"].Value = dr["NumSanitario_Semen"];
                        cmd1.Parameters["@Patologia"].Value = dr["Patologia"];
                        cmd1.Parameters["@Produto"].Value = dr["Produto"];
                        cmd1.Parameters["@ProdutoDescricao"].Value = dr["ProdutoDescricao"];
                        cmd1.Parameters["@Quantidade"].Value = dr["Quantidade"];
                        cmd1.Parameters["@Preco"].Value = dr["Preco"];
                        cmd1.Parameters["@DescontoPer1"].Value = dr["DescontoPer1"];
                        cmd1.Parameters["@DescontoPer2"].Value = dr["DescontoPer2"];
                        cmd1.Parameters["@DescontoPer3"].Value = dr["DescontoPer3"];
                        cmd1.Parameters["@IvaTaxa"].Value = dr["IvaTaxa"];
                        cmd1.Parameters["@ObsLinha"].Value = dr["ObsLinha"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Histórico({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                // --------------tabela dos armazens de existencias
                cnt = 0;
                cmd = new SqlCommand();
                // The GROUP BY already makes each product and warehouse pair unique, and Sum adds
                // up their stock. For example, rows (P1, A1, 3) and (P1, A1, 2) become a single
                // row (P1, A1, 5). Ordering by product and then warehouse fixes the insert order.
                cmd.CommandText = "Select distinct  Produto, Armazem, Sum(Existencia) as Existencia from PDA_ArmazensExistencia Where Vendedor=@Vendedor Group By Produto, Armazem Order By Produto, Armazem";
                // Unlike the other seller parameters, this one is declared with size 3.
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 3).Value = Vendedor;
                cmd.Connection = cn2;
                cmd1.Dispose();
                cmd1 = new SQLiteCommand();
                cmd1.Connection = cs2;
                cmd1.CommandText = "Delete from ArmazensExistencias";
                cmd1.ExecuteNonQuery();



                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string codigo = dr["produto"].ToString();
                    string Armz = dr["Armazem"].ToString();

                    try
                    {
                        cmd1.Parameters.Clear();
                        StringBuilder sql = new StringBuilder();
                        sql.Append("INSERT INTO ArmazensExistencias (Produto, Armazem, Existencia) ");
                        sql.Append("VALUES (@Produto, @Armazem, @Existencia) ");
                        cmd1.CommandText = sql.ToString();
                        // Here the parameters are added for each row after Clear, so only three
                        // parameters are bound for each insert.
                        cmd1.Parameters.Add("@produto", DbType.String).Value = dr["Produto"];
                        cmd1.Parameters.Add("@armazem", DbType.String).Value = dr["Armazem"];
                        cmd1.Parameters.Add("@existencia", DbType.Currency).Value = dr["Existencia"];
                        cmd1.ExecuteNonQuery();
                        cnt += 1;
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        nf = string.Format("exp_Ocorreu um erro.\nTabela de Armazens({0})\n{1}", codigo, ex.Message);
                        break;
                    }
                }
                dr.Close();

                // cn2 is closed once all tables are read. cs2 stays open so the code after the try
                // can set synchronous back before closing it.
                cn2.Close();
                cmd1.Dispose();
                ok = true;
            }
            catch (Exception e)
            {
                ex = e;
                if (cn2.State == ConnectionState.Open)
                {
                    cn2.Close();
                }
                // cs2 can't be null here, because a failure before it was created already returned
                // in the first catch.
                if (cs2.State == ConnectionState.Open)
                {
                    cs2.Close();
                }
                nf = string.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", ex.Message);
            }
            // After a normal run cn2 is already closed by the main block, and after the outer
            // catch it was closed there, so this check covers only the remaining cases.
            if (cn2.State == ConnectionState.Open)
            {
                cn2.Close();
            }
            // cs2 is still open here only when the main block ran to its end, even if a table loop
            // stored an error in nf. After the outer catch it was already closed, so this step is
            // skipped.
            if (cs2.State == ConnectionState.Open)
            {

                // synchronous goes back to 1 while cmd2 still uses the open connection, before cs2
                // is closed.
                cmd2.CommandText = "PRAGMA synchronous = 1";
                cmd2.ExecuteNonQuery();
                cmd2.Dispose();
                cs2.Close();
            }
            cn2.Dispose();
            cs2.Dispose();
            // An empty nf means every table copied without error. Only then is the file sent. Any
            // "exp_" text is returned as the result, and the file is left where it is.
            if (nf.Trim().Length == 0)
            {

                // The file is read only after cs2 has been closed and disposed, so every insert
                // made through it is in the bytes read. The whole file is loaded into one array
                // sized to the stream length.
                FileStream stream = File.Open(file3, FileMode.Open);
                byte[] fBytes = new byte[stream.Length];
                stream.Read(fBytes, 0, (int)stream.Length);
                stream.Close();
                // Base64 turns each 3 bytes into 4 characters. For example, a 3-byte file gives a
                // 4-character string, so the result is about a third larger than the file.
                nf = Convert.ToBase64String(fBytes);


                // The seller is released and the lock connection closed only after the file has
                // been read, so the lock covers the whole build.
                MainMod.LockVendedor(cn, db, Vendedor, true);
                cn.Close();
                cn.Dispose();
                try
                {
                    // The file is deleted after its bytes are in nf, so failing to delete it
                    // doesn't change the result. The error is only written to the event log.
                    File.Delete(file3);
                }
                catch (Exception e)
                {
                    MainMod.WriteEventLog(e, "SQLToDevice", "DeleteFile", EventLogEntryType.Error);
                }
            }
            else
            {
                // A failed copy gives the seller back too.
                MainMod.LockVendedor(cn, db, Vendedor, true);
                // On the error path cn is closed but not disposed, unlike on the success path
                // above.
                cn.Close();
            }

            DateTime dataHoraFim = DateTime.Now;
            TimeSpan Horaoperacao = dataHoraFim - dataHoraInicio;

            // The result is the Base64 text of the SQLite file on success, otherwise the "exp_"
            // text left in nf.
            return nf;
        }
    }
}
