/*
 * Applies a general discount to the lines of an open document in MovProduto, meaning lines with an
 * empty Numero and SelecFecha = 1 for a given Tipo, Terceiro and Utilizador, and writes the
 * recalculated line values inside the caller's transaction. DescontoGeralDocAberto accepts the
 * discount as a percentage, an amount or a target document total. For an amount or a target total
 * it first calls CalculaValoresParaDescGeral for the current net, discount, VAT, IRS and tax
 * totals, then turns the request into an amount and that amount into a percentage. Every line is
 * then recomputed through Calcula_LinhaProduto with that percentage. The line with the largest net
 * value is processed last and takes up small rounding remainders. Reads go through connREAD with
 * NOLOCK, and writes go through connSAVE within trans.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        #region Desconto Geral
        /// <summary>
        /// Returns RET with blnRet true once at least one line has been updated. It returns false
        /// when no discount is given, when the requested amount exceeds the net value still
        /// undiscounted, or when no line matches. On return curDescPer holds the percentage used
        /// for the lines and curDescVal the amount given. curDescTOTDOC may have been raised to the
        /// floor set by other taxes. curTotalDocAntesFecho is only compared with curDescTOTDOC to
        /// set the rounding flag.
        /// </summary>
        public Val_Msg_RET DescontoGeralDocAberto(SqlTransaction trans, SqlConnection connSAVE, SqlConnection connREAD,
                                                   string strTipo, string strNumero,string strAno,
                                                   string strTerceiro, string strUtilizador,
                                                   ref decimal curDescPer, ref decimal curDescVal, ref decimal curDescTOTDOC,decimal curTotalDocAntesFecho)
        {
            Val_Msg_RET RET = new Val_Msg_RET();
            int Lin;

            // Six VAT summary buckets, indexed 1 to 6, with index 0 never used. They are filled
            // only when a target total is given and hold, for each VAT table, its code, rate,
            // incidence, discount and tax.
            string[] strTabIvaUsado = new string[7] { "", "", "", "", "", "", "" };
            decimal[] curTabIvaTaxa = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaIncid = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaImposto = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaIncidQtd = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };

            decimal curVal_ValorIliq = 0;
            decimal curVal_ValDesconto1 = 0;
            decimal curVal_ValDesconto2 = 0;
            decimal curVal_ValDesconto3 = 0;
            decimal curVal_TotalDesconto = 0;
            decimal curVal_ValorIVA = 0;
            decimal curVal_ValorIRS = 0;
            decimal curVal_DescontoPerGeral = 0;
            decimal curVal_ValDescontoGeral = 0;

            decimal curVal_TotalIliquido = 0;
            decimal curVal_TotalDescontoDoc = 0;
            decimal curVal_TotalIva = 0;
            decimal curVal_TotalTotal = 0;
            decimal curVal_SomaValorIRS = 0;
            decimal curVal_SomaImpostosSemIVA = 0;

            decimal curImpostos_Valor = 0;
            decimal curImpostos_IVA = 0;

            decimal curOrigem_Valor = 0;
            decimal curOrigem_Desc = 0;
            decimal curOrigem_IVA = 0;
            decimal curOrigem_IRS = 0;
            decimal curOrigem_ImpNSujIVA = 0;
            decimal curOrigem_TotalDoc = 0;

            decimal curLinha_Valor;
            decimal curLinha_Desc;
            decimal curPerc_Desc;

            decimal curDif;
            long lngNumRegistoAlterar = 0;

            string strSql;
            SqlCommand mycmd;
            SqlDataReader myreadtransacoes;
            DataTable myRS;
            SqlDataAdapter sSQL;

            bool blnArredondamentoTntos;
            // Part of the requested amount not yet spread over the lines. It starts at the amount
            // and drops by each line's general discount, so what is left when the last line is
            // reached is the rounding remainder.
            decimal curValorPorEstadeDesconto = 0;
            // Running sum of the general discount actually given to each line.
            decimal curDescTotDocAlterar = 0;

            bool blnTemOutrosImpostos;

            // blnRet starts false, so the early return for a request with no discount reports that
            // nothing was applied.
            RET.blnRet = false;
            if (curDescPer == 0 && curDescVal == 0 && curDescTOTDOC == 0)
            {
                return RET;
            }


            // Only amount and target-total requests need the current document totals; a pure
            // percentage goes straight to the lines.
            if (curDescVal > 0 || curDescTOTDOC > 0)
            {
                blnArredondamentoTntos = false;
                if (curDescVal > 0)
                {
                    blnArredondamentoTntos = true;
                }
                // The flag is also set when a target total differs from the total before closing,
                // e.g. a target of 110.70 against 123.00; an equal target leaves it false. It
                // reaches Calcula_LinhaProduto as blnForcaIvaNaoINC.
                if (curDescTOTDOC > 0 && curTotalDocAntesFecho > 0)
                {
                    if (curDescTOTDOC != curTotalDocAntesFecho)
                    {
                        blnArredondamentoTntos = true;
                    }
                }
                CalculaValoresParaDescGeral(connREAD, strTipo, strNumero, strAno, strTerceiro, strUtilizador,
                                               ref curOrigem_Valor,
                                               ref curOrigem_Desc,
                                               ref curOrigem_IVA,
                                               ref curOrigem_IRS, ref curOrigem_ImpNSujIVA, ref curOrigem_TotalDoc, blnArredondamentoTntos);

            }

            // Checks whether the open document has any extra-tax rows; the per-line tax lookups
            // further down run only in that case.
            blnTemOutrosImpostos = false;
            mycmd = new SqlCommand();
            mycmd.Connection = connREAD;
            mycmd.CommandText = "Select Count(NumRegisto) from ImpostosMovProduto with (nolock) WHERE Tipo=@Tipo and Numero='' and Ano=Ano and Terceiro=@Terceiro and Utilizador=@Utilizador ";
            mycmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            mycmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            mycmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 3).Value = strUtilizador;
            blnTemOutrosImpostos = MainMod.drint(mycmd.ExecuteScalar()) > 0;
            mycmd.Dispose();

            // Sums the extra taxes that carry a VAT table and their VAT over the selected lines. A
            // null sum leaves the value at zero. These amounts are kept out of the discount base
            // below.
            if (blnTemOutrosImpostos && (curDescTOTDOC > 0 || curDescVal > 0))
            {
                strSql = "SELECT MValor=SUM(ImpostosMovProduto.Imposto), MValorIVA=SUM(ImpostosMovProduto.ValorIVA) ";
                strSql += "FROM ImpostosMovProduto WITH (NOLOCK) ";
                strSql += "INNER JOIN MovProduto WITH (NOLOCK) ON MovProduto.Tipo = ImpostosMovProduto.Tipo AND MovProduto.Numero = ImpostosMovProduto.Numero AND MovProduto.Ano = ImpostosMovProduto.Ano ";
                strSql += "AND MovProduto.Codigo = ImpostosMovProduto.Produto AND MovProduto.Identifica = ImpostosMovProduto.Identifica ";
                strSql += "WHERE MovProduto.Tipo = @Tipo ";
                strSql += "AND MovProduto.Numero = '' ";
                strSql += "AND MovProduto.Ano = MovProduto.Ano ";
                strSql += "AND MovProduto.Terceiro = @Terceiro ";
                strSql += "AND MovProduto.Utilizador = @Utilizador ";
                strSql += "AND MovProduto.SelecFecha = 1 ";
                strSql += "AND ImpostosMovProduto.TabIva <> ''";

                mycmd = new SqlCommand();
                mycmd.Connection = connREAD;
                mycmd.CommandText = strSql;
                mycmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
                mycmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                mycmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 3).Value = strUtilizador;

                myreadtransacoes = mycmd.ExecuteReader();
                if (myreadtransacoes.Read())
                {
                    if (!myreadtransacoes.IsDBNull(myreadtransacoes.GetOrdinal("MValor")))
                    {
                        curImpostos_Valor = myreadtransacoes.GetDecimal(myreadtransacoes.GetOrdinal("MValor"));
                    }
                    if (!myreadtransacoes.IsDBNull(myreadtransacoes.GetOrdinal("MValorIVA")))
                    {
                        curImpostos_IVA = myreadtransacoes.GetDecimal(myreadtransacoes.GetOrdinal("MValorIVA"));
                    }
                }
                myreadtransacoes.Close();
                myreadtransacoes.Dispose();
                mycmd.Dispose();
            }
            if (curDescPer > 0)
            {
                curVal_DescontoPerGeral = curDescPer;
            }
            // A target total is converted into a net discount amount.
            if (curDescTOTDOC > 0)
            {
                // The target cannot fall below the taxes the discount does not touch, so a smaller
                // target is raised to that floor and the caller sees the raised value.
                if (curDescTOTDOC < curImpostos_Valor + curImpostos_IVA + curOrigem_ImpNSujIVA)
                {
                    curDescTOTDOC = curImpostos_Valor + curImpostos_IVA + curOrigem_ImpNSujIVA;
                }
                curDif = curOrigem_TotalDoc - curDescTOTDOC;

                // curDif is the gross reduction, scaled by the share of discountable net in the
                // part of the total that can move. Example: net 100, no prior discount or taxes,
                // total 123 at 23% VAT and target 110.70 give curDif 12.30, times 100/123, for an
                // amount of 10.00. With a zero denominator the amount passed in is kept.
                if ((curOrigem_TotalDoc - curOrigem_ImpNSujIVA - (curImpostos_Valor + curImpostos_IVA)) != 0)
                {
                    curDescVal = curDif * ((curOrigem_Valor - curOrigem_Desc - curImpostos_Valor) / (curOrigem_TotalDoc - curOrigem_ImpNSujIVA - (curImpostos_Valor + curImpostos_IVA)));
                }
                // Rounded by the total-discount rule using "C", the same value that selects the
                // Clientes table in CalculaValoresParaDescGeral, whatever the lines' CliFor.
                curDescVal = Arredonda_Valores(connREAD, "C", strTerceiro, curDescVal, TipoArredondamento.Total_Desconto);
            }
            // An amount, given or derived, is converted into a percentage of the discountable net.
            if (curDescVal > 0)
            {
                if (curDescVal < 0)
                {
                    return RET;
                }
                // A discount larger than the net still undiscounted is rejected before any line is
                // written. Ref arguments already changed above keep their new values.
                if (curDescVal + curOrigem_Desc > curOrigem_Valor)
                {
                    return RET;
                }
                if (curDescVal > curOrigem_Valor - curOrigem_Desc)
                {
                    return RET;
                }
                // The base is the net value minus existing line discounts minus extra taxes with
                // VAT; e.g. an amount of 10 over a base of 100 gives 10%.
                curPerc_Desc = 0;
                curPerc_Desc = curPerc_Desc + curOrigem_Valor;
                curPerc_Desc = curPerc_Desc - curOrigem_Desc;
                curPerc_Desc = curPerc_Desc - curImpostos_Valor;

                curPerc_Desc = curDescVal * 100 / curPerc_Desc;
                if (curPerc_Desc < 0)
                {
                    return RET;
                }
                // The percentage is capped at 100.
                if (curPerc_Desc > 100)
                {
                    curPerc_Desc = 100;
                }
                // Four decimal places. The lines are recomputed from this rounded percentage, so
                // their amounts can miss the request slightly, and the remainder handling below
                // makes that up.
                curPerc_Desc = MainMod.ArredondaVal(curPerc_Desc, 4);
                curVal_DescontoPerGeral = curPerc_Desc;
                curValorPorEstadeDesconto = curDescVal;
            }


            // Picks the line that absorbs rounding remainders: the largest net (ValorIliq -
            // TotalDesconto), with the highest NumRegisto on ties. With no line it stays 0, and no
            // adjustment matches.
            strSql = "SELECT TOP 1 NumRegisto";
            strSql += " FROM MovProduto with (nolock) ";
            strSql += " WHERE Tipo = @Tipo";
            strSql += " AND Numero = ''";
            strSql += " AND Ano = Ano";
            strSql += " AND Terceiro = @Terceiro";
            strSql += " AND Utilizador = @Utilizador";
            strSql += " AND SelecFecha = 1";
            strSql += " ORDER BY (ValorIliq - TotalDesconto) DESC, NumRegisto DESC";


            mycmd = new SqlCommand();
            mycmd.Connection = connREAD;
            mycmd.CommandText = strSql;
            mycmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            mycmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            mycmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 3).Value = strUtilizador;

            myreadtransacoes = mycmd.ExecuteReader();
            if (myreadtransacoes.Read())
            {
                lngNumRegistoAlterar = MainMod.drint(myreadtransacoes["NumRegisto"]);
            }
            myreadtransacoes.Close();
            myreadtransacoes.Dispose();
            mycmd.Dispose();

            strSql = "SELECT NumRegisto, Codigo, CliFor, Identifica, Ano";
            strSql += ", QuantNormal, Preco, PrecoAplicado";
            strSql += ", DescontoPer1, DescontoPer2, DescontoPer3, ValDesconto1, ValDesconto2, ValDesconto3";
            strSql += ", ValorIliq, TotalDesconto, ValorIva";
            strSql += ", IvaTabela, IvaTaxa, TaxaIRS, IncidIRS, ValorIRS, ValDescontoGeral, DescontoPerGeral";
            strSql += " FROM MovProduto with (nolock) ";
            strSql += Environment.NewLine;
            strSql += " WHERE Tipo = @Tipo";
            strSql += " AND Numero = ''";
            strSql += " AND Ano = Ano";
            strSql += " AND Terceiro = @Terceiro";
            strSql += " AND Utilizador = @Utilizador";
            strSql += " AND SelecFecha = 1";
            // Ascending order on the same keys puts the absorbing line last. By the time it is
            // reached, every other line has been recomputed and added to the running sums.
            strSql += " ORDER BY (ValorIliq - TotalDesconto), NumRegisto ASC";


            mycmd = new SqlCommand();
            mycmd.Connection = connREAD;
            mycmd.CommandText = strSql;
            mycmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            mycmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            mycmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 3).Value = strUtilizador;

            // The whole set is loaded before any update, so the order rests on the values stored
            // before this call.
            myRS = new DataTable();
            sSQL = new SqlDataAdapter(mycmd);
            sSQL.Fill(myRS);

            // For each line: recompute it, perhaps absorb the remainder, write it, and for a
            // target total add it to the VAT summary.
            foreach (DataRow row in myRS.Rows)
            {
                curVal_ValorIliq = 0;
                curVal_ValDesconto1 = 0;
                curVal_ValDesconto2 = 0;
                curVal_ValDesconto3 = 0;
                curVal_TotalDesconto = 0;
                curVal_ValorIVA = 0;
                curVal_ValorIRS = 0;
                decimal curOutrosImpostosDesconto = 0;
                decimal curOutrosImpostosIVA = 0;
                decimal curOutrosImpostosSemIVA = 0;
                curLinha_Valor = 0;
                curLinha_Desc = 0;

                // Recomputes the line from quantity, prices, line discounts and the general
                // percentage in curVal_DescontoPerGeral. The new net, discounts, VAT and general
                // discount amount come back in the ref values.
                Calcula_LinhaProduto(connREAD,
                               row["CliFor"].ToString(),
                               strTerceiro,
                               MainMod.drdecimal(row["QuantNormal"]),
                               MainMod.drdecimal(row["Preco"]),
                               MainMod.drdecimal(row["PrecoAplicado"]),
                               MainMod.drdecimal(row["DescontoPer1"]),
                               MainMod.drdecimal(row["DescontoPer2"]),
                               MainMod.drdecimal(row["DescontoPer3"]),
                               row["IvaTabela"].ToString(),
                               ref curLinha_Valor,
                               ref curLinha_Desc,
                               ref curVal_ValorIliq,
                               ref curVal_ValDesconto1,
                               ref curVal_ValDesconto2,
                               ref curVal_ValDesconto3,
                               ref curVal_TotalDesconto,
                               ref curVal_ValorIVA,
                               ref curVal_DescontoPerGeral,
                               ref curVal_ValDescontoGeral);

                // Example: a request of 10.00 over three lines that each receive 3.33 leaves 0.01
                // when the last line is reached.
                curValorPorEstadeDesconto = curValorPorEstadeDesconto - curVal_ValDescontoGeral;
                curDescTotDocAlterar = curDescTotDocAlterar + curVal_ValDescontoGeral;

                if (curDescVal > 0)
                {

                    // Only the absorbing line takes the remainder, and only for amount or target
                    // requests. The remainder must be within 0.1 either way, and the discount must
                    // stay within the line's stored ValorIliq.
                    if (MainMod.drint(row["NumRegisto"]) == lngNumRegistoAlterar)
                    {
                        if (curValorPorEstadeDesconto != 0)
                        {
                            if (Math.Abs(curValorPorEstadeDesconto) <= 0.1M)
                            {
                                if (curVal_TotalDesconto + curValorPorEstadeDesconto <= MainMod.drdecimal(row["ValorIliq"]))
                                {
                                    // The remainder goes into both the total discount and the
                                    // general discount so the two stay consistent; in the example
                                    // the last line's 3.33 becomes 3.34.
                                    curVal_TotalDesconto = curVal_TotalDesconto + curValorPorEstadeDesconto;
                                    curVal_ValDescontoGeral = curVal_ValDescontoGeral + curValorPorEstadeDesconto;

                                    curVal_TotalDesconto = Arredonda_Valores(connREAD,
                                            row["CliFor"].ToString(), strTerceiro,
                                            curVal_TotalDesconto, TipoArredondamento.ValorProdutos_Desconto);

                                    curVal_ValDescontoGeral = Arredonda_Valores(connREAD,
                                            row["CliFor"].ToString(), strTerceiro,
                                            curVal_ValDescontoGeral, TipoArredondamento.ValorProdutos_Desconto);

                                    if (curDescTOTDOC > 0)
                                    {
                                        // For a target total, curDescVal becomes the sum actually
                                        // applied including the remainder. The absorbing line is
                                        // the last share already counted in curDescTotDocAlterar.
                                        curDescVal = curDescTotDocAlterar + curValorPorEstadeDesconto;
                                    }
                                }
                            }
                        }
                    }
                }

                // Writes the recomputed values in the caller's transaction. The IRS columns change
                // only for lines with a nonzero TaxaIRS.
                strSql = "UPDATE MovProduto SET ";
                strSql = strSql + "ValorIliq = @ValorIliq, ";
                strSql = strSql + "ValDesconto1 = @ValDesconto1, ";
                strSql = strSql + "ValDesconto2 = @ValDesconto2, ";
                strSql = strSql + "ValDesconto3 = @ValDesconto3, ";
                strSql = strSql + "TotalDesconto = @TotalDesconto, ";
                strSql = strSql + "ValorIva = @ValorIva, ";
                strSql = strSql + "DescontoPerGeral = @DescontoPerGeral, ";
                strSql = strSql + "ValDescontoGeral = @ValDescontoGeral";
                if (MainMod.drdecimal(row["TaxaIRS"]) != 0)
                {
                    strSql = strSql + ", IncidIRS = @IncidIRS ";
                    strSql = strSql + ", ValorIRS = @ValorIRS ";
                }
                strSql = strSql + " WHERE ";
                strSql = strSql + " NumRegisto = @NumRegisto";

                mycmd = new SqlCommand();
                mycmd.Connection = connSAVE;
                mycmd.Transaction = trans;
                mycmd.CommandText = strSql;
                mycmd.Parameters.Add("@ValorIliq", SqlDbType.Decimal).Value = curVal_ValorIliq;
                mycmd.Parameters.Add("@ValDesconto1", SqlDbType.Decimal).Value = curVal_ValDesconto1;
                mycmd.Parameters.Add("@ValDesconto2", SqlDbType.Decimal).Value = curVal_ValDesconto2;
                mycmd.Parameters.Add("@ValDesconto3", SqlDbType.Decimal).Value = curVal_ValDesconto3;
                mycmd.Parameters.Add("@TotalDesconto", SqlDbType.Decimal).Value = curVal_TotalDesconto;
                mycmd.Parameters.Add("@ValorIva", SqlDbType.Decimal).Value = curVal_ValorIVA;
                mycmd.Parameters.Add("@DescontoPerGeral", SqlDbType.Decimal).Value = curVal_DescontoPerGeral;
                mycmd.Parameters.Add("@ValDescontoGeral", SqlDbType.Decimal).Value = curVal_ValDescontoGeral;

                if (MainMod.drdecimal(row["TaxaIRS"]) != 0)
                {
                    // IRS is the rate applied to the net after discount, e.g. (100 - 10) at 25%
                    // gives 22.50, rounded by the line VAT rule. The unrounded net goes to
                    // IncidIRS.
                    curVal_ValorIRS = Arredonda_Valores(connREAD, row["CliFor"].ToString(), strTerceiro, (curVal_ValorIliq - curVal_TotalDesconto) * MainMod.drdecimal(row["TaxaIRS"]) / 100, TipoArredondamento.ValorProdutos_IVA);
                    mycmd.Parameters.Add("@IncidIRS", SqlDbType.Decimal).Value = (curVal_ValorIliq - curVal_TotalDesconto);
                    mycmd.Parameters.Add("@ValorIRS", SqlDbType.Decimal).Value = curVal_ValorIRS;
                }

                mycmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = Convert.ToInt64(row["NumRegisto"]);
                mycmd.ExecuteNonQuery();
                // blnRet becomes true with the first line written.
                RET.blnRet = true;

                // For a target total, the new document total is rebuilt line by line so it can be
                // compared with the target.
                if (curDescTOTDOC > 0)
                {
                    // Extra taxes for the line are read only when the document has any; otherwise
                    // the three amounts stay zero.
                    if (blnTemOutrosImpostos)
                    {
                        curOutrosImpostosDesconto = Get_Imposto_ImpostosMovProduto(connREAD,
                            row["Codigo"].ToString(), row["Identifica"].ToString(), row["CliFor"].ToString(),
                            strTerceiro, strTipo, "",
                            row["Ano"].ToString(), true, "", false);

                        curOutrosImpostosIVA = Get_IVA_ImpostosMovProduto(connREAD,
                                    row["Codigo"].ToString(), row["Identifica"].ToString(), row["CliFor"].ToString(),
                                    strTerceiro, strTipo, "",
                                    row["Ano"].ToString(), false);
                        curOutrosImpostosSemIVA = Get_Imposto_ImpostosMovProduto(connREAD,
                            row["Codigo"].ToString(), row["Identifica"].ToString(), row["CliFor"].ToString(),
                            strTerceiro, strTipo, "",
                            row["Ano"].ToString(), false, "", false);
                    }

                    // Adds the line to the bucket of its VAT table: the first bucket holding the
                    // same table, or else the first empty one. A seventh distinct table finds no
                    // bucket, and its line stays out of the totals.
                    Lin = 1;
                    for (; Lin <= 6; Lin++)
                    {
                        if ((strTabIvaUsado[Lin] == "" || row["IvaTabela"].ToString() == strTabIvaUsado[Lin]))
                        {
                            strTabIvaUsado[Lin] = row["IvaTabela"].ToString();
                            curTabIvaTaxa[Lin] = MainMod.drdecimal(row["IvaTaxa"]);

                            curTabIvaIncid[Lin] = curTabIvaIncid[Lin] + MainMod.drdecimal(curVal_ValorIliq) + curOutrosImpostosDesconto;
                            curTabIvaIncidQtd[Lin] = curTabIvaIncidQtd[Lin] + MainMod.drdecimal(curVal_TotalDesconto);
                            curTabIvaImposto[Lin] = curTabIvaImposto[Lin] + MainMod.drdecimal(curVal_ValorIVA) + curOutrosImpostosIVA;
                            break;
                        }
                    }

                    // Taxes not subject to VAT and IRS are kept apart from the buckets because
                    // they are added to and subtracted from the total outside the VAT summary.
                    curVal_SomaImpostosSemIVA = curVal_SomaImpostosSemIVA + curOutrosImpostosSemIVA;
                    curVal_SomaValorIRS = curVal_SomaValorIRS + curVal_ValorIRS;

                    // At the absorbing line, which is the last one, every line is already in the
                    // buckets, so the document total can be built.
                    if (MainMod.drint(row["NumRegisto"]) == lngNumRegistoAlterar)
                    {
                        Lin = 1;
                        for (; Lin <= 6; Lin++)
                        {
                            if (strTabIvaUsado[Lin].Trim() != "")
                            {
                                // Calcula_ResumoIVA receives the bucket by reference and may
                                // adjust its incidence, discount and tax before they are summed.
                                Calcula_ResumoIVA(connREAD, row["CliFor"].ToString(), strTerceiro, strTabIvaUsado[Lin],
                                            ref curTabIvaIncid[Lin],
                                            ref curTabIvaIncidQtd[Lin],
                                            ref curTabIvaImposto[Lin]);

                                curVal_TotalIliquido = curVal_TotalIliquido + curTabIvaIncid[Lin];
                                curVal_TotalDescontoDoc = curVal_TotalDescontoDoc + curTabIvaIncidQtd[Lin];
                                curVal_TotalIva = curVal_TotalIva + curTabIvaImposto[Lin];
                            }
                        }

                        curVal_TotalIliquido = Arredonda_Valores(connREAD, row["CliFor"].ToString(), strTerceiro, curVal_TotalIliquido, TipoArredondamento.Total_Iliquido);
                        curVal_TotalDescontoDoc = Arredonda_Valores(connREAD, row["CliFor"].ToString(), strTerceiro, curVal_TotalDescontoDoc, TipoArredondamento.Total_Desconto);
                        curVal_TotalIva = Arredonda_Valores(connREAD, row["CliFor"].ToString(), strTerceiro, curVal_TotalIva, TipoArredondamento.Total_IVA);
                        // Total = net - discount + VAT + taxes not subject to VAT - IRS, with each
                        // part and the result rounded by the document-total rules.
                        curVal_TotalTotal = curVal_TotalIliquido - curVal_TotalDescontoDoc + curVal_TotalIva;
                        curVal_TotalTotal = curVal_TotalTotal + curVal_SomaImpostosSemIVA;
                        curVal_TotalTotal = curVal_TotalTotal - curVal_SomaValorIRS;
                        curVal_TotalTotal = Arredonda_Valores(connREAD, row["CliFor"].ToString(), strTerceiro, curVal_TotalTotal, TipoArredondamento.Total_Total);

                        if (curVal_TotalTotal != curDescTOTDOC)
                        {
                            // A gap of up to 0.1 from the target is pushed into the absorbing
                            // line's discount; e.g. 110.71 against 110.70 adds 0.01. Larger gaps
                            // are left as they are. The guard keeps the document discount below
                            // the net total.
                            if (Math.Abs(curVal_TotalTotal - curDescTOTDOC) <= 0.1M)
                            {
                                //Correcção de diferenças de arredondamento

                                if (MainMod.drdecimal(curVal_TotalDescontoDoc) + (curVal_TotalTotal - curDescTOTDOC) < MainMod.drdecimal(curVal_TotalIliquido))
                                {

                                    // Increments the stored columns in place rather than writing
                                    // computed values. The VAT and IRS of that line are not
                                    // recomputed here.
                                    strSql = "UPDATE MovProduto SET ";
                                    strSql = strSql + "TotalDesconto = TotalDesconto + @TotalDesconto, ";
                                    strSql = strSql + "ValDescontoGeral = ValDescontoGeral + @ValDescontoGeral ";
                                    strSql = strSql + "WHERE NumRegisto = @NumRegisto";

                                    mycmd = new SqlCommand();
                                    mycmd.Connection = connSAVE;
                                    mycmd.Transaction = trans;
                                    mycmd.CommandText = strSql;
                                    mycmd.Parameters.Add("@TotalDesconto", SqlDbType.Decimal).Value = (curVal_TotalTotal - curDescTOTDOC);
                                    mycmd.Parameters.Add("@ValDescontoGeral", SqlDbType.Decimal).Value = (curVal_TotalTotal - curDescTOTDOC);
                                    mycmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = MainMod.drlong(row["NumRegisto"]);
                                    mycmd.ExecuteNonQuery();
                                    

                                    // curDescVal rises by the same gap, so the caller gets the
                                    // amount actually given.
                                    curDescVal = curDescVal + (curVal_TotalTotal - curDescTOTDOC);
                                }

                            }

                        }

                    }

                }


            }
            myRS.Dispose();
            // For a pure percentage request, the amount returned is the sum of the line discounts.
            if (curDescPer > 0 && curDescVal == 0)
            {
                curDescVal = curDescTotDocAlterar;
            }
            // The percentage returned is the one used for the lines.
            curDescPer = curVal_DescontoPerGeral;

            return RET;
        }

        /// <summary>
        /// Builds the current totals of the open document: net, line discounts, VAT, IRS, taxes not
        /// subject to VAT and the total. The ref outputs are written only when at least one line is
        /// found; otherwise they keep the caller's values. blnForcaIvaNaoINC is forwarded to
        /// Calcula_LinhaProduto.
        /// </summary>
        private void CalculaValoresParaDescGeral(SqlConnection connREAD, string strTipo, string strNumero, string strAno,
                                               string strTerceiro, string strUtilizador,
                                                ref decimal curOrigem_Valor,
                                                ref decimal curOrigem_Desc,
                                                ref decimal curOrigem_IVA,
                                                ref decimal curOrigem_IRS, ref decimal curOrigem_ImpNSujIVA,
                                                ref decimal curOrigem_TotalDoc, bool blnForcaIvaNaoINC)
        {
            string curOrigem_CliFor = "";
            int intClienteFormulaIVA = 0;

            string[] strTabIvaUsado = new string[7] { "", "", "", "", "", "", "" };
            decimal[] curTabIvaTaxa = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaIncid = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaIncidQtd = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };
            decimal[] curTabIvaImposto = new decimal[7] { 0, 0, 0, 0, 0, 0, 0 };

            int Lin;

            decimal curVal_ValorIliq = 0;
            decimal curVal_ValDesconto1 = 0;
            decimal curVal_ValDesconto2 = 0;
            decimal curVal_ValDesconto3 = 0;
            decimal curVal_TotalDesconto = 0;
            decimal curVal_ValorIVA = 0;
            decimal curVal_DescontoPerGeral = 0;
            decimal curVal_ValDescontoGeral = 0;
            decimal curVal_TotalDoc = 0;
            decimal curVal_IncidIRS = 0;
            decimal curVal_SomaValorIRS = 0;
            decimal curVal_ImpostoNSujeitoIVA = 0;
            decimal curVal_SomaValor = 0;
            decimal curVal_SomaDesconto = 0;
            decimal curVal_SomaIVA = 0;
            decimal curLinha_Valor;
            decimal curLinha_Desc;

            string strSql;
            SqlCommand mycmd;
            SqlCommand mycmdFormula;
            DataTable myRS;
            SqlDataAdapter sSQL;

            // Each line comes with three sums over its ImpostosMovProduto rows matched by Tipo,
            // Numero, Ano and Identifica: taxes with a VAT table, VAT on all of its taxes, and
            // taxes without a VAT table.
            strSql = "SELECT MovProduto.NumRegisto, MovProduto.QuantNormal, MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.DescontoPer1, DescontoPer2, DescontoPer3 ";
            strSql += ",TabIva.Incluido";
            strSql += ",MovProduto.IncidIRS, MovProduto.TaxaIRS, MovProduto.Codigo, MovProduto.Identifica, MovProduto.CliFor";
            strSql += ",OutrosImpostos_ComIVA=ISNULL((SELECT SUM(Imposto) FROM ImpostosMovProduto WITH (NOLOCK) ";
            strSql += " WHERE ImpostosMovProduto.Tipo = MovProduto.Tipo AND ImpostosMovProduto.Numero = MovProduto.Numero AND ImpostosMovProduto.Ano = MovProduto.Ano AND ImpostosMovProduto.Identifica = MovProduto.Identifica AND ImpostosMovProduto.TabIva <> ''), 0)";
            strSql += ",OutrosImpostos_ValorIVA=ISNULL((SELECT SUM(ValorIva) FROM ImpostosMovProduto WITH (NOLOCK) ";
            strSql += " WHERE ImpostosMovProduto.Tipo = MovProduto.Tipo AND ImpostosMovProduto.Numero = MovProduto.Numero AND ImpostosMovProduto.Ano = MovProduto.Ano AND ImpostosMovProduto.Identifica = MovProduto.Identifica), 0)";
            strSql += ",OutrosImpostos_SemIVA=ISNULL((SELECT SUM(Imposto) FROM ImpostosMovProduto WITH (NOLOCK) ";
            strSql += " WHERE ImpostosMovProduto.Tipo = MovProduto.Tipo AND ImpostosMovProduto.Numero = MovProduto.Numero AND ImpostosMovProduto.Ano = MovProduto.Ano AND ImpostosMovProduto.Identifica = MovProduto.Identifica AND ImpostosMovProduto.TabIva = ''), 0)";
            strSql += Environment.NewLine;
            strSql += "FROM MovProduto WITH (NOLOCK) ";
            // The inner join drops lines whose IvaTabela has no TabIva row.
            strSql += "INNER JOIN TabIva WITH (NOLOCK) ON TabIva.Codigo = MovProduto.IvaTabela ";
            strSql += "WHERE MovProduto.Tipo = @Tipo ";
            strSql += "AND MovProduto.Numero = '' ";
            strSql += "AND MovProduto.Ano = MovProduto.Ano ";
            strSql += "AND MovProduto.Terceiro = @Terceiro ";
            strSql += "AND MovProduto.Utilizador = @Utilizador ";
            strSql += "AND MovProduto.SelecFecha = '1' ";

            mycmd = new SqlCommand();
            mycmd.Connection = connREAD;
            mycmd.CommandText = strSql;
            mycmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            mycmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            mycmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 3).Value = strUtilizador;

            myRS = new DataTable();
            sSQL = new SqlDataAdapter(mycmd);
            sSQL.Fill(myRS);

            if (myRS.Rows.Count > 0)
            {
                // The side of the first line decides whether FormulaIVA is read from Clientes (for
                // "C") or from Fornece, keyed by strTerceiro.
                curOrigem_CliFor = myRS.Rows[0]["CliFor"].ToString();
                if (curOrigem_CliFor.Equals("C"))
                {
                    strSql = " Select FormulaIVA from Clientes With (NoLock) Where Codigo=@Codigo";
                }
                else
                {
                    strSql = " Select FormulaIVA from Fornece With (NoLock) Where Codigo=@Codigo";
                }
                mycmdFormula = new SqlCommand();
                mycmdFormula.Connection = connREAD;
                mycmdFormula.CommandText = strSql;
                mycmdFormula.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = strTerceiro;
                // When no record exists, ExecuteScalar returns null, which is turned into
                // DBNull.Value before MainMod.drint.
                intClienteFormulaIVA = MainMod.drint(mycmdFormula.ExecuteScalar() ?? DBNull.Value);
                mycmdFormula.Dispose();

                foreach (DataRow row in myRS.Rows)
                {
                    curLinha_Valor = 0;
                    curLinha_Desc = 0;
                    // Both are reset before each call, so no general discount value from the
                    // previous line is passed into the next.
                    curVal_DescontoPerGeral = 0;
                    curVal_ValDescontoGeral = 0;

                    Calcula_LinhaProduto(connREAD,
                                    curOrigem_CliFor,
                                    strTerceiro,
                                    MainMod.drdecimal(row["QuantNormal"]),
                                    MainMod.drdecimal(row["Preco"]),
                                    MainMod.drdecimal(row["PrecoAplicado"]),
                                    MainMod.drdecimal(row["DescontoPer1"]),
                                    MainMod.drdecimal(row["DescontoPer2"]),
                                    MainMod.drdecimal(row["DescontoPer3"]),
                                    row["IvaTabela"].ToString(),
                                    ref curLinha_Valor,
                                    ref curLinha_Desc,
                                    ref curVal_ValorIliq,
                                    ref curVal_ValDesconto1,
                                    ref curVal_ValDesconto2,
                                    ref curVal_ValDesconto3,
                                    ref curVal_TotalDesconto,
                                    ref curVal_ValorIVA,
                                    ref curVal_DescontoPerGeral,
                                    ref curVal_ValDescontoGeral,
                                    blnForcaIvaNaoINC);
                    curVal_IncidIRS = 0;
                    if (MainMod.drdecimal(row["TaxaIRS"]) != 0)
                    {
                        // Here curVal_IncidIRS holds the IRS amount, not its base: the net after
                        // discount times the rate, rounded by the line VAT rule, then summed.
                        curVal_IncidIRS = (curVal_ValorIliq - curVal_TotalDesconto) * (MainMod.drdecimal(row["TaxaIRS"]) / 100);
                        curVal_IncidIRS = Arredonda_Valores(connREAD, curOrigem_CliFor, strTerceiro, curVal_IncidIRS, TipoArredondamento.ValorProdutos_IVA);
                        curVal_SomaValorIRS += curVal_IncidIRS;
                    }

                    // Taxes not subject to VAT are kept out of the buckets and added to the total
                    // at the end.
                    curVal_ImpostoNSujeitoIVA += MainMod.drdecimal(row["OutrosImpostos_SemIVA"]);
                    // Same bucket rule as in DescontoGeralDocAberto: same table or first empty
                    // bucket, six at most. A bucket's rate is the one from the last line added to
                    // it.
                    Lin = 1;
                    for (; Lin <= 6; Lin++)
                    {
                        if ((strTabIvaUsado[Lin] == row["IvaTabela"].ToString() || strTabIvaUsado[Lin] == ""))
                        {
                            strTabIvaUsado[Lin] = row["IvaTabela"].ToString();
                            curTabIvaTaxa[Lin] = MainMod.drdecimal(row["IvaTaxa"]);
                            curTabIvaIncid[Lin] = curTabIvaIncid[Lin] + curVal_ValorIliq + MainMod.drdecimal(row["OutrosImpostos_ComIVA"]);
                            curTabIvaIncidQtd[Lin] = curTabIvaIncidQtd[Lin] + curVal_TotalDesconto;
                            curTabIvaImposto[Lin] = curTabIvaImposto[Lin] + curVal_ValorIVA + MainMod.drdecimal(row["OutrosImpostos_ValorIVA"]);
                            break;
                        }
                    }
                 

                }              

                // Each used bucket is rounded as a whole, not line by line.
                Lin = 1;
                for (; Lin <= 6; Lin++)
                {
                    if (String.IsNullOrWhiteSpace(strTabIvaUsado[Lin]) == false)
                    {
                        curTabIvaIncid[Lin] = Arredonda_Valores(connREAD, curOrigem_CliFor, strTerceiro, curTabIvaIncid[Lin], TipoArredondamento.Valor_Iliquido);
                        curTabIvaIncidQtd[Lin] = Arredonda_Valores(connREAD, curOrigem_CliFor, strTerceiro, curTabIvaIncidQtd[Lin], TipoArredondamento.Valor_Desconto);
                        curTabIvaImposto[Lin] = Arredonda_Valores(connREAD, curOrigem_CliFor, strTerceiro, curTabIvaImposto[Lin], TipoArredondamento.Valor_IVA);
                        // With FormulaIVA 1, the bucket VAT is recomputed from its net in place of
                        // the summed line VAT; e.g. incidence 100 and discount 10 at 23% give
                        // 20.70.
                        if (intClienteFormulaIVA == 1)
                        {
                            curTabIvaImposto[Lin] = (curTabIvaIncid[Lin] - curTabIvaIncidQtd[Lin]) * (curTabIvaTaxa[Lin] / 100);
                            curTabIvaImposto[Lin] = Arredonda_Valores(connREAD, curOrigem_CliFor, strTerceiro, curTabIvaImposto[Lin], TipoArredondamento.Valor_IVA);
                        }

                        curVal_SomaValor = curVal_SomaValor + curTabIvaIncid[Lin];
                        curVal_SomaDesconto = curVal_SomaDesconto + curTabIvaIncidQtd[Lin];
                        curVal_SomaIVA = curVal_SomaIVA + curTabIvaImposto[Lin];
                    }
                }

                // Example: 100 - 10 + 20.70 - 0 + 0 = 110.70.
                curVal_TotalDoc = curVal_SomaValor - curVal_SomaDesconto + curVal_SomaIVA - curVal_SomaValorIRS + curVal_ImpostoNSujeitoIVA;

                // These outputs are what DescontoGeralDocAberto uses to turn a target total into
                // an amount and to check amounts against the net.
                curOrigem_Valor = curVal_SomaValor;
                curOrigem_Desc = curVal_SomaDesconto;
                curOrigem_IVA = curVal_SomaIVA;
                curOrigem_IRS = curVal_SomaValorIRS;
                curOrigem_ImpNSujIVA = curVal_ImpostoNSujeitoIVA;
                curOrigem_TotalDoc = curVal_TotalDoc;
            }
            mycmd.Dispose();
            sSQL.Dispose();
            myRS.Dispose();
        }

        #endregion Desconto Geral
    }
}
