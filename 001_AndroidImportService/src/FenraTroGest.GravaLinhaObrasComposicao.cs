/*
 * Records one product line against an obra, as entered on the composition screen. It checks the
 * product, stock, the obra's client, the date and the movement type, then computes price,
 * discounts, VAT and IRS amounts. It then writes a movement line through LancLinhasMovPro, its
 * SAF-T serial data, and a movObra row. All lookups run on connRead, while the writes go through
 * conn under one SqlTransaction that is opened only after every check has passed. The method
 * returns an empty string on success or a message prefixed with "exp_" for each rejected case; a
 * SqlException during the writes rolls back and is rethrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.ServiceModel;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        // Lançamento de LinhasOBRAS - Ecrã de COMPOSIÇÃO
        public string GravaLinhaObras_Composicao(System.Data.SqlClient.SqlConnection connRead, System.Data.SqlClient.SqlConnection conn, string obra, string data, string armazem, string localizacao, string tipolancamento,
            string produto, string lote, string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento,
            string fornecedor, decimal quantidade, string fase, string auto, string seccao, string observacoes, string utilizador, string vendedor,
            string comp_tipoprecoaplicar, decimal comp_preco, string strTipoMov, string strNumero, string recid, string saft_serialnumber) {
            // Stays empty on the success path, so the final return yields "" only when every step
            // has passed; each rejection assigns an "exp_" message and returns at once.
            string strExp = "";

            String strClienteObrat = "";
            String strTipoPrevisto = "";

            {
                // The two out values are filled from the obra before anything else is read.
                TiposMov_Obras(connRead, obra, out strClienteObrat, out strTipoPrevisto);
            }

            DataTable rsProd = new DataTable();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connRead;
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            // The product row in rsProd is used throughout: VAT code and rate, price columns,
            // supplier, cost prices, IRS rate, service flag and SAF-T settings all come from
            // Rows[0].
            cmd.CommandText = "Select * from Produtos with(nolock) Where Codigo=@codigo";
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            sda.Fill(rsProd);

            // A missing product is rejected before any other lookup, so later code can index
            // Rows[0] without a count check.
            if (rsProd.Rows.Count == 0)
            {
                strExp = "exp_Produto Inexistente!!";
                return strExp;
            }

            //Verificar existencias
            Decimal decExistencia = SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor, "", "", true);
            // The stock comparison only applies when CtrlExistenciaProduto returns true for this
            // product and warehouse; otherwise any quantity passes this check.
            if (CtrlExistenciaProduto(connRead, produto, armazem))
            {
                // The quantity is compared as received; the absolute value is taken only further
                // down.
                if (quantidade > decExistencia)
                {
                    strExp = "exp_A T E N Ç Ã O ! Existência inferior à digitada.";
                    return strExp;
                }
            }

            String strClienteOrig = "";
            String strTipoPrevisao = "";
            decimal vlObra = 0;
            decimal OrcRev = 0;
            decimal ValorDebitado = 0;
            decimal ObtOrcRev = 0;

            // vlObra serves only as the fallback budget when the obra has no positive orcamentado
            // plus revisao.
            vlObra = CalculoValObra(connRead, obra, "Preco", "", 0, 0, 0, 0, "", "", "", 0, 0, "");
            cmd = new SqlCommand();
            cmd.Connection = connRead;
            cmd.CommandText = "Select * from Obras with(nolock) Where numobra=@numobra";
            cmd.Parameters.Add("@numobra", SqlDbType.VarChar, 10).Value = obra;
            // Like every reader in this method, it must be closed before the next ExecuteReader on
            // connRead, because a SqlConnection allows only one open reader unless MARS is
            // enabled.
            SqlDataReader rs = cmd.ExecuteReader();
            if(rs.Read()) {
                strClienteOrig = rs["Cliente"].ToString();
                // ObtOrcRev is the remaining budget. For example, with orcamentado 1000, revisao
                // 200 and ValorDebitado 300, it is 1200 - 300 = 900. If orcamentado plus revisao
                // is 0, it is vlObra minus ValorDebitado instead.
                OrcRev = MainMod.drdecimal(rs["orcamentado"]) + MainMod.drdecimal(rs["revisao"]);
                ValorDebitado = MainMod.drdecimal(rs["ValorDebitado"]);
                if (OrcRev > 0)
                {
                    ObtOrcRev = OrcRev - ValorDebitado;
                }
                else
                {
                    ObtOrcRev = vlObra - ValorDebitado;
                }

                strTipoPrevisao = rs["TipoPrevisto"].ToString();
            }
            rs.Close();

            DataTable rsClie = new DataTable();
            cmd = new SqlCommand();
            cmd.Connection = connRead;
            sda = new SqlDataAdapter(cmd);
            cmd.CommandText = "Select * from Clientes with(nolock) Where Codigo=@codigo";
            // The client code comes from the obra row, not from a parameter; if no Obras row was
            // read, the query runs with an empty code.
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = strClienteOrig;
            sda.Fill(rsClie);

            if (rsClie.Rows.Count == 0)
            {
                strExp = "exp_Cliente Inexistente!!";
                return strExp;
            }
            else
            {
                // The date is checked only after the client. It must be non-blank here because its
                // first four characters are passed on further down.
                if (data.Trim().Length == 0) {
                    strExp = "exp_Tem que definir a data do lançamento!";
                    return strExp;
                }

                decimal curPreco = 0;
                // The VAT code, rate and included flag start from the product's sale settings and
                // may be replaced just below by a client-specific code.
                String strIva = rsProd.Rows[0]["IvaTabVenda"].ToString(); //Do Produto
                Decimal curTaxa = MainMod.drdecimal(rsProd.Rows[0]["IvaTaxaVenda"]); //Do Produto
                // Single quotes in the code are doubled so the value stays inside the SQL string
                // literal built by string.Format.
                int iVendaIncluido = MainMod.drint(MainMod.GetFieldValue(connRead, string.Format("Select incluido from tabiva with(nolock) where codigo='{0}'", strIva.Replace("'", "''"))));
                string strExeptoIva = "";

                // A non-empty code returned here replaces the product's VAT code. Rate and
                // included flag are then re-read for that code, so all three stay consistent with
                // each other.
                strExeptoIva = ClientesTabIva(connRead, strClienteOrig, strIva, armazem);
                if (strExeptoIva.Trim().Length > 0) //Isenções de IVA segundo o destino
                {
                    curTaxa = MainMod.drdecimal(MainMod.GetFieldValue(connRead, string.Format("Select taxa from tabiva with(nolock) where codigo='{0}'", strExeptoIva.Replace("'", "''"))));
                    strIva = strExeptoIva;
                    iVendaIncluido = MainMod.drint(MainMod.GetFieldValue(connRead, string.Format("Select incluido from tabiva with(nolock) where codigo='{0}'", strIva.Replace("'", "''"))));
                }

                String strTipoPreco = "";
                Decimal decDesc1 = 0;
                Decimal decDesc2 = 0;
                Decimal decDesc3 = 0;

                decimal curPrecoLinhaPVP = 0;
                decimal decValorDesconto1 = 0;
                decimal decValorDesconto2 = 0;
                decimal decValorDesconto3 = 0;

                decimal decValorIva = 0;

                // Only the last character of comp_tipoprecoaplicar matters, so at most one of
                // these tests matches. For example, "PrecoVenda3" gives "3". Any value not ending
                // in 1 to 7 leaves the string empty, and it becomes "D" below.
                if (comp_tipoprecoaplicar.EndsWith("1")) strTipoPreco = "1";
                if (comp_tipoprecoaplicar.EndsWith("2")) strTipoPreco = "2";
                if (comp_tipoprecoaplicar.EndsWith("3")) strTipoPreco = "3";
                if (comp_tipoprecoaplicar.EndsWith("4")) strTipoPreco = "4";
                if (comp_tipoprecoaplicar.EndsWith("5")) strTipoPreco = "5";
                if (comp_tipoprecoaplicar.EndsWith("6")) strTipoPreco = "6";
                if (comp_tipoprecoaplicar.EndsWith("7")) strTipoPreco = "7";

                if (strTipoPreco.Trim().Length == 0) strTipoPreco = "D";

                // A name starting with PRECOVENDA (any case) is used directly as a column of the
                // product row. For example, "PrecoVenda2" reads that column, while any other value
                // takes the price passed in comp_preco.
                if(comp_tipoprecoaplicar.ToUpper().StartsWith("PRECOVENDA")) {
                    curPreco = MainMod.drdecimal(rsProd.Rows[0][comp_tipoprecoaplicar]);
                }
                else {
                    curPreco = MainMod.drdecimal(comp_preco);
                }

                // The unadjusted price is kept for the PVP argument of LancLinhasMovPro before VAT
                // is stripped below.
                curPrecoLinhaPVP = curPreco;

                decimal decPrecoPVP = 0;
                if (iVendaIncluido == 1)
                {
                    // For example, 123 with a 23% rate gives 123 / 1.23 = 100.
                    curPreco = curPreco / (1 + (curTaxa / 100)); //pvp DESC/(1+iva)
                }
                else //IVA Não Incluido
                {
                    decPrecoPVP = curPreco;
                }

                // Rounding to m_gintCasaDecPreco happens before the quantity is applied, so line
                // values are built from the rounded unit price.
                curPreco = MainMod.ArredondaVal(curPreco, m_gintCasaDecPreco);

                // The stored quantity is always non-negative; the direction of the movement is
                // carried by the Sinal column set from tipolancamento.
                quantidade = Math.Abs(quantidade);

                // For example, 2 units at 100 give a gross of 200, which is then passed through
                // the client's rounding rule for gross product values.
                decimal curValorLinhaIliqC = quantidade * curPreco;
                curValorLinhaIliqC = Arredonda_Valores(connRead, "C", strClienteOrig, curValorLinhaIliqC, TipoArredondamento.ValorProdutos_Iliquido);
                // The discounts cascade: each applies to what remains after the previous ones. For
                // example, on 200 with 10%, 5% and 2%, that gives 20, then 9, then 3.42. They use
                // the unrounded quantity times price. The three percentages are fixed at zero in
                // this method, so all three amounts come out zero.
                decValorDesconto1 = (quantidade * curPreco) * decDesc1 / 100;
                
                decValorDesconto2 = ((quantidade * curPreco) - decValorDesconto1) * decDesc2 / 100;
                decValorDesconto3 = ((quantidade * curPreco) - (decValorDesconto1 + decValorDesconto2)) * decDesc3 / 100;

                decimal curValorLinhaDSC = decValorDesconto1 + decValorDesconto2 + decValorDesconto3;
                curValorLinhaDSC = Arredonda_Valores(connRead, "C", strClienteOrig, curValorLinhaDSC, TipoArredondamento.ValorProdutos_Desconto);

                // VAT is charged on the rounded gross minus rounded discount. For example, 23% on
                // 200 gives 46, rounded again by the client's VAT rule.
                decValorIva = curTaxa * (curValorLinhaIliqC - curValorLinhaDSC) / 100;
                decValorIva = Arredonda_Valores(connRead, "C", strClienteOrig, decValorIva, TipoArredondamento.ValorProdutos_IVA);
                decimal curValorLinha = curValorLinhaIliqC - curValorLinhaDSC + decValorIva;

                string lgAfectaStock = "";
                // The client command on connRead is reused for the movement-type lookup, so its
                // old @codigo parameter must be cleared first.
                cmd.Parameters.Clear();
                cmd.CommandText = "select afectastk from tabtipomov With (NoLock) where codigo=@codigo";
                cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = strTipoMov;
                rs = cmd.ExecuteReader();
                bool blnTipoMovExiste = false;
                if (rs.Read()) {
                    blnTipoMovExiste = true;
                    lgAfectaStock = rs["afectastk"].ToString();
                }
                rs.Close();

                // An unknown movement type stops the method here, before the transaction is
                // opened.
                if (!blnTipoMovExiste) {
                    strExp = "exp_A T E N Ç Ã O ! Verifique as configurações (Tipo de Movimento)";
                    return strExp;
                }

                // The eight variant dimensions are kept in this order, and later code relies on
                // index positions: 2 is referencia, 3 modelo, 4 cor, 7 fornecedor.
                string[] aPMPProc = { estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor };
                string strProduto = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}", aPMPProc[0], aPMPProc[1], aPMPProc[2], aPMPProc[3], aPMPProc[4], aPMPProc[5], aPMPProc[6], aPMPProc[7]);
                // When the product's referencia column is not "1", the supplier slot is replaced
                // by the product's ForneceExterno and the concatenated key is cleared. The movObra
                // Fornecedor column takes the same slot, so both writes carry the substituted
                // supplier.
                if (!rsProd.Rows[0]["referencia"].ToString().Equals("1")) {
                    aPMPProc[7] = rsProd.Rows[0]["ForneceExterno"].ToString();
                    strProduto = "";
                }

                string strDataFab = "";
                string strDataVal = "";

                cmd = new SqlCommand();
                cmd.Connection = connRead;
                // Lot dates are read as strings; when the lot has no TabLotes row, both stay empty
                // and are stored that way.
                cmd.CommandText = "Select DataValidade,DataFabrico from TabLotes  with(nolock) Where Codigo=@codigo and produto=@produto";
                cmd.Parameters.Add("@codigo",SqlDbType.VarChar,20).Value = lote;
                cmd.Parameters.Add("@produto", SqlDbType.VarChar, 15).Value = produto;
                rs = cmd.ExecuteReader();
                if(rs.Read()) {
                    strDataFab = rs["DataFabrico"].ToString();
                    strDataVal = rs["DataValidade"].ToString();
                }
                rs.Close();

                decimal mMMS_Id = 0;
                decimal mMMS_IdR = 0;
                decimal mTP_Id = 0;

                // The transaction belongs to conn, not connRead. Every early return above happens
                // before this point, so nothing needs rolling back for them.
                SqlTransaction tr = conn.BeginTransaction();

                try {
                    FenraTroGest.TAjudaMovPro rsAjuda = new FenraTroGest.TAjudaMovPro();
                    decimal curTaxaIRS = MainMod.drdecimal(rsProd.Rows[0]["TaxaIRS"]);
                    // IRS amounts are set only for a product whose Servico is "1" sold to a client
                    // with clienteirs 1. For example, a net of 200 at rate 25 gives incidence 200
                    // and value 50, rounded to m_gintCasaDec. Otherwise all three are zero.
                    if (rsProd.Rows[0]["Servico"].ToString().Equals("1") && MainMod.drint(rsClie.Rows[0]["clienteirs"]) == 1) {
                        rsAjuda.curTaxaIRS = curTaxaIRS;
                        rsAjuda.curIncidIRS = (curValorLinhaIliqC - curValorLinhaDSC);
                        rsAjuda.curValorIRS = MainMod.ArredondaVal(((curValorLinhaIliqC - curValorLinhaDSC) * curTaxaIRS) / 100, m_gintCasaDec, 1);
                    } else {
                        rsAjuda.curTaxaIRS = 0;
                        rsAjuda.curIncidIRS = 0;
                        rsAjuda.curValorIRS = 0;
                    }
                    rsAjuda.strLote = lote;
                    rsAjuda.strPDataFabrico = MainMod.PData(strDataFab);
                    rsAjuda.strPDataValidade = MainMod.PData(strDataVal);
                    rsAjuda.curValorIliq = curValorLinhaIliqC;
                    rsAjuda.strNumControlo = "";
                    rsAjuda.strRotura = "";
                    rsAjuda.intOrdem_EDI = 0;
                    rsAjuda.curPaletes = 0;
                    rsAjuda.curPecas = 0;
                    rsAjuda.blnBonus = false;
                    rsAjuda.strPromocao = "L";
                    // recid becomes the line's Identifica; the same value is passed to
                    // LancLinhasMovProOutrosDados and stored in movObra.Identifica, linking the
                    // records.
                    rsAjuda.Identifica = recid;
                    // The user stored comes from the instance field m_gstrUtilizador, not from the
                    // utilizador parameter.
                    rsAjuda.strUtilizador = m_gstrUtilizador;

                    SqlCommand cmInsertL = new SqlCommand();
                    // The insert command is bound to conn and the transaction, while the helpers
                    // still receive connRead for their own reads.
                    cmInsertL.Connection = conn;
                    cmInsertL.Transaction = tr;

                    // data.Substring(0,4) requires at least four characters. A blank date is
                    // rejected earlier, but a shorter non-blank value would make Substring throw.
                    if (!LancLinhasMovPro(connRead, cmInsertL, "Obras", produto, rsProd.Rows[0]["Descricao"].ToString(), strTipoMov, strNumero, data.Substring(0,4), data, curPreco, quantidade, 0, 0, 0, 0, 0,
                        strIva, curTaxa, decValorIva, decDesc1, decDesc2, decDesc3, decValorDesconto1, decValorDesconto2, decValorDesconto3, 0, curValorLinhaDSC, 0, 0, strTipoPreco, curPrecoLinhaPVP, 
                        0, strClienteOrig, "C", rsProd.Rows[0]["UnidadeVenda"].ToString(), vendedor, armazem, "NA", "NA", lgAfectaStock,
                        "NA", "ST", "", "", 0, "", "", "", aPMPProc, observacoes, strProduto, "S", "N", localizacao, "", 0, "", m_gstrCambio, 1, "",
                        ref rsAjuda, out mMMS_Id, out mMMS_IdR, out mTP_Id, false, "", "", false, ""))
                    {
                        // A false result rolls back the whole transaction, so neither the serial
                        // data nor the movObra row is written.
                        tr.Rollback();
                        strExp = "exp_Não Foi Possivel Lançar este lançamento (Verifique a Existência) !";
                        return strExp;
                    }

                    string strSaftTipo = rsProd.Rows[0]["Saft_SerialNumber"].ToString();
                    string strSaftTexto = rsProd.Rows[0]["Saft_SerialNumberT"].ToString();
                    string strSaftSerial = "";
                    // The SAF-T serial mode comes from the product. Fixo uses the product's stored
                    // text, NoLanca takes saft_serialnumber from the caller, and Referencia,
                    // Modelo and Cor take slots 2, 3 and 4 of aPMPProc. Lote uses the lot. Any
                    // other mode leaves the serial empty.
                    if (strSaftTipo.Equals("Fixo")) {
                        strSaftSerial = strSaftTexto;
                    }
                    else if (strSaftTipo.Equals("NoLanca")) {
                        strSaftSerial = saft_serialnumber;
                    }
                    else if (strSaftTipo.Equals("Referencia")) {
                        strSaftSerial = aPMPProc[2];
                    }
                    else if (strSaftTipo.Equals("Modelo")) {
                        strSaftSerial = aPMPProc[3];
                    }
                    else if (strSaftTipo.Equals("Cor")) {
                        strSaftSerial = aPMPProc[4];
                    }
                    else if (strSaftTipo.Equals("Lote")) {
                        strSaftSerial = lote;
                    }

                    // The return value is not checked; the method goes on to the movObra insert
                    // whatever this call yields.
                    LancLinhasMovProOutrosDados(connRead, cmInsertL, strTipoMov, strNumero, data.Substring(0, 4), rsAjuda.Identifica, strSaftSerial, "");

                    StringBuilder strInsert = new StringBuilder();
                    strInsert.Append("INSERT INTO movObra (");
                    strInsert.Append(" NumObra, Produto, DescProduto, Armazem, Data, Tipo, Numero, Quantidade, Preco, Desc1, ValorDesc1, Desc2, ValorDesc2, Desc3, ValorDesc3, IvaTab, IvaTaxa, ValorIva, Observa, Imprimir, ");
                    strInsert.Append(" ProdutoServico, ProdutoReq, ObsReq, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, Fornecedor, PrecoMCusto, UltPrecoCusto, Utilizador, DataSys, HorarioEmp,");
                    strInsert.Append(" TaxaIRS, IncidIRS, ValorIRS, Fase, [Auto], PrecoMonta, AutoFechado, Vendedor, Identifica, Lote, DataValidade, DataFabrico, NumGuiaTransp, Seccao, TrabalhoRealizar, Sinal, WUsados,");
                    strInsert.Append(" GarantiaFornecedorOK, Armazem_PMCusto, Armazem_UPCompra, Armazem_UPCusto, GuiaRef, ObservaFC, NumNotaServico)");
                    strInsert.Append(" VALUES (");
                    strInsert.Append(" @NumObra, @Produto, @DescProduto, @Armazem, @Data, @Tipo, @Numero, @Quantidade, @Preco, @Desc1, @ValorDesc1, @Desc2, @ValorDesc2, @Desc3, @ValorDesc3, @IvaTab, @IvaTaxa, @ValorIva, @Observa, @Imprimir,");
                    // DataSys is filled by the server's getdate() rather than by a parameter.
                    strInsert.Append(" @ProdutoServico, @ProdutoReq, @ObsReq, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @PrecoMCusto, @UltPrecoCusto, @Utilizador, getdate(), @HorarioEmp,");
                    strInsert.Append(" @TaxaIRS, @IncidIRS, @ValorIRS, @Fase, @Auto, @PrecoMonta, @AutoFechado, @Vendedor, @Identifica, @Lote, @DataValidade, @DataFabrico, @NumGuiaTransp, @Seccao, @TrabalhoRealizar, @Sinal, @WUsados,");
                    strInsert.Append(" @GarantiaFornecedorOK, @Armazem_PMCusto, @Armazem_UPCompra, @Armazem_UPCusto, @GuiaRef, @ObservaFC, @NumNotaServico");
                    strInsert.Append(")");
                    cmInsertL.CommandType = CommandType.Text;
                    cmInsertL.CommandText = strInsert.ToString();

                    // The same command object was handed to the earlier calls, so clearing ensures
                    // only the parameters added below are bound to this INSERT.
                    cmInsertL.Parameters.Clear();
                    cmInsertL.Parameters.Add("@NumObra", SqlDbType.VarChar, 10).Value = obra;
                    cmInsertL.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                    cmInsertL.Parameters.Add("@DescProduto", SqlDbType.VarChar, 50).Value = rsProd.Rows[0]["Descricao"];
                    cmInsertL.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = armazem;
                    cmInsertL.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = data;
                    cmInsertL.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipoMov;
                    cmInsertL.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = strNumero;
                    cmInsertL.Parameters.Add("@Quantidade", SqlDbType.Money).Value = quantidade;
                    cmInsertL.Parameters.Add("@Preco", SqlDbType.Money).Value = curPreco;
                    cmInsertL.Parameters.Add("@Desc1", SqlDbType.Money).Value = decDesc1;
                    cmInsertL.Parameters.Add("@ValorDesc1", SqlDbType.Money).Value = decValorDesconto1;
                    cmInsertL.Parameters.Add("@Desc2", SqlDbType.Money).Value = decDesc2;
                    cmInsertL.Parameters.Add("@ValorDesc2", SqlDbType.Money).Value = decValorDesconto2;
                    cmInsertL.Parameters.Add("@Desc3", SqlDbType.Money).Value = decDesc3;
                    cmInsertL.Parameters.Add("@ValorDesc3", SqlDbType.Money).Value = decValorDesconto3;
                    cmInsertL.Parameters.Add("@IvaTab", SqlDbType.VarChar, 2).Value = strIva;
                    cmInsertL.Parameters.Add("@IvaTaxa", SqlDbType.Money).Value = curTaxa;
                    cmInsertL.Parameters.Add("@ValorIva", SqlDbType.Money).Value = decValorIva;
                    cmInsertL.Parameters.Add("@Observa", SqlDbType.Text).Value = observacoes;
                    cmInsertL.Parameters.Add("@Imprimir", SqlDbType.SmallInt).Value = 1;
                    cmInsertL.Parameters.Add("@ProdutoServico", SqlDbType.SmallInt).Value = 0;
                    cmInsertL.Parameters.Add("@ProdutoReq", SqlDbType.SmallInt).Value = 0;
                    cmInsertL.Parameters.Add("@ObsReq", SqlDbType.VarChar, 50).Value = "";
                    cmInsertL.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = estacao;
                    cmInsertL.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = sexo;
                    cmInsertL.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = referencia;
                    cmInsertL.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = modelo;
                    cmInsertL.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = cor;
                    cmInsertL.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = tamanho;
                    cmInsertL.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = comprimento;
                    // Slot 7 of aPMPProc is used rather than the fornecedor parameter, so the
                    // ForneceExterno substitution above reaches this column.
                    cmInsertL.Parameters.Add("@Fornecedor", SqlDbType.VarChar, 10).Value = aPMPProc[7];
                    cmInsertL.Parameters.Add("@PrecoMCusto", SqlDbType.Money).Value = rsProd.Rows[0]["PrecoMedioCusto"];
                    cmInsertL.Parameters.Add("@UltPrecoCusto", SqlDbType.Money).Value = rsProd.Rows[0]["UltPrecoCusto"];
                    cmInsertL.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                    cmInsertL.Parameters.Add("@HorarioEmp", SqlDbType.VarChar, 11).Value = "";
                    cmInsertL.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = rsAjuda.curTaxaIRS;
                    cmInsertL.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = rsAjuda.curIncidIRS;
                    cmInsertL.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = rsAjuda.curValorIRS;
                    cmInsertL.Parameters.Add("@Fase", SqlDbType.VarChar, 4).Value = fase;
                    cmInsertL.Parameters.Add("@Auto", SqlDbType.VarChar, 4).Value = auto;
                    cmInsertL.Parameters.Add("@PrecoMonta", SqlDbType.Money).Value = 0;
                    cmInsertL.Parameters.Add("@AutoFechado", SqlDbType.SmallInt).Value = 0;
                    cmInsertL.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = vendedor;
                    cmInsertL.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = rsAjuda.Identifica;
                    cmInsertL.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = lote;
                    cmInsertL.Parameters.Add("@DataValidade", SqlDbType.VarChar, 10).Value = strDataVal;
                    cmInsertL.Parameters.Add("@DataFabrico", SqlDbType.VarChar, 10).Value = strDataFab;
                    cmInsertL.Parameters.Add("@NumGuiaTransp", SqlDbType.VarChar, 10).Value = "";
                    cmInsertL.Parameters.Add("@Seccao", SqlDbType.VarChar, 4).Value = seccao;
                    cmInsertL.Parameters.Add("@TrabalhoRealizar", SqlDbType.VarChar, 10).Value = "";
                    // "S" stores Sinal 1; any other value, including an empty one, stores -1.
                    if(tipolancamento.Equals("S")) {
                        cmInsertL.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = 1;
                    }
                    else {
                        cmInsertL.Parameters.Add("@Sinal", SqlDbType.SmallInt).Value = -1;
                    }

                    cmInsertL.Parameters.Add("@WUsados", SqlDbType.VarChar, 1).Value = 0;
                    cmInsertL.Parameters.Add("@GarantiaFornecedorOK", SqlDbType.SmallInt).Value = 0;
                    // The three calls differ only in which boolean flag is true, giving in turn
                    // the warehouse values for UPCompra, UPCusto and PMCusto. All three read
                    // through connRead.
                    cmInsertL.Parameters.Add("@Armazem_UPCompra", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", true, false, false, false);
                    cmInsertL.Parameters.Add("@Armazem_UPCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, true, false, false);
                    cmInsertL.Parameters.Add("@Armazem_PMCusto", SqlDbType.Money).Value = UltimoPrecoPorArmazem_cur(connRead, produto, armazem, "", false, false, true, false);
                    cmInsertL.Parameters.Add("@GuiaRef", SqlDbType.VarChar, 20).Value = "";
                    cmInsertL.Parameters.Add("@ObservaFC", SqlDbType.Text).Value = "";
                    cmInsertL.Parameters.Add("@NumNotaServico", SqlDbType.VarChar, 10).Value = "";
                    cmInsertL.ExecuteNonQuery();

                    // The commit covers the movement line, the serial data and the movObra row
                    // together.
                    tr.Commit();

                    // strExp is still empty here, which callers read as success.
                    return strExp;
                }
                catch (SqlException) {
                    // Only SqlException triggers this rollback; throw rethrows it with its
                    // original stack trace.
                    tr.Rollback();
                    throw;
                }
            }
        }
    }
}
