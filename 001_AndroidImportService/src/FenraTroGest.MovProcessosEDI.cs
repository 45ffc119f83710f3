/*
 * Writes sales-document records to SQL Server through ADO.NET commands. LancaMovProcessos checks
 * that the document's type, number and year are not yet used and that CheckNumeroSeq accepts them,
 * then inserts one MovProcessos header row with totals, six VAT-band slots, hash fields and status
 * fields. CalculaImposto_MovProcessos reads a client's tax-code list and rounding settings,
 * matches those codes against ProdutosImpostos for one product, computes each tax from the
 * document's MovProcessosLinhas values and inserts MovProcessosImpostos rows. The EDI methods
 * check a client and a product against EDI tables before inserting an EDI_MovProduto line, and
 * compute the next open order number as the current maximum plus one. Lookups run on read
 * connections with nolock hints, while inserts go through the command, connection and transaction
 * the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Computes and stores extra taxes for one product of a document. It loads the client's
        /// settings, builds an OR filter from the client's tax codes and loads the matching tax
        /// definitions for strProduto. For each definition it reads the document's line values and
        /// inserts a MovProcessosImpostos row when a base or tax results. Reads run on a private
        /// command bound to connRead, and inserts run on cmdSQL, so the caller's connection and
        /// transaction apply only to the writes. If the client has no tax codes, the method returns
        /// after building the filter and issues no further queries.
        /// </summary>
        public void CalculaImposto_MovProcessos(SqlConnection connRead, SqlCommand cmdSQL, string strTerceiro, string strTipo, string strNumero, string strAno, string strProduto, string strIdentifica_MovProcessos)
        {
            // A separate read command lets its parameters be cleared and rebound for every lookup
            // without touching the caller's cmdSQL, which only holds the insert.
            SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            cmd.Connection = connRead;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes  with(nolock) Where Codigo=@Codigo";
            // These defaults stay in place when no client row matches. The empty tax list then
            // leaves the filter empty, and the method does nothing more.
            string strIdentificaImp = "";
            int intArredIva = 0;
            int intDecIvaLin = 0;
            SqlDataReader rsTabBS;
            try
            {
                rsTabBS = cmd.ExecuteReader();
                if (rsTabBS.Read())
                {
                    strIdentificaImp = rsTabBS["Impostos"].ToString();
                    // ArreIvaLin and DecIvaLin become the rounding mode and decimal count passed
                    // to MainMod.ArredondaVal for every stored amount below.
                    intArredIva = MainMod.drint(rsTabBS["ArreIvaLin"]);
                    intDecIvaLin = MainMod.drint(rsTabBS["DecIvaLin"]);
                }
                rsTabBS.Close();
                rsTabBS.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
            // The client's decimal count is capped at gintCasaDec, and 2 is used when that cap is
            // 0 or negative. Examples: client 4 and gintCasaDec 2 gives 2; client 3 and
            // gintCasaDec 0 gives 2; client 1 and gintCasaDec 2 stays 1, because the cap only
            // lowers the value.
            if (gintCasaDec < intDecIvaLin)
            {
                intDecIvaLin = gintCasaDec;
                if (!(intDecIvaLin > 0))
                    intDecIvaLin = 2;
            }
            StringBuilder strSQL = new StringBuilder();
            List<string> lstImpostos = new List<string>();
            // Impostos holds codes separated by "§". Empty entries are dropped here, and entries
            // that are only blanks are skipped in the loop. Example: "A§§B" yields A and B, and
            // the filter becomes " and (Codigo=@Imposto0 or Codigo=@Imposto1 )".
            string[] strVazios = strIdentificaImp.Split(new string[] { "§" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string strCodigoImposto in strVazios)
            {
                if (strCodigoImposto.Trim().Length > 0)
                {
                    // The first code opens the parenthesis with "and" and later codes add "or".
                    // The parameter index comes from lstImpostos.Count before the Add, so each
                    // @ImpostoN name matches list position N when the values are bound in the loop
                    // below.
                    if (strSQL.Length == 0)
                    {
                        strSQL.AppendFormat(" and (Codigo=@Imposto{0}", lstImpostos.Count);
                    }
                    else
                    {
                        strSQL.AppendFormat(" or Codigo=@Imposto{0}", lstImpostos.Count);
                    }
                    lstImpostos.Add(strCodigoImposto);
                }
            }
            // The closing parenthesis is appended only when the first code opened one, which keeps
            // the SQL balanced.
            if (strSQL.Length > 0)
            {
                strSQL.Append(" )");
            }

            StringBuilder strWhere;
            System.Data.DataTable dtRead;
            System.Data.DataTable dtImpos;

            if (strSQL.Length > 0)
            {
                strWhere = new StringBuilder();
                strWhere.Append(" Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano ");
                strWhere.Append(" and Identifica=@Identifica ");

                dtRead = new System.Data.DataTable();
                dtImpos = new System.Data.DataTable();
                cmd.Parameters.Clear();
                // The filter text is spliced into the SQL, but it only contains generated
                // parameter names, and the code values are bound separately. Definitions whose
                // ValorUnitario plus the three factors sum to zero or less are never loaded, so
                // they produce no tax row.
                cmd.CommandText = string.Format("Select * from ProdutosImpostos With (NoLock) where Produto=@Produto {0} and (ValorUnitario+Factor1+Factor2+Factor3)>0", strSQL.ToString());
                cmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar).Value = strProduto ?? "";
                for (int intImposto = 0; intImposto < lstImpostos.Count; intImposto++)
                {
                    cmd.Parameters.Add("@Imposto" + intImposto, System.Data.SqlDbType.VarChar).Value = lstImpostos[intImposto];
                }
                System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                da.Fill(dtRead);
                // Each matching definition is one tax. The loop reuses cmd, so the product and
                // tax-code parameters are cleared and replaced by the document keys on each pass.
                foreach (System.Data.DataRow dr in dtRead.Rows)
                {
                    cmd.Parameters.Clear();
                    // The line query is the same for every definition. It selects the document's
                    // MovProcessosLinhas values by Tipo, Numero, Ano and Identifica, with null
                    // keys sent as empty strings.
                    cmd.CommandText = string.Format("Select Quantidade,Preco,ValorIliquido,ValorDesconto,TabIva,TaxaIva from MovProcessosLinhas With (NoLock) {0} ", strWhere.ToString());
                    cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar).Value = strTipo ?? "";
                    cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar).Value = strNumero ?? "";
                    cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar).Value = strAno ?? "";
                    cmd.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar).Value = strIdentifica_MovProcessos ?? "";
                    da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    da.Fill(dtImpos);

                    if (dtImpos.Rows.Count > 0)
                    {
                        // Only the first line row is used as the base for this tax.
                        System.Data.DataRow drMovLin = dtImpos.Rows[0];
                        decimal curIliquido = 0;
                        decimal curImposto = 0;
                        decimal curIva = 0;
                        decimal factor1 = 0;
                        decimal factor2 = 0;
                        decimal factor3 = 0;
                        // The line price is kept for the zero-price rule that decides whether a
                        // row is written.
                        decimal prcUnd = MainMod.drdecimal(drMovLin["Preco"]);
                        decimal curUltValorComIVA = 0;
                        // The per-unit value including VAT is scaled by quantity and rounded with
                        // the client's settings. Example: 1.20 × 5 = 6.00.
                        if (MainMod.drdecimal(dr["UltValorComIVA"]) > 0)
                        {
                            curUltValorComIVA = MainMod.drdecimal(drMovLin["Quantidade"]) * MainMod.drdecimal(dr["UltValorComIVA"]);
                            curUltValorComIVA = MainMod.ArredondaVal(curUltValorComIVA, intDecIvaLin, intArredIva);
                        }
                        // A positive fixed unit value takes precedence over the factors: the tax
                        // is ValorUnitario × Quantidade, for example 0.50 × 10 = 5.00. The base
                        // curIliquido stays 0 in this mode.
                        if (MainMod.drdecimal(dr["ValorUnitario"]) > 0)
                        {
                            curImposto += MainMod.drdecimal(dr["ValorUnitario"]) * MainMod.drdecimal(drMovLin["Quantidade"]);
                        }
                        else
                        {
                            // In percentage mode the base starts at ValorIliquido when
                            // Incid_Iliquido is 1, and ValorDesconto is subtracted when
                            // Incid_Desconto is 1. Each positive factor replaces the previous
                            // result, so Factor3 outranks Factor2 and Factor2 outranks Factor1.
                            // Example: 100 − 10 = 90 with Factor1 23 gives 20.70. With only
                            // Incid_Desconto set, the base is minus the discount.
                            if ((MainMod.drint(dr["Incid_Iliquido"]) == 1) || (MainMod.drint(dr["Incid_Desconto"]) == 1))
                            {
                                if (MainMod.drint(dr["Incid_Iliquido"]) == 1)
                                    curIliquido = MainMod.drdecimal(drMovLin["ValorIliquido"]);
                                if (MainMod.drint(dr["Incid_Desconto"]) == 1)
                                    curIliquido -= MainMod.drdecimal(drMovLin["ValorDesconto"]);
                                if (MainMod.drdecimal(dr["Factor1"]) > 0)
                                    curImposto = curIliquido * (MainMod.drdecimal(dr["Factor1"]) / 100);
                                if (MainMod.drdecimal(dr["Factor2"]) > 0)
                                    curImposto = curIliquido * (MainMod.drdecimal(dr["Factor2"]) / 100);
                                if (MainMod.drdecimal(dr["Factor3"]) > 0)
                                    curImposto = curIliquido * (MainMod.drdecimal(dr["Factor3"]) / 100);
                            }
                            // In quantity mode, where neither incidence flag is 1, a zero factor
                            // counts as 1 and the tax is Quantidade times the three factors.
                            // Example: Quantidade 10 with factors 2, 0 and 3 gives 10 × 2 × 1 × 3
                            // = 60. If all three factors are zero, the tax stays 0.
                            if ((MainMod.drint(dr["Incid_Iliquido"]) == 0) && (MainMod.drint(dr["Incid_Desconto"]) == 0))
                            {
                                curImposto = 0;
                                if ((MainMod.drdecimal(dr["Factor1"]) > 0) || (MainMod.drdecimal(dr["Factor2"]) > 0) || (MainMod.drdecimal(dr["Factor3"]) > 0))
                                {
                                    factor1 = MainMod.drdecimal(dr["Factor1"]);
                                    factor2 = MainMod.drdecimal(dr["Factor2"]);
                                    factor3 = MainMod.drdecimal(dr["Factor3"]);
                                    if (factor1 == 0)
                                        factor1 = 1;
                                    if (factor2 == 0)
                                        factor2 = 1;
                                    if (factor3 == 0)
                                        factor3 = 1;
                                    curImposto = MainMod.drdecimal(drMovLin["Quantidade"]) * factor1;
                                    curImposto *= factor2;
                                    curImposto *= factor3;
                                }
                            }
                        }
                        // VAT on the tax applies only when the definition marks the result as
                        // subject to VAT and the tax is non-zero. The rate comes from the document
                        // line: 5.00 × 23 / 100 = 1.15. The VAT amount is rounded only when it is
                        // bound for the insert.
                        if ((MainMod.drint(dr["ValorResulSujeitoIVA"]) == 1) && (curImposto != 0))
                        {
                            curIva = curImposto * (MainMod.drdecimal(drMovLin["TaxaIva"]) / 100);
                        }
                        // This empty branch writes nothing when the definition disallows zero
                        // prices (CalculaPrecoZero 0) and the line price is 0. Every other
                        // combination goes on to the non-zero check.
                        if (MainMod.drint(dr["CalculaPrecoZero"]) == 0 && prcUnd == 0)
                        {
                        }
                        else
                        {
                            // A row is written only for a non-zero base or a non-zero tax. In
                            // fixed-value and quantity modes the base stays 0, so the tax alone
                            // decides.
                            if ((curIliquido != 0) || (curImposto != 0))
                            {
                                cmdSQL.Parameters.Clear();
                                // The insert runs on cmdSQL, which the caller supplies. It is
                                // cleared first so parameters left over from earlier uses cannot
                                // collide with these names.
                                cmdSQL.CommandText = "INSERT INTO MovProcessosImpostos (Tipo, Numero, Ano,Identifica, CodigoImposto, ValorUnitario, Imposto, UltValorComIVA, ValorIVA, TaxaIVA, TabIva, MotivoIseIva) VALUES (@Tipo, @Numero, @Ano,@Identifica, @CodigoImposto, @ValorUnitario, @Imposto, @UltValorComIVA, @ValorIVA, @TaxaIVA, @TabIva, @MotivoIseIva)";
                                cmdSQL.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 10).Value = strTipo;
                                cmdSQL.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 10).Value = strNumero;
                                cmdSQL.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = strAno;
                                cmdSQL.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 50).Value = strIdentifica_MovProcessos;
                                cmdSQL.Parameters.Add("@CodigoImposto", System.Data.SqlDbType.VarChar, 10).Value = dr["Codigo"].ToString();
                                cmdSQL.Parameters.Add("@ValorUnitario", System.Data.SqlDbType.Money).Value = MainMod.drdecimal(dr["ValorUnitario"]);
                                // The tax is rounded with the client's decimals and mode.
                                // UltValorComIVA was rounded when it was computed, and
                                // ValorUnitario is stored exactly as defined.
                                cmdSQL.Parameters.Add("@Imposto", System.Data.SqlDbType.Money).Value = MainMod.ArredondaVal(curImposto, intDecIvaLin, intArredIva);
                                cmdSQL.Parameters.Add("@UltValorComIVA", System.Data.SqlDbType.Money).Value = curUltValorComIVA;
                                // When VAT applies, its amount, rate and band code come from the
                                // document line and the exemption reason is empty. Otherwise the
                                // VAT fields are zero or empty, and the definition's MotivoIseIva
                                // is stored instead.
                                if (MainMod.drint(dr["ValorResulSujeitoIVA"]) == 1)
                                {
                                    cmdSQL.Parameters.Add("@ValorIVA", System.Data.SqlDbType.Money).Value = MainMod.ArredondaVal(curIva, intDecIvaLin, intArredIva);
                                    cmdSQL.Parameters.Add("@TaxaIVA", System.Data.SqlDbType.Money).Value = MainMod.drdecimal(drMovLin["TaxaIVA"]);
                                    cmdSQL.Parameters.Add("@TabIVA", System.Data.SqlDbType.VarChar, 2).Value = drMovLin["TabIVA"];
                                    cmdSQL.Parameters.Add("@MotivoIseIva", System.Data.SqlDbType.VarChar, 3).Value = "";
                                }
                                else
                                {
                                    cmdSQL.Parameters.Add("@ValorIVA", System.Data.SqlDbType.Money).Value = 0;
                                    cmdSQL.Parameters.Add("@TaxaIVA", System.Data.SqlDbType.Money).Value = 0;
                                    cmdSQL.Parameters.Add("@TabIVA", System.Data.SqlDbType.VarChar, 2).Value = "";
                                    cmdSQL.Parameters.Add("@MotivoIseIva", System.Data.SqlDbType.VarChar, 3).Value = dr["MotivoIseIva"];
                                }
                                cmdSQL.ExecuteNonQuery();
                            }
                        }
                    }
                }
                cmd.Dispose();
                dtRead.Dispose();
                dtImpos.Dispose();
            }
        }

        /// <summary>
        /// Inserts a document header into MovProcessos. The first four characters of strPData serve
        /// as Ano in the duplicate check, the sequence check, the insert and the post-insert step,
        /// so strPData needs at least four characters or Substring throws. Every amount, rate, band
        /// and exemption array must have at least six entries, because indexes 0 to 5 fill slots 1
        /// to 6. If the key already exists or CheckNumeroSeq returns false, an exception is thrown
        /// before anything is inserted.
        /// </summary>
        public void LancaMovProcessos(SqlConnection conn,
            SqlConnection connRead, SqlCommand cmd, SqlTransaction trans,
            string strTipo, string strNumero, string strPData, string strOrigemNumero,
            string strOrigemPData, string strOrigemAuto, string strEntidade,
            string strDescricao, string strMorada, string strLocalidade,
            string strCodPostal, string strPais, string strDeferencia, string strContribuinte,
            decimal curValor, decimal curIVA, decimal curDesconto, decimal curTotalDoc,
            decimal[] curValores, decimal[] curDescontos, decimal[] curValIva, decimal[] curTaxIva, string[] strTabIVA, string[] strTabIvaMotivoIse,
            string strObservaEXT, string strObserva, string strUtilizador, string strArmazem,
            decimal curIncidIRS, decimal curValorIRS, int intSujeitoPassivo, string strTipoRetencao,
            string strMotivoRetencao, int intAdjudicado, string strVendedor) 
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "Select NumRegisto from MovProcessos with(nolock) Where Tipo=@tipo and Numero=@numero and Ano=@ano";
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 10).Value = strTipo;
            cmd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 10).Value = strNumero;
            cmd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar).Value = strPData.Substring(0, 4);
            bool blnExiste = false;
            // The reader is closed before cmd is reused for the insert, because a command cannot
            // execute while its connection still has an open reader unless multiple active result
            // sets are enabled.
            System.Data.SqlClient.SqlDataReader oRstReg = cmd.ExecuteReader();
            blnExiste = oRstReg.Read();
            oRstReg.Close();
            oRstReg.Dispose();

            if (blnExiste)
            {
                throw new Exception(string.Format("Documento já existente!\r\nTipo; {0}\r\nNúmero: {1}\r\nAno: {2}", strTipo, strNumero, strPData.Substring(0, 4)));
            }
            // The same classification code goes to CheckNumeroSeq, into TipoMovClassifica and into
            // GetNumDocAT, which keeps the three consistent.
            string strTipoMovClassifica = "NE";
            Val_Msg_RET RetVali = CheckNumeroSeq(conn, trans, "M", strTipoMovClassifica, strTipo, strNumero, strPData.Substring(0, 4));
            if (!RetVali.blnRet)
            {
                throw new Exception(string.Format("Foi detetada uma anomalia na numeração do documento.!\r\nTipo; {0}\r\nNúmero: {1}\r\nAno: {2}", strTipo, strNumero, strPData.Substring(0, 4)));
            }
            cmd.Parameters.Clear();

            // The column list and the VALUES list are matched by position. A new column needs a
            // parameter placeholder at the same position below and a matching Parameters.Add.
            StringBuilder strMov = new StringBuilder();
            strMov.Append("INSERT INTO MovProcessos (");
            strMov.Append("Tipo, Numero, Ano, Data, OrigemData, OrigemNumero, CustomerID, Entidade, Descricao, Morada, Localidade, CodPostal, Pais, ");
            strMov.Append("Deferencia, Contribuinte, Valor, IVA, Desconto, IncidIRS, ValorIRS, TotalDoc, Valor1, Valor2, Valor3, Valor4, ");
            strMov.Append("Desconto1, Desconto2, Desconto3, Desconto4, ValIva1, ValIva2, ValIva3, ValIva4, TaxIva1, TaxIva2, TaxIva3, TaxIva4, ");
            strMov.Append("TabIva1, TabIva2, TabIva3, TabIva4, TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, ");
            strMov.Append("Observa, ObservaExt, Utilizador, DataSys, Armazem, Hash, HashControl, NotaCertificacao, VersaoApp, ");
            strMov.Append("Hash_Elsif, SujeitoPassivo, TipoRetencao, MotivoRetencao, CAEEmpresa, CtrlTFS, Estado, Estado_DataSys, Estado_Motivo, Estado_Utilizador,");
            strMov.Append("Vendedor, Adjudicado, OrigemAuto, TipoMovClassifica, QRCode, NumDocAT, ATCUD, Valor5, Valor6, Desconto5, Desconto6, ValIva5, ValIva6, TaxIva5, TaxIva6, TabIva5, TabIva6, ");
            strMov.Append("TabIva5MotivoIse, TabIva6MotivoIse)");

            strMov.Append("VALUES (");
            strMov.Append("@Tipo, @Numero, @Ano, @Data, @OrigemData, @OrigemNumero, @CustomerID, @Entidade, @Descricao, @Morada, @Localidade, @CodPostal, @Pais, ");
            strMov.Append("@Deferencia, @Contribuinte, @Valor, @IVA, @Desconto, @IncidIRS, @ValorIRS, @TotalDoc, @Valor1, @Valor2, @Valor3, @Valor4, ");
            strMov.Append("@Desconto1, @Desconto2, @Desconto3, @Desconto4, @ValIva1, @ValIva2, @ValIva3, @ValIva4, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, ");
            strMov.Append("@TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, ");
            strMov.Append("@Observa, @ObservaExt, @Utilizador, @DataSys, @Armazem, @Hash, @HashControl, @NotaCertificacao, @VersaoApp, ");
            strMov.Append("@Hash_Elsif, @SujeitoPassivo, @TipoRetencao, @MotivoRetencao, @CAEEmpresa, @CtrlTFS, @Estado, @Estado_DataSys, @Estado_Motivo, @Estado_Utilizador,");
            strMov.Append("@Vendedor, @Adjudicado, @OrigemAuto, @TipoMovClassifica, @QRCode, @NumDocAT, @ATCUD, @Valor5, @Valor6, @Desconto5, @Desconto6, @ValIva5, @ValIva6, @TaxIva5, @TaxIva6, @TabIva5, @TabIva6, ");
            strMov.Append("@TabIva5MotivoIse, @TabIva6MotivoIse )");

            cmd.CommandText = strMov.ToString();

            // Parameters bind by name, so the order of these Add calls need not follow the column
            // order. For example, @Valor5 is added after @ATCUD.
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 10).Value = strTipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 10).Value = strNumero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = strPData.Substring(0, 4);
            cmd.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = strPData;
            cmd.Parameters.Add("@OrigemData", System.Data.SqlDbType.VarChar, 10).Value = strOrigemPData;
            cmd.Parameters.Add("@OrigemNumero", System.Data.SqlDbType.VarChar, 20).Value = strOrigemNumero;
            cmd.Parameters.Add("@OrigemAuto", System.Data.SqlDbType.VarChar, 4).Value = strOrigemAuto;
            // Several fields always receive fixed values: CustomerID, Hash_Elsif, QRCode and
            // Vendedor are empty, CtrlTFS and Adjudicado are 0, and Estado is "N".
            cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.VarChar, 30).Value = "";
            cmd.Parameters.Add("@Entidade", System.Data.SqlDbType.VarChar, 10).Value = strEntidade;
            cmd.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar, 50).Value = strDescricao;
            cmd.Parameters.Add("@Morada", System.Data.SqlDbType.VarChar, 50).Value = strMorada;
            cmd.Parameters.Add("@Localidade", System.Data.SqlDbType.VarChar, 50).Value = strLocalidade;
            cmd.Parameters.Add("@CodPostal", System.Data.SqlDbType.VarChar, 10).Value = strCodPostal;
            cmd.Parameters.Add("@Pais", System.Data.SqlDbType.VarChar, 5).Value = strPais;
            cmd.Parameters.Add("@Deferencia", System.Data.SqlDbType.VarChar, 20).Value = strDeferencia;
            cmd.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar, 30).Value = strContribuinte;
            cmd.Parameters.Add("@Valor", System.Data.SqlDbType.Money).Value = curValor;
            cmd.Parameters.Add("@IVA", System.Data.SqlDbType.Money).Value = curIVA;
            cmd.Parameters.Add("@Desconto", System.Data.SqlDbType.Money).Value = curDesconto;
            cmd.Parameters.Add("@IncidIRS", System.Data.SqlDbType.Money).Value = curIncidIRS;
            cmd.Parameters.Add("@ValorIRS", System.Data.SqlDbType.Money).Value = curValorIRS;
            cmd.Parameters.Add("@TotalDoc", System.Data.SqlDbType.Money).Value = curTotalDoc;
            cmd.Parameters.Add("@Valor1", System.Data.SqlDbType.Money).Value = curValores[0];
            cmd.Parameters.Add("@Valor2", System.Data.SqlDbType.Money).Value = curValores[1];
            cmd.Parameters.Add("@Valor3", System.Data.SqlDbType.Money).Value = curValores[2];
            cmd.Parameters.Add("@Valor4", System.Data.SqlDbType.Money).Value = curValores[3];
            cmd.Parameters.Add("@Desconto1", System.Data.SqlDbType.Money).Value = curDescontos[0];
            cmd.Parameters.Add("@Desconto2", System.Data.SqlDbType.Money).Value = curDescontos[1];
            cmd.Parameters.Add("@Desconto3", System.Data.SqlDbType.Money).Value = curDescontos[2];
            cmd.Parameters.Add("@Desconto4", System.Data.SqlDbType.Money).Value = curDescontos[3];
            cmd.Parameters.Add("@ValIva1", System.Data.SqlDbType.Money).Value = curValIva[0];
            cmd.Parameters.Add("@ValIva2", System.Data.SqlDbType.Money).Value = curValIva[1];
            cmd.Parameters.Add("@ValIva3", System.Data.SqlDbType.Money).Value = curValIva[2];
            cmd.Parameters.Add("@ValIva4", System.Data.SqlDbType.Money).Value = curValIva[3];
            cmd.Parameters.Add("@TaxIva1", System.Data.SqlDbType.Money).Value = curTaxIva[0];
            cmd.Parameters.Add("@TaxIva2", System.Data.SqlDbType.Money).Value = curTaxIva[1];
            cmd.Parameters.Add("@TaxIva3", System.Data.SqlDbType.Money).Value = curTaxIva[2];
            cmd.Parameters.Add("@TaxIva4", System.Data.SqlDbType.Money).Value = curTaxIva[3];
            cmd.Parameters.Add("@TabIva1", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[0];
            cmd.Parameters.Add("@TabIva2", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[1];
            cmd.Parameters.Add("@TabIva3", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[2];
            cmd.Parameters.Add("@TabIva4", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[3];
            cmd.Parameters.Add("@TabIva1MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[0];
            cmd.Parameters.Add("@TabIva2MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[1];
            cmd.Parameters.Add("@TabIva3MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[2];
            cmd.Parameters.Add("@TabIva4MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[3];
            cmd.Parameters.Add("@Observa", System.Data.SqlDbType.Text).Value = strObserva;
            cmd.Parameters.Add("@ObservaExt", System.Data.SqlDbType.VarChar, 30).Value = strObservaEXT;
            // Both Utilizador and Estado_Utilizador are taken from gstrUtilizador.
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = gstrUtilizador;
            // The server time is read once on connRead and reused for DataSys, Estado_DataSys and
            // the hash input, so all three carry the same timestamp.
            string strAgora = GetServerData(connRead, true);
            cmd.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = strAgora;
            cmd.Parameters.Add("@Armazem", System.Data.SqlDbType.VarChar, 3).Value = strArmazem;
            string strHash = "";
            string strNotaCertificacao = "";
            int intControloHashVersao = 0;
            // The hash is generated on conn and trans before the insert, from the type, number,
            // date, server time and document total. It returns the hash, its control version and
            // the certification note through out parameters, which are stored in the same row.
            GeralHash_MovProcessos(conn, trans, MainMod.assembly, out strHash, out intControloHashVersao, out strNotaCertificacao, strTipo, strNumero, strPData, strAgora, curTotalDoc, true, 0);
            // The version read from Actualiza.Versao is stored as VersaoApp and also passed to the
            // post-insert hash step.
            string strAssemblyVersao = ResultaCampo("Actualiza", "Versao", "", "", "", connRead).ToString();
            cmd.Parameters.Add("@Hash", System.Data.SqlDbType.Text).Value = strHash;
            cmd.Parameters.Add("@HashControl", System.Data.SqlDbType.SmallInt).Value = intControloHashVersao;
            cmd.Parameters.Add("@NotaCertificacao", System.Data.SqlDbType.VarChar, 110).Value = strNotaCertificacao;
            cmd.Parameters.Add("@VersaoApp", System.Data.SqlDbType.VarChar, 50).Value = strAssemblyVersao;
            cmd.Parameters.Add("@Hash_Elsif", System.Data.SqlDbType.Text).Value = "";
            cmd.Parameters.Add("@SujeitoPassivo", System.Data.SqlDbType.SmallInt).Value = intSujeitoPassivo;
            cmd.Parameters.Add("@TipoRetencao", System.Data.SqlDbType.VarChar, 3).Value = strTipoRetencao;
            cmd.Parameters.Add("@MotivoRetencao", System.Data.SqlDbType.VarChar, 60).Value = strMotivoRetencao;
            cmd.Parameters.Add("@CAEEmpresa", System.Data.SqlDbType.VarChar, 5).Value = GET_CAE(connRead, strTipo);
            cmd.Parameters.Add("@CtrlTFS", System.Data.SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@Estado", System.Data.SqlDbType.VarChar, 1).Value = "N";
            cmd.Parameters.Add("@Estado_DataSys", System.Data.SqlDbType.DateTime).Value = strAgora;
            cmd.Parameters.Add("@Estado_Motivo", System.Data.SqlDbType.VarChar, 50).Value = "";
            cmd.Parameters.Add("@Estado_Utilizador", System.Data.SqlDbType.VarChar, 2).Value = gstrUtilizador;
            cmd.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = "";
            cmd.Parameters.Add("@Adjudicado", System.Data.SqlDbType.SmallInt).Value = 0;
            cmd.Parameters.Add("@TipoMovClassifica", System.Data.SqlDbType.VarChar, 10).Value = strTipoMovClassifica;
            cmd.Parameters.Add("@QRCode", System.Data.SqlDbType.Text).Value = "";
            // NumDocAT and ATCUD are both derived from the same type, number and date. ATCUD is
            // computed on conn within trans.
            cmd.Parameters.Add("@NumDocAT", System.Data.SqlDbType.VarChar, 30).Value = GetNumDocAT(strTipoMovClassifica, strTipo, strNumero, strPData, "");
            cmd.Parameters.Add("@ATCUD", System.Data.SqlDbType.Text).Value = GetATCUD(conn, trans, strTipo, strNumero, strPData);
            cmd.Parameters.Add("@Valor5", System.Data.SqlDbType.Money).Value = curValores[4];
            cmd.Parameters.Add("@Valor6", System.Data.SqlDbType.Money).Value = curValores[5];
            cmd.Parameters.Add("@Desconto5", System.Data.SqlDbType.Money).Value = curDescontos[4];
            cmd.Parameters.Add("@Desconto6", System.Data.SqlDbType.Money).Value = curDescontos[5];
            cmd.Parameters.Add("@ValIva5", System.Data.SqlDbType.Money).Value = curValIva[4];
            cmd.Parameters.Add("@ValIva6", System.Data.SqlDbType.Money).Value = curValIva[5];
            cmd.Parameters.Add("@TaxIva5", System.Data.SqlDbType.Money).Value = curTaxIva[4];
            cmd.Parameters.Add("@TaxIva6", System.Data.SqlDbType.Money).Value = curTaxIva[5];
            cmd.Parameters.Add("@TabIva5", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[4];
            cmd.Parameters.Add("@TabIva6", System.Data.SqlDbType.VarChar, 2).Value = strTabIVA[5];
            cmd.Parameters.Add("@TabIva5MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[4];
            cmd.Parameters.Add("@TabIva6MotivoIse", System.Data.SqlDbType.VarChar, 3).Value = strTabIvaMotivoIse[5];
            // This is the only write. If it fails, the exception reaches the caller and the
            // post-insert step does not run.
            cmd.ExecuteNonQuery();

            // This step runs only after the insert has executed on the same connection and
            // transaction, with classification "EC", the document key and the stored version.
            GeraHashElsif_AntesWeFatLine(conn, trans, MainMod.assembly, "EC", strTipo, strNumero, strPData.Substring(0, 4), true, 0, strAssemblyVersao);
        }

        #region Lançamentos Encomendas EDI
        /// <summary>
        /// Checks that the client exists in EDI_Clientes and the product in Edi_Produtos, then
        /// inserts one EDI_MovProduto line only when both are found. The lookups use a new command
        /// on connRead, and the insert uses the caller's cmd. The result has blnRet true only after
        /// a successful insert. Otherwise it stays false and no message is set.
        /// </summary>
        public Val_Msg_RET Lancamento_EDI_MovProduto(SqlConnection connRead, SqlCommand cmd, string clifor, string terceiro, 
            string produto, string tipo, string utilizador, string fechado, int ordem_edi, string QuantidadePorEmbalagem, string TipoEmbalagem, 
            string TipoDesconto, string TipoPercentagem)
        {
            Val_Msg_RET RecPut = new Val_Msg_RET();

            RecPut.blnRet = false;

            //Valida Cliente
            bool encontrou_cliente_edi = false;
            bool encontrou_produto_edi = false;
            //Recolhe Ean do Cliente na tabela "EDI_Clientes"
            System.Data.SqlClient.SqlCommand oComExiste_cliente = new System.Data.SqlClient.SqlCommand();
            oComExiste_cliente.Connection = connRead;
            oComExiste_cliente.CommandText = "Select Cliente_EAN from EDI_Clientes with (nolock) where Cliente=@cli";
            oComExiste_cliente.Parameters.Add("@cli", System.Data.SqlDbType.VarChar).Value = terceiro;
            // Only the presence of a row matters, so the EAN value itself is never read.
            System.Data.SqlClient.SqlDataReader ReaderExiste_cliente = oComExiste_cliente.ExecuteReader();

            encontrou_cliente_edi = ReaderExiste_cliente.Read();

            // Closing the reader frees connRead so the same command can run the product lookup
            // next.
            ReaderExiste_cliente.Close();

            //Valida Produto
            //Recolhe Ean do Produto na tabela "EDI_Produto"
            oComExiste_cliente.Parameters.Clear();
            // The command is reused with @cli removed, so only @pro is bound for this query.
            oComExiste_cliente.CommandText = "Select Produto_EAN from Edi_Produtos with(nolock) where Produto=@pro";
            oComExiste_cliente.Parameters.Add("@pro", System.Data.SqlDbType.VarChar).Value = produto;
            ReaderExiste_cliente = oComExiste_cliente.ExecuteReader();

            encontrou_produto_edi = ReaderExiste_cliente.Read();

            ReaderExiste_cliente.Close();

            ReaderExiste_cliente.Dispose();

            //Se encontrou cliente e produto, insere linha no EDI_MovProduto
            if (encontrou_cliente_edi && encontrou_produto_edi)
            {
                //Insere linha na tabela EDI_MovProduto
                System.Text.StringBuilder strMovLin_EDI = new System.Text.StringBuilder();

                strMovLin_EDI.Append("INSERT INTO EDI_MovProduto ( OrdemLancamento, Produto, Tipo, Numero, Ano, CliFor, Terceiro, Fechado, Utilizador, ");
                strMovLin_EDI.Append("QuantidadePorEmbalagem, TipoEmbalagem, TipoDesconto, TipoPercentagem) ");
                strMovLin_EDI.Append("VALUES (@OrdemLancamento, @Produto, @Tipo, @Numero, @Ano, @CliFor, @Terceiro, @Fechado, @Utilizador, ");
                strMovLin_EDI.Append("@QuantidadePorEmbalagem, @TipoEmbalagem, @TipoDesconto, @TipoPercentagem) ");

                cmd.Parameters.Clear();
                // OrdemLancamento is built from the trimmed text of ordem_edi through
                // MainMod.Zerar with length 6 and fill "0", for a six-character column.
                cmd.Parameters.Add("@OrdemLancamento", System.Data.SqlDbType.VarChar, 6).Value = MainMod.Zerar(ordem_edi.ToString().Trim(), 6, "0");
                cmd.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
                // The line is stored without a document number or year and is marked as a client
                // line ("C"). It is tied to the client through Terceiro.
                cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 10).Value = "";
                cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value =  "";
                cmd.Parameters.Add("@CliFor", System.Data.SqlDbType.VarChar, 1).Value = "C";
                cmd.Parameters.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10).Value = terceiro;
                cmd.Parameters.Add("@Fechado", System.Data.SqlDbType.VarChar, 1).Value = fechado;
                // Utilizador comes from gstrUtilizador.
                cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = gstrUtilizador;
                // The quantity arrives as text and is converted with MainMod.drdecimal before
                // being stored as Money.
                cmd.Parameters.Add("@QuantidadePorEmbalagem", System.Data.SqlDbType.Money).Value = MainMod.drdecimal(QuantidadePorEmbalagem);
                cmd.Parameters.Add("@TipoEmbalagem", System.Data.SqlDbType.VarChar, 3).Value = TipoEmbalagem;
                cmd.Parameters.Add("@TipoDesconto", System.Data.SqlDbType.VarChar, 3).Value = TipoDesconto;
                cmd.Parameters.Add("@TipoPercentagem", System.Data.SqlDbType.VarChar, 1).Value = TipoPercentagem;

                cmd.CommandText = strMovLin_EDI.ToString();
                cmd.ExecuteNonQuery();

                RecPut.blnRet = true;
            }

            return RecPut;
        }

        /// <summary>
        /// Retorna a próxima ordem do EDI (máximo + 1) para as linhas de encomendas com número vazio.
        /// </summary>
        public int Proxima_Ordem_EDI(System.Data.SqlClient.SqlConnection Conn, string cliente, string tipo, string utilizador)
        {
            // The next order is the highest Ordem_EDI among this user's open client lines of this
            // type, plus one. Open lines are those with clifor 'C', a NULL or empty numero and
            // fechado other than 'S'. Example: a maximum of 7 returns 8.
            System.Data.SqlClient.SqlCommand oCom_Max_ordem = new System.Data.SqlClient.SqlCommand();
            oCom_Max_ordem.Connection = Conn;
            oCom_Max_ordem.CommandText = "Select max(Ordem_EDI) as max from MovProduto  with(nolock) where tipo=@tipo and terceiro=@cliente and clifor='C' and utilizador=@utilizador and isnull(numero,'')='' and fechado<>'S'";
            oCom_Max_ordem.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
            oCom_Max_ordem.Parameters.Add("@cliente", System.Data.SqlDbType.VarChar, 10).Value = cliente;
            oCom_Max_ordem.Parameters.Add("@utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;
            int max_ordem = 0;
            System.Data.SqlClient.SqlDataReader oRstOrde = oCom_Max_ordem.ExecuteReader();
            // MAX over no rows still returns one row, with NULL. That value goes through
            // MainMod.drint, and when it yields 0 the method returns 1.
            if (oRstOrde.Read())
            {
                max_ordem = MainMod.drint(oRstOrde["max"]);
            }
            oRstOrde.Close();
            return max_ordem + 1;
        }
        #endregion
    }
}
