/*
 * Records one product movement line in the MovProduto table and then refreshes the product's cost
 * fields in Produtos. LancLinhasMovPro reads the product row and checks stock when that control
 * applies. It then works out the cost prices, discounts, barcode and SAFT values, fills a TMovPro
 * and passes it to MeteNoMovPro, which runs the MeteNoMovPro stored procedure and returns its
 * result. The TAjudaMovPro argument is passed by reference and works both ways: it brings in extra
 * line data and returns the new record number, an error number and text, and the line's Identifica
 * value. Settings come from the class fields m_connstrDB, m_gintControlaQuant, m_gstrCambio,
 * m_gstrUtilizador, m_gintUsaCodBarrasDinamico and m_gintActualizaUPC.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    partial class CVerba
    {
        #region "Meter dados na tabela movProduto"

        /// <summary>
        /// Rebuilds the whole parameter list on every call and leaves cmd set to StoredProcedure
        /// with those parameters still attached, so a caller that reuses cmd for text SQL must
        /// reset CommandType and clear the parameters, as LancLinhasMovPro does after the call. The
        /// integer returned is the procedure's return value, which LancLinhasMovPro stores as the
        /// new movement's record number.
        /// </summary>
        public int MeteNoMovPro(SqlCommand cmd,TMovPro typMovPro)
        {
            int intWork;
            intWork = 0;
            // The same command is also used for other queries, such as the product select in
            // LancLinhasMovPro, so any leftover parameter like @Produto would otherwise be sent to
            // the procedure.
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "MeteNoMovPro";
            var p = cmd.Parameters;
            // The ReturnValue direction makes ADO.NET place the procedure's RETURN status here
            // once ExecuteNonQuery finishes; it is read after execution, inside the try.
            p.Add("RETURN_VALUE", System.Data.SqlDbType.Int);
            p["RETURN_VALUE"].Direction = System.Data.ParameterDirection.ReturnValue;
            p.Add("@Codigo", System.Data.SqlDbType.VarChar, 15);
            p.Add("@Descricao", System.Data.SqlDbType.VarChar, 50);
            p.Add("@Tipo", System.Data.SqlDbType.VarChar, 3);
            p.Add("@Numero", System.Data.SqlDbType.VarChar, 8);
            p.Add("@Ano", System.Data.SqlDbType.VarChar, 4);
            p.Add("@Data", System.Data.SqlDbType.VarChar, 10);
            // Money parameters receive the decimal fields of TMovPro; VarChar sizes cap the string
            // fields, for example 15 characters for the product code and 10 for date strings.
            p.Add("@Preco", System.Data.SqlDbType.Money);
            p.Add("@QuantNormal", System.Data.SqlDbType.Money);
            p.Add("@IvaTabela", System.Data.SqlDbType.VarChar, 2);
            p.Add("@IvaTaxa", System.Data.SqlDbType.Money);
            p.Add("@ValorIva", System.Data.SqlDbType.Money);
            p.Add("@DescontoPer1", System.Data.SqlDbType.Money);
            p.Add("@DescontoPer2", System.Data.SqlDbType.Money);
            p.Add("@DescontoPer3", System.Data.SqlDbType.Money);
            p.Add("@DescontoPerGeral", System.Data.SqlDbType.Money);
            p.Add("@ValDescontoGeral", System.Data.SqlDbType.Money);
            p.Add("@ValDesconto1", System.Data.SqlDbType.Money);
            p.Add("@ValDesconto2", System.Data.SqlDbType.Money);
            p.Add("@ValDesconto3", System.Data.SqlDbType.Money);
            p.Add("@TotalDesconto", System.Data.SqlDbType.Money);
            p.Add("@ValDespesa", System.Data.SqlDbType.Money);
            p.Add("@DespesaPer", System.Data.SqlDbType.Money);
            p.Add("@ValorIliq", System.Data.SqlDbType.Money);
            p.Add("@PVPAplicado", System.Data.SqlDbType.VarChar, 1);
            p.Add("@PrecoAplicado", System.Data.SqlDbType.Money);
            p.Add("@PMCusto", System.Data.SqlDbType.Money);
            p.Add("@UPCompra", System.Data.SqlDbType.Money);
            p.Add("@UPCusto", System.Data.SqlDbType.Money);
            p.Add("@Portes", System.Data.SqlDbType.Money);
            p.Add("@Terceiro", System.Data.SqlDbType.VarChar, 10);
            p.Add("@CliFor", System.Data.SqlDbType.VarChar, 1);
            p.Add("@Unidade", System.Data.SqlDbType.VarChar, 3);
            p.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2);
            p.Add("@AfectaCli", System.Data.SqlDbType.VarChar, 2);
            p.Add("@AfectaFor", System.Data.SqlDbType.VarChar, 2);
            p.Add("@AfectaStk", System.Data.SqlDbType.VarChar, 2);
            p.Add("@Caixa", System.Data.SqlDbType.VarChar, 2);
            p.Add("@Aplic", System.Data.SqlDbType.VarChar, 2);
            p.Add("@TipoGuia", System.Data.SqlDbType.VarChar, 3);
            p.Add("@NumGuia", System.Data.SqlDbType.VarChar, 8);
            p.Add("@DataGuia", System.Data.SqlDbType.VarChar, 10);
            // ObsLinha, FitoFarmaceutico_Aplicador and the two SAFT text fields use the Text type,
            // so they have no length limit here.
            p.Add("@ObsLinha", System.Data.SqlDbType.Text);
            p.Add("@Fechado", System.Data.SqlDbType.VarChar, 1);
            p.Add("@ProdDiversos", System.Data.SqlDbType.VarChar, 1);
            p.Add("@Localizacao", System.Data.SqlDbType.VarChar, 5);
            p.Add("@Cambio", System.Data.SqlDbType.VarChar, 1);
            p.Add("@ValCambio", System.Data.SqlDbType.Money);
            p.Add("@Sinal", System.Data.SqlDbType.SmallInt);
            p.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2);
            p.Add("@DataSys", System.Data.SqlDbType.DateTime);
            p.Add("@TaxaIRS", System.Data.SqlDbType.Money);
            p.Add("@IncidIRS", System.Data.SqlDbType.Money);
            p.Add("@ValorIRS", System.Data.SqlDbType.Money);
            p.Add("@SelecFecha", System.Data.SqlDbType.SmallInt);
            p.Add("@Identifica", System.Data.SqlDbType.VarChar, 50);
            p.Add("@CalculoFacturaDesconto", System.Data.SqlDbType.SmallInt);
            p.Add("@Promocao", System.Data.SqlDbType.VarChar, 2);
            p.Add("@IvaCustos_Taxa", System.Data.SqlDbType.Money);
            p.Add("@IvaCustos_Valor", System.Data.SqlDbType.Money);
            p.Add("@ChaveDevolucao", System.Data.SqlDbType.VarChar, 15);
            p.Add("@RestDataPedido", System.Data.SqlDbType.VarChar, 10);
            p.Add("@RestHoraPedido", System.Data.SqlDbType.VarChar, 8);
            p.Add("@RestNumeroPedido", System.Data.SqlDbType.VarChar, 4);
            p.Add("@Ref0", System.Data.SqlDbType.VarChar, 30);
            p.Add("@Ref1", System.Data.SqlDbType.VarChar, 30);
            p.Add("@RefDtValidade", System.Data.SqlDbType.VarChar, 10);
            p.Add("@CodigoBarras", System.Data.SqlDbType.VarChar, 15);
            p.Add("@Hora", System.Data.SqlDbType.VarChar, 8);
            p.Add("@NumPontosTroca", System.Data.SqlDbType.Int);
            p.Add("@IDLinhaEnc", System.Data.SqlDbType.VarChar, 40);
            p.Add("@IDEnc", System.Data.SqlDbType.VarChar, 40);
            p.Add("@OutUniCod", System.Data.SqlDbType.VarChar, 3);
            p.Add("@OutUniQuant", System.Data.SqlDbType.Money);
            p.Add("@IdentificaProPrinc", System.Data.SqlDbType.VarChar, 40);
            p.Add("@LancadoObs", System.Data.SqlDbType.SmallInt);
            p.Add("@DataDisposicao", System.Data.SqlDbType.VarChar, 10);
            p.Add("@FitoFarmaceutico_Aplicador", System.Data.SqlDbType.Text);
            p.Add("@TrfLocOrigem", System.Data.SqlDbType.VarChar, 5);
            p.Add("@SAFT_SerialNumber", System.Data.SqlDbType.Text);
            p.Add("@SAFT_ArcNo", System.Data.SqlDbType.Text);
            p.Add("@SAFT_Reason", System.Data.SqlDbType.VarChar, 50);
            // Values are assigned by name only after every parameter exists; indexing a name that
            // was not added above would throw IndexOutOfRangeException.
            p["@Codigo"].Value = typMovPro.Codigo;
            p["@Descricao"].Value = typMovPro.Descricao;
            // Tipo is trimmed here, so a null Tipo in typMovPro throws NullReferenceException
            // before anything is sent.
            p["@Tipo"].Value = typMovPro.Tipo.Trim();
            p["@Numero"].Value = typMovPro.Numero;
            p["@Ano"].Value = typMovPro.Ano;
            p["@Data"].Value = typMovPro.Data;
            p["@Preco"].Value = typMovPro.Preco;
            p["@QuantNormal"].Value = typMovPro.QuantNormal;
            p["@IvaTabela"].Value = typMovPro.IvaTabela;
            p["@IvaTaxa"].Value = typMovPro.IvaTaxa;
            p["@ValorIva"].Value = typMovPro.ValorIva;
            p["@DescontoPer1"].Value = typMovPro.DescontoPer1;
            p["@DescontoPer2"].Value = typMovPro.DescontoPer2;
            p["@DescontoPer3"].Value = typMovPro.DescontoPer3;
            p["@DescontoPerGeral"].Value = typMovPro.DescontoPerGeral;
            p["@ValDescontoGeral"].Value = typMovPro.ValDescontoGeral;
            p["@ValDesconto1"].Value = typMovPro.ValDesconto1;
            p["@ValDesconto2"].Value = typMovPro.ValDesconto2;
            p["@ValDesconto3"].Value = typMovPro.ValDesconto3;
            p["@TotalDesconto"].Value = typMovPro.TotalDesconto;
            p["@ValDespesa"].Value = typMovPro.ValDespesa;
            p["@DespesaPer"].Value = typMovPro.DespesaPer;
            p["@ValorIliq"].Value = typMovPro.ValorIliq;
            p["@PVPAplicado"].Value = typMovPro.PVPAplicado;
            p["@PrecoAplicado"].Value = typMovPro.PrecoAplicado;
            p["@PMCusto"].Value = typMovPro.PMCusto;
            p["@UPCompra"].Value = typMovPro.UPCompra;
            p["@UPCusto"].Value = typMovPro.UPCusto;
            p["@Portes"].Value = typMovPro.Portes;
            p["@Terceiro"].Value = typMovPro.Terceiro;
            p["@CliFor"].Value = typMovPro.CliFor;
            p["@Unidade"].Value = typMovPro.Unidade;
            p["@Vendedor"].Value = typMovPro.Vendedor;
            p["@AfectaCli"].Value = typMovPro.AfectaCli;
            p["@AfectaFor"].Value = typMovPro.AfectaFor;
            p["@AfectaStk"].Value = typMovPro.AfectaStk;
            p["@Caixa"].Value = typMovPro.Caixa;
            p["@Aplic"].Value = typMovPro.Aplic;
            p["@TipoGuia"].Value = typMovPro.TipoGuia;
            p["@NumGuia"].Value = typMovPro.NumGuia;
            p["@DataGuia"].Value = typMovPro.DataGuia;
            p["@ObsLinha"].Value = typMovPro.ObsLinha;
            p["@Fechado"].Value = typMovPro.Fechado;
            p["@ProdDiversos"].Value = typMovPro.ProdDiversos;
            p["@Localizacao"].Value = typMovPro.Localizacao;
            p["@Cambio"].Value = typMovPro.Cambio;
            p["@ValCambio"].Value = typMovPro.ValCambio;
            p["@Sinal"].Value = typMovPro.Sinal;
            p["@Utilizador"].Value = typMovPro.Utilizador;
            p["@DataSys"].Value = typMovPro.DataSys;
            p["@TaxaIRS"].Value = typMovPro.TaxaIRS;
            p["@IncidIRS"].Value = typMovPro.IncidIRS;
            p["@ValorIRS"].Value = typMovPro.ValorIRS;
            // SelecFecha is sent as a fixed 1 and CalculoFacturaDesconto as a fixed 0, whatever
            // typMovPro holds.
            p["@SelecFecha"].Value = 1;
            p["@Identifica"].Value = typMovPro.Identifica;
            p["@Promocao"].Value = typMovPro.strPromocao;
            p["@CalculoFacturaDesconto"].Value = 0;
            p["@IvaCustos_Taxa"].Value = typMovPro.curIvaCustos_Taxa;
            p["@IvaCustos_Valor"].Value = typMovPro.curIvaCustos_Valor;
            // ChaveDevolucao is always sent as an empty string, not taken from typMovPro.
            p["@ChaveDevolucao"].Value = "";
            p["@RestDataPedido"].Value = typMovPro.strRestDataPedido;
            p["@RestHoraPedido"].Value = typMovPro.strRestHoraPedido;
            p["@RestNumeroPedido"].Value = typMovPro.strRestNumeroPedido;
            p["@Ref0"].Value = typMovPro.Ref0;
            p["@Ref1"].Value = typMovPro.Ref1;
            p["@RefDtValidade"].Value = typMovPro.RefDtValidade;
            p["@CodigoBarras"].Value = typMovPro.CodigoBarras;
            // The time column is not a TMovPro field: MainMod.PHora builds it from DataSys, and
            // the parameter holds at most 8 characters.
            p["@Hora"].Value = MainMod.PHora(typMovPro.DataSys, true);
            p["@NumPontosTroca"].Value = typMovPro.NumPontosTroca;
            p["@IDLinhaEnc"].Value = typMovPro.IDLinhaEnc;
            p["@IDEnc"].Value = typMovPro.IDEnc;
            p["@OutUniCod"].Value = typMovPro.OutUniCod;
            p["@OutUniQuant"].Value = typMovPro.OutUniQuant;
            p["@IdentificaProPrinc"].Value = typMovPro.IdentificaProPrinc;
            p["@LancadoObs"].Value = typMovPro.LancadoObs;
            p["@DataDisposicao"].Value = typMovPro.DataDisposicao;
            p["@FitoFarmaceutico_Aplicador"].Value = typMovPro.FitoFarmaceutico_Aplicador;
            p["@TrfLocOrigem"].Value = typMovPro.TrfLocOrigem;
            p["@SAFT_SerialNumber"].Value = typMovPro.SAFT_SerialNumber;
            p["@SAFT_ArcNo"].Value = typMovPro.SAFT_ArcNo;
            p["@SAFT_Reason"].Value = typMovPro.SAFT_Reason;
            // A SqlException is rethrown with its original stack trace, so a failed insert reaches
            // the caller and no value is returned.
            try
            {
                cmd.ExecuteNonQuery();
                // MainMod.drint turns the object in RETURN_VALUE into an int.
                intWork = MainMod.drint(p["RETURN_VALUE"].Value);
            }
            catch (SqlException)
            {
                throw;
            }
            return intWork;
        }
        #endregion

        #region "Movimentos Produtos"
        //<summary>
        //Lançar Linhas de Compras,Vendas,Guias,... na Tabela MovProduto
        //</summary> 
        public bool LancLinhasMovPro(SqlConnection connRead, SqlCommand cmdBase, string MFormCaption, string Pro, string Desc, string Tip, string Num, string Ano, string PData, decimal Preco, decimal QuantN, string IvaTab, decimal IvaTax, decimal ValIva, decimal Desc1P, decimal Desc2P, decimal Desc3P, decimal Desc1V, decimal Desc2V, decimal Desc3V, decimal DescGTot, decimal DescTot, decimal DespV, decimal DespP, string PVP, decimal PrecoAplic, decimal Portes, string Terc, string CliFor, string Uni, string Vend, string AfCli, string AfFor, string AfStk, string Caixa, string Aplic, string TipGuia, string NumGuia, string DataGuia, string ObsLin, string Fechado, string ProdDiv, string Loc, string Cambio, decimal ValCambio, ref TAjudaMovPro TAjudasMovPro, bool blnCalculaOutrosImpostos, out decimal OutImpSomaIncIva, out decimal OutImpSomaValIva, out decimal OutImpValSomaSemIva)
        {
            // The result is false for a blank product code, an unknown product, or a failed stock
            // check; in every other case it is true. Errors from the database calls are thrown,
            // not turned into false.
            bool functionReturnValue = false;

            // Out parameters must be set on every path, including the early returns, so they start
            // at zero; only CalculaImpostosMovProduto changes them later.
            OutImpSomaIncIva = 0;
            OutImpSomaValIva = 0;
            OutImpValSomaSemIva = 0;

            decimal ValorIliq = 0;
            decimal PrecoCusto = 0;
            decimal UPCompra = 0;
            decimal UPCusto = 0;
            decimal StkActual = 0;
            int sinal = 0;
            TMovPro TMovP = new TMovPro();
            int lngLastMovProdutoReg = 0;
            string strSQL = "";
            string strSQLUpdate = "";
            string horaWork = "";
            //Mandatório para retornar o número de registo do movimento do produto
            TAjudasMovPro.lngRetornaNumRegistoMovProduto = 0;
            TAjudasMovPro.lngRetornaNumRegistoMovProduto = 0;
            // The error fields are reset at the start so a TAjudaMovPro reused from an earlier
            // line does not carry its old error; only the stock-check failure below sets them.
            TAjudasMovPro.Ret_ErrorNumber = 0;
            TAjudasMovPro.Ret_ErrorDesc = "";

            // The net value comes from the helper, not from a parameter, and later feeds both
            // CalcPMC and the stored row.
            ValorIliq = TAjudasMovPro.curValorIliq;
            //Códigos em branco não lançam
            if (Pro.Trim() == "")
            {
                // A blank code returns before any connection is opened or query run, and no error
                // number is set.
                functionReturnValue = false;
                return functionReturnValue;
            }
            PrecoCusto = 0;

            functionReturnValue = true;

            // A second connection, owned by this method, used only for the CtrlExistencia check;
            // every return below closes and disposes it first.
            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = m_connstrDB;
            conn.Open();

            cmdBase.CommandType = System.Data.CommandType.Text;
            cmdBase.Parameters.Clear();
            // Reads the product row that supplies the description, sales unit, stock-control flag,
            // cost prices, last purchase date, ControloRef for barcodes and the SAFT settings used
            // further down.
            strSQL = "select Descricao,vendedorhabitual,ctrlexistencia,precomediocusto,ultprecocompra,ultprecocompraCIva,ultprecocusto,DataUltCompra,UnidadeVenda,IvaTaxaCompra, ControloRef, SAFT_SerialNumber, SAFT_SerialNumberT, SAFT_ArcNo from produtos where codigo=@Produto";
            cmdBase.CommandText = strSQL;
            cmdBase.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Pro;
            SqlDataAdapter Adap = new SqlDataAdapter(cmdBase);
            DataTable dtProd = new DataTable();
            Adap.Fill(dtProd);

            //DEVE EXISTIR O REGISTO DO PRODUTO, CASO CONTRARIO NÃO SERA BEM SUCEDIDO O LANCAMENTO
            string strResultLancRefPrev;

            if (dtProd.Rows.Count > 0)
            {
                // The stock check runs only when AfStk is exactly "S+" or "E-", the product
                // exists, and Tip is none of AC+, AC-, TL+ or TL-.
                if (AfStk == "S+" || AfStk == "E-")
                {
                    if (Tip == "AC+" || Tip == "AC-" || Tip == "TL+" || Tip == "TL-")
                    {
                    }
                    else
                    {
                        // The product's CtrlExistencia flag and the global m_gintControlaQuant are
                        // added together, so either one being positive turns the check on; for
                        // example 0 + 1 = 1 runs the check and 0 + 0 skips it.
                        if (MainMod.drint(dtProd.Rows[0]["CtrlExistencia"]) + m_gintControlaQuant > 0)
                        {
                            // Current balance for this product, location and reference set;
                            // subtracting QuantN gives the balance after this line, for example 10
                            // in stock minus 4 leaves 6 passed to CtrlExistencia.
                            StkActual = SaldoProduto_STR_PRC(Pro, Loc, TAjudasMovPro.Ref0, TAjudasMovPro.Ref1, TAjudasMovPro.RefDtValidade);
                            //Retirar a quantidade a lançar ao stock actual para registar a quantidade do stock no movimento deste produto
                            StkActual = StkActual - QuantN;
                            strResultLancRefPrev = "";
                            //Verifica se o lançamento referenciado é bem-sucedido num contexto prévio
                            if (!CtrlExistencia(conn, Pro, Loc, TAjudasMovPro.Ref0, TAjudasMovPro.Ref1, TAjudasMovPro.RefDtValidade, StkActual,ref strResultLancRefPrev))
                            {
                                conn.Close();
                                conn.Dispose();
                                // On rejection the message that CtrlExistencia wrote into
                                // strResultLancRefPrev is returned with error -1, and no
                                // MovProduto row is written.
                                TAjudasMovPro.Ret_ErrorNumber = -1;
                                TAjudasMovPro.Ret_ErrorDesc = strResultLancRefPrev;
                                return false;
                            }
                        }
                    }
                }
            }                        
            
            // An unknown product code returns false; from here on dtProd.Rows[0] is read.
            if (dtProd.Rows.Count == 0)
            {
                conn.Close();
                conn.Dispose();
                return false;
            }
            // AfStk must hold at least one character, or Substring throws. Lines whose AfStk
            // starts with S take the three stored cost prices from the product row.
            if (AfStk.Substring(0, 1) == "S")
            {
                PrecoCusto = MainMod.drdecimal(dtProd.Rows[0]["precoMedioCusto"]);
                UPCompra = MainMod.drdecimal(dtProd.Rows[0]["ultprecoCompra"]);
                UPCusto = MainMod.drdecimal(dtProd.Rows[0]["ultprecoCusto"]);
            }
            // Lines with AfStk "NA" and CliFor "C" also take the stored cost prices; all other
            // cases keep 0 here unless the E branch below sets them.
            if (AfStk == "NA" && CliFor == "C")
            {
                PrecoCusto = MainMod.drdecimal(dtProd.Rows[0]["precoMedioCusto"]);
                UPCompra = MainMod.drdecimal(dtProd.Rows[0]["ultprecoCompra"]);
                UPCusto = MainMod.drdecimal(dtProd.Rows[0]["ultprecoCusto"]);
            }
            TMovP.curIvaCustos_Taxa = 0;
            TMovP.curIvaCustos_Valor = 0;
            // For AfStk starting with E the line's own price becomes the cost basis instead of the
            // stored values.
            if (AfStk.Substring(0, 1) == "E")
            {
                // Both opening-balance captions, compared in upper case, use Preco directly for
                // all three costs with no averaging.
                if (MFormCaption.ToUpper() == "SALDOS INICIAIS(FECHO ANO)" ||
                    MFormCaption.ToUpper() == "ENTRADA DE SALDOS INICIAIS")
                {
                    UPCompra = Preco;
                    UPCusto = Preco;
                    PrecoCusto = Preco;
                }
                else
                {
                    UPCompra = Preco;
                    // Unit cost spreads the discount total and expenses over the quantity, for
                    // example Preco 10, QuantN 5, DescTot 5 and DespV 2 give (50 - 5 + 2) / 5 =
                    // 9.4; a zero quantity gives 0 and avoids dividing by zero.
                    UPCusto = QuantN == 0 ? 0 : (Preco * QuantN - DescTot + DespV) / QuantN;
                    PrecoCusto = CalcPMC(connRead, Pro, AfStk, UPCusto, QuantN, PData, 0, ValorIliq, "");
                }

            }

            // For these Tip codes the ParamGeral setting PrecoTranfAcertos, when it equals
            // PRECOMEDIOCUSTO in any case, replaces every cost worked out above with values read
            // for PData.
            if (Tip == "TRA" || Tip == "AC+" || Tip == "AC-" || Tip == "TL+" || Tip == "TL-")
            {
                //Entradas e saídas de transferência e acertos com o preço médio de custo actualizado
                if (ResultaCampo("ParamGeral", "PrecoTranfAcertos", "", "", "", connRead).ToString().ToUpper() == "PRECOMEDIOCUSTO")
                {
                    PrecoCusto = CalcPMC(connRead, Pro, AfStk, UPCusto, QuantN, PData, 0, ValorIliq, "");
                    UPCompra = GetPrecoInventario(connRead, Pro, "MOVPRODUTO", "ULTPRECOCOMPRA", PData, "");
                    UPCusto = GetPrecoInventario(connRead, Pro, "MOVPRODUTO", "ULTPRECOCUSTO", PData, "");
                }
            }

            // Sinal follows the last character of AfStk: "-" gives -1, "+" gives 1, and anything
            // else, such as "NA", stays 0.
            sinal = 0;

            if (AfStk.EndsWith("-"))
            {
                sinal = -1;
            }

            if (AfStk.EndsWith("+"))
            {
                sinal = 1;
            }

            // An empty currency falls back to the default m_gstrCambio and forces the rate to 1,
            // discarding any ValCambio passed in.
            if (Cambio == "")
            {
                Cambio = m_gstrCambio;
                ValCambio = 1;
            }

            // A zero applied price is filled in: entries use UPCompra, which at this point is
            // Preco unless the transfer branch replaced it, and exits use Preco; other AfStk
            // values keep 0.
            if (PrecoAplic == 0)
            {
                if (AfStk.StartsWith("E"))
                {
                    PrecoAplic = UPCompra;
                }
                if (AfStk.StartsWith("S"))
                {
                    PrecoAplic = Preco;
                }
            }

            // The stored description always replaces the Desc argument, and this replaced value is
            // also what LancLogGeral receives below.
            Desc = dtProd.Rows[0]["descricao"].ToString();
            TMovP.Codigo = Pro;
            TMovP.Descricao = Desc;
            TMovP.Tipo = Tip.Trim();
            TMovP.Numero = Num;
            // A blank year is taken from the first four characters of PData, so PData must start
            // with the year and hold at least four characters.
            if (Ano.Trim() == "")
            {
                Ano = PData.Substring(0, 4);
            }
            TMovP.Ano = Ano;
            TMovP.Data = PData;
            TMovP.Preco = Preco;
            TMovP.QuantNormal = QuantN;
            TMovP.IvaTabela = IvaTab;
            TMovP.IvaTaxa = IvaTax;
            TMovP.ValorIva = ValIva;
            TMovP.DescontoPer1 = Desc1P;
            TMovP.DescontoPer2 = Desc2P;
            TMovP.DescontoPer3 = Desc3P;
            // DescontoPerGeral is always stored as 0, while the general discount value comes from
            // DescGTot.
            TMovP.DescontoPerGeral = 0;
            // With a unit discount present the three values are kept as passed; otherwise they are
            // worked out as a cascade, each percentage applied to what the previous ones left. For
            // example Preco 10, QuantN 10, Desc1P 10 and Desc2P 5 give Desc1V 10 and Desc2V (100 -
            // 10) * 5 / 100 = 4.5. DescTot is not recalculated from them.
            if (TAjudasMovPro.curValorDescontoUnitario > 0)
            {
                TMovP.ValDesconto1 = Desc1V;
                TMovP.ValDesconto2 = Desc2V;
                TMovP.ValDesconto3 = Desc3V;
            }
            else
            {
                Desc1V = MainMod.ArredondaVal(Preco * QuantN * Desc1P / 100, 4, 1);
                Desc2V = MainMod.ArredondaVal((Preco * QuantN - Desc1V) * Desc2P / 100, 4, 1);
                Desc3V = MainMod.ArredondaVal((Preco * QuantN - (Desc1V + Desc2V)) * Desc3P / 100, 4, 1);
                TMovP.ValDesconto1 = Desc1V;
                TMovP.ValDesconto2 = Desc2V;
                TMovP.ValDesconto3 = Desc3V;
            }
            TMovP.ValDescontoGeral = DescGTot;
            TMovP.TotalDesconto = DescTot;
            TMovP.ValDespesa = DespV;
            TMovP.DespesaPer = DespP;
            TMovP.ValorIliq = ValorIliq;
            TMovP.PVPAplicado = PVP;
            TMovP.PrecoAplicado = PrecoAplic;
            TMovP.PMCusto = PrecoCusto;
            TMovP.UPCusto = UPCusto;
            TMovP.UPCompra = UPCompra;
            TMovP.Portes = Portes;
            TMovP.Terceiro = Terc;
            TMovP.CliFor = CliFor;
            // A blank unit falls back to the product's UnidadeVenda.
            if (Uni.Trim() == "")
            {
                Uni = dtProd.Rows[0]["UnidadeVenda"].ToString();
            }
            TMovP.Unidade = Uni;
            TMovP.Vendedor = Vend;
            TMovP.AfectaCli = AfCli;
            TMovP.AfectaFor = AfFor;
            TMovP.AfectaStk = AfStk;
            TMovP.Sinal = sinal;
            TMovP.Caixa = Caixa;
            TMovP.Aplic = Aplic;
            TMovP.TipoGuia = TipGuia;
            TMovP.NumGuia = NumGuia;
            TMovP.DataGuia = DataGuia;
            TMovP.ObsLinha = ObsLin;
            // The user comes from the helper, or from m_gstrUtilizador when that is blank.
            TMovP.Utilizador = TAjudasMovPro.strUtilizador;
            if (TMovP.Utilizador.Trim() == "")
            {
                TMovP.Utilizador = m_gstrUtilizador;
            }
            // DataSys is the database server's time, not the local clock, and is reused for Hora
            // and for the tax calculation.
            TMovP.DataSys = Get_DataSysServer(connRead);
            TMovP.Fechado = Fechado;
            TMovP.ProdDiversos = ProdDiv;
            // A blank location is stored as "0".
            if (Loc.Trim() != "")
            {
                TMovP.Localizacao = Loc;
            }
            else
            {
                TMovP.Localizacao = "0";
            }
            TMovP.Cambio = Cambio;
            TMovP.ValCambio = ValCambio;
            TMovP.TaxaIRS = TAjudasMovPro.curTaxaIRS;
            TMovP.IncidIRS = TAjudasMovPro.curIncidIRS;
            TMovP.ValorIRS = TAjudasMovPro.curValorIRS;
            TMovP.strPromocao = TAjudasMovPro.strPromocao;
            // A supplied Identifica is reused; otherwise a new upper-case GUID in braces is made
            // and written back to TAjudasMovPro, so the caller can link related lines to this one.
            if (!TAjudasMovPro.Identifica.Trim().Equals(""))
            {
                TMovP.Identifica = TAjudasMovPro.Identifica;
            }
            else
            {
                TMovP.Identifica = "{" + string.Format("{0}", Guid.NewGuid().ToString().ToUpper()) + "}";
                TAjudasMovPro.Identifica = TMovP.Identifica;
            }
            TMovP.strChaveDevolucao = TAjudasMovPro.strChaveDevolucao;
            TMovP.strRestDataPedido = TAjudasMovPro.strRestDataPedido;
            TMovP.strRestHoraPedido = TAjudasMovPro.strRestHoraPedido;
            TMovP.strRestNumeroPedido = TAjudasMovPro.strRestNumeroPedido;
            TMovP.Ref0 = TAjudasMovPro.Ref0;
            TMovP.Ref1 = TAjudasMovPro.Ref1;
            TMovP.RefDtValidade = TAjudasMovPro.RefDtValidade;

            // With dynamic barcodes turned on, entries get a new code built from the product's
            // ControloRef and references. Other lines use the supplied code, or look up an earlier
            // one when none is given; with the setting off the barcode is empty.
            if (m_gintUsaCodBarrasDinamico == 1)
            {
                if (AfStk.StartsWith("E"))
                {
                    TMovP.CodigoBarras = GetNewCodBarrasDinamico(connRead, Pro, MainMod.drint(dtProd.Rows[0]["ControloRef"]), TAjudasMovPro.Ref0, TAjudasMovPro.Ref1, TAjudasMovPro.RefDtValidade);
                }
                else
                {
                    TMovP.CodigoBarras = TAjudasMovPro.CodigoBarras;
                    if (TMovP.CodigoBarras.Equals(""))
                    {
                        //Procurar o último código de barras do mesmo produto com as mesmas referências
                        StringBuilder strSQLLast = new StringBuilder();

                        // Descending order on CodigoBarras picks the greatest code string for the
                        // same product and references, not the most recently inserted row.
                        strSQLLast.Append(" Select top 1 CodigoBarras from MovProduto Where Codigo=@Codigo and Ref0=@Ref0 and Ref1=@Ref1 and RefDtValidade=@RefDtValidade Order By CodigoBarras Desc");
                        using (SqlCommand cmdLast = new SqlCommand(strSQLLast.ToString(), connRead))
                        {
                            // The null-coalescing casts send an empty string instead of null, so a
                            // reference that was never set still matches rows whose stored value
                            // is empty.
                            cmdLast.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = (object)Pro ?? "";
                            cmdLast.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = (object)TMovP.Ref0 ?? "";
                            cmdLast.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = (object)TMovP.Ref1 ?? "";
                            cmdLast.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = (object)TMovP.RefDtValidade ?? "";
                            // Convert.ToString returns an empty string when ExecuteScalar finds no
                            // row (null) or a DBNull, so CodigoBarras stays non-null.
                            TMovP.CodigoBarras = Convert.ToString(cmdLast.ExecuteScalar());
                        }
                    }
                }
            }
            else
            {
                TMovP.CodigoBarras = "";
            }
            TMovP.NumPontosTroca = TAjudasMovPro.NumPontosTroca;
            TMovP.IDLinhaEnc = TAjudasMovPro.IDLinhaEnc;
            TMovP.IDEnc = TAjudasMovPro.IDEnc;
            TMovP.OutUniCod = TAjudasMovPro.OutUniCod;
            TMovP.OutUniQuant = TAjudasMovPro.OutUniQuant;
            TMovP.IdentificaProPrinc = TAjudasMovPro.IdentificaProPrinc;
            TMovP.LancadoObs = TAjudasMovPro.LancadoObs;
            TMovP.DataDisposicao = TAjudasMovPro.DataDisposicao;
            TMovP.FitoFarmaceutico_Aplicador = TAjudasMovPro.FitoFarmaceutico_Aplicador;
            TMovP.TrfLocOrigem = TAjudasMovPro.TrfLocOrigem;

            // The product's SAFT_ArcNo setting, in any case, chooses which reference becomes the
            // archive number: "REF0" or "REF1"; any other setting leaves the TMovPro default.
            if (dtProd.Rows[0]["SAFT_ArcNo"].ToString().ToUpper().Equals("REF0"))
            {
                TMovP.SAFT_ArcNo = TMovP.Ref0;
            }
            if (dtProd.Rows[0]["SAFT_ArcNo"].ToString().ToUpper().Equals("REF1"))
            {
                TMovP.SAFT_ArcNo = TMovP.Ref1;
            }

            // SAFT_SerialNumber settings: "REF0" and "REF1" copy a reference, "FIXO" copies the
            // product's fixed SAFT_SerialNumberT, and "NOLANCA" takes the caller's value from
            // TAjudasMovPro.
            if (dtProd.Rows[0]["SAFT_SerialNumber"].ToString().ToUpper().Equals("REF0"))
            {
                TMovP.SAFT_SerialNumber = TMovP.Ref0;
            }
            if (dtProd.Rows[0]["SAFT_SerialNumber"].ToString().ToUpper().Equals("REF1"))
            {
                TMovP.SAFT_SerialNumber = TMovP.Ref1;
            }
            if (dtProd.Rows[0]["SAFT_SerialNumber"].ToString().ToUpper().Equals("FIXO"))
            {
                TMovP.SAFT_SerialNumber = dtProd.Rows[0]["SAFT_SerialNumberT"].ToString();
            }
            if (dtProd.Rows[0]["SAFT_SerialNumber"].ToString().ToUpper().Equals("NOLANCA"))
            {
                TMovP.SAFT_SerialNumber = TAjudasMovPro.SAFT_SerialNumber;
            }
            // Line feeds and carriage returns are stripped so the serial number is stored on a
            // single line.
            TMovP.SAFT_SerialNumber = TMovP.SAFT_SerialNumber.Replace("\n", "");
            TMovP.SAFT_SerialNumber = TMovP.SAFT_SerialNumber.Replace("\r", "");

            //Insert na base de dados
            int intResult;

            intResult = 0;
            // Inserts the row; the returned integer becomes the record number handed back to the
            // caller and passed to the tax calculation.
            intResult = MeteNoMovPro(cmdBase, TMovP);

            // MeteNoMovPro left the command as a stored procedure, so it is switched back before
            // any text SQL reuses it.
            cmdBase.CommandType = System.Data.CommandType.Text;
            TAjudasMovPro.lngRetornaNumRegistoMovProduto = 0;
            TAjudasMovPro.lngRetornaNumRegistoMovProduto = intResult;
            TAjudasMovPro.Ret_ErrorNumber = 0;
            TAjudasMovPro.Ret_ErrorDesc = "";
            lngLastMovProdutoReg = TAjudasMovPro.lngRetornaNumRegistoMovProduto;

            // Other taxes are worked out only when asked for and only for Aplic "FC" (as "C") or
            // "FF" (as "F"), against the row just inserted; in any other case the out totals stay
            // 0.
            if (blnCalculaOutrosImpostos)
            {
                //FF / FC
                if (Aplic.Equals("FC"))
                {
                    this.CalculaImpostosMovProduto(cmdBase, "C", Terc, Pro,  lngLastMovProdutoReg, Tip, Num, Ano, TMovP.Utilizador, MainMod.drDateTime(TMovP.DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
                }
                if (Aplic.Equals("FF"))
                {
                    this.CalculaImpostosMovProduto(cmdBase, "F", Terc, Pro, lngLastMovProdutoReg, Tip, Num, Ano, TMovP.Utilizador, MainMod.drDateTime(TMovP.DataSys), out OutImpSomaIncIva, out OutImpSomaValIva, out OutImpValSomaSemIva);
                }
            }
           
            horaWork = (MainMod.drDateTime(TMovP.DataSys)).ToString("HH:mm:ss");

            // Writes the general log entry with "N" and the product description read from the
            // database.
            LancLogGeral(connRead, cmdBase, Aplic, "N", Tip, Num, Ano, Pro, Terc, Desc, MFormCaption, Preco, "");


            // For entries other than the year-close opening balance, the product's average cost is
            // recalculated after the insert and written to Produtos; the other opening-balance
            // caption still updates it.
            if (AfStk.StartsWith("E"))
            {
                if (MFormCaption.ToUpper().Equals("SALDOS INICIAIS(FECHO ANO)"))
                {
                }
                else
                {
                    cmdBase.CommandType = System.Data.CommandType.Text;
                    cmdBase.Parameters.Clear();
                    cmdBase.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = Pro;
                    cmdBase.Parameters.Add("@precoMedioCusto", System.Data.SqlDbType.Money).Value = CalcPMC(connRead, Pro, "", 0, 0, "",
                        0, 0, "");
                    strSQLUpdate = "Update Produtos set precoMedioCusto=@precoMedioCusto Where Codigo=@Codigo";
                    cmdBase.CommandText = strSQLUpdate;
                    cmdBase.ExecuteNonQuery();
                }
            }

            // Last purchase prices are updated only for AfStk "E+" lines with a nonzero UPCompra,
            // outside the listed transfer and adjustment types and the year-close caption.
            if (AfStk == "E+")
            {
                if (UPCompra != 0)
                {
                    //Nunca grava no caso do lancamento resultar das transformações(adesões)
                    if (Tip != "AC+" && Tip != "AC-" && Tip != "TRA" && Tip != "TL+" && Tip != "TL-")
                    {
                        if (!MFormCaption.ToUpper().Equals("SALDOS INICIAIS(FECHO ANO)"))
                        {
                            cmdBase.Parameters.Clear();
                            cmdBase.CommandType = System.Data.CommandType.Text;
                            if (m_gintActualizaUPC == 1)
                            {
                                // With m_gintActualizaUPC set to 1, the update needs the stored
                                // DataUltCompra to be no later than PData. The comparison is
                                // ordinal on strings, so it only orders correctly when both dates
                                // use the same fixed-width, year-first format.
                                if (!(string.Compare(dtProd.Rows[0]["DataUltCompra"].ToString(), PData) > 0))
                                {
                                    cmdBase.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = Pro;
                                    cmdBase.Parameters.Add("@ultprecoCompra", System.Data.SqlDbType.Money).Value = UPCompra;
                                    cmdBase.Parameters.Add("@ultprecoCusto", System.Data.SqlDbType.Money).Value = UPCusto;
                                    cmdBase.Parameters.Add("@DataUltCompra", System.Data.SqlDbType.VarChar, 10).Value = PData;
                                }
                            }
                            else
                            {
                                cmdBase.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 15).Value = Pro;
                                cmdBase.Parameters.Add("@ultprecoCompra", System.Data.SqlDbType.Money).Value = UPCompra;
                                cmdBase.Parameters.Add("@ultprecoCusto", System.Data.SqlDbType.Money).Value = UPCusto;
                                cmdBase.Parameters.Add("@DataUltCompra", System.Data.SqlDbType.VarChar, 10).Value = PData;
                            }
                            // ultprecoCompraCIva is added after the date check; when
                            // m_gintActualizaUPC is 1 and the stored date is later, no
                            // @Codigo was added and the update below is skipped.
                            cmdBase.Parameters.Add("@ultprecoCompraCIva", System.Data.SqlDbType.Money).Value = PrecoAplic;
                            // ultprecoCompraCIva takes the applied price, which is PrecoAplic as
                            // passed or as filled in above.
                            strSQLUpdate = "Update Produtos set ultprecoCompra=@ultprecoCompra,ultprecoCusto=@ultprecoCusto, DataUltCompra=@DataUltCompra,ultprecoCompraCIva=@ultprecoCompraCIva   Where Codigo=@Codigo";
                            cmdBase.CommandText = strSQLUpdate;
                            if (cmdBase.Parameters.Contains("@Codigo"))
                            {
                                cmdBase.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }

            // Only the connection opened in this method is closed here; connRead and cmdBase
            // belong to the caller and stay as they are.
            conn.Close();
            conn.Dispose();

            // Reaching this point always returns true, the value set after the blank-code check.
            return functionReturnValue;



        }
        #endregion

    }
}
