/*
 * Builds a SQLite database file for a handheld device from SQL Server data and returns it as a
 * Base64 string, or returns a text starting with "exp_" when something fails. SQLToDeviceImg and
 * SQLToDeviceInv follow the same path. Each takes a per-representative lock, creates the SQLite
 * file and clears pda_config. It then starts either a SQL Server Agent job or
 * MainMod.ExecuteJobSteps to rebuild the export tables, polls until pda_config is filled again,
 * and copies the PDA_* rows into the device tables. Each return after the lock is taken first
 * calls LockVendedor with true; on the main path the file is read, the lock released and the file
 * deleted.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Net.Mime;


namespace AndroidImportService
{
    public partial class cWEncoMovel
    {
        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports with an underscore, so
        /// a database name or representative code can be part of a file name; for example "A\B"
        /// becomes "A_B". The length is kept, so two names that differ only in such characters map
        /// to the same text.
        /// </summary>
        private static string ParteNomeFicheiro(string value)
        {
            StringBuilder sb = new StringBuilder(value);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sb.Replace(c, '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates a new SQLite file for the inventory export and returns its connection string,
        /// giving the full path through filecreated. The name joins the server base path, the
        /// current local time formatted yyyy_MM_dd_HH_mm_ss, the cleaned database name and the
        /// cleaned representative code, so two calls for the same pair within one second produce
        /// the same path. The connection is closed before returning, and SQLToDeviceInv reopens the
        /// file with the returned string.
        /// </summary>
        string CriaDatabaseInventario(string v, string s, string db, out string filecreated)
        {
            string res = MainMod.GetServerBasePath();
            string file = String.Format(@"{0}\{1}_{2}_{3}.db3",res, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"),ParteNomeFicheiro(db) ,ParteNomeFicheiro(v));
            filecreated = file;
            String connstring = String.Format("Data Source={0};", file);
            SQLiteConnection.CreateFile(file);

            SQLiteConnection conn = new SQLiteConnection(connstring);
            conn.Open();

            SQLiteCommand CMD = new SQLiteCommand(conn);
            // Journaling off and synchronous 0 give up crash safety for speed while the schema is
            // written. Both settings belong to this connection only, which is why SQLToDeviceInv
            // sets them again after reopening the file.
            CMD.CommandText = "PRAGMA journal_mode = OFF";
            CMD.ExecuteNonQuery();
            CMD.CommandText = "PRAGMA synchronous = 0";
            CMD.ExecuteNonQuery();

            StringBuilder sqlsb = new StringBuilder();
            sqlsb = new StringBuilder();
            // Every text column uses NOCASE collation, so comparisons and the indexes below ignore
            // ASCII letter case. The insert in SQLToDeviceInv fills 17 columns; NumRegisto comes
            // from the autoincrement, and DataFabrico, DataValidade, Quantidade, Existencia and
            // DataSys stay null after that insert.
            sqlsb.Append("create table ProdutosInventario (");
            sqlsb.Append("NumRegisto integer primary key autoincrement");
            sqlsb.Append(", Grupo text null COLLATE NOCASE") ; 
			sqlsb.Append(", Familia text null COLLATE NOCASE") ; 
			sqlsb.Append(",Subfamilia text null COLLATE NOCASE") ; 
			sqlsb.Append(",TipoProduto text null COLLATE NOCASE") ; 		
			sqlsb.Append(",Produto text null COLLATE NOCASE") ; 
			sqlsb.Append(",ProdutoDescricao text null COLLATE NOCASE") ; 
			sqlsb.Append(",Armazem text null COLLATE NOCASE") ; 
			sqlsb.Append(",Localizacao text null COLLATE NOCASE") ; 
            sqlsb.Append(",Lote text null COLLATE NOCASE"); 
            sqlsb.Append(",DataFabrico text null COLLATE NOCASE");
            sqlsb.Append(",DataValidade text null COLLATE NOCASE");
			sqlsb.Append(",Estacao text null COLLATE NOCASE") ; 
			sqlsb.Append(",Sexo text null COLLATE NOCASE") ; 
			sqlsb.Append(",Referencia text null COLLATE NOCASE") ; 
			sqlsb.Append(",Modelo text null COLLATE NOCASE") ; 
			sqlsb.Append(",Cor text null COLLATE NOCASE") ; 
			sqlsb.Append(",Tamanho text null COLLATE NOCASE") ; 
			sqlsb.Append(",Comprimento text null COLLATE NOCASE") ; 			
            sqlsb.Append(",Fornecedor text null COLLATE NOCASE"); 
            sqlsb.Append(",Quantidade real null ");
            sqlsb.Append(",Existencia real null ");
            sqlsb.Append(",DataSys text null COLLATE NOCASE");
            sqlsb.Append(")");
            CMD.CommandText = sqlsb.ToString();
            // Each DDL statement runs in its own try that ignores SQLiteException, so one failing
            // statement, such as one whose object already exists, does not stop the remaining
            // tables and indexes from being created.
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { } 

            sqlsb = new StringBuilder();
            sqlsb.Append("CREATE INDEX idx_produtosinventario0 ON ProdutosInventario (Armazem,ProdutoDescricao)");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            sqlsb = new StringBuilder();
            // A composite index serves queries that filter on its leading columns, so this one
            // also helps a query on Armazem alone or on Armazem and Localizacao.
            sqlsb.Append("CREATE INDEX idx_produtosinventario1 ON ProdutosInventario (Armazem,Localizacao,Grupo,Familia,Subfamilia,ProdutoDescricao)");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            sqlsb = new StringBuilder();
            sqlsb.Append("CREATE INDEX idx_produtosinventario2 ON ProdutosInventario (Quantidade)");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            sqlsb = new StringBuilder();
            // Holds code and description pairs grouped by the Tabela column; SQLToDeviceInv fills
            // it from PDA_ProdutosInventarioTabelas.
            sqlsb.Append("create table ProdutosInventarioTabelas (");
            sqlsb.Append("NumRegisto integer primary key autoincrement");
            sqlsb.Append(",Tabela text null COLLATE NOCASE");
            sqlsb.Append(",Codigo text null COLLATE NOCASE");
            sqlsb.Append(",Descricao text null COLLATE NOCASE");
            sqlsb.Append(")");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            sqlsb = new StringBuilder();
            sqlsb.Append("CREATE INDEX idx_ProdutosInventarioTabelas0 ON ProdutosInventarioTabelas (Tabela, Codigo)");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            sqlsb = new StringBuilder();
            sqlsb.Append("CREATE INDEX idx_ProdutosInventarioTabelas1 ON ProdutosInventarioTabelas (Tabela,descricao)");
            CMD.CommandText = sqlsb.ToString();
            try
            {
                CMD.ExecuteNonQuery();
            }
            catch (SQLiteException e) { }

            // The command and connection are released here, so this method no longer holds the
            // file open when the caller reopens it.
            CMD.Dispose();
            conn.Close();
            conn.Dispose();

            return connstring;
        }

        /// <summary>
        /// Exports the product images for representative Vendedor to a new SQLite file. It returns
        /// the file as Base64, or a message starting with "exp_"; on its error path, the
        /// ExecuteJobSteps result is returned unchanged. s, db, u and p go to MainMod.ConnStrManual
        /// to build the SQL Server connection strings. connMaster2000 stays open for the whole call
        /// and is used only by the LockVendedor calls.
        /// </summary>
        public string SQLToDeviceImg(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
        {
            string base64 = "";
            SqlConnection connMaster2000 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connMaster2000.Open();
            }
            catch (Exception er)
            {
                // If the server cannot be reached, the call ends here with "exp_" and the driver's
                // message, before any lock is taken or file created.
                return String.Format("exp_{0}", er.Message);
            }

            // LockVendedor is called with false before any work. A false result means the
            // representative is already in a transfer, and the call returns without creating a
            // file.
            if (!MainMod.LockVendedor(connMaster2000, db, Vendedor, false))
            {
                connMaster2000.Close();
                connMaster2000.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }

            string file = "";

            // CriaDatabase_img creates the image database and sets file to its path through the
            // ref argument; that path is read and deleted at the end.
            string connstring = CriaDatabase_img(Vendedor,s, db, ref file);

            // connMaster runs the export queries and the polling, separate from connMaster2000,
            // which serves only the lock calls.
            SqlConnection connMaster=new SqlConnection(MainMod.ConnStrManual(s,db, u, p));
            SQLiteConnection connDevice=new SQLiteConnection(connstring);

            connMaster.Open();
            connDevice.Open();

            SQLiteCommand CMD = new SQLiteCommand(connDevice);
            CMD.CommandText = "PRAGMA journal_mode = OFF";
            CMD.ExecuteNonQuery();
            CMD.CommandText = "PRAGMA synchronous = 0";
            CMD.ExecuteNonQuery();

            try
            {
                SqlCommand cmdMaster;
                string erOut = null;
                DateTime desde = DateTime.MinValue;
                try
                {
                    cmdMaster = new SqlCommand();
                    cmdMaster.Connection = connMaster;

                    //Clear config
                    cmdMaster.CommandText = "Delete from pda_config where vendedor=@v";
                    // Deleting the representative's pda_config rows first is what lets the polling
                    // loop tell that a new run has finished: any row it finds was written after
                    // this delete.
                    cmdMaster.Parameters.Add("@v", SqlDbType.NChar, 2).Value = Vendedor;
                    cmdMaster.ExecuteNonQuery();
                    int count = 0;

                    // Checks whether a user table named tabjobs exists in this database; if it
                    // does, count becomes the number of its rows for this representative. Errors
                    // in this check are ignored and leave count at the last value assigned. A
                    // count of 0 selects the Agent job path.
                    cmdMaster.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                    try
                    {
                        count = MainMod.drint(cmdMaster.ExecuteScalar());
                        if (count != 0)
                        {
                            cmdMaster.CommandText = String.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                            cmdMaster.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            count = MainMod.drint(cmdMaster.ExecuteScalar());
                        }

                    }
                    catch (Exception er)
                    {}

                    cmdMaster.Dispose();

                    if (count == 0)
                    {

                        // With no TabJobs rows, the export runs as the SQL Server Agent job named
                        // after the database and representative. For example, db "Loja" and
                        // Vendedor "07" give "Loja - Export to PDA - (Vendedor 07)". sp_start_job
                        // only starts the job and returns, so the loop below detects when it has
                        // finished.
                        string sJobName = String.Format("{0} - Export to PDA - (Vendedor {1})", db, Vendedor);

                        // sp_start_job lives in msdb, so a separate connection to that database is
                        // opened just for the start.
                        SqlConnection connMaster2 = new SqlConnection(MainMod.ConnStrManual(s, "msdb", u, p));
                        connMaster2.Open();

                        SqlCommand cmdMaster2 = new SqlCommand();
                        cmdMaster2.Connection = connMaster2;
                        // The server's time before the start; the loop below asks msdb whether a
                        // run of the job requested since then has finished.
                        cmdMaster2.CommandText = "Select GetDate()";
                        desde = (DateTime)cmdMaster2.ExecuteScalar();
                        cmdMaster2.CommandText = "exec sp_start_job @job_name = @job_name";
                        cmdMaster2.Parameters.AddWithValue("@job_name", sJobName);
                        cmdMaster2.ExecuteNonQuery();
                        cmdMaster2.Dispose();

                        connMaster2.Close();
                        connMaster2.Dispose();
                        
                    }
                    else
                    {
                        // Otherwise MainMod.ExecuteJobSteps runs the steps from here. A non-blank
                        // result is treated as error text: the lock is released and that text is
                        // returned as it is. A blank result still leaves erOut non-null, which
                        // tells the loop below that the steps have ended.
                        erOut = MainMod.ExecuteJobSteps(s, db, u, p, Vendedor);
                        if (erOut.Trim().Length != 0)
                        {
                            MainMod.LockVendedor(connMaster2000, db, Vendedor, true);

                            connMaster.Close();
                            connDevice.Close();

                            CMD.Dispose();

                            connMaster.Dispose();
                            connDevice.Dispose();

                            return erOut;
                        }
                    }

                }
                catch (SqlException sqle)
                {
                    // A SqlException from the delete, the job start or the job steps ends the
                    // call: the lock is released and an "exp_" message with the server's text is
                    // returned.
                    MainMod.LockVendedor(connMaster2000, db, Vendedor, true);
                    base64 = String.Format("exp_Ocorreu um erro!\n{0}", sqle.Message);

                    connMaster.Close();
                    connDevice.Close();

                    CMD.Dispose();

                    connMaster.Dispose();
                    connDevice.Dispose();

                    return base64;
                }

                SqlCommand cmdMaster1;
                // This polls every two seconds until at least one pda_config row exists for the
                // representative. The rows were deleted just above, so the loop waits for the
                // started job or its steps to write them again. Once the export has finished, a
                // missing row ends the call with an error: erOut is set only when the steps ran
                // here, and they have all finished; for the Agent job msdb tells whether its run
                // has ended. That is asked before the count, so a row written just before the run
                // ends is still found.
                while(true)
                {
                    bool terminou = erOut != null || MainMod.JobTerminou(connMaster, db, Vendedor, desde);
                    cmdMaster1 = new SqlCommand();
                    cmdMaster1.Connection = connMaster;
                    cmdMaster1.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@Vendedor";
                    cmdMaster1.Parameters.AddWithValue("@Vendedor", Vendedor);
                    int count = (int)cmdMaster1.ExecuteScalar();
                    cmdMaster1.Dispose();
                    if(count != 0) break;
                    if(terminou) throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                        MainMod.Espera(2000);
                }

                cmdMaster1.Parameters.Clear();
                // Creates a global temporary table named from the upper-cased representative and
                // database, with each ']' doubled so the bracketed name stays valid. For example,
                // Vendedor "07" and db "Loja" give [##PDA07LOJA]. Global temporary names are
                // shared by all sessions on the server, so if that table already exists this
                // statement fails and the outer catch handles it.
                cmdMaster1.CommandText = String.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )",Vendedor.ToUpper().Replace("]", "]]"),db.ToUpper().Replace("]", "]]")); 
                cmdMaster1.ExecuteNonQuery();

                
                cmdMaster = new SqlCommand();
                SQLiteCommand cmdDevice = new SQLiteCommand();

                //Ir buscar os procedimentos selecionados 
                string ServicoProc = "";

                SqlCommand cmdm = new SqlCommand();
                cmdm.Connection = connMaster;
                // Only the first row of PDA_Servico is read; with no row, ServicoProc stays empty.
                cmdm.CommandText = "Select Comando from PDA_Servico";
                SqlDataReader drm = cmdm.ExecuteReader();
                if (drm.Read()) { ServicoProc = drm["Comando"].ToString(); }
                drm.Close();
                drm.Dispose();
                cmdm.Dispose();

                cmdMaster = new SqlCommand();
                // Rows are read in Codigo order, so the device table is filled in that order.
                cmdMaster.CommandText = "Select NumRegisto,Codigo,Imagem from PDA_Produtos where vendedor=@Vendedor order by Codigo";
                cmdMaster.Parameters.AddWithValue("@Vendedor", Vendedor);
                cmdMaster.Connection = connMaster;
                
                cmdDevice.Dispose();
                cmdDevice = new SQLiteCommand();
                cmdDevice.Connection = connDevice;
                // Clears ImagensProdutos so that only rows from this run end up in the file.
                cmdDevice.CommandText = "Delete from ImagensProdutos";
                cmdDevice.ExecuteNonQuery();


                cmdDevice.Parameters.Clear();
                // Both parameters are created once, and only their values change for each row.
                // DbType.Object passes the Imagem column value as read, which is DBNull for a null
                // image.
                cmdDevice.Parameters.Add("@Codigo", DbType.String);
                cmdDevice.Parameters.Add("@Imagem", DbType.Object);

                SqlDataReader drMaster = cmdMaster.ExecuteReader();
                while (drMaster.Read())
                {
                    
                    string Codigo = drMaster["codigo"].ToString();
                    try
                    {
                        
                        StringBuilder sqlsb = new StringBuilder();
                        sqlsb.Append("Insert into ImagensProdutos (Codigo,Imagem)");
                        sqlsb.Append(" Values (");
                        sqlsb.Append("@Codigo,@Imagem)");
                        
                        cmdDevice.Parameters["@Codigo"].Value = Codigo;
                        cmdDevice.Parameters["@Imagem"].Value = drMaster["Imagem"];

                        cmdDevice.CommandText = sqlsb.ToString();
                        cmdDevice.ExecuteNonQuery();
                    }
                    catch (Exception wr)
                    {
                        // A failed insert records an "exp_" message naming the product code and
                        // stops the copy. The rows already inserted stay in the file, but the
                        // check before the Base64 conversion makes this message the result.
                        base64 = String.Format("exp_Ocorreu um erro.\nTabela de Imagens de Produtos({0})\n{1}", Codigo, wr.Message);
                        
                        break;
                    }
                }

                drMaster.Close();

                 cmdDevice.Dispose();

                connMaster.Close();
            }
            catch (Exception e)
            {
                // Any other exception, including the one thrown when the export ends without
                // pda_config rows, closes both connections and stores an "exp_" message. Execution
                // then carries on below, so the file is still read, the lock released and the file
                // deleted.
                if (connMaster.State == System.Data.ConnectionState.Open)
                {
                    connMaster.Close();
                }
                if (connDevice.State == System.Data.ConnectionState.Open)
                {
                    connDevice.Close();
                }
                base64 = String.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", e.Message);
            }

            if (connMaster.State == System.Data.ConnectionState.Open)
            {
                connMaster.Close();
            }

            // connDevice is still open here only when no exception reached the catch; synchronous
            // is set back to 1 on it before closing.
            if (connDevice.State == System.Data.ConnectionState.Open)
            {

                
                CMD.CommandText = "PRAGMA synchronous = 1";
                CMD.ExecuteNonQuery();

                connDevice.Close();
            }
            CMD.Dispose();
            connMaster.Dispose();
            connDevice.Dispose();

            // The whole database file is loaded into memory, after every connection this method
            // opened on it has been closed.
            FileStream fs = System.IO.File.Open(file, FileMode.Open);
            byte[] byteData = new byte[fs.Length];
            fs.Read(byteData, 0, (int)fs.Length);
            fs.Close();

            // Any "exp_" text set by the import loops above is kept, so the caller receives the
            // error instead of a partial database.
            if (!base64.StartsWith("exp_", StringComparison.Ordinal))
                base64 = Convert.ToBase64String(byteData);

            // The lock is released after the file has been read and before it is deleted, on both
            // the error and success paths.
            MainMod.LockVendedor(connMaster2000, db, Vendedor, true);
            connMaster2000.Close();
            connMaster2000.Dispose();

            try
            {
                // A failed delete is written to the event log and does not change the returned
                // value.
                System.IO.File.Delete(file);
            }
            catch (Exception e)
            {
                MainMod.WriteEventLog(e, "SQLToDevice_img", "DeleteFile", EventLogEntryType.Error);
            }

            return base64;
        }

        /// <summary>
        /// Follows the same flow and returns the same kinds of result as SQLToDeviceImg. The
        /// difference is that CriaDatabaseInventario builds the file, and the data comes from
        /// PDA_ProdutosInventario and PDA_ProdutosInventarioTabelas.
        /// </summary>
        public string SQLToDeviceInv(string pp, string Vendedor, string cecnVend, string s, string db, string u, string p)
        {

            string base64 = "";
            SqlConnection connMaster2000 = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            try
            {
                connMaster2000.Open();
            }
            catch (Exception er)
            {
                return String.Format("exp_{0}", er.Message);
            }

            if (!MainMod.LockVendedor(connMaster2000, db, Vendedor, false))
            {
                connMaster2000.Close();
                connMaster2000.Dispose();
                return "exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar";
            }

            string file;

            // file receives the path through the out parameter, and the schema is already in place
            // when connDevice opens it.
            string connstring = CriaDatabaseInventario(Vendedor, s, db, out file);

            SqlConnection connMaster = new SqlConnection(MainMod.ConnStrManual(s, db, u, p));
            SQLiteConnection connDevice = new SQLiteConnection(connstring);

            connMaster.Open();
            connDevice.Open();

            SQLiteCommand CMD = new SQLiteCommand(connDevice);
            CMD.CommandText = "PRAGMA journal_mode = OFF";
            CMD.ExecuteNonQuery();
            CMD.CommandText = "PRAGMA synchronous = 0";
            CMD.ExecuteNonQuery();

            try
            {
                SqlCommand cmdMaster;
                string erOut = null;
                DateTime desde = DateTime.MinValue;
                try
                {
                    cmdMaster = new SqlCommand();
                    cmdMaster.Connection = connMaster;

                    //Clear config
                    cmdMaster.CommandText = "Delete from pda_config where vendedor=@v";
                    cmdMaster.Parameters.Add("@v", SqlDbType.NChar, 2).Value = Vendedor;
                    cmdMaster.ExecuteNonQuery();
                    int count = 0;

                    cmdMaster.CommandText = "Select COUNT(Name) from SysObjects With (NoLock)  Where xtype='u' and name='tabjobs'";
                    try
                    {
                        count = MainMod.drint(cmdMaster.ExecuteScalar());
                        if (count != 0)
                        {
                            cmdMaster.CommandText = String.Format("Select Count(NumRegisto) from TabJobs Where Vendedor=@Vendedor");
                            cmdMaster.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
                            count = MainMod.drint(cmdMaster.ExecuteScalar());
                        }

                    }
                    catch (Exception er) { }

                    cmdMaster.Dispose();

                    // Same choice as in SQLToDeviceImg: no TabJobs rows, or a failed check before
                    // a count was read, starts the Agent job; otherwise the steps run through
                    // MainMod.ExecuteJobSteps.
                    if (count == 0)
                    {

                        string sJobName = String.Format("{0} - Export to PDA - (Vendedor {1})", db, Vendedor);

                        SqlConnection connMaster2 = new SqlConnection(MainMod.ConnStrManual(s, "msdb", u, p));
                        connMaster2.Open();

                        SqlCommand cmdMaster2 = new SqlCommand();
                        cmdMaster2.Connection = connMaster2;
                        cmdMaster2.CommandText = "Select GetDate()";
                        desde = (DateTime)cmdMaster2.ExecuteScalar();
                        cmdMaster2.CommandText = "exec sp_start_job @job_name = @job_name";
                        cmdMaster2.Parameters.AddWithValue("@job_name", sJobName);
                        cmdMaster2.ExecuteNonQuery();
                        cmdMaster2.Dispose();

                        connMaster2.Close();
                        connMaster2.Dispose();

                    }
                    else
                    {
                        erOut = MainMod.ExecuteJobSteps(s, db, u, p, Vendedor);
                        if (erOut.Trim().Length != 0)
                        {
                            MainMod.LockVendedor(connMaster2000, db, Vendedor, true);

                            connMaster.Close();
                            connDevice.Close();

                            CMD.Dispose();

                            connMaster.Dispose();
                            connDevice.Dispose();

                            return erOut;
                        }
                    }

                }
                catch (SqlException sqle)
                {
                    MainMod.LockVendedor(connMaster2000, db, Vendedor, true);
                    base64 = String.Format("exp_Ocorreu um erro!\n{0}", sqle.Message);

                    connMaster.Close();
                    connDevice.Close();

                    CMD.Dispose();

                    connMaster.Dispose();
                    connDevice.Dispose();

                    return base64;
                }

                SqlCommand cmdMaster1;
                // The || short-circuits, so MainMod.JobTerminou is queried only on the Agent path,
                // where desde holds the server time taken before sp_start_job. On the steps path,
                // desde stays DateTime.MinValue and is not passed anywhere.
                while (true)
                {
                    bool terminou = erOut != null || MainMod.JobTerminou(connMaster, db, Vendedor, desde);
                    cmdMaster1 = new SqlCommand();
                    cmdMaster1.Connection = connMaster;
                    cmdMaster1.CommandText = "Select count(*) from pda_config with (nolock) where vendedor=@Vendedor";
                    cmdMaster1.Parameters.AddWithValue("@Vendedor", Vendedor);
                    int count = (int)cmdMaster1.ExecuteScalar();
                    cmdMaster1.Dispose();
                    if (count != 0) break;
                    if (terminou) throw new Exception(MainMod.ErroExportacaoSemPDAConfig);
                    MainMod.Espera(2000);
                }

                cmdMaster1.Parameters.Clear();
                // Same global temporary table as in SQLToDeviceImg; a call whose table name
                // already exists ends in the outer catch.
                cmdMaster1.CommandText = String.Format(" create table [##PDA{0}{1}] ( NumRegisto numeric(18,0) identity (1,1) not null,Datasys DateTime null CONSTRAINT [DF_{0}_datasys]  DEFAULT (getdate()) )", Vendedor.ToUpper().Replace("]", "]]"), db.ToUpper().Replace("]", "]]"));
                cmdMaster1.ExecuteNonQuery();


                cmdMaster = new SqlCommand();
                SQLiteCommand cmdDevice = new SQLiteCommand();


                cmdMaster = new SqlCommand();
                // The columns are read by name below, so the source may have extra columns. A
                // missing one throws inside the try and is reported as a ProdutosInventario error.
                cmdMaster.CommandText = "Select * from PDA_ProdutosInventario where vendedor=@Vendedor order by Produto";
                cmdMaster.Parameters.AddWithValue("@Vendedor", Vendedor);
                cmdMaster.Connection = connMaster;

                cmdDevice.Dispose();
                cmdDevice = new SQLiteCommand();
                cmdDevice.Connection = connDevice;
                cmdDevice.CommandText = "Delete from ProdutosInventario";
                cmdDevice.ExecuteNonQuery();

                SqlDataReader drMaster = cmdMaster.ExecuteReader();
                while (drMaster.Read())
                {
                    StringBuilder sqlsb = new StringBuilder();
                    sqlsb.Append("Insert into ProdutosInventario (grupo,familia,subfamilia,tipoproduto,produto,produtodescricao,armazem,localizacao,lote,estacao,sexo,referencia,modelo,cor,tamanho,comprimento,fornecedor)");

                    sqlsb.Append(" Values (@grupo,@familia,@subfamilia,@tipoproduto,@produto,@produtodescricao,@armazem,@localizacao,@lote,@estacao,@sexo,@referencia,@modelo,@cor,@tamanho,@comprimento,@fornecedor)");
                    try
                    {
                        // Parameters are cleared and added again for every row, so each insert
                        // starts from a fresh set holding only that row's values.
                        cmdDevice.Parameters.Clear();
                        cmdDevice.CommandText = sqlsb.ToString();
                        cmdDevice.Parameters.Add("@grupo", DbType.String).Value = drMaster["grupo"];
                        cmdDevice.Parameters.Add("@familia", DbType.String).Value = drMaster["familia"];
                        cmdDevice.Parameters.Add("@subfamilia", DbType.String).Value = drMaster["subfamilia"];
                        cmdDevice.Parameters.Add("@tipoproduto", DbType.String).Value = drMaster["tipoproduto"];
                        cmdDevice.Parameters.Add("@produto", DbType.String).Value = drMaster["produto"];
                        cmdDevice.Parameters.Add("@produtodescricao", DbType.String).Value = drMaster["produtodescricao"];
                        cmdDevice.Parameters.Add("@armazem", DbType.String).Value = drMaster["armazem"];
                        cmdDevice.Parameters.Add("@localizacao", DbType.String).Value = drMaster["localizacao"];
                        cmdDevice.Parameters.Add("@lote", DbType.String).Value = drMaster["lote"];
                        cmdDevice.Parameters.Add("@estacao", DbType.String).Value = drMaster["estacao"];
                        cmdDevice.Parameters.Add("@sexo", DbType.String).Value = drMaster["sexo"];
                        cmdDevice.Parameters.Add("@referencia", DbType.String).Value = drMaster["referencia"];
                        cmdDevice.Parameters.Add("@modelo", DbType.String).Value = drMaster["modelo"];
                        cmdDevice.Parameters.Add("@cor", DbType.String).Value = drMaster["cor"];
                        cmdDevice.Parameters.Add("@tamanho", DbType.String).Value = drMaster["tamanho"];
                        cmdDevice.Parameters.Add("@comprimento", DbType.String).Value = drMaster["comprimento"];
                        cmdDevice.Parameters.Add("@fornecedor", DbType.String).Value = drMaster["fornecedor"];


                        cmdDevice.ExecuteNonQuery();

                    }
                    catch (Exception wr)
                    {
                        // An error stops this copy only. The PDA_ProdutosInventarioTabelas copy
                        // below still runs, and if it also fails, its message replaces this one in
                        // base64.
                        base64 = String.Format("exp_Ocorreu um erro.\nTabela de ProdutosInventario\n{0}", wr.Message);
                        break;
                    }
                }
                drMaster.Close();


                cmdMaster = new SqlCommand();
                // Ordered by Tabela then Codigo, the same columns as
                // idx_ProdutosInventarioTabelas0.
                cmdMaster.CommandText = "Select * from PDA_ProdutosInventarioTabelas where vendedor=@Vendedor order by Tabela, Codigo";
                cmdMaster.Parameters.AddWithValue("@Vendedor", Vendedor);
                cmdMaster.Connection = connMaster;

                cmdDevice.Dispose();
                cmdDevice = new SQLiteCommand();
                cmdDevice.Connection = connDevice;
                cmdDevice.CommandText = "Delete from ProdutosInventarioTabelas";
                cmdDevice.ExecuteNonQuery();

                drMaster = cmdMaster.ExecuteReader();
                while (drMaster.Read())
                    {
                    StringBuilder sqlsb = new StringBuilder();
                    sqlsb.Append("Insert into ProdutosInventarioTabelas (Tabela,Codigo,Descricao)");
                    sqlsb.Append(" Values (@Tabela,@Codigo,@Descricao)");
                    try
                    {
                        cmdDevice.Parameters.Clear();
                        cmdDevice.CommandText = sqlsb.ToString();
                        cmdDevice.Parameters.Add("@Tabela", DbType.String).Value = drMaster["tabela"];
                        cmdDevice.Parameters.Add("@Codigo", DbType.String).Value = drMaster["codigo"];
                        cmdDevice.Parameters.Add("@Descricao", DbType.String).Value = drMaster["Descricao"];
                        cmdDevice.ExecuteNonQuery();
                        
                    }
                    catch (Exception wr)
                    {
                        // Same handling as the first copy: the message is kept and the rest of
                        // this table is skipped.
                        base64 = String.Format("exp_Ocorreu um erro.\nTabela Auxiliar de Inventário\n{0}", wr.Message);
                        break;
                    }
                }
                drMaster.Close();
                
                connMaster.Close();

                cmdDevice.Dispose();
            }
            catch (Exception e)
            {
                // Same recovery as in SQLToDeviceImg. Both connections are closed and an "exp_"
                // message stored, and execution continues to the file read, the lock release and
                // the deletion.
                if (connMaster.State == System.Data.ConnectionState.Open)
                {
                    connMaster.Close();
                }
                if (connDevice.State == System.Data.ConnectionState.Open)
                {
                    connDevice.Close();
                }
                base64 = String.Format("exp_Não foi possível importar a informação porque ocorreu um erro.\n{0}", e.Message);
            }

            if (connMaster.State == System.Data.ConnectionState.Open)
            {
                connMaster.Close();
            }

            if (connDevice.State == System.Data.ConnectionState.Open)
            {
                // Reached only when no exception closed connDevice; synchronous goes back to 1
                // before the final close.
                CMD.CommandText = "PRAGMA synchronous = 1";
                CMD.ExecuteNonQuery();

                connDevice.Close();
            }

            CMD.Dispose();
            connMaster.Dispose();
            connDevice.Dispose();



            FileStream fs = System.IO.File.Open(file, FileMode.Open);
            byte[] byteData = new byte[fs.Length];
            fs.Read(byteData, 0, (int)fs.Length);
            fs.Close();

            // A base64 that does not start with "exp_" means both copy loops finished without
            // error, so the whole file is returned.
            if (!base64.StartsWith("exp_", StringComparison.Ordinal))
                base64 = Convert.ToBase64String(byteData);

            MainMod.LockVendedor(connMaster2000, db, Vendedor, true);
            connMaster2000.Close();
            connMaster2000.Dispose();


            try
            {
                // A failed delete is only logged, so the caller still receives the result computed
                // above.
                System.IO.File.Delete(file);
            }
            catch (Exception e)
            {
                MainMod.WriteEventLog(e, "SQLToDeviceInv", "DeleteFile", EventLogEntryType.Error);
            }

            return base64;


        }


    }
}
