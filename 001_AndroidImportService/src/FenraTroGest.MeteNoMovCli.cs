/*
 * Records one customer document in MovCliente and then runs the bookkeeping that follows it. The
 * full MeteNoMovCli overload first normalises some inputs: it zeroes the balance and amount
 * delivered for certain flags and replaces the withholding fields and collector with the
 * customer's stored values. It then checks the document numbering, runs a parameterised INSERT and
 * writes a registration hash onto the new row with a follow-up UPDATE. Optionally it posts a cash
 * movement and transport data, and it always recalculates taxes. Every statement shares the
 * caller's connection and optional transaction, so undoing partial work after a failure is left to
 * the caller. The shorter overload forwards everything and turns both optional steps on.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Security.Cryptography;


namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        #region "PUBLIC"

        /// <summary>
        /// Convenience overload with the full parameter list except the last three. It behaves
        /// exactly like the main overload with the cash movement and transport data enabled and no
        /// TAjudaMovCli, so the print total, print date and attributions columns get zero or empty
        /// values.
        /// </summary>
        public void MeteNoMovCli(SqlConnection conn, SqlTransaction trans,
                                          string Codigo,
                                          string Descricao,
                                          string Morada,
                                          string Local,
                                          string CodPostal,
                                          string Deferencia,
                                          string Contribuinte,
                                          string Data,
                                          string Tipo,
                                          string Numero,
                                          string Ano,
                                          string Vendedor,
                                          int CondPag,
                                          string DataVenc,
                                          decimal DescFinPer,
                                          decimal DescFinVal,
                                          decimal Valor,
                                          decimal Iva,
                                          decimal TotalDoc,
                                          decimal SaldoDoc,
                                          decimal Entregou,
                                          string Afecta,
                                          string Modulo,
                                          string PagaComo,
                                          decimal Valor1,
                                          decimal Valor2,
                                          decimal Valor3,
                                          decimal Valor4,
                                          decimal Valor5,
                                          decimal Valor6,
                                          decimal Desconto1,
                                          decimal Desconto2,
                                          decimal Desconto3,
                                          decimal Desconto4,
                                          decimal Desconto5,
                                          decimal Desconto6,
                                          decimal ValIva1,
                                          decimal ValIva2,
                                          decimal ValIva3,
                                          decimal ValIva4,
                                          decimal ValIva5,
                                          decimal ValIva6,
                                          decimal TaxIva1,
                                          decimal TaxIva2,
                                          decimal TaxIva3,
                                          decimal TaxIva4,
                                          decimal TaxIva5,
                                          decimal TaxIva6,
                                          string Tabiva1,
                                          string Tabiva2,
                                          string Tabiva3,
                                          string Tabiva4,
                                          string Tabiva5,
                                          string Tabiva6,
                                          string ObservaExt,
                                          string Observa,
                                          string Cambio,
                                          decimal ValCambio,
                                          string Utilizador,
                                          string DataSys,
                                          decimal Desconto,
                                          string Carga,
                                          string Descarga,
                                          decimal Portes,
                                          string DataVencComb,
                                          string ObsVencComb,
                                          string Matricula,
                                          decimal IncidIRS,
                                          decimal ValorIRS,
                                          string Caixa,
                                          decimal IvaIntra1,
                                          decimal IvaIntra2,
                                          decimal IvaIntra3,
                                          decimal IvaIntra4,
                                          decimal IvaIntra5,
                                          decimal IvaIntra6,
                                          string CodigoMorada,
                                          string Expedicao,
                                          string Pais,
                                          decimal DescontoPP,
                                          decimal DescontoFinanceiroPerc,
                                          decimal DescontoFinanceiro,
                                          string Hash,
                                          int HashControl,
                                          string NotaCertificacao,
                                          string VersaoApp,
                                          string Hash_Elsif,
                                          decimal ValorVencComb,
                                          string TabIva1MotivoIse,
                                          string TabIva2MotivoIse,
                                          string TabIva3MotivoIse,
                                          string TabIva4MotivoIse,
                                          string TabIva5MotivoIse,
                                          string TabIva6MotivoIse,
                                          int SujeitoPassivo,
                                          string TipoRetencao,
                                          string MotivoRetencao,
                                          string CAE,
                                          string SAFT_IvaIseRegiao,
                                          string AfectaCaixa,
                                          bool transpSemDataFim,
                                          bool DocTransporte,
                                          string Armazem,
                                          string TipoMovClassifica,
                                          string QRCode_AnoIniValidaSeries
                                     )
        {
            // The trailing true, true, null select insertmovcaixa, insertdadostransporte and
            // tajuda. A caller needing to skip the cash or transport step, or to supply print
            // data, must call the main overload directly.
            this.MeteNoMovCli(conn, trans,
                                          Codigo,
                                          Descricao,
                                          Morada,
                                          Local,
                                          CodPostal,
                                          Deferencia,
                                          Contribuinte,
                                          Data,
                                          Tipo,
                                          Numero,
                                          Ano,
                                          Vendedor,
                                          CondPag,
                                          DataVenc,
                                          DescFinPer,
                                          DescFinVal,
                                          Valor,
                                          Iva,
                                          TotalDoc,
                                          SaldoDoc,
                                          Entregou,
                                          Afecta,
                                          Modulo,
                                          PagaComo,
                                          Valor1,
                                          Valor2,
                                          Valor3,
                                          Valor4,
                                          Valor5,
                                          Valor6,
                                          Desconto1,
                                          Desconto2,
                                          Desconto3,
                                          Desconto4,
                                          Desconto5,
                                          Desconto6,
                                          ValIva1,
                                          ValIva2,
                                          ValIva3,
                                          ValIva4,
                                          ValIva5,
                                          ValIva6,
                                          TaxIva1,
                                          TaxIva2,
                                          TaxIva3,
                                          TaxIva4,
                                          TaxIva5,
                                          TaxIva6,
                                          Tabiva1,
                                          Tabiva2,
                                          Tabiva3,
                                          Tabiva4,
                                          Tabiva5,
                                          Tabiva6,
                                          ObservaExt,
                                          Observa,
                                          Cambio,
                                          ValCambio,
                                          Utilizador,
                                          DataSys,
                                          Desconto,
                                          Carga,
                                          Descarga,
                                          Portes,
                                          DataVencComb,
                                          ObsVencComb,
                                          Matricula,
                                          IncidIRS,
                                          ValorIRS,
                                          Caixa,
                                          IvaIntra1,
                                          IvaIntra2,
                                          IvaIntra3,
                                          IvaIntra4,
                                          IvaIntra5,
                                          IvaIntra6,
                                          CodigoMorada,
                                          Expedicao,
                                          Pais,
                                          DescontoPP,
                                          DescontoFinanceiroPerc,
                                          DescontoFinanceiro,
                                          Hash,
                                          HashControl,
                                          NotaCertificacao,
                                          VersaoApp,
                                          Hash_Elsif,
                                          ValorVencComb,
                                          TabIva1MotivoIse,
                                          TabIva2MotivoIse,
                                          TabIva3MotivoIse,
                                          TabIva4MotivoIse,
                                          TabIva5MotivoIse,
                                          TabIva6MotivoIse,
                                          SujeitoPassivo,
                                          TipoRetencao,
                                          MotivoRetencao,
                                          CAE,
                                          SAFT_IvaIseRegiao,
                                          AfectaCaixa,
                                          transpSemDataFim,
                                          DocTransporte,
                                          Armazem,
                                          TipoMovClassifica,
                                          QRCode_AnoIniValidaSeries,
                                          true,
                                          true,
                                          null);
        }

        /// <summary>
        /// Main overload. Several arguments are not stored as given: SaldoDoc, Entregou,
        /// TipoRetencao, MotivoRetencao and IncidIRS can be overwritten before the INSERT. The two
        /// bool flags gate the cash movement and transport steps, and tajuda, when given, supplies
        /// the print total, print date and attributions text.
        /// </summary>
        public void MeteNoMovCli(SqlConnection conn, SqlTransaction trans, 
            string Codigo,  
            string Descricao, 
            string Morada, 
            string Local, 
            string CodPostal, 
            string Deferencia, 
            string Contribuinte, 
            string Data,
            string Tipo, 
            string Numero,
            string Ano,
            string Vendedor,
            int CondPag,
            string DataVenc,
            decimal DescFinPer,
            decimal DescFinVal,
            decimal Valor,
            decimal Iva,
            decimal TotalDoc,
            decimal SaldoDoc,
            decimal Entregou,
            string Afecta,
            string Modulo,
            string PagaComo,
            decimal Valor1,
            decimal Valor2,
            decimal Valor3,
            decimal Valor4,
            decimal Valor5,
            decimal Valor6,
            decimal Desconto1,
            decimal Desconto2,
            decimal Desconto3,
            decimal Desconto4,
            decimal Desconto5,
            decimal Desconto6,
            decimal ValIva1,
            decimal ValIva2,
            decimal ValIva3,
            decimal ValIva4,
            decimal ValIva5,
            decimal ValIva6,
            decimal TaxIva1,
            decimal TaxIva2,
            decimal TaxIva3,
            decimal TaxIva4,
            decimal TaxIva5,
            decimal TaxIva6,
            string Tabiva1,
            string Tabiva2,
            string Tabiva3,
            string Tabiva4,
            string Tabiva5,
            string Tabiva6,
            string ObservaExt,
            string Observa,
            string Cambio,
            decimal ValCambio,
            string Utilizador,
            string DataSys,
            decimal Desconto,
            string Carga,
            string Descarga,
            decimal Portes,
            string DataVencComb,
            string ObsVencComb,
            string Matricula,
            decimal IncidIRS,
            decimal ValorIRS,
            string Caixa,
            decimal IvaIntra1,
            decimal IvaIntra2,
            decimal IvaIntra3,
            decimal IvaIntra4,
            decimal IvaIntra5,
            decimal IvaIntra6,
            string CodigoMorada,
            string Expedicao,
            string Pais,
            decimal DescontoPP,
            decimal DescontoFinanceiroPerc,
            decimal DescontoFinanceiro,
            string Hash,
            int HashControl, 
            string NotaCertificacao,
            string VersaoApp,
            string Hash_Elsif,
            decimal ValorVencComb,
            string TabIva1MotivoIse,
            string TabIva2MotivoIse,
            string TabIva3MotivoIse,
            string TabIva4MotivoIse,
            string TabIva5MotivoIse,
            string TabIva6MotivoIse,
            int SujeitoPassivo,
            string TipoRetencao,
            string MotivoRetencao,
            string CAE,
            string SAFT_IvaIseRegiao,
            string AfectaCaixa,
            bool transpSemDataFim,
            bool DocTransporte,
            string Armazem,
            string TipoMovClassifica,
            string QRCode_AnoIniValidaSeries,
            bool insertmovcaixa,
            bool insertdadostransporte,
            TAjudaMovCli tajuda=null
            )
        {
            // This single command object carries the INSERT, then the hash UPDATE, and is then
            // handed to LancaMovCaixa, CVerba.CalculaImpostosMovTerceiro and LancDadosTransporte.
            // Those helpers therefore run on the same connection and transaction.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            
            // With no transaction, each statement commits on its own. A failure after the INSERT
            // would then leave the row without later steps such as the Registo hash.
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            
            #region "TRATAR DADOS ANTIGOS AXL"
            // A prefix test, so any Afecta value starting with an uppercase S clears the balance,
            // whatever the second character is. Afecta must not be null, because StartsWith on
            // null throws before anything is written.
            if (Afecta.StartsWith("S"))
            {
                SaldoDoc = 0; //afecta outro doc
            }
            // An exact, case-sensitive match, so "na" or "NA " leaves Entregou unchanged. The same
            // AfectaCaixa value is also passed to LancaMovCaixa later.
            if (AfectaCaixa.Equals("NA"))
            {
                Entregou = 0; //nao afecta system de tesouraria
            }
            // cobrador starts empty and receives the customer's collector code, or stays empty
            // when the customer code has no row in clientes.
            string cobrador = "";
            // This call replaces the caller's MotivoRetencao and TipoRetencao with the customer
            // record's values, so the arguments passed in for those two fields never reach the
            // database.
            Get_Dados_Cliente(conn, trans, Codigo, out cobrador, out MotivoRetencao, out TipoRetencao);
            // A document with no withholding amount stores no withholding type, reason or base.
            // Example: a customer with a retention type on file and ValorIRS 0 gets TipoRetencao
            // "", MotivoRetencao "" and IncidIRS 0. With ValorIRS 12.50 the customer's type and
            // reason are stored and IncidIRS is kept as passed.
            if (ValorIRS == 0)
            {
                TipoRetencao = "";
                MotivoRetencao = "";
                IncidIRS = 0; 
            }
            #endregion

            // The column list and the VALUES list are matched by position, so adding or moving a
            // column means editing both in the same place. Many columns receive fixed literals,
            // such as 0, '' or 'N', instead of parameters.
            StringBuilder sqlqry = new StringBuilder();

            sqlqry.Append("INSERT INTO MovCliente ");
            // Deferencia is the column name as used by the table. It appears with the same
            // spelling in the parameter below and must keep it.
            sqlqry.Append("(Codigo, Descricao, Morada, Local, CodPostal, Deferencia, Contribuinte, Data, Tipo, Numero, Ano,");
            sqlqry.Append("Vendedor, CondPag, DataVenc, DescFinPer, DescFinVal, Valor, Iva, TotalDoc, SaldoDoc, Entregou, Afecta, ");
            sqlqry.Append("Modulo, PagaComo, Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ValIva1, ");
            sqlqry.Append("ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, Tabiva1, Tabiva2, Tabiva3, Tabiva4, Tabiva5, Tabiva6, ");
            sqlqry.Append("ObservaExt, Observa, Cambio, ValCambio, Utilizador, DataSys, Desconto, Carga, Descarga, Portes, ");
            sqlqry.Append("DataVencComb, ObsVencComb, Matricula, IncidIRS, ValorIRS, Caixa, IvaIntra1, IvaIntra2, IvaIntra3, ");
            sqlqry.Append("IvaIntra4,IvaIntra5, IvaIntra6,  CodigoMorada, Expedicao, Pais, DescontoPP, DescontoFinanceiroPerc, DescontoFinanceiro,");
            // NumeroRecuperado, SerieRecuperado and CustomerID are parameterised but always
            // receive empty strings further down.
            sqlqry.Append("Hash, HashControl, NotaCertificacao, VersaoApp, Hash_Elsif, ValorVencComb, NumeroRecuperado, SerieRecuperado, CustomerID, ");
            sqlqry.Append("TabIva1MotivoIse, TabIva2MotivoIse, TabIva3MotivoIse, TabIva4MotivoIse, TabIva5MotivoIse, TabIva6MotivoIse, SujeitoPassivo, Atribuicoes,Saft_Envio, Saft_RetornoAT_Cod , Saft_RetornoAT_Desc, ");
            // The @CAE argument is written to the CaeEmpresa column, not to a column named CAE.
            sqlqry.Append(" TipoRetencao, MotivoRetencao, ATDocCodeID, CaeEmpresa,  IvaCaixa_DataVenc, CtrlTFS, ");
            // Estado is stored as 'N' and Integrou as 'N', and Estado_DataSys and
            // Estado_Utilizador reuse @DataSys and @Utilizador. One parameter therefore fills two
            // columns each time.
            sqlqry.Append("Estado, Estado_DataSys, Estado_Utilizador, Estado_Motivo, Armazem, ComissaoPer, ArredondaCli, Integrou, DataJuro,OutrosArm, NumeroTransfAuto, ");
            sqlqry.Append("DocPublicidade, DocAssinatura,ReferenciaMB,NumDocPsico,Cobrador,Juro,Impselo,Saft_DataEnvio,DataPrint,TotalDocPrint, ConfPassa, TipoMovClassifica, SAFT_MovementComments, ");
            sqlqry.Append("ObservaParaRecibo, QRCode, NumDocAT, ATCUD ");
            sqlqry.Append(" )");
            sqlqry.Append("VALUES ");
            sqlqry.Append("( @Codigo, @Descricao, @Morada, @Local, @CodPostal, @Deferencia, @Contribuinte, @Data, @Tipo, @Numero, @Ano,");
            sqlqry.Append("@Vendedor, @CondPag, @DataVenc, @DescFinPer, @DescFinVal, @Valor, @Iva, @TotalDoc, @SaldoDoc, @Entregou, @Afecta, ");
            sqlqry.Append("@Modulo, @PagaComo, @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, @ValIva1, ");
            sqlqry.Append("@ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, @Tabiva1, @Tabiva2, @Tabiva3, @Tabiva4, @Tabiva5, @Tabiva6, ");
            sqlqry.Append("@ObservaExt, @Observa, @Cambio, @ValCambio, @Utilizador, @DataSys, @Desconto, @Carga, @Descarga, @Portes, ");
            sqlqry.Append("@DataVencComb, @ObsVencComb, @Matricula, @IncidIRS, @ValorIRS, @Caixa, @IvaIntra1, @IvaIntra2, @IvaIntra3, ");
            sqlqry.Append("@IvaIntra4, @IvaIntra5, @IvaIntra6, @CodigoMorada, @Expedicao, @Pais, @DescontoPP, @DescontoFinanceiroPerc, @DescontoFinanceiro, ");
            sqlqry.Append("@Hash, @HashControl, @NotaCertificacao, @VersaoApp, @Hash_Elsif, @ValorVencComb, @NumeroRecuperado, @SerieRecuperado, @CustomerID,");
            // Positions line up as @Atribuicoes for Atribuicoes, then 0, 0 and '' for Saft_Envio,
            // Saft_RetornoAT_Cod and Saft_RetornoAT_Desc.
            sqlqry.Append("@TabIva1MotivoIse, @TabIva2MotivoIse, @TabIva3MotivoIse, @TabIva4MotivoIse, @TabIva5MotivoIse, @TabIva6MotivoIse, @SujeitoPassivo,@Atribuicoes,0,0, '', ");
            // The literals fill ATDocCodeID with '', IvaCaixa_DataVenc with '' and CtrlTFS with 0
            // around the @CAE value.
            sqlqry.Append(" @TipoRetencao, @MotivoRetencao,'', @CAE,  '',0, ");
            sqlqry.Append("'N', @DataSys, @Utilizador, '', @Armazem, 0,'','N','',0,'', ");
            // @ReferenciaMB, @Cobrador, @DataPrint and @TotalDocPrint are the only parameters
            // here. DocPublicidade, DocAssinatura, NumDocPsico, Juro, Impselo, Saft_DataEnvio,
            // ConfPassa and SAFT_MovementComments get fixed values.
            sqlqry.Append("'','',@ReferenciaMB,'',@Cobrador,0,0,'',@DataPrint,@TotalDocPrint, 0, @TipoMovClassifica, '', ");
            sqlqry.Append("@ObservaParaRecibo, @QRCode, @NumDocAT, @ATCUD ");
            sqlqry.Append(")");

            cmd.CommandText = sqlqry.ToString();

            // SqlClient binds parameters by name, so adding these three before the rest does not
            // affect the statement. Without a helper object the print total is 0 and the print
            // date and attributions are empty strings.
            if (tajuda != null)
            {
                cmd.Parameters.Add("@TotalDocPrint", System.Data.SqlDbType.Money).Value = tajuda.curTotalDocPrint;
                cmd.Parameters.Add("@DataPrint", System.Data.SqlDbType.VarChar, 10).Value = tajuda.strPDataPrint;
                cmd.Parameters.Add("@Atribuicoes", System.Data.SqlDbType.Text).Value = tajuda.strAtribuicoesAT;
            }
            else
            {
                cmd.Parameters.Add("@TotalDocPrint", System.Data.SqlDbType.Money).Value = 0;
                cmd.Parameters.Add("@DataPrint", System.Data.SqlDbType.VarChar, 10).Value = "";
                cmd.Parameters.Add("@Atribuicoes", System.Data.SqlDbType.Text).Value = "";
            }
              

            // The VarChar sizes given here set how many characters SqlClient sends. A longer
            // string, for example a 60-character Descricao against size 50, is cut to the size
            // rather than rejected. A null string value is treated as a missing parameter and
            // makes the INSERT fail, so callers pass empty strings for absent text.
            cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 10).Value = Codigo;
            cmd.Parameters.Add("@Descricao", System.Data.SqlDbType.VarChar, 50).Value = Descricao;
            cmd.Parameters.Add("@Morada", System.Data.SqlDbType.VarChar, 50).Value = Morada;
            cmd.Parameters.Add("@Local", System.Data.SqlDbType.VarChar, 50).Value = Local;
            cmd.Parameters.Add("@CodPostal", System.Data.SqlDbType.VarChar, 10).Value = CodPostal;
            cmd.Parameters.Add("@Deferencia", System.Data.SqlDbType.VarChar, 20).Value = Deferencia;
            cmd.Parameters.Add("@Contribuinte", System.Data.SqlDbType.VarChar, 15).Value = Contribuinte;
            // Data, DataVenc and the other date-like fields go in as 10-character strings with no
            // conversion. Only DataSys is turned into a DateTime.
            cmd.Parameters.Add("@Data", System.Data.SqlDbType.VarChar, 10).Value = Data;
            cmd.Parameters.Add("@Tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
            cmd.Parameters.Add("@Numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
            cmd.Parameters.Add("@Ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
            cmd.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 2).Value = Vendedor;
            // CondPag, HashControl and SujeitoPassivo are sent as SmallInt, so values outside the
            // 16-bit range fail when the command executes rather than here.
            cmd.Parameters.Add("@CondPag", System.Data.SqlDbType.SmallInt).Value = CondPag;
            cmd.Parameters.Add("@DataVenc", System.Data.SqlDbType.VarChar, 10).Value = DataVenc;
            cmd.Parameters.Add("@DescFinPer", System.Data.SqlDbType.Money).Value = DescFinPer;
            cmd.Parameters.Add("@DescFinVal", System.Data.SqlDbType.Money).Value = DescFinVal;
            cmd.Parameters.Add("@Valor", System.Data.SqlDbType.Money).Value = Valor;
            cmd.Parameters.Add("@Iva", System.Data.SqlDbType.Money).Value = Iva;
            cmd.Parameters.Add("@TotalDoc", System.Data.SqlDbType.Money).Value = TotalDoc;
            cmd.Parameters.Add("@SaldoDoc", System.Data.SqlDbType.Money).Value = SaldoDoc;
            cmd.Parameters.Add("@Entregou", System.Data.SqlDbType.Money).Value = Entregou;
            cmd.Parameters.Add("@Afecta", System.Data.SqlDbType.VarChar, 2).Value = Afecta;
            cmd.Parameters.Add("@Modulo", System.Data.SqlDbType.VarChar, 2).Value = Modulo;
            cmd.Parameters.Add("@PagaComo", System.Data.SqlDbType.VarChar, 1).Value = PagaComo;
            cmd.Parameters.Add("@Valor1", System.Data.SqlDbType.Money).Value = Valor1;
            cmd.Parameters.Add("@Valor2", System.Data.SqlDbType.Money).Value = Valor2;
            cmd.Parameters.Add("@Valor3", System.Data.SqlDbType.Money).Value = Valor3;
            cmd.Parameters.Add("@Valor4", System.Data.SqlDbType.Money).Value = Valor4;
            cmd.Parameters.Add("@Valor5", System.Data.SqlDbType.Money).Value = Valor5;
            cmd.Parameters.Add("@Valor6", System.Data.SqlDbType.Money).Value = Valor6;
            cmd.Parameters.Add("@Desconto1", System.Data.SqlDbType.Money).Value = Desconto1;
            cmd.Parameters.Add("@Desconto2", System.Data.SqlDbType.Money).Value = Desconto2;
            cmd.Parameters.Add("@Desconto3", System.Data.SqlDbType.Money).Value = Desconto3;
            cmd.Parameters.Add("@Desconto4", System.Data.SqlDbType.Money).Value = Desconto4;
            cmd.Parameters.Add("@Desconto5", System.Data.SqlDbType.Money).Value = Desconto5;
            cmd.Parameters.Add("@Desconto6", System.Data.SqlDbType.Money).Value = Desconto6;
            cmd.Parameters.Add("@ValIva1", System.Data.SqlDbType.Money).Value = ValIva1;
            cmd.Parameters.Add("@ValIva2", System.Data.SqlDbType.Money).Value = ValIva2;
            cmd.Parameters.Add("@ValIva3", System.Data.SqlDbType.Money).Value = ValIva3;
            cmd.Parameters.Add("@ValIva4", System.Data.SqlDbType.Money).Value = ValIva4;
            cmd.Parameters.Add("@ValIva5", System.Data.SqlDbType.Money).Value = ValIva5;
            cmd.Parameters.Add("@ValIva6", System.Data.SqlDbType.Money).Value = ValIva6;
            cmd.Parameters.Add("@TaxIva1", System.Data.SqlDbType.Money).Value = TaxIva1;
            cmd.Parameters.Add("@TaxIva2", System.Data.SqlDbType.Money).Value = TaxIva2;
            cmd.Parameters.Add("@TaxIva3", System.Data.SqlDbType.Money).Value = TaxIva3;
            cmd.Parameters.Add("@TaxIva4", System.Data.SqlDbType.Money).Value = TaxIva4;
            cmd.Parameters.Add("@TaxIva5", System.Data.SqlDbType.Money).Value = TaxIva5;
            cmd.Parameters.Add("@TaxIva6", System.Data.SqlDbType.Money).Value = TaxIva6;
            // The six numbered groups (Valor, Desconto, ValIva, TaxIva, Tabiva, IvaIntra,
            // MotivoIse) are independent slots. Unused slots still need a value, typically zero or
            // an empty string.
            cmd.Parameters.Add("@Tabiva1", System.Data.SqlDbType.VarChar, 2).Value = Tabiva1;
            cmd.Parameters.Add("@Tabiva2", System.Data.SqlDbType.VarChar, 2).Value = Tabiva2;
            cmd.Parameters.Add("@Tabiva3", System.Data.SqlDbType.VarChar, 2).Value = Tabiva3;
            cmd.Parameters.Add("@Tabiva4", System.Data.SqlDbType.VarChar, 2).Value = Tabiva4;
            cmd.Parameters.Add("@Tabiva5", System.Data.SqlDbType.VarChar, 2).Value = Tabiva5;
            cmd.Parameters.Add("@Tabiva6", System.Data.SqlDbType.VarChar, 2).Value = Tabiva6;
            cmd.Parameters.Add("@ObservaExt", System.Data.SqlDbType.VarChar, 30).Value = ObservaExt;
            cmd.Parameters.Add("@Observa", System.Data.SqlDbType.Text).Value = Observa;
            cmd.Parameters.Add("@Cambio", System.Data.SqlDbType.VarChar, 1).Value = Cambio;
            cmd.Parameters.Add("@ValCambio", System.Data.SqlDbType.Money).Value = ValCambio;
            cmd.Parameters.Add("@Utilizador", System.Data.SqlDbType.VarChar, 2).Value = Utilizador;
            // The converted DataSys also fills Estado_DataSys through the shared parameter, and
            // the same conversion is repeated for the cash and tax calls after the INSERT.
            // LancDadosTransporte instead receives the raw string.
            cmd.Parameters.Add("@DataSys", System.Data.SqlDbType.DateTime).Value = MainMod.drDateTime(DataSys);
            cmd.Parameters.Add("@Desconto", System.Data.SqlDbType.Money).Value = Desconto;
            cmd.Parameters.Add("@Carga", System.Data.SqlDbType.VarChar, 60).Value = Carga;
            cmd.Parameters.Add("@Descarga", System.Data.SqlDbType.VarChar, 60).Value = Descarga;
            cmd.Parameters.Add("@Portes", System.Data.SqlDbType.Money).Value = Portes;
            cmd.Parameters.Add("@DataVencComb", System.Data.SqlDbType.VarChar, 10).Value = DataVencComb;
            cmd.Parameters.Add("@ObsVencComb", System.Data.SqlDbType.Text).Value = ObsVencComb;
            cmd.Parameters.Add("@Matricula", System.Data.SqlDbType.VarChar, 30).Value = Matricula;
            cmd.Parameters.Add("@IncidIRS", System.Data.SqlDbType.Money).Value = IncidIRS;
            cmd.Parameters.Add("@ValorIRS", System.Data.SqlDbType.Money).Value = ValorIRS;
            cmd.Parameters.Add("@Caixa", System.Data.SqlDbType.VarChar, 2).Value = Caixa;
            cmd.Parameters.Add("@IvaIntra1", System.Data.SqlDbType.Money).Value = IvaIntra1;
            cmd.Parameters.Add("@IvaIntra2", System.Data.SqlDbType.Money).Value = IvaIntra2;
            cmd.Parameters.Add("@IvaIntra3", System.Data.SqlDbType.Money).Value = IvaIntra3;
            cmd.Parameters.Add("@IvaIntra4", System.Data.SqlDbType.Money).Value = IvaIntra4;
            cmd.Parameters.Add("@IvaIntra5", System.Data.SqlDbType.Money).Value = IvaIntra5;
            cmd.Parameters.Add("@IvaIntra6", System.Data.SqlDbType.Money).Value = IvaIntra6;
            cmd.Parameters.Add("@CodigoMorada", System.Data.SqlDbType.VarChar, 3).Value = CodigoMorada;
            cmd.Parameters.Add("@Expedicao", System.Data.SqlDbType.VarChar, 3).Value = Expedicao;
            cmd.Parameters.Add("@Pais", System.Data.SqlDbType.VarChar, 5).Value = Pais;
            cmd.Parameters.Add("@DescontoPP", System.Data.SqlDbType.Money).Value = DescontoPP;
            cmd.Parameters.Add("@DescontoFinanceiroPerc", System.Data.SqlDbType.Money).Value = DescontoFinanceiroPerc;
            cmd.Parameters.Add("@DescontoFinanceiro", System.Data.SqlDbType.Money).Value = DescontoFinanceiro;
            // Hash and Hash_Elsif are stored exactly as supplied. The separate Registo hash is
            // computed only after the row exists.
            cmd.Parameters.Add("@Hash", System.Data.SqlDbType.Text).Value = Hash;
            cmd.Parameters.Add("@HashControl", System.Data.SqlDbType.SmallInt).Value = HashControl;
            cmd.Parameters.Add("@NotaCertificacao", System.Data.SqlDbType.VarChar, 100).Value = NotaCertificacao;
            cmd.Parameters.Add("@VersaoApp", System.Data.SqlDbType.VarChar, 50).Value = VersaoApp;
            cmd.Parameters.Add("@Hash_Elsif", System.Data.SqlDbType.Text).Value = Hash_Elsif;
            cmd.Parameters.Add("@ValorVencComb", System.Data.SqlDbType.Money).Value = ValorVencComb;
            // These three always receive empty strings, whatever the caller passes.
            cmd.Parameters.Add("@NumeroRecuperado", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@SerieRecuperado", System.Data.SqlDbType.VarChar, 3).Value = "";
            cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@TabIva1MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva1MotivoIse;
            cmd.Parameters.Add("@TabIva2MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva2MotivoIse;
            cmd.Parameters.Add("@TabIva3MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva3MotivoIse;
            cmd.Parameters.Add("@TabIva4MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva4MotivoIse;
            cmd.Parameters.Add("@TabIva5MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva5MotivoIse;
            cmd.Parameters.Add("@TabIva6MotivoIse", System.Data.SqlDbType.VarChar, 60).Value = TabIva6MotivoIse;
            cmd.Parameters.Add("@SujeitoPassivo", System.Data.SqlDbType.SmallInt).Value = SujeitoPassivo;
            cmd.Parameters.Add("@TipoRetencao", System.Data.SqlDbType.VarChar, 3).Value = TipoRetencao;
            cmd.Parameters.Add("@MotivoRetencao", System.Data.SqlDbType.VarChar, 60).Value = MotivoRetencao;
            cmd.Parameters.Add("@CAE", System.Data.SqlDbType.VarChar, 5).Value = CAE;
            cmd.Parameters.Add("@Armazem", System.Data.SqlDbType.VarChar, 3).Value = Armazem;
            cmd.Parameters.Add("@TipoMovClassifica", System.Data.SqlDbType.VarChar, 3).Value = TipoMovClassifica;
            // ObservaParaRecibo and QRCode are always stored empty on insert.
            cmd.Parameters.Add("@ObservaParaRecibo", System.Data.SqlDbType.Text).Value = "";
            cmd.Parameters.Add("@QRCode", System.Data.SqlDbType.Text).Value = "";
            // Computed from the classification, type, number, date and the series start year
            // argument. That argument is used nowhere else in this method.
            cmd.Parameters.Add("@NumDocAT", System.Data.SqlDbType.VarChar, 30).Value = GetNumDocAT(TipoMovClassifica, Tipo, Numero, Data, QRCode_AnoIniValidaSeries);
            // GetATCUD and CheckDigit_MB take the connection and transaction, so they run on the
            // same connection while the parameters are built. All three helpers run before the
            // numbering check and the INSERT, even when the check later rejects the document.
            cmd.Parameters.Add("@ATCUD", System.Data.SqlDbType.Text).Value = GetATCUD(conn, trans, Tipo, Numero, Data);
            // The parameter is named @ReferenciaMb while the statement uses @ReferenciaMB. Any
            // rename must keep the two matching for the server to bind it.
            cmd.Parameters.Add("@ReferenciaMb", System.Data.SqlDbType.VarChar, 20).Value = CheckDigit_MB(conn, trans, Ano, Numero, TotalDoc); 
            // Holds the collector read from the customer record, not a caller argument.
            cmd.Parameters.Add("@Cobrador", System.Data.SqlDbType.VarChar, 2).Value = cobrador;
            



            // Every write below happens inside this block in a fixed order: numbering check,
            // INSERT, Registo UPDATE, optional cash movement, tax calculation, then optional
            // transport data.
            try
            {
                //ver se existe anomalia para este documento...
                Val_Msg_RET retval = CheckNumeroSeq(conn, trans, "C", TipoMovClassifica, Tipo, Numero, Ano);
                // The numbering check runs for the customer side ("C") with the document's
                // classification, type, number and year. A failing result throws before the
                // INSERT, so no row is written for a rejected number. The message carries Tipo,
                // Numero and Ano on separate lines behind an "exp_" prefix.
                if(!retval.blnRet)
                {
                    string strMsg = string.Format("Foi detectada uma anomalia na numeração do documento.\r\nTipo: {0}\r\nNúmero: {1}\r\nAno: {2}", Tipo, Numero, Ano);
                    throw new Exception(string.Format("exp_{0}", strMsg));
                }

                // The row must exist before the UPDATE below, because that UPDATE finds it by
                // Tipo, Numero and Ano.
                cmd.ExecuteNonQuery();

                //preencher hash de registo
                string strRegisto = "";
                // The hash input comes from the document keys plus the class fields gstrVersaoAPP
                // and gstrContribuinteEmpresa and MainMod.assembly. Those shared values must
                // already be set on this instance before the method is called.
                GeraHash_REGISTO_CA(MainMod.assembly, Tipo, Numero, Ano, gstrVersaoAPP, gstrContribuinteEmpresa, out strRegisto);

                // The INSERT's parameters are removed so that the reused command carries only the
                // four parameters of the UPDATE.
                cmd.Parameters.Clear();
                cmd.CommandType = System.Data.CommandType.Text;
                // The row is located by Tipo, Numero and Ano only, not by Codigo, so every
                // MovCliente row sharing those three values receives this hash.
                cmd.CommandText = "Update MovCliente Set Registo=@registo Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                cmd.Parameters.Add("@registo", System.Data.SqlDbType.Text).Value = strRegisto;
                cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = Ano;
                cmd.ExecuteNonQuery();

                // LancaMovCaixa receives the command still holding the UPDATE's parameters and
                // text. It gets TotalDoc, not Entregou, along with AfectaCaixa and the payment and
                // currency fields.
                if (insertmovcaixa == true)
                {
                    LancaMovCaixa(cmd, AfectaCaixa, MainMod.drDateTime(DataSys),
                        Tipo, Numero, Ano, PagaComo, TotalDoc, Cambio, ValCambio, Utilizador, Descricao);
                }

                // Runs for every document regardless of the two flags, with "C" marking the
                // customer side, and uses the same command and transaction.
                CVerba.CalculaImpostosMovTerceiro(cmd, "C", Codigo, Tipo, Numero, Ano, MainMod.drDateTime(DataSys), Utilizador);
                // The transport step receives address, country, warehouse and module, the raw
                // DataSys string, and the two transport flags passed through unchanged.
                if(insertdadostransporte == true)
                {
                    LancDadosTransporte(cmd, Armazem, DataSys, Tipo, Numero, Ano, Modulo, Utilizador, Morada, Local, CodPostal, Pais, Codigo,
                        transpSemDataFim, DocTransporte);
                }
                

            }
            catch (Exception ex)
            {
                // Any failure from the check, the INSERT, the UPDATE or the follow-up helpers
                // reaches the caller. Steps that already executed stay applied unless the caller
                // rolls back its transaction.
                throw ex;
            }
        }
        #endregion

        #region "PRIVATE"

        /// <summary>
        /// Reads the customer's withholding type, withholding reason and collector by customer
        /// code. All three out values are empty strings when no row matches.
        /// </summary>
        private void Get_Dados_Cliente(SqlConnection conn, SqlTransaction trans,
            string cliente, out string cobrador, out string motivoretencao, out string tiporetencao)
        {
            // The command joins the caller's transaction when one is given, which is needed when
            // the connection already has an open transaction.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            if (trans != null) cmd.Transaction = trans;
            // The NOLOCK hint reads clientes without waiting on locks, so it can see uncommitted
            // changes from other sessions. The code parameter is sized to 10 characters, like
            // @Codigo in the INSERT.
            cmd.CommandText = "select tiporetencao,motivoretencao, cobrador from clientes with (nolock)  Where codigo=@codigo";
            cmd.Parameters.Add("@codigo", System.Data.SqlDbType.VarChar, 10).Value =cliente;
            if (trans != null)
            {
                cmd.Transaction = trans;
            }
            SqlDataReader oreader = cmd.ExecuteReader();
            // Only the first matching row is used. A NULL column converts to an empty string
            // through ToString, so the out values are never null after a read.
            if (oreader.Read() == true)
            {
                motivoretencao = oreader["MotivoRetencao"].ToString();
                tiporetencao = oreader["TipoRetencao"].ToString();
                cobrador= oreader["Cobrador"].ToString();
            }
            else
            {
                motivoretencao = "";
                tiporetencao = "";
                cobrador = "";
            }
            // The reader must be closed before returning, because the caller reuses the same
            // connection for the INSERT and an open reader would block other commands on it.
            oreader.Close();
        }
        #endregion
    }
}
