/*
 * Registers one scanned quantity of a product against a pre-invoice conference and writes the
 * matching stock lines. The method first checks a fixed access code, reads two general "diverse
 * product" codes, and finds the MovConferencia row that links the pre-invoice to its neg and pos
 * documents. It then reads every MovProduto line of the product in the pre-invoice and the pos
 * document and groups them by product key. Those groups drive the checks on quantity, serial
 * number and line fit. It then picks a pre-invoice line to associate and posts lines through
 * FenraTroGest.LancaLinhaMovProComCalc, first into the neg document and then into the pos
 * document. Finally it either deletes the first posting or marks the conference and links the new
 * lines, all inside one transaction on a second connection.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace AndroidImportService
{
    public partial class cAUtil_Mar
    {
        /// <summary>
        /// Every failure returns a string starting with "exp_", whether it is a validation message,
        /// a message from the posting helper or an exception text. Success returns
        /// "NumRegisto:Identifica" of the line written into the pos document. The connection
        /// arguments i_ser, i_db, i_l and i_p are passed unchanged both to MainMod.ConnStrManual
        /// and to FenraTroGest.Init, and util is also sent to FenraTroGest.Init.
        /// </summary>
        private string AUtil_ConfDocCli_RegistaLinha_int(string i_pp, string i_ser, string i_db, string i_l, string i_p, string util,
            string prefac_tipo, string prefac_numero, string prefac_ano, string pro_arm, string pro_loc,
            string produto, decimal quantrecolher, string lote, string estacao, string sexo, string referencia,
            string modelo, string cor, string tamanho, string comprimento, string fornece,
            string saft_serialnumber, string udi,
            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional)
        {
            // Holds the result only when the final write step finishes. Every early exit returns
            // its own message instead, and the finally block runs in both cases.
            string tostring = "";

            // Any other value ends the call at once, before any connection is created or opened.
            if (i_pp != "142536") return "exp_invalid";

            // Both connections use the same connection string. OConn1 serves all reads and is
            // handed to GetServerData, while OConn2 is opened only after every check has passed
            // and carries the write transaction.
            System.Data.SqlClient.SqlConnection OConn1 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            System.Data.SqlClient.SqlConnection OConn2 = new System.Data.SqlClient.SqlConnection(MainMod.ConnStrManual(i_ser, i_db, i_l, i_p));
            System.Data.SqlClient.SqlCommand Com1 = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlCommand Com2 = new System.Data.SqlClient.SqlCommand();
            // Stays null except while a transaction is open. It is set back to null after each
            // Commit so that the finally block rolls back only work that was never committed.
            System.Data.SqlClient.SqlTransaction oTrans = null;
            
            try
            {
                //ligar a bd externa
                OConn1.Open();
                Com1.Connection = OConn1;


                // These stay empty until the MovConferencia lookup fills them. The neg values
                // address the first posting and the pos values address the second posting and the
                // product query.
                string neg_tipo = "";
                string neg_numero = "";
                string neg_ano = "";

                string pos_tipo = "";
                string pos_numero = "";
                string pos_ano = "";

                // These two product codes come from ParamGeral. A scanned product equal to either
                // of them is flagged as diverse for both postings.
                string ProdDiversos = "";
                string ProdDiversos2 = "";

                int isdiverso = 0;

                // Shared by the ParamGeral and MovConferencia lookups. The first lookup returns
                // when the flag is false, so the flag is still true when the second lookup starts.
                bool haLinha = true;

                
                StringBuilder strSQL = new StringBuilder();

                // Only the first row of ParamGeral is read. An empty table returns "exp_Falha ao
                // ler os Parâmetros Gerais".
                strSQL.AppendLine("Select ParamGeral.ProdDiversos, ParamGeral.ProdDiversos2");
                strSQL.AppendLine("From ParamGeral ");
                Com1.CommandText = strSQL.ToString();

                // Each reader is closed before Com1 runs its next command, because the connection
                // carries one command at a time here.
                SqlDataReader myReader = Com1.ExecuteReader();
                if (myReader.Read())
                {
                    ProdDiversos = myReader["ProdDiversos"].ToString();
                    ProdDiversos2 = myReader["ProdDiversos2"].ToString();
                }
                else
                {
                    haLinha = false;
                }
                myReader.Close();
                myReader.Dispose();

                if (!haLinha)
                {
                    return "exp_Falha ao ler os Parâmetros Gerais";
                }



                strSQL = new StringBuilder();

                // Reads the neg and pos document keys for the given pre-invoice. If there is more
                // than one match, only the first row read is used.
                strSQL.AppendLine("Select MovConferencia.Neg_Tipo, MovConferencia.Neg_Numero, MovConferencia.Neg_Ano,");
                strSQL.AppendLine("MovConferencia.Pos_Tipo, MovConferencia.Pos_Numero, MovConferencia.Pos_Ano ");
                strSQL.AppendLine("from MovConferencia ");
                strSQL.AppendLine("Where MovConferencia.PreFac_Tipo = @PreFac_Tipo and MovConferencia.PreFac_Numero = @PreFac_Numero and MovConferencia.PreFac_Ano = @PreFac_Ano ");
                Com1.CommandText = strSQL.ToString();
                // The three @PreFac_ parameters are deliberately left on Com1. The product query
                // further down reuses them together with the @Produto and @Pos_ parameters added
                // next.
                Com1.Parameters.Add("@PreFac_Tipo", System.Data.SqlDbType.VarChar, 3).Value = prefac_tipo;
                Com1.Parameters.Add("@PreFac_Numero", System.Data.SqlDbType.VarChar, 8).Value = prefac_numero;
                Com1.Parameters.Add("@PreFac_Ano", System.Data.SqlDbType.VarChar, 4).Value = prefac_ano;

                myReader = Com1.ExecuteReader();
                if (myReader.Read())
                {
                    neg_tipo = myReader["Neg_Tipo"].ToString();
                    neg_numero = myReader["Neg_Numero"].ToString();
                    neg_ano = myReader["Neg_Ano"].ToString();

                    pos_tipo = myReader["Pos_Tipo"].ToString();
                    pos_numero = myReader["Pos_Numero"].ToString();
                    pos_ano = myReader["Pos_Ano"].ToString();
                }
                else
                {
                    haLinha = false;
                }
                myReader.Close();
                myReader.Dispose();

                if (!haLinha)
                {
                    return "exp_Documento de Pré-Fatura não encontrado!";
                }



                // The comparison is exact and ordinal, so a code that differs only in case or
                // spacing does not set the flag.
                if (produto.Equals(ProdDiversos) || produto.Equals(ProdDiversos2))
                {
                    isdiverso = 1;
                }

                // The pos document key may have come from the MovConferencia row as empty strings.
                // In that case the pos branch of the product query matches only lines with empty
                // keys.
                Com1.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;
                Com1.Parameters.Add("@Pos_Tipo", System.Data.SqlDbType.VarChar, 3).Value = pos_tipo;
                Com1.Parameters.Add("@Pos_Numero", System.Data.SqlDbType.VarChar, 8).Value = pos_numero;
                Com1.Parameters.Add("@Pos_Ano", System.Data.SqlDbType.VarChar, 4).Value = pos_ano;


                // produtosConferidos groups lines by a key built as "K" plus the product code,
                // with the reference attributes appended when reference control is on. prodPreFac
                // holds only pre-invoice lines, keyed by NumRegisto.
                Dictionary<string, ContagensProdutos> produtosConferidos = new Dictionary<string, ContagensProdutos>();

                Dictionary<int, LinhaPreFac> prodPreFac = new Dictionary<int, LinhaPreFac>();
                // A value of 0 means no line has been chosen yet. The "pre" values refer to
                // pre-invoice rows and the "posneg" values to pos-document rows.
                int conf_pre_numRegisto_aUtilizar = 0;
                int conf_posneg_numRegisto_aUtilizar = 0;
                string conf_posneg_numero_serie_aUtilizar = "";
                string conf_pre_numero_serie_aUtilizar = "";
                // These are the line values later sent to both postings. They start from the rows
                // read below and may be replaced by the pre-invoice line that the association step
                // picks.
                decimal conf_preopeneg_preco = 0;
                decimal conf_preopeneg_precoaplicado = 0;
                string conf_preopeneg_ivatabela = "";
                decimal conf_preopeneg_ivataxa = 0;
                int conf_preopeneg_ivaInc = 0;
                string conf_preopeneg_terceiro = "";
                decimal conf_preopeneg_desc1 = 0;
                decimal conf_preopeneg_desc2 = 0;
                decimal conf_preopeneg_desc3 = 0;
                string conf_preopeneg_obsLinha = "";
                string conf_preopeneg_vendedor = "";
                string conf_preopeneg_unidade = "";
                int conf_preopeneg_isservico = 0;
                decimal conf_preopeneg_taxairs = 0;
                string conf_preopeneg_outUniCod = "";
                decimal conf_preopeneg_outUniQuant = 0;
                string conf_preopeneg_pvp = "";
                string conf_preopeneg_promocao = "";
                decimal conf_preopeneg_upcusto = 0;
                decimal conf_preopeneg_upcompra = 0;

                decimal pp_mc_arm_perc = 0;
                decimal pp_mc_arm_valor = 0;
                decimal pp_mc_farm_perc = 0;
                decimal pp_mc_farm_valor = 0;
                decimal pp_mc_farm_fee = 0;
                decimal pp_mc_farm_inf = 0;
                decimal pp_mc_port1041 = 0;
                decimal pp_mc_precobase = 0;
                decimal pp_mc_valormargem = 0;
                string pp_mc_escalao = "";
                decimal pp_mc_pvp = 0;

                strSQL = new StringBuilder();

                // Returns every line of the scanned product in either the pre-invoice or the pos
                // document, in NumRegisto order. The inner joins leave out lines that have no
                // matching Produtos, Clientes or TabIva row. The left join supplies blank
                // Saft_SerialNumber and UDI values when no extra-data row exists.
                strSQL.AppendLine("Select MovProduto.Numregisto, MovProduto.Identifica, MovProduto.IdentificaRelacionado, MovProduto.Tipo, MovProduto.Codigo, MovProduto.Descricao, MovProduto.QuantNormal, Produtos.Lote as ProLote, Produtos.Referencia as ProRef, ");
                strSQL.AppendLine("MovProduto.Lote, MovProduto.Estacao, MovProduto.Sexo, MovProduto.Referencia, MovProduto.Modelo, MovProduto.Cor, MovProduto.Tamanho, ");
                strSQL.AppendLine("MovProduto.Comprimento, MovProduto.Fornece, IsNull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, IsNull(MovProdutoOutrosDados.UDI,'') as UDI, ");
                strSQL.AppendLine("Produtos.DispositivoMedic, Produtos.DispositivoMedicRepeteSerie, MovProduto.Preco, MovProduto.IvaTabela, MovProduto.IvaTaxa, MovProduto.Terceiro, ");
                strSQL.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, MovProduto.ObsLinha, MovProduto.Armazem, MovProduto.Localizacao, MovProduto.Vendedor, TabIva.Incluido as IvaInc, ");
                strSQL.AppendLine("MovProduto.Unidade, Produtos.Servico, Clientes.ClienteIRS, MovProduto.TaxaIRS, MovProduto.UPCusto, MovProduto.UpCompra, ");
                strSQL.AppendLine("MovProduto.OutUniCod, MovProduto.OutUniQuant, MovProduto.PVPAplicado, MovProduto.Promocao, ");
                strSQL.AppendLine("MovProduto.MC_Arm_Perc, MovProduto.MC_Arm_Valor, MovProduto.MC_Farm_Perc, MovProduto.MC_Farm_Valor, MovProduto.MC_Farm_Fee, ");
                strSQL.AppendLine("MovProduto.MC_Farm_INF, MovProduto.MC_Port1041, MovProduto.MC_PrecoBase, MovProduto.MC_ValorMargem, ");
                strSQL.AppendLine("MovProduto.MC_Escalao,MC_PVP, MovProduto.PrecoAplicado ");
                strSQL.AppendLine("from MovProduto With (NoLock)  ");
                strSQL.AppendLine("Inner join Produtos With (NoLock) on Produtos.Codigo = MovProduto.Codigo ");
                strSQL.AppendLine("Inner join Clientes With (NoLock) on Clientes.Codigo = MovProduto.Terceiro ");
                strSQL.AppendLine("Inner Join TabIva with (NoLock) on TabIva.Codigo = MovProduto.IvaTabela ");
                strSQL.AppendLine("Left Outer Join MovProdutoOutrosDados With (NoLock)  ");
                strSQL.AppendLine("    on MovProdutoOutrosDados.Tipo = MovProduto.Tipo and MovProdutoOutrosDados.Numero = MovProduto.Numero and MovProdutoOutrosDados.Ano = MovProduto.Ano and MovProdutoOutrosDados.IdentificaMP = MovProduto.Identifica ");
                strSQL.AppendLine("Where  ");
                strSQL.AppendLine("MovProduto.Codigo=@Produto and ");
                strSQL.AppendLine("((MovProduto.Tipo=@PreFac_Tipo and MovProduto.Numero=@PreFac_Numero and MovProduto.Ano=@PreFac_Ano) or  ");
                strSQL.AppendLine("( MovProduto.Tipo=@Pos_Tipo and MovProduto.Numero=@Pos_Numero and MovProduto.Ano=@Pos_Ano)) ");
                strSQL.AppendLine("Order By MovProduto.NumRegisto ");
                Com1.CommandText = strSQL.ToString();

                // These flags come from the Produtos join on the single scanned code. Each row
                // therefore carries the same product-level values, and after the loop they
                // describe that product.
                int conf_pre_controla_lote = 0;
                int conf_pre_controla_ref = 0;
                int conf_pre_isdispMedic = 0;
                int conf_pre_dispMedRepSerie = 0;
                int conf_preopeneg_isenta_irs_loja = 0;

                // Stays false until a row at the target warehouse and location is met. While it is
                // false, each pre-invoice row overwrites the default line values.
                bool localizacao = false;

                bool encontrouDoc = false;

                myReader = Com1.ExecuteReader();

                while (myReader.Read())
                {
                    encontrouDoc = true;

                    // Each row of the loop reassigns these flags. Because the flags depend only on
                    // the product, it makes no difference which row is read last.
                    conf_pre_controla_lote = MainMod.drint(myReader["ProLote"]);
                    conf_pre_controla_ref = MainMod.drint(myReader["ProRef"]);
                    conf_pre_isdispMedic = MainMod.drint(myReader["DispositivoMedic"]);
                    conf_pre_dispMedRepSerie = MainMod.drint(myReader["DispositivoMedicRepeteSerie"]);

                    // Rows are told apart by Tipo alone: a row whose Tipo equals prefac_tipo is
                    // treated as a pre-invoice line, and any other row as a pos-document line.
                    LinhaPreFac nova_linha = null;
                    if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                    {
                        nova_linha = new LinhaPreFac();
                        nova_linha.NumRegisto = MainMod.drint(myReader["NumRegisto"]);
                        nova_linha.identifica = myReader["Identifica"].ToString();
                        nova_linha.QuantNormal = MainMod.drdecimal(myReader["QuantNormal"]);
                        nova_linha.preco = MainMod.drdecimal(myReader["Preco"]);
                        nova_linha.precoaplicado = MainMod.drdecimal(myReader["PrecoAplicado"]);
                        nova_linha.ivaTabela = myReader["IvaTabela"].ToString();
                        nova_linha.ivaTaxa = MainMod.drdecimal(myReader["IvaTaxa"]);
                        nova_linha.ivaInc = MainMod.drint(myReader["IvaInc"]);
                        nova_linha.desc1 = MainMod.drdecimal(myReader["DescontoPer1"]);
                        nova_linha.desc2 = MainMod.drdecimal(myReader["DescontoPer2"]);
                        nova_linha.desc3 = MainMod.drdecimal(myReader["DescontoPer3"]);
                        nova_linha.obsLinha = myReader["ObsLinha"].ToString();
                        nova_linha.vendedor = myReader["Vendedor"].ToString();
                        nova_linha.unidade = myReader["Unidade"].ToString();
                        nova_linha.taxaIRS = MainMod.drdecimal(myReader["TaxaIRS"]);
                        nova_linha.outUniCod = myReader["OutUniCod"].ToString();
                        nova_linha.outUniQuant = MainMod.drdecimal(myReader["OutUniQuant"]);
                        nova_linha.pvp = myReader["PVPAplicado"].ToString();
                        nova_linha.promocao = myReader["Promocao"].ToString();
                        nova_linha.upcusto = MainMod.drdecimal(myReader["UPCusto"]);
                        nova_linha.upcompra = MainMod.drdecimal(myReader["UpCompra"]);
                        nova_linha.mc_arm_perc = MainMod.drdecimal(myReader["MC_Arm_Perc"]);
                        nova_linha.mc_arm_valor = MainMod.drdecimal(myReader["MC_Arm_Valor"]);
                        nova_linha.mc_farm_perc = MainMod.drdecimal(myReader["MC_Farm_Perc"]);
                        nova_linha.mc_farm_valor = MainMod.drdecimal(myReader["MC_Farm_Valor"]);
                        nova_linha.mc_farm_fee = MainMod.drdecimal(myReader["MC_Farm_Fee"]);
                        nova_linha.mc_farm_inf = MainMod.drdecimal(myReader["MC_Farm_INF"]);
                        nova_linha.mc_port1041 = MainMod.drdecimal(myReader["MC_Port1041"]);
                        nova_linha.mc_precobase = MainMod.drdecimal(myReader["MC_PrecoBase"]);
                        nova_linha.mc_valormargem = MainMod.drdecimal(myReader["MC_ValorMargem"]);
                        nova_linha.mc_escalao = myReader["MC_Escalao"].ToString();
                        nova_linha.mc_pvp = MainMod.drdecimal(myReader["MC_PVP"]);
                        nova_linha.lote = myReader["Lote"].ToString();
                        nova_linha.locNeg = myReader["Localizacao"].ToString();
                        // The key is NumRegisto. Dictionary.Add throws on a repeated key, and the
                        // outer catch would then return the exception text with the "exp_" prefix.
                        prodPreFac.Add(nova_linha.NumRegisto, nova_linha);
                    }

                    // Until a row at the target location appears, this block keeps the values of
                    // the latest pre-invoice row read. If no row is at that location, the values
                    // of the last pre-invoice row are used.
                    if (!localizacao)
                    {
                        if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                        {
                            conf_preopeneg_preco = MainMod.drdecimal(myReader["Preco"]);
                            conf_preopeneg_precoaplicado = MainMod.drdecimal(myReader["PrecoAplicado"]);
                            conf_preopeneg_ivatabela = myReader["IvaTabela"].ToString();
                            conf_preopeneg_ivataxa = MainMod.drdecimal(myReader["IvaTaxa"]);
                            conf_preopeneg_terceiro = myReader["Terceiro"].ToString();
                            conf_preopeneg_desc1 = MainMod.drdecimal(myReader["DescontoPer1"]);
                            conf_preopeneg_desc2 = MainMod.drdecimal(myReader["DescontoPer2"]);
                            conf_preopeneg_desc3 = MainMod.drdecimal(myReader["DescontoPer3"]);
                            conf_preopeneg_obsLinha = myReader["ObsLinha"].ToString();
                            conf_preopeneg_vendedor = myReader["Vendedor"].ToString();
                            conf_preopeneg_ivaInc = MainMod.drint(myReader["IvaInc"]);
                            conf_preopeneg_unidade = myReader["Unidade"].ToString();
                            conf_preopeneg_isservico = MainMod.drint(myReader["Servico"]);
                            conf_preopeneg_isenta_irs_loja = MainMod.drint(myReader["ClienteIRS"]);
                            conf_preopeneg_taxairs = MainMod.drdecimal(myReader["TaxaIRS"]);
                            conf_preopeneg_outUniCod = myReader["OutUniCod"].ToString();
                            conf_preopeneg_outUniQuant = MainMod.drdecimal(myReader["OutUniQuant"]);
                            conf_preopeneg_pvp = myReader["PVPAplicado"].ToString();
                            conf_preopeneg_promocao = myReader["Promocao"].ToString();
                            conf_preopeneg_upcusto = MainMod.drdecimal(myReader["UPCusto"]);
                            conf_preopeneg_upcompra = MainMod.drdecimal(myReader["UpCompra"]);

                            pp_mc_arm_perc = MainMod.drdecimal(myReader["MC_Arm_Perc"]);
                            pp_mc_arm_valor = MainMod.drdecimal(myReader["MC_Arm_Valor"]);
                            pp_mc_farm_perc = MainMod.drdecimal(myReader["MC_Farm_Perc"]);
                            pp_mc_farm_valor = MainMod.drdecimal(myReader["MC_Farm_Valor"]);
                            pp_mc_farm_fee = MainMod.drdecimal(myReader["MC_Farm_Fee"]);
                            pp_mc_farm_inf = MainMod.drdecimal(myReader["MC_Farm_INF"]);
                            pp_mc_port1041 = MainMod.drdecimal(myReader["MC_Port1041"]);
                            pp_mc_precobase = MainMod.drdecimal(myReader["MC_PrecoBase"]);
                            pp_mc_valormargem = MainMod.drdecimal(myReader["MC_ValorMargem"]);
                            pp_mc_escalao = myReader["MC_Escalao"].ToString();
                            pp_mc_pvp = MainMod.drdecimal(myReader["MC_PVP"]);
                        }
                    }

                    // The quantity of the current row, added further down to its group's total to
                    // confer or total already conferred.
                    decimal quantidade = MainMod.drdecimal(myReader["QuantNormal"]);
                    // For example, product code 123 gives the key "K123". Rows of a
                    // reference-controlled product without lot control get ";"-separated
                    // attributes appended further down.
                    string identificador = string.Format("K{0}", myReader["Codigo"].ToString());




                    // Everything inside this block concerns only rows that are in the warehouse
                    // and location the scan was made for.
                    bool prelocalizacao = myReader["Armazem"].ToString().Equals(pro_arm) && myReader["Localizacao"].ToString().Equals(pro_loc);
                    if (prelocalizacao) // se esta no local pretendido------------------
                    {
                        // A row at the location with the scanned lot clears the flag so the block
                        // below takes its values. The result is the last such pre-invoice row, or
                        // else the first row at the location.
                        if (myReader["Lote"].ToString().Equals(lote))
                        {
                            localizacao = false;
                        }

                        if (!localizacao)
                        {
                            localizacao = true;
                            if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                            {
                                conf_preopeneg_preco = MainMod.drdecimal(myReader["Preco"]);
                                conf_preopeneg_precoaplicado = MainMod.drdecimal(myReader["PrecoAplicado"]);
                                conf_preopeneg_ivatabela = myReader["IvaTabela"].ToString();
                                conf_preopeneg_ivataxa = MainMod.drdecimal(myReader["IvaTaxa"]);
                                conf_preopeneg_terceiro = myReader["Terceiro"].ToString();
                                conf_preopeneg_desc1 = MainMod.drdecimal(myReader["DescontoPer1"]);
                                conf_preopeneg_desc2 = MainMod.drdecimal(myReader["DescontoPer2"]);
                                conf_preopeneg_desc3 = MainMod.drdecimal(myReader["DescontoPer3"]);
                                conf_preopeneg_obsLinha = myReader["ObsLinha"].ToString();
                                conf_preopeneg_vendedor = myReader["Vendedor"].ToString();
                                conf_preopeneg_ivaInc = MainMod.drint(myReader["IvaInc"]);
                                conf_preopeneg_unidade = myReader["Unidade"].ToString();
                                conf_preopeneg_isservico = MainMod.drint(myReader["Servico"]);
                                conf_preopeneg_isenta_irs_loja = MainMod.drint(myReader["ClienteIRS"]);
                                conf_preopeneg_taxairs = MainMod.drdecimal(myReader["TaxaIRS"]);
                                conf_preopeneg_outUniCod = myReader["OutUniCod"].ToString();
                                conf_preopeneg_outUniQuant = MainMod.drdecimal(myReader["OutUniQuant"]);
                                conf_preopeneg_pvp = myReader["PVPAplicado"].ToString();
                                conf_preopeneg_promocao = myReader["Promocao"].ToString();
                                conf_preopeneg_upcusto = MainMod.drdecimal(myReader["UPCusto"]);
                                conf_preopeneg_upcompra = MainMod.drdecimal(myReader["UpCompra"]);

                                pp_mc_arm_perc = MainMod.drdecimal(myReader["MC_Arm_Perc"]);
                                pp_mc_arm_valor = MainMod.drdecimal(myReader["MC_Arm_Valor"]);
                                pp_mc_farm_perc = MainMod.drdecimal(myReader["MC_Farm_Perc"]);
                                pp_mc_farm_valor = MainMod.drdecimal(myReader["MC_Farm_Valor"]);
                                pp_mc_farm_fee = MainMod.drdecimal(myReader["MC_Farm_Fee"]);
                                pp_mc_farm_inf = MainMod.drdecimal(myReader["MC_Farm_INF"]);
                                pp_mc_port1041 = MainMod.drdecimal(myReader["MC_Port1041"]);
                                pp_mc_precobase = MainMod.drdecimal(myReader["MC_PrecoBase"]);
                                pp_mc_valormargem = MainMod.drdecimal(myReader["MC_ValorMargem"]);
                                pp_mc_escalao = myReader["MC_Escalao"].ToString();
                                pp_mc_pvp = MainMod.drdecimal(myReader["MC_PVP"]);
                            }
                        }


                        // For a lot-controlled product, only rows with the scanned lot can be
                        // chosen. Pre-invoice and pos rows are tracked separately, and the "== 0"
                        // checks keep the first match in NumRegisto order.
                        if (conf_pre_controla_lote == 1)
                        {
                            if (myReader["Lote"].ToString().Equals(lote))
                            {
                                if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                                {
                                    // For a medical device, a pre-invoice row qualifies if its
                                    // serial equals the scanned serial or if the row has no serial
                                    // at all. In both cases the row's serial is kept.
                                    if (conf_pre_isdispMedic == 1)
                                    {
                                        if (myReader["Saft_SerialNumber"].ToString().Trim().Length > 0)
                                        {
                                            if (myReader["Saft_SerialNumber"].ToString().Equals(saft_serialnumber))
                                            {
                                                if (prelocalizacao) // se esta no local pretendido------------------
                                                {
                                                    if (conf_pre_numRegisto_aUtilizar == 0)
                                                    {
                                                        conf_pre_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                                        conf_pre_numero_serie_aUtilizar = myReader["Saft_SerialNumber"].ToString();
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (prelocalizacao) // se esta no local pretendido------------------
                                            {
                                                if (conf_pre_numRegisto_aUtilizar == 0)
                                                {
                                                    conf_pre_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                                    conf_pre_numero_serie_aUtilizar = myReader["Saft_SerialNumber"].ToString();
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A lot-controlled product that is not a medical device
                                        // takes the first pre-invoice row with the same lot. No
                                        // serial is recorded for it.
                                        if (conf_pre_numRegisto_aUtilizar == 0)
                                        {
                                            conf_pre_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                        }
                                    }
                                }
                                else
                                {
                                    // For pos-document rows, a medical device must also match the
                                    // scanned serial. The serial kept here is compared later to
                                    // reject a serial that was already collected.
                                    if (conf_pre_isdispMedic == 1)
                                    {
                                        if (myReader["Saft_SerialNumber"].ToString().Equals(saft_serialnumber))
                                        {
                                            if (conf_posneg_numRegisto_aUtilizar == 0)
                                            {
                                                conf_posneg_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                                conf_posneg_numero_serie_aUtilizar = myReader["Saft_SerialNumber"].ToString();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (conf_posneg_numRegisto_aUtilizar == 0)
                                        {
                                            conf_posneg_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                            conf_posneg_numero_serie_aUtilizar = myReader["Saft_SerialNumber"].ToString();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For a reference-controlled product without lot control, only a row
                            // whose eight attributes all equal the scanned ones is chosen. With no
                            // "== 0" check, the last matching row wins.
                            if (conf_pre_controla_ref == 1)
                            {
                                identificador += ";" + myReader["Estacao"].ToString() +
                                    ";" + myReader["Sexo"].ToString() +
                                    ";" + myReader["Referencia"].ToString() +
                                    ";" + myReader["Modelo"].ToString() +
                                    ";" + myReader["Cor"].ToString() +
                                    ";" + myReader["Tamanho"].ToString() +
                                    ";" + myReader["Comprimento"].ToString() +
                                    ";" + myReader["Fornece"].ToString();

                                if (myReader["Estacao"].ToString().Equals(estacao) &&
                                    myReader["Sexo"].ToString().Equals(sexo) &&
                                    myReader["Referencia"].ToString().Equals(referencia) &&
                                    myReader["Modelo"].ToString().Equals(modelo) &&
                                    myReader["Cor"].ToString().Equals(cor) &&
                                    myReader["Tamanho"].ToString().Equals(tamanho) &&
                                    myReader["Comprimento"].ToString().Equals(comprimento) &&
                                    myReader["Fornece"].ToString().Equals(fornece))
                                {
                                    if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                                    {
                                        conf_pre_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                    }
                                    else
                                    {
                                        conf_posneg_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                    }
                                }
                            }
                            else
                            {
                                // A product with neither lot nor reference control takes the last
                                // row at the location, kept separately for pre-invoice and pos
                                // rows.
                                if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                                {
                                    conf_pre_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                }
                                else
                                {
                                    conf_posneg_numRegisto_aUtilizar = MainMod.drint(myReader["NumRegisto"]);
                                }
                            }
                        }
                    } // se esta no loca pretendido------------------


                    // The first row of a key creates its group. Pre-invoice quantities add to
                    // QuantConferir and pos quantities add to QuantConferida. For example, pre
                    // rows of 6 and 4 and a pos row of 7 give 10 and 7.
                    if (!produtosConferidos.ContainsKey(identificador))
                    {
                        ContagensProdutos novoProd = new ContagensProdutos();
                        novoProd.Produto = myReader["Codigo"].ToString();
                        novoProd.ChaveLoteRef = identificador;

                        if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                        {
                            novoProd.QuantConferir = quantidade;
                        }
                        else
                        {
                            novoProd.QuantConferida = quantidade;
                            foreach (LinhaPreFac prep in novoProd.LinhasPreFac.Values)
                            {
                                if (!prep.identifica.Equals(myReader["IdentificaRelacionado"].ToString()))
                                {
                                    LinhaDesgaste ld = new LinhaDesgaste();
                                    ld.QuantNormal = quantidade;
                                    ld.Identifica = myReader["Identifica"].ToString();
                                    prep.LinhasDesgaste.Add(ld.Identifica, ld);
                                }
                            }
                        }
                        // Ties the pre-invoice line to its group, so the association step can
                        // later search the lines of each group.
                        if (nova_linha != null)
                        {
                            novoProd.LinhasPreFac.Add(nova_linha.NumRegisto, nova_linha);
                        }
                        

                        produtosConferidos.Add(identificador, novoProd);

                    }
                    else
                    {
                        if (myReader["Tipo"].ToString().Equals(prefac_tipo))
                        {
                            produtosConferidos[identificador].QuantConferir += quantidade;
                        }
                        else
                        {
                            produtosConferidos[identificador].QuantConferida += quantidade;
                            // A pos row is attached as a LinhaDesgaste to the pre-invoice line
                            // whose identifica equals the row's IdentificaRelacionado. Only
                            // pre-invoice lines already in the group are searched.
                            foreach (LinhaPreFac prep in produtosConferidos[identificador].LinhasPreFac.Values)
                            {
                                if (prep.identifica.Equals(myReader["IdentificaRelacionado"].ToString()))
                                {
                                    LinhaDesgaste ld = new LinhaDesgaste();
                                    ld.QuantNormal = quantidade;
                                    ld.Identifica = myReader["Identifica"].ToString();
                                    prep.LinhasDesgaste.Add(ld.Identifica, ld);
                                }
                            }
                        }

                        if (nova_linha != null)
                        {
                            // Keeps each NumRegisto in a group's line list only once.
                            if (!produtosConferidos[identificador].LinhasPreFac.ContainsKey(nova_linha.NumRegisto))
                            {
                                produtosConferidos[identificador].LinhasPreFac.Add(nova_linha.NumRegisto, nova_linha);
                            }
                        }
                        
                    }
                }
                myReader.Close();
                myReader.Dispose();


                // These dates stay empty unless the product is lot-controlled, and they are passed
                // on to both postings.
                string conf_pre_validade = "";
                string conf_pre_fabrico = "";

                // The lot must exist in TabLotes for this product and have both dates filled in;
                // otherwise the call is rejected. The parameters are cleared first because the
                // earlier @Produto entry would otherwise clash with the new one.
                if (conf_pre_controla_lote == 1)
                {
                    strSQL = new StringBuilder();

                    strSQL.AppendLine("Select DataFabrico, DataValidade ");
                    strSQL.AppendLine("From TabLotes With (NoLock) ");
                    strSQL.AppendLine("Where Codigo=@Lote and Produto = @Produto ");
                    Com1.Parameters.Clear();
                    Com1.Parameters.Add("@Lote", System.Data.SqlDbType.VarChar, 20).Value = lote;
                    Com1.Parameters.Add("@Produto", System.Data.SqlDbType.VarChar, 15).Value = produto;

                    Com1.CommandText = strSQL.ToString();

                    myReader = Com1.ExecuteReader();

                    if (myReader.Read())
                    {
                        conf_pre_fabrico = myReader["DataFabrico"].ToString();
                        conf_pre_validade = myReader["DataValidade"].ToString();
                    }
                    myReader.Close();
                    myReader.Dispose();

                    if (conf_pre_fabrico.Trim().Length == 0 || conf_pre_validade.Trim().Length == 0)
                    {
                        return "exp_Lote não encontrado!";
                    }
                }

                // Checked after the lot lookup. When no rows were read, the lot flag is still 0,
                // so a product missing from the pre-invoice reaches this message.
                if (!encontrouDoc)
                {
                    return "exp_O Produto não foi encontrado na pré-fatura!";
                }


                // Only the pre-invoice side is checked here. A reference-controlled scan must have
                // matched a pre-invoice row at the target location with identical attributes.
                if (conf_pre_controla_ref == 1 && conf_pre_numRegisto_aUtilizar == 0)
                {
                    return "exp_A referência recolhida não consta da pré-fatura!";
                }


                foreach (ContagensProdutos cont2 in produtosConferidos.Values)
                {
                    // With lot control the key holds only the product code. With reference control
                    // alone, the scanned attributes are appended so that the key lines up with the
                    // group built from row values.
                    string chaveRecolha = string.Format("K{0}", cont2.Produto);
                    if (conf_pre_controla_lote != 1 && conf_pre_controla_ref == 1)
                    {
                        chaveRecolha += ";" + estacao + ";" + sexo + ";" + referencia + ";" + modelo +
                            ";" + cor + ";" + tamanho + ";" + comprimento + ";" + fornece;
                    }
                    if (!chaveRecolha.Equals(cont2.ChaveLoteRef))
                    {
                        continue;
                    }
                    // Only the group of the scanned key is checked. For example, with QuantConferir 10,
                    // QuantConferida 7 and a scan of 4, the result is 10-11=-1, so the scan is
                    // rejected with "Tem 3 unidades".
                    if ((cont2.QuantConferir - (cont2.QuantConferida + quantrecolher)) < 0)
                    {
                        // When the group has no units left, the message drops the count and says
                        // no units remain.
                        if (cont2.QuantConferir - cont2.QuantConferida != 0)
                        { 
                            return "exp_A quantidade recolhida excede a quantidade a conferir.\nTem " + (cont2.QuantConferir - cont2.QuantConferida).ToString() + " unidades para recolher!";
                        }
                        else
                        {
                            return "exp_A quantidade recolhida excede a quantidade a conferir.\nNão tem mais unidades para recolher!";
                        }
                    }
                }



                // For a medical device whose serial may not repeat, any pos row already found for
                // this lot and serial at the location counts as already conferred. In every other
                // case the stored serial must be equal to the scanned one.
                if (saft_serialnumber.Trim().Length > 0)
                {
                    if (conf_pre_isdispMedic == 1 && conf_pre_dispMedRepSerie == 0)
                    {
                        if (conf_posneg_numRegisto_aUtilizar > 0)
                        {
                            return "exp_O dispositivo médico recolhido já se encontra conferido para o armazém selecionado!";
                        }
                    }
                    else
                    {
                        if (conf_posneg_numRegisto_aUtilizar > 0 && conf_posneg_numero_serie_aUtilizar.Equals(saft_serialnumber))
                        {
                            return "exp_O número de série indicado já foi recolhido!";
                        }
                    }
                }

                // Applies the same rule to the serial read from the barcode.
                if (codbarras_numserie.Trim().Length > 0)
                {
                    if (conf_pre_isdispMedic == 1 && conf_pre_dispMedRepSerie == 0)
                    {
                        if (conf_posneg_numRegisto_aUtilizar > 0)
                        {
                            return "exp_O dispositivo médico recolhido já se encontra conferido para o armazém selecionado!";
                        }
                    }
                    else
                    {
                        if (conf_posneg_numRegisto_aUtilizar > 0 && conf_posneg_numero_serie_aUtilizar.Equals(codbarras_numserie))
                        {
                            return "exp_O número de série indicado já foi recolhido!";
                        }
                    }
                }

                // At least one pre-invoice line must be able to take the whole scan. For example,
                // lines of 5 and 3 accept a scan of 4 but reject a scan of 6.
                bool existe_cabimento_para_linha = false;

                // A pre-invoice line that no group holds yet is added to the group that the inner
                // loop reached last. That group is the last value the dictionary yields.
                foreach (LinhaPreFac prep in prodPreFac.Values)
                {
                    bool encontrei = true;
                    ContagensProdutos encontrado = null;
                    foreach (ContagensProdutos conf in produtosConferidos.Values)
                    {
                        encontrado = conf;
                        if (conf.LinhasPreFac.ContainsKey(prep.NumRegisto))
                        {
                            encontrei = false;
                        }
                    }
                    if (encontrado != null)
                    {
                        if (encontrei)
                        {
                            encontrado.LinhasPreFac.Add(prep.NumRegisto, prep);
                        }
                    }

                    if (quantrecolher <= prep.QuantNormal)
                    {
                        existe_cabimento_para_linha = true;
                    }
                }

                if (!existe_cabimento_para_linha)
                {
                    return "exp_Não existe nenhuma linha no documento de conferência com cabimento para a quantidade indicada\nReparta o lançamento e tente novamente por favor!";
                }

                string conf_pre_identificamp_aUtilizar = "";
                string conf_pre_localizacao_aUtilizar = "";

                bool encontrouLinhaParaAssociar = false;
                #region tenta descobrir o que deve ser associado
                // Looks in each group for a pre-invoice line with quantity left, meaning
                // QuantNormal is greater than getTotalDesgastado(). It tries the same lot and
                // location first, then the same lot, then any line, and stops at the first group
                // that gives a match.
                foreach (ContagensProdutos cnt in produtosConferidos.Values)
                {
                    foreach (LinhaPreFac prep in cnt.LinhasPreFac.Values)
                    {
                        if (prep.QuantNormal > prep.getTotalDesgastado())
                        {
                            if (prep.lote.Equals(lote) && prep.locNeg.Equals(pro_loc))
                            {
                                conf_pre_identificamp_aUtilizar = prep.identifica;
                                // From here on conf_posneg_numRegisto_aUtilizar holds the chosen
                                // pre-invoice NumRegisto, because the duplicate checks that used
                                // the pos value have already run.
                                conf_posneg_numRegisto_aUtilizar = prep.NumRegisto;
                                conf_preopeneg_preco = prep.preco;
                                conf_preopeneg_precoaplicado = prep.precoaplicado;
                                conf_preopeneg_ivatabela = prep.ivaTabela;
                                conf_preopeneg_ivataxa = prep.ivaTaxa;
                                conf_preopeneg_desc1 = prep.desc1;
                                conf_preopeneg_desc2 = prep.desc2;
                                conf_preopeneg_desc3 = prep.desc3;
                                conf_preopeneg_obsLinha = prep.obsLinha;
                                conf_preopeneg_vendedor = prep.vendedor;
                                conf_preopeneg_ivaInc = prep.ivaInc;
                                conf_preopeneg_unidade = prep.unidade;
                                conf_preopeneg_taxairs = prep.taxaIRS;
                                conf_preopeneg_outUniCod = prep.outUniCod;
                                conf_preopeneg_outUniQuant = prep.outUniQuant;
                                conf_preopeneg_pvp = prep.pvp;
                                conf_preopeneg_promocao = prep.promocao;
                                conf_preopeneg_upcusto = prep.upcusto;
                                conf_preopeneg_upcompra = prep.upcompra;
                                
                                pp_mc_arm_perc = prep.mc_arm_perc;
                                pp_mc_arm_valor = prep.mc_arm_valor;
                                pp_mc_farm_perc = prep.mc_farm_perc;
                                pp_mc_farm_valor = prep.mc_farm_valor;
                                pp_mc_farm_fee = prep.mc_farm_fee;
                                pp_mc_farm_inf = prep.mc_farm_inf;
                                pp_mc_port1041 = prep.mc_port1041;
                                pp_mc_precobase = prep.mc_precobase;
                                pp_mc_valormargem = prep.mc_valormargem;
                                pp_mc_escalao = prep.mc_escalao;
                                pp_mc_pvp = prep.mc_pvp;

                                conf_pre_localizacao_aUtilizar = prep.locNeg;
                                encontrouLinhaParaAssociar = true;
                                break;
                            }
                        }
                    }

                    if (!encontrouLinhaParaAssociar)
                    {
                        // Second pass, reached only when no line in this group matched both lot
                        // and location.
                        foreach (LinhaPreFac prep in cnt.LinhasPreFac.Values)
                        {
                            if (prep.QuantNormal > prep.getTotalDesgastado())
                            {
                                if (prep.lote.Equals(lote))
                                {

                                    conf_pre_identificamp_aUtilizar = prep.identifica;
                                    conf_posneg_numRegisto_aUtilizar = prep.NumRegisto;
                                    conf_preopeneg_preco = prep.preco;
                                    conf_preopeneg_precoaplicado = prep.precoaplicado;
                                    conf_preopeneg_ivatabela = prep.ivaTabela;
                                    conf_preopeneg_ivataxa = prep.ivaTaxa;
                                    conf_preopeneg_desc1 = prep.desc1;
                                    conf_preopeneg_desc2 = prep.desc2;
                                    conf_preopeneg_desc3 = prep.desc3;
                                    conf_preopeneg_obsLinha = prep.obsLinha;
                                    conf_preopeneg_vendedor = prep.vendedor;
                                    conf_preopeneg_ivaInc = prep.ivaInc;
                                    conf_preopeneg_unidade = prep.unidade;
                                    conf_preopeneg_taxairs = prep.taxaIRS;
                                    conf_preopeneg_outUniCod = prep.outUniCod;
                                    conf_preopeneg_outUniQuant = prep.outUniQuant;
                                    conf_preopeneg_pvp = prep.pvp;
                                    conf_preopeneg_promocao = prep.promocao;
                                    conf_preopeneg_upcusto = prep.upcusto;
                                    conf_preopeneg_upcompra = prep.upcompra;
                                    
                                    pp_mc_arm_perc = prep.mc_arm_perc;
                                    pp_mc_arm_valor = prep.mc_arm_valor;
                                    pp_mc_farm_perc = prep.mc_farm_perc;
                                    pp_mc_farm_valor = prep.mc_farm_valor;
                                    pp_mc_farm_fee = prep.mc_farm_fee;
                                    pp_mc_farm_inf = prep.mc_farm_inf;
                                    pp_mc_port1041 = prep.mc_port1041;
                                    pp_mc_precobase = prep.mc_precobase;
                                    pp_mc_valormargem = prep.mc_valormargem;
                                    pp_mc_escalao = prep.mc_escalao;
                                    pp_mc_pvp = prep.mc_pvp;

                                    conf_pre_localizacao_aUtilizar = prep.locNeg;
                                    encontrouLinhaParaAssociar = true;
                                    break;

                                }
                            }
                            if (encontrouLinhaParaAssociar)
                            {
                                break;
                            }
                        }
                    }

                    if (!encontrouLinhaParaAssociar)
                    {
                        // Last pass: takes the first line of the group that still has quantity
                        // left, whatever its lot or location.
                        foreach (LinhaPreFac prep in cnt.LinhasPreFac.Values)
                        {
                            if (prep.QuantNormal > prep.getTotalDesgastado())
                            {
                                conf_pre_identificamp_aUtilizar = prep.identifica;
                                conf_posneg_numRegisto_aUtilizar = prep.NumRegisto;
                                conf_preopeneg_preco = prep.preco;
                                conf_preopeneg_precoaplicado = prep.precoaplicado;
                                conf_preopeneg_ivatabela = prep.ivaTabela;
                                conf_preopeneg_ivataxa = prep.ivaTaxa;
                                conf_preopeneg_desc1 = prep.desc1;
                                conf_preopeneg_desc2 = prep.desc2;
                                conf_preopeneg_desc3 = prep.desc3;
                                conf_preopeneg_obsLinha = prep.obsLinha;
                                conf_preopeneg_vendedor = prep.vendedor;
                                conf_preopeneg_ivaInc = prep.ivaInc;
                                conf_preopeneg_unidade = prep.unidade;
                                conf_preopeneg_taxairs = prep.taxaIRS;
                                conf_preopeneg_outUniCod = prep.outUniCod;
                                conf_preopeneg_outUniQuant = prep.outUniQuant;
                                conf_preopeneg_pvp = prep.pvp;
                                conf_preopeneg_promocao = prep.promocao;
                                conf_preopeneg_upcusto = prep.upcusto;
                                conf_preopeneg_upcompra = prep.upcompra;
                                
                                pp_mc_arm_perc = prep.mc_arm_perc;
                                pp_mc_arm_valor = prep.mc_arm_valor;
                                pp_mc_farm_perc = prep.mc_farm_perc;
                                pp_mc_farm_valor = prep.mc_farm_valor;
                                pp_mc_farm_fee = prep.mc_farm_fee;
                                pp_mc_farm_inf = prep.mc_farm_inf;
                                pp_mc_port1041 = prep.mc_port1041;
                                pp_mc_precobase = prep.mc_precobase;
                                pp_mc_valormargem = prep.mc_valormargem;
                                pp_mc_escalao = prep.mc_escalao;
                                pp_mc_pvp = prep.mc_pvp;

                                conf_pre_localizacao_aUtilizar = prep.locNeg;
                                encontrouLinhaParaAssociar = true;
                                // A line with a different lot resets the chosen pre-invoice record
                                // to 0, which skips the neg-document posting below.
                                if (!lote.Equals(prep.lote))
                                {
                                    conf_pre_numRegisto_aUtilizar = 0;
                                }
                                break;
                            }
                        }
                    }
                    if (encontrouLinhaParaAssociar)
                    {
                        break;
                    }
                }
                #endregion

                // A UDI is passed to the pos posting only for medical devices.
                if (conf_pre_isdispMedic == 0)
                {
                    udi = "";
                }
                // When the association step chose no line, or the chosen line had a blank
                // location, the neg posting uses the scanned location.
                if (conf_pre_localizacao_aUtilizar.Trim().Length == 0)
                {
                    conf_pre_localizacao_aUtilizar = pro_loc;
                }

                // Opened only after every check has passed, so a rejected scan never opens the
                // write connection.
                OConn2.Open();
                Com2.Connection = OConn2;



                // Set up with the same server, database and credentials. Its GetServerData result
                // is passed to both postings.
                FenraTroGest danocasa = new FenraTroGest();
                danocasa.Init(i_ser, i_db, i_l, i_p, util, "");

                string dados_globais = danocasa.GetServerData(OConn1, false);

                // These are filled through ref parameters. The first pair identifies the
                // neg-document line and the second pair the pos-document line.
                int identifica_gerado = 0;
                string identifica_gerado_str = "";

                int identifica_gerado2 = 0;
                string identifica_gerado_str2 = "";

                string formatado = "";

                // The neg-document line is posted only when a pre-invoice record is still chosen.
                // This posting passes empty serial numbers and uses the associated line's
                // location.
                if (conf_pre_numRegisto_aUtilizar != 0) // pode ocorrer qd a linha na fatura é serviços por exemplo e nao é stock
                {
                    formatado = danocasa.LancaLinhaMovProComCalc("",
                        neg_tipo,
                        neg_numero,
                        dados_globais, //agrupar dados globais do extra
                        conf_preopeneg_terceiro,
                        produto,
                        pro_arm,
                        quantrecolher,
                        conf_preopeneg_preco,
                        conf_preopeneg_desc1,
                        conf_preopeneg_desc2,
                        conf_preopeneg_desc3,
                        conf_preopeneg_obsLinha,
                        conf_pre_localizacao_aUtilizar, // localizacao
                        lote,
                        conf_pre_validade,
                        conf_pre_fabrico,
                        estacao,
                        sexo,
                        referencia,
                        modelo,
                        cor,
                        tamanho,
                        comprimento,
                        fornece,
                        util, //2
                        conf_preopeneg_vendedor,
                        conf_preopeneg_ivatabela,
                        conf_preopeneg_ivataxa,
                        conf_preopeneg_ivaInc,
                        conf_preopeneg_unidade,
                        conf_preopeneg_isservico,
                        isdiverso, //eh diverso 0 ou 1 apenas
                        conf_preopeneg_isenta_irs_loja,//ise 0 ou 1 apenas
                        conf_preopeneg_taxairs,
                        conf_preopeneg_outUniCod,
                        conf_preopeneg_outUniQuant,
                        conf_preopeneg_pvp,
                        conf_preopeneg_promocao,
                        conf_preopeneg_upcusto,
                        conf_preopeneg_upcompra,
                        0,
                        0,
                        "",
                        "",

                        pp_mc_arm_perc,
                        pp_mc_arm_valor,
                        pp_mc_farm_perc,
                        pp_mc_farm_valor,
                        pp_mc_farm_fee,
                        pp_mc_farm_inf,
                        pp_mc_port1041,
                        pp_mc_precobase,
                        pp_mc_valormargem,
                        pp_mc_escalao,
                        pp_mc_pvp,

                        codbarras_tipo,
                        codbarras_produto,
                        "",
                        codbarras_datavalidade,
                        codbarras_numeronacional,

                        "AUtil - Conferência e Separação de Mercadoria",
                        "ST",
                        false,
                        ref identifica_gerado,
                        ref identifica_gerado_str,
                        false,
                        conf_preopeneg_precoaplicado);

                    // A non-empty result is returned as it is. Nothing else has been written by
                    // this method at this point.
                    if (formatado.Trim().Length != 0)
                    {
                        return formatado;
                    }
                }


                // The pos-document line always uses the scanned location and carries the scanned
                // serial, UDI and barcode serial.
                formatado = danocasa.LancaLinhaMovProComCalc("",
                        pos_tipo,
                        pos_numero,
                        dados_globais, //agrupar dados globais do extra
                        conf_preopeneg_terceiro,
                        produto,
                        pro_arm,
                        quantrecolher,
                        conf_preopeneg_preco,
                        conf_preopeneg_desc1,
                        conf_preopeneg_desc2,
                        conf_preopeneg_desc3,
                        conf_preopeneg_obsLinha,
                        pro_loc, // localizacao
                        lote,
                        conf_pre_validade,
                        conf_pre_fabrico,
                        estacao,
                        sexo,
                        referencia,
                        modelo,
                        cor,
                        tamanho,
                        comprimento,
                        fornece,
                        util, //2
                        conf_preopeneg_vendedor,
                        conf_preopeneg_ivatabela,
                        conf_preopeneg_ivataxa,
                        conf_preopeneg_ivaInc,
                        conf_preopeneg_unidade,
                        conf_preopeneg_isservico,
                        isdiverso, //eh diverso 0 ou 1 apenas
                        conf_preopeneg_isenta_irs_loja,//ise 0 ou 1 apenas
                        conf_preopeneg_taxairs,
                        conf_preopeneg_outUniCod,
                        conf_preopeneg_outUniQuant,
                        conf_preopeneg_pvp,
                        conf_preopeneg_promocao,
                        conf_preopeneg_upcusto,
                        conf_preopeneg_upcompra,
                        0,
                        0,
                        saft_serialnumber,
                        udi,

                        pp_mc_arm_perc,
                        pp_mc_arm_valor,
                        pp_mc_farm_perc,
                        pp_mc_farm_valor,
                        pp_mc_farm_fee,
                        pp_mc_farm_inf,
                        pp_mc_port1041,
                        pp_mc_precobase,
                        pp_mc_valormargem,
                        pp_mc_escalao,
                        pp_mc_pvp,

                        codbarras_tipo,
                        codbarras_produto,
                        codbarras_numserie,
                        codbarras_datavalidade,
                        codbarras_numeronacional,

                        "AUtil - Conferência e Separação de Mercadoria",
                        "ST",
                        true,
                        ref identifica_gerado2,
                        ref identifica_gerado_str2,
                        true,
                        conf_preopeneg_precoaplicado);

                // On a failed pos posting, the rows written for the neg line are removed from
                // MovProduto, ImpostosMovProduto and MovProdutoOutrosDados in one transaction, and
                // the helper's message is returned.
                if (formatado.Trim().Length != 0)
                {
                    //apagar a linha inserida
                    oTrans = OConn2.BeginTransaction();
                    Com2.Transaction = oTrans;
                    Com2.Parameters.Add("@NumRegisto", System.Data.SqlDbType.Int).Value = identifica_gerado;
                    Com2.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica_gerado_str;
                    Com2.CommandText = "Delete from MovProduto Where NumRegisto=@NumRegisto";
                    Com2.ExecuteNonQuery();

                    Com2.CommandText = "Delete from ImpostosMovProduto Where Identifica = @Identifica";
                    Com2.ExecuteNonQuery();

                    Com2.CommandText = "Delete from MovProdutoOutrosDados Where IdentificaMP = @Identifica";
                    Com2.ExecuteNonQuery();

                    oTrans.Commit();
                    oTrans.Dispose();
                    oTrans = null;

                    tostring = formatado;
                }
                else
                {
                    // On success, the conference is marked with state 'U' and the user. Then the
                    // new pos line is linked to the chosen pre-invoice line, and the new neg line
                    // is linked to the pos line.
                    oTrans = OConn2.BeginTransaction();
                    Com2.Transaction = oTrans;
                    Com2.Parameters.Add("@PreFac_Tipo", System.Data.SqlDbType.VarChar, 3).Value = prefac_tipo;
                    Com2.Parameters.Add("@PreFac_Numero", System.Data.SqlDbType.VarChar, 8).Value = prefac_numero;
                    Com2.Parameters.Add("@PreFac_Ano", System.Data.SqlDbType.VarChar, 4).Value = prefac_ano;
                    Com2.Parameters.Add("@Util", System.Data.SqlDbType.VarChar, 2).Value = util;
                    Com2.CommandText = "Update MovConferencia Set UtilizadorAutil=@Util, Estado='U' Where PreFac_Tipo = @PreFac_Tipo and PreFac_Numero = @PreFac_Numero and PreFac_Ano = @PreFac_Ano ";
                    Com2.ExecuteNonQuery();

                    // Cleared because the next statement reuses the name @Identifica with a
                    // different value.
                    Com2.Parameters.Clear();
                    Com2.Parameters.Add("@IdentificaRel", System.Data.SqlDbType.VarChar, 40).Value = conf_pre_identificamp_aUtilizar;
                    Com2.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica_gerado_str2;
                    Com2.CommandText = "Update MovProduto Set IdentificaRelacionado=@IdentificaRel Where Identifica=@Identifica";
                    Com2.ExecuteNonQuery();



                    Com2.Parameters.Clear();
                    Com2.Parameters.Add("@IdentificaRel", System.Data.SqlDbType.VarChar, 40).Value = identifica_gerado_str2;
                    Com2.Parameters.Add("@Identifica", System.Data.SqlDbType.VarChar, 40).Value = identifica_gerado_str;
                    Com2.CommandText = "Update MovProduto Set IdentificaRelacionado=@IdentificaRel Where Identifica=@Identifica";
                    Com2.ExecuteNonQuery();



                    oTrans.Commit();
                    oTrans.Dispose();
                    oTrans = null;

                    // For example, a pos line with NumRegisto 5012 returns "5012:" followed by its
                    // identifica.
                    tostring = string.Format("{0}:{1}", identifica_gerado2.ToString(), identifica_gerado_str2);
                }
                
            }
            catch (Exception err)
            { //fim processo
                    // Also reached when a write step throws. The finally block below then rolls
                    // back any transaction still open.
                    return ("exp_" + err.Message);
            }
            finally
            {
                // Is non-null only if an exception struck between BeginTransaction and Commit.
                if (oTrans != null)
                {
                    oTrans.Rollback();
                    oTrans.Dispose();
                }
                Com2.Dispose();
                Com1.Dispose();
                // Each connection is closed only if it is still open, so OConn2 is skipped when
                // validation ended the call before it was opened.
                if (OConn1.State == System.Data.ConnectionState.Open)
                {
                    OConn1.Close();
                    OConn1.Dispose();
                }
                if (OConn2.State == System.Data.ConnectionState.Open)
                {
                    OConn2.Close();
                    OConn2.Dispose();
                }
            }
            // Reached only after the write step has filled tostring with the success result or the
            // posting helper's message.
            return tostring;
        }
    }
}
