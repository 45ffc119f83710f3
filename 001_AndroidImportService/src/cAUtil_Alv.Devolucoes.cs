/*
 * Builds data for returning goods to a supplier from a handheld device. It reads a SQL Server
 * database and, for the main call, writes a SQLite file that goes back to the caller as Base64
 * text. AUtil_OL_DevolucoesFornecedores_1 gets a new SQLite file from cAUtil and fills it with the
 * product, the house client, the chosen client, the supplier, the product's lots and the latest
 * supplier and client movement prices per lot. It then returns the file's bytes and deletes the
 * file. The two smaller string-returning calls each open their own connection: one returns a price
 * without VAT, the other the supplier invoice text behind the last stock entry. All three
 * string-returning methods report a failed SQL Server open as text starting with "exp_" instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace AndroidImportService
{
    partial class cAUtil_Alv
    {
        /// <summary>
        /// Writes one key/message row into the RespostaMVO table of an already open SQLite
        /// connection. Both values are bound as parameters, so quotes in the message need no
        /// escaping.
        /// </summary>
        private void InsertRespostaMVO(SQLiteConnection connLite, string Chave, string msg)
        {
            SQLiteCommand mycmdLiteINS = new SQLiteCommand();
            mycmdLiteINS.Connection = connLite;

            mycmdLiteINS.CommandText = "INSERT INTO RespostaMVO (Chave, Msg) VALUES (@Chave, @Msg)";
            mycmdLiteINS.Parameters.Add("@Chave", DbType.String).Value = Chave;
            mycmdLiteINS.Parameters.Add("@Msg", DbType.String).Value = msg;

            try
            {
                mycmdLiteINS.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The insert error goes back to the caller. The command is disposed only when the
                // insert succeeds.
                throw ex;
            }

            mycmdLiteINS.Dispose();
        }

        /// <summary>
        /// Returns the product's price without VAT as text with a dot as the decimal separator, or
        /// "exp_" plus the error when SQL Server cannot be opened. The price itself comes from
        /// FenraTroGest, which is initialised with the same connection details and user before use.
        /// </summary>
        public string AUtil_OL_DevolucoesFornecedores_CalcularPreco(string sqlServer, string dbName, string uid, string pwd, string produto, string ivacompras, decimal pvp, string utilizador)
        {
            string result = "";

            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                // Callers tell failures from results by the "exp_" prefix, so a successful price
                // must never start with it.
                return "exp_" + ex.Message;
            }

            FenraTroGest gest = new FenraTroGest();
            gest.Init(sqlServer, dbName, uid, pwd, utilizador, "");
            // The calculation reads through connSQL, so it must run before the connection is
            // closed below.
            decimal preco = gest.Preco_Sem_IVA_cur(connSQL, ivacompras, pvp, produto, -1);
            
            connSQL.Close();
            connSQL.Dispose();

            // The returned text is the price without VAT, rounded to gintCasaDecPreco decimals. The
            // decimal separator is then turned into a dot for the device, so a value shown as
            // 12,50 becomes 12.50.
            result = MainMod.FDNum1(preco, gest.gintCasaDecPreco);
            result = MainMod.AlteraSepValorParaPonto(result);

            return result;

        }

        /// <summary>
        /// Finds the supplier invoice behind the most recent stock entry of this product from this
        /// supplier, optionally limited to one lot. It returns the Portuguese reference text
        /// Base64-encoded, or the Base64 of "VAZIO" when nothing is found. A failed connection
        /// returns an unencoded "exp_" message instead.
        /// </summary>
        public string AUtil_OL_DevolucoesFornecedores_UltObs(string sqlServer, string dbName, string uid, string pwd, string produto, string fornece, string lote, string utilizador)
        {
            string result = "";

            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            FenraTroGest gest = new FenraTroGest();
            gest.Init(sqlServer, dbName, uid, pwd, utilizador, "");
            decimal pmc = gest.CalcPMC(connSQL, "025", "", 0, 0, "", 0, 0, "", "");

            SqlCommand cmd7 = new SqlCommand();
            cmd7.Connection = connSQL;
            System.Text.StringBuilder stbuf = new System.Text.StringBuilder();

            // Only stock-entry movements (AfectaStk 'E+') with a supplier as third party (CliFor
            // 'F') qualify. Tipo, Numero and Data of the chosen row are the key used to reach the
            // supplier document in MovFornece.
            stbuf.Append("Select Tipo,Numero,Data from MovProduto With (NoLock) where AfectaStk='E+' and Codigo=@produto and Terceiro=@fornece and CliFor='F' ");
            
            cmd7.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            cmd7.Parameters.Add("@fornece", SqlDbType.VarChar, 10).Value = fornece;
            
            // An empty or blank lot means any lot. For example, with lote "  " the filter is
            // skipped and the latest entry of the product from that supplier is used whatever its
            // lot.
            if (lote.Trim().Length > 0)
            {
                stbuf.Append(" and Lote=@lote ");
                cmd7.Parameters.Add("@lote", SqlDbType.VarChar, 20).Value = lote;
            }
            // Newest first, so the single Read below picks the latest entry.
            stbuf.Append(" order by Data Desc");

            cmd7.CommandText = stbuf.ToString();

            string tipo = "";
            string numero = "";
            string data = "";

            SqlDataReader cur2 = cmd7.ExecuteReader();
            // Only the first row is used. When there is none, tipo, numero and data stay empty
            // strings and the second lookup runs with those values.
            if (cur2.Read())
            {
                tipo = cur2["Tipo"].ToString();
                numero = cur2["Numero"].ToString();
                data = cur2["Data"].ToString();
            }
            cur2.Close();

            // The same command object is reused for the second query, so the earlier parameters
            // must be cleared first or they would be sent again.
            cmd7.Parameters.Clear();
            cmd7.CommandText = "Select NumeroFor,DataFor from MovFornece With (NoLock) where tipo=@tipo and Numero=@numero and Data=@data";
            cmd7.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmd7.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
            cmd7.Parameters.Add("data", SqlDbType.VarChar, 10).Value = data;

            
            cur2=cmd7.ExecuteReader();
            
            if (cur2.Read())
            {
                // Builds the supplier invoice reference from the document number and its date.
                // MainMod.GData produces the date text.
                result = "De acordo com a V/ Factura  Nr. " + cur2["NumeroFor"].ToString() + " de " + MainMod.GData(cur2["DataFor"]);
                
            }

            cur2.Close();

            connSQL.Close();
            connSQL.Dispose();

            
            // A fixed marker replaces an empty answer, so the caller always gets a non-empty value
            // to decode.
            if (result.Trim().Length == 0)
            {
                result = "VAZIO";
            }

            //converter string para base64
            string _result = "";
            // The text is turned into bytes with the machine's default code page before Base64.
            // The receiver must decode with the same encoding to get accented characters back.
            byte[] tempArray = System.Text.Encoding.Default.GetBytes(result);
            _result = Convert.ToBase64String(tempArray);

            return _result;
        }

        /// <summary>
        /// GET - devolve apenas informaçao para as devoluções aos fornecedores
        /// </summary>
        public string AUtil_OL_DevolucoesFornecedores_1(cAUtil cau, string sqlServer, string dbName, string uid, string pwd, string cliente, string produto, string armazem, string utilizador, string vendedor_pda)
        {
            // Returns either the whole SQLite file as Base64 or a message starting with "exp_".
            // result stays "" only when no branch assigns it.
            string result = "";
            string ret;

            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                return "exp_" + ex.Message;
            }

            // The loop exists so the SQLite file creation can be retried. Only the "exp_exists"
            // answer repeats it; every other path ends with break or the goto below.
            while (true)
            {
                string connPath;
                string Alvobj = "";
                // CriaDBAutil_OL_Tables returns either an "exp_" error or the SQLite connection
                // string. It also fills Alvobj with the path of the file it created, which is read
                // and deleted at the end.
                ret = cau.CriaDBAutil_OL_Tables(connSQL, "devolucoesfornecedores_1", dbName, uid, ref Alvobj);
                if (ret.StartsWith("exp_"))
                {
                    // The comparison is case-insensitive, so "EXP_EXISTS" also retries. The call
                    // is repeated with no delay and no retry limit.
                    if (ret.ToLower() == "exp_exists")
                        continue;

                    connSQL.Close();
                    connSQL.Dispose();

                    result = ret;
                    break;
                }
                else
                {
                    SqlCommand cmd1 = new SqlCommand();
                    cmd1.Connection = connSQL;

                    connPath = ret;

                    SQLiteConnection connLite = new SQLiteConnection(connPath);
                    try
                    {
                        connLite.Open();
                    }
                    catch (Exception ex)
                    {
                        result = "exp_" + ex.Message;
                        break;
                    }

                    SQLiteCommand mycmdLite = new SQLiteCommand();
                    mycmdLite.Connection = connLite;
                    
                    try
                    {
                        // Journaling is off and writes are not synced for this file only. This
                        // speeds up the many single-row inserts below, at the cost of a damaged
                        // file if the process stops mid-write; the file is deleted after sending
                        // anyway.
                        mycmdLite.CommandText = "PRAGMA journal_mode = OFF";
                        mycmdLite.ExecuteNonQuery();
                        mycmdLite.CommandText = "PRAGMA synchronous = 0";
                        mycmdLite.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        result = "exp_" + ex.Message;
                        break;
                    }

                    // connSQLProd is only given a connection string here and is passed on
                    // unopened. connSQLCmd2 is opened but not used further in this method, and
                    // both are closed or disposed on every exit path below.
                    SqlConnection connSQLProd = new SqlConnection();
                    connSQLProd.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);

                    SqlConnection connSQLCmd2 = new SqlConnection();
                    connSQLCmd2.ConnectionString = MainMod.ConnStrManual(sqlServer, dbName, uid, pwd);
                    connSQLCmd2.Open();

                    string fornece = "";
                    string clientecasa = "";
                    int tabivapororigem = 0;
                    // Besides copying product data into SQLite, this call can change produto and
                    // sets fornece, clientecasa and tabivapororigem by reference. Every later
                    // query depends on those values, so it must run before the copies below.
                    InsertProdutos_TempTransf(connLite, connSQL, connSQLProd, cmd1, sqlServer, dbName, uid, pwd, ref produto, cliente, armazem, utilizador, ref fornece, ref clientecasa, ref tabivapororigem);

                    try
                    {
                        // Copies the house client named in ConfigTrocas into the SQLite Clientes
                        // table. The format argument cliente is not referenced by the query text.
                        CSQLSQLite.SQLiteBulkInsert(connSQL, connLite, string.Format("Select Codigo,Descricao,Grupo,Familia,SubFamilia from Clientes Where Codigo=(Select Cliente from ConfigTrocas)", cliente), "Clientes", "", "");
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        connSQLProd.Close();
                        connSQLProd.Dispose();
                        connSQLCmd2.Dispose();
                        result = "exp_" + "Cliente Casa" + " " + ex.Message;
                        break;
                    }

                    // copiar o cliente
                    try
                    {
                        // The requested client is copied only when it differs from the house
                        // client, so the same code is not inserted twice. The comparison is
                        // case-sensitive.
                        if (!cliente.Equals(clientecasa))
                        {
                            CSQLSQLite.SQLiteBulkInsert(connSQL, connLite, string.Format("Select Codigo,Descricao,Grupo,Familia,SubFamilia from Clientes Where Codigo='{0}'", cliente.Replace("'", "''")), "Clientes", "", "");
                        }
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        connSQLProd.Close();
                        connSQLProd.Dispose();
                        connSQLCmd2.Dispose();
                        result = "exp_" + "Clientes" + " " + ex.Message;
                        break;
                    }


                    // copiar o fornecedor
                    try
                    {
                        // fornece may come back null from the product copy. It is treated as an
                        // empty code, and single quotes are doubled because the value is placed
                        // directly into the SQL text.
                        CSQLSQLite.SQLiteBulkInsert(connSQL, connLite, string.Format("Select Codigo,Descricao,Grupo,Familia,SubFamilia from Fornece Where Codigo='{0}'", (fornece ?? "").Replace("'", "''")), "Fornecedores", "", "");
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        connSQLProd.Close();
                        connSQLProd.Dispose();
                        connSQLCmd2.Dispose();
                        result = "exp_" + "Fornecedores" + " " + ex.Message;
                        break;
                    }

                    StringBuilder stbuf1 = new StringBuilder();
                    StringBuilder stbuf2 = new StringBuilder();

                    // All lots of the product are copied row by row into the SQLite TabLotes
                    // table.
                    stbuf1.Append("Select Codigo,Descricao,DataValidade,DataFabrico,Observa,Produto,Bloqueado ");
                    stbuf1.Append("From TabLotes with (nolock) ");
                    stbuf1.Append("Where Produto=@produto  ");

                    cmd1.Parameters.Clear();
                    cmd1.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                    cmd1.CommandText = stbuf1.ToString();
                    cmd1.CommandTimeout = MainMod.cmdTimeout;

                    // Parameters are declared once and only their values change per row, so one
                    // insert command serves every lot.
                    mycmdLite.Parameters.Clear();
                    mycmdLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Descricao", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@DataValidade", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@DataFabrico", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Observa", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Produto", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Bloqueado", DbType.Int16);

                    stbuf2.Append("Insert Into TabLotes (");
                    stbuf2.Append("Codigo, Descricao,DataValidade, DataFabrico, Observa, Produto, Bloqueado ");
                    stbuf2.Append(") Values (");
                    stbuf2.Append("@Codigo, @Descricao, @DataValidade, @DataFabrico, @Observa, @Produto, @Bloqueado ");
                    stbuf2.Append(")");
                    mycmdLite.CommandText = stbuf2.ToString();

                    try
                    {
                        // Reads from SQL Server and writes to SQLite at the same time. This works
                        // because the reader and the insert use different connections.
                        SqlDataReader cur = cmd1.ExecuteReader();
                        while (cur.Read())
                        {
                            try
                            {
                                mycmdLite.Parameters["@Codigo"].Value = cur["Codigo"].ToString();
                                mycmdLite.Parameters["@Descricao"].Value = cur["Descricao"].ToString();
                                mycmdLite.Parameters["@DataValidade"].Value = cur["DataValidade"].ToString();
                                mycmdLite.Parameters["@DataFabrico"].Value = cur["DataFabrico"].ToString();
                                mycmdLite.Parameters["@Observa"].Value = cur["Observa"].ToString();
                                mycmdLite.Parameters["@Produto"].Value = cur["Produto"].ToString();
                                mycmdLite.Parameters["@Bloqueado"].Value = cur["Bloqueado"];

                                mycmdLite.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                cur.Close();

                                mycmdLite.Dispose();
                                connLite.Close();
                                connLite.Dispose();
                                cmd1.Dispose();
                                connSQL.Close();
                                connSQL.Dispose();
                                connSQLProd.Close();
                                connSQLProd.Dispose();
                                connSQLCmd2.Dispose();

                                result = "exp_" + "TabLotes" + " " + ex.Message;
                                // A plain break here would only leave the reader loop and carry on
                                // with the next steps. The goto leaves both loops after resources
                                // are released and the error text is set.
                                goto siga;
                            }
                        }
                        cur.Close();
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        connSQLProd.Close();
                        connSQLProd.Dispose();
                        connSQLCmd2.Dispose();
                        result = "exp_" + "TabLotes" + " " + ex.Message;
                        break;
                    }

                    stbuf1 = new StringBuilder();
                    stbuf2 = new StringBuilder();
                    // For each lot of the product, OUTER APPLY picks up to two reference rows. One
                    // is the latest priced supplier entry (E+, FF) from this supplier, with
                    // PrecoAplicado forced to 0. The other is the latest priced client exit (S+,
                    // FC) to this client.
                    stbuf1.Append(" SELECT distinct zz.Codigo,zz.Lote,zz.AfectaStk,zz.Terceiro  ");
                    stbuf1.Append(" ,zz.preco,zz.PrecoAplicado, ZZ.DescontoPer1,ZZ.DescontoPer2,ZZ.DescontoPer3 ");
                    stbuf1.Append(" ,ZZ.MC_Arm_Perc,ZZ.MC_Arm_Valor,ZZ.MC_Farm_Perc,ZZ.MC_Farm_Valor,ZZ.MC_Farm_Fee,ZZ.MC_Farm_INF");
                    stbuf1.Append(" ,ZZ.MC_PrecoBase,ZZ.MC_ValorMargem,ZZ.MC_Escalao,ZZ.MC_PVP,ZZ.MC_Port1041,ZZ.MC_PVPMax,ZZ.MC_PVA,ZZ.MC_IvaTaxaCompra");
                    stbuf1.Append(" FROM MovProduto as MP with (nolock) ");
                    stbuf1.Append(" OUTER APPLY (");
                    stbuf1.Append(" SELECT TOP 1 B.Codigo,B.Lote,B.AfectaStk,B.Terceiro,B.Preco,PrecoAplicado=0, B.DescontoPer1,B.DescontoPer2,B.DescontoPer3,B.MC_Arm_Perc,B.MC_Arm_Valor,B.MC_Farm_Perc,B.MC_Farm_Valor,B.MC_Farm_Fee,B.MC_Farm_INF,B.MC_PrecoBase,B.MC_ValorMargem,B.MC_Escalao,B.MC_PVP,B.MC_Port1041,B.MC_PVPMax,B.MC_PVA,B.MC_IvaTaxaCompra");
                    stbuf1.Append(" FROM MovProduto as B with (nolock) WHERE B.Codigo = MP.Codigo and B.Lote=MP.Lote and B.AfectaStk='E+' and B.Aplic='FF' and B.Terceiro=@fornece and B.Preco>0 ");
                    stbuf1.Append(" ORDER BY B.Data DESC, B.NumRegisto DESC");
                    stbuf1.Append(" UNION ");
                    stbuf1.Append(" SELECT TOP 1 B.Codigo,B.Lote,B.AfectaStk,B.Terceiro,B.Preco,B.PrecoAplicado, B.DescontoPer1,B.DescontoPer2,B.DescontoPer3,B.MC_Arm_Perc,B.MC_Arm_Valor,B.MC_Farm_Perc,B.MC_Farm_Valor,B.MC_Farm_Fee,B.MC_Farm_INF,B.MC_PrecoBase,B.MC_ValorMargem,B.MC_Escalao,B.MC_PVP,B.MC_Port1041,B.MC_PVPMax,B.MC_PVA,B.MC_IvaTaxaCompra");
                    stbuf1.Append(" FROM MovProduto as B with (nolock) WHERE B.Codigo = MP.Codigo and B.Lote=MP.Lote and B.AfectaStk='S+' and B.Aplic='FC' and B.Terceiro=@cliente and B.Preco>0 ");
                    stbuf1.Append(" ORDER BY B.Data DESC, B.NumRegisto DESC");
                    stbuf1.Append(" ) ZZ");

                    // OUTER APPLY yields a row of nulls when neither branch matches; this filter
                    // drops those. DISTINCT then collapses the identical pairs produced by the
                    // many MovProduto rows of the same lot.
                    stbuf1.Append(" where MP.Codigo=@produto and not ZZ.Codigo is null ");
                    stbuf1.Append(" Order by ZZ.Codigo ASC,ZZ.Lote ASC,ZZ.AfectaStk ");

                    cmd1.Parameters.Clear();
                    // The same cmd1 is reused, so earlier parameters are cleared. Null supplier or
                    // product values are bound as empty strings, which match no code.
                    cmd1.Parameters.Add("@fornece", SqlDbType.VarChar).Value = fornece ?? "";
                    cmd1.Parameters.Add("@cliente", SqlDbType.VarChar).Value = cliente;
                    cmd1.Parameters.Add("@produto", SqlDbType.VarChar).Value = produto ?? "";
                    cmd1.CommandText = stbuf1.ToString();
                    cmd1.CommandTimeout = MainMod.cmdTimeout;

                    mycmdLite.Parameters.Clear();
                    mycmdLite.Parameters.Add("@Codigo", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Lote", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Terceiro", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@AfectaSTK", System.Data.DbType.String);
                    mycmdLite.Parameters.Add("@Preco", DbType.Currency);
                    mycmdLite.Parameters.Add("@DescontoPer1", DbType.Currency);
                    mycmdLite.Parameters.Add("@DescontoPer2", DbType.Currency);
                    mycmdLite.Parameters.Add("@DescontoPer3", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Arm_Perc", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Arm_Valor", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Farm_Perc", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Farm_Valor", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Farm_Fee", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Farm_INF", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_PrecoBase", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_ValorMargem", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Escalao", DbType.String);
                    mycmdLite.Parameters.Add("@MC_PVP", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_Port1041", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_PVPMax", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_PVA", DbType.Currency);
                    mycmdLite.Parameters.Add("@MC_IvaTaxaCompra", DbType.Currency);
                    mycmdLite.Parameters.Add("@Preco_Medic", DbType.Currency);

                    stbuf2.Append("Insert Into MovProduto (");
                    stbuf2.Append("Codigo, Lote, Terceiro, AfectaSTK, Preco, DescontoPer1, DescontoPer2, DescontoPer3, DescontoPer1, MC_Arm_Perc, MC_Arm_Valor, MC_Farm_Perc, MC_Farm_Valor, MC_Farm_Fee, MC_Farm_INF, MC_PrecoBase, MC_ValorMargem, MC_Escalao, MC_PVP, MC_Port1041, MC_PVPMax, MC_PVA, MC_IvaTaxaCompra, Preco_Medic ");
                    stbuf2.Append(") Values (");
                    stbuf2.Append("@Codigo, @Lote, @Terceiro, @AfectaSTK, @Preco, @DescontoPer1, @DescontoPer2, @DescontoPer3, @DescontoPer1, @MC_Arm_Perc, @MC_Arm_Valor, @MC_Farm_Perc, @MC_Farm_Valor, @MC_Farm_Fee, @MC_Farm_INF, @MC_PrecoBase, @MC_ValorMargem, @MC_Escalao, @MC_PVP, @MC_Port1041, @MC_PVPMax, @MC_PVA, @MC_IvaTaxaCompra, @Preco_Medic ");
                    stbuf2.Append(")");

                    mycmdLite.CommandText = stbuf2.ToString();

                    try
                    {
                        SqlDataReader cur = cmd1.ExecuteReader();
                        while (cur.Read())
                        {
                            try
                            {
                                // Preco_Medic is filled only when tabivapororigem is 1; otherwise
                                // it stays 0. For a client exit row (S+) it is that row's
                                // PrecoAplicado. For a supplier entry row it is looked up through
                                // GetPreco_Medic, which opens a new connection on every call.
                                decimal preco_medic = 0;
                                if (tabivapororigem == 1)
                                {
                                    if (cur["AfectaSTK"].ToString().Equals("S+"))
                                    {
                                        preco_medic = MainMod.drdecimal(cur["PrecoAplicado"]);
                                    }
                                    else
                                    {
                                        preco_medic = GetPreco_Medic(sqlServer, dbName, uid, pwd, cur["Codigo"].ToString(), cur["Terceiro"].ToString(), cur["Lote"].ToString());
                                    }
                                }
                                

                                mycmdLite.Parameters["@Codigo"].Value = cur["Codigo"].ToString();
                                mycmdLite.Parameters["@Lote"].Value = cur["Lote"];
                                mycmdLite.Parameters["@Terceiro"].Value = cur["Terceiro"].ToString();
                                mycmdLite.Parameters["@AfectaSTK"].Value = cur["AfectaSTK"];
                                mycmdLite.Parameters["@Preco"].Value = cur["Preco"];
                                mycmdLite.Parameters["@DescontoPer1"].Value = cur["DescontoPer1"];
                                mycmdLite.Parameters["@DescontoPer2"].Value = cur["DescontoPer2"];
                                mycmdLite.Parameters["@DescontoPer3"].Value = cur["DescontoPer3"];
                                mycmdLite.Parameters["@MC_Arm_Perc"].Value = cur["MC_Arm_Perc"];
                                mycmdLite.Parameters["@MC_Arm_Valor"].Value = cur["MC_Arm_Valor"];
                                mycmdLite.Parameters["@MC_Farm_Perc"].Value = cur["MC_Farm_Perc"];
                                mycmdLite.Parameters["@MC_Farm_Valor"].Value = cur["MC_Farm_Valor"];
                                mycmdLite.Parameters["@MC_Farm_Fee"].Value = cur["MC_Farm_Fee"];
                                mycmdLite.Parameters["@MC_Farm_INF"].Value = cur["MC_Farm_INF"];
                                mycmdLite.Parameters["@MC_PrecoBase"].Value = cur["MC_PrecoBase"];
                                mycmdLite.Parameters["@MC_ValorMargem"].Value = cur["MC_ValorMargem"];
                                mycmdLite.Parameters["@MC_Escalao"].Value = cur["MC_Escalao"];
                                mycmdLite.Parameters["@MC_PVP"].Value = cur["MC_PVP"];
                                mycmdLite.Parameters["@MC_Port1041"].Value = cur["MC_Port1041"];
                                mycmdLite.Parameters["@MC_PVPMax"].Value = cur["MC_PVPMax"];
                                mycmdLite.Parameters["@MC_PVA"].Value = cur["MC_PVA"];
                                mycmdLite.Parameters["@MC_IvaTaxaCompra"].Value = cur["MC_IvaTaxaCompra"];

                                // The computed value goes into the extra column that is not read
                                // from the query.
                                mycmdLite.Parameters["@Preco_Medic"].Value = preco_medic;

                                mycmdLite.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                cur.Close();

                                mycmdLite.Dispose();
                                connLite.Close();
                                connLite.Dispose();
                                cmd1.Dispose();
                                connSQL.Close();
                                connSQL.Dispose();
                                connSQLProd.Close();
                                connSQLProd.Dispose();
                                connSQLCmd2.Dispose();

                                result = "exp_" + "MovProduto" + " " + ex.Message;
                                // Same reason as for TabLotes: the goto leaves both the reader
                                // loop and the retry loop at once.
                                goto siga;
                            }
                        }
                        cur.Close();
                    }
                    catch (Exception ex)
                    {
                        mycmdLite.Dispose();
                        connLite.Close();
                        connLite.Dispose();
                        cmd1.Dispose();
                        connSQL.Close();
                        connSQL.Dispose();
                        connSQLProd.Close();
                        connSQLProd.Dispose();
                        connSQLCmd2.Dispose();
                        result = "exp_" + "TabLotes" + " " + ex.Message;
                        break;
                    }

                    // All connections must be closed before the file is opened below. Otherwise
                    // the SQLite file could still be held by connLite.
                    connSQLProd.Close();
                    connSQLProd.Dispose();
                    connSQLCmd2.Dispose();
                    connSQL.Close();
                    connSQL.Dispose();

                    mycmdLite.Dispose();
                    connLite.Close();
                    connLite.Dispose();
                    //devolve o ficheiro
                    string strBase64 = "";
                    // The whole file is read into memory in one call and sent back as Base64. The
                    // length is cast to int, so the file must stay under 2 GB.
                    System.IO.FileStream streamFile = System.IO.File.Open(Alvobj, System.IO.FileMode.Open);
                    Byte[] array = new Byte[streamFile.Length];
                    streamFile.Read(array, 0, (int)streamFile.Length);
                    strBase64 = Convert.ToBase64String(array);
                    streamFile.Close();
                    try
                    {
                        // Deleting the temporary file is best effort: a failure is ignored and the
                        // Base64 result is still returned.
                        System.IO.File.Delete(Alvobj);
                    }
                    catch (Exception ex) { }

                    result = strBase64;
                }
                
                
                // Ends the loop after one successful pass, since only the "exp_exists" case is
                // meant to repeat it.
                break;
            }
        // Jump target for errors inside the row loops. result already holds the "exp_" message.
        siga:;

            return result;
        }

        /// <summary>
        /// Returns the latest positive PrecoAplicado of a client movement (clifor 'C') for the
        /// product and lot, or 0 when there is none. It also returns 0 when its own connection
        /// cannot be opened, so 0 also stands for an error.
        /// </summary>
        public decimal GetPreco_Medic(string sqlServer, string dbName, string uid, string pwd, string produto, string cliente, string lote)
        {
            decimal preco_medic = 0;
            
            SqlConnection connSQL = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                connSQL.Open();
            }
            catch (Exception ex)
            {
                connSQL.Close();
                connSQL.Dispose();
                
                return 0;
            }
            SqlCommand cmd1 = new SqlCommand();
            // Newest by data and then numregisto, so among movements on the same day the highest
            // record number wins.
            cmd1.CommandText = "Select top 1 isnull(PrecoAplicado,0) as PrecoAplicado from MovProduto with (nolock) Where codigo=@produto and terceiro=terceiro and clifor='C' and lote=@lote and PrecoAplicado>0 order by data desc, numregisto desc";
            cmd1.Parameters.Add("@produto", SqlDbType.VarChar).Value = produto ?? "";
            cmd1.Parameters.Add("@lote", SqlDbType.VarChar).Value = lote ?? "";
            cmd1.Connection = connSQL;
            SqlDataReader cur = cmd1.ExecuteReader();
            if (cur.Read())
            {
                // MainMod.drdecimal converts the reader value into a decimal. The query already
                // maps null to 0 with isnull.
                preco_medic = MainMod.drdecimal(cur["PrecoAplicado"]);
            }
            cur.Close();
            cur.Dispose();
            
            
            connSQL.Close();
            connSQL.Dispose();

            return preco_medic;
        }

        /// <summary>
        /// Creates in the SQLite database the tables named in listatab. Each name must be written
        /// in lower case with a semicolon on both sides. For example ";tablotes;clientecasa;"
        /// creates TabLotes and a Clientes table, while "tablotes;clientecasa" creates nothing
        /// because the first name has no leading semicolon and the last has no trailing one.
        /// </summary>
        public void CriaDBAUtil_ListaTabelas(SqlConnection connSQL, SQLiteConnection connLite, string listatab)
        {
            SQLiteCommand cmd = new SQLiteCommand();
            cmd.Connection = connLite;

            // Most tables copy their layout from the SQL Server table of the same name through
            // CSQLSQLite, so connSQL must be open. The tables are created in the fixed order
            // shown, whatever order the list uses.
            if (listatab.Contains(";armazens;"))
            {
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Armazens", "", "");
                cmd.ExecuteNonQuery();
            }

            if (listatab.Contains(";localizacao;"))
            {
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "Localizacao", "", "");
                cmd.ExecuteNonQuery();
            }

            if (listatab.Contains(";tabivac;"))
            {
                // The token "tabivac" creates the table TabIva.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabIva", "", "");
                cmd.ExecuteNonQuery();
            }

            if (listatab.Contains(";tablotes;"))
            {
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "TabLotes", "", "");
                cmd.ExecuteNonQuery();
            }

            if (listatab.Contains(";configtrocas;"))
            {
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "ConfigTrocas", "", "");
                cmd.ExecuteNonQuery();
            }

            if (listatab.Contains(";movtrocas;"))
            {
                // MovTrocas is the only table built with the extra script arguments.
                cmd.CommandText = CSQLSQLite.SQLTable_To_SQLiteCreateScript(connSQL, "MovTrocas", "", "", "MovTrocas", true);
                cmd.ExecuteNonQuery();
            }

            // ParamGeral has a fixed layout with an autoincrement key and one nullable integer
            // column, AplicaControloMVO, rather than being copied from SQL Server.
            if (listatab.Contains(";paramgeral;"))
            {
                StringBuilder stbuf = new StringBuilder();
                stbuf.Append("Create Table ParamGeral (");
                stbuf.Append("NumRegisto integer primary key autoincrement");
                stbuf.Append(", AplicaControloMVO integer null ");
                stbuf.Append(")");
                cmd.CommandText = stbuf.ToString();
                cmd.ExecuteNonQuery();
            }
            // The "clientecasa" token creates the Clientes table used by the client copies above.
            // Its five text columns match the columns those selects read, and COLLATE NOCASE makes
            // comparisons on them ignore case.
            if (listatab.Contains(";clientecasa;"))
            {
                StringBuilder stbuf = new StringBuilder();
                stbuf.Append("Create Table Clientes (");
                stbuf.Append("NumRegisto integer primary key autoincrement");
                stbuf.Append(", Codigo text null COLLATE NOCASE");
                stbuf.Append(", Descricao text null COLLATE NOCASE");
                stbuf.Append(", Grupo text null COLLATE NOCASE");
                stbuf.Append(", Familia text null COLLATE NOCASE");
                stbuf.Append(", SubFamilia text null COLLATE NOCASE");
                stbuf.Append(")");
                cmd.CommandText = stbuf.ToString();
                cmd.ExecuteNonQuery();
            }
            cmd.Dispose();
            
        }
    }
}
