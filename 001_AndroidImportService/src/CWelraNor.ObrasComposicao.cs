/*
 * Records one material or service line against a works order (obra) and provides two IVA and
 * extra-tax helpers. GravaLinhaObras_Composicao_NotasServicos first validates the product, stock,
 * works order, client, date and movement type, reading through connRead. It then prices the line,
 * removes IVA when the rate is IVA-inclusive, and computes discount, IVA and IRS values. The stock
 * movement goes through LancLinhasMovPro and a movObra row is inserted, both through conn inside
 * the caller's transaction. Get_Quantidade_ValorTotal turns a typed total back into a quantity,
 * using Produto_Valor_Imposto_cur for the per-unit extra taxes set up on the product and filtered
 * by the client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Returns a message that starts with "exp_" when a check fails, or the empty strMsg once
        /// the movObra insert has run. Every query before the try block reads through connRead,
        /// outside trans. Only the LancLinhasMovPro call and the movObra insert use conn with
        /// trans. The transaction is rolled back here only when LancLinhasMovPro returns false, so
        /// the caller still owns commit or rollback on every other path.
        /// </summary>
        public string GravaLinhaObras_Composicao_NotasServicos(System.Data.SqlClient.SqlTransaction trans, System.Data.SqlClient.SqlConnection connRead, System.Data.SqlClient.SqlConnection conn ,
           string obra, string data, string armazem, string localizacao, string tipolancamento, string produto, string lote, string estacao, string sexo, string referencia,
           string modelo, string cor, string tamanho, string comprimento, string fornecedor, decimal quantidade, string fase, string auto, string seccao, string observacoes, string utilizador,
           string vendedor, string comp_tipoprecoaplicar, decimal comp_preco, string strTipoMov, string strNumero, string recid,string saft_serialnumber)
        {
            string strMsg = "";
            string intPreco = "";
            string TotalOrcamentado = "";

            TiposMov_Obras(connRead, obra, out intPreco, out TotalOrcamentado);

            DataTable dtGeral = new DataTable();
            SqlCommand SQLc = new SqlCommand();
            SQLc.Connection = connRead;
            SqlDataAdapter daGeral = new SqlDataAdapter(SQLc);
            // dtGeral keeps this product row for the rest of the method. Its IVA columns, price
            // columns, Servico, TaxaIRS, referencia, ForneceExterno, the Saft serial columns, the
            // description and the cost columns are all read from Rows[0] further down.
            SQLc.CommandText = "Select * from Produtos with(nolock) Where Codigo=@codigo";
            SQLc.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            daGeral.Fill(dtGeral);

            if (dtGeral.Rows.Count == 0)
            {
                strMsg = ("exp_Produto Inexistente!!");
                return strMsg;
            }

            // The balance is computed for the full characteristic set and lot. It is compared with
            // quantidade only when CtrlExistenciaProduto returns true for this product and
            // warehouse. The quantity is compared as passed; it is made positive later.
            decimal vExis_ActARM = SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, estacao, sexo, referencia, modelo,
                cor, tamanho, comprimento, fornecedor, "", "", true);
            bool Ctrlexistencia = CtrlExistenciaProduto(connRead, produto, armazem);
            if (Ctrlexistencia)
            {
                if (quantidade > vExis_ActARM)
                {
                    strMsg = ("exp_A T E N Ç Ã O ! Existência inferior à digitada.");
                    return strMsg;
                }
            }

            string cliente = "", tipoprevisto = "";
            decimal ValorFechoObra = 0, valorDEB = 0;
            decimal ValorDebitar = 0;

            decimal vOrcamentado = CalculoValObra(connRead, obra, "Preco", "", 0, 0, 0, 0,
                "", "", "", 0, 0, "");

            SQLc = new SqlCommand();
            SQLc.Connection = connRead;
            SQLc.CommandText = "Select * from Obras with(nolock) Where numobra=@numobra";
            SQLc.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;
            // Only the first matching works-order row is read, and the client code comes from it.
            // If no row matches, cliente stays "" and the client lookup below returns the "Cliente
            // Inexistente" message.
            SqlDataReader rs = SQLc.ExecuteReader();
            if (rs.Read())
            {
                cliente = rs["Cliente"].ToString();
                ValorFechoObra = MainMod.drdecimal(rs["orcamentado"]) + MainMod.drdecimal(rs["revisao"]);

                valorDEB = MainMod.drdecimal(rs["ValorDebitado"]);

                if (ValorFechoObra > 0)
                {
                    ValorDebitar = ValorFechoObra - valorDEB;
                }
                else
                {
                    ValorDebitar = vOrcamentado - valorDEB;
                }

                tipoprevisto = rs["TipoPrevisto"].ToString();
            }
            // The reader must be closed before the next command runs on connRead, because a
            // SqlConnection without MARS allows only one open reader.
            rs.Close();

            DataTable dtClien = new DataTable();
            SQLc = new SqlCommand();
            SQLc.Connection = connRead;
            daGeral = new SqlDataAdapter(SQLc);
            SQLc.CommandText = "Select * from Clientes with(nolock) Where Codigo=@codigo";
            SQLc.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = cliente;
            daGeral.Fill(dtClien);

            if (dtClien.Rows.Count == 0)
            {
                strMsg = ("exp_Cliente Inexistente!!");
                return strMsg;
            }

            // This check must hold before the write path. There, the first four characters of data
            // are passed to LancLinhasMovPro and LancLinhasMovProOutrosDados as a separate
            // argument, and Substring(0, 4) throws on shorter strings.
            if (data.Trim().Length == 0)
            {
                strMsg = ("exp_Tem que definir a data do lançamento!");
                return strMsg;
            }

            decimal curPreco_0 = 0;
            decimal curPreco = 0;

            string strTipoIVA = dtGeral.Rows[0]["IvaTabVenda"].ToString();
            decimal curTaxaIVA = MainMod.drdecimal(dtGeral.Rows[0]["IvaTaxaVenda"]);

            // The product's sales IVA code and rate are the defaults. The incluido flag of that
            // code decides whether the price already contains IVA. A missing row gives null from
            // ExecuteScalar, which is handed to MainMod.drint as DBNull.Value.
            SqlCommand SQLiva = new SqlCommand("Select incluido from tabiva with(nolock) where codigo=@codigo", connRead);
            SQLiva.Parameters.Add("@codigo", SqlDbType.VarChar).Value = strTipoIVA;
            int intIncluido = MainMod.drint(SQLiva.ExecuteScalar() ?? DBNull.Value);

            string strTabIvaExep_Cli;
            // A non-blank code from ClientesTabIva replaces the product's IVA code for this client
            // and warehouse. Both the rate and the incluido flag are then re-read for the new
            // code, so all three values always describe the same code.
            strTabIvaExep_Cli = ClientesTabIva(connRead, cliente, strTipoIVA, armazem);
            if (strTabIvaExep_Cli.Trim().Length > 0)
            {
                SQLiva.CommandText = "Select taxa from tabiva with(nolock) where codigo=@codigo";
                SQLiva.Parameters["@codigo"].Value = strTabIvaExep_Cli;
                curTaxaIVA = MainMod.drdecimal(SQLiva.ExecuteScalar() ?? DBNull.Value);
                strTipoIVA = strTabIvaExep_Cli;
                SQLiva.CommandText = "Select incluido from tabiva with(nolock) where codigo=@codigo";
                SQLiva.Parameters["@codigo"].Value = strTipoIVA;
                intIncluido = MainMod.drint(SQLiva.ExecuteScalar() ?? DBNull.Value);
            }

            string strFinanceiro = "";
            decimal curValorDec1 = 0;
            decimal curValorDec2 = 0;
            decimal curDec1 = 0;
            decimal curDec2 = 0;
            decimal curDesc1 = 0;
            decimal curDesc2 = 0;
            decimal curDesc3 = 0;

            // The price level is taken from the last character of comp_tipoprecoaplicar. For
            // example "PrecoVenda3" gives "3". A value that does not end in 1 to 7 gives "D". The
            // result is passed to LancLinhasMovPro as the price-level argument.
            string strPrecoVenda = "";
            if(comp_tipoprecoaplicar.EndsWith("1")) strPrecoVenda = "1";
            if (comp_tipoprecoaplicar.EndsWith("2")) strPrecoVenda = "2";
            if (comp_tipoprecoaplicar.EndsWith("3")) strPrecoVenda = "3";
            if (comp_tipoprecoaplicar.EndsWith("4")) strPrecoVenda = "4";
            if (comp_tipoprecoaplicar.EndsWith("5")) strPrecoVenda = "5";
            if (comp_tipoprecoaplicar.EndsWith("6")) strPrecoVenda = "6";
            if (comp_tipoprecoaplicar.EndsWith("7")) strPrecoVenda = "7";
            if (strPrecoVenda.Trim().Length == 0) strPrecoVenda = "D";

            // When the name starts with PRECOVENDA in any letter case, it is used unchanged as a
            // column name on the product row, so it must match a Produtos column. Any other value
            // takes the caller's comp_preco.
            if (comp_tipoprecoaplicar.ToUpper().StartsWith("PRECOVENDA"))
            {
                curPreco = MainMod.drdecimal(dtGeral.Rows[0][comp_tipoprecoaplicar]);
            }
            else
            {
                curPreco = MainMod.drdecimal(comp_preco);
            }
            // curPreco_0 keeps the price as chosen, before IVA is removed and before rounding. It
            // is passed separately to LancLinhasMovPro.
            curPreco_0 = curPreco;
            decimal curPrecoSIVAIntroduzido = 0;
            if (intIncluido == 1)
            {
                // For an IVA-inclusive code the price is divided by one plus the rate. For
                // example, 123 at 23% becomes 123 / 1.23 = 100. The result is then rounded to
                // m_gintCasaDecPreco places.
                curPreco = curPreco / (1 + (curTaxaIVA / 100));
            }
            else
            {
                curPrecoSIVAIntroduzido = curPreco;
            }

            curPreco = MainMod.ArredondaVal(curPreco, m_gintCasaDecPreco);

            // The movement direction is carried by @Sinal from tipolancamento, not by the sign of
            // the quantity. That is why the quantity is made positive before any value is
            // computed.
            quantidade = Math.Abs(quantidade);
            decimal curValorIliquido = quantidade * curPreco;
            curValorIliquido = Arredonda_Valores(connRead, "C", cliente, curValorIliquido, TipoArredondamento.ValorProdutos_Iliquido);
            // The discounts cascade: each one applies to what is left after the earlier ones. With
            // 100 gross, 10% and then 5%, the first is 10 and the second is (100 - 10) * 5 / 100 =
            // 4.5. Only their sum is rounded by Arredonda_Valores.
            decimal curValorDesconto = (quantidade * curPreco * curDesc1 / 100);
            decimal curValorDesconto1 = ((quantidade * curPreco) - curValorDesconto) * curDesc2 / 100;
            decimal curValorDesconto2 = ((quantidade * curPreco) - (curValorDesconto + curValorDesconto1)) * curDesc3 / 100;

            decimal curValorDescontoTotal = Arredonda_Valores(connRead, "C", cliente, curValorDesconto + curValorDesconto1 + curValorDesconto2, TipoArredondamento.ValorProdutos_Desconto);
            // IVA is charged on the gross value less total discount and rounded by the client's
            // rule. For example, 200 gross, no discount and 23% give 46, so curLiquido is 246.
            decimal curIvaValor = curTaxaIVA * (curValorIliquido - curValorDescontoTotal) / 100;
            curIvaValor = Arredonda_Valores(connRead, "C", cliente, curIvaValor, TipoArredondamento.ValorProdutos_IVA);
            decimal curLiquido = curValorIliquido - curValorDescontoTotal + curIvaValor;

            string strlot_taxdeduzivel = "";

            // The Obras command is reused, so its @numobra parameter must be cleared first. The
            // afectastk value of the movement type is kept and passed to LancLinhasMovPro. A
            // missing movement type stops the method before anything is written.
            SQLc.Parameters.Clear();
            SQLc.CommandText = "select afectastk from tabtipomov With (NoLock) where codigo=@codigo";
            SQLc.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = strTipoMov;
            rs = SQLc.ExecuteReader();
            bool Esta_tratrecs = false;
            if( rs.Read())
            {
                Esta_tratrecs = true;
                strlot_taxdeduzivel = rs["afectastk"].ToString();
            }
            rs.Close();

            if (!Esta_tratrecs)
            {
                strMsg = "exp_A T E N Ç Ã O ! Verifique as configurações (Tipo de Movimento)";
                return strMsg;
            }

            // The eight characteristics are kept both as an array and as one concatenated key.
            // When the product's referencia column is not "1", the supplier slot is replaced by
            // the product's ForneceExterno and the key is blanked. The replaced supplier is also
            // what @Fornecedor writes into movObra.
            string[] strCaracteristicas = new string[] { estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor };
            string strCaracteristicasChave = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}", strCaracteristicas[0], strCaracteristicas[1], strCaracteristicas[2],
                strCaracteristicas[3], strCaracteristicas[4], strCaracteristicas[5], strCaracteristicas[6], strCaracteristicas[7]);
            if (!dtGeral.Rows[0]["referencia"].ToString().Equals("1"))
            {
                strCaracteristicas[7] = dtGeral.Rows[0]["ForneceExterno"].ToString();
                strCaracteristicasChave = "";
            }

            string lote_dataproducao = "";
            string lote_datavalidade = "";
            SQLc.Parameters.Clear();
            // The lot's dates are read for this lot and product. They stay "" when the lot is not
            // found, and are then stored as text in movObra and passed through MainMod.PData to
            // Dados.
            SQLc.CommandText = "Select DataValidade,DataFabrico from TabLotes  with(nolock) Where Codigo=@codigo and produto=@produto";
            SQLc.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = lote;
            SQLc.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
            rs = SQLc.ExecuteReader();
            if (rs.Read())
            {
                lote_dataproducao = rs["DataFabrico"].ToString();
                lote_datavalidade = rs["DataValidade"].ToString();
            }
            rs.Close();

            decimal curTaxaIRS = 0;

            // Any SqlException from the calls below is rethrown to the caller without a rollback
            // here. Undoing trans on that path is left to the caller.
            try
            {
                TAjudaMovPro Dados = new TAjudaMovPro();

                curTaxaIRS = MainMod.drdecimal(dtGeral.Rows[0]["TaxaIRS"]);
                // IRS is set only when the product is a service ("1") and the client has
                // clienteirs = 1; otherwise all three IRS fields are zero. For example, 500 net at
                // TaxaIRS 25 gives an incidence of 500 and an IRS value of 125, rounded to
                // m_gintCasaDec.
                if (dtGeral.Rows[0]["Servico"].ToString().Equals("1")
                    && MainMod.drint(dtClien.Rows[0]["clienteirs"]) == 1)
                {
                    Dados.curTaxaIRS = curTaxaIRS;
                    Dados.curIncidIRS = curValorIliquido - curValorDescontoTotal;
                    Dados.curValorIRS = MainMod.ArredondaVal((curValorIliquido - curValorDescontoTotal) * curTaxaIRS / 100, m_gintCasaDec, 1);
                }
                else
                {
                    Dados.curTaxaIRS = 0;
                    Dados.curIncidIRS = 0;
                    Dados.curValorIRS = 0;
                }
                Dados.strLote = lote;
                Dados.strPDataFabrico = MainMod.PData(lote_dataproducao);
                Dados.strPDataValidade = MainMod.PData(lote_datavalidade);
                Dados.curValorIliq = curValorIliquido;
                Dados.strNumControlo = "";
                Dados.strRotura = "";
                Dados.intOrdem_EDI = 0;
                Dados.curPaletes = 0;
                Dados.curPecas = 0;
                Dados.blnBonus = false;
                Dados.strPromocao = "L";

                Dados.Identifica = recid;
                Dados.strUtilizador = m_gstrUtilizador;
                // SQLcTrans is the only command bound to conn and trans. LancLinhasMovPro and the
                // movObra insert run on it, so both writes commit or roll back together.
                SqlCommand SQLcTrans = new SqlCommand();
                SQLcTrans.Connection = conn;
                SQLcTrans.Transaction = trans;

                decimal nrec = 0, nDec_Ptu_Artigo = 0, nDec_Ptu_Valor = 0;
                // On false, the transaction is rolled back here and the method returns at once, so
                // no movObra row is written. The caller receives a transaction that can no longer
                // be committed.
                if (!LancLinhasMovPro(connRead, SQLcTrans , "Obras", produto, dtGeral.Rows[0]["Descricao"].ToString(),
                    strTipoMov, strNumero, data.Substring(0, 4), data, curPreco, quantidade, 0, 0, 0, 0,
                                     0, strTipoIVA, curTaxaIVA,
                        curIvaValor, curDesc1, curDesc2, curDesc3, curValorDesconto,
                        curValorDesconto1, curValorDesconto2, 0, curValorDescontoTotal,
                        0, 0, strPrecoVenda, curPreco_0, 0, cliente, "C",
                        dtGeral.Rows[0]["UnidadeVenda"].ToString(), vendedor, armazem, "NA", "NA", strlot_taxdeduzivel, "NA",
                        "ST", "", "", 0, "",
                        "", "", strCaracteristicas, observacoes, strCaracteristicasChave, "S", "N", localizacao, "",
                        MainMod.drdecimal(0), "", m_gstrCambio, MainMod.drdecimal(1), "",
                        ref Dados,
                        out nrec, out nDec_Ptu_Artigo, out nDec_Ptu_Valor, false, "", "", false,""))
                {
                    trans.Rollback();
                    strMsg = "exp_Não Foi Possivel Lançar este lançamento (Verifique a Existência) !";
                    return strMsg;
                }

                // The product's Saft_SerialNumber mode chooses the serial value. "Fixo" takes the
                // product's Saft_SerialNumberT, "NoLanca" takes the caller's saft_serialnumber,
                // and Referencia, Modelo, Cor or Lote take that line value. Any other mode leaves
                // it "".
                string sAFT_PDPSerieDoc = dtGeral.Rows[0]["Saft_SerialNumber"].ToString(),
                    sAFT_PDPSerieDocF = dtGeral.Rows[0]["Saft_SerialNumberT"].ToString(), o_sAFT_PDPSerieDoc = "";
                if (sAFT_PDPSerieDoc.Equals("Fixo"))
                {
                    o_sAFT_PDPSerieDoc = sAFT_PDPSerieDocF;
                }
                else if (sAFT_PDPSerieDoc.Equals("NoLanca"))
                {
                    o_sAFT_PDPSerieDoc = saft_serialnumber;
                }
                else if (sAFT_PDPSerieDoc.Equals("Referencia"))
                {
                    o_sAFT_PDPSerieDoc = referencia;
                }
                else if (sAFT_PDPSerieDoc.Equals("Modelo"))
                {
                    o_sAFT_PDPSerieDoc = modelo;
                }
                else if (sAFT_PDPSerieDoc.Equals("Cor"))
                {
                    o_sAFT_PDPSerieDoc = cor;
                }
                else if (sAFT_PDPSerieDoc.Equals("Lote"))
                {
                    o_sAFT_PDPSerieDoc = lote;
                }
                // The extra data is keyed by movement type, number, the first four characters of
                // data and the Identifica that Dados carries from recid. It is passed connRead and
                // the read command SQLc.
                LancLinhasMovProOutrosDados(connRead, SQLc, strTipoMov, strNumero, data.Substring(0, 4), Dados.Identifica,
                    o_sAFT_PDPSerieDoc, "");

                // The column list and the VALUES list must stay in the same order. DataSys is
                // filled by the server through getdate() and has no parameter.
                System.Text.StringBuilder sqlInsGeral = new System.Text.StringBuilder();
                sqlInsGeral.Append("INSERT INTO movObra (");
                sqlInsGeral.Append(" NumObra, Produto, DescProduto, Armazem, Data, Tipo, Numero, Quantidade, Preco, Desc1, ValorDesc1, Desc2, ValorDesc2, Desc3, ValorDesc3, IvaTab, IvaTaxa, ValorIva, Observa, Imprimir, ");
                sqlInsGeral.Append(" ProdutoServico, ProdutoReq, ObsReq, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor, PrecoMCusto, UltPrecoCusto, Utilizador, DataSys, HorarioEmp,");
                sqlInsGeral.Append(" TaxaIRS, IncidIRS, ValorIRS, Fase, [Auto], PrecoMonta, AutoFechado, Vendedor, Identifica, Lote, DataValidade, DataFabrico, NumGuiaTransp, Seccao, TrabalhoRealizar, Sinal, WUsados,");
                sqlInsGeral.Append(" GarantiaFornecedorOK, Armazem_PMCusto, Armazem_UPCompra, Armazem_UPCusto, GuiaRef, ObservaFC, NumNotaServico");
                sqlInsGeral.Append(")");
                sqlInsGeral.Append(" VALUES (");
                sqlInsGeral.Append(" @NumObra, @Produto, @DescProduto, @Armazem, @Data, @Tipo, @Numero, @Quantidade, @Preco, @Desc1, @ValorDesc1, @Desc2, @ValorDesc2, @Desc3, @ValorDesc3, @IvaTab, @IvaTaxa, @ValorIva, @Observa, @Imprimir,");
                sqlInsGeral.Append(" @ProdutoServico, @ProdutoReq, @ObsReq, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @PrecoMCusto, @UltPrecoCusto, @Utilizador, getdate(), @HorarioEmp,");
                sqlInsGeral.Append(" @TaxaIRS, @IncidIRS, @ValorIRS, @Fase, @Auto, @PrecoMonta, @AutoFechado, @Vendedor, @Identifica, @Lote, @DataValidade, @DataFabrico, @NumGuiaTransp, @Seccao, @TrabalhoRealizar, @Sinal, @WUsados,");
                sqlInsGeral.Append(" @GarantiaFornecedorOK, @Armazem_PMCusto, @Armazem_UPCompra, @Armazem_UPCusto, @GuiaRef, @ObservaFC, @NumNotaServico");
                sqlInsGeral.Append(")");

                SQLcTrans.CommandType = CommandType.Text;
                SQLcTrans.CommandText = sqlInsGeral.ToString();

                SQLcTrans.Parameters.Clear();
                SQLcTrans.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = obra;
                SQLcTrans.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                SQLcTrans.Parameters.Add("@DescProduto", SqlDbType.VarChar, 50).Value = dtGeral.Rows[0]["Descricao"];
                SQLcTrans.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
                SQLcTrans.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                SQLcTrans.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipoMov;
                SQLcTrans.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = strNumero;
                SQLcTrans.Parameters.Add("@Quantidade", SqlDbType.Money).Value = quantidade;
                SQLcTrans.Parameters.Add("@Preco", SqlDbType.Money).Value = curPreco;
                SQLcTrans.Parameters.Add("@Desc1", SqlDbType.Money).Value = curDesc1;
                SQLcTrans.Parameters.Add("@ValorDesc1", SqlDbType.Money).Value = curValorDesconto;
                SQLcTrans.Parameters.Add("@Desc2", SqlDbType.Money).Value = curDesc2;
                SQLcTrans.Parameters.Add("@ValorDesc2", SqlDbType.Money).Value = curValorDesconto1;
                SQLcTrans.Parameters.Add("@Desc3", SqlDbType.Money).Value = curDesc3;
                SQLcTrans.Parameters.Add("@ValorDesc3", SqlDbType.Money).Value = curValorDesconto2;
                SQLcTrans.Parameters.Add("@IvaTab", SqlDbType.VarChar, 2).Value = strTipoIVA;
                SQLcTrans.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = curTaxaIVA;
                SQLcTrans.Parameters.Add("@ValorIva", SqlDbType.Money).Value = curIvaValor;
                SQLcTrans.Parameters.Add("@Observa", SqlDbType.Text).Value = observacoes;
                SQLcTrans.Parameters.Add("@Imprimir", SqlDbType.SmallInt).Value = 1;
                SQLcTrans.Parameters.Add("@ProdutoServico", SqlDbType.SmallInt).Value = 0;
                SQLcTrans.Parameters.Add("@ProdutoReq", SqlDbType.SmallInt).Value = 0;
                SQLcTrans.Parameters.Add("@ObsReq", SqlDbType.VarChar, 50).Value = "";
                SQLcTrans.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = estacao;
                SQLcTrans.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = sexo;
                SQLcTrans.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = referencia;
                SQLcTrans.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = modelo;
                SQLcTrans.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = cor;
                SQLcTrans.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = tamanho;
                SQLcTrans.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = comprimento;
                SQLcTrans.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = strCaracteristicas[7];
                SQLcTrans.Parameters.Add("@PrecoMCusto", SqlDbType.Money).Value = dtGeral.Rows[0]["PrecoMedioCusto"];
                SQLcTrans.Parameters.Add("@UltPrecoCusto", SqlDbType.Money).Value = dtGeral.Rows[0]["UltPrecoCusto"];
                SQLcTrans.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                SQLcTrans.Parameters.Add("@HorarioEmp", SqlDbType.VarChar, 11).Value = "";
                SQLcTrans.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = Dados.curTaxaIRS;
                SQLcTrans.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = Dados.curIncidIRS;
                SQLcTrans.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = Dados.curValorIRS;
                SQLcTrans.Parameters.Add("@Fase", SqlDbType.VarChar, 4).Value = fase;
                SQLcTrans.Parameters.Add("@Auto", SqlDbType.VarChar, 4).Value = auto;
                SQLcTrans.Parameters.Add("@PrecoMonta", SqlDbType.Money).Value = 0;
                SQLcTrans.Parameters.Add("@AutoFechado", SqlDbType.SmallInt).Value = 0;
                SQLcTrans.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                SQLcTrans.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = Dados.Identifica;
                SQLcTrans.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;
                SQLcTrans.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = lote_datavalidade;
                SQLcTrans.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = lote_dataproducao;
                SQLcTrans.Parameters.Add("@NumGuiaTransp", SqlDbType.VarChar, 10).Value = "";
                SQLcTrans.Parameters.Add("@Seccao", SqlDbType.VarChar, 4).Value = seccao;
                SQLcTrans.Parameters.Add("@TrabalhoRealizar", SqlDbType.VarChar, 10).Value = "";
                // The entry sign comes from tipolancamento: "S" stores 1 and any other value
                // stores -1.
                if (tipolancamento.Equals("S"))
                {
                    SQLcTrans.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = 1;
                }
                else
                {
                    SQLcTrans.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = -1;
                }
                SQLcTrans.Parameters.Add("@WUsados", SqlDbType.VarChar, 1).Value = 0;
                SQLcTrans.Parameters.Add("@GarantiaFornecedorOK", SqlDbType.SmallInt).Value = 0;
                // The three per-warehouse prices come from the same helper with a single true
                // flag. The first flag position fills UPCompra, the second UPCusto and the third
                // PMCusto.
                SQLcTrans.Parameters.Add("@Armazem_UPCompra", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", true, false, false, false);
                SQLcTrans.Parameters.Add("@Armazem_UPCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, true, false, false);
                SQLcTrans.Parameters.Add("@Armazem_PMCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, false, true, false);
                SQLcTrans.Parameters.Add("@GuiaRef", SqlDbType.VarChar, 20).Value = "";
                SQLcTrans.Parameters.Add("@ObservaFC", SqlDbType.Text).Value = "";
                SQLcTrans.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = "";

                SQLcTrans.ExecuteNonQuery();
            }
            catch (SqlException Err)
            {
                throw Err;
            }
   
            
            return strMsg;
        }


        /// <summary>
        /// Returns how many units fit in curValorTotalDigitado at curPrecoComIva, after adding IVA
        /// and the product's extra taxes as needed. Despite the parameter name, the price is
        /// treated as IVA-inclusive only when the IVA code's Incluido flag is 1. Extra taxes count
        /// only when the client row has a non-blank Impostos list.
        /// </summary>
        public decimal Get_Quantidade_ValorTotal(System.Data.SqlClient.SqlConnection conn, string strCliFor, string strTerceiro, string strProduto,
                string strTabIVA, decimal curPrecoComIva, decimal curValorTotalDigitado)
        {
            decimal rt = 0;
            bool blnHaEx_isenIva = false;
            bool blnValorSob = false;
            decimal TaxaIva = 0;
            int intIvaIncluido = 0;
            decimal valimp = 0;
            decimal valimpsoma = 0;
            decimal curSoma = 0;
            decimal curNovoIVA = 0;

            StringBuilder stb = new StringBuilder();
            // The client query is built only for strCliFor "C".
            if (strCliFor.Equals("C"))
            {
                stb.Append("Select Impostos from Clientes with (nolock) Where Impostos<>'' and Codigo=@terceiro");
            }

            SqlCommand SQLc = new SqlCommand();
            SQLc.Connection = conn;
            SQLc.CommandText = stb.ToString();
            SQLc.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
            SqlDataReader rs = SQLc.ExecuteReader();
            if (rs.Read())
            {
                if (rs["Impostos"].ToString().Trim().Length > 0)
                {
                    blnValorSob = true;
                }
            }
            rs.Close();
            rs.Dispose();

            SQLc.Parameters.Clear();
            // Taxa and Incluido stay 0 when the IVA code is not found. The price is then handled
            // as IVA-exclusive at a 0% rate.
            SQLc.CommandText = "Select Taxa,Incluido from TabIva With (NoLock) where Codigo=@codiva";
            SQLc.Parameters.Add("@codiva", SqlDbType.VarChar).Value = strTabIVA;
            rs = SQLc.ExecuteReader();
            if (rs.Read())
            {
                TaxaIva = MainMod.drdecimal(rs["Taxa"]);
                intIvaIncluido = MainMod.drint(rs["Incluido"]);
            }
            rs.Close();
            rs.Dispose();

            if (blnValorSob)
            {
                // Taxes with ValorResulSujeitoIVA = 1 are fetched with IVA added only when the
                // price is IVA-inclusive. In the IVA-exclusive branch their plain value is added
                // to the price before IVA is applied, so IVA is not counted twice. Taxes with
                // ValorResulSujeitoIVA = 0 are never given IVA.
                if (intIvaIncluido == 1)
                {
                    valimp = Produto_Valor_Imposto_cur(conn,
                        strProduto, 0, 0, true, " and ProdutosImpostos.ValorResulSujeitoIVA=1 ", "C", strTerceiro);
                }
                else
                {
                    valimp = Produto_Valor_Imposto_cur(conn,
                        strProduto, 0, 0, false, " and ProdutosImpostos.ValorResulSujeitoIVA=1 ", "C", strTerceiro);
                }

                valimpsoma = Produto_Valor_Imposto_cur(conn,
                        strProduto, 0, 0, false, " and ProdutosImpostos.ValorResulSujeitoIVA=0 ", "C", strTerceiro);
                // The extra-tax branch is taken only when the two sums together are positive. A
                // client with listed taxes that match nothing for this product falls back to the
                // simple division.
                if ((valimp + valimpsoma) > 0)
                {
                    blnHaEx_isenIva = true;
                }
            }

            if (blnHaEx_isenIva)
            {
                if (intIvaIncluido == 1)
                {
                    // With IVA-inclusive pricing, all unit taxes are added straight to the price.
                    // For example, a total of 130 at price 10 with taxes 2 and 1 gives 130 / 13 =
                    // 10.
                    rt = curValorTotalDigitado / (curPrecoComIva + valimp + valimpsoma);
                }
                else
                {

                    // For IVA-exclusive pricing, only the IVA-liable tax is added before IVA, and
                    // the other tax is added after it. For example, price 10, taxes 2 and 1 at 23%
                    // give 12 * 1.23 + 1 = 15.76, and a total of 157.6 gives a quantity of 10.
                    curSoma = (curPrecoComIva + valimp);
                    curNovoIVA = curSoma * (1 + TaxaIva / 100);
                    curNovoIVA += valimpsoma;
                    rt = curValorTotalDigitado / curNovoIVA;
                }
            }
            else
            {
                if (intIvaIncluido == 1)
                {
                    // A zero price leaves the result at 0 instead of dividing by zero. For
                    // example, a total of 50 at 12.5 gives 4.
                    if (curPrecoComIva != 0) rt = curValorTotalDigitado / curPrecoComIva;
                }
                else
                {
                    // Without extra taxes, a price that excludes IVA has the IVA added before
                    // dividing.
                    curSoma = curPrecoComIva * (1 + TaxaIva / 100);
                    if (curSoma != 0) rt = curValorTotalDigitado / curSoma;
                }
            }
            return rt;
        }
        /// <summary>
        /// Returns the sum of the product's ProdutosImpostos values, limited by strSQL_Impostos and
        /// by the client's own tax list. strSQL_Impostos is appended to the query text as given, so
        /// it must be a complete SQL fragment that starts with "and".
        /// </summary>
        public decimal Produto_Valor_Imposto_cur(System.Data.SqlClient.SqlConnection conn, string strProduto, decimal curPreco, int intPreco,
     bool blnComIVA, string strSQL_Impostos = "", string strCliFor = "C", string strTerceiro = "")
        {
            decimal rt = 0;
            decimal curImp = 0;
            decimal curSoma = 0;

            decimal curFactor1 = 0;
            decimal curFactor2 = 0;
            decimal curFactor3 = 0;

            decimal curPreco1 = 0;
            decimal curPreco2 = 0;
            decimal curPreco3 = 0;
            decimal curPreco4 = 0;
            decimal curPreco5 = 0;
            decimal curPreco6 = 0;
            decimal curPreco7 = 0;

            string[] strTodosCodigo = new string[30];
            string[] strTodasTaxas = new string[30];
            string sqlImpostos_cliente = "";
            StringBuilder stb = new StringBuilder();
            List<string> codigosImpostos = new List<string>();

            DataTable dt = new DataTable();
            SqlCommand SQLc = new SqlCommand();
            SQLc.Connection = conn;

            SqlDataAdapter da;

            // The client's Impostos field holds tax codes separated by "§". Each non-blank code
            // becomes a numbered parameter (@imp0, @imp1, ...) in an OR group. With no client, no
            // row, or no codes, stb stays empty and every tax row of the product is summed.
            if (strCliFor.Trim().Length > 0 && strTerceiro.Trim().Length > 0)
            {
                if (strCliFor.Equals("C"))
                {
                    sqlImpostos_cliente = "Select Impostos from Clientes Where Impostos<>'' and Codigo=@terceiro";
                }
                SQLc.CommandText = sqlImpostos_cliente;
                SQLc.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro;
                da = new SqlDataAdapter(SQLc);
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    string[] campos = dt.Rows[0]["Impostos"].ToString().Split(new string[] { "§" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string c in campos)
                    {
                        if (c.Trim().Length > 0)
                        {
                            string nomeParametro = "@imp" + codigosImpostos.Count;
                            codigosImpostos.Add(c);
                            if (stb.Length == 0)
                            {
                                stb.AppendFormat(" and (Codigo={0} ", nomeParametro);
                            }
                            else
                            {
                                stb.AppendFormat(" or Codigo={0} ", nomeParametro);
                            }
                        }
                    }
                    if (stb.Length > 0) stb.Append(" ) ");
                }
            }

            DataTable dt_produto_taxa = new DataTable();
            // The clear removes @terceiro. The @imp parameters are added only after this clear,
            // and after @prod, so that the ProdutosImpostos query below finds all of them.
            SQLc.Parameters.Clear();
            SQLc.CommandText = "Select IvaTabVenda,IvaTaxaVenda from produtos With (NoLock) where codigo=@prod ";
            SQLc.Parameters.Add("@prod", SqlDbType.VarChar).Value = strProduto;
            da = new SqlDataAdapter(SQLc);
            da.Fill(dt_produto_taxa);
            // A product without a Produtos row returns 0. The product's IVA rate from this row is
            // the one applied to IVA-liable taxes.
            if (dt_produto_taxa.Rows.Count > 0)
            {
                DataRow dr_imposto = dt_produto_taxa.Rows[0];
                DataTable dt_produto_imposto = new DataTable();
                for (int n = 0; n < codigosImpostos.Count; n++)
                {
                    SQLc.Parameters.Add("@imp" + n, SqlDbType.VarChar).Value = codigosImpostos[n];
                }
                SQLc.CommandText = "Select * from ProdutosImpostos With (nolock) Where Produto=@prod " + strSQL_Impostos + stb.ToString();
                da = new SqlDataAdapter(SQLc);
                da.Fill(dt_produto_imposto);

                foreach (DataRow drProdImpo in dt_produto_imposto.Rows)
                {
                    curPreco1 = MainMod.drdecimal(drProdImpo["ConvertePV1"]);
                    curPreco2 = MainMod.drdecimal(drProdImpo["ConvertePV2"]);
                    curPreco3 = MainMod.drdecimal(drProdImpo["ConvertePV3"]);
                    curPreco4 = MainMod.drdecimal(drProdImpo["ConvertePV4"]);
                    curPreco5 = MainMod.drdecimal(drProdImpo["ConvertePV5"]);
                    curPreco6 = MainMod.drdecimal(drProdImpo["ConvertePV6"]);
                    curPreco7 = MainMod.drdecimal(drProdImpo["ConvertePV7"]);

                    curSoma = 0;
                    // A positive ValorUnitario wins. Otherwise the three factors are multiplied,
                    // with a zero factor treated as 1, but only when at least one is non-zero. For
                    // example, factors 2, 0 and 3 give 2 * 1 * 3 = 6, and all-zero factors give 0.
                    if (MainMod.drdecimal(drProdImpo["ValorUnitario"]) > 0)
                    {
                        curSoma = MainMod.drdecimal(drProdImpo["ValorUnitario"]);
                    }
                    else
                    {
                        curFactor1 = MainMod.drdecimal(drProdImpo["Factor1"]);
                        curFactor2 = MainMod.drdecimal(drProdImpo["Factor2"]);
                        curFactor3 = MainMod.drdecimal(drProdImpo["Factor3"]);

                        if (curFactor1 != 0 || curFactor2 != 0 || curFactor3 != 0)
                        {
                            if (curFactor1 == 0) curFactor1 = 1;
                            if (curFactor2 == 0) curFactor2 = 1;
                            if (curFactor3 == 0) curFactor3 = 1;
                            curSoma = curFactor1;
                            curSoma = curSoma * curFactor2;
                            curSoma = curSoma * curFactor3;
                        }
                    }
                    // intPreco from 1 to 7 multiplies by the matching ConvertePV column. Any other
                    // value, such as the 0 used by Get_Quantidade_ValorTotal, leaves the amount
                    // unchanged.
                    if (intPreco == 1) curSoma = curSoma * curPreco1;
                    if (intPreco == 2) curSoma = curSoma * curPreco2;
                    if (intPreco == 3) curSoma = curSoma * curPreco3;
                    if (intPreco == 4) curSoma = curSoma * curPreco4;
                    if (intPreco == 5) curSoma = curSoma * curPreco5;
                    if (intPreco == 6) curSoma = curSoma * curPreco6;
                    if (intPreco == 7) curSoma = curSoma * curPreco7;

                    // IVA is added only when blnComIVA is set and the row is IVA-liable. For
                    // example, 6 at a 23% product rate becomes 7.38 before it is added to the
                    // total.
                    if (blnComIVA)
                    {
                        if (MainMod.drint(drProdImpo["ValorResulSujeitoIVA"]) == 1)
                        {
                            curSoma = curSoma * (1 + MainMod.drdecimal(dr_imposto["IvaTaxaVenda"]) / 100);
                        }
                    }
                    curImp = curImp + curSoma;
                }
                dt_produto_imposto.Dispose();
            }
            dt_produto_taxa.Dispose();
            dt.Dispose();

            SQLc.Dispose();

            rt = curImp;

            return rt;
        }

    }
}
