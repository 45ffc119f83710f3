using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        /// <summary>
        /// Creates an empty SQLite file for the work-order sync tables and returns its connection
        /// string, or a string starting with "exp_" on failure. The file path is also written to
        /// filecreated, so the caller can find the file even when a later table fails.
        /// </summary>
        private string CriaDBAutil_Obras_Sync_Tables(string db, string uid, ref string filecreated)
        {

            string basepath = MainMod.GetServerBasePath();
            // The file name is db_uid_timestamp.db3 with the timestamp to the second, so two calls
            // for the same db and uid within one second give the same name.
            string entradaemitidos_db = String.Format("{0}\\{1}_{2}_{3}.db3", basepath, db, uid, System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
            // When the name is taken, the method waits a second and returns "exp_exists" so the
            // caller can retry and get a new timestamp. filecreated is left unchanged in that
            // case.
            if (System.IO.File.Exists(entradaemitidos_db))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = entradaemitidos_db;
            string strConn = String.Format("Data Source={0};", entradaemitidos_db);
            System.Data.SQLite.SQLiteConnection.CreateFile(entradaemitidos_db);
            System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(strConn);
            conn.Open();
            System.Data.SQLite.SQLiteCommand cm = new System.Data.SQLite.SQLiteCommand(conn);
            // Journal off and synchronous 0 make the bulk build faster. A crash during the build
            // can leave a corrupt file, which is acceptable here because the file is rebuilt from
            // scratch each time.
            cm.CommandText = "PRAGMA journal_mode = OFF";
            cm.ExecuteNonQuery();
            cm.CommandText = "PRAGMA synchronous = 0";
            cm.ExecuteNonQuery();

            System.Text.StringBuilder sql = new System.Text.StringBuilder();

            //Obras
            sql.Clear();
            sql.Append("Create Table Obras (");
            sql.Append("NumRegisto integer primary key autoincrement");
            sql.Append(", id text null COLLATE NOCASE");
            sql.Append(", Codigo text null COLLATE NOCASE");            
            sql.Append(", NumeroDoc text null COLLATE NOCASE");            
            sql.Append(", AnoDoc text null COLLATE NOCASE");            
            sql.Append(", Descricao text null COLLATE NOCASE");            
            sql.Append(", Cliente text null COLLATE NOCASE");            
            sql.Append(", DesCliente text null COLLATE NOCASE");
            sql.Append(", DataInicio text null COLLATE NOCASE");            
            sql.Append(", HoraInicio text null COLLATE NOCASE");
            sql.Append(", Vendedor text null COLLATE NOCASE");            
            sql.Append(", TipoObra text null COLLATE NOCASE");            
            sql.Append(", Maquina text null COLLATE NOCASE");            
            sql.Append(", MaquinaAno text null COLLATE NOCASE");            
            sql.Append(", Observacoes text null COLLATE NOCASE");            
            sql.Append(", DataPrevista text null COLLATE NOCASE");            
            sql.Append(", HoraPrevista text null COLLATE NOCASE");
            sql.Append(", NumRequisicao text null COLLATE NOCASE");            
            sql.Append(", AguardarRequisicao integer null");            
            sql.Append(", SyncStatus text null COLLATE NOCASE");           
            sql.Append(", Extra text null COLLATE NOCASE");
            sql.Append(", Estado text null COLLATE NOCASE");
            sql.Append(", Responsavel text null COLLATE NOCASE");
            sql.Append(")");
            try
            {
                cm.CommandText = sql.ToString(); cm.ExecuteNonQuery();
                // NumRegisto is already the integer primary key, so this index adds no new
                // constraint. Its creation still sits inside the try, so a failure here is
                // reported like a table failure.
                cm.CommandText = "CREATE UNIQUE INDEX Obras1 ON Obras (NumRegisto)"; cm.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                // On any schema failure the connection is closed and an "exp_" message is
                // returned. The half-built file stays on disk at the path in filecreated.
                cm.Dispose(); conn.Close(); conn.Dispose();
                return "exp_" + ex.Message;
            }
            //Lancamentos
            sql.Clear();
            sql.Append("Create Table MovObras (");
            sql.Append("NumRegisto integer primary key autoincrement");
            sql.Append(", id text null COLLATE NOCASE");
            sql.Append(", Obra text null COLLATE NOCASE");
            sql.Append(", Armazem text null COLLATE NOCASE");
            sql.Append(", Localizacao text null COLLATE NOCASE");
            sql.Append(", TipoLancamento text null COLLATE NOCASE");
            sql.Append(", Data text null COLLATE NOCASE");
            sql.Append(", Produto text null COLLATE NOCASE");
            sql.Append(", Lote text null COLLATE NOCASE");
            sql.Append(", Estacao text null COLLATE NOCASE");
            sql.Append(", Sexo text null COLLATE NOCASE");
            sql.Append(", Referencia text null COLLATE NOCASE");
            sql.Append(", Modelo text null COLLATE NOCASE");
            sql.Append(", Cor text null COLLATE NOCASE");
            sql.Append(", Tamanho text null COLLATE NOCASE");
            sql.Append(", Comprimento text null COLLATE NOCASE");
            sql.Append(", Fornecedor text null COLLATE NOCASE");
            sql.Append(", Quantidade real null ");
            sql.Append(", Fase text null COLLATE NOCASE");
            sql.Append(", Auto text null COLLATE NOCASE");
            sql.Append(", Seccao text null COLLATE NOCASE");
            sql.Append(", Observacoes text null COLLATE NOCASE");
            sql.Append(", AutoFechado integer ");
            sql.Append(", Vendedor text null COLLATE NOCASE");
            sql.Append(", Utilizador text null COLLATE NOCASE");
            sql.Append(", SyncStatus text null COLLATE NOCASE");
            sql.Append(", recid text null COLLATE NOCASE");
            sql.Append(", RComposicao integer ");
            sql.Append(", TipoPrecoAplicar text null COLLATE NOCASE");
            sql.Append(", Preco real null ");
            sql.Append(", OutUniCod text null COLLATE NOCASE");
            sql.Append(", OutUniQuant real null ");
            sql.Append(", UPCompra real null ");
            sql.Append(", UPCusto real null ");
            sql.Append(", PVendaDiv real null ");
            sql.Append(", ActualizaCustosDiversos integer ");
            sql.Append(", PDiversos integer ");
            sql.Append(", PRequisitado integer ");
            sql.Append(", POutUni integer ");
            sql.Append(", Enviado integer ");
            sql.Append(", pbase_recid text null COLLATE NOCASE");
            sql.Append(", SAFT_SerialNumber text null COLLATE NOCASE");
            sql.Append(", Extra text null COLLATE NOCASE");
            sql.Append(", RegistoLocal integer ");

            sql.Append(")");
            try
            {
                cm.CommandText = sql.ToString(); cm.ExecuteNonQuery();
                cm.CommandText = "CREATE UNIQUE INDEX MovObras1 ON MovObras (NumRegisto)"; cm.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                cm.Dispose(); conn.Close(); conn.Dispose();
                return "exp_" + ex.Message;
            }

            //MovOrcamentoProdutos
            sql.Clear();
            sql.Append("Create Table MovOrcamentoProdutos (");
            sql.Append("NumRegisto integer primary key autoincrement");           
            sql.Append(", NumeroDoc text null COLLATE NOCASE");            
            sql.Append(", AnoDoc text null COLLATE NOCASE");            
            sql.Append(", Produto text null COLLATE NOCASE");            
            sql.Append(", Quantidade text null COLLATE NOCASE");
            // The column is declared integer but also has a NOCASE collation. SQLite accepts this,
            // and the collation only matters if text is stored in it.
            sql.Append(", CtrlQty integer null COLLATE NOCASE");
            sql.Append(")");
            try
            {
                cm.CommandText = sql.ToString(); cm.ExecuteNonQuery();
                cm.CommandText = "CREATE UNIQUE INDEX MovOrcamentoProdutos1 ON MovOrcamentoProdutos (NumRegisto)"; cm.ExecuteNonQuery();
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                cm.Dispose(); conn.Close(); conn.Dispose();
                return "exp_" + ex.Message;
            }
            cm.Dispose(); conn.Close(); conn.Dispose();
            // Success returns the connection string rather than the file path. Callers tell
            // success from failure by the "exp_" prefix.
            return strConn;
        }

        /// <summary>
        /// Saves the uploaded SQLite file under the server base path, then posts each MovObras row
        /// to the ERP through GravaLinhaObras. Returns "name|length" of the saved file on success,
        /// or an error text on failure.
        /// </summary>
        public string AUtil_Obras_Mov_Ins_OL_Grava(string s, string db, string u, string p, string db_filename, byte[] db_data, string sl, string ul, string pl, string utilizador, string identifica)
        {
            string erro = "";
            //Guarda o ficheiro na pasta base
            string serverBasePath = MainMod.GetServerBasePath();
            string dbFile = string.Format("{0}\\{1}", serverBasePath, db_filename);
            try
            {
                // Rejects any db_filename that resolves outside the base folder, for example one
                // containing "..\", before anything is written.
                if (!IsInsideFolder(serverBasePath, dbFile))
                {
                    return "exp_Nome de ficheiro inválido: " + db_filename;
                }
                try
                {
                    // FileMode.Create overwrites a file of the same name. A write failure is
                    // returned as an "exp_" error before any processing.
                    System.IO.FileStream newFile = new System.IO.FileStream(dbFile, System.IO.FileMode.Create);
                    newFile.Write(db_data, 0, db_data.Length);
                    newFile.Close();
                }
                catch (System.Exception ex)
                {
                    erro = "exp_" + ex.Message;
                    return erro;
                }
                //Elimina Plicas dos valores da SQLite
                MainMod.LimpaPlicasInSQLiteDB(dbFile, "", "");
                FenraTroGest Gest = new FenraTroGest();
                Gest.Init(s, db, u, p, utilizador, "");
                System.Data.SQLite.SQLiteConnection cn = new System.Data.SQLite.SQLiteConnection(MainMod.ConnStrDB(dbFile));
                cn.Open();
                System.Data.SQLite.SQLiteCommand cm = new System.Data.SQLite.SQLiteCommand(cn);
                DateTime oDataAtualizacao = System.DateTime.Now;
                //Conecta à BD Clássica
                System.Data.SqlClient.SqlConnection oCon = new System.Data.SqlClient.SqlConnection();
                oCon.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                oCon.Open();
                // Two ERP connections are opened with the same credentials and both are handed to
                // GravaLinhaObras, so each must stay open for the whole loop.
                System.Data.SqlClient.SqlConnection oConA = new System.Data.SqlClient.SqlConnection();
                oConA.ConnectionString = MainMod.ConnStrManual(s, db, u, p);
                oConA.Open();

                System.Data.SqlClient.SqlCommand oComA = new System.Data.SqlClient.SqlCommand();
                oComA.Connection = oConA;
                cm.Dispose(); cm = new System.Data.SQLite.SQLiteCommand(cn);
                // Rows are posted in NumRegisto order, which is the order the device inserted
                // them.
                cm.CommandText = "Select * from MovObras Order By NumRegisto";
                System.Data.SQLite.SQLiteDataAdapter da = new System.Data.SQLite.SQLiteDataAdapter(cm);
                System.Data.DataTable dt = new System.Data.DataTable(); da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow Row in dt.Rows)
                    {
                        int NumRegisto = MainMod.drint(Row["NumRegisto"]);
                        // id and recid are upper-cased before use. Only recid is passed on, and id
                        // is not used afterwards.
                        string id = Row["id"].ToString().ToUpper();
                        string recid = Row["recid"].ToString().ToUpper();
                        string Obra = Row["obra"].ToString();
                        string Armazem = Row["armazem"].ToString();
                        string Localizacao = Row["Localizacao"].ToString();
                        string TipoLancamento = Row["TipoLancamento"].ToString();
                        string Data = Row["Data"].ToString();                    
                        string Produto = Row["Produto"].ToString();                    
                        string Lote = Row["Lote"].ToString();                    
                        string Estacao = Row["Estacao"].ToString();
                        string Sexo = Row["Sexo"].ToString();                    
                        string Referencia = Row["Referencia"].ToString();
                        string Modelo = Row["Modelo"].ToString();          
                        string Cor = Row["Cor"].ToString();                 
                        string Tamanho = Row["Tamanho"].ToString();        
                        string Comprimento = Row["Comprimento"].ToString();                 
                        string Fornecedor = Row["Fornecedor"].ToString();
                        // The numeric and flag columns go through drdecimal or drint, which
                        // convert the database value to a number.
                        decimal Quantidade = MainMod.drdecimal(Row["Quantidade"]);                             
                        string Fase = Row["Fase"].ToString();                    
                        string Auto = Row["Auto"].ToString();                    
                        string Seccao = Row["Seccao"].ToString();                    
                        string Observacoes = Row["Observacoes"].ToString();                    
                        int AutoFechado = MainMod.drint(Row["AutoFechado"]);                    
                        string Utilizador = Row["Utilizador"].ToString();                    
                        string Vendedor = Row["Vendedor"].ToString();
                        int RComposicao = MainMod.drint(Row["Rcomposicao"]);                        
                        string TipoPrecoAplicar = Row["TipoPrecoAplicar"].ToString();
                        decimal Preco = MainMod.drdecimal(Row["preco"]);
                        string OutUniCod = Row["OutUniCod"].ToString();                    
                        decimal OutUniQuant = MainMod.drdecimal(Row["OutUniQuant"]);                    
                        decimal UPCompra = MainMod.drdecimal(Row["UPCompra"]);                    
                        decimal UPCusto = MainMod.drdecimal(Row["UPCusto"]);                    
                        decimal PVendaDiv = MainMod.drdecimal(Row["PVendaDiv"]);                    
                        int ActualizaCustosDiversos = MainMod.drint(Row["ActualizaCustosDiversos"]);                    
                        int PDiversos = MainMod.drint(Row["PDiversos"]);                    
                        int PRequisitado = MainMod.drint(Row["PRequisitado"]);                    
                        int POutUni = MainMod.drint(Row["POutUni"]);                    
                        string SAFT_SerialNumber = Row["SAFT_SerialNumber"].ToString();
                        string Extra = Row["Extra"].ToString();

                        // Any non-blank return from GravaLinhaObras is treated as an error.
                        erro = Gest.GravaLinhaObras(oCon, oConA, Obra, Data, Armazem, Localizacao, TipoLancamento, Produto, Lote, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor, Quantidade,
                            Fase, Auto, Seccao, Observacoes, Utilizador, Vendedor, OutUniCod, OutUniQuant, UPCompra, UPCusto, PVendaDiv, ActualizaCustosDiversos, PDiversos, PRequisitado, recid, identifica, SAFT_SerialNumber, Extra);
                        // On the first failing row the method stops and returns the error. Rows
                        // already posted stay in the ERP, so a resend from the start would post
                        // them again.
                        if (erro.Trim().Length > 0)
                        {
                            oConA.Close();
                            oConA.Dispose();
                            oCon.Close();
                            oCon.Dispose();
                            cn.Close();
                            cn.Dispose();
                            return erro;
                        }
                    }
                }
                //Fecha BD Clássica
                da.Dispose();
                oConA.Close();
                oConA.Dispose();
                oCon.Close();
                oCon.Dispose();
                cm.Dispose();
                cn.Close();
                cn.Dispose();
            }
            catch (System.Exception ex)
            {
                // Any exception, including a failed ERP connection, is returned as "exp_" plus its
                // message. Connections opened before the throw are not closed on this path.
                erro = "exp_" + ex.Message;
                return erro;
            }
            string fn = dbFile;            
            return System.IO.Path.GetFileName(fn) + "|" + MainMod.GetFileLength(fn);
        }

        // Repeat: the built IsInsideFolder is the one in cAUtil.Transferencias.cs (same test, also catches unresolvable paths).
#if ORIGINAL_DUPLICATE
        /// <summary>
        /// True only when path resolves strictly below folder. The comparison ignores case, and the
        /// folder itself does not count.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // A separator is appended before normalising so that a sibling folder sharing the
            // prefix is not matched. For example, C:\base is turned into C:\base\, so C:\base2\x
            // does not match it.
            string root = System.IO.Path.GetFullPath((folder ?? "") + "\\");
            if (!root.EndsWith("\\") && !root.EndsWith("/"))
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }
            string full = System.IO.Path.GetFullPath(path);
            // The length check excludes the folder itself, since its full path equals root.
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
#endif

        /// <summary>
        /// Creates the local database for stock counts with a single ProdutosRecolhaCF table. The
        /// connection string and the ERP connection built from sqlserver are set up but never
        /// opened or used here.
        /// </summary>
        private string CriaDBAUTILContagemExist(string db, string uid, ref string filecreated, string sqlserver, string sqldb, string sqluid, string sqlpwd)
        {

            string basepath = MainMod.GetServerBasePath();
            // Milliseconds are included in the name, and the ".db3___" suffix keeps the file apart
            // from the finished .db3 names.
            string entradaemitidos_db = String.Format("{0}\\{1}_{2}_{3}.db3___", basepath, db, uid, System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));
            if (System.IO.File.Exists(entradaemitidos_db))
            {
                MainMod.Espera(1000);
                return "exp_exists";
            }
            filecreated = entradaemitidos_db;
            string strConn = String.Format("Data Source={0};", entradaemitidos_db);
            System.Data.SQLite.SQLiteConnection.CreateFile(entradaemitidos_db);
            System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection(strConn);
            conn.Open();
            System.Data.SQLite.SQLiteCommand cm = new System.Data.SQLite.SQLiteCommand(conn);
            cm.CommandText = "PRAGMA journal_mode = OFF";
            cm.ExecuteNonQuery();
            cm.CommandText = "PRAGMA synchronous = 0";
            cm.ExecuteNonQuery();
            System.Data.SqlClient.SqlConnection conS = new System.Data.SqlClient.SqlConnection();
            conS.ConnectionString = MainMod.ConnStrManual(sqlserver, sqldb, sqluid, sqlpwd);
            System.Text.StringBuilder sql = new System.Text.StringBuilder();

            //Produtos em existência para contagem
            sql.Clear();
            sql.Append("Create Table ProdutosRecolhaCF (");
            sql.Append("NumRegisto integer primary key autoincrement");
            sql.Append(",Codigo text null COLLATE NOCASE ");
            sql.Append(",Descricao text null COLLATE NOCASE ");
            sql.Append(",Armazem text null COLLATE NOCASE ");
            sql.Append(",Localizacao text null COLLATE NOCASE ");
            sql.Append(",Lote text null COLLATE NOCASE ");
            sql.Append(",Existencia real null");
            sql.Append(",Contagem real null");
            sql.Append(")");

            try
            {
                cm.CommandText = sql.ToString(); cm.ExecuteNonQuery();
                sql.Clear();
                sql.Append("CREATE INDEX ProdutosRecolhaCF0 ON ProdutosRecolhaCF (Codigo)");
                cm.CommandText = sql.ToString();
                // A failure to create the index on Codigo is ignored, so the table stays usable,
                // just without the index.
                try
                {
                    cm.ExecuteNonQuery();
                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                cm.Dispose(); conn.Close(); conn.Dispose();
                return "exp_" + ex.Message;
            }
            cm.Dispose(); conn.Close(); conn.Dispose();
            return strConn;
        }

        /// <summary>
        /// Checks the licence, then copies one product, its warehouses, lots, references and taxes
        /// into a new SQLite file. Returns the file as Base64, or an "exp_" error.
        /// </summary>
        public string GetAUtilDadosProduto(string sqlServer, string dbName, string uid, string pwd, string Produto, string sl, string ul, string pl)
        {
            string res = "";
            try
            {
                //Info da Licença
                var lm = new FenraTroLic();
                LicencasMan.Licenca_File mlf = lm.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao app = null;
                app = mlf.Lic.GetAplicacao("GES123");               
                if (app != null)
                {
                    // The dates are compared as strings. This only orders correctly if
                    // DataFimContrato is in the same yyyy-MM-dd form. For example, "2023-05-01" is
                    // less than "2023-06-01", so the contract counts as expired.
                    if (app.DataFimContrato.CompareTo(System.DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return "exp_Contrato Expirado a " + app.DataFimContrato;
                    }
                }
                else
                {
                    // Licences without the requested application are refused.
                    return "exp_Aplicação não suportada!";
                }
            }
            catch (System.Exception ex)
            {
                return "exp_" + ex.Message;
            }
            return GetAUtilDadosProduto_AposLicenca(sqlServer, dbName, uid, pwd, Produto);
        }

        /// <summary>
        /// The work of GetAUtilDadosProduto once the licence has passed.
        /// </summary>
        internal string GetAUtilDadosProduto_AposLicenca(string sqlServer, string dbName, string uid, string pwd, string Produto)
        {
            string res = "";

            System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                con.Open();
            }
            catch (System.Exception ex)
            {
                return "exp_" + ex.Message;
            }
            // The loop only repeats when the file name already existed. Every other path returns,
            // so it never runs more than one full build.
            while (true)
            {
                string fn = "";
                string strConn = CriaDBAUtilTransf(dbName, uid, ref fn);
                if (strConn.StartsWith("exp_"))
                {
                    // The file name collided with an existing one. The loop retries, and the
                    // second-resolution timestamp has moved on by then because of the wait inside
                    // the create call.
                    if (strConn.ToLower() == "exp_exists") continue;
                    con.Close(); con.Dispose(); return strConn;
                }
                System.Data.SqlClient.SqlCommand sc = new System.Data.SqlClient.SqlCommand();
                sc.Connection = con;
                System.Data.SQLite.SQLiteConnection conl = new System.Data.SQLite.SQLiteConnection(strConn);

                try
                {
                    conl.Open();
                }
                catch (System.Exception ex)
                {
                    // Returns without closing con if the local open fails.
                    return "exp_" + ex.Message;
                }
                System.Data.SQLite.SQLiteCommand cml = new System.Data.SQLite.SQLiteCommand();
                cml.Connection = conl;
                try
                {
                    cml.CommandText = "PRAGMA journal_mode = OFF";
                    cml.ExecuteNonQuery();
                    cml.CommandText = "PRAGMA synchronous = 0";
                    cml.ExecuteNonQuery();
                }
                catch (System.Exception ex)
                {
                    cml.Dispose();
                    conl.Close();
                    conl.Dispose();
                    sc.Dispose(); con.Close(); con.Dispose();
                    return "exp_" + ex.Message;
                }
                // The helpers run in order, and each returns a blank string on success. The first
                // non-blank result ends the build, leaving the partly filled file in place.
                res = CopiaProdutoAUtil(con, conl, Produto);
                if (res.Trim() != "")
                {
                    con.Close();
                    con.Dispose();
                    conl.Close();
                    conl.Dispose();
                    return res;
                }
                res = CopiaArmazensAUtil(con, conl, Produto);
                if (res.Trim() != "")
                {
                    con.Close();
                    con.Dispose();
                    conl.Close();
                    conl.Dispose();
                    return res;
                }
                res = CopiaLotesAUtil(con, conl, Produto);
                if (res.Trim() != "")
                {
                    con.Close();
                    con.Dispose();
                    conl.Close();
                    conl.Dispose();
                    return res;
                }
                res = CopiaReferenciasAUtil(con, conl, Produto);
                if (res.Trim() != "")
                {
                    con.Close();
                    con.Dispose();
                    conl.Close();
                    conl.Dispose();
                    return res;
                }
                //Impostos
                var sqlBuilder = new System.Text.StringBuilder();
                var sbp = new System.Text.StringBuilder();
                sqlBuilder.Append("Select * ");
                sqlBuilder.Append("From ProdutosImpostos with (nolock) ");
                // NumRegisto>0 limits the copy to rows with a positive record number. The product
                // code is sent as VarChar(15), so a longer code would be cut to fit.
                sqlBuilder.Append("Where NumRegisto>0 and Produto=@produto ");
                sc.Parameters.Clear();
                sc.Parameters.Add("@produto", System.Data.SqlDbType.VarChar, 15).Value = Produto;
                sc.CommandText = sqlBuilder.ToString();
                sc.CommandTimeout = MainMod.cmdTimeout; //Tempo em segundos

                cml.Parameters.Clear();
                // The insert parameters are declared once and reused for every source row, with
                // only their values changing.
                cml.Parameters.Add("@Produto", System.Data.DbType.String);
                cml.Parameters.Add("@Codigo", System.Data.DbType.String);
                cml.Parameters.Add("@ValorUnitario", System.Data.DbType.Double);
                cml.Parameters.Add("@Factor1", System.Data.DbType.Double);
                cml.Parameters.Add("@Factor2", System.Data.DbType.Double);
                cml.Parameters.Add("@Factor3", System.Data.DbType.Double);
                cml.Parameters.Add("@Incid_Iliquido", System.Data.DbType.Int32);
                cml.Parameters.Add("@Incid_Desconto", System.Data.DbType.Int32);
                cml.Parameters.Add("@ValorResulSujeitoIVA", System.Data.DbType.Int32);
                cml.Parameters.Add("@Utilizador", System.Data.DbType.String);
                cml.Parameters.Add("@DataSys", System.Data.DbType.DateTime);
                cml.Parameters.Add("@CalculaPrecoZero", System.Data.DbType.Int32);
                cml.Parameters.Add("@ConvertePV1", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV2", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV3", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV4", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV5", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV6", System.Data.DbType.Double);
                cml.Parameters.Add("@ConvertePV7", System.Data.DbType.Double);
                cml.Parameters.Add("@MotivoIseIva", System.Data.DbType.String);
                sbp.Append("Insert Into ProdutosImpostos (");
                sbp.Append("Produto, Codigo, ValorUnitario, Factor1, Factor2, Factor3, Incid_Iliquido, Incid_Desconto, ValorResulSujeitoIVA, Utilizador, DataSys, CalculaPrecoZero, ConvertePV1, ConvertePV2, ConvertePV3, ConvertePV4, ConvertePV5, ConvertePV6, ConvertePV7, MotivoIseIva ");
                sbp.Append(") Values (");
                sbp.Append(" @Produto, @Codigo, @ValorUnitario, @Factor1, @Factor2, @Factor3, @Incid_Iliquido, @Incid_Desconto, @ValorResulSujeitoIVA, @Utilizador, @DataSys, @CalculaPrecoZero, @ConvertePV1, @ConvertePV2, @ConvertePV3, @ConvertePV4, @ConvertePV5, @ConvertePV6, @ConvertePV7, @MotivoIseIva ");
                sbp.Append(")");
                cml.CommandText = sbp.ToString();

                try
                {
                    System.Data.SqlClient.SqlDataReader dr = sc.ExecuteReader();
                    while (dr.Read())
                    {
                        try
                        {
                            // Values are copied straight from the reader, so a DBNull in the
                            // source is inserted as NULL.
                            cml.Parameters["@Produto"].Value = dr["Produto"];
                            cml.Parameters["@Codigo"].Value = dr["Codigo"];
                            cml.Parameters["@ValorUnitario"].Value = dr["ValorUnitario"];
                            cml.Parameters["@Factor1"].Value = dr["Factor1"];
                            cml.Parameters["@Factor2"].Value = dr["Factor2"];
                            cml.Parameters["@Factor3"].Value = dr["Factor3"];
                            cml.Parameters["@Incid_Iliquido"].Value = dr["Incid_Iliquido"];
                            cml.Parameters["@Incid_Desconto"].Value = dr["Incid_Desconto"];
                            cml.Parameters["@ValorResulSujeitoIVA"].Value = dr["ValorResulSujeitoIVA"];
                            cml.Parameters["@Utilizador"].Value = dr["Utilizador"];
                            cml.Parameters["@DataSys"].Value = dr["DataSys"];
                            cml.Parameters["@CalculaPrecoZero"].Value = dr["CalculaPrecoZero"];
                            cml.Parameters["@ConvertePV1"].Value = dr["ConvertePV1"];
                            cml.Parameters["@ConvertePV2"].Value = dr["ConvertePV2"];
                            cml.Parameters["@ConvertePV3"].Value = dr["ConvertePV3"];
                            cml.Parameters["@ConvertePV4"].Value = dr["ConvertePV4"];
                            cml.Parameters["@ConvertePV5"].Value = dr["ConvertePV5"];
                            cml.Parameters["@ConvertePV6"].Value = dr["ConvertePV6"];
                            cml.Parameters["@ConvertePV7"].Value = dr["ConvertePV7"];
                            cml.Parameters["@MotivoIseIva"].Value = dr["MotivoIseIva"];
                            cml.ExecuteNonQuery();
                        }
                        catch (System.Exception ex)
                        {
                            // The reader must be closed before its connection is closed.
                            dr.Close();
                            cml.Dispose(); conl.Close(); conl.Dispose();
                            sc.Dispose(); con.Close(); con.Dispose();
                            return "exp_" + "ProdutosImpostos" + " " + ex.Message;
                        }
                    }
                    dr.Close();
                }
                catch (System.Exception ex)
                {
                    cml.Dispose(); conl.Close(); conl.Dispose();
                    sc.Dispose(); con.Close(); con.Dispose();
                    return "exp_" + "ProdutosImpostos" + " " + ex.Message;
                }
                // Both connections are closed before the file is read, so no handle keeps the file
                // locked.
                cml.Dispose(); con.Close(); con.Dispose();
                conl.Close(); conl.Dispose();

                string res1 = "";
                System.IO.FileStream fs = System.IO.File.Open(fn, System.IO.FileMode.Open);
                byte[] byteArr = new byte[fs.Length];
                // This is a single Read into a buffer of the full file length, and the cast limits
                // it to files under 2 GB.
                fs.Read(byteArr, 0, (int)(fs.Length));
                res1 = System.Convert.ToBase64String(byteArr);
                fs.Close();
                // The temporary file is deleted after encoding. A failed delete is ignored and
                // does not affect the returned data.
                try { System.IO.File.Delete(fn); }
                catch (System.Exception ex) { }
                return res1;
            }
        }

    }
}
