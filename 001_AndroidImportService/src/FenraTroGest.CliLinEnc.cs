/*
 * Saves one client order line and reads back pending order quantities. InsertCliLinEnc first
 * computes the line totals and extra taxes through Calcula_LinhaProduto and
 * CalculaImposto_Virtual. It then builds a display key from the variant fields and loads every
 * column into the caller's reusable command. That command inserts a new clilinenc row or updates
 * an existing one, depending on numRegisto, and the change is written to the general log.
 * EncomendaPendentesClientes_cur adds up, over the matching orders, the quantity ordered ('P')
 * minus the quantity satisfied ('S'). CarregaVarsRefToAray_Func builds the variant array that
 * method expects.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.Web;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Xml.Serialization;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Writes one order line through cmdSave, which must already carry an open connection, and
        /// returns its record number. When numRegisto is 0 a new row is inserted and the new
        /// identity comes back. Any other value updates the row with that NumRegisto and returns
        /// that same number. The price and total arguments are not stored as given: they go through
        /// Calcula_LinhaProduto first. Every string argument that is trimmed below must be
        /// non-null.
        /// </summary>
        public int InsertCliLinEnc(SqlConnection connRead, SqlCommand cmdSave
                                   , int numRegisto, string numEnc, string dataMov, string dataParaEntrega
                                   , string utilizador, string armazem
                                   , string cliente
                                   , string codProduto, string descProduto
                                   , string ordemSave
                                   , decimal precoVenda, int precoFixo
                                   , decimal UPCusto, decimal PMC, decimal precoAplic
                                   , decimal desc1, decimal desc2, decimal desc3
                                   , string ivaTabVenda, decimal ivaTaxaVenda
                                   , string ivaTabCompra, decimal ivaTaxaCompra
                                   , decimal quantidade
                                   , string tipoMov
                                   , string vendedor
                                   , string unidadeVenda
                                   , string estacao, string sexo, string referencia, string modelo, string cor
                                   , string tamanho, string comprimento
                                   , string fornece
                                   , decimal quantCubicagem, decimal cubicagem1, decimal cubicagem2, decimal cubicagem3
                                   , decimal quantConvert
                                   , decimal paletes, decimal pecas
                                   , decimal qtyPacks
                                   , string numObra, string departamento
                                   , string obslinha
                                   , string promocao
                                   , decimal MC_Arm_Perc, decimal MC_Arm_Valor, decimal MC_Farm_Perc, decimal MC_Farm_Valor
                                   , decimal MC_Farm_Fee, decimal MC_Farm_INF, decimal MC_Port1041
                                   , decimal MC_ValorMargem, decimal MC_PrecoBase, decimal MC_Escalao, decimal MC_PVP
                                   , string forneceProdDiv, string logCaption) 
        {
            // Filled from the scalar the SQL batch returns: the new identity after an insert, or
            // the echoed @NumRegisto after an update.
            int numReg = 0;
            // Human-readable variant summary, stored in the Chave column, which is sized VarChar
            // 150.
            StringBuilder sbChave = new StringBuilder();
            // These line totals start at zero and are all passed by ref to Calcula_LinhaProduto,
            // which writes the computed values into them. Only TotalIliquido, TotalDesconto and
            // TotalIva are later stored on the row.
            decimal TotalIliquido = 0;
            decimal TotalDesconto = 0;
            decimal TotalIva = 0;
            decimal PrecoIniTotalDesconto = 0;
            decimal PrecoIniTotalDescontoComIva = 0;
            decimal TotalDescontoComissao = 0;
            decimal TotalIliquidoSemDesconto = 0;
            // Calcula_LinhaProduto below also receives precoVenda and precoAplic by ref. Whatever
            // prices it leaves in them are the ones bound to @PrecoVenda and @PrecoAplic, not
            // necessarily the values the caller passed.
            decimal TotalDescontoSemComissao = 0;

            //calcular totais de linhas
            Calcula_LinhaProduto(connRead, "C", cliente, quantidade, precoVenda, precoAplic, desc1, desc2, desc3, ivaTabVenda
                                , ref precoVenda, ref precoAplic
                                , ref TotalIliquido, ref PrecoIniTotalDesconto, ref PrecoIniTotalDescontoComIva, ref TotalDescontoComissao
                                , ref TotalDesconto, ref TotalIva, ref TotalIliquidoSemDesconto, ref TotalDescontoSemComissao);

            //OUTROS IMPOSTOS
            decimal OutrosImpostos = 0;
            // Filled through out parameters by CalculaImposto_Virtual; all three values are stored
            // on the row.
            decimal OutrosImpostos_IVA = 0;
            decimal OutrosImpostos_SemIVA = 0;
            // Must run after Calcula_LinhaProduto, because it takes the freshly computed
            // TotalIliquido and TotalDesconto together with the sale VAT rate.
            CalculaImposto_Virtual(connRead, "C", cliente, codProduto, quantidade, TotalIliquido, TotalDesconto, ivaTaxaVenda
                                   , out OutrosImpostos, out OutrosImpostos_IVA, out OutrosImpostos_SemIVA);

            // Each non-blank variant adds the first three characters of its label from
            // m_gstrNomesLabels (indices 1 to 7) plus the value and two spaces. For example, a
            // colour label "Colour" and the value "RED" give "Col RED  ". Blank variants add
            // nothing, so the key can be empty.
            if (estacao.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[1], 3), estacao);
            if (sexo.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[2], 3), sexo);
            if (referencia.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[3], 3), referencia);
            if (modelo.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[4], 3), modelo);
            if (cor.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[5], 3), cor);
            if (tamanho.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[6], 3), tamanho);
            if (comprimento.Trim().Length > 0) sbChave.AppendFormat("{0} {1}  ", MainMod.vbLeft(m_gstrNomesLabels[7], 3), comprimento);
            // The supplier is added last, with the literal prefix " For " instead of a label; e.g.
            // fornece "F01" adds " For F01".
            if (fornece.Trim().Length > 0) sbChave.AppendFormat(" For {0}", fornece);

            // cmdSave is reused by the caller across lines. Clearing it first stops the parameters
            // of a previous call from piling up as duplicate names.
            cmdSave.Parameters.Clear();
            // Parameter sizes follow the clilinenc column widths. Longer strings are cut to the
            // declared VarChar size when sent, e.g. a code longer than 15 characters for
            // @CodProduto.
            cmdSave.Parameters.Add("@NumEnc", System.Data.SqlDbType.VarChar, 10).Value = numEnc;
            cmdSave.Parameters.Add("@NumRegisto", System.Data.SqlDbType.Int).Value = numRegisto;
            cmdSave.Parameters.Add("@NumOrdem", System.Data.SqlDbType.VarChar, 6).Value = ordemSave;
            cmdSave.Parameters.Add("@CodProduto", System.Data.SqlDbType.VarChar, 15).Value = codProduto;
            cmdSave.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar, 50).Value = descProduto;
            cmdSave.Parameters.Add("@PrecoVenda", System.Data.SqlDbType.Money).Value = precoVenda;
            // The integer flag is stored as text in a single-character column, so a value outside
            // 0 to 9 would not fit.
            cmdSave.Parameters.Add("@PrecoFixo", System.Data.SqlDbType.VarChar, 1).Value = precoFixo.ToString();
            cmdSave.Parameters.Add("@UPCusto", System.Data.SqlDbType.Money).Value = UPCusto;
            cmdSave.Parameters.Add("@PMC", System.Data.SqlDbType.Money).Value = PMC;
            cmdSave.Parameters.Add("@Desc1", System.Data.SqlDbType.Money).Value = desc1;
            cmdSave.Parameters.Add("@Desc2", System.Data.SqlDbType.Money).Value = desc2;
            cmdSave.Parameters.Add("@Desc3", System.Data.SqlDbType.Money).Value = desc3;
            cmdSave.Parameters.Add("@IvaTabVenda", System.Data.SqlDbType.VarChar, 2).Value = ivaTabVenda;
            cmdSave.Parameters.Add("@IvaTaxaVenda", System.Data.SqlDbType.Money).Value = ivaTaxaVenda;
            cmdSave.Parameters.Add("@IvaTabCompra", System.Data.SqlDbType.VarChar, 2).Value = ivaTabCompra;
            cmdSave.Parameters.Add("@IvaTaxaCompra", System.Data.SqlDbType.Money).Value = ivaTaxaCompra;
            cmdSave.Parameters.Add("@Quantidade", System.Data.SqlDbType.Money).Value = quantidade;
            cmdSave.Parameters.Add("@TipoMov", System.Data.SqlDbType.VarChar, 2).Value = tipoMov;
            cmdSave.Parameters.Add("@DataMov", System.Data.SqlDbType.VarChar, 10).Value = dataMov;
            cmdSave.Parameters.Add("@UnidadeVenda", System.Data.SqlDbType.VarChar, 3).Value = unidadeVenda;
            cmdSave.Parameters.Add("@Estacao", System.Data.SqlDbType.VarChar, 1).Value = estacao;
            cmdSave.Parameters.Add("@Sexo", System.Data.SqlDbType.VarChar, 1).Value = sexo;
            cmdSave.Parameters.Add("@Referencia", System.Data.SqlDbType.VarChar, 20).Value = referencia;
            cmdSave.Parameters.Add("@Modelo", System.Data.SqlDbType.VarChar, 10).Value = modelo;
            cmdSave.Parameters.Add("@Cor", System.Data.SqlDbType.VarChar, 10).Value = cor;
            cmdSave.Parameters.Add("@Tamanho", System.Data.SqlDbType.VarChar, 5).Value = tamanho;
            cmdSave.Parameters.Add("@Comprimento", System.Data.SqlDbType.VarChar, 5).Value = comprimento;
            cmdSave.Parameters.Add("@Fornece", System.Data.SqlDbType.VarChar, 10).Value = fornece;
            // The key built above; at up to 150 characters it holds the seven labelled variants
            // plus the supplier.
            cmdSave.Parameters.Add("@Chave", System.Data.SqlDbType.VarChar, 150).Value = sbChave.ToString();
            // The EDI, packaging, control and processing parameters from here on are written with
            // fixed empty or zero values, so every saved line starts with these columns cleared.
            cmdSave.Parameters.Add("@TipoFac", System.Data.SqlDbType.VarChar, 3).Value = "";
            cmdSave.Parameters.Add("@NumRegi", System.Data.SqlDbType.Decimal).Value = 0;
            // Explicit precision and scale make the decimal parameter match an integer-valued
            // numeric(18,0) column.
            cmdSave.Parameters["@NumRegi"].Precision = 18;
            cmdSave.Parameters["@NumRegi"].Scale = 0;
            cmdSave.Parameters.Add("@NumEncFor", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmdSave.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = utilizador;
            cmdSave.Parameters.Add("@Forcada", System.Data.SqlDbType.SmallInt).Value = 0;
            cmdSave.Parameters.Add("@PrecoAplic", System.Data.SqlDbType.Money).Value = precoAplic;
            cmdSave.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = vendedor;
            cmdSave.Parameters.Add("@ObsLinha", System.Data.SqlDbType.Text).Value = obslinha;
            cmdSave.Parameters.Add("@Ordem_EDI", System.Data.SqlDbType.SmallInt).Value = 0;
            cmdSave.Parameters.Add("@QuantidadeEmbalagem", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@TipoEmbalagem", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmdSave.Parameters.Add("@Preco_EDI", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@DescontoP1_EDI", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@DescontoP2_EDI", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@DescontoP3_EDI", System.Data.SqlDbType.Money).Value = 0;
            // Scale 10 keeps the conversion factor's fractional digits. The Money type used
            // elsewhere would keep only four.
            cmdSave.Parameters.Add("@QuantConvert", System.Data.SqlDbType.Decimal).Value = quantConvert;
            cmdSave.Parameters["@QuantConvert"].Precision = 19;
            cmdSave.Parameters["@QuantConvert"].Scale = 10;
            cmdSave.Parameters.Add("@Cubicagem1", System.Data.SqlDbType.Money).Value = cubicagem1;
            cmdSave.Parameters.Add("@Cubicagem2", System.Data.SqlDbType.Money).Value = cubicagem2;
            cmdSave.Parameters.Add("@Cubicagem3", System.Data.SqlDbType.Money).Value = cubicagem3;
            cmdSave.Parameters.Add("@QuantCubicagem", System.Data.SqlDbType.Money).Value = quantCubicagem;
            cmdSave.Parameters.Add("@Paletes", System.Data.SqlDbType.Money).Value = paletes;
            cmdSave.Parameters.Add("@Pecas", System.Data.SqlDbType.Money).Value = pecas;
            cmdSave.Parameters.Add("@QtyBonus_WEB", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@DataParaEntrega", System.Data.SqlDbType.VarChar, 10).Value = dataParaEntrega;
            cmdSave.Parameters.Add("@Estado_PDA", System.Data.SqlDbType.SmallInt).Value = 0;
            cmdSave.Parameters.Add("@NumControlo", System.Data.SqlDbType.VarChar, 8).Value = "";
            cmdSave.Parameters.Add("@Rotura", System.Data.SqlDbType.VarChar, 4).Value = "";
            cmdSave.Parameters.Add("@Promocao", System.Data.SqlDbType.VarChar, 2).Value = promocao;
            cmdSave.Parameters.Add("@OutUniCod", System.Data.SqlDbType.VarChar, 3).Value = "";
            cmdSave.Parameters.Add("@OutUniQuant", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@QtyPacks", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@Departamento", System.Data.SqlDbType.VarChar, 20).Value = departamento;
            cmdSave.Parameters.Add("@NumObra", System.Data.SqlDbType.VarChar, 10).Value = numObra;
            cmdSave.Parameters.Add("@Armazem", System.Data.SqlDbType.VarChar, 3).Value = armazem;
            // These three totals come from Calcula_LinhaProduto, not from the caller.
            cmdSave.Parameters.Add("@TotalIliquido", System.Data.SqlDbType.Money).Value = TotalIliquido;
            cmdSave.Parameters.Add("@TotalDesconto", System.Data.SqlDbType.Money).Value = TotalDesconto;
            cmdSave.Parameters.Add("@TotalIva", System.Data.SqlDbType.Money).Value = TotalIva;
            cmdSave.Parameters.Add("@SelecFecha", System.Data.SqlDbType.VarChar, 1).Value = "";
            cmdSave.Parameters.Add("@QuantidadeProcessar", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@FornecedorForcado", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmdSave.Parameters.Add("@MC_Arm_Perc", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Arm_Valor", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Farm_Perc", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Farm_Valor", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Farm_Fee", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Farm_INF", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_PrecoBase", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_ValorMargem", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Escalao", System.Data.SqlDbType.VarChar, 2).Value = 0;
            cmdSave.Parameters.Add("@MC_PVP", System.Data.SqlDbType.Money).Value = 0;
            cmdSave.Parameters.Add("@MC_Port1041", System.Data.SqlDbType.Money).Value = 0;
            // Extra taxes computed by CalculaImposto_Virtual, stored as a total, a VAT part and a
            // non-VAT part.
            cmdSave.Parameters.Add("@OutrosImpostos", System.Data.SqlDbType.Money).Value = OutrosImpostos;
            cmdSave.Parameters.Add("@OutrosImpostos_IVA", System.Data.SqlDbType.Money).Value = OutrosImpostos_IVA;
            cmdSave.Parameters.Add("@OutrosImpostos_SemIVA", System.Data.SqlDbType.Money).Value = OutrosImpostos_SemIVA;
            cmdSave.Parameters.Add("@ForneceProdDiv", System.Data.SqlDbType.VarChar, 10).Value = forneceProdDiv;

            // The same parameter set serves both statements. @NumRegisto is only used by the
            // update branch.
            StringBuilder sbCommand = new StringBuilder();
            // A zero record number marks a line not yet saved; any other value names an existing
            // row to overwrite.
            if (numRegisto == 0)
            {
                // The column list and VALUES list must stay in the same order and the same count;
                // adding a column means editing both lists and adding a parameter above.
                sbCommand.AppendLine("INSERT INTO clilinenc ( ");
                sbCommand.AppendLine("NumEnc, NumOrdem, CodProduto, Descricao, PrecoVenda, PrecoFixo, UPCusto, PMC, Desc1, Desc2, Desc3, IvaTabVenda, IvaTaxaVenda, ");
                sbCommand.AppendLine("IvaTabCompra, IvaTaxaCompra, Quantidade, TipoMov, DataMov, UnidadeVenda, Estacao, Sexo, Referencia, Modelo, Cor, Tamanho, Comprimento, ");
                sbCommand.AppendLine("Fornece, Chave, TipoFac, NumRegi, NumEncFor, Utilizador, DataSys, ConfPassa, Forcada, PrecoAplic, Vendedor, ObsLinha, Ordem_EDI, ");
                sbCommand.AppendLine("QuantidadeEmbalagem, TipoEmbalagem, Preco_EDI, DescontoP1_EDI, DescontoP2_EDI, DescontoP3_EDI, QuantConvert, Cubicagem1, Cubicagem2, Cubicagem3, ");
                sbCommand.AppendLine("QuantCubicagem, Paletes, Pecas, QtyBonus_WEB, DataParaEntrega, Estado_PDA, NumControlo, Rotura, Promocao, OutUniCod, OutUniQuant, QtyPacks, Departamento, ");
                sbCommand.AppendLine("NumObra, Armazem, TotalIliquido, TotalDesconto, TotalIva, SelecFecha, QuantidadeProcessar, FornecedorForcado, MC_Arm_Perc, MC_Arm_Valor, MC_Farm_Perc, ");
                sbCommand.AppendLine("MC_Farm_Valor, MC_Farm_Fee, MC_Farm_INF, MC_PrecoBase, MC_ValorMargem, MC_Escalao, MC_PVP, MC_Port1041, OutrosImpostos, OutrosImpostos_IVA, OutrosImpostos_SemIVA, ForneceProdDiv ");
                sbCommand.AppendLine(") VALUES (");
                sbCommand.AppendLine("@NumEnc, @NumOrdem, @CodProduto, @Descricao, @PrecoVenda, @PrecoFixo, @UPCusto, @PMC, @Desc1, @Desc2, @Desc3, @IvaTabVenda, @IvaTaxaVenda, ");
                sbCommand.AppendLine("@IvaTabCompra, @IvaTaxaCompra, @Quantidade, @TipoMov, @DataMov, @UnidadeVenda, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, ");
                // DataSys takes the server time and ConfPassa is reset to null on both insert and
                // update.
                sbCommand.AppendLine("@Fornece, @Chave, @TipoFac, @NumRegi, @NumEncFor, @Utilizador, getDate(), null, @Forcada, @PrecoAplic, @Vendedor, @ObsLinha, @Ordem_EDI, ");
                sbCommand.AppendLine("@QuantidadeEmbalagem, @TipoEmbalagem, @Preco_EDI, @DescontoP1_EDI, @DescontoP2_EDI, @DescontoP3_EDI, @QuantConvert, @Cubicagem1, @Cubicagem2, @Cubicagem3, ");
                sbCommand.AppendLine("@QuantCubicagem, @Paletes, @Pecas, @QtyBonus_WEB, @DataParaEntrega, @Estado_PDA, @NumControlo, @Rotura, @Promocao, @OutUniCod, @OutUniQuant, @QtyPacks, @Departamento, ");
                sbCommand.AppendLine("@NumObra, @Armazem, @TotalIliquido, @TotalDesconto, @TotalIva, @SelecFecha, @QuantidadeProcessar, @FornecedorForcado, @MC_Arm_Perc, @MC_Arm_Valor, @MC_Farm_Perc, ");
                sbCommand.AppendLine("@MC_Farm_Valor, @MC_Farm_Fee, @MC_Farm_INF, @MC_PrecoBase, @MC_ValorMargem, @MC_Escalao, @MC_PVP, @MC_Port1041, @OutrosImpostos, @OutrosImpostos_IVA, @OutrosImpostos_SemIVA, @ForneceProdDiv)");
                // Runs in the same batch so ExecuteScalar returns the identity just generated.
                // @@IDENTITY reports the last identity made in the session, including one made by
                // a trigger.
                sbCommand.AppendLine("Select @@IDENTITY  ");
            }
            else
            {
                // Rewrites every column of the row, so any field not passed in, such as the EDI
                // values, is reset to the fixed values set above.
                sbCommand.AppendLine("Update clilinenc Set  ");
                sbCommand.AppendLine("  NumEnc = @NumEnc");
                sbCommand.AppendLine(", NumOrdem = @NumOrdem");
                sbCommand.AppendLine(", CodProduto = @CodProduto");
                sbCommand.AppendLine(", Descricao = @Descricao");
                sbCommand.AppendLine(", PrecoVenda = @PrecoVenda");
                sbCommand.AppendLine(", PrecoFixo = @PrecoFixo");
                sbCommand.AppendLine(", UPCusto = @UPCusto");
                sbCommand.AppendLine(", PMC = @PMC");
                sbCommand.AppendLine(", Desc1 = @Desc1");
                sbCommand.AppendLine(", Desc2 = @Desc2");
                sbCommand.AppendLine(", Desc3 = @Desc3");
                sbCommand.AppendLine(", IvaTabVenda = @IvaTabVenda");
                sbCommand.AppendLine(", IvaTaxaVenda = @IvaTaxaVenda");
                sbCommand.AppendLine(", IvaTabCompra = @IvaTabCompra");
                sbCommand.AppendLine(", IvaTaxaCompra = @IvaTaxaCompra");
                sbCommand.AppendLine(", Quantidade = @Quantidade");
                sbCommand.AppendLine(", TipoMov = @TipoMov");
                sbCommand.AppendLine(", DataMov = @DataMov");
                sbCommand.AppendLine(", UnidadeVenda = @UnidadeVenda");
                sbCommand.AppendLine(", Estacao = @Estacao");
                sbCommand.AppendLine(", Sexo = @Sexo");
                sbCommand.AppendLine(", Referencia = @Referencia");
                sbCommand.AppendLine(", Modelo = @Modelo");
                sbCommand.AppendLine(", Cor = @Cor");
                sbCommand.AppendLine(", Tamanho = @Tamanho");
                sbCommand.AppendLine(", Comprimento = @Comprimento");
                sbCommand.AppendLine(",Fornece = @Fornece");
                sbCommand.AppendLine(", Chave = @Chave");
                sbCommand.AppendLine(", TipoFac = @TipoFac");
                sbCommand.AppendLine(", NumRegi = @NumRegi");
                sbCommand.AppendLine(", NumEncFor = @NumEncFor");
                sbCommand.AppendLine(", Utilizador = @Utilizador");
                // The timestamp is refreshed on every update, the same way as on insert.
                sbCommand.AppendLine(", DataSys = getDate()");
                sbCommand.AppendLine(", ConfPassa = null");
                sbCommand.AppendLine(", Forcada = @Forcada");
                sbCommand.AppendLine(", PrecoAplic = @PrecoAplic");
                sbCommand.AppendLine(", Vendedor = @Vendedor");
                sbCommand.AppendLine(", ObsLinha = @ObsLinha");
                sbCommand.AppendLine(", Ordem_EDI = @Ordem_EDI");
                sbCommand.AppendLine(", QuantidadeEmbalagem = @QuantidadeEmbalagem");
                sbCommand.AppendLine(", TipoEmbalagem = @TipoEmbalagem");
                sbCommand.AppendLine(", Preco_EDI = @Preco_EDI");
                sbCommand.AppendLine(", DescontoP1_EDI = @DescontoP1_EDI");
                sbCommand.AppendLine(", DescontoP2_EDI = @DescontoP2_EDI");
                sbCommand.AppendLine(", DescontoP3_EDI = @DescontoP3_EDI");
                sbCommand.AppendLine(", QuantConvert = @QuantConvert");
                sbCommand.AppendLine(", Cubicagem1 = @Cubicagem1");
                sbCommand.AppendLine(", Cubicagem2 = @Cubicagem2");
                sbCommand.AppendLine(", Cubicagem3 = @Cubicagem3");
                sbCommand.AppendLine(", QuantCubicagem = @QuantCubicagem");
                sbCommand.AppendLine(", Paletes = @Paletes");
                sbCommand.AppendLine(", Pecas = @Pecas");
                sbCommand.AppendLine(", QtyBonus_WEB = @QtyBonus_WEB");
                sbCommand.AppendLine(", DataParaEntrega = @DataParaEntrega");
                sbCommand.AppendLine(", Estado_PDA = @Estado_PDA");
                sbCommand.AppendLine(", NumControlo = @NumControlo");
                sbCommand.AppendLine(", Rotura = @Rotura");
                sbCommand.AppendLine(", Promocao = @Promocao");
                sbCommand.AppendLine(", OutUniCod = @OutUniCod");
                sbCommand.AppendLine(", OutUniQuant = @OutUniQuant");
                sbCommand.AppendLine(", QtyPacks = @QtyPacks");
                sbCommand.AppendLine(", Departamento = @Departamento");
                sbCommand.AppendLine(", NumObra = @NumObra");
                sbCommand.AppendLine(", Armazem = @Armazem");
                sbCommand.AppendLine(", TotalIliquido = @TotalIliquido");
                sbCommand.AppendLine(", TotalDesconto = @TotalDesconto");
                sbCommand.AppendLine(", TotalIva = @TotalIva");
                sbCommand.AppendLine(", SelecFecha = @SelecFecha");
                sbCommand.AppendLine(", QuantidadeProcessar = @QuantidadeProcessar");
                sbCommand.AppendLine(", FornecedorForcado = @FornecedorForcado");
                sbCommand.AppendLine(", MC_Arm_Perc = @MC_Arm_Perc");
                sbCommand.AppendLine(", MC_Arm_Valor = @MC_Arm_Valor");
                sbCommand.AppendLine(", MC_Farm_Perc = @MC_Farm_Perc");
                sbCommand.AppendLine(", MC_Farm_Valor = @MC_Farm_Valor");
                sbCommand.AppendLine(", MC_Farm_Fee = @MC_Farm_Fee");
                sbCommand.AppendLine(", MC_Farm_INF = @MC_Farm_INF");
                sbCommand.AppendLine(", MC_PrecoBase = @MC_PrecoBase");
                sbCommand.AppendLine(", MC_ValorMargem = @MC_ValorMargem");
                sbCommand.AppendLine(", MC_Escalao = @MC_Escalao");
                sbCommand.AppendLine(", MC_PVP = @MC_PVP");
                sbCommand.AppendLine(", MC_Port1041 = @MC_Port1041");
                sbCommand.AppendLine(", OutrosImpostos = @OutrosImpostos");
                sbCommand.AppendLine(", OutrosImpostos_IVA = @OutrosImpostos_IVA");
                sbCommand.AppendLine(", OutrosImpostos_SemIVA = @OutrosImpostos_SemIVA");
                sbCommand.AppendLine(", ForneceProdDiv = @ForneceProdDiv ");
                // If no row has this NumRegisto, nothing changes, yet the next line still returns
                // the number.
                sbCommand.AppendLine("Where NumRegisto=@NumRegisto");
                // Echoes the given record number so both branches return a value from
                // ExecuteScalar.
                sbCommand.AppendLine("Select @NumRegisto ");
            }
            cmdSave.CommandText = sbCommand.ToString();
            // MainMod.drint turns the scalar from either branch into the int returned to the
            // caller.
            numReg = MainMod.drint(cmdSave.ExecuteScalar());

            // The log action is "N" for a new line and "A" for an update of an existing one.
            string movAção = "N";
            if (numRegisto != 0) movAção = "A";

            // The log goes through the same cmdSave after the save, so the save must run first;
            // logging may replace the command's parameters and text. The description embeds the
            // order number, e.g. "Enc. Nº. 123".
            LancLogGeral(connRead, cmdSave, "EC", movAção, "", "", "", codProduto, cliente
                         , string.Format("Enc. Nº. {0}", numEnc), logCaption
                         , quantidade, "" );

            // The caller keeps this number and passes it back as numRegisto so a later save of the
            // same line updates it instead of inserting it again.
            return numReg;
        }

        /// <summary>
        /// Returns the total still pending for one product across a client's orders. For each
        /// matching order it takes ordered minus satisfied, and adds the result only if it is
        /// positive. aRef needs at least nine entries, indices 1 to 8 being the variant filters, as
        /// built by CarregaVarsRefToAray_Func. A blank cliente means all clients.
        /// </summary>
        public decimal EncomendaPendentesClientes_cur(SqlConnection conn, string produto, string[] aRef, string cliente
                                                 , string sqlAdicional, string armazem_CliLinEnc, string encomendaIgnora)
        {
            // A private command on the caller's connection, which must already be open. Parameters
            // are added only for the filters actually used.
            SqlCommand cmdEncomendas = new SqlCommand();
            cmdEncomendas.Connection = conn;
            StringBuilder sbCommand = new StringBuilder();
            // Distinct gives one row per order even when several of its lines match the join. That
            // way each order's sums are counted only once.
            sbCommand.AppendLine("Select Distinct CliMovEnc.NumEnc ");
            // The ordered amount for the order is all its 'P' lines for the product. The variant
            // and client filters below apply to the outer query only, not to this sum.
            // sqlAdicional is placed here as raw SQL text, where the table is aliased PCliLinEnc.
            sbCommand.AppendFormat(",MPed=(Select IsNull(sum(PCliLinEnc.Quantidade),0) from CliLinEnc as PCliLinEnc With (NoLock) where PCliLinEnc.NumEnc=CliMovEnc.NumEnc and PCliLinEnc.CodProduto=@Produto and PCliLinEnc.Tipomov='P' {0} )\r\n ", sqlAdicional);
            // The satisfied amount follows the same rule for 'S' lines. The same sqlAdicional text
            // is placed here too, where the table is aliased SCliLinEnc, so it must be valid in
            // both subqueries.
            sbCommand.AppendFormat(",MSat=(Select IsNull(sum(SCliLinEnc.Quantidade),0) from CliLinEnc as SCliLinEnc With (NoLock) where SCliLinEnc.NumEnc=CliMovEnc.NumEnc and SCliLinEnc.CodProduto=@Produto and SCliLinEnc.Tipomov='S' {0} )\r\n ", sqlAdicional);
            sbCommand.AppendLine("from CliMovEnc With (NoLock) ");
            // The join and the filters below only decide which orders are included. The amounts
            // come from the subqueries above.
            sbCommand.AppendLine("Inner Join CliLinEnc With (NoLock) on CliLinEnc.NumEnc=CliMovEnc.NumEnc ");
            // Only orders with a positive record number are considered.
            sbCommand.AppendLine("where CliMovEnc.NumRegisto>0 ");
            #region variantes da referência
            // aRef[1] to aRef[7] are the variants in the same order used for the key in
            // InsertCliLinEnc. Each non-blank one narrows the orders to those with a line carrying
            // that value.
            if (aRef[1].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Estacao", SqlDbType.VarChar, 1).Value = aRef[1];
                sbCommand.AppendLine(" and CliLinEnc.Estacao=@Estacao");
            }
            if (aRef[2].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Sexo", SqlDbType.VarChar, 1).Value = aRef[2];
                sbCommand.AppendLine(" and CliLinEnc.Sexo=@Sexo");
            }
            if (aRef[3].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Referencia", SqlDbType.VarChar, 20).Value = aRef[3];
                sbCommand.AppendLine(" and CliLinEnc.Referencia=@Referencia");
            }
            if (aRef[4].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Modelo", SqlDbType.VarChar, 10).Value = aRef[4];
                sbCommand.AppendLine(" and CliLinEnc.Modelo=@Modelo");
            }
            if (aRef[5].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Cor", SqlDbType.VarChar, 10).Value = aRef[5];
                sbCommand.AppendLine(" and CliLinEnc.Cor=@Cor");
            }
            if (aRef[6].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Tamanho", SqlDbType.VarChar, 5).Value = aRef[6];
                sbCommand.AppendLine(" and CliLinEnc.Tamanho=@Tamanho");
            }
            if (aRef[7].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Comprimento", SqlDbType.VarChar, 5).Value = aRef[7];
                sbCommand.AppendLine(" and CliLinEnc.Comprimento=@Comprimento");
            }
            // aRef[8] is the supplier; a blank entry means any supplier.
            if (aRef[8].Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Fornece", SqlDbType.VarChar, 10).Value = aRef[8];
                sbCommand.AppendLine(" and CliLinEnc.Fornece=@Fornece");
            }
            #endregion

            // Skips one order number, so the total can be worked out without counting that order.
            if (encomendaIgnora.Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@EncIgnora", SqlDbType.VarChar, 10).Value = encomendaIgnora;
                sbCommand.AppendLine(" and CliMovEnc.NumEnc <> @EncIgnora");
            }
            // A blank client drops this condition, which sums across all clients.
            if (cliente.Trim().Length > 0)
            {
                cmdEncomendas.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                sbCommand.AppendLine(" and CliMovEnc.CodCliente = @Cliente ");
            }

            // The same @Produto parameter is used by the two subqueries and by this outer filter.
            cmdEncomendas.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
            sbCommand.AppendLine(" and CliLinEnc.CodProduto = @Produto ");
            // An order is included only if it has at least one 'P' line for the product that
            // matches the filters.
            sbCommand.AppendLine(" and CliLinEnc.TipoMov='P' ");

            cmdEncomendas.CommandText = sbCommand.ToString();
            // The reader stays open on conn until it is closed below; no other reader can use that
            // connection meanwhile unless the connection allows several active result sets.
            SqlDataReader drEncomendas = cmdEncomendas.ExecuteReader();
            decimal totalRetorno = 0;
            while (drEncomendas.Read())
            {
                // MainMod.drdecimal turns the two summed values into decimals. Each order's
                // balance is its ordered minus its satisfied quantity.
                decimal saldoEncomenda = (MainMod.drdecimal(drEncomendas["MPed"]) - MainMod.drdecimal(drEncomendas["MSat"]));
                // Only positive balances count. For example, order A with 10 ordered and 4
                // satisfied adds 6. Order B with 3 ordered and 5 satisfied gives −2 and is
                // skipped, so an over-satisfied order does not lower the total, which stays 6.
                if (saldoEncomenda > 0)
                {
                    totalRetorno = totalRetorno + saldoEncomenda;
                }
            }
            // The reader is closed and the command disposed before returning, which frees the
            // connection for the caller.
            drEncomendas.Close();
            drEncomendas.Dispose();
            cmdEncomendas.Dispose();
            // Zero when no order matches or when every matching order is fully satisfied.
            return totalRetorno;
        }

        /// <summary>
        /// Packs the variant values into the array layout EncomendaPendentesClientes_cur reads.
        /// Index 0 is left empty so that indices 1 to 8 line up with the variant positions used
        /// there and with the label indices in InsertCliLinEnc.
        /// </summary>
        public static string[] CarregaVarsRefToAray_Func(string estacao, string sexo, string referencia
                                                        , string modelo, string cor, string tamanho, string comprimento, string fornece)
        {
            // Always nine entries: an empty slot, the seven variants in order, then the supplier
            // at index 8.
            string[] saRetorno = { "", estacao, sexo, referencia, modelo, cor, tamanho, comprimento, fornece };
            return saRetorno;
        }
    }
}
