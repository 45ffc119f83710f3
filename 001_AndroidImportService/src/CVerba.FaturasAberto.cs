/*
 * Posts one line of an open customer invoice and supports it with totals, tax sums, side data and
 * price lookups. LancaLinhaFaturasAberto checks the user, unit, stock, accounting period and
 * price, then computes net, discount, VAT and IRS amounts. If the line already exists it deletes
 * it, then posts the new line through LancLinhasMovPro inside a transaction on its own connection.
 * TotaisDocumentosAbertos totals a user's open lines by VAT table, calling the two
 * ImpostosMovProduto sum methods once per line. The remaining methods write a serial number beside
 * a posted line, apply a client surcharge to a price, and read a price from the product record or
 * the movement history. Connections come from the m_sql* fields, and rounding uses
 * m_gintCasaDecPreco and m_gintCasaDec.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    internal partial class CVerba
    {
        /// <summary>
        /// Returns a string that starts with "exp_" when a check refuses the line, and otherwise
        /// returns strErro. Each early return closes conn first. All checks and lookups run before
        /// the transaction starts. Editing a line is done as a delete followed by a new post, and
        /// the old line's quantity is counted back into the stock check.
        /// </summary>
        public string LancaLinhaFaturasAberto(string identifica, //0-Para controlo do Saft (Lancamentos com parametrização do documento)-1- Para Lancamentos sem identificador, ou Quando começo nova linha
                                              string tipomov, //tipo de movimento para lancar na linha
                                              string cliente, //cliente ou fornecedor
                                              string produto, //Produto a lancar na linha
                                              decimal quantidade, //Quantidade doBase 0 do produto para lancar na linha
                                              decimal preco, //Preco Base
                                              decimal d1, //Desconto 1 em percentagem
                                              decimal d2, //Desconto 2 em percentagem
                                              decimal d3, // Desconto 3 em percentagem
                                              string observacoes, //Campo adicional para colocar observações na movimentação
                                              string localizacao,//Localização 1 
                                              string ref0, //Referencia 0 Do produto
                                              string ref1, // Referencia 1 do produto
                                              string refdtvalidade, //Data de validade
                                              string utilizador,//Utilizador que esta a fazer a linha
                                              string vendedor,//Para gravar na linha o vendedor. Se estiver vazio busca as prefrencias do cliente, ou se não tiver busca a configuração do utilizador.
                                              string tabiva,//Tabela de Iva que se pretende aplicar na Linha.
                                              decimal taxaiva,// Taxa de Iva na percentagem à aplicar na linha e que corresponde com a tabela de iva.
                                              int ivaincluido,//Flag para controlar se Iva esta incluido no preco de Venda
                                              string unidadevenda,//Unidade de venda (cx,embl,emlq,un) 
                                              int produtoservicos, //flag = 1 para o produto ser um serviço
                                              int produtodiversos, //flag = 1 para o produto ser de diversos
                                              int clienteirs,//flag = 1 para o cliente ser obrigado a reter IRS.
                                              decimal clienteirstaxa,//Taxa de Irs para aplicar ao lanamento
                                              string outunicod, //código da unidade alternativa caso o produto use outros códigos de unidade
                                              decimal outuniquant, //quantidade da unidade alternativa
                                              string strPvp,
                                              string produtoempromocao,
                                              decimal pcusto,
                                              decimal pcompra,
                                              int atualizacustospdiversos,
                                              decimal descontopromocaovalor,
                                              string saft_serialnumber
                                              )
        {
            // This is the final return value. It stays empty unless CtrlExistencia writes a
            // message into it through ref.
            string strErro = "";
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            conn.Open();

            SqlCommand cmd = new SqlCommand();

            // Starts as true, so an empty identifica (a new line) skips the lookup and passes.
            // Only a non-empty identifica must match a MovProduto row owned by the same
            // utilizador.
            bool blnExisteRegisto = true;

            #region Verificações
            //Verificacoes se o número de identificador existe senão vou inserir.
            if (identifica.Trim().Length > 0)
            {
                blnExisteRegisto = false;
                cmd.Connection = conn;
                cmd.CommandText = "Select NumRegisto from MovProduto Where identifica=@identifica and utilizador=@utilizador";
                cmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                cmd.Parameters.Add("@utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;

                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    blnExisteRegisto = true;
                }
                dr.Close();
            }

            if (blnExisteRegisto == false)
            {
                //Não existe, não vou inserir e retorno que encontrou um erro.
                conn.Close();
                return "exp_" + "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.";
            }

            cmd.Parameters.Clear();

            string strHora = "";
            string strData = "";
            // Fills strData and strHora by ref from the open document of this client, movement
            // type and user. VerDatas later checks strData, and its first four characters are
            // passed on as the year.
            GetDataHoraDocAberto(conn, cliente, tipomov, utilizador, ref strData, ref strHora);


            // When ControlaUnidades returns false for this unit and quantity, the line is refused
            // with the unit-quantity message.
            if (ControlaUnidades(conn, unidadevenda, quantidade, produto, "", "", true) == false)
            {
                conn.Close();
                return "exp_" + "A T E N Ç Ã O !\nEsta Unidade apenas permite a movimentação de quantidades unitárias.";
            }

            #region Carregar quantidade atual do documento em aberto
            // Quantity already held by the line being edited. That line is deleted before the new
            // one is posted, so this amount is added back to the available balance in the stock
            // check below.
            decimal curQtyBaseAtual = MainMod.drdecimal(ResultaCampo("MovProduto", "QuantNormal", "Identifica", identifica, "", conn));
            #endregion

            //Controlo da existencia - depois de ter a quantidade
            //existencia depois desta venda.
            decimal curSaldoHistAnt = SaldoProduto_STR_PRC(produto, localizacao, ref0, ref1, refdtvalidade);

            //ctrlexistencia=1 e 2 - Bloqueio de venda do produto se não tiver Saldo
            #region Variáveis de parametrização com base no Tipo de Movimento
            //Currespondente a tabtipomov

            string curAfectaCli = "NA";
            string curAfectaForn = "NA";
            string curAfectaStk = "NA";

            // A fresh command reads how the movement type affects client, supplier and stock. If
            // tipomov has no row, all three stay "NA", and a stock value of "NA" skips the stock
            // check.
            cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select afectacli,afectafor,afectastk,afectacaixa from tabtipomov where codigo=@codigo";
            cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 3).Value = tipomov;
            SqlDataReader drTipMov = cmd.ExecuteReader();
            if (drTipMov.Read())
            {
                curAfectaCli = drTipMov["afectacli"].ToString();
                curAfectaForn = drTipMov["afectafor"].ToString();
                curAfectaStk = drTipMov["afectastk"].ToString();
            }
            drTipMov.Close();

            #endregion

            #region Rever lógica dos vendedores

            // With no seller given, GET_Vendedor_str chooses one from the client, product and
            // user. It receives cmd, so CommandType is set back to Text afterwards before cmd is
            // used for plain SQL again.
            if (vendedor.Trim().Length == 0)
            {
                vendedor = GET_Vendedor_str(cmd, cliente, produto, utilizador);
                cmd.CommandType = CommandType.Text;
            }

            #endregion

            //Paragem caso não haja existencias
            if (curAfectaStk.Equals("NA") == false)
            {
                // The check runs only for movement types that affect stock, and only when
                // CtrlExistencia returns true for this product. Example: balance 3 and 2 already
                // on the line allow a quantity of 5 (3+2 is not less than 5), but refuse 6.
                strErro = "";
                if (CtrlExistencia(conn, produto, localizacao, ref0, ref1, refdtvalidade, curSaldoHistAnt, ref strErro))
                {
                    if ((curSaldoHistAnt + curQtyBaseAtual) < quantidade)
                    {
                        conn.Close();
                        return "exp_Não tem existência suficiente para este produto!"; //Movimento que afecta stocks
                    }
                }
            }


            //Verificar Datas - Data do sistema está dentro dos limiter do período contabilístico definidos no tabconfg
            string strErro2 = VerDatas(strData, conn);
            // VerDatas returns a non-empty message when strData is outside the accounting period,
            // and that message is returned with the "exp_" prefix.
            if (strErro2.Trim().Length > 0)
            {
                conn.Close();
                return "exp_" + strErro2;
            }

            // VerificaPrecos_bln receives the price and the three discount percentages. A false
            // result refuses the line with the message about the net price being below cost.
            if (VerificaPrecos_bln(conn, produto, preco, d1, d2, d3, tipomov, cliente) == false)
            {
                conn.Close();

                //Não permite gravar por Preço Líquido Inferior ao preco de custo!
                return "exp_" + "O Preço Líquido do lançamento é inferior ao Preço de Custo.";
            }
            #endregion

            #region Loads Adicionais

            string curFornecExt = "";
            string strDescricao = "";
            string OutrosCodigos = "";
            string outunicod_pd = "";
            int controloref = 0;

            string strSaft_serialnumbert = "";

            cmd = new SqlCommand();
            cmd.Connection = conn;
            // If the product code has no row, description, external supplier, outunidades and
            // controloref keep their empty or zero defaults.
            cmd.CommandText = "Select descricao,forneceexterno,controloref,outunidades, saft_serialnumber, saft_serialnumbert  from produtos where codigo=@codigo";
            cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 15).Value = produto;

            SqlDataReader drProd = cmd.ExecuteReader();
            if (drProd.Read())
            {
                strDescricao = drProd["descricao"].ToString();
                controloref = MainMod.drint(drProd["controloref"]);
                curFornecExt = drProd["forneceexterno"].ToString();
                OutrosCodigos = drProd["outunidades"].ToString();
                outunicod_pd = drProd["saft_serialnumber"].ToString();
                strSaft_serialnumbert = drProd["saft_serialnumbert"].ToString();
            }
            drProd.Close();

            // Only products whose outunidades is "1" keep the alternative unit code and quantity
            // passed in; for any other product both are cleared.
            if (OutrosCodigos.Equals("1") == false)
            {
                outunicod = "";
                outuniquant = 0;
            }

            #endregion

            //Informação nas Variáveis da tabtipomov
            #region Cálculos

            //Determinação do preco em Iliquido (sem Iva Incluido)
            decimal curTotalPrecoLinha = preco;
            decimal CurPrecoTabela = preco;

            // Takes VAT out of a VAT-inclusive price. Example: 12.30 at 23% gives 12.30 / 1.23 =
            // 10.00, rounded to m_gintCasaDecPreco places. CurPrecoTabela still holds the original
            // 12.30.
            if (ivaincluido == 1)
            {
                //Subtrai o Iva Incluido - preco que me veio da bd de produtos
                curTotalPrecoLinha = MainMod.ArredondaVal(curTotalPrecoLinha / (1 + ((taxaiva / 100))), m_gintCasaDecPreco, (int)AbsModule.TipoArredondamento.SEMPRE_ARRED, 0); ;
            }

            //Só para que consiga trazer os cálculos de desconto 100% certos quando não tenho controlo de Preços e acontece quando corre a rotina de AplicaPrecoTabela

            curTotalPrecoLinha = MainMod.ArredondaVal(curTotalPrecoLinha, m_gintCasaDecPreco, (int)AbsModule.TipoArredondamento.SEMPRE_ARRED, 0);
            // Gross line value before discounts. Example: unit price 10.00 and quantity 2 give
            // 20.00, then client rounding is applied through Arredonda_Valores.
            decimal curTotalIliquido = curTotalPrecoLinha * quantidade;
            curTotalIliquido = Arredonda_Valores(conn, "C", cliente, curTotalIliquido, TipoArredondamento.ValorProdutos_Iliquido);

            decimal curTotalIVA = 0;
            // Discounts cascade: each percentage applies to what the previous ones left, and each
            // amount is rounded to 4 places. Example on 20.00: d1 10% = 2.00, d2 5% of 18.00 =
            // 0.90, d3 0% = 0, so the total discount is 2.90.
            decimal curTotalDescontoU1 = MainMod.ArredondaVal((((curTotalIliquido * d1) / 100)), 4, 1, 0);
            decimal curTotalDescontoU2 = MainMod.ArredondaVal((((curTotalIliquido - curTotalDescontoU1) * d2) / 100), 4, 1, 0);
            decimal curTotalDescontoU3 = MainMod.ArredondaVal((((curTotalIliquido - (curTotalDescontoU1 + curTotalDescontoU2)) * d3) / 100), 4, 1, 0);
            decimal curTotalDesconto = curTotalDescontoU1 + curTotalDescontoU2 + curTotalDescontoU3;

            curTotalDesconto = Arredonda_Valores(conn, "C", cliente, curTotalDesconto, TipoArredondamento.ValorProdutos_Desconto);

            // VAT is charged on the value after discounts. Continuing the example: (20.00 - 2.90)
            // * 23% = 3.933, before the client's VAT rounding.
            curTotalIVA = (curTotalIliquido - curTotalDesconto) * (taxaiva / 100);
            curTotalIVA = Arredonda_Valores(conn, "C", cliente, curTotalIVA, TipoArredondamento.ValorProdutos_IVA);

            // A discount given as a value replaces d1..d3. It is turned into a single percentage
            // in d1, and its amount comes back by reference as the first discount amount.
            if (descontopromocaovalor > 0)
            {
                d1 = 0;
                d2 = 0;
                d3 = 0;
                //Vai passar o Desconto em VALOR para PERCENTAGEM (CALCULANDO SEMPRE EM PERCENTAGEM PARA D1)
                decimal curTotalDescontoUaux = 0;
                // DescontoVALOR_to_PERC converts the value discount into a percentage that becomes
                // d1. It returns the matching amount through curTotalDescontoUaux, starting from
                // CurPrecoTabela, the price as received.
                d1 = DescontoVALOR_to_PERC(conn, taxaiva, ivaincluido, cliente, descontopromocaovalor, quantidade, CurPrecoTabela, ref curTotalDescontoUaux);
                curTotalDescontoU1 = curTotalDescontoUaux;
                curTotalDescontoU2 = 0;
                curTotalDescontoU3 = 0;

                curTotalDesconto = curTotalDescontoU1 + curTotalDescontoU2 + curTotalDescontoU3;
                curTotalDesconto = Arredonda_Valores(conn, "C", cliente, curTotalDesconto, TipoArredondamento.ValorProdutos_Desconto);
            }

            // The cash register is read for m_gstrUtilizador, not for the utilizador parameter of
            // this call.
            string strCaixa = ResultaCampo("Utilconfgeral", "Caixa", "Utilizador", m_gstrUtilizador, "", conn).ToString();

            // The VAT in curTotalIVA was computed before a value discount replaced the discount
            // amounts. It still reflects the d1..d3 discount.
            decimal curTotalT = curTotalIliquido - curTotalDesconto + curTotalIVA;


            //Só Calcula com IRS se configuração do produto for 1
            decimal curIVAIliq = 0;

            if (MainMod.drint(ResultaCampo("Utilconfgeral", "VerificaValorIliq", "Utilizador", m_gstrUtilizador, "", conn)) == 1)
            {
                curIVAIliq = CurPrecoTabela * quantidade;
                curIVAIliq = Arredonda_Valores(conn, "C", cliente, curIVAIliq, TipoArredondamento.ValorProdutos_Iliquido);

                if (curTotalIliquido != curIVAIliq)
                {
                }

            }

            #endregion

            // conn2 is a second connection handed to LancLinhasMovPro. The transaction below
            // belongs to conn and covers the commands run through cmd.
            SqlConnection conn2 = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            conn2.Open();
            // The transaction begins only after every validation read on conn. cmd runs on conn,
            // so ADO.NET requires cmd.Transaction to be set before cmd executes again.
            SqlTransaction trans = conn.BeginTransaction();
            cmd.Transaction = trans;

            #region Código que envolve o cálculo dos produtos Pelo IRS e obtem error esta por desenvolver
            //Este cálculo é necessário para se apurar a pedaco do IRS ANTES do upt.

            CVerba.TAjudaMovPro vintAjudaMovPro = new TAjudaMovPro();

            //Cálculo é feito apenas se produtoservicos=1 que é controlado dentro da sendmovprodutopfolha
            if ((produtoservicos == 1 && clienteirs == 1))
            {
                // IRS applies only when the product is a service and the client withholds IRS. The
                // base is the net after discount, for example 17.10 at 25%, giving 4.275 before
                // rounding to m_gintCasaDec places.
                vintAjudaMovPro.curTaxaIRS = clienteirstaxa;
                vintAjudaMovPro.curIncidIRS = curTotalIliquido - curTotalDesconto;
                vintAjudaMovPro.curValorIRS = MainMod.ArredondaVal(((curTotalIliquido - curTotalDesconto) * clienteirstaxa) / 100, m_gintCasaDec, 1);
            }
            else
            {
                vintAjudaMovPro.curTaxaIRS = 0;
                vintAjudaMovPro.curIncidIRS = 0;
                vintAjudaMovPro.curValorIRS = 0;
            }
            // The helper carries references, IRS data and the promotion details into
            // LancLinhasMovPro by ref, and it returns the posted record number in
            // lngRetornaNumRegistoMovProduto.
            vintAjudaMovPro.Ref0 = ref0;
            vintAjudaMovPro.Ref1 = ref1;
            vintAjudaMovPro.RefDtValidade = refdtvalidade;
            vintAjudaMovPro.curValorIliq = curTotalIliquido;
            vintAjudaMovPro.curValorDescontoUnitario = descontopromocaovalor;
            vintAjudaMovPro.strPromocao = produtoempromocao;
            vintAjudaMovPro.Identifica = ""; //Número de identificador na tabela dos movimentos
            vintAjudaMovPro.strUtilizador = utilizador;
            #endregion

            //Suportar lanctos com produtos de diversos esteja e não esteja no carrinho de compras.
            string strProdutoDiversos = "N";

            // Turns the integer flag into the "S"/"N" form that LancLinhasMovPro expects for
            // miscellaneous products.
            if (produtodiversos == 1)
            {
                strProdutoDiversos = "S";
            }


            // When editing, finds the existing row by identifica alone, since ownership was
            // checked at the start. EliminaLinhaProdutoFactura deletes it before the new line is
            // posted, and that deletion is why curQtyBaseAtual was added to the stock balance.
            if (identifica.Trim().Length > 0)
            {
                int cintNumRegisto = 0;
                cmd.CommandText = "Select numregisto from movproduto where identifica=@identifica ";
                cmd.Parameters.Add("@identifica", System.Data.SqlDbType.VarChar, 50).Value = identifica;
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    cintNumRegisto = MainMod.drint(dr["numregisto"]);

                    if (cintNumRegisto != 0)
                    {
                        EliminaLinhaProdutoFactura(cintNumRegisto);
                    }
                }
                dr.Close();
            }


            // LancLinhasMovPro receives CurPrecoTabela (the price as received, not the
            // VAT-stripped one), the amounts computed above, and strData.Substring(0, 4) as the
            // year, so strData needs at least four characters. A false result leaves the
            // transaction uncommitted.
            decimal curOutrosTotais, curOutrosValoresIVA, curOutrosIRS;
            curOutrosTotais = 0;
            curOutrosValoresIVA = 0;
            curOutrosIRS = 0;


            //Aqui envia dados para o upt => Processo lancamento de Faturas
            //===============================================================================================
            if (LancLinhasMovPro(conn2, cmd, "VAUTIL - Faturação de Clientes", produto, strDescricao,
                                                  tipomov, "", strData.Substring(0, 4), strData, CurPrecoTabela, quantidade, tabiva,
                                                  taxaiva, curTotalIVA, d1, d2, d3, curTotalDescontoU1, curTotalDescontoU2,
                                                  curTotalDescontoU3, 0, curTotalDesconto, 0, 0,
                                                  strPvp, //precoaplicado
                                                  0, //pvpaplicado
                                                  0, cliente, "C", unidadevenda,
                                                  vendedor, curAfectaCli, "", curAfectaStk, strCaixa,
                                                  "FC", "", "", "", observacoes, "N", strProdutoDiversos, localizacao, m_gstrCambio, 1, ref vintAjudaMovPro,
                                                  true, out curOutrosTotais, out curOutrosValoresIVA, out curOutrosIRS)
                == false)
            {

            }
            else
            {
                //Em produtos que são de diversos é possível gravar preços via wesifac wk22
                //curPrecoVendaSDesconto = pvpaplicado
                //CurPrecoTabela = preco
                if (produtodiversos == 1)
                {
                    // For miscellaneous products with cost updating switched on, the new row's
                    // purchase, cost and average cost are overwritten. pcusto goes into both
                    // UPCusto and PMCusto, and the row is found by the record number that
                    // LancLinhasMovPro returned.
                    if (atualizacustospdiversos == 1)
                    {
                        cmd.Parameters.Clear();
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@pcusto", System.Data.SqlDbType.Money).Value = pcusto;
                        cmd.Parameters.Add("@pcompra", System.Data.SqlDbType.Money).Value = pcompra;
                        cmd.Parameters.Add("@pmcusto", System.Data.SqlDbType.Money).Value = pcusto;
                        cmd.Parameters.Add("@numregisto", System.Data.SqlDbType.Int).Value = vintAjudaMovPro.lngRetornaNumRegistoMovProduto;
                        cmd.CommandText = "Update MovProduto set UPCompra=@pcompra,UPCusto=@pcusto,PMCusto=@pcusto where NumRegisto=@numregisto";
                        cmd.ExecuteNonQuery();
                    }
                }
                // The commit happens only when posting succeeds. Otherwise conn is closed below
                // with the transaction still pending, and ADO.NET rolls it back when the
                // connection closes.
                trans.Commit();
            }

            conn.Close();
            conn.Dispose();
            conn2.Close();
            conn2.Dispose();

            return strErro;

        }

        #region Totais Para PFolha e Stock

        //*****************************
        //Retorna um decimal correspondendo ao imposto dos movimentos.
        public decimal Get_Imposto_ImpostosMovProduto(SqlConnection conn, string strProduto, string strIdentifica,
                                                      string strCliFor, string strTerceiro, string strTipo,
                                                      string strNumero, string strAno, bool blnComIVA, string strSQL_Extra,
                                                      bool blnDocAnulado)
        {

            // Sums the Imposto column of the tax rows that match the document keys and returns 0
            // when no row matches.
            decimal curTotalImposto = 0;
            DataTable dt = new DataTable();

            StringBuilder sb = new StringBuilder();
            string script = "";

            // A cancelled document is read from the LOG_ copy of the tax table instead of the live
            // table.
            if (blnDocAnulado)
                script = "LOG_";

            sb.Append("Select Imposto from ");
            sb.Append(script);
            sb.Append("ImpostosMovProduto With (NoLock) where  Tipo=@tipo and Numero=@numero and Ano=@ano and CliFor=@clifor and Terceiro=@terceiro ");

            // blnComIVA picks taxes that have a VAT table (TabIva not empty) or taxes without one
            // (TabIva empty). TotaisDocumentosAbertos uses both sets in different ways.
            if (blnComIVA)
                sb.Append(" and TabIva<>''");
            else
                sb.Append(" and TabIva=''");

            // Supplier documents count only tax rows marked Processa='S'.
            if (strCliFor.Equals("F"))
                sb.Append(" and Processa='S' ");

            // The product and identifica filters, and their parameters, are added only when the
            // values are non-blank, so a blank value widens the sum to the whole document.
            if (strProduto.Trim().Length > 0)
                sb.Append(" and Produto=@produto ");

            if (strIdentifica.Trim().Length > 0)
                sb.Append(" and Identifica=@identifica ");

            // strSQL_Extra is appended verbatim after the filters, so it must be SQL text that
            // continues the WHERE clause, or an empty string.
            sb.Append(strSQL_Extra);
            sb.Append(" Order By CodigoImposto ");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            if (strProduto.Trim().Length > 0)
                cmd.Parameters.Add("@produto", SqlDbType.VarChar).Value = strProduto;
            if (strIdentifica.Trim().Length > 0)
                cmd.Parameters.Add("@identifica", SqlDbType.VarChar).Value = strIdentifica;
            cmd.CommandText = sb.ToString();

            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            adap.Fill(dt);

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    curTotalImposto += MainMod.drdecimal(row["Imposto"]);
                }
            }

            return curTotalImposto;
        }


        //*****************************
        //Retorna um decimal correspondendo ao IVA dos movimentos.
        public decimal Get_IVA_ImpostosMovProduto(SqlConnection conn, string strProduto, string strIdentifica,
                                                  string strCliFor, string strTerceiro, string strTipo,
                                                  string strNumero, string strAno, bool blnDocAnulado)
        {
            // Sums ValorIVA for one product line of a document. Unlike the sum above, product and
            // identifica are always filtered, so blank values match only rows whose own values are
            // blank.
            decimal curTotalImpostoIVA = 0;
            StringBuilder sb = new StringBuilder();
            string script = "";
            DataTable dt = new DataTable();

            // Uses the same LOG_ prefix rule as Get_Imposto_ImpostosMovProduto for cancelled
            // documents.
            if (blnDocAnulado)
                script = "LOG_";

            sb.Append("Select ValorIVA from ");
            sb.Append(script);
            sb.Append("ImpostosMovProduto With (NoLock) where Tipo=@tipo and Numero=@numero and Ano=@ano and Produto=@produto and Identifica=@identifica and CliFor=@clifor and Terceiro=@terceiro ");


            // Supplier documents count only rows with Processa='S'.
            if (strCliFor.Equals("F"))
                sb.Append(" and Processa='S' ");

            sb.Append(" Order By CodigoImposto ");

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = strIdentifica;
            cmd.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.CommandText = sb.ToString();

            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            adap.Fill(dt);

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    curTotalImpostoIVA += MainMod.drdecimal(row["ValorIVA"]);
                }
            }
            return curTotalImpostoIVA;
        }

        #endregion

        #region Totais Documentos em aberto
        //*****************************
        //Calcula os totais dos documentos em aberto, para ficarem colados na 
        //cenas de entrada nas fichas
        public void TotaisDocumentosAbertos(SqlConnection conn, string clifor, string terceiro, string tipo,
                                            string utilizador,
                                            ref decimal refcurTotalMerc,
                                            ref decimal refcurTotalDesc,
                                            ref decimal refcurTotalIVA,
                                            ref decimal refcurTotalDoc)
        {
            // Totals the open (fechado='N') lines of one client or supplier, document type and
            // user. It returns goods, discount, VAT and document total by ref, with each figure
            // rounded under the third party's rounding rules.
            int intConfFormulaImpostoIVA = 0;
            decimal curImpostoIVA = 0;

            decimal curTotalImposto = 0;
            decimal curTotalImpostoIVA = 0;

            decimal curTotalIRS = 0;
            decimal curValorIRS = 0;

            // Buckets indexed 0 to 5, one per distinct VAT table. For each bucket, arrcurTotalDoc
            // holds that table's VAT rate rather than a document total.
            decimal[] arrcurTotalMerc = new decimal[7];
            decimal[] arrcurTotalDesc = new decimal[7];
            decimal[] arrcurTotalIVA = new decimal[7];
            decimal[] arrcurTotalDoc = new decimal[7];
            string[] arrstrTabIVA = new string[7];

            int xIndexCalc = 0;

            for (xIndexCalc = 0; xIndexCalc < 6; xIndexCalc++)
            {
                arrcurTotalMerc[xIndexCalc] = 0;
                arrcurTotalDesc[xIndexCalc] = 0;
                arrcurTotalIVA[xIndexCalc] = 0;
                arrcurTotalDoc[xIndexCalc] = 0;
                arrstrTabIVA[xIndexCalc] = "";
            }

            // FormulaIVA comes from Clientes for "C" and from Fornece otherwise. When it is 1, VAT
            // is recomputed from the bucket totals further down.
            if (clifor.Equals("C"))
            {
                intConfFormulaImpostoIVA = MainMod.drint(ResultaCampo("Clientes", "FormulaIVA", "Codigo", terceiro, "", conn));
            }
            else
            {
                intConfFormulaImpostoIVA = MainMod.drint(ResultaCampo("Fornece", "FormulaIVA", "Codigo", terceiro, "", conn));
            }

            DataTable dt = new DataTable();
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = conn;
            // Only this user's open lines of the given type are read, so lines other users leave
            // open do not count.
            cmd.CommandText = "Select " +
                                            " NumRegisto,IvaTabela,IvaTaxa,ValorIliq,TotalDesconto,ValorIva,NumOrdemGuias,QuantNormal,QtyBase,Codigo,Identifica, ValorIRS, IncidIRS,TipoGuia,NumGuia,Ano" +
                                            " from MovProduto Where Terceiro=@terceiro and Clifor=@clifor and tipo=@tipo and fechado='N' and utilizador=@utilizador ";
            cmd.Parameters.Add("@terceiro", System.Data.SqlDbType.VarChar, 10).Value = terceiro;
            cmd.Parameters.Add("@clifor", System.Data.SqlDbType.VarChar, 1).Value = clifor;
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = tipo;
            cmd.Parameters.Add("@utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;

            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            adap.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {

                //Irá na tabela consultar os valores dos impostos
                curTotalImposto = Get_Imposto_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), true, "", false);
                // For each line, taxes with a VAT table are added to the goods base and their
                // ValorIVA to the VAT. Taxes without a VAT table go into curImpostoIVA, which is
                // added to the document total only. Numero is passed as "", so the tax rows are
                // matched with an empty number.
                curTotalImpostoIVA = Get_IVA_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), false);

                curImpostoIVA += Get_Imposto_ImpostosMovProduto(conn, dr["Codigo"].ToString(), dr["Identifica"].ToString(), clifor, terceiro, tipo, "", dr["Ano"].ToString(), false, "", false);

                // Finds the bucket whose VAT table matches this line, or the first empty bucket,
                // which then takes over this table and its rate. A line whose table finds neither
                // within the six slots is left out of the goods, discount and VAT totals.
                for (xIndexCalc = 0; xIndexCalc < 6; xIndexCalc++)
                {
                    if (dr["IvaTabela"].ToString() == arrstrTabIVA[xIndexCalc])
                    {
                        arrcurTotalMerc[xIndexCalc] = arrcurTotalMerc[xIndexCalc] + MainMod.drdecimal(dr["ValorIliq"]) + curTotalImposto;
                        arrcurTotalDesc[xIndexCalc] = arrcurTotalDesc[xIndexCalc] + MainMod.drdecimal(dr["TotalDesconto"]);
                        arrcurTotalIVA[xIndexCalc] = arrcurTotalIVA[xIndexCalc] + MainMod.drdecimal(dr["ValorIva"]) + curTotalImpostoIVA;
                        break;
                    }
                    else if (arrstrTabIVA[xIndexCalc].Trim().Length == 0)
                    {
                        arrcurTotalMerc[xIndexCalc] = MainMod.drdecimal(dr["ValorIliq"]) + curTotalImposto;
                        arrcurTotalDesc[xIndexCalc] = MainMod.drdecimal(dr["TotalDesconto"]);
                        arrcurTotalIVA[xIndexCalc] = MainMod.drdecimal(dr["ValorIva"]) + curTotalImpostoIVA;
                        arrcurTotalDoc[xIndexCalc] = MainMod.drdecimal(dr["IvaTaxa"]); //taxa de iva
                        arrstrTabIVA[xIndexCalc] = dr["IvaTabela"].ToString();
                        break;
                    }
                }

                // IRS is summed for every line, whichever bucket it went to.
                curValorIRS += MainMod.drdecimal(dr["IncidIRS"]);
                curTotalIRS += MainMod.drdecimal(dr["ValorIRS"]);
            }

            // Each bucket is rounded on its own before the buckets are summed. With FormulaIVA 1,
            // VAT becomes (goods - discount) * rate / 100, for example (100 - 10) * 23% = 20.70,
            // in place of the summed line VAT.
            for (xIndexCalc = 0; xIndexCalc < 6; xIndexCalc++)
            {
                arrcurTotalMerc[xIndexCalc] = Arredonda_Valores(conn, clifor, terceiro, arrcurTotalMerc[xIndexCalc], TipoArredondamento.Valor_Iliquido);
                arrcurTotalDesc[xIndexCalc] = Arredonda_Valores(conn, clifor, terceiro, arrcurTotalDesc[xIndexCalc], TipoArredondamento.Valor_Desconto);
                if (intConfFormulaImpostoIVA == 1)
                    arrcurTotalIVA[xIndexCalc] = (arrcurTotalMerc[xIndexCalc] - arrcurTotalDesc[xIndexCalc]) * (arrcurTotalDoc[xIndexCalc] / 100);
                arrcurTotalIVA[xIndexCalc] = Arredonda_Valores(conn, clifor, terceiro, arrcurTotalIVA[xIndexCalc], TipoArredondamento.Valor_IVA);
            }

            refcurTotalMerc = arrcurTotalMerc[0] + arrcurTotalMerc[1] + arrcurTotalMerc[2] + arrcurTotalMerc[3] + arrcurTotalMerc[4] + arrcurTotalMerc[5];
            refcurTotalDesc = arrcurTotalDesc[0] + arrcurTotalDesc[1] + arrcurTotalDesc[2] + arrcurTotalDesc[3] + arrcurTotalDesc[4] + arrcurTotalDesc[5];
            refcurTotalIVA = arrcurTotalIVA[0] + arrcurTotalIVA[1] + arrcurTotalIVA[2] + arrcurTotalIVA[3] + arrcurTotalIVA[4] + arrcurTotalIVA[5];

            //Vai subtrair o IRS ao total calculado depois de arredondado.
            refcurTotalDoc = (refcurTotalMerc - refcurTotalDesc) + refcurTotalIVA;

            // Withholding is rounded as a total and taken off the document total. Example: 100 -
            // 10 + 20.70 - 5.00 = 105.70, before curImpostoIVA is added.
            if (curTotalIRS != 0)
            {
                curTotalIRS = Arredonda_Valores(conn, clifor, terceiro, curTotalIRS, TipoArredondamento.Total_Total);
                refcurTotalDoc = refcurTotalDoc - curTotalIRS;
            }

            refcurTotalDoc = refcurTotalDoc + curImpostoIVA;

            // A final rounding pass applies the Total_* rules to each figure returned through ref.
            refcurTotalMerc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalMerc, TipoArredondamento.Total_Iliquido);
            refcurTotalDesc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalDesc, TipoArredondamento.Total_Desconto);
            refcurTotalIVA = Arredonda_Valores(conn, clifor, terceiro, refcurTotalIVA, TipoArredondamento.Total_IVA);
            refcurTotalDoc = Arredonda_Valores(conn, clifor, terceiro, refcurTotalDoc, TipoArredondamento.Total_Total);
        }

        #endregion

        /// <summary>
        /// Writes the serial number for one posted line into MovProdutoOutrosDados, keyed by type,
        /// number, year and identificaMP. It updates the row if one exists and inserts one if not.
        /// </summary>
        private void LancLinhasMovProOutrosDados(SqlConnection conn, SqlCommand cmdTrans,
                                    string strTipo, string strNumero, string strAno, string strIdentificaMP,
                                    string strSaft_SerialNumber)
        {
            // A blank serial number writes nothing at all, not even an empty row.
            if (strSaft_SerialNumber.Trim().Length == 0)
                return;

            //Não pode fechar conexão

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select top 1 numregisto from MovProdutoOutrosDados where tipo=@tipo and numero=@numero and ano=@ano and identificaMP=@identificaMP";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
            cmd.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;
            // The existence check runs through conn outside the transaction, and its reader is
            // closed before cmdTrans writes.
            SqlDataReader dr = cmd.ExecuteReader();
            bool blnExiste = dr.Read();
            dr.Close();

            // cmdTrans is shared with the caller, so its type and parameters are reset here before
            // it is reused. The caller sees the changed CommandText and parameters afterwards.
            cmdTrans.CommandType = CommandType.Text;
            if (blnExiste)
            {
                cmdTrans.Parameters.Clear();
                cmdTrans.CommandText = "Update MovProdutoOutrosDados set Saft_SerialNumber=@saft_serialnumber Where tipo=@tipo and numero=@numero and ano=@ano and identificaMP=@identificaMP";
                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                cmdTrans.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;
                cmdTrans.Parameters.Add("@saft_serialnumber", SqlDbType.VarChar).Value = strSaft_SerialNumber;
            }
            else
            {
                // An insert fills the remaining text columns with empty strings and records
                // m_gstrUtilizador and the server time.
                cmdTrans.Parameters.Clear();
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into MovProdutoOutrosDados ");
                sb.Append("(tipo,numero,ano,identificaMP, Saft_SerialNumber, Saft_Reason, Departamento, Programa, Meio, DaaDic, Utilizador, Datasys) ");
                sb.Append(" values ");
                sb.Append("(@tipo,@numero,@ano,@identificaMP, @Saft_SerialNumber, '', '', '', '', '', @utilizador, getdate())");

                cmdTrans.CommandText = sb.ToString();
                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                cmdTrans.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;
                cmdTrans.Parameters.Add("@Saft_SerialNumber", SqlDbType.VarChar).Value = strSaft_SerialNumber;
                cmdTrans.Parameters.Add("@utilizador", SqlDbType.VarChar).Value = m_gstrUtilizador;
            }
            cmdTrans.ExecuteNonQuery();
        }

        //*********************
        //Atribui Taxa de agravamento
        //*********************
        public decimal TaxaAgravamento_cur(SqlConnection conn, string strCliente, decimal curPreco)
        {
            // Raises a price by the client's TaxaAgravamento percentage. Example: 10.00 with a
            // rate of 5 gives 10.50.
            decimal curTemp = curPreco;
            decimal curTaxa = 0;

            curTaxa = MainMod.drdecimal(ResultaCampo("Clientes", "TaxaAgravamento", "Codigo", strCliente, "", conn));

            if (curTaxa != 0)
            {
                curTemp = curPreco * (1 + (curTaxa / 100));
            }

            // The result is always rounded to m_gintCasaDecPreco places, even when the rate is 0
            // and the price is unchanged.
            curTemp = MainMod.ArredondaVal(curTemp, m_gintCasaDecPreco);


            return curTemp;
        }

        //************************
        //Tem Como objectivo buscar informação nos produtos
        //para preencher os valores que são aplicados no wefatura
        public decimal GetPrecoProduto(SqlConnection conn, proLocalPreco intLocalPreco, proPrecos intTipoPreco, string strProduto, string strPDataFim, string strPDataIni, string SQLRef, bool blnApenasAfecta_Entradas)
        {
            // Returns a price of the requested kind from the product record (proficha) or from the
            // product's movements (proMOVPRO). Any other source returns 0.
            decimal curPreco = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            string sqlFiltroData = "";
            string sqlFiltroAfectaStk = "";

            // An empty end date means no date filter. An end date alone gives data<=end, and both
            // dates give a range. A start date without an end date is ignored.
            if (strPDataFim.Trim().Length == 0)
            {
                sqlFiltroData = "";
            }
            else if ((strPDataFim.Trim().Length != 0) && (strPDataIni.Trim().Length == 0))
            {
                sqlFiltroData = " and data<=@datafim ";
                cmd.Parameters.Add("@datafim", SqlDbType.VarChar, 10).Value = strPDataFim;


            }
            else if ((strPDataFim.Trim().Length != 0) && (strPDataIni.Trim().Length != 0))
            {
                sqlFiltroData = " and data>=@dataini and data<=@datafim ";
                cmd.Parameters.Add("@dataini", SqlDbType.VarChar, 10).Value = strPDataIni;
                cmd.Parameters.Add("@datafim", SqlDbType.VarChar, 10).Value = strPDataFim;
            }
            else
            {
                sqlFiltroData = "";
            }

            // The 'E+' stock filter is used only by the movement-history branch below.
            if (blnApenasAfecta_Entradas)
            {
                sqlFiltroAfectaStk = " and MovProduto.AfectaStk='E+' ";
            }


            // Each price kind reads its own column. proUltPFACTURA matches none of these, so for
            // it curPreco stays 0 until the movement query below runs.
            if (intLocalPreco == proLocalPreco.proficha)
            {

                StringBuilder sb = new StringBuilder();
                sb.Append("select precovenda1,precovenda2,precovenda3,precovenda4,ultprecocompra,ultprecocusto,ultprecofactura,precomediocusto ");
                sb.Append("from produtos With (NoLock) ");

                sb.Append(" where codigo=@codigo ");
                cmd.CommandText = sb.ToString();
                cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;

                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    if (intTipoPreco == proPrecos.proPMCUSTO)
                    {
                        curPreco = MainMod.drdecimal(dr["precomediocusto"]);
                    }

                    if (intTipoPreco == proPrecos.proUltPCOMPRA)
                    {
                        curPreco = MainMod.drdecimal(dr["ultprecocompra"]);
                    }

                    if (intTipoPreco == proPrecos.proUltPCUSTO)
                    {
                        curPreco = MainMod.drdecimal(dr["ultprecocusto"]);
                    }

                    if (intTipoPreco == proPrecos.proPV1)
                    {
                        curPreco = MainMod.drdecimal(dr["precovenda1"]);
                    }

                    if (intTipoPreco == proPrecos.proPV2)
                    {
                        curPreco = MainMod.drdecimal(dr["precovenda2"]);
                    }

                    if (intTipoPreco == proPrecos.proPV3)
                    {
                        curPreco = MainMod.drdecimal(dr["precovenda3"]);
                    }

                    if (intTipoPreco == proPrecos.proPV4)
                    {
                        curPreco = MainMod.drdecimal(dr["precovenda4"]);
                    }

                }
                dr.Close();

                // Here the query reuses the command that already holds @codigo and the date
                // parameters. sqlFiltroAfectaStk is not applied on this path.
                if (intTipoPreco == proPrecos.proUltPFACTURA)
                {
                    sb = new StringBuilder();
                    // Takes the most recent 'S+' movement for the product, newest by data and then
                    // by numregisto. SQLRef is appended as extra WHERE text.
                    sb.Append("Select Top 1 Preco from movproduto With (NoLock) where codigo=@codigo and AfectaStk='S+' ");
                    sb.Append(sqlFiltroData);
                    sb.Append(" ");
                    sb.Append(SQLRef);
                    sb.Append(" order by data desc,numregisto desc ");
                    cmd.CommandText = sb.ToString();
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        curPreco = MainMod.drdecimal(dr["Preco"]);
                    }
                    dr.Close();
                }

                return curPreco;
            }
            else if (intLocalPreco == proLocalPreco.proMOVPRO)
            {
                // Reads this product's movements newest first, applying the date, SQLRef and
                // optional 'E+' filters. PV1 to PV4 all map to pvpaplicado.
                StringBuilder sb = new StringBuilder();
                sb.Append("select pvpaplicado,precoaplicado,pmcusto,upcompra,upcusto from movproduto With (NoLock) ");
                sb.Append(" where codigo=@codigo ");
                sb.Append(sqlFiltroData);
                sb.Append(SQLRef);
                sb.Append(sqlFiltroAfectaStk);
                sb.Append(" order by Data desc,NumRegisto desc");

                cmd.CommandText = sb.ToString();
                cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = strProduto;

                curPreco = 0;
                SqlDataReader dr = cmd.ExecuteReader();
                // Returns the first positive value found. If no row has one, curPreco ends with
                // the last row read, which is zero or negative, or stays 0 when no row matches.
                while (dr.Read())
                {

                    if (intTipoPreco == proPrecos.proPMCUSTO)
                    {
                        curPreco = MainMod.drdecimal(dr["pmcusto"]);
                    }
                    else if (intTipoPreco == proPrecos.proUltPCOMPRA)
                    {
                        curPreco = MainMod.drdecimal(dr["upcompra"]);
                    }
                    else if (intTipoPreco == proPrecos.proUltPCUSTO)
                    {
                        curPreco = MainMod.drdecimal(dr["upcusto"]);
                    }
                    else if (intTipoPreco == proPrecos.proUltPFACTURA)
                    {
                        curPreco = MainMod.drdecimal(dr["PrecoAplicado"]);
                    }
                    else if (intTipoPreco == proPrecos.proPV1)
                    {
                        curPreco = MainMod.drdecimal(dr["pvpaplicado"]);
                    }
                    else if (intTipoPreco == proPrecos.proPV2)
                    {
                        curPreco = MainMod.drdecimal(dr["pvpaplicado"]);
                    }
                    else if (intTipoPreco == proPrecos.proPV3)
                    {
                        curPreco = MainMod.drdecimal(dr["pvpaplicado"]);
                    }
                    else if (intTipoPreco == proPrecos.proPV4)
                    {
                        curPreco = MainMod.drdecimal(dr["pvpaplicado"]);
                    }

                    if (curPreco > 0) break;

                }
                dr.Close();
                return curPreco;

            }

            // Reached only when intLocalPreco is neither proficha nor proMOVPRO, and then returns
            // 0.
            return curPreco;
        }
    }
}
