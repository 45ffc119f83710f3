using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace AndroidImportService
{
    /// <summary>
    /// Classe a substituir código base no AndroidImportService para uma melhor manutenção
    /// </summary>
    public partial class FenraTroGest
    {
        /// <summary>
        /// DETERMINAR DESCONTOS A APLICAR (DESCONTOS POR PRODUTO/QUANTIDADE)
        /// </summary>
        /// <returns>SE EXISTIU DESCONTOS</returns>
        public bool GET_DescontosProQuant(SqlConnection conn, string strCliente, string strProduto, decimal curQuantidade,
            out decimal curDesc1, out decimal curDesc2, out decimal curDesc3, out string strChaveDescricao)
        {

            bool blnDevolveu;
            blnDevolveu = false;
            curDesc1 = 0;
            curDesc2 = 0;
            curDesc3 = 0;

            strChaveDescricao = "";

            // Blank client, blank product or a quantity of zero or less returns false before any
            // query runs. The three discounts stay 0 and the description key stays empty.
            if (string.IsNullOrWhiteSpace(strCliente)) return blnDevolveu;
            if (string.IsNullOrWhiteSpace(strProduto)) return blnDevolveu;
            if (curQuantidade <= 0) return blnDevolveu;

            StringBuilder sb;
            sb = new StringBuilder();

            //se for por cliente
            sb.AppendLine("SELECT 0 AS Ordem, ChaveDescricao, TabDescProQuant.PerDesc1, TabDescProQuant.PerDesc2, TabDescProQuant.PerDesc3");
            sb.AppendLine("FROM TabDescProQuant");
            sb.AppendLine("INNER JOIN Clientes WITH (NOLOCK) ON Clientes.Codigo = TabDescProQuant.Agrup");
            sb.AppendLine("WHERE TabDescProQuant.TipoReg = 'C'");//C
            sb.AppendLine("  AND TabDescProQuant.Agrup = @Cliente");
            sb.AppendLine("  AND TabDescProQuant.Produto = @Produto");
            // Both ends of the quantity band are inclusive. With QuantIni 10 and QuantFim 20,
            // quantities 10 and 20 both match.
            sb.AppendLine("  AND QuantIni <= @Quantidade");
            sb.AppendLine("  AND QuantFim >= @Quantidade");

            //se for por grupo
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT 1 AS Ordem, ChaveDescricao, TabDescProQuant.PerDesc1, TabDescProQuant.PerDesc2, TabDescProQuant.PerDesc3");
            sb.AppendLine("FROM TabDescProQuant");
            sb.AppendLine("INNER JOIN Clientes WITH (NOLOCK) ON Clientes.Grupo = TabDescProQuant.Agrup");
            sb.AppendLine("WHERE TabDescProQuant.TipoReg = 'G'");//G
            sb.AppendLine("  AND Clientes.Codigo = @Cliente");
            sb.AppendLine("  AND TabDescProQuant.Produto = @Produto");
            sb.AppendLine("  AND QuantIni <= @Quantidade");
            sb.AppendLine("  AND QuantFim >= @Quantidade");

            //se for por familia
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT 1 AS Ordem, ChaveDescricao, TabDescProQuant.PerDesc1, TabDescProQuant.PerDesc2, TabDescProQuant.PerDesc3");
            sb.AppendLine("FROM TabDescProQuant");
            sb.AppendLine("INNER JOIN Clientes WITH (NOLOCK) ON Clientes.Familia = TabDescProQuant.Agrup");
            sb.AppendLine("WHERE TabDescProQuant.TipoReg = 'F'");//F
            sb.AppendLine("  AND Clientes.Codigo = @Cliente");
            sb.AppendLine("  AND TabDescProQuant.Produto = @Produto");
            sb.AppendLine("  AND QuantIni <= @Quantidade");
            sb.AppendLine("  AND QuantFim >= @Quantidade");

            //se for por subfamilia
            sb.AppendLine("UNION");
            sb.AppendLine("SELECT 1 AS Ordem, ChaveDescricao, TabDescProQuant.PerDesc1, TabDescProQuant.PerDesc2, TabDescProQuant.PerDesc3");
            sb.AppendLine("FROM TabDescProQuant");
            sb.AppendLine("INNER JOIN Clientes WITH (NOLOCK) ON Clientes.SubFamilia = TabDescProQuant.Agrup");
            sb.AppendLine("WHERE TabDescProQuant.TipoReg = 'S'");//S
            sb.AppendLine("  AND Clientes.Codigo = @Cliente");
            sb.AppendLine("  AND TabDescProQuant.Produto = @Produto");
            sb.AppendLine("  AND QuantIni <= @Quantidade");
            sb.AppendLine("  AND QuantFim >= @Quantidade");



            // ORDER BY on a UNION applies to the whole combined result. Only the first row is read
            // below, so this ordering decides which rule wins.
            sb.AppendLine("ORDER BY Ordem");



            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.CommandText = sb.ToString();
            cmd.Connection = conn;
            cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = strCliente;
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmd.Parameters.Add("@Quantidade", SqlDbType.Money).Value = curQuantidade;

            SqlDataReader reader;
            reader = cmd.ExecuteReader();

            // Only the first row is used. Any further matching bands or groupings are ignored.
            if (reader.Read())
            {
                blnDevolveu = true;
                curDesc1 = MainMod.drdecimal(reader["PerDesc1"]);
                curDesc2 = MainMod.drdecimal(reader["PerDesc2"]);
                curDesc3 = MainMod.drdecimal(reader["PerDesc3"]);
                strChaveDescricao = reader["ChaveDescricao"].ToString();
            }
            reader.Close();

            return blnDevolveu;
        }



        /// <summary>
        /// Determina os descontos a aplicar ao produto para o cliente ou fornecedor
        /// </summary>
        /// <param name="strCliFor"></param>
        /// <param name="strEntidade"></param>
        /// <param name="strProduto"></param>
        /// <param name="strTipo"></param>
        /// <param name="curPrecoVenda"></param>
        /// <param name="curDesc1"></param>
        /// <param name="curDesc2"></param>
        /// <param name="curDesc3"></param>
        /// <param name="conn"></param>
        public void GET_DescontosProdutos(string strCliFor, string strEntidade, string strProduto,
            string strTipo, decimal curPrecoVenda,
            ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3, SqlConnection conn)
        {
            string strDesc1 = "";
            string strDesc2 = "";
            string strDesc3 = "";
            string strDesc = "";

            curDesc1 = 0;
            curDesc2 = 0;
            curDesc3 = 0;


            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            SqlDataReader reader;

            // Only "C" (client) and "F" (supplier) are handled. Any other value leaves all three
            // discounts at 0.
            if (strCliFor.Equals("C"))
            {
                strDesc = ResultaCampo("UtilConfGeral", "Descontos", "Utilizador", m_gstrUtilizador, "", conn).ToString();


                if (strDesc.Equals("P"))//desconto no produto
                {
                    strDesc1 = ResultaCampo("Utilconfgeral", "Desconto1", "Utilizador", m_gstrUtilizador, "", conn).ToString();
                    strDesc2 = ResultaCampo("Utilconfgeral", "Desconto2", "Utilizador", m_gstrUtilizador, "", conn).ToString();
                    strDesc3 = ResultaCampo("Utilconfgeral", "Desconto3", "Utilizador", m_gstrUtilizador, "", conn).ToString();

                    cmd.CommandText = "select DescontoVenda1,DescontoVenda2,DescontoVenda3 from Produtos with (NoLock) where codigo=@codigo";
                    cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
                    reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {
                        // The per-user settings Desconto1..3 hold a column suffix, not a
                        // percentage. A setting of "3" in Desconto1 fills curDesc1 from
                        // DescontoVenda3. A blank setting leaves that discount at 0.
                        if (strDesc1.Trim().Length > 0)
                        {
                            curDesc1 = MainMod.drdecimal(reader[string.Format("DescontoVenda{0}", strDesc1)]);
                        }
                        if (strDesc2.Trim().Length > 0)
                        {
                            curDesc2 = MainMod.drdecimal(reader[string.Format("DescontoVenda{0}", strDesc2)]);
                        }
                        if (strDesc3.Trim().Length > 0)
                        {
                            curDesc3 = MainMod.drdecimal(reader[string.Format("DescontoVenda{0}", strDesc3)]);
                        }
                    }
                    reader.Close();
                }

                if (strDesc.Equals("C"))//desconto na ficha de cliente
                {
                    strDesc1 = ResultaCampo("Utilconfgeral", "Desconto1", "Utilizador", m_gstrUtilizador, "", conn).ToString();
                    strDesc2 = ResultaCampo("Utilconfgeral", "Desconto2", "Utilizador", m_gstrUtilizador, "", conn).ToString();
                    strDesc3 = ResultaCampo("Utilconfgeral", "Desconto3", "Utilizador", m_gstrUtilizador, "", conn).ToString();

                    // The command may already hold @codigo, so the parameters are cleared before
                    // the name is added again.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "select desconto1,desconto2,desconto3 from Clientes with (NoLock) where codigo=@codigo";
                    cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = strEntidade;
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        if (strDesc1.Trim().Length > 0)
                        {
                            curDesc1 = MainMod.drdecimal(reader[string.Format("Desconto{0}", strDesc1)]);
                        }
                        if (strDesc2.Trim().Length > 0)
                        {
                            curDesc2 = MainMod.drdecimal(reader[string.Format("Desconto{0}", strDesc2)]);
                        }
                        if (strDesc3.Trim().Length > 0)
                        {
                            curDesc3 = MainMod.drdecimal(reader[string.Format("Desconto{0}", strDesc3)]);
                        }
                    }
                    reader.Close();
                }

                // "T" and "Z" replace any values set above, because they receive the discounts by
                // ref.
                if (strDesc.ToUpper().Equals("T"))//tabelado
                {
                    DescontoTabelado(conn, strEntidade, strProduto, ref curDesc1, ref curDesc2, ref curDesc3);
                }

                if (strDesc.ToUpper().Equals("Z"))//GZ
                {
                    DescontoPatamar(conn, strCliFor, strEntidade, strProduto, curPrecoVenda, strTipo , ref curDesc1, ref curDesc2, ref curDesc3);
                }

            }


            if (strCliFor.Equals("F"))
            {
                strDesc = ResultaCampo("UtilConfGeral", "Descontos", "Utilizador", m_gstrUtilizador, "", conn).ToString();

                // When DescFFpro is 1, supplier discounts come from the product's purchase
                // discounts. Otherwise they come from the supplier record.
                if (MainMod.drint(ResultaCampo("UtilConfGeral", "DescFFpro", "Utilizador", m_gstrUtilizador, "", conn)) == 1)
                {
                    cmd.CommandText = "select DescontoCompra1,DescontoCompra2,DescontoCompra3 from Produtos with (NoLock) where codigo=@codigo";
                    cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        curDesc1 = MainMod.drdecimal(reader["DescontoCompra1"]);
                        curDesc2 = MainMod.drdecimal(reader["DescontoCompra2"]);
                        curDesc3 = MainMod.drdecimal(reader["DescontoCompra3"]);
                    }
                    reader.Close();
                }
                else
                {
                    cmd.CommandText = "select desconto1,desconto2,desconto3 from fornece with (NoLock) where codigo=@codigo";
                    cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = strEntidade;
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        curDesc1 = MainMod.drdecimal(reader["Desconto1"]);
                        curDesc2 = MainMod.drdecimal(reader["Desconto2"]);
                        curDesc3 = MainMod.drdecimal(reader["Desconto3"]);
                    }
                    reader.Close();
                }

                if (strDesc.ToUpper().Equals("Z"))//GZ
                {
                    // For suppliers the threshold discount gets price 0 and an empty type, unlike
                    // the client call, which passes the sale price and type.
                    DescontoPatamar(conn, strCliFor, strEntidade, strProduto, 0, "", ref curDesc1, ref curDesc2, ref curDesc3);
                }

            }


        }

        /// <summary>
        /// VERIFICA SE O PRODUTO PODE SER LANÇADO NA OBRA POR MAIS DO QUE O NDOCORÇAMENTO
        /// </summary>
        /// <param name="strNumObra"></param>
        /// <param name="strProduto"></param>
        /// <param name="strQuantidade"></param>
        /// <param name="strAfecta_Lanc"></param>
        /// <param name="lngNumRegistoAlterado"></param>
        /// <returns></returns>
        public bool Ver_Produto_no_Orcamento(SqlConnection conn, string strNumObra, string strProduto,
            decimal curQuantidade_Lanc, string strAfecta_Lanc, int lngNumRegistoAlterado)
        {

            // The method returns true (allowed) unless a budget exists, quantity control is on for
            // the product, and the projected quantity goes over the budget.
            bool blnVerProduto = true;
            decimal curQuantObra = 0;
            decimal curQuantOrcamento = 0;
            DataTable dtObra;


            //verificar se obra tem orcamento
            dtObra = new DataTable();
            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            // Work orders with an empty budget number are filtered out, so they are never limited.
            cmd.CommandText = @"Select NumeroDocOrcamento,AnoDocOrcamento from Obras with (nolock) where NumObra=@numobra and NumeroDocOrcamento<>'' ";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = strNumObra;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dtObra);
            if (dtObra.Rows.Count > 0)
            {
                decimal CtrlQty2 = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format(
                    @"Select CtrlQty from MovOrcamentoProdutos with (nolock) where Produto='{0}' and NumeroDoc='{1}' and AnoDoc='{2}'", TextoSql(strProduto), TextoSql(dtObra.Rows[0]["NumeroDocOrcamento"]), TextoSql(dtObra.Rows[0]["AnoDocOrcamento"]))));
                // A CtrlQty of 0 turns off quantity control for this product in the budget.
                if (CtrlQty2 == 0)
                {
                    return blnVerProduto;
                }
                DataTable dtOrcamento;


                ////verificar se esta no orçamento
                dtOrcamento = new DataTable();
                cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = @"Select Tot_QTY_Orc=Sum(Quantidade) from MovOrcamentoProdutos with (nolock) where Produto=@produto and NumeroDoc=@numdocorcamento and AnoDoc=@anodocorcamento ";
                cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
                cmd.Parameters.Add("@numdocorcamento", SqlDbType.VarChar, 15).Value = dtObra.Rows[0]["NumeroDocOrcamento"];
                cmd.Parameters.Add("@anodocorcamento", SqlDbType.VarChar, 15).Value = dtObra.Rows[0]["AnoDocOrcamento"];
                da = new SqlDataAdapter(cmd);
                da.Fill(dtOrcamento);

                if (dtOrcamento.Rows.Count > 0)
                {
                    // A null sum means the product is not in the budget. That case is allowed.
                    if (!(dtOrcamento.Rows[0]["Tot_QTY_Orc"] is DBNull))
                    {
                        curQuantOrcamento = MainMod.drdecimal(dtOrcamento.Rows[0]["Tot_QTY_Orc"]);
                        decimal curQuantidade;
                        // The net quantity already on the work order is the sum of Sinal 1
                        // movements minus the sum of Sinal -1 movements. Entries of 8 in and 1 out
                        // give 7.
                        curQuantidade = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format(
                            @"Select Tot_Qty=sum(Quantidade) from MovObra with (nolock) where NumObra='{0}' and Produto ='{1}' and Sinal=1 ", TextoSql(strNumObra), TextoSql(strProduto)))); //tem que ter em atenção os que estão para eliminar da obra
                        curQuantObra = curQuantidade;

                        curQuantidade = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format(
                            @"Select Tot_Qty=sum(Quantidade) from MovObra with (nolock) where NumObra='{0}' and Produto ='{1}' and Sinal=-1 ", TextoSql(strNumObra), TextoSql(strProduto)))); //tem que ter em atenção os que estão para eliminar da obra
                        curQuantObra = curQuantObra - curQuantidade;

                        decimal curQuantidadeProposta;
                        // "S" means the new entry adds to the work order. Any other value means it
                        // takes away.
                        if (strAfecta_Lanc.Equals("S"))
                        {
                            // A record number of 0 is a new line. Otherwise the stored quantity of
                            // that record is swapped for the new one.
                            if (lngNumRegistoAlterado == 0)
                            {
                                curQuantObra = curQuantObra + @curQuantidade_Lanc;
                            }
                            else
                            {
                                curQuantidadeProposta = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format(
                               @"Select Quantidade from MovObra with (nolock) where NumObra='{0}' and Produto ='{1}' and NumRegisto={2} ", TextoSql(strNumObra), TextoSql(strProduto), lngNumRegistoAlterado)));
                                // Example: net 7, stored line 3, new value 5 gives 7 - 3 + 5 = 9.
                                // Against a budget of 10 this is allowed. A new line of 4 would
                                // give 11 and be refused.
                                curQuantObra = curQuantObra - curQuantidadeProposta + curQuantidade_Lanc;
                            }
                        }
                        else
                        {
                            if (lngNumRegistoAlterado == 0)
                            {
                                curQuantObra = curQuantObra - curQuantidade_Lanc;
                            }
                            else
                            {
                                curQuantidadeProposta = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format(
                               @"Select Quantidade from MovObra with (nolock) where NumObra='{0}' and Produto ='{1}' and NumRegisto={2} ", TextoSql(strNumObra), TextoSql(strProduto), lngNumRegistoAlterado)));
                                curQuantObra = curQuantObra + curQuantidadeProposta - curQuantidade_Lanc;
                            }
                        }


                        // Reaching the budget exactly is allowed. Only going over it returns
                        // false.
                        if (curQuantObra > curQuantOrcamento)
                        {
                            return false;
                        }
                    }
                }
            }


            return blnVerProduto;
        }

        // Repeat of TextoSql: the copy in FenraTroGest.ObrasMaquinas.cs is built.
#if ORIGINAL_DUPLICATE
        /// <summary>
        /// Escapa um valor de texto para ser incluído entre plicas numa instrução SQL
        /// </summary>
        private static string TextoSql(object valor)
        {
            // Doubles each single quote so the value fits between quotes in SQL. O'Neil becomes
            // O''Neil. A null value becomes an empty string.
            return Convert.ToString(valor).Replace("'", "''");
        }
#endif

        /// <summary>
        /// MOSTRA VALORES DA FATURA
        /// </summary>
        public void TotaisDocumentosAbertos(SqlConnection conn,
            string clifor, string terceiro, string tipo, string utilizador,
            ref decimal refcurTotalMerc, ref decimal refcurTotalDesc, ref decimal refcurTotalIVA, ref decimal refcurTotalDoc)
        {
            int intFormulaIVA;

            decimal curValorIVA;
            decimal curIVA;

            decimal curTotalImpostoRet = 0;

            decimal curIncidIRS = 0;
            decimal curValorIRS = 0;

            /*
             * 6 = numero de tabelas
             */
            decimal[] curvettotIvaIliq = new decimal[7];
            decimal[] curvettotIvaDesc = new decimal[7];
            decimal[] curvettotIvaIvaLin = new decimal[7];
            decimal[] curvettotIvaIvaTaxa = new decimal[7];
            string[] curvettotIvaIvaTabela = new string[7];


            int indFimAux = 0;
            for (indFimAux = 0; indFimAux < 6; indFimAux++)
            {
                curvettotIvaIliq[indFimAux] = 0;
                curvettotIvaDesc[indFimAux] = 0;
                curvettotIvaIvaLin[indFimAux] = 0;
                curvettotIvaIvaTaxa[indFimAux] = 0;
                curvettotIvaIvaTabela[indFimAux] = "";
            }


            // Any value other than "C" is read from the supplier file.
            if (clifor.Equals("C"))
            {
                intFormulaIVA = MainMod.drint(ResultaCampo("Clientes", "FormulaIVA", "Codigo", terceiro, "", conn));
            }
            else
            {
                intFormulaIVA = MainMod.drint(ResultaCampo("Fornece", "FormulaIVA", "Codigo", terceiro, "", conn));
            }


            DataTable dtMovProd;
            dtMovProd = new DataTable();
            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            // Only open lines (fechado = 'N') of this user, third party and document type are
            // totalled.
            cmd.CommandText = @"Select  NumRegisto,Armazem,IvaTabela,IvaTaxa,ValorIliq,TotalDesconto,ValorIva,NumOrdemGuias,QuantNormal,QtyBase,Codigo,Identifica, ValorIRS, IncidIRS,TipoGuia,NumGuia,Ano from MovProduto  with(nolock) Where Terceiro=@terceiro and Clifor=@clifor and tipo=@tipo and fechado='N' and utilizador=@utilizador ";
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = terceiro;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = clifor;
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
            cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;
            SqlDataAdapter da;

            da = new SqlDataAdapter(cmd);
            da.Fill(dtMovProd);


            foreach (DataRow dr in dtMovProd.Rows)
            {
                // Extra tax and extra VAT from ImpostosMovProduto are added to the line's net
                // value and VAT. Retained tax is kept apart and added to the document total at the
                // end.
                curIVA = Get_Imposto_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), true, "", false);
                curValorIVA = Get_IVA_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), false);
                curTotalImpostoRet = curTotalImpostoRet + Get_Imposto_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), false, "", false);
                for (indFimAux = 0; indFimAux < 6; indFimAux++)
                {
                    // A row joins the slot with the same VAT table. If none matches, it takes the
                    // first empty slot. When all six slots hold other tables, the row adds nothing
                    // to the slot totals.
                    if (dr["IvaTabela"].ToString() == curvettotIvaIvaTabela[indFimAux])
                    {
                        curvettotIvaIliq[indFimAux] = curvettotIvaIliq[indFimAux] + MainMod.drdecimal(dr["ValorIliq"]) + curIVA;
                        curvettotIvaDesc[indFimAux] = curvettotIvaDesc[indFimAux] + MainMod.drdecimal(dr["TotalDesconto"]);
                        curvettotIvaIvaLin[indFimAux] = curvettotIvaIvaLin[indFimAux] + MainMod.drdecimal(dr["ValorIva"]) + curValorIVA;
                        break;
                    }
                    else if (curvettotIvaIvaTabela[indFimAux].Trim().Length == 0)
                    {
                        curvettotIvaIliq[indFimAux] = MainMod.drdecimal(dr["ValorIliq"]) + curIVA;
                        curvettotIvaDesc[indFimAux] = MainMod.drdecimal(dr["TotalDesconto"]);
                        curvettotIvaIvaLin[indFimAux] = MainMod.drdecimal(dr["ValorIva"]) + curValorIVA;
                        curvettotIvaIvaTaxa[indFimAux] = MainMod.drdecimal(dr["IvaTaxa"]);
                        curvettotIvaIvaTabela[indFimAux] = dr["IvaTabela"].ToString();
                        break;
                    }
                }

                curIncidIRS = curIncidIRS + MainMod.drdecimal(dr["IncidIRS"]);
                curValorIRS = curValorIRS + MainMod.drdecimal(dr["ValorIRS"]);
            }


            for (indFimAux = 0; indFimAux < 6; indFimAux++)
            {
                curvettotIvaIliq[indFimAux] = Arredonda_Valores(conn, clifor, terceiro, curvettotIvaIliq[indFimAux], TipoArredondamento.Valor_Iliquido);
                curvettotIvaDesc[indFimAux] = Arredonda_Valores(conn, clifor, terceiro, curvettotIvaDesc[indFimAux], TipoArredondamento.Valor_Desconto);
                // With FormulaIVA 1, VAT is worked out again from the rounded slot totals instead
                // of summing line VAT. Net 100, discount 10 and rate 23 give (100 - 10) * 23 / 100
                // = 20.7 before rounding.
                if (intFormulaIVA == 1) curvettotIvaIvaLin[indFimAux] = (curvettotIvaIliq[indFimAux] - curvettotIvaDesc[indFimAux]) * (curvettotIvaIvaTaxa[indFimAux] / 100);
                curvettotIvaIvaLin[indFimAux] = Arredonda_Valores(conn, clifor, terceiro, curvettotIvaIvaLin[indFimAux], TipoArredondamento.Valor_IVA);
            }


            // Slots 0 to 5 go into the document totals.
            refcurTotalMerc = curvettotIvaIliq[0] + curvettotIvaIliq[1] + curvettotIvaIliq[2] + curvettotIvaIliq[3] + curvettotIvaIliq[4] + curvettotIvaIliq[5];
            refcurTotalDesc = curvettotIvaDesc[0] + curvettotIvaDesc[1] + curvettotIvaDesc[2] + curvettotIvaDesc[3] + curvettotIvaDesc[4] + curvettotIvaDesc[5];
            refcurTotalIVA = curvettotIvaIvaLin[0] + curvettotIvaIvaLin[1] + curvettotIvaIvaLin[2] + curvettotIvaIvaLin[3] + curvettotIvaIvaLin[4] + curvettotIvaIvaLin[5];
            // Document total = goods - discount + VAT. IRS is then subtracted and retained tax
            // added, before the final rounding.
            refcurTotalDoc = refcurTotalMerc - refcurTotalDesc + refcurTotalIVA;


            // IRS is rounded with the total rule before it is subtracted.
            if (curValorIRS != 0)
            {
                curValorIRS = Arredonda_Valores(conn, clifor, terceiro, curValorIRS, TipoArredondamento.Total_Total);
                refcurTotalDoc = refcurTotalDoc - curValorIRS;
            }

            refcurTotalDoc = refcurTotalDoc + curTotalImpostoRet;

            // Each total is rounded again after summing, using its own total rounding type.
            refcurTotalMerc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalMerc, TipoArredondamento.Total_Iliquido);
            refcurTotalDesc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalDesc, TipoArredondamento.Total_Desconto);
            refcurTotalIVA = Arredonda_Valores(conn, clifor, terceiro, refcurTotalIVA, TipoArredondamento.Total_IVA);
            refcurTotalDoc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalDoc, TipoArredondamento.Total_Total);

        }

        #region ACESSO A TABELA OBRAS

        

        /// <summary>
        /// Returns the work order number on success. Any refusal or error returns a message that
        /// starts with "exp_".
        /// </summary>
        public string UpdateObra(SqlConnection conn, SqlCommand cmdTrans,
            string numobra, string descricao, string cliente, string descliente, string datainicio,
            string horainicio, string dataprevista, string horaprevista, string vendedor, string tipoobra, string maquina, string maquinaano, string observacoes, int aguardarrequisicao, string numrequisicao,
            string estado, string responsavel
            )
        {
            string rtnResposta = "";
            bool blnDataFimPreenchida = false;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select DataFim from Obras With (NoLock) Where numobra=@numobra";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // A non-empty DataFim marks the work order as closed. A closed order is never
                // changed.
                if (reader["DataFim"].ToString().Trim().Length > 0)
                {
                    blnDataFimPreenchida = true;
                }
            }
            reader.Close();

            if (blnDataFimPreenchida)
            {
                rtnResposta = "exp_Esta obra já se encontra fechada!\nNão pode efetuar alterações.";
                return rtnResposta;
            }

            // Verificar se a maquina está preenchida
            // Verificar se a maquina preenchida está associada a uma locação ativa ou se encontra avariada (estado diferente de A)
            // Caso não esteja ativa a maquina não pode ser usada pelo que não saira daqui, caso tudo esteja e esteja ativa a maquina sai com a descrição da locação para tudo poder prosseguir
            if (ResultaCampo("ConfigObras", "MaquinaObrigatorio", "", "", "", conn).ToString() == "1")
            {
                // The machine is required only when ConfigObras.MaquinaObrigatorio is "1". Any
                // machine given is still checked by SituacaoMaquinas.
                if (maquina.Trim().Length == 0)
                {
                    rtnResposta = "exp_Tem que preencher a máquina da obra!";
                    return rtnResposta;
                }
            }

            if (maquina.Trim().Length > 0)
            {
                string strResposta = "";
                if (!SituacaoMaquinas(conn, maquina, ref strResposta))
                {
                    rtnResposta = string.Format("exp_{0}", strResposta);
                    return rtnResposta;
                }
            }
            


            //controlar/COBRANÇA DOCUMENTOS CLIENTE VENCIDOS
            if (!Controlo_Doc_Vencidos_SoObras(conn, cliente, "OBRAS", true, ref rtnResposta))
            {
                return rtnResposta;
            }


            string tipoPrevisto = "";
            //No ficheiro das Obras é obrigatorio do tipo de documento a emitir
            tipoPrevisto = "";
            object objTipoPrevisto = ResultaCampo("TabTipoObra", "TipoPrevisto", "Codigo", tipoobra, "", conn);
            // The work-order type's planned document type comes first. When it is missing or
            // blank, the ConfigObras default is used.
            if (objTipoPrevisto == null)
            {
                tipoPrevisto = "";
            }
            else
            {
                tipoPrevisto = objTipoPrevisto.ToString();
            }
            if (tipoPrevisto.Trim().Length == 0)
            {
                tipoPrevisto = ResultaCampo("ConfigObras", "TipoResult", "", "", "", conn).ToString();
            }


            string descliente2 = descliente;
            // Only "Diversos" clients (flag "1") keep the name passed in. Other clients always get
            // the name from the client file.
            if (ResultaCampo("Clientes", "Diversos", "Codigo", cliente, "", conn).ToString() != "1")
            {
                descliente2 = ResultaCampo("Clientes", "Descricao", "Codigo", cliente, "", conn).ToString();
            }


            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE Obras SET ");
            sb.Append(" TipoPrevisto=@TipoPrevisto,Descricao=@Descricao,Cliente=@Cliente,DesCliente=@DesCliente,Proprietario=@Proprietario,DataInicio=@DataInicio,HoraInicio=@HoraInicio,DataPrevista=@DataPrevista,HoraPrevista=@HoraPrevista,Observa=@Observa,Maquina=@Maquina,MaquinaAno=@MaquinaAno,Vendedor=@Vendedor,TipoObra=@TipoObra, AguardarRequisicao=@AguardarRequisicao, NumRequisicao=@NumRequisicao, Estado=@Estado, Responsavel=@Responsavel ");
            sb.Append(" WHERE numobra=@numobra ");

            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = sb.ToString();
            cmdTrans.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = numobra;
            cmdTrans.Parameters.Add("@TipoPrevisto", SqlDbType.VarChar, 3).Value = tipoPrevisto;
            cmdTrans.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = descricao;
            cmdTrans.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
            cmdTrans.Parameters.Add("@DesCliente", SqlDbType.VarChar, 50).Value = descliente2;
            // The owner is always set to the client.
            cmdTrans.Parameters.Add("@Proprietario", SqlDbType.VarChar, 10).Value = cliente;
            cmdTrans.Parameters.Add("@DataInicio", SqlDbType.VarChar, 10).Value = datainicio;
            cmdTrans.Parameters.Add("@HoraInicio", SqlDbType.VarChar, 5).Value = horainicio;
            cmdTrans.Parameters.Add("@DataPrevista", SqlDbType.VarChar, 10).Value = dataprevista;
            cmdTrans.Parameters.Add("@HoraPrevista", SqlDbType.VarChar, 5).Value = horaprevista;

            cmdTrans.Parameters.Add("@Observa", SqlDbType.Text).Value = observacoes;
            cmdTrans.Parameters.Add("@Maquina", SqlDbType.VarChar, 12).Value = maquina;
            cmdTrans.Parameters.Add("@MaquinaAno", SqlDbType.VarChar, 4).Value = maquinaano;
            cmdTrans.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
            cmdTrans.Parameters.Add("@TipoObra", SqlDbType.VarChar, 2).Value = tipoobra;

            cmdTrans.Parameters.Add("@NumRequisicao", SqlDbType.VarChar, 50).Value = numrequisicao;
            cmdTrans.Parameters.Add("@AguardarRequisicao", SqlDbType.Int).Value = aguardarrequisicao;
            cmdTrans.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = estado;
            cmdTrans.Parameters.Add("@Responsavel", SqlDbType.VarChar, 4).Value = responsavel;

            // Execution errors are returned as an "exp_" message instead of being thrown. The
            // caller's transaction is left as it is.
            try
            {
                cmdTrans.ExecuteNonQuery();
                rtnResposta = numobra;
            }
            catch (System.Exception ex)
            {
                rtnResposta = string.Format("exp_{0}", ex.Message);
            }

            return rtnResposta;
        }



        /// <summary>
        /// elimina o identifica de MovObra e MovProduto
        /// </summary>
        /// <param name="identifica"></param>
        /// <param name="numobra"></param>
        /// <param name="clifor"></param>
        /// <returns></returns>
        public string EliminaLinhaObra(SqlConnection conn, SqlCommand cmdTrans, 
            string numobra, string identifica, bool loggeral)
        {

            string rtnRetorno = "";
            //testa linhas a eliminar
            if (identifica.Trim().Length == 0)
            {
                rtnRetorno = "exp_Identificador inválido!";
                return rtnRetorno;
            }

            if (numobra.Trim().Length == 0)
            {
                rtnRetorno = "exp_Identificador inválido!";
                return rtnRetorno;
            }



            DataTable dtMovObra;
            dtMovObra = new DataTable();
            SqlCommand cmd;
            cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select * from MovObra  with(nolock) Where identifica=@identifica and numobra=@numobra";
            cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dtMovObra);
            // The line must exist on this work order. Its first row supplies the date, warehouse,
            // product and log data.
            if (dtMovObra.Rows.Count == 0)
            {
                rtnRetorno = "exp_O Registo não foi encontrado !";
                return rtnRetorno;
            }


            //para ver se é autos ???
            DataTable dtObra;
            dtObra = new DataTable();
            cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select * from Obras  with(nolock) Where numObra=@numobra ";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = numobra;
            da = new SqlDataAdapter(cmd);
            da.Fill(dtObra);
            if (dtObra.Rows.Count == 0)
            {
                rtnRetorno = "exp_A Obra não foi encontrada !";
                return rtnRetorno;
            }


            if (dtObra.Rows[0]["DataFim"].ToString().Trim().Length > 0)
            {
                rtnRetorno = "exp_Esta obra Já está encerrada !";
                return rtnRetorno;
            }

            // VerDatas returns a non-empty message when the date or warehouse does not allow
            // changes. Otherwise it returns empty, which also becomes the success return value.
            rtnRetorno = VerDatas(dtMovObra.Rows[0]["Data"].ToString(), dtMovObra.Rows[0]["Armazem"].ToString(), conn);
            if (rtnRetorno.Trim().Length > 0)
            {
                return rtnRetorno;
            }

            // Lines closed by AUTOS (AutoFechado = 2) cannot be deleted.
            if (MainMod.drint(dtMovObra.Rows[0]["AutoFechado"]) == 2)//Controla se a guia está fechada por autos ou DAF 
            {
                rtnRetorno = "exp_Não pode eliminar este lançamento porque está encerrado (AUTOS)";
                return rtnRetorno;
            }


            //ELIMINAR AQUI MOVPRODUTO CASO EXISTA !!! 22/09/2016

            cmdTrans.Parameters.Clear();
            // Stock movement and its taxes are deleted first, and ActPMC_FichaProduto runs only
            // after those rows are gone within the same transaction.
            cmdTrans.CommandText = "Delete from MovProduto Where identifica=@identifica";
            cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
            cmdTrans.ExecuteNonQuery();
            //IMPOSTOS
            cmdTrans.CommandText = "Delete from ImpostosMovProduto Where identifica=@identifica";
            cmdTrans.ExecuteNonQuery();

            ActPMC_FichaProduto(dtMovObra.Rows[0]["Produto"].ToString(), true, conn, cmdTrans);


            // Clearing the parameters and adding @identifica again keeps the later deletes bound
            // to the same id. MovProdutoOutrosDados reuses it through identificaMP.
            cmdTrans.Parameters.Clear();
            cmdTrans.CommandText = "Delete from MovObra Where identifica=@identifica";
            cmdTrans.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
            cmdTrans.ExecuteNonQuery();
            cmdTrans.CommandText = "Delete from MovProdutoOutrosDados Where identificaMP=@identifica";
            cmdTrans.ExecuteNonQuery();


            if (loggeral)
            {
                LancLogGeral(conn,cmdTrans,"ST", "E", dtMovObra.Rows[0]["Tipo"].ToString(), dtMovObra.Rows[0]["Numero"].ToString(),dtMovObra.Rows[0]["Data"].ToString().Substring(0, 4),dtMovObra.Rows[0]["Produto"].ToString(),dtObra.Rows[0]["Cliente"].ToString(),string.Format("Obra nº{0}",dtObra.Rows[0]["NumObra"]),"AUTIL",MainMod.drdecimal(dtMovObra.Rows[0]["Preco"]), "");
            }

            return rtnRetorno;

        }

        #endregion
    }

}
