/*
 * Writes product movement lines to SQL Server and supports the steps around them: barcode
 * assignment, lot date lookups and RSA signing. MeteNoMovPro fills every parameter of the
 * MeteNoMovPro stored procedure from a TMovPro, runs it, and then uses the procedure's return
 * value as a register number to reset UPCustoFicha on that MovProduto row.
 * CodigoBarras_Retorna_NovoCodigoBarras works out whether a product is a reference or lot product
 * and builds one WHERE fragment with matching parameters, which AplicaParametros attaches. It uses
 * that fragment to read an existing barcode, or to generate one and write it onto the matching
 * MovProduto rows. The three lot-date methods read the newest MovProduto row for a product and
 * lot, and only for products whose lot flag is "1". Assina_Nova builds an RSA private key from
 * Base64 parts and returns a Base64 SHA-1 signature of the text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Signers;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
         public int MeteNoMovPro(SqlCommand cmd, TMovPro typMovPro)
        {
            int retorno = 0;

            // Clears parameters left on the shared command by an earlier call; otherwise they
            // would be sent to the procedure along with the ones added below.
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "MeteNoMovPro";

            SqlParameterCollection pc = cmd.Parameters;
            // A ReturnValue parameter captures the integer the procedure returns with RETURN. It
            // is read back after ExecuteNonQuery.
            pc.Add("RETURN_VALUE", SqlDbType.Int);
            pc["RETURN_VALUE"].Direction = ParameterDirection.ReturnValue;
            pc.Add("@Codigo", SqlDbType.VarChar, 15);
            pc.Add("@Descricao", SqlDbType.VarChar, 50);
            pc.Add("@Tipo", SqlDbType.VarChar, 3);
            pc.Add("@Numero", SqlDbType.VarChar, 8);
            pc.Add("@Ano", SqlDbType.VarChar, 4);
            pc.Add("@Data", SqlDbType.VarChar, 10);
            pc.Add("@Preco", SqlDbType.Money);
            pc.Add("@QuantNormal", SqlDbType.Money);
            // Unlike the Money parameters, which keep four decimal places in SQL Server,
            // QuantConvert is decimal(19,10). A converted quantity such as 1.2345678901 therefore
            // keeps all ten decimals.
            pc.Add("@QuantConvert", SqlDbType.Decimal);
            pc["@QuantConvert"].Precision = 19;
            pc["@QuantConvert"].Scale = 10;
            pc.Add("@Cubicagem1", SqlDbType.Money);
            pc.Add("@Cubicagem2", SqlDbType.Money);
            pc.Add("@Cubicagem3", SqlDbType.Money);
            pc.Add("@QuantCubicagem", SqlDbType.Money);
            pc.Add("@IvaTabela", SqlDbType.VarChar, 2);
            pc.Add("@IvaTaxa", SqlDbType.Money);
            pc.Add("@ValorIva", SqlDbType.Money);
            pc.Add("@DescontoPer1", SqlDbType.Money);
            pc.Add("@DescontoPer2", SqlDbType.Money);
            pc.Add("@DescontoPer3", SqlDbType.Money);
            pc.Add("@DescontoPerGeral", SqlDbType.Money);
            pc.Add("@ValDescontoGeral", SqlDbType.Money);
            pc.Add("@ValDesconto1", SqlDbType.Money);
            pc.Add("@ValDesconto2", SqlDbType.Money);
            pc.Add("@ValDesconto3", SqlDbType.Money);
            pc.Add("@TotalDesconto", SqlDbType.Money);
            pc.Add("@ValDespesa", SqlDbType.Money);
            pc.Add("@DespesaPer", SqlDbType.Money);
            pc.Add("@ValorIliq", SqlDbType.Money);
            pc.Add("@PVPAplicado", SqlDbType.VarChar, 1);
            pc.Add("@PrecoAplicado", SqlDbType.Money);
            pc.Add("@PMCusto", SqlDbType.Money);
            pc.Add("@UPCompra", SqlDbType.Money);
            pc.Add("@UPCusto", SqlDbType.Money);
            pc.Add("@Portes", SqlDbType.Money);
            pc.Add("@Terceiro", SqlDbType.VarChar, 10);
            pc.Add("@CliFor", SqlDbType.VarChar, 1);
            pc.Add("@Unidade", SqlDbType.VarChar, 3);
            pc.Add("@Vendedor", SqlDbType.VarChar, 2);
            pc.Add("@ComissaoPer", SqlDbType.Money);
            pc.Add("@Armazem", SqlDbType.VarChar, 3);
            pc.Add("@ArmazemDest", SqlDbType.VarChar, 3);
            pc.Add("@AfectaCli", SqlDbType.VarChar, 2);
            pc.Add("@AfectaFor", SqlDbType.VarChar, 2);
            pc.Add("@AfectaStk", SqlDbType.VarChar, 2);
            pc.Add("@Caixa", SqlDbType.VarChar, 2);
            pc.Add("@Aplic", SqlDbType.VarChar, 2);
            pc.Add("@TipoEncomenda", SqlDbType.VarChar, 3);
            pc.Add("@NumEncomenda", SqlDbType.VarChar, 10);
            // RegiEncomenda is declared decimal(18,0), so it carries whole numbers only.
            pc.Add("@RegiEncomenda", SqlDbType.Decimal);
            pc["@RegiEncomenda"].Precision = 18;
            pc["@RegiEncomenda"].Scale = 0;
            pc.Add("@TipoGuia", SqlDbType.VarChar, 3);
            pc.Add("@NumGuia", SqlDbType.VarChar, 8);
            pc.Add("@DataGuia", SqlDbType.VarChar, 10);
            pc.Add("@Estacao", SqlDbType.VarChar, 1);
            pc.Add("@Sexo", SqlDbType.VarChar, 1);
            pc.Add("@Referencia", SqlDbType.VarChar, 20);
            pc.Add("@Modelo", SqlDbType.VarChar, 10);
            pc.Add("@Cor", SqlDbType.VarChar, 10);
            pc.Add("@Tamanho", SqlDbType.VarChar, 5);
            pc.Add("@Comprimento", SqlDbType.VarChar, 5);
            pc.Add("@Fornece", SqlDbType.VarChar, 10);
            pc.Add("@ObsLinha", SqlDbType.Text);
            pc.Add("@Chave", SqlDbType.VarChar, 62);
            pc.Add("@ContaContab", SqlDbType.VarChar, 20);
            pc.Add("@Fechado", SqlDbType.VarChar, 1);
            pc.Add("@ProdDiversos", SqlDbType.VarChar, 1);
            pc.Add("@Localizacao", SqlDbType.VarChar, 5);
            pc.Add("@OutUniCod", SqlDbType.VarChar, 3);
            pc.Add("@OutUniQuant", SqlDbType.Money);
            pc.Add("@ImpTrans", SqlDbType.VarChar, 1);
            pc.Add("@Cambio", SqlDbType.VarChar, 1);
            pc.Add("@ValCambio", SqlDbType.Money);
            pc.Add("@Sinal", SqlDbType.SmallInt);
            pc.Add("@VendedorFixo", SqlDbType.VarChar, 2);
            pc.Add("@Utilizador", SqlDbType.VarChar, 2);
            pc.Add("@DataSys", SqlDbType.DateTime);
            pc.Add("@Lote", SqlDbType.VarChar, 20);
            pc.Add("@DataValidade", SqlDbType.VarChar, 10);
            pc.Add("@DataFabrico", SqlDbType.VarChar, 10);
            pc.Add("@Integrou", SqlDbType.VarChar, 1);
            pc.Add("@TaxaIRS", SqlDbType.Money);
            pc.Add("@IncidIRS", SqlDbType.Money);
            pc.Add("@ValorIRS", SqlDbType.Money);
            pc.Add("@NumControlo", SqlDbType.VarChar, 8);
            pc.Add("@Rotura", SqlDbType.VarChar, 4);
            pc.Add("@SelecFecha", SqlDbType.SmallInt);
            pc.Add("@Ordem_EDI", SqlDbType.SmallInt);
            pc.Add("@DataDevolucao", SqlDbType.VarChar, 10);
            pc.Add("@Identifica", SqlDbType.VarChar, 50);
            pc.Add("@Paletes", SqlDbType.Money);
            pc.Add("@Pecas", SqlDbType.Money);
            pc.Add("@Bonus", SqlDbType.SmallInt);
            pc.Add("@DocPublicidade", SqlDbType.VarChar, 10);
            pc.Add("@DocAssinatura", SqlDbType.VarChar, 10);
            pc.Add("@NumOrdemAssiPub", SqlDbType.VarChar, 5);
            pc.Add("@WUsados", SqlDbType.VarChar, 1);
            pc.Add("@CalculoFacturaDesconto", SqlDbType.SmallInt);
            pc.Add("@Promocao", SqlDbType.VarChar, 2);
            pc.Add("@ArmazemTemporario", SqlDbType.VarChar, 3);
            pc.Add("@ArmazemTemporario_QtyChecked", SqlDbType.Money);
            pc.Add("@Referencia_Troca", SqlDbType.VarChar, 20);
            pc.Add("@Armazem_PMCusto", SqlDbType.Money);
            pc.Add("@Armazem_UPCompra", SqlDbType.Money);
            pc.Add("@Armazem_UPCusto", SqlDbType.Money);
            pc.Add("@IvaCustos_Taxa", SqlDbType.Money);
            pc.Add("@IvaCustos_Valor", SqlDbType.Money);
            pc.Add("@MC_Arm_Perc", SqlDbType.Money);
            pc.Add("@MC_Arm_Valor", SqlDbType.Money);
            pc.Add("@MC_Farm_Perc", SqlDbType.Money);
            pc.Add("@MC_Farm_Valor", SqlDbType.Money);
            pc.Add("@MC_Farm_Fee", SqlDbType.Money);
            pc.Add("@MC_Farm_INF", SqlDbType.Money);
            pc.Add("@MC_Port1041", SqlDbType.Money);
            pc.Add("@MC_PrecoBase", SqlDbType.Money);
            pc.Add("@MC_ValorMargem", SqlDbType.Money);
            pc.Add("@MC_Escalao", SqlDbType.VarChar, 1);
            pc.Add("@MC_PVP", SqlDbType.Money);
            pc.Add("@MC_PVPMax", SqlDbType.Money);
            pc.Add("@MC_PVA", SqlDbType.Money);
            pc.Add("@MC_IvaTaxaCompra", SqlDbType.Money);
            pc.Add("@DataDisposicao", SqlDbType.VarChar, 10);
            pc.Add("@ChaveDevolucao", SqlDbType.VarChar, 15);
            // These six parameters get their values when created and are not filled from typMovPro
            // later. Each call therefore always sends zero or empty text for them, except
            // FitoFarmaceutico_Aplicador, which is overwritten further down.
            pc.Add("@MargemPerc", SqlDbType.Money).Value = 0;
            pc.Add("@MargemVal", SqlDbType.Money).Value = 0;
            pc.Add("@NumeroGuiaInt", SqlDbType.VarChar, 10).Value = "";
            pc.Add("@ProdutoCarregado", SqlDbType.VarChar, 15).Value = "";
            pc.Add("@IdentificaRelacionado", SqlDbType.VarChar, 50).Value = "";
            pc.Add("@FitoFarmaceutico_Aplicador", SqlDbType.Text).Value = "";


            // Each remaining parameter is copied from the TMovPro field of the same or a similar
            // name, with the values passed as they are.
            pc["@Codigo"].Value = typMovPro.Codigo;
            pc["@Descricao"].Value = typMovPro.Descricao;
            // Tipo is the only field trimmed before it is sent, so surrounding spaces in the type
            // code do not reach the procedure.
            pc["@Tipo"].Value = typMovPro.Tipo.Trim();
            pc["@Numero"].Value = typMovPro.Numero;
            pc["@Ano"].Value = typMovPro.Ano;
            pc["@Data"].Value = typMovPro.Data;
            pc["@Preco"].Value = typMovPro.Preco;
            pc["@QuantNormal"].Value = typMovPro.QuantNormal;
            pc["@QuantConvert"].Value = typMovPro.QuantConvert;
            pc["@Cubicagem1"].Value = typMovPro.Cubicagem1;
            pc["@Cubicagem2"].Value = typMovPro.Cubicagem2;
            pc["@Cubicagem3"].Value = typMovPro.Cubicagem3;
            pc["@QuantCubicagem"].Value = typMovPro.QuantCubicagem;
            pc["@IvaTabela"].Value = typMovPro.IvaTabela;
            pc["@IvaTaxa"].Value = typMovPro.IvaTaxa;
            pc["@ValorIva"].Value = typMovPro.ValorIva;
            pc["@DescontoPer1"].Value = typMovPro.DescontoPer1;
            pc["@DescontoPer2"].Value = typMovPro.DescontoPer2;
            pc["@DescontoPer3"].Value = typMovPro.DescontoPer3;
            pc["@DescontoPerGeral"].Value = typMovPro.DescontoPerGeral;
            pc["@ValDescontoGeral"].Value = typMovPro.ValDescontoGeral;
            pc["@ValDesconto1"].Value = typMovPro.ValDesconto1;
            pc["@ValDesconto2"].Value = typMovPro.ValDesconto2;
            pc["@ValDesconto3"].Value = typMovPro.ValDesconto3;
            pc["@TotalDesconto"].Value = typMovPro.TotalDesconto;
            pc["@ValDespesa"].Value = typMovPro.ValDespesa;
            pc["@DespesaPer"].Value = typMovPro.DespesaPer;
            pc["@ValorIliq"].Value = typMovPro.ValorIliq;
            pc["@PVPAplicado"].Value = typMovPro.PVPAplicado;
            pc["@PrecoAplicado"].Value = typMovPro.PrecoAplicado;
            pc["@PMCusto"].Value = typMovPro.PMCusto;
            pc["@UPCompra"].Value = typMovPro.UPCompra;
            pc["@UPCusto"].Value = typMovPro.UPCusto;
            pc["@Portes"].Value = typMovPro.Portes;
            pc["@Terceiro"].Value = typMovPro.Terceiro;
            pc["@CliFor"].Value = typMovPro.CliFor;
            pc["@Unidade"].Value = typMovPro.Unidade;
            pc["@Vendedor"].Value = typMovPro.Vendedor;
            // Some parameters here and below are set to constants rather than to TMovPro fields:
            // ComissaoPer 0, SelecFecha 1, CalculoFacturaDesconto 0, ArmazemTemporario and
            // Referencia_Troca empty, ArmazemTemporario_QtyChecked 0 and DataDisposicao empty.
            pc["@ComissaoPer"].Value = 0;
            pc["@Armazem"].Value = typMovPro.Armazem;
            pc["@ArmazemDest"].Value = typMovPro.ArmazemDest;
            pc["@AfectaCli"].Value = typMovPro.AfectaCli;
            pc["@AfectaFor"].Value = typMovPro.AfectaFor;
            pc["@AfectaStk"].Value = typMovPro.AfectaStk;
            pc["@Caixa"].Value = typMovPro.Caixa;
            pc["@Aplic"].Value = typMovPro.Aplic;
            pc["@TipoEncomenda"].Value = typMovPro.TipoEncomenda;
            pc["@NumEncomenda"].Value = typMovPro.NumEncomenda;
            pc["@RegiEncomenda"].Value = typMovPro.RegiEncomenda;
            pc["@RegiEncomenda"].Precision = 18;
            pc["@TipoGuia"].Value = typMovPro.TipoGuia;
            pc["@NumGuia"].Value = typMovPro.NumGuia;
            pc["@DataGuia"].Value = typMovPro.DataGuia;
            pc["@Estacao"].Value = typMovPro.Estacao;
            pc["@Sexo"].Value = typMovPro.Sexo;
            pc["@Referencia"].Value = typMovPro.Referencia;
            pc["@Modelo"].Value = typMovPro.Modelo;
            pc["@Cor"].Value = typMovPro.Cor;
            pc["@Tamanho"].Value = typMovPro.Tamanho;
            pc["@Comprimento"].Value = typMovPro.Comprimento;
            pc["@Fornece"].Value = typMovPro.Fornece;
            pc["@ObsLinha"].Value = typMovPro.ObsLinha;
            pc["@Chave"].Value = typMovPro.Chave;
            pc["@ContaContab"].Value = typMovPro.ContaContab;
            pc["@Fechado"].Value = typMovPro.Fechado;
            pc["@ProdDiversos"].Value = typMovPro.ProdDiversos;
            pc["@Localizacao"].Value = typMovPro.Localizacao;
            pc["@OutUniCod"].Value = typMovPro.OutUniCod;
            pc["@OutUniQuant"].Value = typMovPro.OutUniQuant;
            pc["@ImpTrans"].Value = typMovPro.ImpTrans;
            pc["@Cambio"].Value = typMovPro.Cambio;
            pc["@ValCambio"].Value = typMovPro.ValCambio;
            pc["@Sinal"].Value = typMovPro.Sinal;
            pc["@VendedorFixo"].Value = typMovPro.VendedorFixo;
            pc["@Utilizador"].Value = typMovPro.Utilizador;
            pc["@DataSys"].Value = typMovPro.DataSys;
            pc["@Lote"].Value = typMovPro.Lote;
            pc["@DataValidade"].Value = typMovPro.DataValidade;
            pc["@DataFabrico"].Value = typMovPro.DataFabrico;
            pc["@Integrou"].Value = typMovPro.Integrou;
            pc["@TaxaIRS"].Value = typMovPro.TaxaIRS;
            pc["@IncidIRS"].Value = typMovPro.IncidIRS;
            pc["@ValorIRS"].Value = typMovPro.ValorIRS;
            pc["@Rotura"].Value = typMovPro.Rotura;
            pc["@NumControlo"].Value = typMovPro.NumControlo;
            pc["@SelecFecha"].Value = 1;
            pc["@Ordem_EDI"].Value = typMovPro.Ordem_EDI;
            pc["@DataDevolucao"].Value = typMovPro.DataDevolucao;
            pc["@Identifica"].Value = typMovPro.Identifica;
            pc["@Paletes"].Value = typMovPro.Paletes;
            pc["@Pecas"].Value = typMovPro.Pecas;
            pc["@Bonus"].Value = typMovPro.Bonus;
            pc["@Promocao"].Value = typMovPro.strPromocao;
            pc["@DocPublicidade"].Value = typMovPro.strDocPublicidade;
            pc["@DocAssinatura"].Value = typMovPro.strDocAssinatura;
            pc["@NumOrdemAssiPub"].Value = typMovPro.strNumOrdemAssiPub;
            pc["@WUsados"].Value = typMovPro.WUsados;
            pc["@CalculoFacturaDesconto"].Value = 0;
            pc["@ArmazemTemporario"].Value = "";
            pc["@ArmazemTemporario_QtyChecked"].Value = 0;
            pc["@Referencia_Troca"].Value = "";
            pc["@Armazem_PMCusto"].Value = typMovPro.Armazem_PMCusto;
            pc["@Armazem_UPCompra"].Value = typMovPro.Armazem_UPCompra;
            pc["@Armazem_UPCusto"].Value = typMovPro.Armazem_UPCusto;
            pc["@IvaCustos_Taxa"].Value = typMovPro.curIvaCustos_Taxa;
            pc["@IvaCustos_Valor"].Value = typMovPro.curIvaCustos_Valor;
            pc["@IvaCustos_Valor"].Value = typMovPro.curIvaCustos_Valor;
            pc["@MC_Arm_Perc"].Value = typMovPro.MC_Arm_Perc;
            pc["@MC_Arm_Valor"].Value = typMovPro.MC_Arm_Valor;
            pc["@MC_Farm_Perc"].Value = typMovPro.MC_Farm_Perc;
            pc["@MC_Farm_Valor"].Value = typMovPro.MC_Farm_Valor;
            pc["@MC_Farm_Fee"].Value = typMovPro.MC_Farm_Fee;
            pc["@MC_Farm_INF"].Value = typMovPro.MC_Farm_INF;
            pc["@MC_Port1041"].Value = typMovPro.MC_Port1041;
            pc["@MC_PrecoBase"].Value = typMovPro.MC_PrecoBase;
            pc["@MC_ValorMargem"].Value = typMovPro.MC_ValorMargem;
            pc["@MC_Escalao"].Value = typMovPro.MC_Escalao;
            pc["@MC_PVP"].Value = typMovPro.MC_PVP;
            pc["@MC_PVPMax"].Value = typMovPro.MC_PVPMax;
            pc["@MC_PVA"].Value = typMovPro.MC_PVA;
            pc["@MC_IvaTaxaCompra"].Value = typMovPro.MC_IvaTaxaCompra;
            pc["@DataDisposicao"].Value = "";
            pc["@ChaveDevolucao"].Value = typMovPro.strChaveDevolucao;
            pc["@FitoFarmaceutico_Aplicador"].Value = typMovPro.strFitoFarmaceutico_Aplicador;
       

            try
            {
                // The procedure must run first, because the update below needs the register number
                // it returns.
                cmd.ExecuteNonQuery();
                retorno = MainMod.drint(pc["RETURN_VALUE"].Value);
                // The parameters are cleared and the command type switched to text, so the plain
                // UPDATE does not carry the procedure's parameter list. UPCustoFicha is then set
                // to 0 on the row whose NumRegisto equals the returned value.
                cmd.Parameters.Clear();
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = retorno;
                cmd.CommandText = "Update MovProduto Set UPCustoFicha=0 Where NumRegisto=@NumRegisto";
                cmd.ExecuteNonQuery();
            }
            catch (SqlException)
            {
                // A SqlException from either statement reaches the caller unchanged. If the update
                // fails after the procedure has run, whatever the procedure wrote stays unless the
                // caller's transaction is rolled back.
                throw;
            }
            return retorno;
        }

         /// <summary>
         /// connRead is used for every read and cmdBase only for the update, so the caller decides
         /// the connection and transaction that the write runs in. When blnApenasLeitura is true,
         /// nothing is written and the method only returns an existing barcode.
         /// </summary>
         public string CodigoBarras_Retorna_NovoCodigoBarras(SqlConnection connRead, SqlCommand cmdBase, string strCodigoProduto, string strEstacao, string strSexo, string strReferencia, string strModelo, string strCor, string strTamanho, string strComprimento, string strFornece, string strLote, string strPDataFabrico, string strPDataValidade, bool blnApenasLeitura)
        {
            // The empty string is the result of every early exit: the setting is off, the product
            // is not flagged, or no code could be found or written.
            string strCodigoBarras = "";

            /*
            Tipos de produtos
            N -> Normal, comparando o codigo. 
            R -> Referencias, comparando o codigo + Estacao + Sexo + Referencia + Modelo + Cor + Tamanho + Comprimento + Fornecedor
            L -> Lote, comparando o codigo + Lote + DataFabrico + ValidadeLote
            */

            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            Dictionary<string, string> parametros = new Dictionary<string, string>();
            string strTipoProduto = "";
            int intPassagens = 0;

            // The ParamGeral CodigoBarras setting, read through ResultaCampo, must equal "1" as
            // text. Any other value skips all work and returns the empty string.
            bool blnValidadeCodigoBarras = ResultaCampo("ParamGeral", "CodigoBarras", "", "", "", connRead).ToString().Equals("1");
            if (blnValidadeCodigoBarras)
            {
                strTipoProduto = "N";

                // Validar se o produto é normal, é do tipo referencias ou é do tipo lote
                strSQL.Append("Select Lote,Referencia from Produtos With (NoLock) where codigo=@Codigo and (Lote=1 or Referencia='1') ");
                SqlCommand cmdVerifica = new SqlCommand();
                cmdVerifica.Connection = connRead;
                cmdVerifica.CommandText = strSQL.ToString();
                // A null product code is sent as the empty string instead of a null parameter
                // value.
                cmdVerifica.Parameters.Add("@Codigo", SqlDbType.VarChar).Value = (object)strCodigoProduto ?? "";
                SqlDataReader drVerifica = cmdVerifica.ExecuteReader();
                // The query only returns products with Lote=1 or Referencia='1'. Any other product
                // gives no row, and the method returns the empty string at once.
                if (drVerifica.Read())
                {
                    if (MainMod.drint(drVerifica["Lote"]) == 1)
                    {
                        strTipoProduto = "L";
                    }
                    // This check runs after the lot check, so a product with both flags set ends
                    // up as type R and is matched on the reference columns.
                    if (drVerifica["Referencia"].ToString() == "1")
                    {
                        strTipoProduto = "R";
                    }
                }
                else
                {
                    // The reader is closed before leaving because an open SqlDataReader keeps
                    // connRead busy for further commands.
                    drVerifica.Close();
                    return strCodigoBarras; //sai
                }
                drVerifica.Close();
                drVerifica.Dispose();


                // strSQL now holds a WHERE fragment in which each clause starts with " and ", so
                // it can follow another condition. parametros holds one value for each name used
                // in it.
                strSQL = new System.Text.StringBuilder();
                strSQL.Append(" and Codigo=@Codigo");
                parametros["@Codigo"] = strCodigoProduto;
                // Reference products add eight attribute columns to the filter, and lot products
                // add three. A lot product gives " and Codigo=@Codigo and Lote=@Lote and
                // DataFabrico=@DataFabrico and DataValidade=@DataValidade", with the dates
                // compared as the strings passed in.
                if (strTipoProduto.Equals("R"))
                {
                    strSQL.Append(" and estacao=@Estacao");
                    parametros["@Estacao"] = strEstacao;
                    strSQL.Append(" and sexo=@Sexo");
                    parametros["@Sexo"] = strSexo;
                    strSQL.Append(" and referencia=@Referencia");
                    parametros["@Referencia"] = strReferencia;
                    strSQL.Append(" and modelo=@Modelo");
                    parametros["@Modelo"] = strModelo;
                    strSQL.Append(" and cor=@Cor");
                    parametros["@Cor"] = strCor;
                    strSQL.Append(" and tamanho=@Tamanho");
                    parametros["@Tamanho"] = strTamanho;
                    strSQL.Append(" and comprimento=@Comprimento");
                    parametros["@Comprimento"] = strComprimento;
                    strSQL.Append(" and fornece=@Fornece");
                    parametros["@Fornece"] = strFornece;
                }
                if (strTipoProduto.Equals("L"))
                {
                    strSQL.Append(" and Lote=@Lote");
                    parametros["@Lote"] = strLote;
                    strSQL.Append(" and DataFabrico=@DataFabrico");
                    parametros["@DataFabrico"] = strPDataFabrico;
                    strSQL.Append(" and DataValidade=@DataValidade");
                    parametros["@DataValidade"] = strPDataValidade;
                }
    
                // The read-only path runs a single query and returns a non-empty barcode from one
                // row that matches the filter, or the empty string if there is none.
                if (blnApenasLeitura)
                {
                    cmdVerifica = new SqlCommand();
                    cmdVerifica.Connection = connRead;
                    cmdVerifica.CommandText = string.Format("select TOP 1 CodigoBarras from MovProduto with (NoLock) where CodigoBarras<>'' {0}", strSQL.ToString());
                    AplicaParametros(cmdVerifica, parametros);
                    drVerifica = cmdVerifica.ExecuteReader();
                    if (drVerifica.Read())
                    {
                        strCodigoBarras = drVerifica["CodigoBarras"].ToString();
                    }
                    drVerifica.Close();
                    drVerifica.Dispose();
                }
                else
                {
                    // The loop makes at most two passes. Pass one looks for an existing code. If
                    // there is none, it generates a code and writes it, and pass two reads the
                    // filter again to pick up the code just written.
                    intPassagens = 0;
                    System.Data.DataTable dtUltCodBarras;
                    SqlDataAdapter daUltCodBarras;
                    while (true)
                    {
                        intPassagens = intPassagens + 1;
                        //Obter o ultimo codigo de barras
                        cmdVerifica = new SqlCommand();
                        cmdVerifica.Connection = connRead;
                        cmdVerifica.CommandText = string.Format("select TOP 1 CodigoBarras from MovProduto with (NoLock) where CodigoBarras<>'' {0}", strSQL.ToString());
                        AplicaParametros(cmdVerifica, parametros);
                        dtUltCodBarras = new System.Data.DataTable();
                        daUltCodBarras = new SqlDataAdapter(cmdVerifica);
                        daUltCodBarras.Fill(dtUltCodBarras);
                        // A row found on either pass ends the loop with that code, which is the
                        // usual exit after a successful update.
                        if (dtUltCodBarras.Rows.Count > 0)
                        {
                            strCodigoBarras = dtUltCodBarras.Rows[0]["CodigoBarras"].ToString();
                            break;
                        }
                        else
                        {
                            // If the second look still finds nothing, the update wrote no
                            // non-empty code to any matching row, and the method gives up with the
                            // empty string.
                            if (intPassagens >= 2 )
                            {
                                dtUltCodBarras.Dispose();
                                daUltCodBarras.Dispose();
                                strCodigoBarras = "";
                                return strCodigoBarras; //sai
                            }

                            cmdVerifica = new SqlCommand();
                            cmdVerifica.Connection = connRead;
                            // The highest generated code (prefix 654321) is taken across all of
                            // MovProduto with no product filter. So new codes come from one
                            // sequence shared by every product.
                            cmdVerifica.CommandText = string.Format("select UltimoCodBarritas=max(CodigoBarras) from MovProduto with (NoLock) where CodigoBarras like '654321%'");
                            // MAX runs on text here, but every generated code has the same prefix
                            // and a zero-padded width of 9, so text order matches numeric order.
                            // For example, 654321000000041 sorts after 654321000000040.
                            SqlDataReader drUltimoCodigo = cmdVerifica.ExecuteReader();
                            object objUltCodBarras;
                            if (drUltimoCodigo.Read())
                            {
                                objUltCodBarras = drUltimoCodigo["UltimoCodBarritas"];                                
                                // When no code with the prefix exists yet, MAX gives DBNull and
                                // strCodigoBarras keeps its empty value from pass one.
                                if(!objUltCodBarras.Equals(System.DBNull.Value))
                                {
                                    strCodigoBarras = drUltimoCodigo["UltimoCodBarritas"].ToString();
                                }
                            }
                            drUltimoCodigo.Close();
                            drUltimoCodigo.Dispose();

                            // The new code is the last nine digits of the current maximum, as read
                            // by MainMod.drint, plus one. For example, a maximum read as 41 gives 42, which is written
                            // after the prefix 654321 as formatted by MainMod.Zerar to width 9.
                            // When the table has no code yet, strCodigoBarras is still empty and
                            // the count starts from that value.
                            int intNovoCodigo = MainMod.drint(strCodigoBarras.Length > 9 ? strCodigoBarras.Substring(strCodigoBarras.Length - 9) : strCodigoBarras) + 1;
                            if (intNovoCodigo.ToString().Length < 15)
                            {
                                strCodigoBarras = string.Format("654321{0}", MainMod.Zerar(intNovoCodigo.ToString(), 9, "0"));
                            }
                            // cmdBase is cleared before being reused, and it is left holding the
                            // filter and @CodigoBarras parameters after this method returns.
                            cmdBase.Parameters.Clear();
                            // Only rows matching the same filter whose barcode is empty or null
                            // receive the new code, so rows that already have a code keep it.
                            cmdBase.CommandText = string.Format("Update MovProduto set CodigoBarras=@CodigoBarras Where (CodigoBarras='' or CodigoBarras is null) {0}", strSQL.ToString());
                            AplicaParametros(cmdBase, parametros);
                            // @CodigoBarras is added after the filter parameters; its name does
                            // not clash with any key in parametros.
                            cmdBase.Parameters.Add("@CodigoBarras", SqlDbType.VarChar).Value = (object)strCodigoBarras ?? "";
                            cmdBase.ExecuteNonQuery();
                        }
                    }
                    // This disposal is reached only through the break taken when a code is found.
                    dtUltCodBarras.Dispose();
                    daUltCodBarras.Dispose();
                }

            }
            return strCodigoBarras;

        }

         /// <summary>
         /// Adds every dictionary entry as a VarChar parameter without a size, sending a null value
         /// as the empty string. Because the dictionary is filled through its indexer, each name
         /// appears at most once.
         /// </summary>
         private static void AplicaParametros(SqlCommand cmd, Dictionary<string, string> parametros)
         {
             foreach (KeyValuePair<string, string> parametro in parametros)
             {
                 cmd.Parameters.Add(parametro.Key, SqlDbType.VarChar).Value = (object)parametro.Value ?? "";
             }
         }

         /// <summary>
         /// Fills both dates from one query. The ref arguments keep the values the caller passed
         /// when the product's lot flag is not "1" or when no row matches the product and lot.
         /// </summary>
         public void DataFabricoValidade_Produto_Lote_str(SqlConnection conn, string strProduto, string strLote, ref string DataValidade, ref string DataFabrico)
         {
             // The lot flag comes from Produtos through ResultaCampo for this product code; any
             // value other than "1" skips the query.
             if (ResultaCampo("Produtos", "Lote", "Codigo", strProduto, "", conn).ToString().Equals("1"))
             {
                 SqlCommand CmdDtValidade;
                 CmdDtValidade = new SqlCommand();
                 CmdDtValidade.Connection = conn;
                 // Ordering by NumRegisto descending takes the most recently registered movement
                 // for that product and lot.
                 CmdDtValidade.CommandText = "Select Top 1 DataFabrico,DataValidade from movproduto with (NoLock) where codigo=@Codigo and Lote=@Lote order By NumRegisto DESC";
                 CmdDtValidade.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto;
                 CmdDtValidade.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
                 SqlDataReader DtrDtValidade = CmdDtValidade.ExecuteReader();
                 if (DtrDtValidade.Read())
                 {
                     DataFabrico = DtrDtValidade["DataFabrico"].ToString();
                     DataValidade = DtrDtValidade["DataValidade"].ToString();

                 }
                 DtrDtValidade.Close();
             }
         }

         /// <summary>
         /// Runs the same lookup but returns only DataFabrico, or the empty string when the product
         /// is not lot-managed or no row matches. Calling this and DataValidade_Produto_Lote_str
         /// one after the other runs the query twice, whereas DataFabricoValidade_Produto_Lote_str
         /// gets both values in one call.
         /// </summary>
         public string DataFabrico_Produto_Lote_str(SqlConnection conn, string strProduto, string strLote)
         {
             string strRetornoDataFabrico = "";
             if (ResultaCampo("Produtos", "Lote", "Codigo", strProduto, "", conn).ToString().Equals("1"))
             {
                 SqlCommand CmdDtValidade;
                 CmdDtValidade = new SqlCommand();
                 CmdDtValidade.Connection = conn;
                 CmdDtValidade.CommandText = "Select Top 1 DataFabrico,DataValidade from movproduto with (NoLock) where codigo=@Codigo and Lote=@Lote order By NumRegisto DESC";
                 CmdDtValidade.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto;
                 CmdDtValidade.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
                 SqlDataReader DtrDtValidade = CmdDtValidade.ExecuteReader();
                 if (DtrDtValidade.Read())
                 {
                     strRetornoDataFabrico = DtrDtValidade["DataFabrico"].ToString();
                 }
                 DtrDtValidade.Close();
             }

             return strRetornoDataFabrico;
         }

         /// <summary>
         /// Same lookup as above, returning only DataValidade, with the empty string for a product
         /// that is not lot-managed or for a lot that has no movement.
         /// </summary>
         public string DataValidade_Produto_Lote_str(SqlConnection conn, string strProduto, string strLote)
         {
             string strRetornoDataValidade = "";
             if (ResultaCampo("Produtos", "Lote", "Codigo", strProduto, "", conn).ToString().Equals("1"))
             {
                 SqlCommand CmdDtValidade;
                 CmdDtValidade = new SqlCommand();
                 CmdDtValidade.Connection = conn;
                 CmdDtValidade.CommandText = "Select Top 1 DataFabrico,DataValidade from movproduto with (NoLock) where codigo=@Codigo and Lote=@Lote order By NumRegisto DESC";
                 CmdDtValidade.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto;
                 CmdDtValidade.Parameters.Add("@Lote", SqlDbType.VarChar, 20).Value = strLote;
                 SqlDataReader DtrDtValidade = CmdDtValidade.ExecuteReader();
                 if (DtrDtValidade.Read())
                 {
                     strRetornoDataValidade = DtrDtValidade["DataValidade"].ToString();

                 }
                 DtrDtValidade.Close();
             }

             return strRetornoDataValidade;
         }
         public bool LancMovProduto_Hash(SqlConnection connRead,SqlConnection conn, SqlCommand cmdBase, string strTipo, string strNumero, string strPData,decimal curTotalDoc, out string strRET_MensagemErro)
         {
             strRET_MensagemErro = "";
             return true;



         }

         /// <summary>
         /// Every key part must be valid Base64, and together the parts must form a consistent RSA
         /// private key. The returned signature is as long as the modulus: a 1024-bit key gives 128
         /// bytes, which is 172 Base64 characters.
         /// </summary>
         public static string Assina_Nova(string sToHash, string Modulus, string Exponent, string P, string Q, string DP, string DQ, string InverseQ, string D)
         {
             string signedHashValue = "";
             try
             {
                 RSACryptoServiceProvider csp = new RSACryptoServiceProvider();

                 RSAParameters RSAKeyInfo;
                 RSAKeyInfo = new RSAParameters();
                 RSAKeyInfo.Modulus = Convert.FromBase64String(Modulus);
                 RSAKeyInfo.Exponent = Convert.FromBase64String(Exponent);
                 RSAKeyInfo.P = Convert.FromBase64String(P);
                 RSAKeyInfo.Q = Convert.FromBase64String(Q);
                 RSAKeyInfo.DP = Convert.FromBase64String(DP);
                 RSAKeyInfo.DQ = Convert.FromBase64String(DQ);
                 RSAKeyInfo.InverseQ = Convert.FromBase64String(InverseQ);
                 RSAKeyInfo.D = Convert.FromBase64String(D);

                 // ImportParameters raises a CryptographicException when the decoded parts do not
                 // make up a usable key.
                 csp.ImportParameters(RSAKeyInfo);
                 // Windows-1252 é a encoding standard da alrero
                 byte[] buffer = System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(sToHash);
                 
                 // SignData computes the SHA-1 hash of the encoded bytes and signs it with PKCS#1
                 // v1.5 padding, so any change to the text or to its encoding produces a different
                 // signature.
                 byte[] rgbHash = csp.SignData(buffer, "SHA1");

                 signedHashValue = Convert.ToBase64String(rgbHash);
             }
             catch (Exception e)
             {
                 // Any failure, from Base64 decoding through signing, leaves the method here, so
                 // an empty signature is never returned because of an error.
                 throw e;
             }
             return signedHashValue;


         }

    }
}
