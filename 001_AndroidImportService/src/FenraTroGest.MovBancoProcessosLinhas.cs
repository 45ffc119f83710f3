/*
 * Writes bank movements and process lines to SQL Server, and fills in missing totals on order
 * lines, all through parameterised ADO.NET commands. LancMovBanco and LancaMovProcessosLinhas each
 * run one INSERT on a command the caller passes in, so the caller owns the connection, any
 * transaction and the call order. CalculaTotEncomenda builds its own commands on the given
 * connection: it finds the order linked to a process, loads that order's untotalled lines, has
 * Calcula_LinhaProduto work out each line and writes the totals back with one UPDATE per line. The
 * class fields gstrUtilizador, gintBanDecTotal and gintBanArreTotal are shared settings.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Inserts one MovBanco row through the caller's cmd, which must already have an open
        /// connection and any transaction it needs. strPData needs at least four characters and
        /// datasys at least ten, or Substring throws before anything is executed. strTipo must not
        /// be null because it is trimmed. strDescontou may be null or blank.
        /// </summary>
        public void LancMovBanco(SqlConnection connRead, SqlCommand cmd, string strBanco, string strConta, string strPData, string strAfecta, string strTipo, string strNumero, string strPagaComo, decimal curValorTotal, string strOrdem, string strLocalEmissao, string strObserva, string strCambio, string strArmazem, string strDescontou, string strNumCheque, string strLancaReciboNoProcPreDatado, string strCliFor, string strTerceiro, string strTipoOrigem, string strNumeroOrigem, string strAnoOrigem, string strTabIva1, string strTabIva2, string strTabIva3, string strTabIva4, string strTabIva5, string strTabIva6, decimal curTaxIva1, decimal curTaxIva2, decimal curTaxIva3, decimal curTaxIva4, decimal curTaxIva5, decimal curTaxIva6, decimal curValIva1, decimal curValIva2, decimal curValIva3, decimal curValIva4, decimal curValIva5, decimal curValIva6, decimal curValor1, decimal curValor2, decimal curValor3, decimal curValor4, decimal curValor5, decimal curValor6, decimal curDesconto1, decimal curDesconto2, decimal curDesconto3, decimal curDesconto4, decimal curDesconto5, decimal curDesconto6, string strIdentifica, string datasys)
        {
            // Column list and VALUES list are kept in the same order, one parameter per column.
            StringBuilder sb = new StringBuilder();
            sb.Append(" INSERT INTO MovBanco ");
            sb.Append(" (Banco, Conta, data, afecta, tipo, numero, ano, ");
            sb.Append("  TabIva1, TabIva2, TabIva3, TabIva4, TabIva5, TabIva6, ");
            sb.Append("  TaxIva1, TaxIva2, TaxIva3, TaxIva4, TaxIva5, TaxIva6, ");
            sb.Append("  ValIva1, ValIva2, ValIva3, ValIva4, ValIva5, ValIva6, ");
            sb.Append("  Valor1, Valor2, Valor3, Valor4, Valor5, Valor6, ");
            sb.Append("  Desconto1, Desconto2, Desconto3, Desconto4, Desconto5, Desconto6, ");
            sb.Append("  Valor, Desconto, Iva, valortotal, ordem, localemissao, armazem, confrec, ");
            sb.Append("  ObservaReconc, DataReconciliacao, valreconcilia, descontou, DataVencimento, ");
            sb.Append("  pagacomo, observa, integrou, Cambio, ValCambio, DataDesconto, Caixa, Automatico, ");
            sb.Append("  TotalExtracto, TipoOrigem, NumeroOrigem, AnoOrigem, LancaReciboNoProcPreDatado, ");
            sb.Append("  CliFor, Terceiro, NumCheque, utilizador, datasys, DataSysNova, Estado, ");
            sb.Append("  Estado_Motivo, Estado_DataSys, Estado_Utilizador, Identifica) ");
            sb.Append(" VALUES ");
            sb.Append(" (@Banco, @Conta, @data, @afecta, @tipo, @numero, @ano, ");
            sb.Append("  @TabIva1, @TabIva2, @TabIva3, @TabIva4, @TabIva5, @TabIva6, ");
            sb.Append("  @TaxIva1, @TaxIva2, @TaxIva3, @TaxIva4, @TaxIva5, @TaxIva6, ");
            sb.Append("  @ValIva1, @ValIva2, @ValIva3, @ValIva4, @ValIva5, @ValIva6, ");
            sb.Append("  @Valor1, @Valor2, @Valor3, @Valor4, @Valor5, @Valor6, ");
            sb.Append("  @Desconto1, @Desconto2, @Desconto3, @Desconto4, @Desconto5, @Desconto6, ");
            sb.Append("  @Valor, @Desconto, @Iva, @valortotal, @ordem, @localemissao, @armazem, @confrec, ");
            sb.Append("  @ObservaReconc, @DataReconciliacao, @valreconcilia, @descontou, @DataVencimento, ");
            sb.Append("  @pagacomo, @observa, @integrou, @Cambio, @ValCambio, @DataDesconto, @Caixa, @Automatico, ");
            sb.Append("  @TotalExtracto, @TipoOrigem, @NumeroOrigem, @AnoOrigem, @LancaReciboNoProcPreDatado, ");
            sb.Append("  @CliFor, @Terceiro, @NumCheque, @utilizador, @datasys, @DataSysNova, @Estado, ");
            sb.Append("  @Estado_Motivo, @Estado_DataSys, @Estado_Utilizador, @Identifica) ");

            // Clearing drops parameters left from any earlier statement on the same command, so
            // only this INSERT's names are bound.
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Clear();

            cmd.Parameters.Add("@Banco", SqlDbType.VarChar, 10).Value = strBanco;
            cmd.Parameters.Add("@Conta", SqlDbType.VarChar, 20).Value = strConta;
            cmd.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = strPData;
            cmd.Parameters.Add("@afecta", SqlDbType.VarChar, 2).Value = strAfecta;
            // Only the type code is trimmed; every other string is sent as given.
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo.Trim();
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 10).Value = strNumero;
            // The first four characters of the date string become the year and are sent as an Int,
            // so they must be numeric for the INSERT to succeed.
            cmd.Parameters.Add("@ano", SqlDbType.Int).Value = strPData.Substring(0, 4);

            // Six IVA slots: each slot n pairs TabIvan, TaxIvan, ValIvan, Valorn and Desconton
            // from the arguments with the same suffix.
            cmd.Parameters.Add("@TabIva1", SqlDbType.VarChar, 3).Value = strTabIva1;
            cmd.Parameters.Add("@TabIva2", SqlDbType.VarChar, 3).Value = strTabIva2;
            cmd.Parameters.Add("@TabIva3", SqlDbType.VarChar, 3).Value = strTabIva3;
            cmd.Parameters.Add("@TabIva4", SqlDbType.VarChar, 3).Value = strTabIva4;
            cmd.Parameters.Add("@TabIva5", SqlDbType.VarChar, 3).Value = strTabIva5;
            cmd.Parameters.Add("@TabIva6", SqlDbType.VarChar, 3).Value = strTabIva6;

            cmd.Parameters.Add("@TaxIva1", SqlDbType.Decimal).Value = curTaxIva1;
            cmd.Parameters.Add("@TaxIva2", SqlDbType.Decimal).Value = curTaxIva2;
            cmd.Parameters.Add("@TaxIva3", SqlDbType.Decimal).Value = curTaxIva3;
            cmd.Parameters.Add("@TaxIva4", SqlDbType.Decimal).Value = curTaxIva4;
            cmd.Parameters.Add("@TaxIva5", SqlDbType.Decimal).Value = curTaxIva5;
            cmd.Parameters.Add("@TaxIva6", SqlDbType.Decimal).Value = curTaxIva6;

            cmd.Parameters.Add("@ValIva1", SqlDbType.Money).Value = curValIva1;
            cmd.Parameters.Add("@ValIva2", SqlDbType.Money).Value = curValIva2;
            cmd.Parameters.Add("@ValIva3", SqlDbType.Money).Value = curValIva3;
            cmd.Parameters.Add("@ValIva4", SqlDbType.Money).Value = curValIva4;
            cmd.Parameters.Add("@ValIva5", SqlDbType.Money).Value = curValIva5;
            cmd.Parameters.Add("@ValIva6", SqlDbType.Money).Value = curValIva6;

            cmd.Parameters.Add("@Valor1", SqlDbType.Money).Value = curValor1;
            cmd.Parameters.Add("@Valor2", SqlDbType.Money).Value = curValor2;
            cmd.Parameters.Add("@Valor3", SqlDbType.Money).Value = curValor3;
            cmd.Parameters.Add("@Valor4", SqlDbType.Money).Value = curValor4;
            cmd.Parameters.Add("@Valor5", SqlDbType.Money).Value = curValor5;
            cmd.Parameters.Add("@Valor6", SqlDbType.Money).Value = curValor6;

            cmd.Parameters.Add("@Desconto1", SqlDbType.Money).Value = curDesconto1;
            cmd.Parameters.Add("@Desconto2", SqlDbType.Money).Value = curDesconto2;
            cmd.Parameters.Add("@Desconto3", SqlDbType.Money).Value = curDesconto3;
            cmd.Parameters.Add("@Desconto4", SqlDbType.Money).Value = curDesconto4;
            cmd.Parameters.Add("@Desconto5", SqlDbType.Money).Value = curDesconto5;
            cmd.Parameters.Add("@Desconto6", SqlDbType.Money).Value = curDesconto6;

            // Each header total is the sum of its six slots, rounded with the class's
            // gintBanDecTotal and gintBanArreTotal settings; for example Valor1 = 10, Valor2 = 5.5
            // and the rest 0 give 15.5 before rounding.
            decimal curDescontoTot = MainMod.ArredondaVal((curDesconto1 + curDesconto2 + curDesconto3 + curDesconto4 + curDesconto5 + curDesconto6), gintBanDecTotal, gintBanArreTotal);
            decimal curValIvaTot = MainMod.ArredondaVal((curValIva1 + curValIva2 + curValIva3 + curValIva4 + curValIva5 + curValIva6), gintBanDecTotal, gintBanArreTotal);
            decimal curValValTot = MainMod.ArredondaVal((curValor1 + curValor2 + curValor3 + curValor4 + curValor5 + curValor6), gintBanDecTotal, gintBanArreTotal);
            // The grand total is the caller's own figure, rounded with the same settings but not
            // recomputed from Valor, Desconto and Iva.
            curValorTotal = MainMod.ArredondaVal(curValorTotal, gintBanDecTotal, gintBanArreTotal);

            string strDataVencimento = "";
            // A null or blank value becomes "-", so the next check can treat it as a normal value.
            if (String.IsNullOrWhiteSpace(strDescontou))
                strDescontou = "-";

            // Only "-" sets the due date to the movement date; any other value, for example "S",
            // leaves DataVencimento empty.
            if (strDescontou.Equals("-"))
                strDataVencimento = strPData;


            cmd.Parameters.Add("@Valor", SqlDbType.Money).Value = curValValTot;
            cmd.Parameters.Add("@Desconto", SqlDbType.Money).Value = curDescontoTot;
            cmd.Parameters.Add("@Iva", SqlDbType.Money).Value = curValIvaTot;
            cmd.Parameters.Add("@valortotal", SqlDbType.Money).Value = curValorTotal;

            cmd.Parameters.Add("@ordem", SqlDbType.VarChar, 50).Value = strOrdem;
            cmd.Parameters.Add("@localemissao", SqlDbType.VarChar, 20).Value = strLocalEmissao;
            cmd.Parameters.Add("@armazem", SqlDbType.VarChar, 3).Value = strArmazem;
            // A new movement starts with confrec "N", empty reconciliation fields and a zero
            // reconciled value.
            cmd.Parameters.Add("@confrec", SqlDbType.VarChar, 1).Value = "N";

            cmd.Parameters.Add("@ObservaReconc", SqlDbType.VarChar, 50).Value = "";
            cmd.Parameters.Add("@DataReconciliacao", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@valreconcilia", SqlDbType.Money).Value = 0m;
            cmd.Parameters.Add("@descontou", SqlDbType.VarChar, 1).Value = strDescontou;
            cmd.Parameters.Add("@DataVencimento", SqlDbType.VarChar, 10).Value = strDataVencimento;

            cmd.Parameters.Add("@pagacomo", SqlDbType.VarChar, 20).Value = strPagaComo;
            cmd.Parameters.Add("@observa", SqlDbType.VarChar, 255).Value = strObserva;
            // Fixed values: not integrated, exchange value 1, and empty DataDesconto, Caixa and
            // Automatico.
            cmd.Parameters.Add("@integrou", SqlDbType.VarChar, 1).Value = "N";
            cmd.Parameters.Add("@Cambio", SqlDbType.VarChar, 3).Value = strCambio;
            cmd.Parameters.Add("@ValCambio", SqlDbType.VarChar, 20).Value = 1;
            cmd.Parameters.Add("@DataDesconto", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Caixa", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@Automatico", SqlDbType.VarChar, 10).Value = "";
            cmd.Parameters.Add("@TotalExtracto", SqlDbType.Money).Value = 0m;

            cmd.Parameters.Add("@TipoOrigem", SqlDbType.VarChar, 3).Value = strTipoOrigem;
            cmd.Parameters.Add("@NumeroOrigem", SqlDbType.VarChar, 10).Value = strNumeroOrigem;
            cmd.Parameters.Add("@AnoOrigem", SqlDbType.VarChar, 4).Value = strAnoOrigem;

            cmd.Parameters.Add("@LancaReciboNoProcPreDatado", SqlDbType.VarChar, 1).Value = strLancaReciboNoProcPreDatado;
            cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = strCliFor;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.Parameters.Add("@NumCheque", SqlDbType.VarChar, 20).Value = strNumCheque;

            // The same gstrUtilizador is written as the creating user and as the user of the
            // initial state.
            cmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 20).Value = gstrUtilizador;
            // datasys is sent once as a DateTime and its first ten characters are stored as text
            // in DataSysNova, so it must be a string SQL Server can convert to a date.
            cmd.Parameters.Add("@datasys", SqlDbType.DateTime).Value = datasys;
            cmd.Parameters.Add("@DataSysNova", SqlDbType.VarChar, 10).Value = datasys.Substring(0, 10);

            // The row is created in state "N" with no reason, timestamped with datasys.
            cmd.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = "N";
            cmd.Parameters.Add("@Estado_Motivo", SqlDbType.VarChar, 50).Value = "";
            cmd.Parameters.Add("@Estado_DataSys", SqlDbType.DateTime).Value = datasys;
            cmd.Parameters.Add("@Estado_Utilizador", SqlDbType.VarChar, 20).Value = gstrUtilizador;

            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = strIdentifica;

            // Database errors reach the caller unwrapped.
            cmd.ExecuteNonQuery();
        }

        //Calcula as Linhas/Totais de uma encomenda
        public void CalculaTotEncomenda(SqlConnection conn, string tipo, string numero, string ano, ref string numenc)
        {
            // These accumulators are passed by ref to Calcula_LinhaProduto; only curIliquidoTot,
            // curDescontoTot and curIvaTot are written back to the line.
            decimal curDescontoTotILin = 0;
            decimal curDescontoTotLin = 0;
            decimal curIliquidoTot = 0;
            decimal curDescontoTotGeral = 0;
            decimal curImpostoSujeitoIVATot = 0;
            decimal curImpostoNaoSujeitoIVATot = 0;
            decimal curDescontoTot = 0;
            decimal curIvaTot = 0;
            decimal curImpostoIVATot = 0;
            decimal curValorTot = 0;

            string strEntidade = "";
            // numenc ends empty when no MovProcessos row matches, because Convert.ToString turns
            // the null scalar into ""; ISNULL does the same for a null OrigemNumero.
            numenc = "";

            StringBuilder sb = new StringBuilder();
            // Commands built here get no Transaction, so conn must not be in a pending local
            // SqlTransaction, and each UPDATE commits on its own.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();

            //Vai procurar o NumEnc da Obra
            cmd.CommandText = "Select Top 1 isnull(OrigemNumero,'') as NumEnc from MovProcessos Where Tipo=@tipo and Numero=@numero and Ano=@ano";
            // Tipo, Numero and Ano are all sent as VarChar of length 10.
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 10).Value = tipo;
            cmd.Parameters.Add("@numero", SqlDbType.VarChar, 10).Value = numero;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 10).Value = ano;
            numenc = Convert.ToString(cmd.ExecuteScalar());

            // Selects only the order's lines whose TotalIliquido is 0 or NULL, so lines already
            // totalled are skipped on a rerun; a line whose computed total is 0 is picked up again
            // each time.
            sb.Append(" Select NumRegisto,Quantidade,Precovenda,PrecoAplic,Desc1,Desc2,Desc3,IvaTaxaVenda,IvaTabVenda,TotalIliquido,TotalDesconto,TotalIVA, ");
            // The customer code comes from the order header matched by NumEnc and is passed on as
            // the entity for each line's calculation.
            sb.Append(" (Select CliMovEnc.CodCliente from ClimovEnc with (nolock) Where ClimovEnc.NumEnc=ClilinEnc.NumEnc) as mEntidade ");
            sb.Append(" from CliLinEnc With (NoLock) ");
            sb.Append(" where NumEnc=@numenc and (TotalIliquido=0 or TotalIliquido Is Null)  ");

            // A fresh command is used for the line query; the same object is then reused for every
            // UPDATE below.
            cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@numenc", SqlDbType.VarChar, 10).Value = numenc;

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            // The rows are read into memory first, so the updates can run on the same connection
            // after the reader is closed.
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                // Reset for each row so that no value from the previous line carries into this
                // line's call.
                curDescontoTotILin = 0;
                curDescontoTotLin = 0;
                curIliquidoTot = 0;
                curDescontoTotGeral = 0;
                curImpostoSujeitoIVATot = 0;
                curImpostoNaoSujeitoIVATot = 0;
                curDescontoTot = 0;
                curIvaTot = 0;
                curImpostoIVATot = 0;
                curValorTot = 0;
                strEntidade = dr["mEntidade"].ToString();

                // The "C" argument and the header's customer code are passed with each line's
                // quantity, prices, three discounts and IVA table code, converted from the row
                // cells by MainMod.drdecimal.
                Calcula_LinhaProduto(conn, "C", strEntidade, MainMod.drdecimal(dr["Quantidade"]), MainMod.drdecimal(dr["PrecoVenda"]), MainMod.drdecimal(dr["PrecoAplic"]), MainMod.drdecimal(dr["Desc1"]), MainMod.drdecimal(dr["Desc2"]), MainMod.drdecimal(dr["Desc3"]), dr["IvaTabVenda"].ToString(), ref curDescontoTotILin, ref curDescontoTotLin, ref curIliquidoTot, ref curDescontoTotGeral, ref curImpostoSujeitoIVATot, ref curImpostoNaoSujeitoIVATot, ref curDescontoTot, ref curIvaTot, ref curImpostoIVATot, ref curValorTot);

                // Clearing removes @numenc from the query before the UPDATE parameters are added.
                cmd.Parameters.Clear();
                cmd.CommandText = "Update CliLinEnc set TotalIliquido=@totiliq, TotalDesconto=@totdesc, TotalIva=@totiva Where NumRegisto=@numreg";
                cmd.Parameters.Add("@totiliq", SqlDbType.Money).Value = curIliquidoTot;
                cmd.Parameters.Add("@totdesc", SqlDbType.Money).Value = curDescontoTot;
                cmd.Parameters.Add("@totiva", SqlDbType.Money).Value = curIvaTot;
                // DataRow column lookup ignores case, so "numregisto" finds the selected
                // NumRegisto column.
                cmd.Parameters.Add("@numreg", SqlDbType.Int).Value = MainMod.drint(dr["numregisto"]);

                cmd.ExecuteNonQuery();
            }
        }

        //Lança linhas na tabela de MovProcessosLinhas 
        public void LancaMovProcessosLinhas(SqlConnection connRead, SqlCommand cmd, string strTipo, string strNumero, string strAno, string strIdentifica, string strProduto, string strDescricao, string strUnidade, string strObsLinha, decimal curPreco, decimal curQuantidade, decimal curValorIliquido, decimal curValorDesconto, decimal curValorIva, string strTabIVA, decimal curTaxaIva, decimal curDescontoPer1, decimal curDescontoPer2, decimal curDescontoPer3, decimal curValDesconto1, decimal curValDesconto2, decimal curValDesconto3, decimal curTaxaIRS, decimal curIncidIRS, decimal curValorIRS, string strOrigemPData, string strOrigemSeccao, decimal curImpostoSujeitoIVA, decimal curImpostoNaoSujeitoIVA, string strReferencias, decimal curImpostoIva, string strCampoAuxiliar1, string strCampoAuxiliar2, string strCampoAuxiliar3, string strGuiaRef)
        {
            string strsql = @"
            INSERT INTO [dbo].[MovProcessosLinhas] (
                [Tipo], [Numero], [Ano], [Identifica], [Produto], [Descricao], [Unidade], [ObsLinha],
                [Preco], [Quantidade], [ValorIliquido], [ValorDesconto], [ValorIva],
                [TabIva], [TaxaIva],
                [DescontoPer1], [DescontoPer2], [DescontoPer3],
                [ValDesconto1], [ValDesconto2], [ValDesconto3],
                [TaxaIRS], [IncidIRS], [ValorIRS],
                [OrigemData], [OrigemSeccao],
                [ImpostoSujeitoIVA], [ImpostoNaoSujeitoIVA],
                [Referencias], [ImpostoIVA],
                [CampoAuxiliar1], [CampoAuxiliar2], [CampoAuxiliar3],
                [GuiaRef], [Utilizador]
            ) VALUES (
                @Tipo, @Numero, @Ano, @Identifica, @Produto, @Descricao, @Unidade, @ObsLinha,
                @Preco, @Quantidade, @ValorIliquido, @ValorDesconto, @ValorIva,
                @TabIva, @TaxaIva,
                @DescontoPer1, @DescontoPer2, @DescontoPer3,
                @ValDesconto1, @ValDesconto2, @ValDesconto3,
                @TaxaIRS, @IncidIRS, @ValorIRS,
                @OrigemData, @OrigemSeccao,
                @ImpostoSujeitoIVA, @ImpostoNaoSujeitoIVA,
                @Referencias, @ImpostoIVA,
                @CampoAuxiliar1, @CampoAuxiliar2, @CampoAuxiliar3,
                @GuiaRef, @Utilizador
            )";

            cmd.CommandText = strsql.ToString();

            // A blank or whitespace-only identifier is replaced by a new GUID string, which fits
            // in VarChar(50). A null strIdentifica throws here.
            if (strIdentifica.Trim().Length == 0)
                strIdentifica = Guid.NewGuid().ToString();

            // Clearing removes parameters from any earlier statement run on the same command.
            cmd.Parameters.Clear();

            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = strTipo;
            cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = strNumero;
            cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = strAno;
            cmd.Parameters.Add("@Identifica", SqlDbType.VarChar, 50).Value = strIdentifica;
            cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = strProduto;
            cmd.Parameters.Add("@Descricao", SqlDbType.VarChar, 50).Value = strDescricao;
            cmd.Parameters.Add("@Unidade", SqlDbType.VarChar, 3).Value = strUnidade;
            cmd.Parameters.Add("@TabIva", SqlDbType.VarChar, 10).Value = strTabIVA;
            cmd.Parameters.Add("@OrigemData", SqlDbType.VarChar, 10).Value = strOrigemPData;
            cmd.Parameters.Add("@OrigemSeccao", SqlDbType.VarChar, 4).Value = strOrigemSeccao;
            cmd.Parameters.Add("@GuiaRef", SqlDbType.VarChar, 20).Value = strGuiaRef;
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = gstrUtilizador;

            // Free-text fields are sent as Text, so these parameters set no length limit.
            cmd.Parameters.Add("@ObsLinha", SqlDbType.Text).Value = strObsLinha;
            cmd.Parameters.Add("@Referencias", SqlDbType.Text).Value = strReferencias;
            cmd.Parameters.Add("@CampoAuxiliar1", SqlDbType.Text).Value = strCampoAuxiliar1;
            cmd.Parameters.Add("@CampoAuxiliar2", SqlDbType.Text).Value = strCampoAuxiliar2;
            cmd.Parameters.Add("@CampoAuxiliar3", SqlDbType.Text).Value = strCampoAuxiliar3;

            // All numeric fields, including quantity, rates and percentages, are sent as Money.
            cmd.Parameters.Add("@Preco", SqlDbType.Money).Value = curPreco;
            cmd.Parameters.Add("@Quantidade", SqlDbType.Money).Value = curQuantidade;
            cmd.Parameters.Add("@ValorIliquido", SqlDbType.Money).Value = curValorIliquido;
            cmd.Parameters.Add("@ValorDesconto", SqlDbType.Money).Value = curValorDesconto;
            cmd.Parameters.Add("@ValorIva", SqlDbType.Money).Value = curValorIva;
            cmd.Parameters.Add("@TaxaIva", SqlDbType.Money).Value = curTaxaIva;
            cmd.Parameters.Add("@DescontoPer1", SqlDbType.Money).Value = curDescontoPer1;
            cmd.Parameters.Add("@DescontoPer2", SqlDbType.Money).Value = curDescontoPer2;
            cmd.Parameters.Add("@DescontoPer3", SqlDbType.Money).Value = curDescontoPer3;
            cmd.Parameters.Add("@ValDesconto1", SqlDbType.Money).Value = curValDesconto1;
            cmd.Parameters.Add("@ValDesconto2", SqlDbType.Money).Value = curValDesconto2;
            cmd.Parameters.Add("@ValDesconto3", SqlDbType.Money).Value = curValDesconto3;
            cmd.Parameters.Add("@TaxaIRS", SqlDbType.Money).Value = curTaxaIRS;
            cmd.Parameters.Add("@IncidIRS", SqlDbType.Money).Value = curIncidIRS;
            cmd.Parameters.Add("@ValorIRS", SqlDbType.Money).Value = curValorIRS;
            cmd.Parameters.Add("@ImpostoSujeitoIVA", SqlDbType.Money).Value = curImpostoSujeitoIVA;
            cmd.Parameters.Add("@ImpostoNaoSujeitoIVA", SqlDbType.Money).Value = curImpostoNaoSujeitoIVA;
            cmd.Parameters.Add("@ImpostoIVA", SqlDbType.Money).Value = curImpostoIva;

            // A failed INSERT becomes a plain Exception whose text is the database message
            // followed by a line naming the product by its description. The original exception is
            // not attached as InnerException.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (System.Exception exc)
            {
                throw new System.Exception($"{exc.Message}\r\nNão foi possível registar o produto {strDescricao}.");
            }
        }
    }
}
