/*
 * Exports, deletes and synchronises data between the SQL Server database and SQLite files, and
 * saves or deletes events. The edit export reads a supplier's open return lines into an SQLite
 * file and sends that file back as base64 text. The delete path runs a constant gate and a licence
 * check before the worker method removes the same lines. The product sync collects product codes
 * changed since a given moment and hands them to a background worker that fills an SQLite file.
 * Every public method returns a string: an empty string or a payload on success, "exp_" plus a
 * message on failure, and "exi_" or "exm_" for the other outcomes shown. No state is kept between
 * calls, and each call opens its own SQL Server connection through MainMod.ConnStrManual.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.ComponentModel;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        /// <summary>
        /// Builds an SQLite file that holds the open supplier-return lines for one tipo, supplier
        /// and user, then returns the whole file as base64. The while(true) loop works as a block
        /// that break leaves. The only repeat comes when the file helper answers "exp_exists". The
        /// result is either base64 text or "exp_" plus a message.
        /// </summary>
        public String AUtil_OL_DevGuiasFor_Editar(String sqlServer, String dbName, String uid, String pwd, String tipo, String fornece, String utilizador)
        {
            String res = "";
            //Declarações do SQLServer
            SqlConnection swSql = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            String filenameTemp, resposta;
            Exception ex;

            try { swSql.Open(); }
            catch (Exception exx)
            {
                res = String.Format("exp_{0}", exx.Message);
                return res;
            }
            
            while (true)
            {
                filenameTemp = "";
                resposta = "";
                // On success the helper's answer is used as the SQLite connection string, and the
                // filenameTemp it fills by ref is the path that is read back and deleted at the
                // end.
                resposta = (new cAUtil()).CriaDBAutil_OL_Tables(swSql, "recolhadevguiafor_editar", dbName, uid, ref filenameTemp);
                if (resposta.StartsWith("exp_"))
                {
                    // "exp_exists" goes round again with filenameTemp and resposta cleared. The
                    // connection is not closed, because the next attempt needs it. Any other
                    // "exp_" answer closes the connection and becomes the result.
                    if (resposta.ToLower() == "exp_exists") { continue; }
                    swSql.Close();
                    swSql.Dispose();
                    res = resposta;
                    break;
                }

                SqlCommand swSql1 = new SqlCommand();
                swSql1.Connection = swSql;

                //Declarações do SQLite
                SQLiteConnection sqLite = new SQLiteConnection(resposta);
                try { sqLite.Open(); }
                catch (Exception exx)
                {
                    res = String.Format("exp_{0}", exx.Message);
                    break;
                }
                SQLiteCommand sqLiteComm1 = new SQLiteCommand();
                sqLiteComm1.Connection = sqLite;
                try
                {
                    // With the rollback journal and synchronous writes turned off, the inserts
                    // below run faster. The file is only read back whole and deleted once it is
                    // written.
                    sqLiteComm1.CommandText = "PRAGMA journal_mode = OFF";
                    sqLiteComm1.ExecuteNonQuery();
                    sqLiteComm1.CommandText = "PRAGMA synchronous = 0"; 
                    sqLiteComm1.ExecuteNonQuery();
                }
                catch (Exception exx)
                {
                    sqLiteComm1.Dispose();
                    sqLite.Close(); sqLite.Dispose();
                    swSql1.Dispose();
                    swSql.Close(); swSql.Dispose();
                    res = String.Format("exp_{0}", exx.Message);
                    break;
                }

                StringBuilder SelSql = new StringBuilder();
                StringBuilder SqlInsert = new StringBuilder();

                // The left join with isnull keeps lines that have no MovProdutoOutrosDados row and
                // gives them an empty serial number. The inner join drops lines whose product code
                // is missing from Produtos.
                SelSql.AppendLine("Select isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, Produtos.Referencia as ProdRef,MovProduto.* ");
                SelSql.AppendLine(" From MovProduto with (nolock) ");
                SelSql.AppendLine(" inner join produtos on produtos.codigo=movproduto.Codigo ");
                SelSql.AppendLine(" left outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica ");
                SelSql.AppendLine(" Where MovProduto.NumRegisto>0 ");
                SelSql.AppendLine(" and MovProduto.tipo=@tipo ");
                // A line counts as open when it belongs to this supplier (clifor 'F'), has fechado
                // 'N', has a numero that is null or empty, and was entered by this user.
                SelSql.AppendLine(" and MovProduto.terceiro=@fornece and MovProduto.clifor='F' and len(isnull(MovProduto.numero,''))=0 and MovProduto.fechado='N' and MovProduto.utilizador=@utilizador ");
                // Because of this ordering, rows are inserted into Linhas in NumRegisto order.
                SelSql.AppendLine(" Order by MovProduto.NumRegisto ");

                swSql1.CommandText = SelSql.ToString();
                swSql1.CommandTimeout = MainMod.cmdTimeout;
                swSql1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                swSql1.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = fornece;
                swSql1.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                // The insert is built once with typed parameters. Only the values change per row,
                // so each row runs the same command text again.
                sqLiteComm1.Parameters.Clear();
                //Tabela Linhas -> contem as linhas dos documentos 
                SqlInsert.Append("Insert into Linhas (NumRegistoMP, Identifica,Codigo,Descricao,IvaTabela,IvaTaxa, Armazem,Localizacao,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho, Comprimento, Fornecedor, Quantidade, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber) ");
                SqlInsert.Append(" VALUES (");
                SqlInsert.Append(" @NumRegistoMP, @Identifica, @Codigo, @Descricao, @IvaTabela, @IvaTaxa, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor,  @Quantidade, @UnidadeVenda, @Vendedor, @Observacoes, @Saft_SerialNumber) ");

                // Parameters are matched by name in the insert text, so the order in which they
                // are added here does not matter.
                sqLiteComm1.Parameters.Add("@Identifica", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@NumRegistoMP", System.Data.DbType.Int32);

                sqLiteComm1.Parameters.Add("@Codigo", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Descricao", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@IvaTabela", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@IvaTaxa", System.Data.DbType.Decimal);
                sqLiteComm1.Parameters.Add("@IvaIncluido", System.Data.DbType.Int32);
                sqLiteComm1.Parameters.Add("@Armazem", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Localizacao", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Lote", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Estacao", System.Data.DbType.String);

                sqLiteComm1.Parameters.Add("@Sexo", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Referencia", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Modelo", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Cor", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Tamanho", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Comprimento", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Fornecedor", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Quantidade", System.Data.DbType.Decimal);
                sqLiteComm1.Parameters.Add("@UnidadeVenda", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Vendedor", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Observacoes", System.Data.DbType.String);
                sqLiteComm1.Parameters.Add("@Saft_SerialNumber", System.Data.DbType.String);

                sqLiteComm1.CommandText = SqlInsert.ToString();

                try
                {
                    // The reader and the insert run on separate connections, so each row can be
                    // written while the reader stays open.
                    SqlDataReader swSqlDataReader = swSql1.ExecuteReader();

                    while (swSqlDataReader.Read())
                    {
                        try
                        {
                            // Most columns copy across by the same name. NumRegisto goes to
                            // NumRegistoMP, QuantNormal to Quantidade, Unidade to UnidadeVenda and
                            // ObsLinha to Observacoes.
                            sqLiteComm1.Parameters["@Identifica"].Value = swSqlDataReader["Identifica"];
                            sqLiteComm1.Parameters["@NumRegistoMP"].Value = swSqlDataReader["NumRegisto"];
                            sqLiteComm1.Parameters["@Codigo"].Value = swSqlDataReader["Codigo"];
                            sqLiteComm1.Parameters["@Descricao"].Value = swSqlDataReader["Descricao"];
                            sqLiteComm1.Parameters["@IvaTabela"].Value = swSqlDataReader["IvaTabela"];
                            sqLiteComm1.Parameters["@IvaTaxa"].Value = swSqlDataReader["IvaTaxa"];
                            sqLiteComm1.Parameters["@Armazem"].Value = swSqlDataReader["Armazem"];
                            sqLiteComm1.Parameters["@Localizacao"].Value = swSqlDataReader["Localizacao"];
                            sqLiteComm1.Parameters["@Lote"].Value = swSqlDataReader["Lote"];
                            sqLiteComm1.Parameters["@Estacao"].Value = swSqlDataReader["Estacao"];

                            sqLiteComm1.Parameters["@Sexo"].Value = swSqlDataReader["Sexo"];
                            sqLiteComm1.Parameters["@Referencia"].Value = swSqlDataReader["Referencia"];
                            sqLiteComm1.Parameters["@Modelo"].Value = swSqlDataReader["Modelo"];
                            sqLiteComm1.Parameters["@Cor"].Value = swSqlDataReader["Cor"];
                            sqLiteComm1.Parameters["@Tamanho"].Value = swSqlDataReader["Tamanho"];
                            sqLiteComm1.Parameters["@Comprimento"].Value = swSqlDataReader["Comprimento"];
                            // Fornecedor takes the line's Fornece value only when the product's
                            // Referencia text is exactly "1". Any other value, including a DB null
                            // (whose ToString is ""), stores an empty string.
                            if (swSqlDataReader["ProdRef"].ToString() == "1")
                            {
                                sqLiteComm1.Parameters["@Fornecedor"].Value = swSqlDataReader["Fornece"];
                            }
                            else
                            {
                                sqLiteComm1.Parameters["@Fornecedor"].Value = "";
                            }
                            sqLiteComm1.Parameters["@Quantidade"].Value = swSqlDataReader["QuantNormal"];
                            sqLiteComm1.Parameters["@UnidadeVenda"].Value = swSqlDataReader["Unidade"];
                            sqLiteComm1.Parameters["@Vendedor"].Value = swSqlDataReader["Vendedor"];
                            sqLiteComm1.Parameters["@Observacoes"].Value = swSqlDataReader["ObsLinha"];
                            sqLiteComm1.Parameters["@Saft_SerialNumber"].Value = swSqlDataReader["Saft_SerialNumber"];
                            sqLiteComm1.ExecuteNonQuery();
                        }
                        catch (Exception exx)
                        {
                            // A failing row ends the method at once with "exp_Linhas " plus the
                            // message, after releasing the reader, the SQLite objects and the SQL
                            // Server objects. On this path the temporary file is not deleted.
                            swSqlDataReader.Close();
                            sqLiteComm1.Dispose();
                            sqLite.Close(); sqLite.Dispose();
                            swSql1.Dispose();
                            swSql.Close(); swSql.Dispose();
                            res = String.Format("exp_{0} {1}", "Linhas", exx.Message);
                            return res;
                        }
                    }
                    swSqlDataReader.Close();
                }
                catch (Exception exx)
                {
                    // This catch receives failures of ExecuteReader or Read themselves, as opposed
                    // to a single row's insert. It uses the same "exp_Linhas " prefix but leaves
                    // through break.
                    sqLiteComm1.Dispose();
                    sqLite.Close(); sqLite.Dispose();
                    swSql1.Dispose();
                    swSql.Close(); swSql.Dispose();
                    res = String.Format("exp_{0} {1}", "Linhas", exx.Message);
                    break;
                }

                // Both connections are closed before the file is opened, so no SQLite handle is
                // still attached to it when it is read.
                swSql.Close();
                swSql.Dispose();
                sqLiteComm1.Dispose();
                sqLite.Close(); sqLite.Dispose();

                string arquivoZipBase64 = "";
                System.IO.FileStream inFile;
                byte[] base64p;
                // The file is read into one buffer of its exact length and then encoded. Base64
                // takes four characters for every three bytes, so a 3000-byte file returns as 4000
                // characters.
                inFile = System.IO.File.Open(filenameTemp, System.IO.FileMode.Open);
                base64p = new byte[inFile.Length];
                inFile.Read(base64p, 0, (int)inFile.Length);
                arquivoZipBase64 = System.Convert.ToBase64String(base64p);
                inFile.Close();
                try
                {
                    // A failed delete is only stored in ex and does not change the result. The
                    // temporary file then stays on disk.
                    System.IO.File.Delete(filenameTemp);
                }
                catch (Exception exxx)
                {
                    ex = exxx;
                }

                res = arquivoZipBase64;
                break;
            }

            return res;
        }
        /// <summary>
        /// Returns "" at once unless pp equals the expected constant; that is the same empty text a
        /// successful deletion returns. Otherwise it checks the licence for the "GES123"
        /// application and only then calls the worker method.
        /// </summary>
        public String AUtil_OL_DevGuiasFor_DelDoc(int pp, String sqlServer, String dbName, String uid, String pwd, String sl, String ul, String pl, String utilizador, String fornece, String tipo)
        {
            int win7 = 0;
            if (pp != 451263) { win7 = 1; }
            if (win7 == 1) { return ""; }

            try
            {
                FenraTroLic lc = new FenraTroLic();
                // LicInfo receives a fixed number and the caller's sl, ul and pl values.
                // GetAplicacao returns null when the application is not in the licence, and that
                // gives the unsupported-application message.
                LicencasMan.Licenca_File lf = lc.LicInfo(154826, sl, ul, pl);
                LicencasMan.Aplicacao app = null;


                app = lf.Lic.GetAplicacao("GES123");
                if (app != null)
                {
                    // This is a text comparison with today's date written as yyyy-MM-dd. When
                    // DataFimContrato uses the same form, an end date that sorts before today
                    // means the contract ended on an earlier day. An end date equal to today still
                    // passes.
                    if (app.DataFimContrato.CompareTo(DateTime.Now.ToString("yyyy-MM-dd")) < 0)
                    {
                        return String.Format("exp_Contrato Expirado a {0}", app.DataFimContrato);
                    }
                }
                else { return "exp_Aplicação não suportada!"; }

            }
            catch (Exception exx)
            {
                // Any exception during the licence lookup, such as a null licence object, returns
                // as "exp_" plus its message.
                return String.Format("exp_{0}", exx.Message);

            }
            return AUtil_OL_DevGuiasFor_DelDoc0(sqlServer, dbName, uid, pwd, utilizador, fornece, tipo);
        }

        /// <summary>
        /// What AUtil_OL_DevGuiasFor_DelDoc does once the licence check above lets it through.
        /// </summary>
        private String AUtil_OL_DevGuiasFor_DelDoc0(String sqlServer, String dbName, String uid, String pwd, String utilizador, String fornece, String tipo)
        {
            // res stays empty and is returned when every line is deleted.
            String res = "";

            Exception ex;

            try
            {
                //Declarações do SQLServer
                SqlConnection swSql = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                swSql.Open();
                SqlConnection swSql2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                swSql2.Open();

                SqlCommand swSql1 = new SqlCommand();
                bool haDoc = false;
                swSql1.Connection = swSql;
                // This count uses the same filters as the select below, except that numero must
                // equal '' exactly, so null numero values are not matched. A count of zero gives
                // the warning that the entry is gone or belongs to another user.
                swSql1.CommandText = "Select isnull(count(*),0) as conta from MovProduto Where Tipo=@tipo and numero='' and terceiro=@fornece and clifor='F' and fechado='N' and utilizador=@utilizador ";
                swSql1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                swSql1.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = fornece;
                swSql1.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                SqlDataReader swSqlDataReader = swSql1.ExecuteReader();
                if (swSqlDataReader.Read())
                {
                    if (MainMod.drint(swSqlDataReader["conta"]) > 0)
                    {
                        haDoc = true;
                    }
                }
                swSqlDataReader.Close();
                if (!haDoc)
                {
                    swSql.Close();
                    return String.Format("exp_{0}", "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.");
                }

                //Apagar linhas do documento
                FenraTroGest CamadaEuroGes = new FenraTroGest();
                // The deletion layer gets the same server, database and credentials, plus the user
                // whose lines are being removed.
                CamadaEuroGes.Init(sqlServer, dbName, uid, pwd, utilizador, "");

                System.Data.DataTable dt = new System.Data.DataTable();
                swSql1 = new SqlCommand();
                swSql1.Connection = swSql;
                swSql1.CommandText = "Select NumRegisto from MovProduto Where Tipo=@tipo and numero='' and Terceiro=@fornece and clifor='F' and fechado='N' and utilizador=@utilizador ";
                swSql1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                swSql1.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = fornece;
                swSql1.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                // All NumRegisto values are loaded into a DataTable first. This leaves no reader
                // open on swSql while EliminaLinhaMovPro uses that connection row by row.
                SqlDataAdapter da = new SqlDataAdapter(swSql1);
                da.Fill(dt);
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    // Each line is deleted separately, with both connections, null as the third
                    // argument and a fixed origin text. Nothing here wraps the loop in a
                    // transaction, so lines deleted before a failure stay deleted.
                    CamadaEuroGes.EliminaLinhaMovPro(swSql, null, swSql2, MainMod.drint(dr["NumRegisto"]), "AUtil - DEv. Guias Fornecedores", false, false);
                }

                swSql.Close();
                swSql.Dispose();
                swSql2.Close();
                swSql2.Dispose();
            }
            catch (Exception exxx)
            {
                // Any exception, including one partway through the deletions, returns as "exp_"
                // plus its message.
                ex = exxx;
                return String.Format("exp_{0}", ex.Message);
            }

            return res;
        }
        /// <summary>
        /// Returns "exp_" unless pp matches. It gathers the codes of products changed since
        /// lastDateSync from four sources, asks for an SQLite file with three product tables, adds
        /// the lots table, and starts a background worker to fill the file. It returns before that
        /// worker finishes.
        /// </summary>
        public String AUtil_SincronizaDadosPro(int pp, String sqlServer, String dbName, String uid, String pwd, String lastDateSync, String listaArm, String deviceID)
        {
            if (pp != 142536) 
            { return String.Format("exp_Aplicação não suportada"); }

            String res = "";
            // The dictionary works as a set keyed by product code, with the value equal to the
            // key. The ContainsKey checks below stop Add from throwing when a code comes from more
            // than one source.
            System.Collections.Generic.Dictionary<String, String> produtos = new System.Collections.Generic.Dictionary<string, string>();

            //Declarações do SQLite
            //Declarações do SQLServer
            SqlConnection swSql = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlCommand swSql1 = new SqlCommand();
            SQLiteConnection sqLite = new SQLiteConnection();
            SQLiteCommand sqLiteComm1 = new SQLiteCommand();

            try
            {
                swSql.Open();
                //Vai buscar os produtos alterados
                swSql1.Connection = swSql;
                swSql1.CommandText = "Select codigo from Produtos where DataSys >= @DataSys";
                // lastDateSync is parsed by position: characters 0-3 give the year, 5-6 the month,
                // 8-9 the day, 11-12 the hour, 14-15 the minute and 17-18 the second. It therefore
                // needs at least 19 characters in a yyyy-MM-dd HH:mm:ss layout, and separators are
                // not checked. A shorter string makes Substring throw, and the method returns
                // "exp_".
                DateTime dataSync = new DateTime(MainMod.drint(lastDateSync.Substring(0, 4)), MainMod.drint(lastDateSync.Substring(5, 2)), MainMod.drint(lastDateSync.Substring(8, 2)),
                    MainMod.drint(lastDateSync.Substring(11, 2)), MainMod.drint(lastDateSync.Substring(14, 2)), MainMod.drint(lastDateSync.Substring(17, 2)));
                swSql1.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = dataSync;
                SqlDataReader swSqlDataReader = swSql1.ExecuteReader();
                while (swSqlDataReader.Read())
                {
                    // The dictionary is still empty at this point, so this first source uses Add
                    // with no ContainsKey check.
                    produtos.Add(swSqlDataReader["Codigo"].ToString(), swSqlDataReader["Codigo"].ToString());
                }
                swSqlDataReader.Close();
                swSqlDataReader.Dispose();

                //Códigos de barras alterados
                swSql1.CommandText = "Select distinct ProdutoBase from ProdutosCodigosBarras Where DataSys >= @DataSys";
                swSqlDataReader = swSql1.ExecuteReader();
                while (swSqlDataReader.Read())
                {
                    if (!produtos.ContainsKey(swSqlDataReader["ProdutoBase"].ToString()))
                        produtos.Add(swSqlDataReader["ProdutoBase"].ToString(), swSqlDataReader["ProdutoBase"].ToString());
                }
                swSqlDataReader.Close();
                swSqlDataReader.Dispose();

                //Lotes alterados
                swSql1.CommandText = "Select distinct Produto from TabLotes Where IsNull(DataSys, @DataSys) >= @DataSys";
                swSqlDataReader = swSql1.ExecuteReader();
                while (swSqlDataReader.Read())
                {
                    if (!produtos.ContainsKey(swSqlDataReader["Produto"].ToString()))
                        produtos.Add(swSqlDataReader["Produto"].ToString(), swSqlDataReader["Produto"].ToString());
                }
                swSqlDataReader.Close();
                swSqlDataReader.Dispose();
                // This runs after the select, so lots with a null date are included in this sync.
                // It then stamps them with the server's current time, and later syncs compare them
                // by that time.
                swSql1.CommandText = "Update TabLotes Set DataSys=getDate() Where DataSys Is Null";
                swSql1.ExecuteNonQuery();

                //Produtos incluídos nos outros movimentos
                StringBuilder selExistenciasInit = new StringBuilder();
                selExistenciasInit.AppendLine("Select distinct Codigo from MovProduto With (NoLock) ");
                selExistenciasInit.AppendLine("Where DataSys >=@DataSys ");
                // CharIndex looks for Armazem anywhere inside listaArm, so a warehouse matches
                // when its code appears as part of the text. For example, Armazem "1" matches
                // inside "01;02". Movements whose AfectaStk is 'NA' are left out.
                selExistenciasInit.AppendLine("and CharIndex(Armazem, @ListaArm) > 0 ");
                selExistenciasInit.AppendLine("and AfectaStk <> 'NA' ");
                swSql1.CommandText = selExistenciasInit.ToString();
                // @ListaArm is added only now because only this last query uses it. @DataSys is
                // still attached from before.
                swSql1.Parameters.Add("@ListaArm", SqlDbType.Text).Value = listaArm;
                swSqlDataReader = swSql1.ExecuteReader();
                while (swSqlDataReader.Read())
                {
                    if (!produtos.ContainsKey(swSqlDataReader["Codigo"].ToString()))
                        produtos.Add(swSqlDataReader["Codigo"].ToString(), swSqlDataReader["Codigo"].ToString());
                }
                swSqlDataReader.Close();
                swSqlDataReader.Dispose();

                // When none of the four sources finds a code, the method answers with the "exi_"
                // message and creates no file. The finally block still closes the connection.
                if (produtos.Count == 0)
                {
                    res = "exi_Nada para sincronizar";
                    return res;
                }

                cAUtil cA = new cAUtil();
                StringBuilder tabelas = new StringBuilder();
                // The table list is delimited by semicolons on both sides,
                // ";produtos;produtosinventario;produtoscodigosbarras;". The same string goes to
                // the file helper and to the worker.
                tabelas.Append(";produtos;");
                tabelas.Append("produtosinventario;");
                tabelas.Append("produtoscodigosbarras;");

                // The answer is either an "exp_" message or a value that MainMod.ConnStrDB turns
                // into the SQLite connection string. That same value is later passed to the worker
                // as db3file.
                res = cA.CriaDBAUtil_ListaTabelas(swSql, dbName, deviceID, tabelas.ToString());

                if (!res.StartsWith("exp_"))
                {
                    sqLite.ConnectionString = MainMod.ConnStrDB(res);
                    sqLite.Open();
                    sqLiteComm1.Connection = sqLite;
                    // The lots table is added through a short-lived connection. The connection and
                    // command are disposed and set to null before the worker starts, so the
                    // finally block skips them.
                    cA.TabLotes_CriaTab(sqLiteComm1);
                    sqLiteComm1.Dispose();
                    sqLiteComm1 = null;
                    sqLite.Close();
                    sqLite.Dispose();
                    sqLite = null;

                    bgPars_GetTabelasLista pars = new bgPars_GetTabelasLista();
                    pars.db3file = res;
                    pars.i_ser = sqlServer;
                    pars.i_l = uid;
                    pars.i_p = pwd;
                    pars.i_db = dbName;
                    pars.listatab = tabelas.ToString();
                    pars.dataSync = dataSync;
                    pars.listaarm = listaArm;
                    // The worker receives the same dictionary object built above, together with
                    // the parsed sync moment, the warehouse list and the device id.
                    pars.listaprodsync = produtos;
                    pars.deviceid = deviceID;
                    pars.prodbloq = 1;
                    BackgroundWorker bgwSyncProdutos = new BackgroundWorker();
                    bgwSyncProdutos.DoWork += new DoWorkEventHandler(bgwSyncProdutos_DoWork);
                    // RunWorkerAsync returns at once, and bgwSyncProdutos_DoWork fills the file on
                    // a thread-pool thread. Anything that fails there happens after this method
                    // has already returned its result.
                    bgwSyncProdutos.RunWorkerAsync(pars);
                    // The returned value drops the last three characters of the helper's answer.
                    // For example, a 20-character value comes back as its first 17 characters.
                    res = res.Substring(0, res.Length - 3);
                }

            }
            catch (Exception exx)
            {
                res = String.Format("exp_{0}", exx.Message);
            }
            finally
            {
                swSql1.Dispose();

                // The finally block also runs on the early "exi_" return, so the SQL Server
                // connection is closed on every path.
                if (swSql.State == ConnectionState.Open) swSql.Close();
                swSql.Close();

                if (sqLiteComm1 != null) sqLiteComm1.Dispose();
                if (sqLite != null)
                {
                    if (sqLite.State == ConnectionState.Open) sqLite.Close();
                    sqLite.Dispose();
                }
            }

            return res;
        }
        /// <summary>
        /// Inserts a new event when numRegisto is 0 and otherwise updates the row with that
        /// NumRegisto, after an optional collision check whose mode comes from ConfigEventos. It
        /// returns "" on success, "exm_" plus the collision text in mode 1, and "exp_" plus a
        /// message for every other failure.
        /// </summary>
        public String AUTIL_GravaEvento(int pp, String sqlServer, String dbName, String uid, String pwd, String utilizador, int numRegisto, String assunto, String descricao,
                                    String cliente, String fornece, String produto, String obra, String dataregisto, String dataevento, String horaevento,
                                    String dataaviso, String horaaviso, String inibirmensagensaviso, String eventoexecutado, String obsexecucao, String listautilaviso,
                                    decimal tempoprevisto, bool checkcolisoes)
        {
            String res = "";

            if (pp != 142536) { return String.Format("exp_Aplicação não suportada"); }

            SqlConnection swSql = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlCommand swSql1 = new SqlCommand();

            try
            {
                int controloAgenda = 0;
                swSql.Open();
                swSql1.Connection = swSql;
                // Only the first row's ControloAgenda is used. If there is no row, the value stays
                // 0, and the collision check is skipped even when checkcolisoes is true.
                swSql1.CommandText = "Select ControloAgenda from ConfigEventos ";
                SqlDataReader swSqlDataReader = swSql1.ExecuteReader();
                if (swSqlDataReader.Read())
                {
                    controloAgenda = MainMod.drint(swSqlDataReader["ControloAgenda"]);
                }
                swSqlDataReader.Close();

                FenraTroGest CamadaEuroGes = new FenraTroGest();
                CamadaEuroGes.Init(sqlServer, dbName, uid, pwd, "", "");

                if (checkcolisoes)
                {
                    if (controloAgenda == 1 || controloAgenda == 2)
                    {
                        // Modes 1 and 2 run the collision check with the event's number, date,
                        // hour, notified users, expected duration and subject. Any non-blank
                        // answer stops the save before anything is written.
                        string ressqlLocal = MainMod.VerificaColisoesEventos(swSql, null, numRegisto, dataevento, horaevento, listautilaviso, tempoprevisto, assunto, true, "", "");

                        if (controloAgenda == 1)
                        {
                            if (ressqlLocal.Trim().Length > 0)
                            {
                                // In mode 1 the text is prefixed "exm_", and the catch returns it
                                // unchanged. For example, an answer "X" returns "exm_X", while in
                                // mode 2 the same answer returns "exp_X".
                                ressqlLocal = String.Format("exm_{0}", ressqlLocal);
                                throw new Exception(ressqlLocal);
                            }
                        }
                        else if (ressqlLocal.Trim().Length > 0) { throw new Exception(ressqlLocal); }
                    }
                }

                // Obtem o próximo Codigo
                string TabCodigo = CamadaEuroGes.GetProximoCodigo(swSql, "TabEventos", "Codigo", "");

                // Insere
                TabCodigo = MainMod.Zerar(TabCodigo, 10, "0");

                // A numRegisto of 0 builds an INSERT, and any other value builds an UPDATE of that
                // row. The Codigo fetched and padded above is used only by the INSERT text.
                StringBuilder sqlTabEventos = new StringBuilder();

                // ADICIONAR
                if (numRegisto == 0)
                {
                    sqlTabEventos.AppendLine("INSERT INTO TabEventos( ");
                    sqlTabEventos.AppendLine("Codigo ");
                    sqlTabEventos.AppendLine(",Assunto");
                    sqlTabEventos.AppendLine(",Descricao");
                    sqlTabEventos.AppendLine(",UtilizadorAviso");
                    sqlTabEventos.AppendLine(",DataAviso");
                    sqlTabEventos.AppendLine(",DataEvento");
                    sqlTabEventos.AppendLine(",HoraAviso");
                    sqlTabEventos.AppendLine(",HoraEvento");
                    sqlTabEventos.AppendLine(",InibirMensagens");
                    sqlTabEventos.AppendLine(",Executado");
                    sqlTabEventos.AppendLine(",Utilizador");
                    sqlTabEventos.AppendLine(",DataSys");
                    sqlTabEventos.AppendLine(",ObservaEXE");
                    sqlTabEventos.AppendLine(",DataRegisto");
                    sqlTabEventos.AppendLine(",NumContrato");
                    sqlTabEventos.AppendLine(",CliFor");
                    sqlTabEventos.AppendLine(",Entidade");
                    sqlTabEventos.AppendLine(",Produto");
                    sqlTabEventos.AppendLine(",NumObra");
                    sqlTabEventos.AppendLine(",TempoPrevisto");
                    sqlTabEventos.AppendLine(",UtilizadorCriacao");
                    sqlTabEventos.AppendLine(") VALUES (");
                    sqlTabEventos.AppendLine("@Codigo ");
                    sqlTabEventos.AppendLine(",@Assunto ");
                    sqlTabEventos.AppendLine(",@Descricao ");
                    sqlTabEventos.AppendLine(",@UtilizadorAviso ");
                    sqlTabEventos.AppendLine(",@DataAviso ");
                    sqlTabEventos.AppendLine(",@DataEvento ");
                    sqlTabEventos.AppendLine(",@HoraAviso ");
                    sqlTabEventos.AppendLine(",@HoraEvento ");
                    sqlTabEventos.AppendLine(",@InibirMensagens ");
                    sqlTabEventos.AppendLine(",@Executado ");
                    sqlTabEventos.AppendLine(",@Utilizador ");
                    // DataSys is set from the server clock with getDate() on both insert and
                    // update, never from the caller's values.
                    sqlTabEventos.AppendLine(",getDate()");
                    sqlTabEventos.AppendLine(",@ObservaEXE ");
                    sqlTabEventos.AppendLine(",@DataRegisto ");
                    sqlTabEventos.AppendLine(",@NumContrato ");
                    sqlTabEventos.AppendLine(",@CliFor ");
                    sqlTabEventos.AppendLine(",@Entidade ");
                    sqlTabEventos.AppendLine(",@Produto ");
                    sqlTabEventos.AppendLine(",@NumObra ");
                    sqlTabEventos.AppendLine(",@TempoPrevisto ");
                    // UtilizadorCriacao gets the same @Utilizador value, and only on insert. An
                    // update leaves the creating user unchanged.
                    sqlTabEventos.AppendLine(",@Utilizador");
                    sqlTabEventos.AppendLine(")");
                }
                else //EDITAR
                {
                    sqlTabEventos.AppendLine("Update TabEventos Set ");
                    sqlTabEventos.AppendLine("Assunto = @Assunto ");
                    sqlTabEventos.AppendLine(",Descricao = @Descricao");
                    sqlTabEventos.AppendLine(",UtilizadorAviso = @UtilizadorAviso");
                    sqlTabEventos.AppendLine(",DataAviso = @DataAviso");
                    sqlTabEventos.AppendLine(",DataEvento = @DataEvento");
                    sqlTabEventos.AppendLine(",HoraAviso = @HoraAviso");
                    sqlTabEventos.AppendLine(",HoraEvento = @HoraEvento");
                    sqlTabEventos.AppendLine(",InibirMensagens = @InibirMensagens");
                    sqlTabEventos.AppendLine(",Executado = @Executado");
                    sqlTabEventos.AppendLine(",Utilizador = @Utilizador");
                    sqlTabEventos.AppendLine(",DataSys = getDate()");
                    sqlTabEventos.AppendLine(",ObservaEXE=@ObservaEXE");
                    sqlTabEventos.AppendLine(",DataRegisto =@DataRegisto");
                    sqlTabEventos.AppendLine(",NumContrato = @NumContrato");
                    sqlTabEventos.AppendLine(",CliFor = @CliFor");
                    sqlTabEventos.AppendLine(",Entidade = @Entidade");
                    sqlTabEventos.AppendLine(",Produto = @Produto");
                    sqlTabEventos.AppendLine(",NumObra = @NumObra");
                    sqlTabEventos.AppendLine(",TempoPrevisto = @TempoPrevisto");
                    // The update matches a single row by NumRegisto. The @NumRegisto parameter is
                    // added further down only when numRegisto is positive.
                    sqlTabEventos.AppendLine("Where NumRegisto = @NumRegisto");
                }

                swSql1.CommandText = sqlTabEventos.ToString();
                swSql1.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = TabCodigo;
                swSql1.Parameters.Add("@Assunto", SqlDbType.VarChar, 50).Value = assunto;
                swSql1.Parameters.Add("@Descricao", SqlDbType.Text).Value = descricao;
                swSql1.Parameters.Add("@UtilizadorAviso", SqlDbType.VarChar, 300).Value = listautilaviso;
                swSql1.Parameters.Add("@DataAviso", SqlDbType.VarChar, 10).Value = dataaviso;
                swSql1.Parameters.Add("@DataEvento", SqlDbType.VarChar, 10).Value = dataevento;
                swSql1.Parameters.Add("@HoraAviso", SqlDbType.VarChar, 5).Value = horaaviso;
                swSql1.Parameters.Add("@HoraEvento", SqlDbType.VarChar, 5).Value = horaevento;
                swSql1.Parameters.Add("@InibirMensagens", SqlDbType.VarChar).Value = inibirmensagensaviso;
                swSql1.Parameters.Add("@Executado", SqlDbType.VarChar, 1).Value = eventoexecutado;
                swSql1.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                swSql1.Parameters.Add("@ObservaEXE", SqlDbType.VarChar, 100).Value = obsexecucao;
                swSql1.Parameters.Add("@DataRegisto", SqlDbType.VarChar, 10).Value = dataregisto;
                // NumContrato is always written as an empty string by this method.
                swSql1.Parameters.Add("@NumContrato", SqlDbType.VarChar, 10).Value = "";
                // CliFor follows the first non-blank party: a client gives "C", otherwise a
                // supplier gives "F", and neither gives "". Trim is used only for this test.
                if (cliente.Trim().Length > 0)
                {
                    swSql1.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "C";
                }
                else if (fornece.Trim().Length > 0)
                {
                    swSql1.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = "F";
                }
                else { swSql1.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = ""; }

                // Entidade joins both codes untrimmed. Client "12" with no supplier stores "12".
                // If both are filled, "12" and "34" store "1234" while CliFor still says "C".
                swSql1.Parameters.Add("@Entidade", SqlDbType.VarChar, 10).Value = String.Format("{0}{1}", cliente, fornece);
                swSql1.Parameters.Add("@Produto", SqlDbType.VarChar, 50).Value = produto;
                swSql1.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = obra;
                swSql1.Parameters.Add("@TempoPrevisto", SqlDbType.Money).Value = tempoprevisto;

                if (numRegisto > 0)
                {
                    swSql1.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = numRegisto;
                }


                swSql1.ExecuteNonQuery();

            }
            catch (Exception exx)
            {

                // Messages that already start with "exm_" pass through untouched, so the caller
                // can tell the mode-1 collision warning apart from "exp_" errors.
                if (exx.Message.StartsWith("exm_"))
                {
                    res = exx.Message;
                }
                else { res = String.Format("exp_{0}", exx.Message); }
            }
            finally
            {
                swSql1.Dispose();
                if (swSql.State == ConnectionState.Open) swSql.Close();
                swSql.Dispose();
            }

            return res;
        }
        /// <summary>
        /// After the pp gate, deletes the TabEventos row with the given NumRegisto. The
        /// affected-row count is ignored, so a number that matches no row still returns "".
        /// Exceptions return "exp_" plus the message.
        /// </summary>
        public String AUTIL_DeleteEvento(int pp, String sqlServer, String dbName, String uid, String pwd, String utilizador, int numRegisto)
        {
            String res = "";

            if (pp != 142536) { return String.Format("exp_Aplicação não suportada"); }

            SqlConnection swSql = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            SqlCommand swSql1 = new SqlCommand();

            try
            {
                swSql.Open();
                swSql1.Connection = swSql;
                swSql1.CommandText = "Delete from TabEventos Where NumRegisto=@NumRegisto";
                swSql1.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = numRegisto;
                swSql1.ExecuteNonQuery();
            }
            catch (Exception exx)
            {
                res = String.Format("exp_{0}", exx.Message);
            }
            finally
            {
                // The command and connection are released in finally, so both the success path and
                // the error path close the connection.
                swSql1.Dispose();
                if (swSql.State == ConnectionState.Open) swSql.Close();
                swSql.Dispose();
            }

            return res;
        }
    }
}
