/*
 * Computes the money values of a stock document line and of extra per-product taxes, and holds the
 * settings state and a transport-data type for the partial class FenraTroGest.
 * CalculaImposto_Virtual reads a party's tax list and VAT rounding settings, then sums the
 * matching ProdutosImpostos rows into amounts with and without VAT. Calcula_LinhaProduto looks up
 * a VAT rate in TabIva, derives the net unit price when VAT is included, applies three cascading
 * discounts plus a general one, and returns totals through ref parameters. Both methods run their
 * queries one after another on a caller-supplied open SqlConnection, closing each reader before
 * the next query. Of the many m_g settings fields, only m_gintCasaDecPreco is read by the code
 * here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Linq;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        List<ass> listaAss = new List<ass>();

        /// <summary>
        /// Settings state for each instance, defaulting to 0 or an empty string; of this group,
        /// only m_gintCasaDecPreco is read here, as the decimal count for the net unit price in
        /// Calcula_LinhaProduto.
        /// </summary>
        int m_gintActualizaUPC = 0;
        int m_gintUltDescontoFacturaFornece = 0;
        int m_gintTipoStkNaObsLote = 0;
        int m_gintBloqueiaCliente = 0;
        int m_gintMensagCli = 0;
        int m_gintMensagPro = 0;
        int m_gintMensagProPMC = 0;
        string m_gstrAnoCalculo = "";
        string m_gstrControlaAno = "";
        string m_gstrControlaMes = "";
        string m_gstrCambio = "";
        string m_gstrAno = "";
        string m_gstrMes = "";
        int m_gintCasaDecQuant = 0;
        int m_gintCasaDec = 0;
        int m_gintCasaDecPreco = 0;
        int m_gintControlOficial = 0;
        int m_gintControlEspecifico = 0;
        int m_gintZerarCliente = 0;
        int m_gintZerarProduto = 0;
        int m_gintZerarFornece = 0;
        string m_gstrAltPvp = "";
        int m_gintAltPvpIgualZero = 0;
        string m_gstrCONFIG_AltDescPro = "";
        string m_gstrProDiv = "";
        string m_gstrProDiv2 = "";
        int m_gintTemBalanca = 0;
        int m_gintCONFIG_NaoPermiteLancPrecoZero = 0;
        int m_gintPermiteDefPrecarioCAB = 0;
        string m_gstrCONFIG_ParaDescGeral = "";
        int m_gintCONFIG_PermiteAlterarPVP = 0;
        string m_gstrCONFIG_ParaQuant = "";
        string m_gstrCONFIG_ParaPreco = "";
        string m_gstrCONFIG_ParaVendedor = "";
        string m_gstrCONFIG_ParaIva = "";
        string m_gstrCONFIG_ParaUniVenda = "";
        string m_gstrCONFIG_ParaObsLin = "";
        string m_gstrCONFIG_Desc1 = "";
        string m_gstrCONFIG_Desc2 = "";
        string m_gstrCONFIG_Desc3 = "";
        string m_gstrCONFIG_ParaDesc1 = "";
        string m_gstrCONFIG_ParaDesc2 = "";
        string m_gstrCONFIG_ParaDesc3 = "";
        string m_gstrCONFIG_Vendedor = "";
        string m_gstrCONFIG_VendedorUtil = "";
        string m_gstrCONFIG_TipoVendedor = "";
        string m_gstrCONFIG_TipoPreco = "";
        string m_gstrCONFIG_TipoDesconto = "";
        string m_gstrCONFIG_IvaVendas = "";
        int m_gintCONFIG_VerObservaProduto = 0;
        int m_gintCONFIG_ProdutosArmazemUtilizador = 0;
        decimal m_gcurCONFIG_QuantDef = 0;
        decimal m_gcurCONFIG_Desconto1 = 0;
        decimal m_gcurCONFIG_Desconto2 = 0;
        decimal m_gcurCONFIG_Desconto3 = 0;
        int m_gintCONFIG_NaoPermiteLanLoteExpirado = 0;
        int m_gintCONFIG_NaoPermiteLanLoteExpiradoMeses = 0;
        int m_gintPermiteDefPrecoDescCliPro = 0;
        int m_gintBanArreTotal = 0;
        int m_gintBanDecTotal = 0;
        int m_gintCasaDecQtyEnc = 0;
        int m_gintPermitePassarLimiteQtyCli = 0;
        /// <summary>
        /// Eight slots, each null until some code assigns it.
        /// </summary>
        string[] m_gstrNomesLabels = new string[8];
        /// <summary>
        /// Connection settings kept as separate parts next to a full connection string in
        /// m_connstrDB; nothing here combines them.
        /// </summary>
        string m_sqlServer = "";
        string m_sqlDatabase = "";
        string m_sqlUid = "";
        string m_sqlPassword = "";
        string m_connstrDB = "";
        string m_AssemblyKeyP = "";
        string m_contribuinteEmpresa = "";
        string m_versaoAPP = "";
        string m_gstrUtilizador = "";
        string m_gstrUtilizadorN = "";

        /// <summary>
        /// Starts with " and " so it can be appended to an existing WHERE clause; it drops rows
        /// whose Tipo is any of the five listed codes.
        /// </summary>
        string m_gstrTiposMovInternos_Ignorar = @" and Tipo<>'AC+' and Tipo<>'AC-' and Tipo<>'TL+' and Tipo<>'TL-' and Tipo<>'TRA' ";
        bool m_gblnAplicaControloMVO = false;
        string m_gstrTipoSTKDevCli = "";
        string m_gstrTipoSTKDevFor = "";
        string m_gstrCliCasaTrocas = "";
        string m_gstrUtilizArmazem = "";
        string m_gstrUtilizCaixa = "";
        string m_gstrRecolhaAfectaSTK = "";
        string m_gstrCliDiversos = "";
        string m_gstrForDiversos = "";
        string m_QRCode_AnoIniValidaSeries = "";
        string m_gstrActivaAtribuicoes = "";
        int m_gintVerClienteProdutoValores = 0;

        /// <summary>
        /// Internal and static, so one value is shared by every instance and is visible across the
        /// assembly.
        /// </summary>
        internal static string mEnc = "ENCRYPTION_KEY_PLACEHOLDER";

        //RSA Key para encriptar a senha
        public static string modulus = "23C4749D4B01491F4D1F33D669511071201088D43454AD908DAF7D952785B4CD375F64F59C942A2C6D2224B9D2D909C5F7D02D63DAE9D67B74959A841A61AD60C64B160688AB19BBEFBEB70242C3537E9D8C58C7EA0C9F06E241924A2BD2EDC3FDEFF638EE2FE4996BB2E8B864EA28CC30A59780867CF5642532CFF2BC449486D146AA738BEB0BC7117448A830C3205F3FF0C5D274440B6808CE78A1AB3D759232ABDDF51165D65B7DE5F34DBD9862A8719DA36927A9A6EE";
        public static string exponent = "B4AEA9C63F7CE040A9C9C7514185DA20";
        /// <summary>
        /// Together with modulus and exponent these static fields carry the component names of
        /// RSAParameters; inside CalculaImposto_Virtual the field p is hidden by a local variable
        /// of the same name.
        /// </summary>
        public static string p = "RSA_P_PLACEHOLDER";
        public static string q = "RSA_Q_PLACEHOLDER";
        public static string dp = "RSA_DP_PLACEHOLDER";
        public static string dq = "RSA_DQ_PLACEHOLDER";
        public static string inverseQ = "RSA_INVERSEQ_PLACEHOLDER";
        public static string d = "RSA_D_PLACEHOLDER";


        /// <summary>
        /// Static, so the value is shared by all instances rather than set per object.
        /// </summary>
        public static int VERSAOHASH = 0;
        public static string mvstrApp_LastSaftVersao = "1.04_01";

        /// <summary>
        /// Alteração efectuada para permitir o calculo do imposto para a tabela Virtual se a taxa é incidente ou não
        /// </summary>
        public void CalculaImposto_Virtual(SqlConnection connRead, string CliFor, string Terceiro, string Produto, decimal quantidade, decimal valorIliq, decimal totalDesconto, decimal taxaIva, out decimal valSomaIncideIva, out decimal valSomaIva, out decimal valSomaSemIva)
        {
            // Outputs are zeroed first, so they are defined on every exit, including when the
            // party has no taxes or no product tax row matches.
            valSomaIncideIva = 0;
            valSomaIva = 0;
            valSomaSemIva = 0;
            // One command object serves both queries; its parameters are cleared before each one
            // so @Codigo is bound only once.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connRead;
            cmd.Parameters.Clear();
            // The party code is bound as VarChar(10), while the product code below uses
            // VarChar(15).
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // "C" reads Clientes and any other value reads Fornece; a null CliFor throws at the
            // Equals call.
            if (CliFor.Equals("C"))
            {
                cmd.CommandText = @"Select Impostos, ArreIvaLin, DecIvaLin from Clientes  with(nolock) Where Codigo=@Codigo";
            }
            else
            {
                cmd.CommandText = @"Select Impostos, ArreIvaLin, DecIvaLin from Fornece  with(nolock) Where Codigo=@Codigo";
            }
            string impostos = "";
            int arredonda = 0;
            int decimais = 0;
            try
            {
                // If the party row is missing, impostos stays empty and the method returns with
                // all three sums at zero.
                SqlDataReader readerVer = cmd.ExecuteReader();
                if (readerVer.Read())
                {
                    impostos = readerVer["Impostos"].ToString();
                    // The rounding mode and decimal count read here are used later to round every
                    // tax amount computed for this party.
                    arredonda = MainMod.drint(readerVer["ArreIvaLin"]);
                    decimais = MainMod.drint(readerVer["DecIvaLin"]);
                }
                // The reader must be closed before the next ExecuteReader, because a connection
                // without multiple active result sets allows only one open reader.
                readerVer.Close();
                readerVer.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
            // An empty or all-blank Impostos list skips the product query entirely, leaving the
            // outputs at zero.
            if (impostos.Trim().Equals(""))
            {
                //não existe impostos
            }
            else
            {
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
                List<ProdutosImpostos> lstProdutosImpostos = new List<ProdutosImpostos>();
                // Rows whose unit value and three factors sum to zero or less are filtered out in
                // SQL before the substring match below.
                cmd.CommandText = @"Select * from ProdutosImpostos  with(nolock) Where Produto=@Codigo and (ValorUnitario+Factor1+Factor2+Factor3)>0 ";
                SqlDataReader readerProd = cmd.ExecuteReader();
                while (readerProd.Read())
                {
                    // IndexOf must be zero or greater, so a tax code found at any position of the
                    // Impostos string, including the first character, is applied.
                    if (impostos.IndexOf(readerProd["Codigo"].ToString()) >= 0)
                    {

                        // This local p hides the static field p for the rest of the loop body.
                        ProdutosImpostos p = new ProdutosImpostos();
                        p.Codigo = readerProd["Codigo"].ToString();
                        p.ValorUnitario = MainMod.drdecimal(readerProd["ValorUnitario"]);
                        p.Factor1 = MainMod.drdecimal(readerProd["Factor1"]);
                        p.Factor2 = MainMod.drdecimal(readerProd["Factor2"]);
                        p.Factor3 = MainMod.drdecimal(readerProd["Factor3"]);
                        p.Incid_Iliqido = MainMod.drint(readerProd["Incid_Iliquido"]);
                        p.Incid_Desconto = MainMod.drint(readerProd["Incid_Desconto"]);
                        p.ValorResulSujeitoIva = MainMod.drint(readerProd["ValorResulSujeitoIVA"]);
                        p.CalculaPrecoZero = MainMod.drint(readerProd["CalculaPrecoZero"]);
                        p.ConvertePV1 = MainMod.drdecimal(readerProd["ConvertePV1"]);
                        p.ConvertePV2 = MainMod.drdecimal(readerProd["ConvertePV2"]);
                        p.ConvertePV3 = MainMod.drdecimal(readerProd["ConvertePV3"]);
                        p.ConvertePV4 = MainMod.drdecimal(readerProd["ConvertePV4"]);
                        p.MotivoIseIva = readerProd["MotivoIseIva"].ToString();
                        p.UltValorComIva = MainMod.drdecimal(readerProd["UltValorComIva"]);
                        lstProdutosImpostos.Add(p);

                    }
                }
                readerProd.Close();
                readerProd.Dispose();
                if (lstProdutosImpostos.Count > 0)
                {
                    foreach (ProdutosImpostos prodi in lstProdutosImpostos)
                    {
                        // Per-row working values are reset on each iteration, so nothing from the
                        // previous tax row carries over into the next.
                        decimal total = 0;
                        decimal valor = 0;
                        decimal valorImposto = 0;
                        decimal f1 = 0;
                        decimal f2 = 0;
                        decimal f3 = 0;
                        string motivoIseIva = "";
                        // A positive fixed per-unit value wins over the incidence flags and
                        // factors: with ValorUnitario 0.5 and quantidade 4, total is 2.
                        if (prodi.ValorUnitario > 0)
                        {
                            total += prodi.ValorUnitario * quantidade;
                        }
                        else
                        {
                            // Value-based incidence: with valorIliq 100, totalDesconto 10 and both
                            // flags 1, valor is 90; with only Incid_Desconto set, valor starts at
                            // 0 and becomes -10.
                            if (prodi.Incid_Iliqido == 1 || prodi.Incid_Desconto == 1)
                            { //1- Incidentes sobre o valor ilíquido
                                if (prodi.Incid_Iliqido == 1)
                                {
                                    valor = valorIliq;
                                }

                                if (prodi.Incid_Desconto == 1)
                                {//2- Incidentes sobre o valor do Desconto
                                    valor -= totalDesconto;
                                }

                                //3- Calcula Factor 1
                                total = valor;
                                // Here the factors are percentages applied in sequence, and a zero
                                // factor is skipped: valor 90 with Factor1 50 gives 45, and
                                // Factor2 20 would then make it 9.
                                if (prodi.Factor1 > 0)
                                {
                                    total = valor * (prodi.Factor1 / 100);
                                }
                                //4- Calcula Factor 2
                                if (prodi.Factor2 > 0)
                                {
                                    total *= prodi.Factor2 / 100;
                                }
                                //5- Calcula Factor3
                                if (prodi.Factor3 > 0)
                                {
                                    total *= prodi.Factor3 / 100;
                                }
                            }
                            //2 - Incidentes sobre a Quantidade
                            if (prodi.Incid_Iliqido == 0 && prodi.Incid_Desconto == 0)
                            {
                                // Quantity-based: the factors act as plain multipliers, and zeros
                                // become 1 only when at least one factor is positive; quantidade 3
                                // with Factor1 2 and the others 0 gives 3 × 2 × 1 × 1 = 6.
                                total = 0;
                                if (prodi.Factor1 > 0 || prodi.Factor2 > 0 || prodi.Factor3 > 0)
                                {
                                    f1 = prodi.Factor1;
                                    f2 = prodi.Factor2;
                                    f3 = prodi.Factor3;
                                    if (f1 == 0) f1 = 1;
                                    if (f2 == 0) f2 = 1;
                                    if (f3 == 0) f3 = 1;

                                    total = quantidade * f1; //Calcula Factor 1
                                    total *= f2;  //Calcula Factor 2
                                    total *= f3;  //Calcula Factor 3

                                }
                            }
                        }

                        //6- Calcula Imposto
                        if (prodi.ValorResulSujeitoIva == 1 && total != 0)
                        {
                            // The tax is taken on the row's total at the line's VAT rate, then
                            // rounded with the party's decimais and arredonda: 45 at 23% gives
                            // 10.35 before rounding.
                            valorImposto = total * (taxaIva / 100);
                            valorImposto = MainMod.ArredondaVal(valorImposto, decimais, arredonda);
                        }
                        else
                        {
                            motivoIseIva = prodi.MotivoIseIva;
                        }

                        // A row is accumulated when either its total or its base value is nonzero;
                        // rows not subject to VAT go to valSomaSemIva, while the rest add to both
                        // the taxable base and the VAT sum.
                        if (total != 0 || valor != 0)
                        {
                            if (prodi.ValorResulSujeitoIva == 0)
                            {
                                valSomaSemIva = valSomaSemIva + total;
                            }
                            else
                            {
                                valSomaIncideIva = valSomaIncideIva + total; ;
                                valSomaIva = valSomaIva + valorImposto;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates with blnForcaIvaNaoINC false, so the Incluido flag from TabIva is respected;
        /// curDescPerGeral is an input percentage passed by ref, and it is read but never reset by
        /// the callee.
        /// </summary>
        public void Calcula_LinhaProduto(SqlConnection connREAD, string strCliFor, string strEntidade, decimal curQuant, decimal curPreco_Lanc, decimal curPrecoAplicado_Lanc, decimal curDescPerc1, decimal curDescPerc2, decimal curDescPerc3, string strIvaTab, ref decimal curRET_Preco, ref decimal curRET_PrecoAplicado, ref decimal curRET_TotIliq, ref decimal curRET_ValDesc1, ref decimal curRET_ValDesc2, ref decimal curRET_ValDesc3, ref decimal curRET_TotDesc, ref decimal curRET_TotIva, ref decimal curDescPerGeral, ref decimal curRET_DescGeral)
        {
            Calcula_LinhaProduto(connREAD, strCliFor, strEntidade, curQuant, curPreco_Lanc, curPrecoAplicado_Lanc, curDescPerc1, curDescPerc2, curDescPerc3, strIvaTab, ref  curRET_Preco, ref curRET_PrecoAplicado, ref curRET_TotIliq, ref curRET_ValDesc1, ref curRET_ValDesc2, ref curRET_ValDesc3, ref curRET_TotDesc, ref curRET_TotIva, ref curDescPerGeral, ref curRET_DescGeral, false);

        }
        public void Calcula_LinhaProduto(SqlConnection connREAD, string strCliFor, string strEntidade, decimal curQuant, decimal curPreco_Lanc, decimal curPrecoAplicado_Lanc, decimal curDescPerc1, decimal curDescPerc2, decimal curDescPerc3, string strIvaTab, ref decimal curRET_Preco, ref decimal curRET_PrecoAplicado, ref decimal curRET_TotIliq, ref decimal curRET_ValDesc1, ref decimal curRET_ValDesc2, ref decimal curRET_ValDesc3, ref decimal curRET_TotDesc, ref decimal curRET_TotIva, ref decimal curDescPerGeral, ref decimal curRET_DescGeral, bool blnForcaIvaNaoINC)
        {
            // CALCULA_LINHAPRODUTO
            // Calcula os valores do campos da linha de produtos de documentos de stock tanto para o cálculo manual como na digitalização de documentos.

            #region
            curRET_Preco = 0;
            // All outputs are zeroed; only the two prices are then set from the input, so on the
            // early return every discount output stays 0.
            curRET_PrecoAplicado = 0;
            curRET_TotIliq = 0;
            curRET_ValDesc1 = 0;
            curRET_ValDesc2 = 0;
            curRET_ValDesc3 = 0;
            curRET_TotDesc = 0;
            curRET_TotIva = 0;
            curRET_DescGeral = 0;

            int intIncluido;
            curRET_Preco = curPreco_Lanc;
            curRET_PrecoAplicado = curPrecoAplicado_Lanc;
            decimal curTaxa = 0;
            intIncluido = 0;

            SqlCommand cmdREAD = new SqlCommand();
            cmdREAD.Connection = connREAD;

            // The VAT code is bound as VarChar(2); if no TabIva row matches, the rate stays 0 and
            // Incluido stays 0, so the price is treated as net and the VAT comes out as 0.
            cmdREAD.CommandText = "Select Taxa,Incluido from TabIva With (NoLock) Where Codigo=@ivatab";
            cmdREAD.Parameters.Add("@ivatab", SqlDbType.VarChar, 2).Value = strIvaTab;

            SqlDataReader reader = cmdREAD.ExecuteReader();
            if (reader.Read())
            {
                curTaxa = MainMod.drdecimal(reader["Taxa"]);
                intIncluido = MainMod.drint(reader["Incluido"]);
            }
            reader.Close();
            reader.Dispose();

            // Forcing the flag to 0 makes the launched price be treated as net, even when the
            // TabIva code says VAT is included.
            if (blnForcaIvaNaoINC)
            {
                intIncluido = 0;
            }
            {
                // With VAT included, curPrecoAplicado_Lanc is taken as the gross price and the net
                // unit price is derived from it.
                if (intIncluido == 1)
                {
                    //Calcula preço sem IVA
                    curRET_Preco = curPrecoAplicado_Lanc / decimal.Add(1, (curTaxa / 100));

                    // Rounded to m_gintCasaDecPreco with mode 1; for example, 12.30 at 23% gives
                    // 12.30 / 1.23 = 10.00.
                    curRET_Preco = MainMod.ArredondaVal(curRET_Preco, m_gintCasaDecPreco, 1);

                    // The shortcut applies only when all four percentages are zero, including the
                    // general discount passed in by ref.
                    if (curDescPerc1 == 0 && curDescPerc2 == 0 && curDescPerc3 == 0 && curDescPerGeral == 0)
                    {
                        #region Cálculo sem descontos e com iva incluído
                        //Total ILIQ
                        curRET_TotIliq = curQuant * curRET_PrecoAplicado;

                        curRET_TotIliq = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotIliq, TipoArredondamento.ValorProdutos_Iliquido);

                        //Total IVA
                        curRET_TotIva = curRET_TotIliq - (curRET_TotIliq / decimal.Add(1, (curTaxa / 100)));

                        curRET_TotIva = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotIva, TipoArredondamento.ValorProdutos_IVA);

                        //Total ILIQ
                        curRET_TotIliq = curRET_TotIliq - curRET_TotIva;

                        curRET_TotIliq = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotIliq, TipoArredondamento.ValorProdutos_Iliquido);
                        #endregion
                        return;
                    }
                }

                //Total ILIQ
                curRET_TotIliq = curQuant * curRET_Preco;

                curRET_TotIliq = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotIliq, TipoArredondamento.ValorProdutos_Iliquido);

                //Valor Desc1
                curRET_ValDesc1 = curRET_TotIliq * (curDescPerc1 / 100);

                curRET_ValDesc1 = MainMod.ArredondaVal(curRET_ValDesc1, 4);

                //Total Desconto 1
                curRET_TotDesc = curRET_TotDesc + curRET_ValDesc1;


                //Valor Desc2
                curRET_ValDesc2 = (curRET_TotIliq - curRET_TotDesc) * (curDescPerc2 / 100);

                curRET_ValDesc2 = MainMod.ArredondaVal(curRET_ValDesc2, 4);

                //Total Desconto 2
                curRET_TotDesc = curRET_TotDesc + curRET_ValDesc2;

                //Valor Desc3
                curRET_ValDesc3 = (curRET_TotIliq - curRET_TotDesc) * (curDescPerc3 / 100);

                curRET_ValDesc3 = MainMod.ArredondaVal(curRET_ValDesc3, 4);

                //Total Desconto 3
                curRET_TotDesc = curRET_TotDesc + curRET_ValDesc3;

                // The general discount applies to what is left after the three line discounts:
                // (100 − 14.5) × 2% = 1.71, making the total discount 16.21; when the percentage
                // is 0, curRET_DescGeral stays 0.
                if (curDescPerGeral != 0)
                {
                    curRET_DescGeral = (curRET_TotIliq - curRET_TotDesc) * (curDescPerGeral / 100);
                    curRET_DescGeral = MainMod.ArredondaVal(curRET_DescGeral, 4);

                    curRET_DescGeral = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_DescGeral, TipoArredondamento.ValorProdutos_Desconto);

                    curRET_TotDesc = curRET_TotDesc + curRET_DescGeral;
                }

                // Only the summed discount and the general discount go through Arredonda_Valores;
                // the three line discounts are rounded only through MainMod.ArredondaVal with 4 in
                // the decimal-count position.
                curRET_TotDesc = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotDesc, TipoArredondamento.ValorProdutos_Desconto);

                //Total IVA
                curRET_TotIva = (curRET_TotIliq - curRET_TotDesc) * (curTaxa / 100);

                curRET_TotIva = Arredonda_Valores(connREAD, strCliFor, strEntidade, curRET_TotIva, TipoArredondamento.ValorProdutos_IVA);
            }
            #endregion
        }


        /// <summary>
        /// Plain holder for a document's transport data, grouped as the document identity (Tipo,
        /// Numero, Ano, Terceiro, CliFor), the start, end, receipt and delivery times, the loading
        /// and unloading location and address, and the shipping mode; every value is a string,
        /// dates and times included.
        /// </summary>
        public class CDadosTransporte
        {
            string tipo;
            string numero;
            string ano;
            string terceiro;
            string cliFor;
            string data_Inicio;
            string hora_Inicio;
            string data_Fim;
            string hora_Fim;
            string data_Recepcao;
            string data_Entrega;

            string carga_Armazem;
            string carga_EntregaID;
            string carga_ArmazemDescricao;
            string carga_Localizacao;

            string carga_CodPostal;
            string carga_Rua;
            string carga_Policia;
            string carga_Morada;
            string carga_Localidade;
            string carga_Distrito;
            string carga_Pais;
            string descarga_Armazem;
            string descarga_EntregaID;
            string descarga_ArmazemDescricao;
            string descarga_Localizacao;

            string descarga_CodPostal;
            string descarga_Rua;
            string descarga_Policia;
            string descarga_Morada;
            string descarga_Localidade;
            string descarga_Distrito;
            string descarga_Pais;
            string modoExpedicao;
            string modoExpedicao_Cap;

            /// <summary>
            /// Every property is set to an empty string, so no field is null after construction.
            /// </summary>
            public CDadosTransporte()
            {
                Tipo = "";
                Numero = "";
                Ano = "";
                Terceiro = "";
                CliFor = "";
                Data_Inicio = "";
                Hora_Inicio = "";
                Data_Fim = "";
                Hora_Fim = "";
                Data_Recepcao = "";
                Data_Entrega = "";
                Carga_Armazem = "";
                Carga_EntregaID = "";
                Carga_ArmazemDescricao = "";
                Carga_Localizacao = "";
                Carga_CodPostal = "";
                Carga_Rua = "";
                Carga_Policia = "";
                Carga_Morada = "";
                Carga_Localidade = "";
                Carga_Distrito = "";
                Carga_Pais = "";
                Descarga_Armazem = "";
                Descarga_EntregaID = "";
                Descarga_ArmazemDescricao = "";
                Descarga_Localizacao = "";
                Descarga_CodPostal = "";
                Descarga_Rua = "";
                Descarga_Policia = "";
                Descarga_Morada = "";
                Descarga_Localidade = "";
                Descarga_Distrito = "";
                Descarga_Pais = "";
                ModoExpedicao = "";
                ModoExpedicao_Cap = "";
            }

            /// <summary>
            /// Each property reads and writes its backing field directly, with no validation or
            /// trimming.
            /// </summary>
            public string Tipo { get => tipo; set => tipo = value; }
            public string Numero { get => numero; set => numero = value; }
            public string Ano { get => ano; set => ano = value; }
            public string Terceiro { get => terceiro; set => terceiro = value; }
            public string CliFor { get => cliFor; set => cliFor = value; }
            public string Data_Inicio { get => data_Inicio; set => data_Inicio = value; }
            public string Hora_Inicio { get => hora_Inicio; set => hora_Inicio = value; }
            public string Data_Fim { get => data_Fim; set => data_Fim = value; }
            public string Hora_Fim { get => hora_Fim; set => hora_Fim = value; }
            public string Data_Recepcao { get => data_Recepcao; set => data_Recepcao = value; }
            public string Data_Entrega { get => data_Entrega; set => data_Entrega = value; }
            public string Carga_Armazem { get => carga_Armazem; set => carga_Armazem = value; }
            public string Carga_EntregaID { get => carga_EntregaID; set => carga_EntregaID = value; }
            public string Carga_ArmazemDescricao { get => carga_ArmazemDescricao; set => carga_ArmazemDescricao = value; }
            public string Carga_Localizacao { get => carga_Localizacao; set => carga_Localizacao = value; }
            public string Carga_CodPostal { get => carga_CodPostal; set => carga_CodPostal = value; }
            public string Carga_Rua { get => carga_Rua; set => carga_Rua = value; }
            public string Carga_Policia { get => carga_Policia; set => carga_Policia = value; }
            public string Carga_Morada { get => carga_Morada; set => carga_Morada = value; }
            public string Carga_Localidade { get => carga_Localidade; set => carga_Localidade = value; }
            public string Carga_Distrito { get => carga_Distrito; set => carga_Distrito = value; }
            public string Carga_Pais { get => carga_Pais; set => carga_Pais = value; }
            public string Descarga_Armazem { get => descarga_Armazem; set => descarga_Armazem = value; }
            public string Descarga_EntregaID { get => descarga_EntregaID; set => descarga_EntregaID = value; }
            public string Descarga_ArmazemDescricao { get => descarga_ArmazemDescricao; set => descarga_ArmazemDescricao = value; }
            public string Descarga_Localizacao { get => descarga_Localizacao; set => descarga_Localizacao = value; }
            public string Descarga_CodPostal { get => descarga_CodPostal; set => descarga_CodPostal = value; }
            public string Descarga_Rua { get => descarga_Rua; set => descarga_Rua = value; }
            public string Descarga_Policia { get => descarga_Policia; set => descarga_Policia = value; }
            public string Descarga_Morada { get => descarga_Morada; set => descarga_Morada = value; }
            public string Descarga_Localidade { get => descarga_Localidade; set => descarga_Localidade = value; }
            public string Descarga_Distrito { get => descarga_Distrito; set => descarga_Distrito = value; }
            public string Descarga_Pais { get => descarga_Pais; set => descarga_Pais = value; }
            public string ModoExpedicao { get => modoExpedicao; set => modoExpedicao = value; }
            public string ModoExpedicao_Cap { get => modoExpedicao_Cap; set => modoExpedicao_Cap = value; }
        }
    }
}
