/*
 * Deletes or recalculates database rows tied to product movements and orders. It removes a
 * movement's tax rows, recomputes a movement line's expense, discount, VAT and IRS amounts, and
 * re-derives an order's Situacao from its placed and served quantities. It also removes order
 * consumption lines, EDI rows, pack history rows and production links, and refreshes a product's
 * PMC. Reads use a separate connection or a new SqlCommand, while every write goes through the
 * caller's shared cmdTrans. Each write clears cmdTrans.Parameters and replaces CommandText first,
 * so nothing from an earlier statement carries over. DelLinhasEncomendas chains into
 * ActualizarSitEnc so the order status follows the deletions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using System.Net.Mail;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        #region Deleguesd
        /// <summary>
        /// Convenience overload that reads the movement through the same connection it is given for
        /// writing, by passing conn twice.
        /// </summary>
        public void Delete_Produto_ImpostosMovProduto(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlCommand cmdTrans, int lngNumRegisto_MovProduto)
        {
            Delete_Produto_ImpostosMovProduto(conn, cmdTrans, lngNumRegisto_MovProduto, conn);
        }

        /// <summary>
        /// Looks up the movement's seven key fields by numregisto, then deletes the
        /// ImpostosMovProduto rows that match all seven; if no movement row is found, nothing is
        /// deleted.
        /// </summary>
        public void Delete_Produto_ImpostosMovProduto(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlCommand cmdTrans, int lngNumRegisto_MovProduto, System.Data.SqlClient.SqlConnection connRead)
        {
            bool blnOpcao = false;
            string strProduto = "";
            string strCliFor = "";
            string strTerceiro = "";
            string strIdentifica = "";
            string strTipo = "";
            string strNumero = "";
            string ano = "";
            SqlCommand cmdSQl = new SqlCommand();
            cmdSQl.Connection = connRead;
            // numregisto identifies a single movement, and top 1 limits the read to at most one
            // row; each column is turned into a string, so a NULL column becomes an empty string
            // and is matched as '' in the delete.
            cmdSQl.CommandText = "Select top 1 Codigo,CliFor,Terceiro,Identifica,Tipo,Numero,Ano from MovProduto with(nolock) where numregisto=@numregisto";
            cmdSQl.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto_MovProduto;
            SqlDataReader reader = cmdSQl.ExecuteReader();
            if ((reader.Read()))
            {
                strProduto =  reader["codigo"].ToString();
                strCliFor =  reader["clifor"].ToString();
                strTerceiro =  reader["terceiro"].ToString();
                strIdentifica =  reader["identifica"].ToString();
                strTipo =  reader["tipo"].ToString();
                strNumero =  reader["numero"].ToString();
                ano = reader["ano"].ToString();
                blnOpcao = true;
            }
            // The reader is closed before cmdTrans runs; when both use the same connection, an
            // open reader would make the next command fail.
            reader.Close();
            if (blnOpcao)
            {

                // cmdTrans is shared, so its old parameters are removed before the delete's seven
                // are added.
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = " Delete from ImpostosMovProduto where produto=@produto and clifor=@clifor and terceiro=@terceiro and identifica=@identifica and tipo=@tipo and numero=@numero and ano=@ano";
                // Each parameter has a declared VarChar size, and a longer value is sent cut to
                // that size, so the key lengths here must match the ones written to
                // ImpostosMovProduto.
                cmdTrans.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
                cmdTrans.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
                cmdTrans.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentifica;
                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;
                cmdTrans.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reloads one line from strTabela, recalculates its amounts for the new quantity
        /// curQuantidade through Calcula_LinhaProduto, writes them back, and then sets or clears
        /// the IRS fields depending on whether the third party is subject to IRS.
        /// </summary>
        public void ActualizaValoresMovproduto(int lngNumRegisto, decimal curQuantidade, string strCliFor, string strTabela, SqlCommand cmdTrans, SqlConnection connRead)
        {
            decimal curTotalILQ = 0;
            decimal curPreco = 0;
            decimal curTaxaIva = 0;
            decimal curValorIva = 0;
            decimal curDespesa = 0;
            decimal curValorDespesa = 0;
            decimal curDesconto1 = 0;
            decimal curDesconto2 = 0;
            decimal curDesconto3 = 0;
            decimal curValDesconto1 = 0;
            decimal curValDesconto2 = 0;
            decimal curValDesconto3 = 0;
            decimal curTotalDesconto = 0;
            string strTerceiro = "";
            int lngSujeitoAIRS = 0;
            
            decimal curPrecoAplicado = 0;
            decimal curValorIlq = 0;
            decimal curValorIILiq = 0;

            // A blank table name falls back to MovProduto, so callers pass an empty string for the
            // default table.
            if (strTabela.Trim().Length == 0)
            {
                strTabela = "MovProduto";
            }

            //Obtem Registo
            DataTable tbMovProduto = new DataTable();
            SqlCommand cmdSQLMov = new SqlCommand();
            cmdSQLMov.Connection = connRead;
            cmdSQLMov.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            // The table name is formatted into the SQL text because an identifier cannot be a
            // parameter; only numregisto is bound.
            cmdSQLMov.CommandText = string.Format("select TaxaIRS,IncidIRS,ValorIRS,Terceiro,Preco,IvaTaxa,IvaTabela,PrecoAplicado, DescontoPer1,DescontoPer2,DescontoPer3,ValDespesa,MCalculoFacturaDesconto=IsNull(CalculoFacturaDesconto,0),QuantNormal,ValDesconto1,ValDesconto2,ValDesconto3,TotalDesconto,ValorIva,ValorIliq from {0} with (noLock) where numregisto=@numregisto", strTabela);
            SqlDataAdapter adp = new SqlDataAdapter(cmdSQLMov);
            adp.Fill(tbMovProduto);

            if (tbMovProduto.Rows.Count > 0)
            {
                // CliFor picks the master table that holds the IRS flag: Clientes.ClienteIRS for
                // "C", Fornece.FornecedorIRS for "F"; any other value leaves lngSujeitoAIRS at 0,
                // which sends the code to the branch that zeroes the IRS fields.
                if (strCliFor.Equals("C"))
                {
                    lngSujeitoAIRS = MainMod.drint(ResultaCampo("Clientes", "ClienteIRS", "Codigo", tbMovProduto.Rows[0]["terceiro"].ToString(), "", connRead));
                }
                if (strCliFor.Equals("F"))
                {
                    lngSujeitoAIRS = MainMod.drint(ResultaCampo("Fornece", "FornecedorIRS", "Codigo", tbMovProduto.Rows[0]["terceiro"].ToString(), "", connRead));
                }
            }

            strTerceiro = tbMovProduto.Rows[0]["Terceiro"].ToString();
            curPreco = MainMod.drdecimal(tbMovProduto.Rows[0]["Preco"]);
            curPrecoAplicado = MainMod.drdecimal(tbMovProduto.Rows[0]["PrecoAplicado"]);
            curTaxaIva = MainMod.drdecimal(tbMovProduto.Rows[0]["ivataxa"]);
            curDesconto1 = MainMod.drdecimal(tbMovProduto.Rows[0]["DescontoPer1"]);
            curDesconto2 = MainMod.drdecimal(tbMovProduto.Rows[0]["DescontoPer2"]);
            curDesconto3 = MainMod.drdecimal(tbMovProduto.Rows[0]["Descontoper3"]);

            // The stored price, applied price and three discount percentages go in; the ref
            // arguments come back with recalculated prices, the line total, each discount value,
            // the total discount and VAT, overwriting curPreco and curPrecoAplicado.
            Calcula_LinhaProduto(connRead, "C", strTerceiro, curQuantidade, curPreco, curPrecoAplicado, curDesconto1, curDesconto2, curDesconto3, tbMovProduto.Rows[0]["IvaTabela"].ToString(),
                                 ref curPreco, ref curPrecoAplicado, ref curTotalILQ, ref curValDesconto1, ref curValDesconto2, ref curValDesconto3, ref curTotalDesconto, ref curValorIva, ref curValorIlq, ref curValorIILiq);

            // ValDespesa is kept as a line total, so it is turned into a per-unit amount using the
            // old QuantNormal and then scaled by the new quantity at the update. Example:
            // ValDespesa 10 with old quantity 4 gives 2.5 per unit, and new quantity 6 writes 15.
            // An old quantity of 0 makes the expense 0.
            curValorDespesa = new decimal(0);
            if (MainMod.drdecimal(tbMovProduto.Rows[0]["quantNormal"]) != 0)
            {
                curValorDespesa = MainMod.drdecimal(tbMovProduto.Rows[0]["ValDespesa"]) / MainMod.drdecimal(tbMovProduto.Rows[0]["quantNormal"]) ;
            }
            StringBuilder strSql = new StringBuilder();
            strSql.Append("Update ");
            strSql.Append(strTabela);
            strSql.Append(" SET " );
            strSql.Append(" Valdespesa=@valdespesa, ");
            strSql.Append(" ValDesconto1=@valdesconto1, ");
            strSql.Append(" ValDesconto2=@valdesconto2, ");
            strSql.Append(" ValDesconto3=@valdesconto3, ");
            strSql.Append(" TotalDesconto=@totaldesconto, ");
            strSql.Append(" ValorIva=@valoriva, ");
            strSql.Append(" QuantNormal=@quantnormal, ");
            // QtyBase and QuantNormal are both set from the same @quantnormal parameter, so they
            // always leave this update equal.
            strSql.Append(" QtyBase=@quantnormal, ");
            strSql.Append(" ValorIliq=@valoriliq ");
            strSql.Append(" Where numregisto=@numregisto ");

            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = strSql.ToString();
            cmdTrans.Parameters.Add("@valdespesa", SqlDbType.Money).Value = curValorDespesa * curQuantidade;
            cmdTrans.Parameters.Add("@valdesconto1", SqlDbType.Money).Value = curValDesconto1;
            cmdTrans.Parameters.Add("@valdesconto2", SqlDbType.Money).Value = curValDesconto2;
            cmdTrans.Parameters.Add("@valdesconto3", SqlDbType.Money).Value = curValDesconto3;
            cmdTrans.Parameters.Add("@totaldesconto", SqlDbType.Money).Value = curTotalDesconto;
            // Only VAT is rounded, through Arredonda_Valores with the Valor_IVA rounding type for
            // this CliFor and third party; the other amounts are written as Calcula_LinhaProduto
            // returned them.
            cmdTrans.Parameters.Add("@valoriva", SqlDbType.Money).Value = Arredonda_Valores(connRead, strCliFor, strTerceiro, curValorIva, TipoArredondamento.Valor_IVA);
            cmdTrans.Parameters.Add("@quantnormal", SqlDbType.Money).Value = curQuantidade;
            cmdTrans.Parameters.Add("@valoriliq", SqlDbType.Money).Value = curTotalILQ;
            cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            cmdTrans.ExecuteNonQuery();

            //Sujeito a IRS
            if (lngSujeitoAIRS == 1 && MainMod.drdecimal(tbMovProduto.Rows[0]["TaxaIRS"]) != 0)
            {
                decimal curIncidIRS = curTotalILQ - curTotalDesconto;
                decimal curValorIRS = (curIncidIRS * MainMod.drdecimal(tbMovProduto.Rows[0]["TaxaIRS"])) / 100;
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = string.Format("Update {0} Set IncidIRS=@incidirs, ValorIRS=@valorirs WHERE NumRegisto=@numregisto ", strTabela);
                cmdTrans.Parameters.Add("@incidirs", SqlDbType.Money).Value = curIncidIRS;
                cmdTrans.Parameters.Add("@valorirs", SqlDbType.Money).Value = curValorIRS;
                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto; 
            }
            else
            {
                cmdTrans.Parameters.Clear();
                // Otherwise the rate itself is also reset to 0, not only the computed amounts.
                cmdTrans.CommandText = string.Format("Update {0} Set IncidIRS=0, ValorIRS=0, TaxaIRS=0 WHERE NumRegisto=@numregisto ", strTabela);
                cmdTrans.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto;
            }
            // A single execute serves both branches, which each prepared their own CommandText and
            // parameters.
            cmdTrans.ExecuteNonQuery();
            
            tbMovProduto.Dispose();
            adp.Dispose(); 
        }

        /// <summary>
        /// Recomputes an order's Situacao. SE is the sum of the order's 'P' lines, and SS is the
        /// served quantity per line, capped at that line's ordered quantity. Client orders update
        /// Climovenc and supplier orders update ForMovEnc. A CliFor other than "C" or "F" changes
        /// nothing.
        /// </summary>
        public void ActualizarSitEnc(string strNumEnc, string strCliFor, SqlCommand cmdTrans, SqlConnection ConnLiga, bool blnForcaEncCli_P)
        {
            decimal curSE = 0;
            decimal curSS = 0;

            if (strCliFor.Equals("C"))
            {
                curSE = 0;
                curSS = 0;
                DataTable tbListClilinEnc = new DataTable();
                SqlCommand cmdSQLClilinEnc = new SqlCommand();
                cmdSQLClilinEnc.Connection = ConnLiga;
                cmdSQLClilinEnc.CommandText = "select quantidade,CodProduto,NumOrdem from clilinenc  with(nolock) where numenc=@numenc and tipomov='P' ";
                cmdSQLClilinEnc.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                SqlDataAdapter adpClilinEnc = new SqlDataAdapter(cmdSQLClilinEnc);
                adpClilinEnc.Fill(tbListClilinEnc);
                foreach (DataRow dr in tbListClilinEnc.Rows)
                {
                    curSE = curSE + MainMod.drdecimal(dr["quantidade"]);
                    SqlCommand cmdSql = new SqlCommand();
                    cmdSql.Connection = ConnLiga;
                    // For each ordered line, the 'S' quantities with the same product and NumOrdem
                    // are summed; isnull makes a line with no served rows read as 0.
                    cmdSql.CommandText = "select S=isnull(sum(quantidade),0) from clilinenc  with(nolock) where numenc=@numenc and CodProduto=@codproduto and NumOrdem=@numordem and tipomov='S' ";
                    cmdSql.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdSql.Parameters.Add("@codproduto", SqlDbType.VarChar, 15).Value = dr["CodProduto"];
                    cmdSql.Parameters.Add("@numordem", SqlDbType.VarChar, 15).Value = dr["NumOrdem"];
                    SqlDataReader reader = cmdSql.ExecuteReader();
                    if (reader.Read())
                    {
                        // The cap keeps an over-served line from hiding a shortfall on another.
                        // Example: line A ordered 5, served 7, counts 5; line B ordered 3, served
                        // 0, counts 0; SE 8 and SS 5 give 'P'.
                        if (MainMod.drdecimal(reader["S"]) > MainMod.drdecimal(dr["quantidade"]))
                        {
                            curSS = curSS + MainMod.drdecimal(dr["quantidade"]);
                        }
                        else
                        {
                            curSS = curSS + MainMod.drdecimal(reader["S"]);
                        }

                    }
                    reader.Close();
                }
                // The three conditions are disjoint, so exactly one update runs. Nothing left
                // gives 'S', and this includes an order with no 'P' lines, where SE and SS are
                // both 0. Partly served gives 'P'. Nothing served gives 'A', or 'P' when
                // blnForcaEncCli_P is set.
                if (curSE - curSS <= 0)
                {
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update Climovenc set Situacao='S' Where numenc=@numenc";
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                if (curSE > curSS && curSS != 0)
                {
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update Climovenc set Situacao='P' Where numenc=@numenc";
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                if (curSE > curSS && curSS == 0)
                {
                    cmdTrans.Parameters.Clear();
                    if (blnForcaEncCli_P) 
                    {
                        cmdTrans.CommandText = "Update Climovenc set Situacao='P' Where numenc=@numenc";
                    } 
                    else 
                    {
                        cmdTrans.CommandText = "Update Climovenc set Situacao='A' Where numenc=@numenc";
                    }
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                tbListClilinEnc.Dispose();
            }

            // The supplier branch repeats the client logic on forlinenc and ForMovEnc, but has no
            // force flag, so an order with nothing served always becomes 'A'.
            if (strCliFor.Equals("F"))
            {

                curSE = 0;
                curSS = 0;
                DataTable tbListForlinEnc = new DataTable();
                SqlCommand cmdSQLForlinEnc = new SqlCommand();
                cmdSQLForlinEnc.Connection = ConnLiga;
                cmdSQLForlinEnc.CommandText = "select quantidade,CodProduto,NumOrdem from forlinenc  with(nolock) where numenc=@numenc and tipomov='P' ";
                cmdSQLForlinEnc.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                SqlDataAdapter adpForlinEnc = new SqlDataAdapter(cmdSQLForlinEnc);
                adpForlinEnc.Fill(tbListForlinEnc);
                foreach (DataRow dr in tbListForlinEnc.Rows)
                {
                    curSE = curSE + MainMod.drdecimal(dr["quantidade"]);
                    SqlCommand cmdSql = new SqlCommand();
                    cmdSql.Connection = ConnLiga;
                    cmdSql.CommandText = "select S=isnull(sum(quantidade),0) from forlinenc  with(nolock) where numenc=@numenc and CodProduto=@codproduto and NumOrdem=@numordem and tipomov='S' ";
                    cmdSql.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdSql.Parameters.Add("@codproduto", SqlDbType.VarChar, 15).Value = dr["CodProduto"];
                    cmdSql.Parameters.Add("@numordem", SqlDbType.VarChar, 15).Value = dr["NumOrdem"];
                    SqlDataReader reader = cmdSql.ExecuteReader();
                    if (reader.Read())
                    {
                        if (MainMod.drdecimal(reader["S"]) > MainMod.drdecimal(dr["quantidade"]))
                        {
                            curSS = curSS + MainMod.drdecimal(dr["quantidade"]);
                        }
                        else
                        {
                            curSS = curSS + MainMod.drdecimal(reader["S"]);
                        }

                    }
                    reader.Close();
                }
            
                if (curSE - curSS <= 0)
                {
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update ForMovEnc set Situacao='S' Where numenc=@numenc";
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                if (curSE > curSS && curSS != 0)
                {
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update ForMovEnc set Situacao='P' Where numenc=@numenc";
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                if (curSE > curSS && curSS == 0)
                {
                    cmdTrans.Parameters.Clear();
                    cmdTrans.CommandText = "Update ForMovEnc set Situacao='A' Where numenc=@numenc";
                    cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                    cmdTrans.ExecuteNonQuery();
                }
                tbListForlinEnc.Dispose();


            }
        }

        /// <summary>
        /// Removes the consumption ('S') lines that document numregi added to an order, then
        /// recomputes the order's Situacao. A blank order number returns at once. strCliFor must
        /// have at least one character, since only its upper-cased first letter is kept.
        /// </summary>
        public void DelLinhasEncomendas(string strNumEnc , int lngNumRegi, string strCliFor, SqlConnection Conn , SqlCommand cmdTrans)
        {
            if (strNumEnc.Trim().Length == 0) return;
            strCliFor = strCliFor.ToUpper().Substring(0,1);

            //Codigo para linhas consumidas do cliente
            if (strCliFor.Equals("C"))
            {
                cmdTrans.Parameters.Clear();
                // Only consumption lines from this document are deleted; the order's own 'P' lines
                // stay, so the status recomputation still has the ordered quantities.
                cmdTrans.CommandText = "Delete from CliLinEnc Where numenc=@numenc and TipoMov='S' and numregi=@numregi";
                cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                cmdTrans.Parameters.Add("@numregi", SqlDbType.Int).Value = lngNumRegi;
                cmdTrans.ExecuteNonQuery();

                cmdTrans.Parameters.Clear();
                // Only client orders get EliminadosFAC='S'; the supplier branch deletes its lines
                // without a matching flag.
                cmdTrans.CommandText = "Update CliMovEnc Set EliminadosFAC='S' where NumEnc=@numenc";
                cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                cmdTrans.ExecuteNonQuery();
            }

            //Codigo para linhas consumidas do Fornecedor
            if (strCliFor.Equals("F"))
            {
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = "Delete from ForLinEnc Where numenc=@numenc and TipoMov='S' and numregi=@numregi";
                cmdTrans.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = strNumEnc;
                cmdTrans.Parameters.Add("@numregi", SqlDbType.Int).Value = lngNumRegi;
                cmdTrans.ExecuteNonQuery();
            }
            //Depois de eliminar as ligações, tenho de actualizar a situação da encomenda

            ActualizarSitEnc(strNumEnc, strCliFor, cmdTrans, Conn,false);

        }

        /// <summary>
        /// Deletes EDI_MovProduto rows matching the fixed key fields and the launch order.
        /// intOrdem_Registo is turned by MainMod.Zerar into the six-character OrdemLancamento.
        /// Numero and Ano are filters only when non-blank, so leaving them blank deletes across
        /// every number or year for the other keys.
        /// </summary>
        public void Elimina_Registo_EDI_MovProduto(string strCliFor, string strTerceiro, string strProduto, string strTipo, string strNumero, string strAno, string strUtilizador, string strFechado, int intOrdem_Registo, SqlCommand cmdTrans)
        {
            string strOrdemLancamento = "";
            StringBuilder strSql = new StringBuilder();
            strOrdemLancamento = MainMod.Zerar(intOrdem_Registo.ToString().Trim(), 6, "0");

            // The shared command is forced back to text, since an earlier caller may have left it
            // set to another CommandType.
            cmdTrans.CommandType = CommandType.Text;
            cmdTrans.Parameters.Clear();
            cmdTrans.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmdTrans.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmdTrans.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmdTrans.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = strUtilizador;
            cmdTrans.Parameters.Add("@fechado", SqlDbType.VarChar, 1).Value = strFechado;
            cmdTrans.Parameters.Add("@ordemlancamento", SqlDbType.VarChar, 6).Value = strOrdemLancamento;
            strSql.Append(
                "delete EDI_MovProduto where CliFor=@clifor and Terceiro=@terceiro and Produto=@produto and Tipo=@tipo and Utilizador=@utilizador and Fechado=@fechado and OrdemLancamento=@ordemlancamento ");
            if (strNumero.Trim().Length > 0)
            {
                strSql.Append(" and Numero=@numero");
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar, 10).Value = strNumero;
            }
            if (strAno.Trim().Length > 0)
            {
                strSql.Append(" and Ano=@ano");
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            }
            cmdTrans.CommandText = strSql.ToString();
            cmdTrans.ExecuteNonQuery();
        }

        //Nota efectua a associação pelo Produto Base e Ano/Num/Tipo. 
        public void Eliminar_HistoricoPacks(System.Data.SqlClient.SqlConnection conn, System.Data.SqlClient.SqlCommand cmdTrans, string strTabelaOrigemProdutos, string strTipo, string strNumero, string strPData, string strAno, string strCliFor, string strTerceiro, string strNumEnc, string strProduto, string strSQLAdicional)
        {
            // Builds a filter from every non-blank argument. Data is used only when Ano is blank,
            // so a year takes precedence over a date. With no filter at all the method returns
            // without deleting.
            StringBuilder strSQLFiltroHistorico = new StringBuilder();
            StringBuilder strSQLFiltroOrigem = new StringBuilder();

            bool blnTratamento = true;
            if (strTipo.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and Tipo=@tipo ");
            }
            if (strNumero.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and Numero=@numero ");
            }
            if (strAno.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and Ano=@ano ");
            }
            if (strPData.Trim().Length > 0)
            {
                if (strAno.Trim().Length == 0)
                {
                    strSQLFiltroHistorico.Append(" and Data=@data ");
                }
            }
            if (strCliFor.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and CliFor=@clifor ");
            }
            if (strTerceiro.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and Terceiro=@terceiro ");
            }
            if (strNumEnc.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and NumEnc=@numenc ");
            }
            if (strProduto.Trim().Length > 0)
            {
                strSQLFiltroHistorico.Append(" and Produto=@produto ");
            }

            if (strSQLFiltroHistorico.ToString().Trim().Length == 0) return;

            //Caso seja passado o produto de origem no parametro do strProduto, en vão efecturar uma das verificações
            //A ideia é, verificar se existe apenas um registo de origem.
            if ((strProduto.Trim().Length > 0) && (strTabelaOrigemProdutos.Trim().Length > 0))
            {
                if (strTipo.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and Tipo=@tipo ");
                }
                if (strNumero.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and Numero=@numero ");
                }
                if (strAno.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and Ano=@ano ");
                }
                if (strPData.Trim().Length > 0)
                {
                    if (strAno.Trim().Length == 0)
                    {
                        strSQLFiltroOrigem.Append(" and Data=@data ");
                    }
                }
                if (strCliFor.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and CliFor=@clifor ");
                }
                if (strTerceiro.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and Terceiro=@terceiro ");
                }
                if (strProduto.Trim().Length > 0)
                {
                    strSQLFiltroOrigem.Append(" and Codigo=@produto ");
                }
                // strSQLAdicional is raw SQL appended after the built conditions, so it must
                // itself begin with a connector such as " and ".
                strSQLFiltroOrigem.Append(strSQLAdicional);
                
                blnTratamento = false;
                SqlCommand cmdSQL = new SqlCommand();
                cmdSQL.Connection = conn;
                StringBuilder strSQLCommandText = new StringBuilder();
                strSQLCommandText.Append("Select MValor=isnull(count(*),0) from ");
                strSQLCommandText.Append(strTabelaOrigemProdutos);
                strSQLCommandText.Append(" with (nolock) where NumRegisto>0 ");
                strSQLCommandText.Append(strSQLFiltroOrigem);
                cmdSQL.CommandText = strSQLCommandText.ToString();
                // All eight parameters are bound even if the built filter names fewer; SQL Server
                // accepts parameters the text does not use.
                AdicionaParametros_HistoricoPacks(cmdSQL, strTipo, strNumero, strPData, strAno, strCliFor, strTerceiro, strNumEnc, strProduto);
                SqlDataReader reader = cmdSQL.ExecuteReader();
                if ((reader.Read()))
                {
                    if (MainMod.drint(reader["MValor"]) <= 1)
                    {
                        blnTratamento = true;
                    }
                }
                reader.Close();
            }

            strSQLFiltroHistorico.Append(strSQLAdicional);
            if (blnTratamento)
            {
                StringBuilder strSQLCommandText = new StringBuilder();
                strSQLCommandText.Append("Delete from ProdutosPacksHistorico Where NumRegisto>0 ");
                strSQLCommandText.Append(strSQLFiltroHistorico);
                strSQLCommandText.Append(strSQLAdicional);
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = strSQLCommandText.ToString();
                AdicionaParametros_HistoricoPacks(cmdTrans, strTipo, strNumero, strPData, strAno, strCliFor, strTerceiro, strNumEnc, strProduto);
                cmdTrans.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the same eight VarChar parameters to any command without declared sizes, so each
        /// size follows its value; the date goes in as the caller's string, and SQL Server converts
        /// it when comparing with Data.
        /// </summary>
        private void AdicionaParametros_HistoricoPacks(SqlCommand cmd, string strTipo, string strNumero, string strPData, string strAno, string strCliFor, string strTerceiro, string strNumEnc, string strProduto)
        {
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
            cmd.Parameters.Add("@data", SqlDbType.VarChar).Value = strPData;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
            cmd.Parameters.Add("@numenc", SqlDbType.VarChar).Value = strNumEnc;
            cmd.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto;
        }

        /// <summary>
        /// Eliminar todos os registos da Origem e Destino.
        /// Devolução do artigo
        /// Primeiro teremos de encontrar o iidentifica. 
        /// Como vai sempre receber o lngNumregisto que e Chave Primária na tabela MovProduto esta já nos garante o primeiro registo 
        /// Se tiver sido consumido será o artigo de origem
        /// </summary>
        /// <param name="lngNumRegisto_Movpro">Numregisto do movimento de Origem</param>
        /// <param name="Conn"></param>
        /// <param name="cmdTrans"></param>
        /// <returns></returns>
        public bool Eliminar_ProducaoFAC(int lngNumRegisto_Movpro, System.Data.SqlClient.SqlConnection Conn, System.Data.SqlClient.SqlCommand cmdTrans)
        {
            bool blnResultado = false;
            string strIdentificaMovproduto = "";
            SqlCommand cmdSelect = new SqlCommand();
            cmdSelect.Connection = Conn;
            cmdSelect.CommandText = "Select MIdentifica=IsNull(Identifica,'') from MovProduto With (NoLock) Where NumRegisto=@numregisto ";
            cmdSelect.Parameters.Add("@numregisto", SqlDbType.Int).Value = lngNumRegisto_Movpro;
            // The reader is closed before cmdSelect is reused for the adapter, and its old
            // @numregisto parameter is cleared so only @identifica is sent.
            SqlDataReader reader = cmdSelect.ExecuteReader();
            if (reader.Read())
            {
                strIdentificaMovproduto = reader["MIdentifica"].ToString(); ;
            }
            reader.Close();
            if (strIdentificaMovproduto.Trim().Length > 0)
            {
                DataTable tbMovproduto_Ligacoes = new DataTable();
                //Primeiro vou buscar a identificação de origem
                cmdSelect.Parameters.Clear();
                cmdSelect.CommandText = "Select Origem_Identifica from MovProduto_Ligacoes With (NoLock) where Destino_Identifica=@identifica";
                cmdSelect.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentificaMovproduto;
                SqlDataAdapter adpReader = new SqlDataAdapter(cmdSelect);
                adpReader.Fill(tbMovproduto_Ligacoes);
                if (tbMovproduto_Ligacoes.Rows.Count > 0)
                {
                    // A row is removed for each linked origin identifier, so a destination built
                    // from several origins removes all of them.
                    foreach (DataRow rowLiga in tbMovproduto_Ligacoes.Rows)
                    {
                        cmdTrans.Parameters.Clear();
                        cmdTrans.CommandText = "Delete from MovProduto Where Identifica=@identifica";
                        cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = rowLiga["Origem_Identifica"];
                        cmdTrans.ExecuteNonQuery();
                    }
                }
                tbMovproduto_Ligacoes.Dispose();
                
                //Eliminar as associações
                cmdTrans.Parameters.Clear();
                // The links are removed only after their origin rows, because the origin
                // identifiers are taken from these link rows.
                cmdTrans.CommandText = "Delete from MovProduto_Ligacoes Where Destino_Identifica=@identifica";
                cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentificaMovproduto;
                cmdTrans.ExecuteNonQuery();
                blnResultado = true;
            }
            return blnResultado;
        }

        /// <summary>
        /// Writes the product's recalculated average cost, computed by CalcPMC from the product
        /// code alone, into Produtos.precoMediocusto. When blnVerificaFormulaPMC is set, it
        /// proceeds only if ParamGeral.FormulaPrecoMedioCusto is 2; otherwise it updates without
        /// checking.
        /// </summary>
        public void ActPMC_FichaProduto(string strProduto, bool blnVerificaFormulaPMC, System.Data.SqlClient.SqlConnection Conn, System.Data.SqlClient.SqlCommand cmdTrans)
        {
            int lngFormula = 0;
            //Esta função pode ter a formula de precomédio de custo de cada artigo como precomédio.
            if (blnVerificaFormulaPMC)
            {
                lngFormula = MainMod.drint(ResultaCampo("ParamGeral", "FormulaPrecoMedioCusto", "", "", "", Conn));
                if (lngFormula != 2) return;
            }
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = "Update Produtos Set precoMediocusto=@pmc where Codigo=@codigo ";
            cmdTrans.Parameters.Add("@pmc", SqlDbType.Money).Value = CalcPMC(Conn, strProduto, "", 0, 0, "", 0, 0, "", "");
            cmdTrans.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
            cmdTrans.ExecuteNonQuery();
        }
        #endregion
    }
}
