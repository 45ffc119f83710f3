/*
 * Records one product line on a client document. The line comes from fields a caller sends, and it
 * can replace an existing line identified by identifica. LancaLinhaMovProComCalc first runs every
 * check on the open connection cmdBD, with no transaction yet: ownership, sales unit, stock,
 * dates, lot expiry, price against cost, and repeated serial numbers. It then works out net,
 * discount, VAT and IRS amounts through the shared rounding helpers and fills a TAjudaMovPro. When
 * the product keeps margins, MC_Guarda and MC_SQL_Patamar_str read them on a second connection,
 * cmdBD1. Only then does one transaction on cmdBD delete the old line, write the new one through
 * LancLinhasMovPro, update costs and add MVO movements before committing.
 * LancLinhasMovProOutrosDados inserts or updates the serial/UDI/reason row attached to a movement
 * line through a caller's transactional command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.ServiceModel.Configuration;
using System.Web;
using System.Web.Services;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="identifica">Para alteração</param>
        public string LancaLinhaMovProComCalc(string identifica, string tipomov, string numero, string data,
            string cliente, string produto, string armazem, decimal quantidade, decimal preco, decimal d1, decimal d2,
            decimal d3, string observacoes, string localizacao, string lote, string loteDataValidade, string loteDataFabrico,
            string estacao, string sexo, string referencia, string modelo, string cor, string tamanho, string comprimento,
            string fornecedor, string utilizador, string vendedor, string tabiva, decimal taxaiva, int ivaincluido, string unidadevenda,
            int produtoservicos, int produtodiversos, int clienteirs, decimal clienteirstaxa, string outunicod,
            decimal outuniquant, string strPvp, string produtoempromocao, decimal pcusto, decimal pcompra,
            int atualizacustospdiversos, decimal descontopromocaovalor, string saft_serialnumber, string udi,
            decimal mc_arm_perc, decimal mc_arm_valor, decimal mc_farm_perc, decimal mc_farm_valor, decimal mc_farm_fee, decimal mc_farm_inf, decimal mc_port1041, decimal mc_precobase, decimal mc_valormargem, string mc_escalao, decimal mc_pvp,
            string codbarras_tipo, string codbarras_produto, string codbarras_numserie, string codbarras_datavalidade, string codbarras_numeronacional,
            string FormCaption, string Modulo, bool ForceCalculaOutrosImpostos, ref int NumReg_Registado, ref string IdentificaRegistado, bool MVO, decimal i_precoAplicado)
        {
            // Stays empty on success. Every refusal returns a message prefixed with "exp_"
            // instead, which is how callers tell errors from success.
            string strSaida = "";

            // cmdBD holds all validation reads and, later, the transaction. Every early return
            // below closes it before leaving.
            SqlConnection cmdBD = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            cmdBD.Open();

            SqlCommand cmd = new SqlCommand();
            // Starts true so that a new line (empty identifica) skips the ownership check and goes
            // straight on.
            bool pegop = true;

            if (identifica.Trim().Length > 0)
            {
                #region Validação
                // When editing, the line must exist under this identifica and belong to the same
                // utilizador, otherwise pegop stays false and the call is refused.
                pegop = false;
                cmd.Connection = cmdBD;
                cmd.CommandText = "Select NumRegisto from MovProduto Where identifica=@identifica and utilizador=@utilizador";

                cmd.Parameters.Add("@identifica", SqlDbType.VarChar, 50).Value = identifica;
                cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                SqlDataReader drMovProduto = cmd.ExecuteReader();
                if (drMovProduto.Read())
                {
                    pegop = true;
                }
                drMovProduto.Close();
                #endregion
            }

            if (pegop == false)
            {
                cmdBD.Close();
                return "exp_" + "A T E N Ç Ã O !\nEsta lançamento já não existe ou pertence a outro utilizador.";
            }

            cmd.Parameters.Clear();

            string strdatalan = "";
            string strdataexe = "";

            // Fills strdatalan and strdataexe by reference. strdatalan is the date used for every
            // later check and for the year passed to LancLinhasMovPro.
            GetDataHoraDocAberto(cmdBD, cliente, tipomov, utilizador, ref strdatalan, ref strdataexe);

            if (data.Trim().Length == 0)
            {
                data = strdatalan;
            }

            // The empty strings and true are passed as given. A false result means the sales unit
            // does not accept this quantity, for example a fractional amount on a unit-only unit.
            if (!ControlaUnidades(cmdBD, unidadevenda, quantidade, produto, "", "", true))
            {
                cmdBD.Close();
                return "exp_" + "A T E N Ç Ã O !\nEsta Unidade apenas permite a movimentação de quantidades unitárias.";
            }

            decimal curExistenciaAlterar = MainMod.drdecimal(ResultaCampo("MovProduto", "QuantNormal", "Identifica", identifica, "", cmdBD));

            // Current balance for this exact combination of product, warehouse, location, lot and
            // the eight characteristic fields.
            decimal curEXIST = SaldoProduto_STR_PRC(produto, armazem, localizacao, lote, estacao, sexo,
                referencia, modelo, cor, tamanho, comprimento,
                fornecedor, "", "", false);

            //**Afecta
            string afectacli = "NA";
            string afectafor = "NA";
            string afectastk = "NA";
            string afectacaixa = "NA";

            cmd = new SqlCommand();
            cmd.Connection = cmdBD;
            // Reads the movement type's effect flags. If no row matches tipomov, all four keep
            // "NA".
            cmd.CommandText = "Select afectacli,afectafor,afectastk,afectacaixa from tabtipomov where codigo=@codigo";
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 3).Value = tipomov;

            SqlDataReader drTipoMov = cmd.ExecuteReader();
            if (drTipoMov.Read())
            {
                afectacli = drTipoMov["afectacli"].ToString();
                afectafor = drTipoMov["afectafor"].ToString();
                afectastk = drTipoMov["afectastk"].ToString();
                afectacaixa = drTipoMov["afectacaixa"].ToString();
            }
            drTipoMov.Close();

            // The stock check applies only when afectastk is neither "NA" nor "S-". Any other
            // code, when the product is stock-controlled per CtrlExistenciaProduto, refuses
            // quantities above the available balance.
            bool VerificaStock = true;
            if (afectastk.Equals("NA"))
            {
                VerificaStock = false;
            }
            else if (afectastk.Equals("S-"))
            {
                VerificaStock = false;
            }

            if (VerificaStock)
            {
                if (CtrlExistenciaProduto(cmdBD, produto, armazem))
                {
                    if (curEXIST + curExistenciaAlterar < quantidade)
                    {
                        cmdBD.Close();
                        return ("exp_" + "Não tem existência suficiente para este produto!");
                    }
                }
            }

            // VerDatas returns an empty string when the date is acceptable for this warehouse. Any
            // text is returned to the caller as the refusal reason.
            string strverdata = VerDatas(strdatalan, armazem, cmdBD);
            if (strverdata.Trim().Length > 0)
            {
                cmdBD.Close();
                return "exp_" + strverdata;
            }

            // The client's MVO action code feeds both the duplicate-serial query and the MVO
            // movements written after the line is saved.
            string strControloMVOAcao = ResultaCampo("Clientes", "ControloMVOAcao", "Codigo", cliente, "", cmdBD).ToString();

            //LOTES VALIDADE
            if (lote.Trim().Length > 0)
            {
                // Applies only when the user's general settings forbid expired lots.
                // string.Compare must find the validity date strictly after strdatalan, so a lot
                // expiring on the launch date itself is refused.
                bool NaoPermiteLanLoteExpirado = (MainMod.drint(ResultaCampo("UtilConfGeral", "NaoPermiteLanLoteExpirado", "Utilizador", utilizador, "", cmdBD)) == 1 ? true : false);
                if (NaoPermiteLanLoteExpirado)
                {
                    if (string.Compare(loteDataValidade, strdatalan) > 0) { }
                    else
                    {
                        cmdBD.Close();
                        return "exp_" + "Não pode efectuar este lançamento porque a Data de Validade do Lote já Expirou!";
                    }
                }
            }

            // A false result means the net price after d1..d3 falls below the product cost. The
            // line is then refused before anything is written.
            if (VerificaPrecos_bln(cmdBD, produto, preco, d1, d2, d3, tipomov, cliente, armazem) == false)
            {
                cmdBD.Close();
                return "exp_" + "O Preço Líquido do lançamento é inferior ao Preço de Custo.";
            }

            string strSaftSerialNumber = "";
            string strSaftSerialNumberT = "";
            string prodforn_externo = "";
            string descricao = "";
            string referencia2 = "";
            string outunidades = "";
            decimal curIva = 0;
            decimal curPrVdArmPVPMax = 0;
            decimal curPrVdArm = 0;
            int medic_guardamc = 0;
            string grupo = "";
            string familia = "";
            string subfamilia = "";
            int _ControloMVO = 0;
            int _medic = 0;
            int _dispositivomedic = 0;
            int _dispositivomedicrepeteserie = 0;
            string SAFT_SerialNumber = "";

            cmd = new SqlCommand();
            cmd.Connection = cmdBD;

            //Construir Select com o JOIN das tabelas, para evitar selects separados
            StringBuilder query_select_sb = new StringBuilder();
            // One read of the product row supplies the description, stock-key flags, grouping
            // codes and the MVO and medical-device flags used below.
            query_select_sb.Append("Select descricao, forneceexterno, referencia, outunidades, saft_serialnumber, saft_serialnumbert, IvaTaxaCompra, PrecoVendaArmPVPMax, PrecoVendaArm, ");
            query_select_sb.Append("Grupo, Familia, SubFamilia, ControloMVO, Medic_Guarda_MC, Medic, DispositivoMedic,DispositivoMedicRepeteSerie, SAFT_SerialNumber ");
            query_select_sb.Append("from produtos where codigo=@codigo");
            cmd.CommandText = query_select_sb.ToString();
            cmd.Parameters.Add("@codigo", SqlDbType.VarChar, 15).Value = produto;
            SqlDataReader drdp = cmd.ExecuteReader();

            if (drdp.Read())
            {
                descricao = drdp["descricao"].ToString();
                referencia2 = drdp["referencia"].ToString();
                prodforn_externo = drdp["forneceexterno"].ToString();
                outunidades = drdp["outunidades"].ToString();
                strSaftSerialNumber = drdp["saft_serialnumber"].ToString();
                strSaftSerialNumberT = drdp["saft_serialnumbert"].ToString();
                curIva = MainMod.drdecimal(drdp["IvaTaxaCompra"]);
                curPrVdArmPVPMax = MainMod.drdecimal(drdp["PrecoVendaArmPVPMax"]);
                curPrVdArm = MainMod.drdecimal(drdp["PrecoVendaArm"]);
                grupo = drdp["Grupo"].ToString();
                familia = drdp["Familia"].ToString();
                subfamilia = drdp["SubFamilia"].ToString();
                _ControloMVO = MainMod.drint(drdp["ControloMVO"]);
                medic_guardamc = MainMod.drint(drdp["Medic_Guarda_MC"]);
                _medic = MainMod.drint(drdp["Medic"]);
                _dispositivomedic = MainMod.drint(drdp["DispositivoMedic"]);
                _dispositivomedicrepeteserie = MainMod.drint(drdp["DispositivoMedicRepeteSerie"]);
                SAFT_SerialNumber = drdp["SAFT_SerialNumber"].ToString().ToUpper();
            }
            drdp.Close();

            StringBuilder sb;
            int total;
            #region MVO - Verificar se já foi registo movimento de Número de Série
            if (MVO)
            {
                // The serial check runs only when the request is flagged MVO and
                // MVO_ProdutoComControlo says this product and client are controlled. A controlled
                // product without a scanned serial is refused outright.
                if (MVO_ProdutoComControlo(cmdBD, null, produto, grupo, familia, subfamilia, _ControloMVO, "", cliente, afectastk))
                {
                    if (codbarras_numserie.Trim().Length == 0)
                    {
                        cmdBD.Close();
                        return "exp_" + "Produto com controlo MVO para o qual não foi recolhido número de série!";
                    }

                    //verificar se já foi recolhido um movimento com esse numero de serie
                    sb = new StringBuilder();
                    sb.AppendLine("Select count(MVO_Movimentos.numregisto) as contagem ");
                    sb.AppendLine("from MVO_Movimentos ");
                    sb.AppendLine("Where MVO_Movimentos.Identifica<>@Identifica and MVO_Movimentos.NumeroSerie=@NumeroSerie");
                    // Counts other lines (Identifica<>) carrying the same serial for the same
                    // action, ignoring action G110 and rows whose Web_Estado is set. Because the
                    // current line is excluded, editing a line does not clash with its own earlier
                    // movement.
                    sb.AppendLine("And MVO_Movimentos.Acao=@Acao and Acao <> 'G110' and IsNull(Web_Estado,0)=0 ");

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = identifica;
                    cmd.Parameters.Add("@NumeroSerie", SqlDbType.VarChar, 20).Value = codbarras_numserie;
                    cmd.Parameters.Add("@Acao", SqlDbType.VarChar, 5).Value = strControloMVOAcao;

                    cmd.CommandText = sb.ToString();
                    try
                    {
                        total = MainMod.drint(cmd.ExecuteScalar());
                        if (total > 0)
                        {
                            cmd.Dispose();
                            cmdBD.Close();
                            cmdBD.Dispose();
                            return "exp_" + "O número de série indicado já foi recolhido!";
                        }
                    }
                    catch (Exception ex) { }
                }
            }
            #endregion

            #region VERIFICAR SE SAFTSERIALNUMBER NÃO FOI RECOLHIDO MAIS DO QUE UMA VEZ
            // The comparison is against the upper-cased product field. Only medical devices that
            // do not allow a repeated serial are checked.
            if (SAFT_SerialNumber.Equals("NOLANCA"))
            {
                if (_dispositivomedic == 1)
                {
                    if (_dispositivomedicrepeteserie == 0)
                    {
                        //verificar se já foi recolhido um movimento com esse numero de serie
                        sb = new StringBuilder();
                        sb.AppendLine("Select count(MovProdutoOutrosDados.numregisto) as contagem ");
                        sb.AppendLine("from MovProdutoOutrosDados ");
                        // Looks only at rows of the same movement type with an empty Numero,
                        // excluding the line being edited.
                        sb.AppendLine("Where IdentificaMP<>@Identifica and Convert(varchar (500), SAFT_SerialNumber)=@SAFT_SerialNumber");
                        sb.AppendLine("and Tipo=@Tipo and Numero=''");

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 40).Value = identifica;
                        cmd.Parameters.Add("@SAFT_SerialNumber", SqlDbType.VarChar, 500).Value = saft_serialnumber;
                        cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipomov;

                        cmd.CommandText = sb.ToString();
                        try
                        {
                            total = MainMod.drint(cmd.ExecuteScalar());
                            if (total > 0)
                            {
                                cmd.Dispose();
                                cmdBD.Close();
                                cmdBD.Dispose();
                                return "exp_" + "O número de série indicado já foi recolhido!";
                            }
                        }
                        catch (Exception ex) { }
                    }
                }
            }

            #endregion

            // The eight characteristic fields travel as an array in this fixed order. stkcr joins
            // them into a single key string.
            string[] stkCR = { estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornecedor };

            string stkcr = "" + stkCR[0] + stkCR[1] + stkCR[2] + stkCR[3] + stkCR[4] + stkCR[5] + stkCR[6] + stkCR[7];

            // Unless the product's referencia flag is "1", the last slot is replaced by the
            // product's external supplier and the joined key is dropped, so characteristics no
            // longer separate the stock.
            if (!referencia2.Equals("1"))
            {
                stkCR[7] = prodforn_externo;
                stkcr = "";
            }

            // Alternative units are dropped unless the product allows them, so a client cannot
            // record a second unit on a product without one.
            if (!outunidades.Equals("1"))
            {
                outunicod = "";
                outuniquant = 0;
            }

            // preco_total becomes the net unit price used for the amounts. curPrecoLancado keeps
            // the price as entered and is what LancLinhasMovPro records as the launched price.
            decimal preco_total = preco;
            decimal curPrecoLancado = preco;

            if (ivaincluido == 1)
            {
                // Strips VAT from an inclusive price. Example: 12.30 at 23% gives 12.30 / 1.23 =
                // 10.00, rounded to m_gintCasaDecPreco places.
                preco_total = MainMod.ArredondaVal(preco_total / (1 + (taxaiva / 100)), m_gintCasaDecPreco, 1);
            }

            // A non-zero applied price replaces only the launched price. preco_total and the
            // amounts derived from it are unaffected.
            if(i_precoAplicado != 0)
            {
                curPrecoLancado = i_precoAplicado;                
            }

            // Rounds again so that an exclusive price is also held to m_gintCasaDecPreco places.
            // For an inclusive price it is already rounded.
            preco_total = MainMod.ArredondaVal(preco_total, m_gintCasaDecPreco, 1);

            decimal valorIliq = (preco_total * quantidade);

            // Arredonda_Valores applies the client ("C") rounding rule for each kind of amount:
            // net, discount and VAT.
            valorIliq = Arredonda_Valores(cmdBD, "C", cliente, valorIliq, TipoArredondamento.ValorProdutos_Iliquido);

            decimal curIVA = 0;

            // The discounts cascade, each applied to what is left after the previous ones.
            // Example: net 100 with d1 = 10 and d2 = 5 gives 10 + (90 × 5%) = 4.5, so Despval =
            // 14.5.
            decimal Desperc1 = MainMod.ArredondaVal((valorIliq * d1 / 100), 4, 1);
            decimal Desperc2 = MainMod.ArredondaVal(((valorIliq - Desperc1) * d2 / 100), 4, 1);
            decimal Desperc3 = MainMod.ArredondaVal(((valorIliq - (Desperc1 + Desperc2)) * d3 / 100), 4, 1);
            decimal Despval = Desperc1 + Desperc2 + Desperc3;

            Despval = Arredonda_Valores(cmdBD, "C", cliente, Despval, TipoArredondamento.ValorProdutos_Desconto);

            // VAT is charged on the net after discounts. Example: (100 − 14.5) × 23% = 19.665
            // before the rounding rule.
            curIVA = (valorIliq - Despval) * (taxaiva / 100);

            curIVA = Arredonda_Valores(cmdBD, "C", cliente, curIVA, TipoArredondamento.ValorProdutos_IVA);

            // A promotional value discount replaces the percentages. d1 becomes the percentage
            // that DescontoVALOR_to_PERC derives from the value, and TotalDescontos supplies the
            // amount itself. d2 and d3 are zeroed, and VAT is recomputed on the new net.
            if (descontopromocaovalor > 0)
            {
                d1 = 0;
                d2 = 0;
                d3 = 0;
                decimal TotalDescontos = 0;
                d1 = DescontoVALOR_to_PERC(cmdBD, taxaiva, ivaincluido, cliente, descontopromocaovalor, quantidade, curPrecoLancado, ref TotalDescontos);

                Desperc1 = TotalDescontos;
                Desperc2 = 0;
                Desperc3 = 0;

                Despval = Desperc1 + Desperc2 + Desperc3;

                Despval = Arredonda_Valores(cmdBD, "C", cliente, Despval, TipoArredondamento.ValorProdutos_Desconto);

                curIVA = (valorIliq - Despval) * (taxaiva / 100);

                curIVA = Arredonda_Valores(cmdBD, "C", cliente, curIVA, TipoArredondamento.ValorProdutos_IVA);
            }

            // For inclusive prices without any discount, net and VAT are rebuilt from the gross
            // total so that the two add back to it exactly. Example: 3 × 12.30 = 36.90 gives net
            // 30.00 and VAT 6.90.
            if (ivaincluido == 1)
            {
                if (Despval == 0) // Quando tem Descontos não se mostra ...           
                {
                    decimal valorlan = quantidade * curPrecoLancado;
                    valorIliq = valorlan / (1 + (taxaiva / 100));

                    valorIliq = Arredonda_Valores(cmdBD, "C", cliente, valorIliq, TipoArredondamento.ValorProdutos_Iliquido);

                    curIVA = valorlan - valorIliq;

                    curIVA = Arredonda_Valores(cmdBD, "C", cliente, curIVA, TipoArredondamento.ValorProdutos_IVA);
                }
            }

            decimal PEND = (valorIliq - Despval + curIVA);

            decimal curValorIliqLanc = 0;
            if (MainMod.drint(ResultaCampo("Utilconfgeral", "VerificaValorIliq", "Utilizador", m_gstrUtilizador, "", cmdBD)) == 1)
            {
                curValorIliqLanc = preco_total * quantidade;
                curValorIliqLanc = Arredonda_Valores(cmdBD, "C", cliente, curValorIliqLanc, TipoArredondamento.ValorProdutos_Iliquido);
            }

            // A second connection serves reads outside the transaction: the margin lookups,
            // LancLinhasMovPro's first argument, and the post-save MVO check.
            SqlConnection cmdBD1 = new SqlConnection(MainMod.ConnStrManual(m_sqlServer, m_sqlDatabase, m_sqlUid, m_sqlPassword));
            cmdBD1.Open();

            // The transaction starts only after every validation, so the early returns above never
            // leave uncommitted work. cmd carries it into the delete, the insert and the cost
            // update.
            SqlTransaction trans = cmdBD.BeginTransaction();
                cmd.Transaction = trans;

            TAjudaMovPro ajudaMov = new TAjudaMovPro();

            // IRS is withheld only for service products sold to a client subject to it. Example:
            // net 100 with no discount at 25% gives incidence 100 and value 25.00, rounded to
            // m_gintCasaDec places.
            if (produtoservicos == 1 && clienteirs == 1)
            {
                ajudaMov.curTaxaIRS = clienteirstaxa;
                ajudaMov.curIncidIRS = valorIliq - Despval;
                ajudaMov.curValorIRS = MainMod.ArredondaVal(((valorIliq - Despval) * clienteirstaxa / 100), m_gintCasaDec, 1);
            }
            else
            {
                ajudaMov.curTaxaIRS = 0;
                ajudaMov.curIncidIRS = 0;
                ajudaMov.curValorIRS = 0;
            }

            ajudaMov.strLote = lote;
            ajudaMov.strPDataFabrico = MainMod.PData(loteDataFabrico);
            ajudaMov.strPDataValidade = MainMod.PData(loteDataValidade);
            ajudaMov.curValorIliq = valorIliq;
            ajudaMov.strNumControlo = "";
            ajudaMov.strRotura = "";
            ajudaMov.intOrdem_EDI = 0;
            ajudaMov.curPaletes = 0;
            ajudaMov.curPecas = 0;
            ajudaMov.blnBonus = false;
            // The unit promotional discount value and the promotion flag are stored with the line
            // as received.
            ajudaMov.curValorDescontoUnitario = descontopromocaovalor;
            ajudaMov.strPromocao = produtoempromocao;
            ajudaMov.Identifica = "";

            ajudaMov.strUtilizador = utilizador;
            ajudaMov.strUDI = udi;
            #region MC
            // MC_Guarda first zeroes every ref value and then refills them from the margin table.
            // With the flag off, the mc_* values sent by the caller pass through unchanged.
            if (medic_guardamc == 1)
            {
                MC_Guarda(
                "C",
                cliente,
                produto,
                preco_total,
                ref mc_arm_valor,
                ref mc_arm_perc,
                ref mc_farm_valor,
                ref mc_farm_perc,
                ref mc_farm_fee,
                ref mc_farm_inf,
                ref mc_port1041,
                ref mc_valormargem,
                ref mc_precobase,
                ref mc_escalao,
                ref mc_pvp,
                cmdBD1);
            }
            ajudaMov.curMC_Arm_Perc = mc_arm_perc;
            ajudaMov.curMC_Arm_Valor = mc_arm_valor;
            ajudaMov.curMC_Farm_Perc = mc_farm_perc;
            ajudaMov.curMC_Farm_Valor = mc_farm_valor;
            ajudaMov.curMC_Farm_Fee = mc_farm_fee;
            ajudaMov.curMC_Farm_INF = mc_farm_inf;
            ajudaMov.curMC_PrecoBase = mc_precobase;
            ajudaMov.curMC_ValorMargem = mc_valormargem;
            ajudaMov.strMC_Escalao = mc_escalao;
            ajudaMov.curMC_PVP = mc_pvp;
            ajudaMov.curMC_Port1041 = mc_port1041;
#endregion
            


            // Passed to LancLinhasMovPro as "S" for miscellaneous products and "N" otherwise.
            string strSel = produtodiversos == 1 ? "S" : "N";

            // When editing, the old line is deleted by its record number before the new one is
            // written, inside trans, so a new line that fails rolls the delete back with it.
            if (identifica.Trim().Length > 0)
            {
                int nreg = 0;

                cmd.CommandText = "Select numregisto from movproduto where identifica=@id_delete ";
                cmd.Parameters.Add("@id_delete", SqlDbType.VarChar, 50).Value = identifica;
                SqlDataReader dridc = cmd.ExecuteReader();
                if (dridc.Read())
                {
                    nreg = MainMod.drint(dridc["numregisto"]);
                    // The delete runs on cmdBD, which this reader still holds.
                    dridc.Close();

                    if (nreg != 0)
                    {
                        // The old line is removed by record number with cmd's transaction and both
                        // connections.
                        EliminaLinhaMovPro(cmdBD, cmd.Transaction, cmdBD1, nreg, "AUTIL - Faturação de Clientes", true, false);
                    }
                }
                dridc.Close();
            }

            decimal outImpSomaIncIva = 0;
            decimal outImpSomaValIva = 0;
            decimal outImpValSomaSemIva = 0;

            // "S" when the caller supplied a document number, "N" for a line not yet attached to a
            // numbered document.
            string add = "N";
            if (numero.Length > 0)
            {
                add = "S";
            }

            // strdatalan.Substring(0, 4) is passed as the year, so strdatalan must be at least
            // four characters long and start with the year, or this call throws.
            if (!LancLinhasMovPro(
                cmdBD1,
                cmd,
                FormCaption,
                produto,
                descricao,
                tipomov,
                numero,
                strdatalan.Substring(0, 4),//ano
                strdatalan,
                preco_total,
                quantidade,
                0,
                0,
                0,
                0,
                0,
                tabiva,
                taxaiva,
                curIVA,
                d1,
                d2,
                d3,
                Desperc1,
                Desperc2,
                Desperc3,
                0,
                Despval,//desc
                0,
                0,
                strPvp,
                curPrecoLancado,
                0,
                cliente,
                "C",
                unidadevenda,
                vendedor,
                armazem,
                afectacli,
                "",//strConta
                afectastk,
                afectacaixa,
                Modulo,
                "",
                "",
                0,
                "",
                "",
                "",
                stkCR,
                observacoes,
                stkcr, //strestccc
                add,
                strSel,
                localizacao,
                outunicod,
                outuniquant,
                "",
                m_gstrCambio,
                1,
                "",
                ref ajudaMov,
                out outImpSomaIncIva,
                out outImpSomaValIva,
                out outImpValSomaSemIva,
                ForceCalculaOutrosImpostos, 
                udi,
                saft_serialnumber,
                true,
                ""
                ))
            {
                // No commit happens on this path. Closing cmdBD below ends the open transaction
                // without keeping its work, which also undoes the delete of the old line.
                strSaida = "exp_" + "Falha ao registar linha do produto!";
            }
            else
            {      
                // The new record number and identifier go back to the caller through the ref
                // parameters, and only on success.
                NumReg_Registado = ajudaMov.lngRetornaNumRegistoMovProduto;
                IdentificaRegistado = ajudaMov.Identifica;

                // For miscellaneous products the caller may overwrite the new line's costs. pcusto
                // fills both the last cost and the average cost, and pcompra fills the last
                // purchase price.
                if (produtodiversos == 1 && atualizacustospdiversos == 1)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@pcusto", SqlDbType.Money).Value = pcusto;
                    cmd.Parameters.Add("@pcompra", SqlDbType.Money).Value = pcompra;
                    cmd.Parameters.Add("@pmcusto", SqlDbType.Money).Value = pcusto;
                    cmd.Parameters.Add("@numregisto", SqlDbType.Int).Value = ajudaMov.lngRetornaNumRegistoMovProduto;
                    cmd.CommandText = "Update MovProduto set UPCompra=@pcompra,UPCusto=@pcusto,PMCusto=@pcusto where NumRegisto=@numregisto";
                    cmd.ExecuteNonQuery();
                }

                // MVO movements are written inside the same transaction and linked to the new
                // line's identifier, so they commit or disappear together with it.
                if (MVO)
                {
                    if (MVO_ProdutoComControlo(cmdBD1, null, produto, grupo, familia, subfamilia, _ControloMVO, "", cliente, afectastk))
                    {
                        MVO_LancaMVOMovimentos(cmdBD, trans, ajudaMov.Identifica, produto, strControloMVOAcao,
                            codbarras_tipo, codbarras_produto, codbarras_numserie, lote,
                            codbarras_datavalidade, codbarras_numeronacional,
                            utilizador, afectastk, tipomov, numero, strdatalan.Substring(0, 4), "FC",
                            true, "", 0);
                    }
                }

                // Commits the delete of any previous line, the new line, the cost update and the
                // MVO movements as one unit.
                trans.Commit();

            }

            // Both connections are closed on success and on failure alike.
            cmdBD.Close();
            cmdBD.Dispose();
            cmdBD1.Close();
            cmdBD1.Dispose();

            return strSaida;
            
        }

        /// <summary>
        /// Fills the margin fields for one product from TabMargensEntidade. Every ref output is
        /// zeroed first, so any path that returns early, or finds no matching bracket, leaves them
        /// all at zero.
        /// </summary>
        public void MC_Guarda(
            string strCliFor,
            string strEntidade,
            string strProduto,
            decimal curPrecoLancado,
            ref decimal curArm_Valor,
            ref decimal curArm_Perc,
            ref decimal curFarm_Valor,
            ref decimal curFarm_Perc,
            ref decimal curFarm_Fee,
            ref decimal curFarm_INF,
            ref decimal curPort1041,
            ref decimal curValorMargem,
            ref decimal curPrecoBase,
            ref string strEscalao,
            ref decimal curPVP,
            SqlConnection connRead
            )
        {
            string strWhereSql = "";

            int intMedicComparticipado = 0;
            string strTabelaTipo = "";
            string strMetodoEnquadramento = "";
            decimal curPrecoEnquadra = 0;

            curArm_Perc = 0;
            curArm_Valor = 0;
            curFarm_Perc = 0;
            curFarm_Valor = 0;
            curFarm_Fee = 0;
            curFarm_INF = 0;
            curPort1041 = 0;
            curPrecoBase = 0;
            curValorMargem = 0;
            strEscalao = "";
            curPVP = 0;

            // The table mode decides which product price places the product in a bracket: "PVF"
            // uses the price picked by the enquadramento method, and "PVA" uses PrecoVendaArm.
            strTabelaTipo = ResultaCampo("TabMargensEntidade", "Modo", "", "", "", connRead).ToString();

            if (strTabelaTipo.Equals("PVF"))
            {
                strMetodoEnquadramento = ResultaCampo("TabMargensEntidade", "ModoPVF_MetodoEnquadramento", "", "", "", connRead).ToString();
            }

            // curPrecoBase was just zeroed, so curPrecoEnquadra starts at 0. If the mode is
            // neither PVF nor PVA, or the product row is missing, no bracket lookup happens.
            curPrecoEnquadra = curPrecoBase;

            SqlCommand cmdRead = new SqlCommand();

            cmdRead.Connection = connRead;
            cmdRead.CommandText = "Select MPVA=IsNull(PrecoVendaArm,0),MPVP=IsNull(PrecoVendaArmPVP,0) ,MPVPMax=IsNull(PrecoVendaArmPVPMax,0) ,MedicComparticipado from produtos With (NoLock) Where Codigo=@Produto";
            cmdRead.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            SqlDataReader drRead = cmdRead.ExecuteReader();
            if (drRead.Read())
            {
                if (strTabelaTipo.Equals("PVF"))
                {
                    // PVF mode without an enquadramento method returns with all outputs still
                    // zero.
                    if (strMetodoEnquadramento.Trim().Length == 0)
                    {
                        drRead.Close();
                        cmdRead.Dispose();
                        return;
                    }

                    curPrecoEnquadra = 0;

                    // Only the values "PVP" and "PVPMax" select a price. Any other method leaves
                    // curPrecoEnquadra at 0, which skips the lookup.
                    if (strMetodoEnquadramento.Equals("PVP"))
                    {
                        curPrecoEnquadra = MainMod.drdecimal(drRead["MPVP"]);
                    }

                    if (strMetodoEnquadramento.Equals("PVPMax"))
                    {
                        curPrecoEnquadra = MainMod.drdecimal(drRead["MPVPMax"]);
                    }

                    curPrecoBase = MainMod.drdecimal(drRead["MPVP"]);
                    curPVP = MainMod.drdecimal(drRead["MPVP"]);
                }
                if (strTabelaTipo.Equals("PVA"))
                {
                    curPrecoBase = MainMod.drdecimal(drRead["MPVA"]);
                    curPrecoEnquadra = MainMod.drdecimal(drRead["MPVA"]);
                    curPVP = MainMod.drdecimal(drRead["MPVP"]);
                }

                intMedicComparticipado = MainMod.drint(drRead["MedicComparticipado"]);

            }
            drRead.Close();
            cmdRead.Dispose();

            // Picks the bracket whose limits contain the price, both ends inclusive. Example: at
            // 12.50, a row with limits 10.01 and 20 matches, while one with 0 and 10 does not.
            if (curPrecoEnquadra > 0)
            {
                strWhereSql = MC_SQL_Patamar_str(strCliFor, strEntidade, connRead);

                cmdRead = new SqlCommand();
                cmdRead.Connection = connRead;
                // strWhereSql adds the patamar filter built by MC_SQL_Patamar_str, such as " and
                // Familia='…'". The price and CliFor go in as parameters.
                cmdRead.CommandText = "Select * from TabMargensEntidade  with(nolock) where CliFor=@CliFor " + strWhereSql + " and LimiteMinimo<=@PrecoEnquadra and LimiteMaximo>=@PrecoEnquadra";

                cmdRead.Parameters.Add("@PrecoEnquadra", SqlDbType.Money).Value = curPrecoEnquadra;
                cmdRead.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = strCliFor;

                SqlDataReader drMargem = cmdRead.ExecuteReader();
                if (drMargem.Read())
                {
                    curArm_Perc = MainMod.drdecimal(drMargem["Arm_Perc"]);
                    curArm_Valor = MainMod.drdecimal(drMargem["Arm_Valor"]);
                    curFarm_Perc = MainMod.drdecimal(drMargem["Farm_Perc"]);
                    curFarm_Valor = MainMod.drdecimal(drMargem["Farm_Valor"]);
                    curFarm_Fee = MainMod.drdecimal(drMargem["Farm_Fee"]);
                    curFarm_INF = MainMod.drdecimal(drMargem["Farm_INF"]);
                    curPort1041 = MainMod.drdecimal(drMargem["Port1041"]);
                    strEscalao = drMargem["Escalao"].ToString();

                    // The Port1041 amount is kept only for products flagged as comparticipated.
                    if (intMedicComparticipado == 0)
                    {
                        curPort1041 = 0;
                    }

                    // In PVF mode the base price stored with the line becomes the launched price,
                    // and only when a bracket matched.
                    if (strTabelaTipo.Equals("PVF"))
                    {
                        curPrecoBase = curPrecoLancado;
                    }
                }
                drMargem.Close();
                drMargem.Dispose();
                cmdRead.Dispose();
            }
        }

        /// <summary>
        /// Builds the extra WHERE clause that selects margin rows for this client or supplier. It
        /// returns a string starting with " and " for appending to the margins query.
        /// </summary>
        public string MC_SQL_Patamar_str(string strCliFor, string strEntidade, SqlConnection connLiga)
        {

            string strCampo = "";
            string strCFValue = "";

            StringBuilder strSB = new StringBuilder();

            strCliFor = strCliFor.ToUpper();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connLiga;
            cmd.CommandText = "Select top 1 Terceiro,Grupo,Familia,SubFamilia from TabMargensEntidade  with(nolock) where CliFor=@CliFor";
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = strCliFor;
            SqlDataReader dr = cmd.ExecuteReader();

            // Only the first row for this CliFor is inspected. Later checks overwrite earlier
            // ones, so the filled column with the highest precedence wins, in the order
            // SubFamilia, Familia, Grupo, Terceiro.
            if (dr.Read())
            {
                if (dr["Terceiro"].ToString().Trim().Length > 0)
                {
                    strCampo = "Terceiro";
                }
                if (dr["Grupo"].ToString().Trim().Length > 0)
                {
                    strCampo = "Grupo";
                }
                if (dr["Familia"].ToString().Trim().Length > 0)
                {
                    strCampo = "Familia";
                }
                if (dr["SubFamilia"].ToString().Trim().Length > 0)
                {
                    strCampo = "SubFamilia";
                }
            }
            dr.Close();

            // When no column is filled, the clause filters on a fixed Grupo value instead of
            // returning nothing.
            if (strCampo.Trim().Length == 0)
            {
                strSB.Append(" and Grupo='XXXXXXX'");
                return strSB.ToString();
            }

            // For Terceiro the entity code itself is the value. Otherwise the same-named column is
            // read from Clientes (for "C") or Fornece (for "F"). Any other CliFor leaves the value
            // empty.
            if (strCliFor.Trim().Equals("C"))
            {

                if(strCampo.ToUpper().Equals("Terceiro".ToUpper()))
                {
                    strCFValue = strEntidade;
                }
                else
                {
                    strCFValue = ResultaCampo("Clientes", strCampo, "Codigo", strEntidade, "", connLiga).ToString();
                }
                
            }
            if (strCliFor.Equals("F"))
            {
                if (strCampo.ToUpper().Equals("Terceiro".ToUpper()))
                {
                    strCFValue = strEntidade;
                }
                else
                {
                    strCFValue = ResultaCampo("Fornece", strCampo, "Codigo", strEntidade, "", connLiga).ToString();
                }
            }

            // The value is embedded as a literal with single quotes doubled, so a code such as
            // O'Neil becomes 'O''Neil'. The column name comes from the fixed list above.
            strSB.Append(" and " + strCampo + "='" + (strCFValue ?? "").Replace("'", "''") + "'");

            return strSB.ToString();
        }
        
        #region LancLinhasMovProOutrosDados

        /// <summary>
        /// Convenience overload that records no SAFT reason.
        /// </summary>
        public void LancLinhasMovProOutrosDados(SqlConnection conn, SqlCommand cmdTrans, string strTipo, string strNumero, string strAno, string strIdentificaMP, string strSaft_SerialNumber, string udi)
        {
            LancLinhasMovProOutrosDados(conn, cmdTrans, strTipo, strNumero, strAno, strIdentificaMP, strSaft_SerialNumber, udi, "");
        }
        public void LancLinhasMovProOutrosDados(SqlConnection conn, SqlCommand cmdTrans, string strTipo, string strNumero, string strAno, string strIdentificaMP, string strSaft_SerialNumber, string udi, string SAFT_Reason)
        {
            // Nothing is written when the serial number, UDI and reason are all empty.
            if (strSaft_SerialNumber.Trim().Length == 0 && udi.Trim().Length == 0 & SAFT_Reason.Trim().Length == 0) { return; }

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // The existence check runs on conn with NOLOCK, outside cmdTrans's transaction, and it
            // matches by type, number, year and the movement line's identifier.
            cmd.CommandText = "Select top 1 numregisto from MovProdutoOutrosDados  with(nolock) " +
                "where tipo=@tipo and numero=@numero and ano=@ano and identificaMP=@identificaMP";

            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
            cmd.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;

            SqlDataReader drOutrosDados = cmd.ExecuteReader();
            bool existe = drOutrosDados.Read();
            drOutrosDados.Close();
           
            // cmdTrans is the caller's command and carries the caller's transaction, so the write
            // below commits or rolls back with the rest of the caller's work.
            cmdTrans.CommandType = CommandType.Text;

            if (existe)
            {
                #region UPDATE
                cmdTrans.Parameters.Clear();
                // An existing row has all three fields overwritten, including with empty strings
                // when only one of them was sent.
                cmdTrans.CommandText = "Update MovProdutoOutrosDados set Saft_SerialNumber=@saft_serialnumber, UDI = @UDI, SAFT_Reason=@SAFT_Reason " +
                        "Where tipo=@tipo and numero=@numero and ano=@ano and identificaMP=@identificaMP";

                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                cmdTrans.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;
                cmdTrans.Parameters.Add("@saft_serialnumber", SqlDbType.VarChar).Value = strSaft_SerialNumber;
                cmdTrans.Parameters.Add("@UDI", SqlDbType.VarChar).Value = udi;
                cmdTrans.Parameters.Add("@SAFT_Reason", SqlDbType.VarChar).Value = SAFT_Reason;
                #endregion
            }
            else
            {
                #region INSERT
                cmdTrans.Parameters.Clear();

                StringBuilder sql = new StringBuilder();
                sql.Append("insert into MovProdutoOutrosDados ");
                sql.Append("(tipo,numero,ano,identificaMP, Saft_SerialNumber, Departamento, Programa, Meio, DaaDic, Utilizador, Datasys, UDI, SAFT_Reason) ");
                sql.Append(" values ");
                // A new row gets empty department, programme, means and DaaDic fields. It is
                // stamped with m_gstrUtilizador and the server's current time.
                sql.Append("(@tipo,@numero,@ano,@identificaMP, @Saft_SerialNumber, '', '', '', '', @utilizador, getdate(), @UDI, @SAFT_Reason)");

                cmdTrans.CommandText = sql.ToString();

                cmdTrans.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                cmdTrans.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                cmdTrans.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                cmdTrans.Parameters.Add("@identificaMP", SqlDbType.VarChar).Value = strIdentificaMP;
                cmdTrans.Parameters.Add("@Saft_SerialNumber", SqlDbType.VarChar).Value = strSaft_SerialNumber;
                cmdTrans.Parameters.Add("@utilizador", SqlDbType.VarChar).Value = m_gstrUtilizador;
                cmdTrans.Parameters.Add("@UDI", SqlDbType.VarChar).Value = udi;
                cmdTrans.Parameters.Add("@SAFT_Reason", SqlDbType.VarChar).Value = SAFT_Reason;
                #endregion
            }
            
            cmdTrans.ExecuteNonQuery();
        }

        #endregion

    }
}
