/*
 * Nested data-holder types that carry values between the methods of the partial FenraTroGest
 * class. They hold lookup results, per-line document values, tax totals, product movement records
 * and helper bundles, plus enums for rounding targets and price sources. There is no logic beyond
 * field initializers and one pair of constructors, so any relation between fields must be kept by
 * the code that fills them. Every string field starts as "" and every number or flag at zero or
 * false, so a fresh instance can be read without setup.
 */
using HtmlAgilityPack;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Text;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml.XPath;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Bundles one decimal amount with two strings. All three start at 0 or "", so a caller
        /// that fills nothing reads zero and empty strings rather than null.
        /// </summary>
        public class GetBonus_R
        {
            public decimal GetBonus_RET = 0;
            public string strProduto_RET = "";
            public string strComDeducao_RET = "";
        }
        /// <summary>
        /// General-purpose result carrier with slots for a success flag, an integer, a message, a
        /// question code, and string, decimal and number returns. A single instance can report
        /// several kinds of outcome at once. blnRet starts false, so a result nobody sets reads as
        /// false.
        /// </summary>
        public class Val_Msg_RET
        {
            public bool blnRet = false;
            public int Val = 0;
            public string Msg = "";
            public int Pergunta = 0;
            public string strRet = "";
            public decimal decRet = 0;
            public string Numero = "";
        }
        /// <summary>
        /// Three decimals with no computation between them. Saldo is not derived from DA and CA
        /// here, so whoever fills the instance must keep the three consistent.
        /// </summary>
        public class SaldoAnt
        {
            public decimal DA = 0;
            public decimal CA = 0;
            public decimal Saldo = 0;
        }
        /// <summary>
        /// Pairs two field-name strings with a format flag, a date-format string, a second flag and
        /// a name. All six start empty or false, so only the members a caller sets carry meaning.
        /// </summary>
        public class udtHashField
        {
            public string SelectField = "";
            public string RecordField = "";
            public bool FormatValue = false;
            public string FormatDate = "";
            public bool CampoLinhas = false;
            public string NomeCampo = "";
        }
        /// <summary>
        /// Per-line document values: identification, prices, quantities, three discount percentages
        /// with their amounts, tax table, rate and value, an IRS block, and the per-product tax
        /// list.
        /// </summary>
        public class ValoresDaLinha
        {
            public int NumRegisto = 0;
            public string Codigo = "";
            public string Tipo = "";
            public string Numero = "";
            public string Ano = "";
            public string Terceiro = "";
            public string Utilizador = "";
            /// <summary>
            /// DateTime.Now is evaluated when the instance is constructed. The default therefore
            /// records creation time, not the moment the line is saved.
            /// </summary>
            public DateTime dataSys = DateTime.Now;
            public string Identifica = "";
            public decimal Preco = 0;
            public decimal PrecoAplicado = 0;
            public decimal QuantNormal = 0;
            public decimal DescontoPer1 = 0;
            public decimal DescontoPer2 = 0;
            public decimal DescontoPer3 = 0;
            public decimal ValDesconto1 = 0;
            public decimal ValDesconto2 = 0;
            public decimal ValDesconto3 = 0;
            public decimal TotalDesconto = 0;
            public decimal ValorIliq = 0;
            public decimal IvaValor = 0;
            public string IvaTabela = "";
            public decimal IvaTaxa = 0;
            /// <summary>
            /// This is an int, not a bool. Callers compare it numerically; TotaisIva.Incluido uses
            /// the same int form.
            /// </summary>
            public int IvaIncluido = 0;
            public decimal ValorTotal = 0;
            public decimal IrsIncide = 0;
            public decimal IrsTaxa = 0;
            public decimal IrsValor = 0;
            public string ObsLinha = "";
            /// <summary>
            /// The list is created with every instance, so it is never null and callers can Add to
            /// it directly. Two ValoresDaLinha objects never share a list unless one is assigned to
            /// the other.
            /// </summary>
            public List<FenraTroGest.ProdutosImpostos> ImpostosMovProduto = new List<FenraTroGest.ProdutosImpostos>();
        }
        /// <summary>
        /// Totals for one tax table: rate, incidence base, discount, tax value, exemption reason
        /// text, and an int included flag matching ValoresDaLinha.IvaIncluido.
        /// </summary>
        public class TotaisIva
        {
            public string Tabela = "";
            public decimal Taxa = 0;
            public decimal Incidencia = 0;
            public decimal Desconto = 0;
            public decimal Valor = 0;
            public string MotivoIse = "";
            public int Incluido = 0;
        }
        /// <summary>
        /// Private to FenraTroGest. All eight parts are kept as strings and start empty.
        /// </summary>
        class ass
        {
            public string Modulus = "";
            public string Esponent = "";
            public string P = "";
            public string Q = "";
            public string DP = "";
            public string DQ = "";
            public string InverseQ = "";
            public string D = "";
        }
        /// <summary>
        /// Three named int slots, zero, um and dois, used in place of a three-element array. For
        /// example, new TabDescontosArray(5, 0, 2) gives zero = 5, um = 0 and dois = 2.
        /// </summary>
        public class TabDescontosArray
        {
            public int zero;
            public int um;
            public int dois;

            /// <summary>
            /// Declaring the three-argument constructor removes C#'s implicit parameterless one.
            /// This one restores it, so an instance can be created with all three slots at 0.
            /// </summary>
            public TabDescontosArray() { }

            public TabDescontosArray(int iZero, int iUm, int iDois)
            {
                this.zero = iZero;
                this.um = iUm;
                this.dois = iDois;
            }
        }
        /// <summary>
        /// Rounding targets with explicit values 1 to 10, in three groups of three (line, products,
        /// totals) followed by Total_Total. No member has the value 0, so
        /// default(TipoArredondamento) matches no named value.
        /// </summary>
        public enum TipoArredondamento
        {
            Valor_Iliquido = 1,
            Valor_Desconto = 2,
            Valor_IVA = 3,
            ValorProdutos_Iliquido = 4,
            ValorProdutos_Desconto = 5,
            ValorProdutos_IVA = 6,
            Total_Iliquido = 7,
            Total_Desconto = 8,
            Total_IVA = 9,
            Total_Total = 10,
        }
        /// <summary>
        /// Per-product tax entry. Numeric fields without initializers still default to 0 as class
        /// fields. There are seven ConvertePV fields, the same count as the PV members of
        /// proPrecos. UltValorComIva is the one decimal with an explicit initializer, and it has
        /// the same value as the implicit default.
        /// </summary>
        public class ProdutosImpostos
        {
            public string Codigo = "";
            public decimal ValorUnitario;
            public decimal Factor1;
            public decimal Factor2;
            public decimal Factor3;
            public int Incid_Iliqido;
            public int Incid_Desconto;
            public int ValorResulSujeitoIva;
            public int CalculaPrecoZero;
            public decimal ConvertePV1;
            public decimal ConvertePV2;
            public decimal ConvertePV3;
            public decimal ConvertePV4;
            public decimal ConvertePV5;
            public decimal ConvertePV6;
            public decimal ConvertePV7;
            public string TabIva = "";
            public decimal Incidencia;
            public decimal ValorImposto;
            public decimal ValorIva;
            public string MotivoIseIva = "";
            public decimal UltValorComIva = 0;
        }
        /// <summary>
        /// Extra values for one product movement: lot and date strings, IRS amounts, ordering and
        /// bonus data, signature and advertising document references, and the MC_ pricing block.
        /// </summary>
        public class TAjudaMovPro
        {
            /// <summary>
            /// Only a reference is stored. This class neither opens nor disposes the connection, so
            /// whoever assigns it keeps ownership; it starts null.
            /// </summary>
            public SqlConnection ConnLiga;
            public string strLote = "";
            public string strPDataFabrico = "";
            public string strPDataValidade = "";
            public decimal curValorIliq = 0;
            public decimal curTaxaIRS = 0;
            public decimal curIncidIRS = 0;
            public decimal curValorIRS = 0;
            public string strNumControlo = "";
            public string strRotura = "";
            public int intOrdem_EDI = 0;
            public string Identifica = "";
            public decimal curPaletes = 0;
            public decimal curPecas = 0;
            public bool blnBonus = false;
            public string strPromocao = "";
            public string strUtilizador = "";
            /// <summary>
            /// This int is the slot where a caller can receive the record number of the product
            /// movement.
            /// </summary>
            public int lngRetornaNumRegistoMovProduto = 0;
            public decimal curValorDescontoUnitario = 0;
            public string strDocAssinatura = "";
            public string strNumOrdemAssiPub = "";
            public string strDocPublicidade = "";
            public string strContaContab = "";
            public string strUDI = "";
            public decimal curMC_PrecoBase = 0;
            public decimal curMC_Arm_Valor = 0;
            public decimal curMC_Arm_Perc = 0;
            public decimal curMC_Farm_Valor = 0;
            public decimal curMC_Farm_Perc = 0;
            public decimal curMC_Farm_Fee = 0;
            public decimal curMC_Farm_INF = 0;
            public decimal curMC_Port1041 = 0;
            public decimal curMC_ValorMargem = 0;
            public string strMC_Escalao = "";
            public decimal curMC_PVP = 0;
            public string strChaveDevolucao = "";
            public string strFitoFarmaceutico_Aplicador = "";
        }
        /// <summary>
        /// Full product movement record. All dates (Data, DataGuia, DataValidade, DataFabrico,
        /// DataSys, DataDevolucao) are strings, so their format is decided by whoever fills them.
        /// </summary>
        public class TMovPro
        {
            public string Codigo = "";
            public string Descricao = "";
            public string Tipo = "";
            public string Numero = "";
            public string Ano = "";
            public string Data = "";
            public decimal Preco = 0;
            public decimal QuantNormal = 0;
            public decimal QuantConvert = 0;
            public decimal Cubicagem1 = 0;
            public decimal Cubicagem2 = 0;
            public decimal Cubicagem3 = 0;
            public decimal QuantCubicagem = 0;
            public string IvaTabela = "";
            public decimal IvaTaxa = 0;
            public decimal ValorIva = 0;
            public decimal DescontoPer1 = 0;
            public decimal DescontoPer2 = 0;
            public decimal DescontoPer3 = 0;
            public decimal DescontoPerGeral = 0;
            public decimal ValDesconto1 = 0;
            public decimal ValDesconto2 = 0;
            public decimal ValDesconto3 = 0;
            public decimal ValDescontoGeral = 0;
            public decimal TotalDesconto = 0;
            public decimal ValDespesa = 0;
            public decimal DespesaPer = 0;
            public decimal ValorIliq = 0;
            public string PVPAplicado = "";
            public decimal PrecoAplicado = 0;
            public decimal PMCusto = 0;
            public decimal UPCusto = 0;
            public decimal UPCompra = 0;
            public decimal Portes = 0;
            public string Terceiro = "";
            public string CliFor = "";
            public string Unidade = "";
            public string Vendedor = "";
            public string Armazem = "";
            public string ArmazemDest = "";
            public string AfectaCli = "";
            public string AfectaFor = "";
            public string AfectaStk = "";
            /// <summary>
            /// Sinal is an int rather than a bool or enum, so any range of sign values is accepted.
            /// </summary>
            public int Sinal = 0;
            public string Caixa = "";
            public string Aplic = "";
            public string TipoEncomenda = "";
            public string NumEncomenda = "";
            public int RegiEncomenda = 0;
            public string TipoGuia = "";
            public string NumGuia = "";
            public string DataGuia = "";
            public string Estacao = "";
            public string Sexo = "";
            public string Referencia = "";
            public string Modelo = "";
            public string Cor = "";
            public string Tamanho = "";
            public string Comprimento = "";
            public string Fornece = "";
            public string ObsLinha = "";
            public string Chave = "";
            public string Utilizador = "";
            public string DataSys = "";
            public string Integrou = "";
            public string ContaContab = "";
            public string Fechado = "";
            public string ProdDiversos = "";
            public string Localizacao = "";
            public string OutUniCod = "";
            public decimal OutUniQuant = 0;
            public string ImpTrans = "";
            public string Cambio = "";
            public decimal ValCambio = 0;
            public string VendedorFixo = "";
            public string Lote = "";
            public string DataValidade = "";
            public string DataFabrico = "";
            public decimal TaxaIRS = 0;
            public decimal IncidIRS = 0;
            public decimal ValorIRS = 0;
            public string NumControlo = "";
            public string Rotura = "";
            public int Ordem_EDI = 0;
            public string DataDevolucao = "";
            public string Identifica = "";
            public decimal Paletes = 0;
            public decimal Pecas = 0;
            /// <summary>
            /// Bonus is an int here, while TAjudaMovPro.blnBonus is a bool. Copying between the two
            /// needs an explicit conversion.
            /// </summary>
            public int Bonus = 0;
            public string strDocPublicidade = "";
            public string strDocAssinatura = "";
            public string strNumOrdemAssiPub = "";
            public string WUsados = "";
            public string strPromocao = "";
            public decimal Armazem_PMCusto = 0;
            public decimal Armazem_UPCompra = 0;
            public decimal Armazem_UPCusto = 0;
            public decimal curIvaCustos_Taxa = 0;
            public decimal curIvaCustos_Valor = 0;
            public decimal MC_Arm_Perc = 0;
            public decimal MC_Arm_Valor = 0;
            public decimal MC_Farm_Perc = 0;
            public decimal MC_Farm_Valor = 0;
            public decimal MC_Farm_Fee = 0;
            public decimal MC_Farm_INF = 0;
            public decimal MC_Port1041 = 0;
            public decimal MC_PrecoBase = 0;
            public decimal MC_ValorMargem = 0;
            public string MC_Escalao = "";
            public decimal MC_PVP = 0;
            public decimal MC_PVPMax = 0;
            public decimal MC_PVA = 0;
            public decimal MC_IvaTaxaCompra = 0;
            public string strChaveDevolucao = "";
            public string strFitoFarmaceutico_Aplicador = "";
        }
        /// <summary>
        /// Document-level helper values: financial discount, recalculated totals, recovered series
        /// and number, print data, exemption reasons for six tax tables, and further fields.
        /// </summary>
        public class TAjudaMovCli
        {
            public decimal curDescontoFinanceiroPERC = 0;
            public decimal curDescontoFinanceiro = 0;
            public decimal curTotalIliquido = 0;
            public decimal curTotalDesconto = 0;
            public decimal curTotalIVA = 0;
            public bool blnRecalculaTotalIliq = false;
            public string strSerieRecuperado = "";
            public string strNumeroRecuperado = "";
            public string strPDataPrint = "";
            public decimal curTotalDocPrint = 0;
            public string strTabIva1MotivoIse = "";
            public string strTabIva2MotivoIse = "";
            public string strTabIva3MotivoIse = "";
            public string strTabIva4MotivoIse = "";
            public string strTabIva5MotivoIse = "";
            public string strTabIva6MotivoIse = "";
            public string strSaft_MovementComments = "";
            public bool blnDocumentoSemSaldo = false;
            public string strAtribuicoesAT = "";
            public string strExpedicao = "";
            public string strATDocCodeID = "";
            public bool IgnoraRegistoNoLog = false;
            /// <summary>
            /// Tax slots 5 and 6 get their own value, discount, tax, table and rate fields in this
            /// class.
            /// </summary>
            public decimal curValor5 = 0;
            public decimal curValor6 = 0;
            public decimal curDescV5 = 0;
            public decimal curDescV6 = 0;
            public decimal curValIva5 = 0;
            public decimal curValIva6 = 0;
            public string strTabIva5 = "";
            public string strTabIva6 = "";
            public decimal curTaxaIva5 = 0;
            public decimal curTaxaIva6 = 0;
            public string strCAEEmpresa = "";
        }
        /// <summary>
        /// Collects printable tax text for one product movement. Each StringBuilder is created per
        /// instance, so repeated appends on the same instance accumulate. The class is private to
        /// FenraTroGest.
        /// </summary>
        class ImpDocImpostosMovProduto
        {
            public string Identifica = "";
            public StringBuilder CodigoImposto = new StringBuilder();
            public StringBuilder DescricaoImposto = new StringBuilder();
            public StringBuilder ValorImposto = new StringBuilder();
            public StringBuilder ValorIva = new StringBuilder();
            public StringBuilder ValorImpostoIva = new StringBuilder();
            public StringBuilder UltValorComIVA = new StringBuilder();
            public StringBuilder Imprime = new StringBuilder();
            public StringBuilder ImprimeTal = new StringBuilder();
        }
        /// <summary>
        /// Two price sources, numbered 1 and 2. There is no 0 member.
        /// </summary>
        public enum proLocalPreco
        {
            proMOVPRO = 1,
            proficha = 2
        }
        /// <summary>
        /// Eleven price kinds numbered 1 to 11: four cost or purchase prices, then PV1 to PV7. The
        /// default value 0 matches none of them.
        /// </summary>
        public enum proPrecos
        {
            proPMCUSTO = 1,
            proUltPCUSTO = 2,
            proUltPCOMPRA = 3,
            proUltPFACTURA = 4,
            proPV1 = 5,
            proPV2 = 6,
            proPV3 = 7,
            proPV4 = 8,
            proPV5 = 9,
            proPV6 = 10,
            proPV7 = 11
        }
    }
}
