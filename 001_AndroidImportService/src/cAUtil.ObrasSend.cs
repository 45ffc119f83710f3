/*
 * Receives an uploaded SQLite database, saves it under the server base path and replays its Obras
 * and MovObras rows into SQL Server through FenraTroGest. Obras rows go first, and a control table
 * maps each tablet id to its server code so that a resend reuses the code instead of creating
 * another job. MovObras rows follow and write their outcome back into the file's SyncStatus
 * column. Server jobs with an empty DataFim are then copied back into the same file, replacing the
 * tablet's copies. The caller gets back "name|length" of the rewritten file, or "exp_" plus an
 * error message.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;


namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Returns true only when path resolves to a location strictly inside folder. Both paths
        /// are normalised with GetFullPath, so ".." segments are resolved before the prefix test. A
        /// separator is appended to the folder, so a sibling such as "C:\srvX\a.db" does not match
        /// "C:\srv". Example: folder "C:\srv" and path "C:\srv\sub\..\a.db" give root "C:\srv\" and
        /// full "C:\srv\a.db", so the result is true. "C:\srv\..\a.db" becomes "C:\a.db", so the
        /// result is false. Case is ignored.
        /// </summary>
        private static bool IsPathInFolder(string folder, string path)
        {
            // Trailing slashes of either kind are trimmed before one backslash is added, so root
            // ends in exactly one separator whatever form folder takes.
            string root = System.IO.Path.GetFullPath((folder ?? "").TrimEnd('\\', '/') + "\\");
            string full = System.IO.Path.GetFullPath(path);
            // Requiring full to be longer than root rejects a path that names the folder itself.
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Runs the upload, the replay and the send-back in one call. Any exception raised inside
        /// the main try block is turned into a returned "exp_" string instead of being thrown. s,
        /// db, u and p go to both MainMod.ConnStrManual and objgest.Init, and utilizador goes to
        /// Init. ultnumobra is passed unchanged to every CriaObra call. umasoapenas equal to 1
        /// limits the send-back to a single job.
        /// </summary>
        public string AUtil_Obras_SendObras(string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl, string utilizador, string ultnumobra, int umasoapenas)
        {
            string ret = "";
            // db_filename comes from the caller, so this combined path is checked against the base
            // folder before anything is written to it.
            string db_file = string.Format("{0}\\{1}", MainMod.GetServerBasePath(), db_filename);
            SQLiteConnection objSQLites = null;
            System.Data.SqlClient.SqlConnection conn = null;
            System.Data.SqlClient.SqlConnection connt = null;

            try
            {
            // A rejected name throws into the outer catch. The caller then receives "exp_" plus
            // the ArgumentException message, and no file is written.
            if (!IsPathInFolder(MainMod.GetServerBasePath(), db_file))
            {
                throw new ArgumentException("Invalid database file name.", "db_filename");
            }

            //Copy temp sqlite local db file
            System.IO.FileStream objfilestream;
            byte[] newdb = db_data;
            // A failed write stores the message in ret and is rethrown, so processing stops and the
            // outer catch returns the message with the "exp_" prefix.
            try {
                // FileMode.Create truncates any existing file with the same name, so an earlier
                // upload saved under that name is replaced.
                objfilestream = new System.IO.FileStream(db_file, System.IO.FileMode.Create);
                objfilestream.Write(newdb, 0, newdb.Length);
                objfilestream.Close();
            } catch (Exception e) {
                ret = e.Message;
                throw;
            }
            // MainMod.LimpaPlicasInSQLiteDB is given the saved file before this method opens it,
            // so the rows read below are the ones left after that call.
            MainMod.LimpaPlicasInSQLiteDB(db_file, "", "");

            // A single objgest instance, initialised once with the caller's values and user,
            // serves every CriaObra, GravaLinhaObras and GravaLinhaObras_Composicao call below.
            FenraTroGest objgest = new FenraTroGest { };
            objgest.Init(s, db, u, p, utilizador, "");

            objSQLites = new SQLiteConnection(MainMod.ConnStrDB(db_file));
            objSQLites.Open();
            // objcmds is the one SQLite command reused for every local read, update, delete and
            // insert. Its CommandText and parameters are replaced before each use.
            SQLiteCommand objcmds = new SQLiteCommand(objSQLites);
            objcmds.CommandText = "Select * from Obras ";
            SQLiteDataAdapter oDataAdapters = new SQLiteDataAdapter(objcmds);
            DataTable resultados = new DataTable();
            // All Obras rows are loaded into memory before the loop. The updates made to Obras
            // inside the loop therefore do not affect which rows are visited.
            oDataAdapters.Fill(resultados);

            DateTime datactrl = DateTime.Now;

            //Obras
            conn = new System.Data.SqlClient.SqlConnection();
            conn.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
            // conn stays open until the end and serves the control-table lookups, CriaObra and the
            // send-back reads from the server.
            conn.Open();

            // The control table must exist before the first CheckAndroidImportIDCtrl lookup below.
            MainMod.CriaAndroidImportIDCtrl_Table(conn);

            //Run insert queries
            connt = new System.Data.SqlClient.SqlConnection();
            connt.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
            // connt is a second connection to the same server database. It carries the per-row
            // transactions through cmdt and is also handed to the MovObras writers, while lookups
            // on conn run outside those transactions.
            connt.Open();
            System.Data.SqlClient.SqlCommand cmdt = new System.Data.SqlClient.SqlCommand();
            cmdt.Connection = connt;
            // Holds the last job code resolved during the upload, and with umasoapenas equal to 1
            // it selects the job sent back. Both loops overwrite it, so the value left by the last
            // MovObras row wins over the one from the Obras loop.
            string ultnumobra_x = "";
            if (resultados.Rows.Count > 0)
            {
                foreach (DataRow row in resultados.Rows)
                {
                    //numregistos to updates after inserting to AlreRo
                    int numregisto = MainMod.drint(row["numregisto"]);

                    // The tablet id is upper-cased so that the lookup and the control row inserted
                    // below always use the same casing.
                    string id = row["id"].ToString().ToUpper();
                    string m_Descricao = row["descricao"].ToString();
                    string m_Cliente = row["Cliente"].ToString();
                    string m_DesCliente = row["DesCliente"].ToString();
                    string m_DataInicio = row["DataInicio"].ToString();
                    string m_HoraInicio = row["HoraInicio"].ToString();
                    string m_DataPrevista = row["DataPrevista"].ToString();
                    string m_HoraPrevista = row["HoraPrevista"].ToString();
                    string m_Vendedor = row["Vendedor"].ToString();
                    string m_TipoObra = row["TipoObra"].ToString();
                    string m_Maquina = row["Maquina"].ToString();
                    string m_MaquinaAno = row["MaquinaAno"].ToString();
                    string m_Observacoes = row["Observacoes"].ToString();
                    string m_NumRequisicao = row["NumRequisicao"].ToString();
                    int m_AguardarRequisicao = MainMod.drint(row["AguardarRequisicao"]);
                    string m_Codigo = row["Codigo"].ToString();
                    string m_Estado = row["Estado"].ToString();
                    string m_Responsavel = row["Responsavel"].ToString();

                    // Resolves the server code for the tablet id, first from the control table and
                    // then from the Codigo already stored in the tablet row. A new job is created
                    // only when both are blank, so resending the same file does not create the job
                    // twice. Example: the first upload of id "AB12" finds nothing and creates code
                    // "150", and the control row ("AB12","150") is written. A later upload then
                    // gets "150" here and takes the else branch.
                    string ins_ret = MainMod.CheckAndroidImportIDCtrl(conn, id);
                    if (ins_ret.Trim().Length == 0)
                    {
                        if (m_Codigo.Trim().Length > 0)
                        {
                            ins_ret = m_Codigo;
                        }
                    }

                    System.Data.SqlClient.SqlTransaction transaction;
                    // A new server transaction is opened for each Obras row, after the lookups on
                    // conn. It is bound to cmdt, so the control-row insert and any command
                    // CriaObra runs on cmdt commit or roll back together. The SQLite updates made
                    // through objcmds are not part of it.
                    transaction = connt.BeginTransaction();
                    cmdt.Transaction = transaction;
                    try
                    {
                        if (ins_ret.Trim().Length == 0)
                        {
                            ins_ret = objgest.CriaObra(conn, cmdt, ultnumobra, m_Descricao, m_Cliente, m_DesCliente, m_DataInicio, m_HoraInicio, m_DataPrevista, m_HoraPrevista, m_Vendedor, m_TipoObra, m_Maquina, m_MaquinaAno, m_Observacoes, m_NumRequisicao, m_AguardarRequisicao, m_Estado, m_Responsavel);
                            
                          
                            // CriaObra reports failure with text that starts with "exp_". The
                            // message is stored in the local SyncStatus without the prefix. No
                            // control row is written, Codigo stays blank and ultnumobra_x keeps
                            // its previous value, so a later upload tries to create this job
                            // again. The transaction still commits.
                            if (ins_ret.StartsWith("exp_") == true)
                            {
                                //update local db for resync
                                objcmds.CommandText = "Update Obras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                objcmds.Parameters.Clear();
                                objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                                objcmds.Parameters.Add("@syncstatus", DbType.String).Value = ins_ret.Substring(4);
                                objcmds.ExecuteNonQuery();
                            }
                            else
                            {
                                //update local db with inserted info
                                objcmds.CommandText = "Update Obras Set Codigo=@codigo where numregisto=@numregisto";
                                objcmds.Parameters.Clear();
                                objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                                objcmds.Parameters.Add("@codigo", DbType.String).Value = ins_ret;
                                objcmds.ExecuteNonQuery();

                                //Insert Controlo
                                cmdt.CommandText = "Insert into AndroidImportIDCtrl (id,ret,origem) VALUES (@id,@ret,'OBRAS')";
                                cmdt.Parameters.Clear();
                                cmdt.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = id;
                                cmdt.Parameters.Add("@ret", SqlDbType.VarChar, 50).Value = ins_ret;
                                cmdt.ExecuteNonQuery();

                                ultnumobra_x = ins_ret;
                            }
                        }
                        else
                        {
                            //update local db with inserted info
                            objcmds.CommandText = "Update Obras Set Codigo=@codigo where numregisto=@numregisto";
                            objcmds.Parameters.Clear();
                            objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                            objcmds.Parameters.Add("@codigo", DbType.String).Value = ins_ret;
                            objcmds.ExecuteNonQuery();

                            ultnumobra_x = ins_ret;
                        }

                        //No Error, comit object
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Any exception rolls back this row's server transaction and is rethrown,
                        // which ends the whole run through the outer catch with "exp_". Obras rows
                        // handled earlier stay committed on the server, and SQLite updates already
                        // made stay in the file.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            oDataAdapters.Dispose();
            objcmds.Dispose();

            //MovObras
            objcmds = new SQLiteCommand(objSQLites);
            // MovObras rows are handled only after every Obras row, in NumRegisto order. This way
            // a movement belonging to a job created in this same upload can already find that
            // job's code in the control table.
            objcmds.CommandText = "Select * from MovObras Order By NumRegisto";
            oDataAdapters = new SQLiteDataAdapter(objcmds);
            DataTable resultados2 = new DataTable();
            oDataAdapters.Fill(resultados2);

            if (resultados2.Rows.Count > 0)
            {
                foreach (DataRow row in resultados2.Rows)
                {
                    //numregistos to updates after inserting to AlreRo
                    int numregisto = MainMod.drint(row["NumRegisto"]);

                    string id = row["id"].ToString().ToUpper();
                    string recid = row["recid"].ToString().ToUpper();
                    string m_obra = row["obra"].ToString();
                    string m_armazem = row["armazem"].ToString();
                    string m_Localizacao = row["Localizacao"].ToString();
                    string m_TipoLancamento = row["TipoLancamento"].ToString();
                    string m_Data = row["Data"].ToString();
                    string m_Produto = row["Produto"].ToString();
                    string m_Lote = row["Lote"].ToString();
                    string m_Estacao = row["Estacao"].ToString();
                    string m_Sexo = row["Sexo"].ToString();
                    string m_Referencia = row["Referencia"].ToString();
                    string m_Modelo = row["Modelo"].ToString();
                    string m_Cor = row["Cor"].ToString();
                    string m_Tamanho = row["Tamanho"].ToString();
                    string m_Comprimento = row["Comprimento"].ToString();
                    string m_Fornecedor = row["Fornecedor"].ToString();
                    decimal m_Quantidade = MainMod.drdecimal(row["Quantidade"]);
                    string m_Fase = row["Fase"].ToString();
                    string m_Auto = row["Auto"].ToString();
                    string m_Seccao = row["Seccao"].ToString();
                    string m_Observacoes = row["Observacoes"].ToString();
                    int m_AutoFechado = MainMod.drint(row["AutoFechado"]);
                    string m_Utilizador = row["Utilizador"].ToString();
                    string m_Vendedor = row["Vendedor"].ToString();
                    int m_RComposicao = MainMod.drint(row["Rcomposicao"]);
                    string m_TipoPrecoAplicar = row["TipoPrecoAplicar"].ToString();
                    decimal m_Preco = MainMod.drdecimal(row["preco"]);
                    string m_OutUniCod = row["OutUniCod"].ToString();
                    decimal m_OutUniQuant = MainMod.drdecimal(row["OutUniQuant"]);
                    decimal m_UPCompra = MainMod.drdecimal(row["UPCompra"]);
                    decimal m_UPCusto = MainMod.drdecimal(row["UPCusto"]);
                    decimal m_PVendaDiv = MainMod.drdecimal(row["PVendaDiv"]);
                    int m_ActualizaCustosDiversos = MainMod.drint(row["ActualizaCustosDiversos"]);
                    int m_PDiversos = MainMod.drint(row["PDiversos"]);
                    int m_PRequisitado = MainMod.drint(row["PRequisitado"]);
                    int m_POutUni = MainMod.drint(row["POutUni"]);
                    string m_Saft_Serial = row["SAFT_SerialNumber"].ToString();
                    string m_Extra = row["Extra"].ToString();

                    // An empty obra is filled from the control table using the movement's own id,
                    // the same key the Obras loop records. Whatever the lookup returns is used as
                    // the job code, including an empty result.
                    if (m_obra.Trim().Length == 0)
                    {
                        m_obra = MainMod.CheckAndroidImportIDCtrl(conn, id);
                    }

                    // This assignment runs for every movement, so with umasoapenas equal to 1 the
                    // job of the last MovObras row is the one sent back. Example: the Obras loop
                    // creates "150" but the last movement has obra "98", so job "98" is sent back.
                    ultnumobra_x = m_obra;

                    string s_recid = string.Format("{0}", recid.ToUpper());

                    // When RComposicao is 0 the row is written with GravaLinhaObras. Any other
                    // value goes through GravaLinhaObras_Composicao after a lookup on the server.
                    if (m_RComposicao == 0)
                    {
                        try
                        {
                            ret = objgest.GravaLinhaObras(conn, connt, m_obra, m_Data, m_armazem, m_Localizacao, m_TipoLancamento, m_Produto, m_Lote, m_Estacao, m_Sexo, m_Referencia, m_Modelo, m_Cor, m_Tamanho, m_Comprimento, m_Fornecedor, m_Quantidade, m_Fase, m_Auto, m_Seccao, m_Observacoes, m_Utilizador, m_Vendedor, m_OutUniCod, m_OutUniQuant, m_UPCompra, m_UPCusto, m_PVendaDiv, m_ActualizaCustosDiversos, m_PDiversos, m_PRequisitado, s_recid, "", m_Saft_Serial, m_Extra);

                            // GravaLinhaObras signals success with an empty string, which clears
                            // SyncStatus and sets Enviado to 1. A non-empty result, with any
                            // "exp_" prefix removed, becomes the SyncStatus and leaves Enviado
                            // unchanged.
                            if (ret.Trim().Length == 0)
                            {
                                //update local db for resync
                                objcmds.CommandText = "Update MovObras Set SyncStatus=@syncstatus, Enviado=1  where numregisto=@numregisto";
                                objcmds.Parameters.Clear();
                                objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                                objcmds.Parameters.Add("@syncstatus", DbType.String).Value = "";
                                objcmds.ExecuteNonQuery();
                            }
                            else
                            {
                                if (ret.StartsWith("exp_") == true) ret = ret.Substring(4);

                                //update local db for resync
                                objcmds.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                                objcmds.Parameters.Clear();
                                objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                                objcmds.Parameters.Add("@syncstatus", DbType.String).Value = ret;
                                objcmds.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e )
                        {
                            string msgErro = e.Message;
                            if (msgErro.StartsWith("exp_") == true) msgErro = msgErro.Substring(4);

                            //update local db for resync
                            objcmds.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                            objcmds.Parameters.Clear();
                            objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                            objcmds.Parameters.Add("@syncstatus", DbType.String).Value = msgErro;
                            objcmds.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // pbase_recid, upper-cased, is matched against MovProduto.Identifica
                        // through cmdt on connt to get Tipo and Numero. When no row matches, both
                        // stay empty and are still passed on.
                        string ex_pbase_recid = row["pbase_recid"].ToString().ToUpper();
                        string ex_tipologia = "";
                        string ex_numlinha = "";
                        cmdt.Parameters.Clear();
                        cmdt.CommandType = CommandType.Text;
                        cmdt.CommandText = "Select Tipo,Numero from MovProduto Where identifica=@identifica";
                        cmdt.Parameters.Add("@identifica", SqlDbType.VarChar, 40).Value = ex_pbase_recid;
                        System.Data.SqlClient.SqlDataReader sqldr2 = cmdt.ExecuteReader();
                        if (sqldr2.Read())
                        {
                            ex_tipologia = sqldr2["Tipo"].ToString();
                            ex_numlinha = sqldr2["Numero"].ToString();
                        }
                        // The reader must be closed before moving on. connt is handed to
                        // GravaLinhaObras_Composicao next, and SqlClient allows only one open
                        // reader per connection unless multiple active result sets are enabled.
                        sqldr2.Close();

                        try
                        {
                            ret = objgest.GravaLinhaObras_Composicao(conn, connt, m_obra, m_Data, m_armazem, m_Localizacao, m_TipoLancamento, m_Produto, m_Lote, m_Estacao, m_Sexo, m_Referencia, m_Modelo, m_Cor, m_Tamanho, m_Comprimento, m_Fornecedor, m_Quantidade, m_Fase, m_Auto, m_Seccao, m_Observacoes, m_Utilizador, m_Vendedor, m_TipoPrecoAplicar, m_Preco, ex_tipologia, ex_numlinha, s_recid, m_Saft_Serial);
                            
                            // Only an empty result is recorded in this branch, and any other
                            // returned text leaves the local MovObras row as it was. An exception
                            // records its message just as in the plain branch.
                            if (ret.Trim().Length == 0)
                            {
                                //update local db for resync
                                objcmds.CommandText = "Update MovObras Set SyncStatus=@syncstatus, Enviado=1  where numregisto=@numregisto";
                                objcmds.Parameters.Clear();
                                objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                                objcmds.Parameters.Add("@syncstatus", DbType.String).Value = "";
                                objcmds.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            string msgErro = e.Message;
                            if (msgErro.StartsWith("exp_") == true) msgErro = msgErro.Substring(4);

                            //update local db for resync
                            objcmds.CommandText = "Update MovObras Set SyncStatus=@syncstatus where numregisto=@numregisto";
                            objcmds.Parameters.Clear();
                            objcmds.Parameters.Add("@numregisto", DbType.Int32).Value = numregisto;
                            objcmds.Parameters.Add("@syncstatus", DbType.String).Value = msgErro;
                            objcmds.ExecuteNonQuery();
                        }
                    }
                }
            }
            oDataAdapters.Dispose();

            //impor obras EG para tablet X
            cmdt.Parameters.Clear();
            // With umasoapenas equal to 1, only the job numbered ultnumobra_x is sent back, and
            // only while its DataFim is empty. Otherwise every job with an empty DataFim is sent,
            // in NumRegisto order. If no code was resolved, ultnumobra_x is empty and the filter
            // matches only a job whose numobra is empty.
            if (umasoapenas == 1)
            {
                cmdt.CommandText = "Select * from Obras Where DataFim='' and numobra=@numob";
                cmdt.Parameters.Add("@numob", SqlDbType.VarChar, 10).Value = ultnumobra_x;
            }
            else
            {
                cmdt.CommandText = "Select * from Obras Where DataFim='' Order by Obras.NumRegisto ";
            }

            System.Data.DataTable tableAX = new System.Data.DataTable();
            SqlDataAdapter sqldaAX = new SqlDataAdapter(cmdt);
            sqldaAX.Fill(tableAX);
            foreach (DataRow row in tableAX.Rows)
            {
                // Each job row sent back gets a fresh GUID as its tablet id, and its movements
                // reuse the same id. The uploaded copy of the job, its sent movements and its
                // quote items are removed before the server rows are added.
                string id = System.Guid.NewGuid().ToString();
                string m_Obra = row["numobra"].ToString();
                string NumeroDocOrcamento = row["NumeroDocOrcamento"].ToString();
                string AnoDocOrcamento = row["AnoDocOrcamento"].ToString();
                string m_Descricao = row["descricao"].ToString();
                string m_Cliente = row["Cliente"].ToString();
                string m_DesCliente = row["DesCliente"].ToString();
                string m_DataInicio = row["DataInicio"].ToString();
                string m_HoraInicio = row["HoraInicio"].ToString();
                string m_DataPrevista = row["DataPrevista"].ToString();
                string m_HoraPrevista = row["HoraPrevista"].ToString();
                string m_Vendedor = row["Vendedor"].ToString();
                string m_TipoObra = row["TipoObra"].ToString();
                string m_Maquina = row["Maquina"].ToString();
                string m_MaquinaAno = row["MaquinaAno"].ToString();
                string m_Observacoes = row["Observa"].ToString();
                string m_NumRequisicao = row["NumRequisicao"].ToString();
                int m_AguardarRequisicao = MainMod.drint(row["AguardarRequisicao"]);
                string m_extra = row["Extra"].ToString();
                string m_Responsavel = row["Responsavel"].ToString();

                StringBuilder sb = new StringBuilder();
                System.Data.SQLite.SQLiteTransaction transaction;
                // One SQLite transaction covers all the deletes and inserts for a job, so the job
                // row, its quote items and its movements are replaced together. It is committed at
                // the end of each row. An exception before then skips the commit and goes to the
                // outer catch.
                transaction = objSQLites.BeginTransaction();

                objcmds.Transaction = transaction;
                objcmds.Parameters.Clear();
                // This delete must run before the Obras delete, because its subquery reaches
                // MovObras rows with an empty Obra through the matching Obras row's id. Only rows
                // with Enviado equal to 1 are removed, so rows with any other value stay in the
                // file. The next delete reuses @Codigo, which is why the parameters are not
                // cleared in between.
                objcmds.CommandText = "Delete from MovObras where Enviado=1 and (Obra=@Codigo or (Obra='' and id in (Select id from Obras where Codigo=@Codigo)))";
                objcmds.Parameters.Add("@Codigo", DbType.String).Value = m_Obra;
                objcmds.ExecuteNonQuery();
                objcmds.CommandText = "Delete from Obras where Codigo=@Codigo";
                objcmds.ExecuteNonQuery();
                objcmds.Parameters.Clear();
                // Local quote items are keyed only by the quote's NumeroDoc and AnoDoc, so those
                // for this quote are cleared before the server copy is inserted below.
                objcmds.CommandText = "Delete from MovOrcamentoProdutos where NumeroDoc=@NumeroDoc and AnoDoc=@AnoDoc";
                objcmds.Parameters.Add("@NumeroDoc", DbType.String).Value = NumeroDocOrcamento;
                objcmds.Parameters.Add("@AnoDoc", DbType.String).Value = AnoDocOrcamento;
                objcmds.ExecuteNonQuery();

                // The job is inserted with the new GUID as id, the server numobra as Codigo and an
                // empty SyncStatus. The server column Observa feeds the local Observacoes.
                sb.Append("Insert into Obras ");
                sb.Append(" (id,Codigo,NumeroDoc,AnoDoc,Descricao,Cliente,DesCliente,DataInicio, HoraInicio, DataPrevista, HoraPrevista, Vendedor,TipoObra,Maquina,MaquinaAno,Observacoes,AguardarRequisicao,NumRequisicao,SyncStatus, Extra, Responsavel)");
                sb.Append(" VALUES ");
                sb.Append(" (@id,@Codigo,@NumeroDoc,@AnoDoc,@Descricao,@Cliente,@DesCliente,@DataInicio, @HoraInicio, @DataPrevista, @HoraPrevista, @Vendedor,@TipoObra,@Maquina,@MaquinaAno,@Observacoes,@AguardarRequisicao,@NumRequisicao,@SyncStatus, @Extra, @Responsavel)");

                objcmds.Parameters.Clear();
                objcmds.Transaction = transaction;
                objcmds.CommandText = sb.ToString();
                objcmds.Parameters.Add("@id", DbType.String).Value = id;
                objcmds.Parameters.Add("@Codigo", DbType.String).Value = m_Obra;
                objcmds.Parameters.Add("@NumeroDoc", DbType.String).Value = NumeroDocOrcamento;
                objcmds.Parameters.Add("@AnoDoc", DbType.String).Value = AnoDocOrcamento;
                objcmds.Parameters.Add("@Descricao", DbType.String).Value = m_Descricao;
                objcmds.Parameters.Add("@Cliente", DbType.String).Value = m_Cliente;
                objcmds.Parameters.Add("@DesCliente", DbType.String).Value = m_DesCliente;
                objcmds.Parameters.Add("@DataInicio", DbType.String).Value = m_DataInicio;
                objcmds.Parameters.Add("@HoraInicio", DbType.String).Value = m_HoraInicio;
                objcmds.Parameters.Add("@DataPrevista", DbType.String).Value = m_DataPrevista;
                objcmds.Parameters.Add("@HoraPrevista", DbType.String).Value = m_HoraPrevista;
                objcmds.Parameters.Add("@Vendedor", DbType.String).Value = m_Vendedor;
                objcmds.Parameters.Add("@TipoObra", DbType.String).Value = m_TipoObra;
                objcmds.Parameters.Add("@Maquina", DbType.String).Value = m_Maquina;
                objcmds.Parameters.Add("@MaquinaAno", DbType.String).Value = m_MaquinaAno;
                objcmds.Parameters.Add("@Observacoes", DbType.String).Value = m_Observacoes;
                objcmds.Parameters.Add("@NumRequisicao", DbType.String).Value = m_NumRequisicao;
                objcmds.Parameters.Add("@AguardarRequisicao", DbType.Int32).Value = m_AguardarRequisicao;
                objcmds.Parameters.Add("@SyncStatus", DbType.String).Value = "";
                objcmds.Parameters.Add("@Extra", DbType.String).Value = m_extra;
                objcmds.Parameters.Add("@Responsavel", DbType.String).Value = m_Responsavel;
                objcmds.ExecuteNonQuery();

                System.Data.DataTable table_tmp = new System.Data.DataTable();
                System.Data.SqlClient.SqlCommand cmdtx = new System.Data.SqlClient.SqlCommand();
                cmdtx.Connection = conn;
                // Quote items are read from the server on conn, and each one is copied into the
                // local MovOrcamentoProdutos inside the same SQLite transaction.
                cmdtx.CommandText = "Select NumeroDoc,AnoDoc,Produto,Quantidade,CtrlQty from MovOrcamentoProdutos Where NumeroDoc=@numerodoc and AnoDoc=@anodoc";
                cmdtx.Parameters.Add("@numerodoc", SqlDbType.VarChar, 8).Value = NumeroDocOrcamento;
                cmdtx.Parameters.Add("@anodoc", SqlDbType.VarChar, 4).Value = AnoDocOrcamento;
                SqlDataAdapter sqlda1 = new SqlDataAdapter(cmdtx);
                sqlda1.Fill(table_tmp);

                foreach (DataRow row1 in table_tmp.Rows)
                {
                    sb = new StringBuilder();
                    sb.Append("Insert into MovOrcamentoProdutos ");
                    sb.Append(" (NumeroDoc,AnoDoc,Produto,Quantidade,CtrlQty)");
                    sb.Append(" VALUES ");
                    sb.Append(" (@NumeroDoc,@AnoDoc,@Produto,@Quantidade,@CtrlQty)");

                    objcmds.Parameters.Clear();
                    objcmds.CommandText = sb.ToString();
                    objcmds.Parameters.Add("@NumeroDoc", DbType.String).Value = row1["NumeroDoc"];
                    objcmds.Parameters.Add("@AnoDoc", DbType.String).Value = row1["AnoDoc"];
                    objcmds.Parameters.Add("@Produto", DbType.String).Value = row1["Produto"];
                    objcmds.Parameters.Add("@Quantidade", DbType.Decimal).Value = row1["Quantidade"];
                    objcmds.Parameters.Add("@CtrlQty", DbType.Int32).Value = row1["CtrlQty"];
                    objcmds.ExecuteNonQuery();
                }

                System.Data.DataTable table_tmp2 = new System.Data.DataTable();
                System.Data.SqlClient.SqlCommand cmdtx2 = new System.Data.SqlClient.SqlCommand();
                cmdtx2.Connection = conn;
                // Only server MovObra lines with a non-empty Identifica that also have a
                // MovProduto row are sent, and Localizacao comes from MovProduto. The left join
                // supplies Saft_SerialNumber, with '' when MovProdutoOutrosDados has no matching
                // row.
                cmdtx2.CommandText = "Select isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, MovObra.*,MovProduto.Localizacao from MovObra Inner Join MovProduto on MovProduto.Identifica=MovObra.Identifica Left Outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica Where NumObra=@numobra and len(isnull(movobra.identifica,''))>0 ";
                cmdtx2.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = m_Obra;
                SqlDataAdapter sqlda2 = new SqlDataAdapter(cmdtx2);
                sqlda2.Fill(table_tmp2);

                foreach (DataRow row2 in table_tmp2.Rows)
                {
                    sb = new StringBuilder();
                    sb.Append("Insert into MovObras ");
                    sb.Append(" (id,	Obra, Armazem, Localizacao,TipoLancamento,Data,Produto,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho,Comprimento,Fornecedor,Quantidade,Fase,Auto,Seccao,Observacoes,AutoFechado,Utilizador,SyncStatus,recid,RComposicao,TipoPrecoAplicar,Preco,OutUniCod,OutUniQuant,UPCompra,UPCusto,PVendaDiv,ActualizaCustosDiversos,PDiversos,PRequisitado,POutUni,Enviado, SAFT_SerialNumber, Extra)");
                    sb.Append(" VALUES ");
                    sb.Append(" (@id,@Obra, @Armazem, @Localizacao,@TipoLancamento,@Data,@Produto,@Lote,@Estacao,@Sexo,@Referencia,@Modelo,@Cor,@Tamanho,@Comprimento,@Fornecedor,@Quantidade,@Fase,@Auto,@Seccao,@Observacoes,@AutoFechado,@Utilizador,@SyncStatus,@recid,@RComposicao,@TipoPrecoAplicar,@Preco,@OutUniCod,@OutUniQuant,@UPCompra,@UPCusto,@PVendaDiv,@ActualizaCustosDiversos,@PDiversos,@PRequisitado,@POutUni,@Enviado, @Saft_SerialNumber, @Extra)");
                
                    objcmds.Parameters.Clear();
                    objcmds.CommandText = sb.ToString();

                    string m_TipoLancamento = "";
                    // Sinal 1 gives TipoLancamento "S", and any other value gives "D".
                    if (MainMod.drint(row2["Sinal"]) == 1)
                    {
                        m_TipoLancamento = "S";
                    }
                    else
                    {
                        m_TipoLancamento = "D";
                    }

                    // Every movement gets the job's new GUID as id, the link the delete above uses
                    // for rows with an empty Obra. recid keeps the server Identifica.
                    objcmds.Parameters.Add("@id", DbType.String).Value = id;
                    objcmds.Parameters.Add("@Obra", DbType.String).Value = m_Obra;
                    objcmds.Parameters.Add("@Armazem", DbType.String).Value = row2["Armazem"];
                    objcmds.Parameters.Add("@Localizacao", DbType.String).Value = row2["Localizacao"];
                    objcmds.Parameters.Add("@TipoLancamento", DbType.String).Value = m_TipoLancamento;
                    objcmds.Parameters.Add("@Data", DbType.String).Value = row2["Data"];
                    objcmds.Parameters.Add("@Produto", DbType.String).Value = row2["Produto"];
                    objcmds.Parameters.Add("@Lote", DbType.String).Value = row2["Lote"];
                    objcmds.Parameters.Add("@Estacao", DbType.String).Value = row2["Estacao"];
                    objcmds.Parameters.Add("@Sexo", DbType.String).Value = row2["Sexo"];
                    objcmds.Parameters.Add("@Referencia", DbType.String).Value = row2["Referencia"];
                    objcmds.Parameters.Add("@Modelo", DbType.String).Value = row2["Modelo"];
                    objcmds.Parameters.Add("@Cor", DbType.String).Value = row2["Cor"];
                    objcmds.Parameters.Add("@Tamanho", DbType.String).Value = row2["Tamanho"];
                    objcmds.Parameters.Add("@Comprimento", DbType.String).Value = row2["Comprimento"];
                    objcmds.Parameters.Add("@Fornecedor", DbType.String).Value = row2["Fornecedor"];
                    objcmds.Parameters.Add("@Quantidade", DbType.Double).Value = row2["Quantidade"];
                    objcmds.Parameters.Add("@Fase", DbType.String).Value = row2["Fase"];
                    objcmds.Parameters.Add("@Auto", DbType.String).Value = row2["Auto"];
                    objcmds.Parameters.Add("@Seccao", DbType.String).Value = row2["Seccao"];
                    objcmds.Parameters.Add("@Observacoes", DbType.String).Value = row2["Observa"];
                    objcmds.Parameters.Add("@AutoFechado", DbType.Int32).Value = row2["AutoFechado"];
                    objcmds.Parameters.Add("@Utilizador", DbType.String).Value = row2["Utilizador"];
                    objcmds.Parameters.Add("@SyncStatus", DbType.String).Value = "";
                    objcmds.Parameters.Add("@recid", DbType.String).Value = row2["Identifica"];
                    // Pricing and flag columns are set to zero or empty here instead of being
                    // copied from the server. Enviado is 1, so these rows are removed by the
                    // delete above the next time this job is sent back.
                    objcmds.Parameters.Add("@RComposicao", DbType.Int32).Value = 0;
                    objcmds.Parameters.Add("@TipoPrecoAplicar", DbType.String).Value = "";
                    objcmds.Parameters.Add("@Preco", DbType.Double).Value = 0;
                    objcmds.Parameters.Add("@OutUniCod", DbType.String).Value = "";
                    objcmds.Parameters.Add("@OutUniQuant", DbType.Double).Value = 0;
                    objcmds.Parameters.Add("@UPCompra", DbType.Double).Value = 0;
                    objcmds.Parameters.Add("@UPCusto", DbType.Double).Value = 0;
                    objcmds.Parameters.Add("@PVendaDiv", DbType.Double).Value = 0;
                    objcmds.Parameters.Add("@ActualizaCustosDiversos", DbType.Int32).Value = 0;
                    objcmds.Parameters.Add("@PDiversos", DbType.Int32).Value = 0;
                    objcmds.Parameters.Add("@PRequisitado", DbType.Int32).Value = 0;
                    objcmds.Parameters.Add("@POutUni", DbType.Int32).Value = 0;
                    objcmds.Parameters.Add("@Saft_SerialNumber", DbType.String).Value = row2["SAFT_SerialNumber"].ToString();
                    objcmds.Parameters.Add("@Extra", DbType.String).Value = row2["Extra"].ToString();
                    objcmds.Parameters.Add("@Enviado", DbType.Int32).Value = 1;
                    objcmds.ExecuteNonQuery();
                }

                // Each job commits on its own, so jobs already sent back stay in the file even if
                // a later one fails.
                transaction.Commit();
            }

            objcmds.Dispose();

            // On the normal path both server connections and the SQLite connection are closed and
            // disposed before the file's length is read.
            connt.Close();
            connt.Dispose();
            conn.Close();
            conn.Dispose();

            objSQLites.Close();
            objSQLites.Dispose();
            }
            catch (Exception e)
            {
                // Only the connections that were created get disposed, and the SQLite file written
                // earlier stays on disk. ret, including any message set by the failed write above,
                // is replaced by "exp_" plus the caught message.
                if (connt != null) connt.Dispose();
                if (conn != null) conn.Dispose();
                if (objSQLites != null) objSQLites.Dispose();
                ret = string.Format("exp_{0}", e.Message);
                return ret;
            }

            string file = db_file;
            // The success result is the file name without its folder, a "|", and the length
            // reported by MainMod.GetFileLength for the file after all local changes. Example:
            // "tab01.db|20480".
            string finalfileinfo = string.Format("{0}|{1}", System.IO.Path.GetFileName(file), MainMod.GetFileLength(file));
            return finalfileinfo;
            
        }
    }
}
