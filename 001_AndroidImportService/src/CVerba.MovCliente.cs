/*
 * Loads one open product movement line, with its tax entries, and writes customer document headers
 * into MovCliente, all on connections and transactions supplied by the caller.
 * CarregaValoresDaLinha reads a MovProduto line, joined to its VAT table and its tax rows, into a
 * ValoresDaLinha object. MeteNoMovCli works out the AT document number, the ATCUD and the Registo
 * value, and only then inserts one MovCliente row. It then passes the same command object to the
 * cash, tax and transport posting steps. GetATCUD and GetNumDocAT build their identifiers from the
 * document type, the number and the year cut from the date string. Each command joins the caller's
 * transaction when one is given, so commit and rollback stay with the caller.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Data.SQLite;

using System.Net.Http;
using System.Net.Http.Headers;
using HtmlAgilityPack;
using Ionic.Zip;
using static AndroidImportService.FenraTroGest;

namespace AndroidImportService
{
    partial class CVerba
    {




      
        /// <summary>
        /// Returns a ValoresDaLinha for the MovProduto row whose NumRegisto matches. When no row
        /// qualifies, it returns the object as its constructor left it; this happens when the line
        /// is closed, the number is wrong or the line's IvaTabela is missing from TabIva. Header
        /// fields come from the first result row, and the tax list gains one entry per joined tax
        /// row. The query runs on connTrans, inside trans when that is not null, so it sees rows
        /// written earlier in the same transaction.
        /// </summary>
        ValoresDaLinha CarregaValoresDaLinha(SqlConnection connRead, SqlConnection connTrans, SqlTransaction trans, int NumRegisto, int CasaDecGeral, int CasaDecPreco)
        {
            ValoresDaLinha objValores = new ValoresDaLinha();

            SqlCommand cmdGetDados = new SqlCommand();
            StringBuilder strSqlGetDados = new StringBuilder();
            strSqlGetDados.Append("Select MovProduto.NumRegisto as NumReg, MovProduto.Codigo, MovProduto.Tipo, MovProduto.Numero, ");
            strSqlGetDados.AppendLine("MovProduto.Ano, MovProduto.Terceiro,  MovProduto.Utilizador, MovProduto.DataSys, ");
            strSqlGetDados.AppendLine("MovProduto.Identifica, ");
            strSqlGetDados.AppendLine("MovProduto.Preco, MovProduto.PrecoAplicado, MovProduto.QuantNormal, ");
            strSqlGetDados.AppendLine("MovProduto.DescontoPer1, MovProduto.DescontoPer2, MovProduto.DescontoPer3, ");
            strSqlGetDados.AppendLine("MovProduto.ValDesconto1, MovProduto.ValDesconto2, MovProduto.ValDesconto3, ");
            strSqlGetDados.AppendLine("MovProduto.TotalDesconto, MovProduto.ValorIliq, MovProduto.ValorIva, MovProduto.IvaTabela, MovProduto.IvaTaxa,");
            strSqlGetDados.AppendLine("TabIva.Incluido as IvaIncluido, MovProduto.IncidIRS, MovProduto.TaxaIRS, MovProduto.ValorIRS, MovProduto.ObsLinha,");
            // IsNull turns the missing tax code of an untaxed line into an empty string. The loop
            // below uses that empty string to tell a real tax row from the single placeholder row
            // that the outer join produces.
            strSqlGetDados.AppendLine("IsNull(ImpostosMovProduto.CodigoImposto,'') as CodigoImposto, ImpostosMovProduto.ValorUnitario, ImpostosMovProduto.Factor1, ");
            strSqlGetDados.AppendLine("ImpostosMovProduto.Factor2, ImpostosMovProduto.Factor3, ProdutosImpostos.Incid_Iliquido, ProdutosImpostos.Incid_Desconto, ");
            strSqlGetDados.AppendLine("ProdutosImpostos.ValorResulSujeitoIVA, ProdutosImpostos.CalculaPrecoZero, ");
            strSqlGetDados.AppendLine("ImpostosMovProduto.Incidencia, ImpostosMovProduto.Imposto, ImpostosMovProduto.ValorIva as ValorIvaImpostosMovPro, ImpostosMovProduto.TabIva as TabIvaImpostosMovPro ");
            strSqlGetDados.AppendLine("From MovProduto");
            // This is an inner join, so a line whose IvaTabela has no TabIva row yields no rows at
            // all and nothing is loaded for it.
            strSqlGetDados.AppendLine("Inner Join TabIva on TabIva.Codigo = MovProduto.IvaTabela ");
            // There is one result row per ImpostosMovProduto entry that matches the line's Tipo,
            // Identifica and product. A line with no such entries still comes back once, with null
            // tax columns.
            strSqlGetDados.AppendLine("Left Outer Join ImpostosMovProduto on ImpostosMovProduto.Tipo = MovProduto.Tipo and ImpostosMovProduto.Identifica = MovProduto.Identifica and ImpostosMovProduto.Produto = MovProduto.Codigo ");
            // ProdutosImpostos is matched on product and tax code to supply the tax's calculation
            // flags; when nothing matches, those flag columns are null.
            strSqlGetDados.AppendLine("Left Outer Join ProdutosImpostos on ProdutosImpostos.Produto = MovProduto.Codigo and ProdutosImpostos.Codigo = ImpostosMovProduto.CodigoImposto ");
            // A null Fechado also fails this test under SQL comparison rules, so only lines whose
            // Fechado is non-null and not 'S' are loaded.
            strSqlGetDados.AppendLine("Where MovProduto.Fechado <> 'S'");
            strSqlGetDados.AppendLine("and MovProduto.NumRegisto=@NumRegisto ");
            strSqlGetDados.AppendLine("Order by NumReg ");

            cmdGetDados.CommandText = strSqlGetDados.ToString();
            cmdGetDados.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = NumRegisto;

            cmdGetDados.Connection = connTrans;
            // A null trans leaves the command outside any transaction. SqlClient rejects such a
            // command if connTrans has a pending local transaction, so callers must pass the
            // transaction they opened on it.
            if (trans != null)
            {
                cmdGetDados.Transaction = trans;
            }

            SqlDataReader drDadosMovPro = cmdGetDados.ExecuteReader();
            // The first row fills the line values, and every row adds its tax entry to
            // ImpostosMovProduto for the line.
            if (drDadosMovPro.Read())
            {
                // Text columns use ToString, which turns a database null into an empty string.
                // Numbers and dates go through the MainMod helpers instead of casts.
                objValores.NumRegisto = MainMod.drint(drDadosMovPro["NumReg"]);
                objValores.Codigo = drDadosMovPro["Codigo"].ToString();
                objValores.Tipo = drDadosMovPro["Tipo"].ToString();
                objValores.Numero = drDadosMovPro["Numero"].ToString();
                objValores.Ano = drDadosMovPro["Ano"].ToString();
                objValores.Terceiro = drDadosMovPro["Terceiro"].ToString();
                objValores.Utilizador = drDadosMovPro["Utilizador"].ToString();
                objValores.dataSys = MainMod.drDateTime(drDadosMovPro["DataSys"]);
                objValores.Identifica = drDadosMovPro["Identifica"].ToString();

                objValores.Preco = MainMod.drdecimal(drDadosMovPro["Preco"]);
                objValores.PrecoAplicado = MainMod.drdecimal(drDadosMovPro["PrecoAplicado"]);
                objValores.QuantNormal = MainMod.drdecimal(drDadosMovPro["QuantNormal"]);
                objValores.DescontoPer1 = MainMod.drdecimal(drDadosMovPro["DescontoPer1"]);
                objValores.DescontoPer2 = MainMod.drdecimal(drDadosMovPro["DescontoPer2"]);
                objValores.DescontoPer3 = MainMod.drdecimal(drDadosMovPro["DescontoPer3"]);
                objValores.ValDesconto1 = MainMod.drdecimal(drDadosMovPro["ValDesconto1"]);
                objValores.ValDesconto2 = MainMod.drdecimal(drDadosMovPro["ValDesconto2"]);
                objValores.ValDesconto3 = MainMod.drdecimal(drDadosMovPro["ValDesconto3"]);
                objValores.TotalDesconto = MainMod.drdecimal(drDadosMovPro["TotalDesconto"]);
                objValores.ValorIliq = MainMod.drdecimal(drDadosMovPro["ValorIliq"]);
                objValores.IvaValor = MainMod.drdecimal(drDadosMovPro["ValorIva"]);
                objValores.IvaTabela = drDadosMovPro["IvaTabela"].ToString();
                objValores.IvaTaxa = MainMod.drdecimal(drDadosMovPro["IvaTaxa"]);
                objValores.IvaIncluido = MainMod.drint(drDadosMovPro["IvaIncluido"]);
                objValores.IrsIncide = MainMod.drdecimal(drDadosMovPro["IncidIrs"]);
                objValores.IrsTaxa = MainMod.drdecimal(drDadosMovPro["TaxaIRS"]);
                objValores.IrsValor = MainMod.drdecimal(drDadosMovPro["ValorIRS"]);
                objValores.ObsLinha = drDadosMovPro["ObsLinha"].ToString();




                // The loop is do/while because the first row, already read above, must also be
                // checked for a tax entry before the reader advances.
                do
                {
                // An empty code marks the outer-join placeholder row of a line without taxes, and
                // that row adds nothing. Each row with a non-empty code adds its own entry, so
                // duplicate rows in ImpostosMovProduto produce duplicate entries.
                if (drDadosMovPro["CodigoImposto"].ToString().Length > 0)
                {
                    ProdutosImpostos objProdutosImposto = new ProdutosImpostos();
                    objProdutosImposto.Codigo = drDadosMovPro["CodigoImposto"].ToString();
                    objProdutosImposto.ValorUnitario = MainMod.drdecimal(drDadosMovPro["ValorUnitario"]);
                    objProdutosImposto.Factor1 = MainMod.drdecimal(drDadosMovPro["Factor1"]);
                    objProdutosImposto.Factor2 = MainMod.drdecimal(drDadosMovPro["Factor2"]);
                    objProdutosImposto.Factor3 = MainMod.drdecimal(drDadosMovPro["Factor3"]);
                    objProdutosImposto.Incidencia = MainMod.drdecimal(drDadosMovPro["Incidencia"]);
                    objProdutosImposto.ValorImposto = MainMod.drdecimal(drDadosMovPro["Imposto"]);
                    objProdutosImposto.TabIva = drDadosMovPro["TabIvaImpostosMovPro"].ToString();
                    objProdutosImposto.ValorIva = MainMod.drdecimal(drDadosMovPro["ValorIvaImpostosMovPro"]);
                    // The four flag values come from ProdutosImpostos and are read as integers,
                    // while the amounts, factors and VAT table come from ImpostosMovProduto.
                    objProdutosImposto.ValorResulSujeitoIva = MainMod.drint(drDadosMovPro["ValorResulSujeitoIVA"]);
                    objProdutosImposto.Incid_Iliqido = MainMod.drint(drDadosMovPro["Incid_Iliquido"]);
                    objProdutosImposto.Incid_Desconto = MainMod.drint(drDadosMovPro["Incid_Desconto"]);
                    objProdutosImposto.CalculaPrecoZero = MainMod.drint(drDadosMovPro["CalculaPrecoZero"]);
                    objValores.ImpostosMovProduto.Add(objProdutosImposto);
                }
                } while (drDadosMovPro.Read());
            }

            // The reader is closed before returning because a connection without multiple active
            // result sets allows only one open reader, and the caller's next command on connTrans
            // would fail otherwise.
            drDadosMovPro.Close();
            drDadosMovPro.Dispose();
            cmdGetDados.Dispose();


            return objValores;

        }














        // MOVCLIENTE
        public void MeteNoMovCli(SqlConnection conn, SqlTransaction trans, string Codigo, string Descricao, string Morada, string Local,
        string CodPostal, string Deferencia, string Contribuinte, string Data, string Tipo, string Numero,
        string Ano, string Vendedor, int CondPag, string DataVenc, decimal DescFinPer, decimal DescFinVal, decimal Valor, decimal Iva,
        decimal TotalDoc, decimal SaldoDoc, decimal Entregou, string Afecta, string Modulo, string PagaComo, decimal Valor1, decimal Valor2,
        decimal Valor3, decimal Valor4, decimal Valor5, decimal Valor6, decimal Desconto1, decimal Desconto2, decimal Desconto3, decimal Desconto4,
        decimal Desconto5, decimal Desconto6, decimal ValIva1, decimal ValIva2, decimal ValIva3, decimal ValIva4, decimal ValIva5, decimal ValIva6,
        decimal TaxIva1, decimal TaxIva2, decimal TaxIva3, decimal TaxIva4, decimal TaxIva5, decimal TaxIva6, string Tabiva1, string Tabiva2, string Tabiva3,
        string Tabiva4, string Tabiva5, string Tabiva6, string ObservaExt, string Observa, string Cambio, decimal ValCambio,
        string Utilizador, string DataSys, decimal Desconto, string Carga, string Descarga, decimal Portes, string DataVencComb, string ObsVencComb,
        string Matricula, decimal IncidIRS, decimal ValorIRS, string Caixa, decimal IvaIntra1, decimal IvaIntra2, decimal IvaIntra3, decimal IvaIntra4,
        decimal IvaIntra5, decimal IvaIntra6, string CodigoMorada, string Expedicao, string Pais, decimal DescontoPP, decimal DescontoFinanceiroPerc,
        decimal DescontoFinanceiro, string Hash, int HashControl, string NotaCertificacao, string VersaoApp, string Hash_Elsif, decimal ValorVencComb,
        string TabIva1MotivoIse, string TabIva2MotivoIse, string TabIva3MotivoIse, string TabIva4MotivoIse, string TabIva5MotivoIse, string TabIva6MotivoIse,
        int SujeitoPassivo, string TipoRetencao, string MotivoRetencao, string CAE, string SAFT_IvaIseRegiao, string AfectaCaixa, bool transpSemDataFim, bool DocTransporte,
        string TipoMovClassifica, string QRCode_AnoIniValidaSeries, string Contrib_Empresa)
        {
            // Inserts one MovCliente header, then posts the cash movement, the document's taxes
            // and its transport data through the same command. Every string argument must be
            // non-null, because a null parameter Value is not sent as DBNull and SQL Server then
            // reports the parameter as not supplied.
            SqlCommand cmdInsert = new SqlCommand();
            cmdInsert.Connection = conn;
            if (trans != null)
            {
                cmdInsert.Transaction = trans;
            }


            // Columns and VALUES are matched by position, so adding or moving a column means
            // editing both lists at the same place. Several columns get literals in VALUES rather
            // than parameters.
            StringBuilder strSqlInsert = new StringBuilder();
            strSqlInsert.Append("INSERT INTO MovCliente ");
            strSqlInsert.Append("(Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano,");
            strSqlInsert.Append("Vendedor, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, Afecta, ");
            strSqlInsert.Append("Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ");
            strSqlInsert.Append("ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, Tabiva1, Tabiva2, Tabiva3, Tabiva4, Tabiva5, Tabiva6, ");
            strSqlInsert.Append("ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Desconto, Carga, Descarga, Portes, ");
            strSqlInsert.Append("DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, ");
            strSqlInsert.Append("IvaIntra4, IvaIntra5, IvaIntra6, CodigoMorada, Expedicao, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro,");
            strSqlInsert.Append("Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, ValorVencComb, NumeroRecuperado, SerieRecuperado, CustomerID, ");
            strSqlInsert.Append("TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, SujeitoPassivo, Atribuicoes,AT_Enviou, AT_RetError, AT_RetMsg, ");
            strSqlInsert.Append("FormCaption, TipoRetencao, MotivoRetencao, ATDocCodeID, Cae, ModeloFact, ModeloFactDocID, SAFT_IvaIseRegiao, IvaCaixa_DataVenc, CtrlTFS, ");
            strSqlInsert.Append("Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, ReferenciaMB, DataPrint, TotalDocPrint, SAFT_MovementComments, TipoMovClassifica, ");
            strSqlInsert.Append("Juro, DataJuro, ImpSelo, NumDocAT, QRCode, ATCUD, Registo ");
            strSqlInsert.Append(") VALUES (");
            strSqlInsert.Append("@Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano,");
            strSqlInsert.Append("@Vendedor, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @Afecta, ");
            strSqlInsert.Append("@Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, ");
            strSqlInsert.Append("@ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, @Tabiva5, @Tabiva6, ");
            strSqlInsert.Append("@ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Desconto, @Carga, @Descarga, @Portes, ");
            strSqlInsert.Append("@DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, ");
            strSqlInsert.Append("@IvaIntra4, @IvaIntra5, @IvaIntra6, @CodigoMorada, @Expedicao, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, ");
            strSqlInsert.Append("@Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @ValorVencComb, @NumeroRecuperado, @SerieRecuperado, @CustomerID,");
            // From here on, literals fill columns for which the method takes no argument: '' for
            // Atribuicoes, 0 for AT_Enviou and AT_RetError, and '' for AT_RetMsg.
            strSqlInsert.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, @SujeitoPassivo,'',0,0, '', ");
            // '' goes to ATDocCodeID, ModeloFact, ModeloFactDocID and IvaCaixa_DataVenc, and 0
            // goes to CtrlTFS.
            strSqlInsert.Append("@FormCaption, @TipoRetencao, @MotivoRetencao,'', @CAE, '', '', @SAFT_IvaIseRegiao, '',0, ");
            // Estado starts as 'N'. @DataSys and @Utilizador are reused as Estado_DataSys and
            // Estado_Utilizador, so the status stamp equals the creation stamp. Estado_Motivo,
            // ReferenciaMB, DataPrint and SAFT_MovementComments get '', and TotalDocPrint gets 0.
            strSqlInsert.Append("'N', @DataSys, @Utilizador, '', '', '', 0, '' , @TipoMovClassifica, ");
            strSqlInsert.Append("@Juro, @DataJuro, @ImpSelo, @NumDocAT, @QRCode, @ATCUD, @Registo ");
            strSqlInsert.Append(")");
            cmdInsert.CommandText = strSqlInsert.ToString();



            // Each VarChar size caps the value that SqlClient sends, so a longer string is cut
            // rather than rejected; for example, a 60-character Descricao is stored as its first
            // 50 characters.
            cmdInsert.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Codigo;
            cmdInsert.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = Descricao;
            cmdInsert.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = Morada;
            cmdInsert.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = Local;
            cmdInsert.Parameters.Add("@CodPostal", SqlDbType.VarChar, 10).Value = CodPostal;
            cmdInsert.Parameters.Add("@Deferencia", SqlDbType.VarChar, 20).Value = Deferencia;
            cmdInsert.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 15).Value = Contribuinte;
            // Data travels as text and is not parsed here. GetATCUD and GetNumDocAT take its first
            // four characters as the year, so it must begin with a four-digit year.
            cmdInsert.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
            cmdInsert.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
            cmdInsert.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
            cmdInsert.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
            cmdInsert.Parameters.Add("@Vendedor", SqlDbType.VarChar, 2).Value = Vendedor;
            cmdInsert.Parameters.Add("@CondPag", SqlDbType.SmallInt).Value = CondPag;
            cmdInsert.Parameters.Add("@DataVenc", SqlDbType.VarChar, 10).Value = DataVenc;
            // Decimal amounts are sent as Money, a SQL Server type that holds four decimal places.
            cmdInsert.Parameters.Add("@DescFinPer", SqlDbType.Money).Value = DescFinPer;
            cmdInsert.Parameters.Add("@DescFinVal", SqlDbType.Money).Value = DescFinVal;
            cmdInsert.Parameters.Add("@Valor", SqlDbType.Money).Value = Valor;
            cmdInsert.Parameters.Add("@Iva", SqlDbType.Money).Value = Iva;
            cmdInsert.Parameters.Add("@TotalDoc", SqlDbType.Money).Value = TotalDoc;
            cmdInsert.Parameters.Add("@SaldoDoc", SqlDbType.Money).Value = SaldoDoc;
            cmdInsert.Parameters.Add("@Entregou", SqlDbType.Money).Value = Entregou;
            cmdInsert.Parameters.Add("@Afecta", SqlDbType.VarChar, 2).Value = Afecta;
            cmdInsert.Parameters.Add("@Modulo", SqlDbType.VarChar, 2).Value = Modulo;
            cmdInsert.Parameters.Add("@PagaComo", SqlDbType.VarChar, 1).Value = PagaComo;
            cmdInsert.Parameters.Add("@Valor1", SqlDbType.Money).Value = Valor1;
            cmdInsert.Parameters.Add("@Valor2", SqlDbType.Money).Value = Valor2;
            cmdInsert.Parameters.Add("@Valor3", SqlDbType.Money).Value = Valor3;
            cmdInsert.Parameters.Add("@Valor4", SqlDbType.Money).Value = Valor4;
            cmdInsert.Parameters.Add("@Valor5", SqlDbType.Money).Value = Valor5;
            cmdInsert.Parameters.Add("@Valor6", SqlDbType.Money).Value = Valor6;
            cmdInsert.Parameters.Add("@Desconto1", SqlDbType.Money).Value = Desconto1;
            cmdInsert.Parameters.Add("@Desconto2", SqlDbType.Money).Value = Desconto2;
            cmdInsert.Parameters.Add("@Desconto3", SqlDbType.Money).Value = Desconto3;
            cmdInsert.Parameters.Add("@Desconto4", SqlDbType.Money).Value = Desconto4;
            cmdInsert.Parameters.Add("@Desconto5", SqlDbType.Money).Value = Desconto5;
            cmdInsert.Parameters.Add("@Desconto6", SqlDbType.Money).Value = Desconto6;
            cmdInsert.Parameters.Add("@ValIva1", SqlDbType.Money).Value = ValIva1;
            cmdInsert.Parameters.Add("@ValIva2", SqlDbType.Money).Value = ValIva2;
            cmdInsert.Parameters.Add("@ValIva3", SqlDbType.Money).Value = ValIva3;
            cmdInsert.Parameters.Add("@ValIva4", SqlDbType.Money).Value = ValIva4;
            cmdInsert.Parameters.Add("@ValIva5", SqlDbType.Money).Value = ValIva5;
            cmdInsert.Parameters.Add("@ValIva6", SqlDbType.Money).Value = ValIva6;
            cmdInsert.Parameters.Add("@TaxIva1", SqlDbType.Money).Value = TaxIva1;
            cmdInsert.Parameters.Add("@TaxIva2", SqlDbType.Money).Value = TaxIva2;
            cmdInsert.Parameters.Add("@TaxIva3", SqlDbType.Money).Value = TaxIva3;
            cmdInsert.Parameters.Add("@TaxIva4", SqlDbType.Money).Value = TaxIva4;
            cmdInsert.Parameters.Add("@TaxIva5", SqlDbType.Money).Value = TaxIva5;
            cmdInsert.Parameters.Add("@TaxIva6", SqlDbType.Money).Value = TaxIva6;
            cmdInsert.Parameters.Add("@Tabiva1", SqlDbType.VarChar, 2).Value = Tabiva1;
            cmdInsert.Parameters.Add("@Tabiva2", SqlDbType.VarChar, 2).Value = Tabiva2;
            cmdInsert.Parameters.Add("@Tabiva3", SqlDbType.VarChar, 2).Value = Tabiva3;
            cmdInsert.Parameters.Add("@Tabiva4", SqlDbType.VarChar, 2).Value = Tabiva4;
            cmdInsert.Parameters.Add("@Tabiva5", SqlDbType.VarChar, 2).Value = Tabiva5;
            cmdInsert.Parameters.Add("@Tabiva6", SqlDbType.VarChar, 2).Value = Tabiva6;
            cmdInsert.Parameters.Add("@ObservaExt", SqlDbType.VarChar, 30).Value = ObservaExt;
            cmdInsert.Parameters.Add("@Observa", SqlDbType.Text).Value = Observa;
            cmdInsert.Parameters.Add("@Cambio", SqlDbType.VarChar, 1).Value = Cambio;
            cmdInsert.Parameters.Add("@ValCambio", SqlDbType.Money).Value = ValCambio;
            cmdInsert.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
            // DataSys arrives as a string and is converted with MainMod.drDateTime. The same
            // conversion is repeated below for the cash, tax and transport-independent postings,
            // so all of them carry one timestamp.
            cmdInsert.Parameters.Add("@DataSys", SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
            cmdInsert.Parameters.Add("@Desconto", SqlDbType.Money).Value = Desconto;
            cmdInsert.Parameters.Add("@Carga", SqlDbType.VarChar, 60).Value = Carga;
            cmdInsert.Parameters.Add("@Descarga", SqlDbType.VarChar, 60).Value = Descarga;
            cmdInsert.Parameters.Add("@Portes", SqlDbType.Money).Value = Portes;
            cmdInsert.Parameters.Add("@DataVencComb", SqlDbType.VarChar, 10).Value = DataVencComb;
            cmdInsert.Parameters.Add("@ObsVencComb", SqlDbType.Text).Value = ObsVencComb;
            cmdInsert.Parameters.Add("@Matricula", SqlDbType.VarChar, 30).Value = Matricula;
            cmdInsert.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = IncidIRS;
            cmdInsert.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = ValorIRS;
            cmdInsert.Parameters.Add("@Caixa", SqlDbType.VarChar, 2).Value = Caixa;
            cmdInsert.Parameters.Add("@IvaIntra1", SqlDbType.Money).Value = IvaIntra1;
            cmdInsert.Parameters.Add("@IvaIntra2", SqlDbType.Money).Value = IvaIntra2;
            cmdInsert.Parameters.Add("@IvaIntra3", SqlDbType.Money).Value = IvaIntra3;
            cmdInsert.Parameters.Add("@IvaIntra4", SqlDbType.Money).Value = IvaIntra4;
            cmdInsert.Parameters.Add("@IvaIntra5", SqlDbType.Money).Value = IvaIntra5;
            cmdInsert.Parameters.Add("@IvaIntra6", SqlDbType.Money).Value = IvaIntra6;
            cmdInsert.Parameters.Add("@CodigoMorada", SqlDbType.VarChar, 3).Value = CodigoMorada;
            cmdInsert.Parameters.Add("@Expedicao", SqlDbType.VarChar, 3).Value = Expedicao;
            cmdInsert.Parameters.Add("@Pais", SqlDbType.VarChar, 5).Value = Pais;
            cmdInsert.Parameters.Add("@DescontoPP", SqlDbType.Money).Value = DescontoPP;
            cmdInsert.Parameters.Add("@DescontoFinanceiroPerc", SqlDbType.Money).Value = DescontoFinanceiroPerc;
            cmdInsert.Parameters.Add("@DescontoFinanceiro", SqlDbType.Money).Value = DescontoFinanceiro;
            cmdInsert.Parameters.Add("@Hash", SqlDbType.Text).Value = Hash;
            cmdInsert.Parameters.Add("@HashControl", SqlDbType.SmallInt).Value = HashControl;
            cmdInsert.Parameters.Add("@NotaCertificacao", SqlDbType.VarChar, 100).Value = NotaCertificacao;
            cmdInsert.Parameters.Add("@VersaoApp", SqlDbType.VarChar, 50).Value = VersaoApp;
            cmdInsert.Parameters.Add("@Hash_Elsif", SqlDbType.Text).Value = Hash_Elsif;
            cmdInsert.Parameters.Add("@ValorVencComb", SqlDbType.Money).Value = ValorVencComb;
            // The recovered number, recovered series and CustomerID are always sent blank by this
            // method.
            cmdInsert.Parameters.Add("@NumeroRecuperado", SqlDbType.VarChar, 10).Value = "";
            cmdInsert.Parameters.Add("@SerieRecuperado", SqlDbType.VarChar, 3).Value = "";
            cmdInsert.Parameters.Add("@CustomerID", SqlDbType.VarChar, 10).Value = "";
            cmdInsert.Parameters.Add("@TabIva1MotivoIse", SqlDbType.VarChar, 60).Value = TabIva1MotivoIse;
            cmdInsert.Parameters.Add("@TabIva2MotivoIse", SqlDbType.VarChar, 60).Value = TabIva2MotivoIse;
            cmdInsert.Parameters.Add("@TabIva3MotivoIse", SqlDbType.VarChar, 60).Value = TabIva3MotivoIse;
            cmdInsert.Parameters.Add("@TabIva4MotivoIse", SqlDbType.VarChar, 60).Value = TabIva4MotivoIse;
            cmdInsert.Parameters.Add("@TabIva5MotivoIse", SqlDbType.VarChar, 60).Value = TabIva5MotivoIse;
            cmdInsert.Parameters.Add("@TabIva6MotivoIse", SqlDbType.VarChar, 60).Value = TabIva6MotivoIse;
            cmdInsert.Parameters.Add("@SujeitoPassivo", SqlDbType.SmallInt).Value = SujeitoPassivo;
            // FormCaption records a fixed origin string instead of the caption of a form.
            cmdInsert.Parameters.Add("@FormCaption", SqlDbType.Text).Value = "AndroidImportService";
            cmdInsert.Parameters.Add("@TipoRetencao", SqlDbType.VarChar, 3).Value = TipoRetencao;
            cmdInsert.Parameters.Add("@MotivoRetencao", SqlDbType.VarChar, 60).Value = MotivoRetencao;
            cmdInsert.Parameters.Add("@CAE", SqlDbType.VarChar, 5).Value = CAE;
            cmdInsert.Parameters.Add("@SAFT_IvaIseRegiao", SqlDbType.VarChar, 5).Value = SAFT_IvaIseRegiao;
            // Interest, interest date and stamp duty are fixed at zero or blank, whatever the
            // document.
            cmdInsert.Parameters.Add("@Juro", SqlDbType.Money).Value = 0;
            cmdInsert.Parameters.Add("@DataJuro", SqlDbType.VarChar, 10).Value = "";
            cmdInsert.Parameters.Add("@ImpSelo", SqlDbType.Money).Value = 0;
            // parametros verba
            cmdInsert.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = GetNumDocAT(TipoMovClassifica, Tipo, Numero, Data, QRCode_AnoIniValidaSeries);
            // QRCode is stored empty at insert time.
            cmdInsert.Parameters.Add("@QRCode", SqlDbType.Text).Value = "";
            cmdInsert.Parameters.Add("@TipoMovClassifica", SqlDbType.VarChar, 3).Value = TipoMovClassifica;
            // The ATCUD is looked up with its own reader on conn and trans while the parameters
            // are built, before ExecuteNonQuery. GetATCUD closes that reader itself, so conn is
            // free when the insert runs.
            cmdInsert.Parameters.Add("@ATCUD", SqlDbType.Text).Value = GetATCUD(conn, trans, Tipo, Numero, Data);
            // Registo is computed by HashRegisto_Gera from Tipo, Numero, Ano, VersaoApp and
            // Contrib_Empresa. Here Ano is the argument passed in, not the year that the two
            // helpers cut from Data.
            cmdInsert.Parameters.Add("@Registo", SqlDbType.Text).Value = HashRegisto_Gera(Tipo, Numero, Ano, VersaoApp, Contrib_Empresa);
            try
            {
                // The follow-up steps run only after the insert succeeds, and each receives
                // cmdInsert, which carries conn and trans. The rethrow leaves rollback to whoever
                // owns trans. A failure in a later step therefore leaves the header row in place
                // unless that transaction is rolled back.
                cmdInsert.ExecuteNonQuery();

                // Lancar no Movimento Caixa
                LancaMovCaixa(cmdInsert, AfectaCaixa, MainMod.drDateTime(DataSys), Tipo, Numero, Ano, PagaComo, TotalDoc, Cambio, ValCambio, Utilizador, Descricao);

                // Insere os dados dos impostos do movimento
                CalculaImpostosMovTerceiro(cmdInsert, "C", Codigo, Tipo, Numero, Ano, MainMod.drDateTime(DataSys), Utilizador);

                //guiaTransporte
                LancDadosTransporte(cmdInsert, DataSys, Tipo, Numero, Ano, Modulo, Utilizador, Morada, Local, CodPostal, Pais, Codigo, transpSemDataFim, DocTransporte);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Builds the ATCUD from the series validation code for the document type and year, a
        /// hyphen and the document number; for example, CodigoValidaAT "ABCD1234" with Numero "57"
        /// gives "ABCD1234-57". Returns an empty string when no TabTipoMovSeriesAT row exists for
        /// that type and year, or when its code is empty.
        /// </summary>
        public static string GetATCUD(SqlConnection conn, SqlTransaction trans, string Tipo, string Numero, string Data)
        {
            string result = "";
            // The year is the first four characters of Data. A Data shorter than four characters
            // throws ArgumentOutOfRangeException, and a null Data throws NullReferenceException.
            string Ano = Data.Substring(0, 4);

            SqlCommand cmdTMS = new SqlCommand();
            cmdTMS.Connection = conn;
            cmdTMS.Transaction = trans;
            // With NoLock the lookup takes no shared locks, so it may read series data that
            // another transaction has not yet committed.
            cmdTMS.CommandText = "Select CodigoValidaAT from TabTipoMovSeriesAT With (NoLock) Where Tipo=@Tipo and Ano=@Ano";
            cmdTMS.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmdTMS.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;

            SqlDataReader drDadosTMS = cmdTMS.ExecuteReader();
            // Only the first row is read. If several rows share the same type and year, which one
            // is used depends on the order in which the server returns them.
            if (drDadosTMS.Read())
            {
                if (drDadosTMS["CodigoValidaAT"].ToString().Length > 0)
                {
                    result = string.Format("{0}-{1}", drDadosTMS["CodigoValidaAT"].ToString(), Numero);
                }
            }

            // The reader is closed here so that the MovCliente insert, which follows on the same
            // conn, can execute.
            drDadosTMS.Close();
            drDadosTMS.Dispose();
            cmdTMS.Dispose();

            return result;
        }

        /// <summary>
        /// Builds the document number reported to AT. Years before 2022 use "Tipo Ano/Numero". From
        /// 2022 on, a usable TipoMovClassifica is written first, followed by Tipo and the year with
        /// no space between them.
        /// </summary>
        public static string GetNumDocAT(string TipoMovClassifica, string Tipo, string Numero, string Data, string QRCOde_AnoIniValidaSeries)
        {
            // Like GetATCUD, this takes the year from the first four characters of Data, with the
            // same exceptions for short or null input.
            string Ano = Data.Substring(0, 4);
            string numdocAT = "";
            // CompareTo compares the text using the current culture, which for four-digit years
            // orders like numbers. For example, Data "2021-03-02" with Tipo "X1" and Numero "15"
            // gives "X1 2021/15".
            if (Ano.CompareTo("2022") < 0) { numdocAT = string.Format("{0} {1}/{2}", Tipo, Ano, Numero); }
            else
            {
                // An empty TipoMovClassifica and "@@@" both mean no classification and fall back
                // to the older form. For example, "K" with Tipo "X1", year 2023 and Numero "15"
                // gives "K X12023/15". A null TipoMovClassifica throws here, but only for years
                // from 2022 on.
                if (!TipoMovClassifica.Equals("") && !TipoMovClassifica.Equals("@@@")) { numdocAT = string.Format("{0} {1}{2}/{3}", TipoMovClassifica, Tipo, Ano, Numero); }
                else { numdocAT = string.Format("{0} {1}/{2}", Tipo, Ano, Numero); }
            }
            return numdocAT;
        }


        





    }
}
