/*
 * Builds a SQLite inventory database for one salesperson by copying SQL Server data in the
 * background. The public entry creates an empty database file, starts a BackgroundWorker and at
 * once returns the file name without its last three characters. That same string keys
 * MainMod.preparedb_erros, where the worker stores any error text, and it also becomes the file's
 * name when the worker renames the file at the end. The worker locks the salesperson, clears
 * pda_config, then either starts an msdb job or runs job steps directly, and polls until
 * pda_config has a row for the salesperson. It then creates a global temporary table, copies two
 * product tables row by row into SQLite, restores SQLite settings, releases the lock and renames
 * the file.
 */
namespace AndroidImportService
{
    using System.Data.SqlClient;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Data.SQLite;


    public partial class cWEncoMovel
    {
        /// <summary>
        /// Worker for the current import; each call to SQLToSQLite_WEncoMovelInv replaces it with a
        /// new instance.
        /// </summary>
        private BackgroundWorker bgwLoadDB;

        /// <summary>
        /// Returns "exp_invalid" at once when i_pp does not match the expected value, or any other
        /// "exp_" text from CriaDatabaseInventario. Otherwise it returns before the copy has
        /// finished. The caller gets the key under which failures will appear in
        /// MainMod.preparedb_erros, and the file name the SQLite database gets once the worker
        /// reaches its rename step.
        /// </summary>
        public string SQLToSQLite_WEncoMovelInv(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p)
        {
            if (i_pp != "142536")
            {
                return "exp_invalid";
            }
            DateTime t1 = DateTime.Now;
            // cria base de dados sqlite vazio
            string db_filename;
            string connstrLite;
            // An "exp_exists" answer (compared case-insensitively) makes the loop call
            // CriaDatabaseInventario again. Any other "exp_" answer ends the call with that text,
            // and a non-"exp_" answer is the SQLite connection string.
            while (true)
            {
                db_filename = "";
                connstrLite = CriaDatabaseInventario(Vendedor, i_ser, i_db, out db_filename);
                if (connstrLite.StartsWith("exp_"))
                {
                    if (connstrLite.ToLower() == "exp_exists")
                        continue;
                    return connstrLite;
                }

                break;
            }

            // Everything the worker needs travels in this one object, because DoWork only receives
            // e.Argument.
            cWEncoMovel.bgwArgs_WEncoMovel_CriaDB args = new cWEncoMovel.bgwArgs_WEncoMovel_CriaDB();
            args.connstrLite = connstrLite;
            args.i_db = i_db;
            args.i_l = i_l;
            args.i_p = i_p;
            args.i_pp = i_pp;
            args.i_ser = i_ser;
            args.i_pp = i_pp;
            args.cecnvendedor = cecnVend;
            args.vendedor = Vendedor;
            args.db_filename = db_filename;
            // inicia Thread  para criar a bd
            bgwLoadDB = new BackgroundWorker();
            bgwLoadDB.DoWork += new DoWorkEventHandler(bgwLoadDB_DoWork_WEncoMovelInv);
            bgwLoadDB.RunWorkerAsync(args);

            // The worker writes its failures into this dictionary, so it must exist before any
            // error entry is stored.
            if (MainMod.preparedb_erros == null)
                MainMod.preparedb_erros = new Dictionary<string, string>();

            // Drops the last three characters of the created file name; for a 20-character name,
            // the first 17 are kept. The worker computes the same key and renames the file to it.
            string retval = db_filename.Substring(0, db_filename.Length - 3);

            return retval;                       
        }

        /// <summary>
        /// Runs on the worker thread. An empty or whitespace-only result from the copy sets
        /// e.Result to true and stores nothing; other text is stored under the key returned to the
        /// caller.
        /// </summary>
        private void bgwLoadDB_DoWork_WEncoMovelInv(object sender, DoWorkEventArgs e)
        {
            cWEncoMovel.bgwArgs_WEncoMovel_CriaDB args = (cWEncoMovel.bgwArgs_WEncoMovel_CriaDB)e.Argument;
            try
            {
                string erros = SQLToSQLite_WEncoMovelInv0(args.i_pp, args.vendedor, args.cecnvendedor, args.i_ser, args.i_db, args.i_l, args.i_p, args.connstrLite, args.db_filename);
                e.Result = erros.Trim().Length == 0;
                if (!(bool)e.Result)
                {
                    string files_processed = args.db_filename.Substring(0, args.db_filename.Length - 3);
                    MainMod.preparedb_erros[files_processed] = erros;
                }

            }
            catch (Exception ex)
            {
                // An exception escaping the copy is stored under the same key, prefixed with
                // "exp_" like the other error texts.
                MainMod.preparedb_erros[args.db_filename.Substring(0, args.db_filename.Length - 3)] = string.Format("exp_{0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns an "exp_"-prefixed message when it stops early, the text from
        /// MainMod.ExecuteJobSteps when that reports an error, or the collected copy error (empty
        /// on success). Only the path that reaches the end renames the SQLite file, and it does so
        /// even when a copy loop recorded an error.
        /// </summary>
        private string SQLToSQLite_WEncoMovelInv0(string i_pp, string Vendedor, string cecnVend, string i_ser, string i_db, string i_l, string i_p, string connstrLite, string db_filename)

        {
            string erros = "";

            // 1) lockar o vendedor para garantir que não usa o servico wdb e o genworker ao mesmo tempo ao mesmo tempo
            SqlConnection cnLock = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                cnLock.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }

            // bloquear o vendedor 
            if (!MainMod.LockVendedor(cnLock, i_db, Vendedor, false))
            {
                cnLock.Close();
                cnLock.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }
            // desbloquear o vendedor ...se sair por algum motivo.... então desbloquear ..faz-se mais á frente ....

            //-------------------------------------------------------------------------------
            // importar de SQL para o SQLITE
            //-------------------------------------------------------------------------------
            SqlConnection cnCopy = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                cnCopy.Open();
            }
            catch (Exception ex)
            {
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
                cnLock.Close();
                cnLock.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            // Opened and closed here only to check that a third connection can be made; the
            // product loop reopens it for each row's lookups.
            SqlConnection cnData = new SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            try
            {
                cnData.Open();
                cnData.Close();
            }
            catch (Exception ex)
            {
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
                cnLock.Close();
                cnLock.Dispose();
                cnCopy.Close();
                cnCopy.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cnCopy;
            cmd.CommandTimeout = MainMod.cmdTimeout;
            //---------------------
            // Ligação à bd SQLite
            //---------------------
            SQLiteConnection cn2 = new SQLiteConnection(connstrLite);
            try
            {
                cn2.Open();
            }
            catch (Exception ex)
            {
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
                cnLock.Close();
                cnLock.Dispose();
                cnCopy.Close();
                cnCopy.Dispose();
                return string.Format("exp_{0}", ex.Message);

            }
            SQLiteCommand cmd2 = new SQLiteCommand();
            cmd2.Connection = cn2;

            //-------------------------------------------------------------------
            // otimizar velocidade SQLite 
            // http://stackoverflow.com/questions/35385/strangely-small-sqlite3-file-size
            //-------------------------------------------------------------------
            try
            {
                // Turning off the journal and synchronous writes speeds up the bulk inserts, at
                // the cost of a damaged file if the process stops mid-write. Synchronous mode is
                // set back to 1 near the end.
                cmd2.CommandText = "PRAGMA journal_mode = OFF";
                cmd2.ExecuteNonQuery();
                cmd2.CommandText = "PRAGMA synchronous = 0";
                cmd2.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                cmd2.Dispose();
                cn2.Close();
                cn2.Dispose();
                cmd.Dispose();
                cnCopy.Close();
                cnCopy.Dispose();
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
                cnLock.Close();
                cnLock.Dispose();

                return string.Format("exp_{0}", ex.Message);


            }

            DateTime t2 = DateTime.Now;
            SQLiteCommand commandOtimizarSQLite = new SQLiteCommand(cn2);

            //-------------------------------------------------------------------
            // otimizar velocidade SQLite 
            // http://stackoverflow.com/questions/35385/strangely-small-sqlite3-file-size
            //-------------------------------------------------------------------
            commandOtimizarSQLite.CommandText = "PRAGMA journal_mode = OFF";
            commandOtimizarSQLite.ExecuteNonQuery();
            commandOtimizarSQLite.CommandText = "PRAGMA synchronous = 0";
            commandOtimizarSQLite.ExecuteNonQuery();
            int exists = 0;
            DateTime desde = DateTime.MinValue;
            try
            {
                //limpar produtos/clientes PDA por importar
                //pedir para criar tabelas
                SqlCommand cmdPrep = new SqlCommand();
                cmdPrep.Connection = cnCopy;
                // Old pda_config rows for this salesperson are deleted first. That way the wait
                // loop further down only ends once this run's job has written a new row, or, when
                // the job or the steps run here have finished without writing one, with an error.
                cmdPrep.CommandText = "Delete from pda_config where vendedor=@v";
                // The salesperson code is sent as nchar(2), so a value such as "05" matches the
                // two-character column.
                cmdPrep.Parameters.Add("@v", System.Data.SqlDbType.NChar, 2).Value = Vendedor;
                cmdPrep.ExecuteNonQuery();
                // verificar se existe a tabela TabJobs (objectos externos)
                cmdPrep.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                try
                {
                    // exists first holds whether a user table named tabjobs exists. If it does, it
                    // is replaced by the number of TabJobs rows for this salesperson. Any failure
                    // in these queries is swallowed, leaving exists at its last value.
                    exists = MainMod.drint(cmdPrep.ExecuteScalar());
                    if (exists != 0)  // caso exista, confirmar se temos registos associados a este vendedor
                    {
                        cmdPrep.CommandText = string.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                        cmdPrep.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
                        exists = MainMod.drint(cmdPrep.ExecuteScalar());
                    }
                }
                catch (Exception)
                {
                }
                cmdPrep.Dispose();


                // With no TabJobs rows, or no TabJobs table, a SQL Server Agent job is started.
                // Otherwise the job's steps are run from here and have already finished when the
                // wait loop starts.
                if (exists == 0)
                {
                    // não existe a tabela TabJobs (objectos externos), criar o primeiro job ==========================
                    string jobName = string.Format("{0} - Export to PDA - (Vendedor {1})", i_db, Vendedor);
                    // sp_start_job lives in msdb, so this connection targets that database on the
                    // same server with the same credentials.
                    SqlConnection cnStartJob = new SqlConnection(MainMod.ConnStrManual(i_ser, "msdb", i_l, i_p));
                    cnStartJob.Open();

                    cmdPrep = new SqlCommand();
                    cmdPrep.Connection = cnStartJob;
                    // The server's time before the start; the loop below asks msdb whether a run
                    // of the job requested since then has finished.
                    cmdPrep.CommandText = "Select GetDate()";
                    desde = (DateTime)cmdPrep.ExecuteScalar();
                    cmdPrep.CommandText = "sp_start_job @job_name = @jobName";
                    cmdPrep.Parameters.Add("@jobName", System.Data.SqlDbType.NVarChar, 128).Value = jobName;
                    // sp_start_job only queues the job and returns; completion is detected later
                    // through MainMod.JobTerminou.
                    cmdPrep.ExecuteNonQuery();
                    cmdPrep.Dispose();

                    cnStartJob.Close();
                    cnStartJob.Dispose();
                }
                else
                {
                    // existe a tabela TabJobs (objectos externos), executar todos os steps deste job ===========================
                    string LastError = MainMod.ExecuteJobSteps(i_ser, i_db, i_l, i_p, Vendedor);
                    if (LastError.Trim().Length != 0)
                    {
                        // desbloquear o vendedor ....está nos sitios necessários...
                        MainMod.LockVendedor(cnLock, i_db, Vendedor, true);

                        cnCopy.Close();
                        cn2.Close();
                        cnCopy.Dispose();
                        cn2.Dispose();
                        cmd2.Dispose();
                        commandOtimizarSQLite.Dispose();

                        return LastError;
                    }
                }
            }
            catch (SqlException ex)
            {
                // desbloquear o vendedor 
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);

                // Only SqlException is handled here; the message gets the "exp_" prefix before the
                // lock is released and the connections are closed.
                erros = string.Format("exp_Ocorreu um erro!\n{0}", ex.Message);
                cnCopy.Close();
                cn2.Close();
                cnCopy.Dispose();
                cn2.Dispose();
                commandOtimizarSQLite.Dispose();
                cmd2.Dispose();
                return erros;
            }

            //---------------------------------------------
            // espera que o job já tenha criado a configuração do vendedor para prosseguir
            //---------------------------------------------
            SqlCommand cmdPda = new SqlCommand();
            cmdPda.Connection = cnCopy;
            // a partir de agora cria a tabela ##PDA{vendedor}{database} sempre que faz uma importação
            try
            {

            while (true)
            {
                // Asked before the count, so a row written just before the run ends is still found.
                bool terminou = exists != 0 || MainMod.JobTerminou(cnCopy, i_db, Vendedor, desde);
                cmdPda = new SqlCommand();
                cmdPda.Connection = cnCopy;
                cmdPda.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@vendedor";
                cmdPda.Parameters.AddWithValue("@vendedor", Vendedor);
                // The loop repeats every two seconds until a pda_config row appears. If none
                // exists once the run has ended, it throws MainMod.ErroExportacaoSemPDAConfig,
                // which the catch below turns into an "exp_" message.
                int exist = (int)cmdPda.ExecuteScalar();
                cmdPda.Dispose();
                if (exist != 0)
                    break;
                if (terminou)
                    throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                // esperar 2 segundos
                MainMod.Espera(2 * 1000);
            }
            // Creates a global temporary table named from the upper-cased salesperson and
            // database, e.g. "05" and "Loja" give [##PDA05LOJA]. Any "]" is doubled so the name
            // stays inside the brackets. If a table with that name already exists, the create
            // fails and the run ends through the catch below.
            cmdPda.CommandText = string.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )", Vendedor.ToUpper().Replace("]", "]]"), i_db.ToUpper().Replace("]", "]]"));
            cmdPda.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Failures while waiting or creating the table release the lock and close both
                // databases before returning.
                MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
                cnLock.Close();
                cnLock.Dispose();
                commandOtimizarSQLite.Dispose();
                cmd2.Dispose();
                cn2.Close();
                cn2.Dispose();
                cnCopy.Close();
                cnCopy.Dispose();
                return string.Format("exp_{0}", ex.Message);
            }

            cmd = new SqlCommand();
            SQLiteCommand cmd5 = new SQLiteCommand();

            //********************* NUMERO MAGICO ***********
            int rows = -1;
            //******************** FIM: NUMERO MAGICO *******
            Int64 LinhasProcessadas = 0;
            //------------------------------------------------------
            // Importar ProdutosInventario
            //------------------------------------------------------
            try
            {
                //Produtos
                LinhasProcessadas = 0;

                SqlCommand cmd0 = new SqlCommand();
                cmd0.CommandText = "Select * from PDA_ProdutosInventario where vendedor=@vendedor order by Produto";
                cmd0.Parameters.AddWithValue("@vendedor", Vendedor);
                cmd0.Connection = cnCopy;

                cmd5 = new SQLiteCommand();
                cmd5.Connection = cn2;
                // The SQLite table is emptied first, so the file holds only this run's rows.
                cmd5.CommandText = "Delete from ProdutosInventario";
                cmd5.ExecuteNonQuery();


                FenraTroGest cwegProdutos = new FenraTroGest();
                cwegProdutos.Init(i_ser, i_db, i_l, i_p, "", "");

                SqlDataReader rdr = cmd0.ExecuteReader();

                // Source rows come sorted by product. A failing row records its message in erros
                // and stops this loop, but the second table is still copied below.
                while (rdr.Read())
                {
                    try
                    {
                        cmd5.Parameters.Clear();
                        StringBuilder msg4 = new StringBuilder();

                        msg4.Append("Insert into ProdutosInventario (grupo,familia,subfamilia,tipoproduto,produto,produtodescricao,armazem,localizacao,lote,datafabrico,datavalidade,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornecedor,existencia)");
                        msg4.Append(" Values (@grupo,@familia,@subfamilia,@tipoproduto,@produto,@produtodescricao,@armazem,@localizacao,@lote,@datafabrico,@datavalidade,@estacao,@sexo,@referencia,@modelo,@cor,@tamanho,@comprimento,@fornecedor,@existencia)");
                        cmd5.CommandText = msg4.ToString();

                        cmd5.Parameters.Add("@grupo", DbType.String).Value = rdr["grupo"];
                        cmd5.Parameters.Add("@familia", DbType.String).Value = rdr["familia"];
                        cmd5.Parameters.Add("@subfamilia", DbType.String).Value = rdr["subfamilia"];
                        cmd5.Parameters.Add("@tipoproduto", DbType.String).Value = rdr["tipoproduto"];
                        cmd5.Parameters.Add("@produto", DbType.String).Value = rdr["produto"];
                        cmd5.Parameters.Add("@produtodescricao", DbType.String).Value = rdr["produtodescricao"];
                        cmd5.Parameters.Add("@armazem", DbType.String).Value = rdr["armazem"];
                        cmd5.Parameters.Add("@localizacao", DbType.String).Value = rdr["localizacao"];
                        cmd5.Parameters.Add("@lote", DbType.String).Value = rdr["lote"];
                        cmd5.Parameters.Add("@estacao", DbType.String).Value = rdr["estacao"];
                        cmd5.Parameters.Add("@sexo", DbType.String).Value = rdr["sexo"];
                        cmd5.Parameters.Add("@referencia", DbType.String).Value = rdr["referencia"];
                        cmd5.Parameters.Add("@modelo", DbType.String).Value = rdr["modelo"];
                        cmd5.Parameters.Add("@cor", DbType.String).Value = rdr["cor"];
                        cmd5.Parameters.Add("@tamanho", DbType.String).Value = rdr["tamanho"];
                        cmd5.Parameters.Add("@comprimento", DbType.String).Value = rdr["comprimento"];
                        cmd5.Parameters.Add("@fornecedor", DbType.String).Value = rdr["fornecedor"];

                        //------------------------------------
                        // calcular data Validade e DataFabrico
                        //------------------------------------
                        string DataValidade = "";
                        string DataFabrico = "";
                        // The data connection is open only around the two per-row lookups.
                        // DataFabricoValidade_Produto_Lote_str fills the two date strings by ref,
                        // and SaldoProduto_STR_PRC returns the stock quantity stored as
                        // existencia.
                        cnData.Open();
                        cwegProdutos.DataFabricoValidade_Produto_Lote_str(cnData, rdr["produto"].ToString(), rdr["lote"].ToString(), ref DataValidade, ref DataFabrico);
                        decimal existencia = cwegProdutos.SaldoProduto_STR_PRC(rdr["produto"].ToString(), rdr["armazem"].ToString(), rdr["localizacao"].ToString(), rdr["lote"].ToString(), rdr["estacao"].ToString(), rdr["sexo"].ToString(), rdr["referencia"].ToString(), rdr["modelo"].ToString(), rdr["cor"].ToString(), rdr["tamanho"].ToString(), rdr["comprimento"].ToString(), rdr["fornecedor"].ToString(), "", "", true);
                        cnData.Close();

                        cmd5.Parameters.Add("@DataFabrico", DbType.String).Value = DataFabrico;
                        cmd5.Parameters.Add("@DataValidade", DbType.String).Value = DataValidade;
                        cmd5.Parameters.Add("@existencia", DbType.Currency).Value = existencia;

                        cmd5.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {
                        erros = string.Format("exp_Ocorreu um erro.\nTabela de ProdutosInventario\n{0}", ex.Message);
                        break;
                    }

                }
                rdr.Close();

                LinhasProcessadas = 0;

                cmd0 = new SqlCommand();
                cmd0.CommandText = "Select * from PDA_ProdutosInventarioTabelas where vendedor=@vendedor order by Tabela, Codigo";
                cmd0.Parameters.AddWithValue("@vendedor", Vendedor);
                cmd0.Connection = cnCopy;

                cmd5.Dispose();
                cmd5 = new SQLiteCommand();
                cmd5.Connection = cn2;
                // The auxiliary table is cleared the same way; an error here overwrites any
                // message left by the product loop.
                cmd5.CommandText = "Delete from ProdutosInventarioTabelas";
                cmd5.ExecuteNonQuery();

                rdr = cmd0.ExecuteReader();

                while (rdr.Read())
                {
                    try
                    {
                        cmd5.Parameters.Clear();
                        StringBuilder msg4 = new StringBuilder();

                        msg4.Append("Insert into ProdutosInventarioTabelas (Tabela,Codigo,Descricao)");
                        msg4.Append(" Values (@Tabela,@Codigo,@Descricao)");
                        cmd5.CommandText = msg4.ToString();

                        cmd5.Parameters.Add("@Tabela", DbType.String).Value = rdr["tabela"];
                        cmd5.Parameters.Add("@Codigo", DbType.String).Value = rdr["codigo"];
                        cmd5.Parameters.Add("@Descricao", DbType.String).Value = rdr["Descricao"];
                        cmd5.ExecuteNonQuery();

                    }
                    catch (Exception ex)
                    {
                        erros = string.Format("exp_Ocorreu um erro.\nTabela Auxiliar de Inventário\n{0}", ex.Message);
                        break;
                    }

                }
                rdr.Close();
                cmd5.Dispose();

                // Closing the source connection ends the session that created the global temporary
                // table.
                cnCopy.Close();

            }
            catch (Exception ex)
            {
                // An exception outside the per-row handlers replaces erros and falls through to
                // the cleanup below instead of returning.
                if (cnCopy.State == System.Data.ConnectionState.Open)
                    cnCopy.Close();
                if (cn2.State == System.Data.ConnectionState.Open)
                    cn2.Close();

                erros = string.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", ex.Message);
            }

            // fim da operação: fechar objectos
            if (cnCopy.State == System.Data.ConnectionState.Open)
                cnCopy.Close();
            // The synchronous setting is restored only when SQLite is still open; after the outer
            // catch it has already been closed.
            if (cn2.State == System.Data.ConnectionState.Open)
            {
                commandOtimizarSQLite.CommandText = "PRAGMA synchronous = 1";
                commandOtimizarSQLite.ExecuteNonQuery();
                cn2.Close();
            }

            // The lock is released on the normal path too, including when erros holds a copy
            // error.
            MainMod.LockVendedor(cnLock, i_db, Vendedor, true);
            cnLock.Close();
            cnLock.Dispose();
            commandOtimizarSQLite.Dispose();

            cmd2.Dispose();
            cn2.Close();
            cn2.Dispose();
            cmd.Dispose();
            cnCopy.Close();
            cnCopy.Dispose();

            //---------------------------
            // FIM: Importação da Cópia SQLSERVER --> SQLITE
            //---------------------------           
            //---------------------------
            // resultado......
            //---------------------------
            // mudar o nome do SQLite para o nome depois das alterações
            File.Move(db_filename, db_filename.Substring(0, db_filename.Length - 3));
            return erros;
        }

    }
}
