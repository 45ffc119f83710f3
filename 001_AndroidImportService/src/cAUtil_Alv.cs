/*
 * Removes exchange records and the stock movements they produced, and pre-checks an exchange
 * return against MVO control before it is posted. The delete reads one MovTrocas row and uses its
 * columns to find the matching MovProduto movements. For each one found, it removes the movement
 * with its MVO_Movimentos group and its MovProdutoOutrosDados row, and then removes the exchange
 * itself. The verification reads MVO_Config, the product and the lot, chooses a client or supplier
 * path, launches MVO movements and polls for the answer. Both methods create a FenraTroGest from
 * the same server credentials and user to get configuration flags and MVO helpers. Handled
 * failures come back as strings prefixed "exp_" or "exi_" rather than as exceptions.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using SqlDataAdapter = System.Data.SqlClient.SqlDataAdapter;

namespace AndroidImportService
{
    partial class cAUtil_Alv
    {

        //-----Devolucoes Web-------
        /// <summary>
        /// Apaga de trocas do movimento carregado no módulo de devoluções
        /// </summary>
        public string AUtil_OL_DevolucoesFornecedores_DelTrocas(SqlTransaction trans, SqlConnection conn, string sqlServer, string dbName, string uid,
                                                string pwd, int nr, string utilizador, string vendedor_pda, int eliminamov_stk)
        {
            // Deletes the MovTrocas row whose NumRegisto is nr. When eliminamov_stk is 1, it first
            // deletes the stock movement the exchange posted. If Cli_AfectaSTK is "S-", it also
            // deletes the supplier entry and client exit movements, then passes the product to
            // ActPMC_FichaProduto. One SqlCommand bound to conn2 and trans runs every statement,
            // so its parameters are cleared or extended before each use. On success the method
            // returns resultado Base64-encoded; no step assigns it. A caught failure returns
            // "exp_" followed by the exception message.
            string resultado = "";

            SqlConnection conn2 = null;
            // conn3 is a separate connection that never joins trans. It is opened only inside the
            // eliminamov_stk branch, for the product update near the end.
            SqlConnection conn3 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));

            // cw supplies gblnAplicaControloMVO, which decides whether MVO_Movimentos rows are
            // deleted together with each stock movement, and it supplies ActPMC_FichaProduto.
            FenraTroGest cw = new FenraTroGest();
            cw.Init(sqlServer, dbName, uid, pwd, utilizador, "");

            // True only when this method opened conn2 and began trans. It gates every Rollback,
            // Commit, Close and Dispose below, so a transaction passed in by the caller is never
            // ended here and must be committed or rolled back by that caller.
            bool saberSeFechouLigacao = false;
            // With no transaction given, a fresh connection and transaction are created, and a
            // failure to open returns "exp_" before any read. With one given, conn must be the
            // connection that owns trans, because the command pairs the two.
            if (trans == null)
            {
                conn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
                try
                {
                    conn2.Open();
                }
                catch (Exception ex)
                {
                    return string.Format("exp_{0}", ex.Message);
                }
                saberSeFechouLigacao = true;
                trans = conn2.BeginTransaction();
            }
            else
            {
                conn2 = conn;
            }
            // This single command carries every select and delete that follows, so each statement
            // runs on conn2 inside trans.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn2;
            cmd.Transaction = trans;
            //ler dados da trocas
            StringBuilder sql = new StringBuilder();
            // Later steps read dt.Rows[0] without checking the row count, so a MovTrocas row with
            // this NumRegisto has to exist for the method to get past the next steps.
            sql.Append("Select * from MovTrocas With (NoLock) where NumRegisto=@nr ");
            cmd.Parameters.Add("@nr", SqlDbType.Int).Value = nr;
            cmd.CommandText = sql.ToString();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                dt.Dispose();
                // Like the later failures, this one rolls back only an owned transaction.
                if (saberSeFechouLigacao)
                {
                    trans.Rollback();
                    conn2.Close();
                    conn2.Dispose();
                }
                return string.Format("exp_{0}", ex.Message);
            }
            // Any value other than 1 skips all movement deletes and removes only the MovTrocas
            // row.
            if (eliminamov_stk == 1)
            {
                StringBuilder sqlx = new StringBuilder();
                cmd.Parameters.Clear();
                // The lookup always matches the exchange's Tipo, Numero, Ano, Data and Codigo. If
                // IdentificaMP holds non-blank text, Identifica must equal it. Otherwise the match
                // falls back to every descriptive field, including price, quantity and the three
                // discounts.
                sqlx.Append(" WHERE Tipo=@wTipo ");
                sqlx.Append(" and Numero=@wNumero ");
                sqlx.Append(" and Ano=@wAno ");
                sqlx.Append(" and Data=@wData ");
                sqlx.Append(" and Codigo=@wCodigo ");
                // Each key is sent as its ToString text in a VarChar parameter, dates included, so
                // the server compares the column against that text form.
                cmd.Parameters.Add("@wTipo", SqlDbType.VarChar).Value = dt.Rows[0]["Tipo"].ToString();
                cmd.Parameters.Add("@wNumero", SqlDbType.VarChar).Value = dt.Rows[0]["Numero"].ToString();
                cmd.Parameters.Add("@wAno", SqlDbType.VarChar).Value = dt.Rows[0]["Ano"].ToString();
                cmd.Parameters.Add("@wData", SqlDbType.VarChar).Value = dt.Rows[0]["Data"].ToString();
                cmd.Parameters.Add("@wCodigo", SqlDbType.VarChar).Value = dt.Rows[0]["Codigo"].ToString();
                if (dt.Rows[0]["IdentificaMP"].ToString().Trim().Length > 0)
                {
                    sqlx.Append(" and Identifica=@wIdentifica ");
                    cmd.Parameters.Add("@wIdentifica", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP"].ToString();
                }
                else
                {
                    sqlx.Append(" and IvaTabela=@wIvaTabela ");
                    sqlx.Append(" and Terceiro=@wTerceiro ");
                    sqlx.Append(" and Unidade=@wUnidade ");
                    sqlx.Append(" and Armazem=@wArmazem ");
                    sqlx.Append(" and Lote=@wLote ");
                    sqlx.Append(" and DataValidade=@wDataValidade ");
                    sqlx.Append(" and DataFabrico=@wDataFabrico ");
                    sqlx.AppendFormat(" and Preco=@Preco ");
                    sqlx.AppendFormat(" and QuantNormal=@QuantNormal ");
                    sqlx.AppendFormat(" and DescontoPer1=@DescontoPer1 ");
                    sqlx.AppendFormat(" and DescontoPer2=@DescontoPer2 ");
                    sqlx.AppendFormat(" and DescontoPer3=@DescontoPer3 ");
                    cmd.Parameters.Add("@wIvaTabela", SqlDbType.VarChar).Value = dt.Rows[0]["IvaTabela"].ToString();
                    cmd.Parameters.Add("@wTerceiro", SqlDbType.VarChar).Value = dt.Rows[0]["Terceiro"].ToString();
                    cmd.Parameters.Add("@wUnidade", SqlDbType.VarChar).Value = dt.Rows[0]["Unidade"].ToString();
                    cmd.Parameters.Add("@wArmazem", SqlDbType.VarChar).Value = dt.Rows[0]["Armazem"].ToString();
                    cmd.Parameters.Add("@wLote", SqlDbType.VarChar).Value = dt.Rows[0]["Lote"].ToString();
                    cmd.Parameters.Add("@wDataValidade", SqlDbType.VarChar).Value = dt.Rows[0]["DataValidade"].ToString();
                    cmd.Parameters.Add("@wDataFabrico", SqlDbType.VarChar).Value = dt.Rows[0]["DataFabrico"].ToString();
                    // The money fields are passed as the raw row values rather than as text, so
                    // they are compared as numbers.
                    cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = dt.Rows[0]["Preco"];
                    cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = dt.Rows[0]["QuantNormal"];
                    cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer1"];
                    cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer2"];
                    cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer3"];
                }
                // The WHERE fragment holds only placeholders and fixed text, so formatting it into
                // the query inserts no row values into the SQL.
                cmd.CommandText = string.Format( "Select NumRegisto, Identifica from MovProduto {0}", sqlx.ToString());
                da = new SqlDataAdapter(cmd);
                DataTable dt2 = new DataTable();
                try
                {
                    da.Fill(dt2);
                }
                catch (Exception ex)
                {
                    dt.Dispose();
                    if (saberSeFechouLigacao)
                    {
                        trans.Rollback();
                        conn2.Close();
                        conn2.Dispose();
                    }
                    return string.Format("exp_{0}", ex.Message);
                }
                // Only dt2.Rows[0] is deleted. If several movements match, the others stay. The
                // order of deletes is MVO rows first, using the movement's Identifica, then the
                // movement by NumRegisto, then its extra data.
                if (dt2.Rows.Count > 0)
                {
                    if (cw.gblnAplicaControloMVO)
                    {
                        // The lookup parameters are still attached here, and the delete references
                        // only @tipo, @numero and @identifica. The declared sizes 3, 8 and 50 cap
                        // the text sent for each.
                        cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = dt.Rows[0]["Tipo"];
                        cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = dt.Rows[0]["Numero"];
                        cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = dt2.Rows[0]["Identifica"];
                        cmd.CommandText = "Delete from MVO_Movimentos where tipo=@tipo and Numero=@numero and IdentificaGrupo=@identifica ";
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            dt.Dispose();
                            if (saberSeFechouLigacao)
                            {
                                trans.Rollback();
                                conn2.Close();
                                conn2.Dispose();
                            }
                            return string.Format("exp_{0}", ex.Message);
                        }
                    }

                    // Clearing removes the lookup and MVO parameters so the command carries only
                    // @nr for the delete by NumRegisto.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@nr", SqlDbType.Int).Value = dt2.Rows[0]["NumRegisto"];
                    cmd.CommandText = "Delete from MovProduto Where NumRegisto=@nr";
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        dt.Dispose();
                        if (saberSeFechouLigacao)
                        {
                            trans.Rollback();
                            conn2.Close();
                            conn2.Dispose();
                        }
                        return string.Format("exp_{0}", ex.Message);
                    }


                    cmd.Parameters.Clear();
                    // Extra data is keyed by the exchange's own IdentificaMP, not by the movement
                    // row found above.
                    cmd.Parameters.Add("@IDMP", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP"];
                    cmd.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@IDMP";
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        dt.Dispose();
                        if (saberSeFechouLigacao)
                        {
                            trans.Rollback();
                            conn2.Close();
                            conn2.Dispose();
                        }
                        return string.Format("exp_{0}", ex.Message);
                    }
                }

                // The comparison is exact and untrimmed: only the text "S-" triggers the removal
                // of the two further movements below. Any other value goes straight to the product
                // update.
                if (dt.Rows[0]["Cli_AfectaSTK"].ToString().Equals("S-"))
                {
                    //apagar o movimento por Troca que dá Entrada em stock no fornecedor
                    StringBuilder sqlx2 = new StringBuilder();
                    cmd.Parameters.Clear();
                    sqlx2.Append(" WHERE Tipo=@wTipo ");
                    sqlx2.Append(" and Numero=@wNumero ");
                    sqlx2.Append(" and Ano=@wAno ");
                    sqlx2.Append(" and Data=@wData ");
                    sqlx2.Append(" and Codigo=@wCodigo ");
                    cmd.Parameters.Add("@wTipo", SqlDbType.VarChar).Value = dt.Rows[0]["Tipo"].ToString();
                    cmd.Parameters.Add("@wNumero", SqlDbType.VarChar).Value = dt.Rows[0]["Numero"].ToString();
                    cmd.Parameters.Add("@wAno", SqlDbType.VarChar).Value = dt.Rows[0]["Ano"].ToString();
                    cmd.Parameters.Add("@wData", SqlDbType.VarChar).Value = dt.Rows[0]["Data"].ToString();
                    cmd.Parameters.Add("@wCodigo", SqlDbType.VarChar).Value = dt.Rows[0]["Codigo"].ToString();
                    if (dt.Rows[0]["IdentificaMP"].ToString().Trim().Length > 0)
                    {
                        sqlx2.Append(" and Identifica=@wIdentifica ");
                        cmd.Parameters.Add("@wIdentifica", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP"].ToString();
                    }
                    else
                    {
                        // Without IdentificaMP, the supplier movement is recognised by CliFor 'F',
                        // AfectaStk 'E-' and the exchange's Fornece as Terceiro, plus the same
                        // product fields as before. These literals are written into the SQL text,
                        // not passed as parameters.
                        sqlx2.Append(" and IvaTabela=@wIvaTabela ");
                        sqlx2.Append(" and Terceiro=@wTerceiro ");
                        sqlx2.AppendFormat(" and CliFor='{0}' ", "F");
                        sqlx2.Append(" and Unidade=@wUnidade ");
                        sqlx2.Append(" and Armazem=@wArmazem ");
                        sqlx2.AppendFormat(" and AfectaStk='{0}' ", "E-");
                        sqlx2.Append(" and Lote=@wLote ");
                        sqlx2.Append(" and DataValidade=@wDataValidade ");
                        sqlx2.Append(" and DataFabrico=@wDataFabrico ");
                        sqlx2.AppendFormat(" and Preco=@Preco ");
                        sqlx2.AppendFormat(" and QuantNormal=@QuantNormal ");
                        sqlx2.AppendFormat(" and DescontoPer1=@DescontoPer1 ");
                        sqlx2.AppendFormat(" and DescontoPer2=@DescontoPer2 ");
                        sqlx2.AppendFormat(" and DescontoPer3=@DescontoPer3 ");
                        cmd.Parameters.Add("@wIvaTabela", SqlDbType.VarChar).Value = dt.Rows[0]["IvaTabela"].ToString();
                        // Terceiro here comes from the Fornece column, not from Terceiro as in the
                        // first lookup.
                        cmd.Parameters.Add("@wTerceiro", SqlDbType.VarChar).Value = dt.Rows[0]["Fornece"].ToString();
                        cmd.Parameters.Add("@wUnidade", SqlDbType.VarChar).Value = dt.Rows[0]["Unidade"].ToString();
                        cmd.Parameters.Add("@wArmazem", SqlDbType.VarChar).Value = dt.Rows[0]["Armazem"].ToString();
                        cmd.Parameters.Add("@wLote", SqlDbType.VarChar).Value = dt.Rows[0]["Lote"].ToString();
                        cmd.Parameters.Add("@wDataValidade", SqlDbType.VarChar).Value = dt.Rows[0]["DataValidade"].ToString();
                        cmd.Parameters.Add("@wDataFabrico", SqlDbType.VarChar).Value = dt.Rows[0]["DataFabrico"].ToString();
                        cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = dt.Rows[0]["Preco"];
                        cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = dt.Rows[0]["QuantNormal"];
                        cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer1"];
                        cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer2"];
                        cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = dt.Rows[0]["DescontoPer3"];
                    }
                    cmd.CommandText = string.Format( "Select NumRegisto, Identifica from MovProduto {0}", sqlx2.ToString());
                    da = new SqlDataAdapter(cmd);
                    dt2 = new DataTable();
                    try
                    {
                        da.Fill(dt2);
                    }
                    catch (Exception ex)
                    {
                        dt.Dispose();
                        if (saberSeFechouLigacao)
                        {
                            trans.Rollback();
                            conn2.Close();
                            conn2.Dispose();
                        }
                        return string.Format("exp_{0}", ex.Message);
                    }
                    // The MVO and MovProduto deletes in this block have no catch of their own. A
                    // failure in either falls to the outer catch, which returns "exp_" and rolls
                    // back an owned transaction.
                    try
                    {
                        if (dt2.Rows.Count > 0)
                        {
                            if (cw.gblnAplicaControloMVO)
                            {
                                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = dt.Rows[0]["Tipo"];
                                cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = dt.Rows[0]["Numero"];
                                cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = dt2.Rows[0]["Identifica"];
                                cmd.CommandText = "Delete from MVO_Movimentos where tipo=@tipo and Numero=@numero and IdentificaGrupo=@identifica ";
                                cmd.ExecuteNonQuery();
                            }

                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@nr", SqlDbType.Int).Value = dt2.Rows[0]["NumRegisto"];
                            cmd.CommandText = "Delete from MovProduto Where NumRegisto=@nr";
                            cmd.ExecuteNonQuery();


                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@IDMP", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP"];
                            cmd.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@IDMP";
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                dt.Dispose();
                                if (saberSeFechouLigacao)
                                {
                                    trans.Rollback();
                                    conn2.Close();
                                    conn2.Dispose();
                                }
                                return string.Format("exp_{0}", ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        dt.Dispose();
                        if (saberSeFechouLigacao)
                        {
                            trans.Rollback();
                            conn2.Close();
                            conn2.Dispose();
                        }
                        return string.Format("exp_{0}", ex.Message);
                    }

                    //apagar o movimento por Troca que dá Saida na stock do cliente
                    sqlx = new StringBuilder();
                    cmd.Parameters.Clear();
                    sqlx.Append(" WHERE Tipo=@wTipo ");
                    sqlx.Append(" and Numero=@wNumero ");
                    sqlx.Append(" and Ano=@wAno ");
                    sqlx.Append(" and Data=@wData ");
                    sqlx.Append(" and Codigo=@wCodigo ");
                    cmd.Parameters.Add("@wTipo", SqlDbType.VarChar).Value = dt.Rows[0]["CLI_Tipo"].ToString();
                    cmd.Parameters.Add("@wNumero", SqlDbType.VarChar).Value = dt.Rows[0]["CLI_Numero"].ToString();
                    cmd.Parameters.Add("@wAno", SqlDbType.VarChar).Value = dt.Rows[0]["CLI_Data"].ToString().Substring(0,4);
                    cmd.Parameters.Add("@wData", SqlDbType.VarChar).Value = dt.Rows[0]["CLI_Data"].ToString();
                    cmd.Parameters.Add("@wCodigo", SqlDbType.VarChar).Value = dt.Rows[0]["Codigo"].ToString();
                    if (dt.Rows[0]["IdentificaMP_Cli"].ToString().Trim().Length > 0)
                    {
                        sqlx.Append(" and Identifica=@wIdentifica ");
                        cmd.Parameters.Add("@wIdentifica", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP_Cli"].ToString();
                    }
                    else
                    {
                        // The client-side fallback matches CliFor 'C' and AfectaStk 'S-', compares
                        // against the sale price and the sale discounts, and has no IvaTabela
                        // condition.
                        sqlx.Append(" and Terceiro=@wTerceiro ");
                        sqlx.AppendFormat(" and CliFor='{0}' ", "C");
                        sqlx.Append(" and Unidade=@wUnidade ");
                        sqlx.Append(" and Armazem=@wArmazem ");
                        sqlx.AppendFormat(" and AfectaStk='{0}' ", "S-");
                        sqlx.Append(" and Lote=@wLote ");
                        sqlx.Append(" and DataValidade=@wDataValidade ");
                        sqlx.Append(" and DataFabrico=@wDataFabrico ");
                        sqlx.AppendFormat(" and Preco=@Preco ");
                        sqlx.AppendFormat(" and QuantNormal=@QuantNormal ");
                        sqlx.AppendFormat(" and DescontoPer1=@DescontoPer1 ");
                        sqlx.AppendFormat(" and DescontoPer2=@DescontoPer2 ");
                        sqlx.AppendFormat(" and DescontoPer3=@DescontoPer3 ");
                        cmd.Parameters.Add("@wTerceiro", SqlDbType.VarChar).Value = dt.Rows[0]["Terceiro"].ToString();
                        cmd.Parameters.Add("@wUnidade", SqlDbType.VarChar).Value = dt.Rows[0]["Unidade"].ToString();
                        cmd.Parameters.Add("@wArmazem", SqlDbType.VarChar).Value = dt.Rows[0]["Armazem"].ToString();
                        cmd.Parameters.Add("@wLote", SqlDbType.VarChar).Value = dt.Rows[0]["Lote"].ToString();
                        cmd.Parameters.Add("@wDataValidade", SqlDbType.VarChar).Value = dt.Rows[0]["DataValidade"].ToString();
                        cmd.Parameters.Add("@wDataFabrico", SqlDbType.VarChar).Value = dt.Rows[0]["DataFabrico"].ToString();
                        // PrecoVenda and the DescP*_Vendas columns take the places of Preco and
                        // DescontoPer1 to DescontoPer3, which the supplier match used.
                        cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = dt.Rows[0]["PrecoVenda"];
                        cmd.Parameters.Add("@QuantNormal", SqlDbType.Money).Value = dt.Rows[0]["QuantNormal"];
                        cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = dt.Rows[0]["DescP1_Vendas"];
                        cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = dt.Rows[0]["DescP2_Vendas"];
                        cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = dt.Rows[0]["DescP3_Vendas"];
                    }
                    cmd.CommandText = string.Format( "Select NumRegisto, Identifica from MovProduto {0}", sqlx.ToString());
                    da = new SqlDataAdapter(cmd);
                    dt2 = new DataTable();
                    // Here the Fill sits in the same try as the deletes, so a failed lookup and a
                    // failed delete both end in the one catch below.
                    try
                    {
                        da.Fill(dt2);
                        if (dt2.Rows.Count > 0)
                        {
                            if (cw.gblnAplicaControloMVO)
                            {
                                // The MVO group is identified by the exchange's own Tipo and
                                // Numero, together with the Identifica of the client movement that
                                // was just found.
                                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = dt.Rows[0]["Tipo"];
                                cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = dt.Rows[0]["Numero"];
                                cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = dt2.Rows[0]["Identifica"];
                                cmd.CommandText = "Delete from MVO_Movimentos where tipo=@tipo and Numero=@numero and IdentificaGrupo=@identifica ";
                                cmd.ExecuteNonQuery();
                            }

                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@nr", SqlDbType.Int).Value = dt2.Rows[0]["NumRegisto"];
                            cmd.CommandText = "Delete from MovProduto Where NumRegisto=@nr";
                            cmd.ExecuteNonQuery();


                            cmd.Parameters.Clear();
                            // The extra data for the client movement is keyed by the exchange's
                            // IdentificaMP_CLI value.
                            cmd.Parameters.Add("@IDMP", SqlDbType.VarChar).Value = dt.Rows[0]["IdentificaMP_CLI"];
                            cmd.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP=@IDMP";
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                dt.Dispose();
                                if (saberSeFechouLigacao)
                                {
                                    trans.Rollback();
                                    conn2.Close();
                                    conn2.Dispose();
                                }
                                return string.Format("exp_{0}", ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        dt.Dispose();
                        if (saberSeFechouLigacao)
                        {
                            trans.Rollback();
                            conn2.Close();
                            conn2.Dispose();
                        }
                        return string.Format("exp_{0}", ex.Message);
                    }
                }

                

                // conn3 is opened just for this call and disposed right after. cmd still carries
                // conn2 and trans, so the callee receives both connections. A failure here rolls
                // back an owned transaction, undoing the deletes above.
                try
                {
                    cmd.Parameters.Clear();
                    conn3.Open();
                    cw.ActPMC_FichaProduto(dt.Rows[0]["Codigo"].ToString(), false, conn3, cmd);
                    conn3.Close();
                    conn3.Dispose();
                }
                catch (Exception ex)
                {
                    dt.Dispose();
                    if (saberSeFechouLigacao)
                    {
                        trans.Rollback();
                        conn2.Close();
                        conn2.Dispose();
                    }
                    return string.Format("exp_{0}", ex.Message);
                }
            }
            else
            {
                cmd.Parameters.Clear();
            }
            
            // The MovTrocas row is removed last, after any movements derived from it, and is keyed
            // by the NumRegisto that was read, which equals nr.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@nr", SqlDbType.Int).Value = dt.Rows[0]["NumRegisto"];
            cmd.CommandText = "Delete from MovTrocas WHERE NumRegisto=@nr";
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                dt.Dispose();
                if (saberSeFechouLigacao)
                {
                    trans.Rollback();
                    conn2.Close();
                    conn2.Dispose();
                }
                return string.Format("exp_{0}", ex.Message);
            }
            // Commit happens only for an owned transaction. With a caller's transaction, every
            // delete above stays pending until that caller commits.
            if(saberSeFechouLigacao)
                trans.Commit();

            dt.Dispose();
            if (saberSeFechouLigacao)
            {
                conn2.Close();
                conn2.Dispose();
            }

            //codificar resultados para enviar para o cliente
            string stringTocodigicar = "";
            // The text is encoded with the system default encoding and then Base64. A caller can
            // tell a failure apart by its plain "exp_" prefix.
            byte[] bytes = Encoding.Default.GetBytes(resultado);
            stringTocodigicar = Convert.ToBase64String(bytes);
            return stringTocodigicar;
        }
        /// <summary>
        /// Verifica se o movimento da troca tem tem que gerar dados de controlo mov
        /// </summary>
        public string AUtil_OL_DevolucoesVerificaMVO(string sqlServer, string dbName, string uid,
            string pwd, string cliente, string fornecedor, string produto, string lote, string data_validade, string data_fabrico,
            int LancaComoProCasa, string codbarras_tipo, string codbarras_produto, string codbarras_numserie,
            string codbarras_datavalidade, string codbarras_numeronacional, string utilizador)
        {
            // The single space is returned when the check is switched off, when no movement is
            // launched, or when the service answers "[OK]". Alerts start with "exi_", and a
            // connection failure starts with "exp_".
            string alerta = " ";
            //actualizar a data de validade caso tenha sido especificado o lote.
            if (lote.Trim().Length > 0 && codbarras_datavalidade.Trim().Length == 0)
            {
                if (data_validade.Trim().Length > 0)
                {
                    codbarras_datavalidade = data_validade;
                }
            }
            System.Data.SqlClient.SqlConnection conn2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            {
                conn2.Open();
            }
            catch (Exception ex)
            {
                return string.Format("exp_{0}", ex.Message);
            }
            int prevalidacao = 0;
            // PreVerificacao is read through MainMod.drint. When it gives 0, the method closes the
            // connection and returns at once, without reading the product or creating cw.
            prevalidacao = MainMod.drint(MainMod.GetFieldValue(conn2, "Select PreVerificacao from MVO_Config "));
            if (prevalidacao == 0)
            {
                conn2.Close();
                conn2.Dispose();
                return " ";
            }
            
            // No transaction is used here: each statement, including the Web_Estado update, takes
            // effect on its own as it runs.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn2;
            DataTable dttemp = new DataTable();
            SqlDataAdapter dtatemp;
            //ler os dados do produto
            dtatemp = new SqlDataAdapter(cmd);
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            cmd.CommandText = "Select * from produtos with (nolock) Where Codigo=@codigo ";
            cmd.Connection = conn2;
            dtatemp.Fill(dttemp);
            dtatemp.Dispose();
            FenraTroGest cw = new FenraTroGest();
            cw.Init(sqlServer, dbName, uid, pwd, utilizador, "");
            SqlDataReader erTemp = null;
            // When a lot is given and TabLotes has it for this product, data_validade and
            // data_fabrico are replaced by the stored values. When the lot is not found, the
            // caller's values stay.
            if (lote.Trim().Length > 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "Select DataValidade, DataFabrico from TabLotes Where Codigo=@codigo and produto=@produto";
                cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = lote;
                cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                erTemp = cmd.ExecuteReader();
                if (erTemp.Read())
                {
                    data_validade = erTemp["DataValidade"].ToString();
                    data_fabrico = erTemp["DataFabrico"].ToString();
                }
                erTemp.Close();
            }

            string criavalor = "";
            bool AfectaStockCli = false;
            bool AfectaStockFor = false;
            // When gblnAplicaControloMVO is true, exactly one of the two paths runs, and each can
            // set only its own flag. So AfectaStockCli and AfectaStockFor are never both true.
            if (cw.gblnAplicaControloMVO)
            {
                // The client path runs when the client differs from gstrCliCasaTrocas (compared
                // trimmed and upper-cased) and LancaComoProCasa is 1. The action code is the
                // client's ControloMVOAcao, mapped through MVO_TipoMov.CodigoDevolucao, with
                // "G110" as the fallback when either step yields nothing.
                if (!cliente.Trim().ToUpper().Equals(cw.gstrCliCasaTrocas.Trim().ToUpper()) &&
                        LancaComoProCasa == 1)
                {
                    criavalor = cw.ResultaCampo("Clientes", "ControloMVOAcao", "Codigo", cliente, "", conn2).ToString();
                    if (criavalor.Trim().Length > 0)
                    {
                        criavalor = cw.ResultaCampo("MVO_TipoMov", "CodigoDevolucao", "Codigo", criavalor, "", conn2).ToString();
                    }
                    // The product's grupo, familia, subfamilia and controloMVO, with the client
                    // and direction "S-", decide whether this return needs MVO movements.
                    if (cw.MVO_ProdutoComControlo(conn2, null, produto, dttemp.Rows[0]["grupo"].ToString(),
                                    dttemp.Rows[0]["familia"].ToString(), dttemp.Rows[0]["subfamilia"].ToString(), 
                                    MainMod.drint(dttemp.Rows[0]["controloMVO"]),
                                "", cliente, "S-"))
                    {
                        AfectaStockCli = true;
                    }
                    if (criavalor.Trim().Length == 0)
                    {
                        criavalor = "G110";
                    }
                }
                else
                {
                    // The supplier path runs only when ConfigTrocas.RecolhaAfectaSTK is exactly
                    // "S". It checks control with the supplier and direction "E-". criavalor stays
                    // empty there, so the launch below uses "G110".
                    if (cw.ResultaCampo("ConfigTrocas", "RecolhaAfectaSTK", "", "", "", conn2).ToString().Equals("S"))
                    {
                        //gerar mov para criar stock no fornecedor
                        if (cw.MVO_ProdutoComControlo(conn2, null, produto, dttemp.Rows[0]["grupo"].ToString(),
                                    dttemp.Rows[0]["familia"].ToString(), dttemp.Rows[0]["subfamilia"].ToString(), 
                                    MainMod.drint(dttemp.Rows[0]["controloMVO"]),
                                fornecedor, "", "E-"))
                        {
                            AfectaStockFor = true;
                        }
                    }
                }
            }
            if (AfectaStockCli || AfectaStockFor)
            {
                // Movements need both a serial number and a lot. If either is blank, both flags
                // are cleared and nothing is launched. For example, lot "L1" with a blank serial
                // still returns the single space.
                if (codbarras_numserie.Trim().Length == 0 || lote.Trim().Length == 0)
                {
                    AfectaStockCli = false;
                    AfectaStockFor = false;
                }
            }
            if (AfectaStockCli || AfectaStockFor)
            {
                // The group id is "v" followed by a new GUID. A 36-character GUID gives 37
                // characters, which fits the 40-character parameter used to mark the group below.
                string identificagrupo = System.Guid.NewGuid().ToString();
                string Origem_Tipo = "";
                // Origem_Tipo is "FC" on the client path and "FF" on the supplier path. Only one
                // flag can be set, so the second assignment never overwrites the first.
                if (AfectaStockCli)
                {
                    Origem_Tipo = "FC";
                }
                if (AfectaStockFor)
                {
                    Origem_Tipo = "FF";
                }
                identificagrupo = string.Format("v{0}", identificagrupo);
                cw.MVO_LancaMVOMovimentos(conn2, null, identificagrupo, produto, criavalor.Trim().Length > 0 ? criavalor : "G110", codbarras_tipo, codbarras_produto,
                    codbarras_numserie, lote, codbarras_datavalidade, codbarras_numeronacional, utilizador, "NA", "", "", "",
                        Origem_Tipo, true, "", 0);
                SqlCommand cmd3 = new SqlCommand();
                cmd3.Connection = conn2;
                // Every MVO_Movimentos row of the new group is marked Web_Estado=1, and the group
                // id is the only link between this update and the launch above.
                cmd3.CommandText = "Update MVO_Movimentos set Web_Estado=1 Where IdentificaGrupo=@IdentificaLancado";
                cmd3.Parameters.Add("@IdentificaLancado", SqlDbType.VarChar, 40).Value = identificagrupo;
                cmd3.ExecuteNonQuery();

                //provocar o apply dos movs
                string retorno2 = cw.MVO_LancaServico(conn2, sqlServer, dbName, utilizador);
                if (retorno2.Trim().Length == 0)
                {
                    string resposta = "";
                    DateTime primeiravez = DateTime.Now;
                    // Each pass checks first, then sleeps 2 seconds, then measures the time since
                    // polling began. "[OK]" leaves the loop, a blank answer keeps waiting, and any
                    // other text is returned as an alert with "<@>" turned into line breaks. The
                    // check after the sleep that pushes the elapsed time past 60 seconds ends the
                    // wait, which gives about thirty checks, made at roughly 0, 2, 4 seconds and
                    // so on.
                    while (true)
                    {
                        resposta = cw.MVO_CheckResposta_VerificaDevolucao(conn2, identificagrupo);
                        if (resposta.Trim().Equals("[OK]"))
                            break;
                        else
                        {
                            if (resposta.Trim().Length > 0)
                            {
                                resposta = resposta.Replace("<@>", "\r\n");
                                alerta = string.Format("exi_MVO - Verificação\nForam gerados alertas na validação\n{0}!", resposta);
                                cmd.Dispose();
                                conn2.Close();
                                conn2.Dispose();
                                return alerta;
                            }
                        }
                        System.Threading.Thread.Sleep(2000);
                        TimeSpan segundos = DateTime.Now - primeiravez;
                        if (segundos.TotalSeconds > 60)
                        {
                            alerta = "exi_Tempo de resposta expirado (MVO - Verificação)!";
                            cmd.Dispose();
                            conn2.Close();
                            conn2.Dispose();
                            return alerta;
                        }
                    }
                }
                else
                {
                    alerta = string.Format("exi_MVO - Verificação\n{0}", retorno2);
                    cmd.Dispose();
                    conn2.Close();
                    conn2.Dispose();
                    return alerta;
                }
            }

            // The normal exit returns alerta unchanged, as a single space, after the check is
            // skipped or answered "[OK]".
            cmd.Dispose();
            conn2.Close();
            conn2.Dispose();
            return alerta;
        }
    }
}
