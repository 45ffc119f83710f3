/*
 * Computes a product's average unit cost from its stock movements, and writes the extra taxes of
 * one movement line. All work runs over SQL Server connections and commands supplied by the
 * caller. CalcPMC reads the calculation method from ParamGeral and builds one filter fragment
 * shared by every query. It then either sums all entries and divides cost by quantity, or replays
 * the movements oldest first with a running average that method 3 restarts when stock runs out;
 * the movement passed in is added last. CalculaImpostosMovProduto reads the third party's tax
 * list, the product's tax rules and the stored line, inserts one ImpostosMovProduto row per
 * applicable rule and returns the totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
      /// <summary>
      /// Returns the average unit cost of Produto over the movements selected by Data, NumRegisto,
      /// Armazem and sqlAdicional, plus one movement not yet stored, described by Afecta,
      /// Quantidade, PrecoCusto and ValorIliq. An Afecta other than E+ or E- leaves that movement
      /// out. Data, Armazem and sqlAdicional are trimmed, so none may be null. A method number
      /// other than 1, 2 or 3 returns 0.
      /// </summary>
      public decimal CalcPMC(SqlConnection conn, string Produto, string Afecta, decimal PrecoCusto, decimal Quantidade,
            string Data, int NumRegisto, decimal ValorIliq, string Armazem, string sqlAdicional)
        {
            decimal rvrPmc = 0;

            try
            {
                StringBuilder sql = new StringBuilder();
                int MetodoCalcPmc=0;

                // commandBase is built here and used for every later query in this method, so conn
                // must stay open for the whole call.
                SqlCommand commandBase = new SqlCommand();
                commandBase.Connection = conn;
                commandBase.CommandText = "Select FormulaPrecoMedioCusto from ParamGeral with(nolock) ";
                // The stored formula number chooses the branch below: 1 sums entries, 2 keeps a
                // running average and 3 keeps a running average that restarts when the stock
                // balance is not positive.
                MetodoCalcPmc = MainMod.drint(commandBase.ExecuteScalar());
                commandBase.Dispose();

                // A stored 0 falls back to method 1.
                if (MetodoCalcPmc==0) { MetodoCalcPmc=1; }

                // Parameters added to commandBase here are used by every later query it runs, so
                // the text in sql can be appended verbatim in each branch; all three branches
                // reference @Produto.
                commandBase.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                // An empty Data drops the date filter; otherwise movements up to and including
                // that date are kept, with the date sent as a 10-character string.
                if (Data.Trim().Length!=0) {
                    commandBase.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                    sql.Append(" and MovProduto.Data <=@Data"); }
                // An empty Armazem drops the warehouse filter, so movements from every warehouse
                // are counted.
                if (Armazem.Trim().Length!=0) {
                    commandBase.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;
                    sql.Append(" and MovProduto.Armazem=@Armazem"); }
                // A zero NumRegisto drops the limit; otherwise movements with a registration
                // number up to and including it are kept.
                if (NumRegisto != 0) {
                    commandBase.Parameters.Add("@NumRegisto", SqlDbType.Int).Value = NumRegisto;
                    sql.Append(" and MovProduto.NumRegisto <= @NumRegisto "); }
                // sqlAdicional is appended as raw SQL after the fixed filters, so it must begin
                // with its own connector, such as and.
                if (sqlAdicional.Trim() != "") { sql.Append(sqlAdicional); }

                // Method 1 totals, each net of reversed entries: quantity, line value, discount,
                // expenses and invoice-level discount.
                decimal qntEntrada=0, qtoEntrada=0, qtoDesconto=0, qtoDespesas=0, MFaturaDesco = 0;

                // Method 1 averages over the whole window in one step: the sums of E+ rows minus
                // the sums of E- rows. When an average-cost change record exists, the window can
                // start at that change.
                if (MetodoCalcPmc == 1)
                {
                    // A separate command reads the change record so that commandBase keeps only
                    // the shared filter parameters; it gets its own @Produto and @Data.
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;

                    StringBuilder sqlPmc = new StringBuilder();
                    StringBuilder sqlProd = new StringBuilder();
                    // Reads the most recent average-cost change record for the product on or
                    // before Data; only the first row of the descending order is read.
                    sqlProd.AppendLine(
                            "Select Top 1 * from MovProdutoAlteraPMC With (NoLock) ");
                    sqlProd.AppendLine(
                            "Where Produto=@Produto");
                    command.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = Produto;
                    if (Data.Trim().Length != 0)
                    {
                        command.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                        sqlProd.Append(" and Data <=@Data ");
                    }
                    sqlProd.AppendLine("Order By Data Desc ");
                    string MDataAlteraPmc = "";
                    int MNumRegistoAlteraPmc = 0;
                    string MIdentificaMp = "";
                    command.CommandText = sqlProd.ToString();
                    // Each reader is closed before the next command runs on this connection, which
                    // SqlConnection requires unless multiple active result sets are enabled.
                    SqlDataReader sdr = command.ExecuteReader();
                    if (sdr.Read())
                    {
                        MDataAlteraPmc = sdr["Data"].ToString();
                        MNumRegistoAlteraPmc = MainMod.drint(sdr["NumRegisto"]);
                        MIdentificaMp = sdr["IdentificaMP"].ToString();
                    }
                    sdr.Close();

                    // A change record that names a movement moves the start of the window to that
                    // movement, so history before the change is ignored.
                    if(MIdentificaMp.Trim().Length!=0)
                    {
                        // perguntar qual é a MP que tem esta identificacao e o num de registo
                        command.Parameters.Clear();
                        command.Parameters.Add("@IdentificaMP", SqlDbType.VarChar, 40).Value = MIdentificaMp;
                        command.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
                        // Looks up the movement whose Identifica matches the change record, to get
                        // the registration number where the window starts.
                        command.CommandText = "Select NumRegisto from MovProduto with (nolock) Where Codigo=@Codigo and Identifica=@IdentificaMP";
                        sdr = command.ExecuteReader();
                        // When found, the change date and that registration number become lower
                        // bounds, and the fragment goes into sqlPmc, which only the method 1
                        // queries append. When no movement matches, the else branch adds
                        // NumRegisto < 0, which no row meets, so both sums stay empty and only the
                        // pending movement counts.
                        if (sdr.Read())
                        {
                            commandBase.Parameters.Add("@DataAlteraPMC", SqlDbType.VarChar, 10).Value = MDataAlteraPmc;
                            sqlPmc.AppendLine(" and MovProduto.Data >=@DataAlteraPMC");
                            commandBase.Parameters.Add("@NumRegAlteraPMC", SqlDbType.VarChar, 10).Value = MainMod.drint(sdr["NumRegisto"]);
                            sqlPmc.AppendLine(" and MovProduto.NumRegisto >=@NumRegAlteraPMC ");
                        }
                        else
                        { sqlPmc.AppendLine(" and MovProduto.NumRegisto < 0 "); }
                        sdr.Close();
                        sdr.Dispose();
                    }
                    StringBuilder S;
                    S = new StringBuilder();
                    // Sums the E+ rows of the product under the shared filters and the lower
                    // bounds. An aggregate without GROUP BY returns exactly one row even when no
                    // movement matches.
                    S.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    S.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    S.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    S.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    S.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
                    S.Append(" from movproduto With (NoLock) where codigo=@Produto ");
                    S.Append(" and afectastk='E+'");
                    S.Append(sql.ToString());
                    S.AppendLine(sqlPmc.ToString());
                    commandBase.CommandText=S.ToString();
                    SqlDataReader sdr1 = commandBase.ExecuteReader();
                    if (sdr1.Read())
                    {
                        qntEntrada = MainMod.drdecimal(sdr1["Quant"]);
                        qtoEntrada = MainMod.drdecimal(sdr1["Qxp"]);
                        qtoDesconto = MainMod.drdecimal(sdr1["Desco"]);
                        qtoDespesas = MainMod.drdecimal(sdr1["Desp"]);
                        MFaturaDesco = MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"]);
                    }
                    sdr1.Close();

                    // A pending entry adds Quantidade and Quantidade × PrecoCusto to the totals.
                    // It adds nothing to discount, expenses or invoice discount, and ValorIliq is
                    // not used in this method.
                    if (Afecta == "E+")
                    {
                        qntEntrada = qntEntrada + Quantidade;
                        qtoEntrada = qtoEntrada + (Quantidade * PrecoCusto);
                    }

                    S = new StringBuilder();
                    // Same aggregate for E- rows. Their totals are subtracted below, so reversed
                    // entries reduce quantity, value, discount, expenses and invoice discount
                    // alike.
                    S.Append("select Quant=sum(IsNull(quantnormal,0)), ");
                    S.Append("QxP=sum(IsNull(ValorIliq,0)),");
                    S.Append("Desco=sum(IsNull(totaldesconto,0)),");
                    S.Append("Desp=sum(IsNull(valdespesa,0)), ");
                    S.Append("MCalculoFacturaDesconto=sum(IsNull(CalculoFacturaDesconto,0)) ");
                    S.Append(" from movproduto With (NoLock) where codigo=@Produto ");
                    S.Append(" and afectastk='E-'");
                    S.Append(sql.ToString());
                    S.AppendLine(sqlPmc.ToString());
                    commandBase.CommandText = S.ToString();
                    sdr1 = commandBase.ExecuteReader();
                    if (sdr1.Read())
                    {
                        qntEntrada = qntEntrada - MainMod.drdecimal(sdr1["Quant"]);
                        qtoEntrada = qtoEntrada - MainMod.drdecimal(sdr1["Qxp"]);
                        qtoDesconto = qtoDesconto - MainMod.drdecimal(sdr1["Desco"]);
                        qtoDespesas = qtoDespesas - MainMod.drdecimal(sdr1["Desp"]);
                        MFaturaDesco = MFaturaDesco - MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"]);
                    }
                    sdr1.Close();
                    
                    // A pending E- takes Quantidade and its cost at PrecoCusto off the totals.
                    if (Afecta == "E-")
                    {
                        qntEntrada = qntEntrada - Quantidade;
                        qtoEntrada = qtoEntrada - (Quantidade * PrecoCusto);
                    }

                    // A net quantity of zero returns 0 instead of dividing. Otherwise each total
                    // is divided by the net quantity, with no rounding: entries of 10 units worth
                    // 100, discount 5 and expenses 3, plus a pending E+ of 5 at 12, give quantity
                    // 15 and value 160, so (160 − 5 + 3 − 0) / 15 ≈ 10.5333.
                    if (qntEntrada == 0) { rvrPmc = 0; }
                    else
                    {
                        rvrPmc = qtoEntrada / qntEntrada; 
                        rvrPmc = rvrPmc - (qtoDesconto / qntEntrada);
                        rvrPmc = rvrPmc + (qtoDespesas / qntEntrada);
                        rvrPmc = rvrPmc - (MFaturaDesco / qntEntrada);
                    }
                }
                else if (MetodoCalcPmc == 2)
                {
                    // mQtd is the running stock, mValor the stock value and mPmc the running
                    // average, carried from one row to the next.
                    decimal mQtd = 0, mValor = 0, mPmc=0;

                    StringBuilder sqlPmc = new StringBuilder();
                    // Replays every movement whose AfectaSTK is not NA and whose Estado is not A,
                    // ordered by date and then registration number. The line value is computed as
                    // QuantNormal × Preco, not read from the ValorIliq column.
                    sqlPmc.AppendLine("Select MovProduto.AfectaSTK,MovProduto.QuantNormal,MValorIliq=(MovProduto.QuantNormal*MovProduto.Preco),MovProduto.TotalDesconto,MovProduto.ValDespesa,MCalculoFacturaDesconto=isnull(MovProduto.CalculoFacturaDesconto,0) ,MDataAlteraPMC=IsNull( MovProdutoAlteraPMC.Data,'') ");
                    sqlPmc.AppendLine(" from MovProduto With (NoLock) ");
                    sqlPmc.AppendLine(" Left Outer Join MovProdutoAlteraPMC With (NoLock) on (MovProdutoAlteraPMC.Produto=MovProduto.Codigo and MovProdutoAlteraPMC.Data=MovProduto.Data and MovProdutoAlteraPMC.IdentificaMP=MovProduto.Identifica )");
                    sqlPmc.AppendLine(" where MovProduto.Codigo=@Produto and MovProduto.AfectaSTK<>'NA'  and MovProduto.Estado<>'A' ");
                    sqlPmc.Append(sql.ToString());
                    sqlPmc.AppendLine(" order by MovProduto.Data,MovProduto.NumRegisto");
                    commandBase.CommandText = sqlPmc.ToString();

                    SqlDataReader sdr1 = commandBase.ExecuteReader();
                    // Only S+, S-, E+ and E- change the running figures; rows with any other code
                    // are skipped.
                    while (sdr1.Read())
                    {
                        // Outgoing movements change only the quantity and leave the average as it
                        // is; S- puts quantity back.
                        if (sdr1["AfectaStk"].ToString() == "S+")
                        {
                            mQtd = mQtd - (MainMod.drdecimal(sdr1["QuantNormal"]));
                        }
                        else if (sdr1["AfectaStk"].ToString() == "S-")
                        {
                            mQtd = mQtd + (MainMod.drdecimal(sdr1["QuantNormal"]));
                        }
                        else if (sdr1["AfectaStk"].ToString() == "E+")
                        {
                            // An entry values the current stock at the current average, adds the
                            // net cost of the new line and divides by the new quantity. For
                            // example, 10 units at an average of 10 followed by a sale of 4 leave
                            // 6 units worth 60; receiving 6 more for a net 72 gives 132 / 12 = 11.
                            mValor = (mPmc * mQtd);

                            mQtd = mQtd + (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = mValor
                                     + (MainMod.drdecimal(sdr1["MValorIliq"])
                                        - MainMod.drdecimal(sdr1["TotalDesconto"])
                                        + MainMod.drdecimal(sdr1["ValDespesa"])
                                        - MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"])
                                     );
                            mPmc = 0;
                            // A resulting quantity of 0 sets the average to 0 instead of dividing,
                            // so the next entry starts from its own cost alone.
                            mPmc = (mQtd==0
                                      ? 0
                                      : (mValor)
                                        /
                                        mQtd
                                    );
                            // The average goes through MainMod.ArredondaVal with 4 after every
                            // entry, and the next row builds on that result.
                            mPmc = MainMod.ArredondaVal(mPmc, 4);
                        }
                        else if (sdr1["AfectaStk"].ToString() == "E-")
                        {
                            // An E- row reverses a receipt: its quantity and net cost are both
                            // taken off, and the average is recomputed from what remains. The
                            // average therefore changes whenever the reversed cost per unit
                            // differs from the current average.
                            mValor = (mPmc * mQtd);
                            mQtd = mQtd - (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = mValor
                                        +
                                        (
                                         (MainMod.drdecimal(sdr1["MValorIliq"])
                                          - MainMod.drdecimal(sdr1["TotalDesconto"])
                                          + MainMod.drdecimal(sdr1["ValDespesa"])
                                          - MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"])
                                        )
                                         * -1
                                        );
                            mPmc = 0;
                            mPmc = (mQtd ==0
                                      ? 0
                                      : (mValor)
                                        /
                                        mQtd
                                    );
                            mPmc = MainMod.ArredondaVal(mPmc, 4);
                        }
                        else
                        {
                        }
                    }
                    sdr1.Close();
                    sdr1.Dispose();

                    // After the history, the pending entry is added with the same formula, valued
                    // at Quantidade × PrecoCusto with no discount or expenses.
                    if (Afecta == "E+")
                    {
                        mValor = (mPmc * mQtd);
                        mQtd = mQtd + Quantidade;
                        mValor = mValor
                                    + (Quantidade * PrecoCusto);
                        mPmc = 0;
                        mPmc = (mQtd == 0
                                    ? 0
                                    : (mValor)
                                        /
                                        mQtd
                                    );
                        mPmc = MainMod.ArredondaVal(mPmc, 4);
                    }

                    if (Afecta == "E-")
                    {
                        // A pending E- removes Quantidade at PrecoCusto from the stock valued at
                        // the current average, then recomputes the average.
                        mValor = (mPmc * mQtd);
                        mQtd = mQtd - Quantidade;
                        mValor = mValor
                                    + ((Quantidade * PrecoCusto) * -1);
                        mPmc = 0;
                        mPmc = (mQtd ==0
                                    ? 0
                                    : (mValor)
                                        /
                                        mQtd
                                    );
                        mPmc = MainMod.ArredondaVal(mPmc, 4);
                    }
                    // The result is the average after the last replayed or pending movement.
                    rvrPmc = mPmc;
                }
                else if (MetodoCalcPmc == 3)
                {
                    decimal mQtd = 0, mValor = 0, mPmc=0;
                    // QtdSaldoPos follows the real balance, which can go negative. mQtd is the
                    // quantity used for valuing, kept at or above 0 and reset to 0 whenever the
                    // real balance is not positive.
                    decimal QtdSaldoPos = 0;

                    StringBuilder sqlPmc = new StringBuilder();
                    sqlPmc.AppendLine("Select MovProduto.AfectaSTK,MovProduto.QuantNormal,MValorIliq=(MovProduto.QuantNormal*MovProduto.Preco),MovProduto.TotalDesconto,MovProduto.ValDespesa,MCalculoFacturaDesconto=isnull(MovProduto.CalculoFacturaDesconto,0),MDataAlteraPMC=IsNull( MovProdutoAlteraPMC.Data,'') ");
                    sqlPmc.AppendLine(" from MovProduto With (NoLock) ");
                    sqlPmc.AppendLine(" Left Outer Join MovProdutoAlteraPMC With (NoLock) on (MovProdutoAlteraPMC.Produto=MovProduto.Codigo and MovProdutoAlteraPMC.Data=MovProduto.Data and MovProdutoAlteraPMC.IdentificaMP=MovProduto.Identifica )");
                    sqlPmc.AppendLine(" where MovProduto.Codigo=@Produto and MovProduto.AfectaSTK<>'NA' and MovProduto.Estado<>'A' ");
                    sqlPmc.Append(sql.ToString());
                    sqlPmc.AppendLine(" order by MovProduto.Data,MovProduto.NumRegisto");
                    commandBase.CommandText = sqlPmc.ToString();
                    SqlDataReader sdr1 = commandBase.ExecuteReader();
                 
                    while (sdr1.Read())
                    {
                        if (sdr1["AfectaStk"].ToString() == "S+")
                        {
                            mQtd = mQtd - (MainMod.drdecimal(sdr1["QuantNormal"]));
                            QtdSaldoPos = QtdSaldoPos - (MainMod.drdecimal(sdr1["QuantNormal"]));
                            // mQtd is floored at 0. Once the real balance reaches zero or below,
                            // the valued stock is emptied, so the next entry carries no old value
                            // forward.
                            if (mQtd < 0) { mQtd = 0; }
                            if (QtdSaldoPos <= 0) { mQtd = 0; }
                        }
                        else if (sdr1["AfectaStk"].ToString() == "S-")
                        {
                            mQtd = mQtd + (MainMod.drdecimal(sdr1["QuantNormal"]));
                            QtdSaldoPos = QtdSaldoPos + (MainMod.drdecimal(sdr1["QuantNormal"]));
                            if (mQtd < 0) { mQtd = 0; }
                            if (QtdSaldoPos <= 0) { mQtd = 0; }
                        }
                        else if (sdr1["AfectaStk"].ToString() == "E+")
                        {
                            // If the balance before this entry was zero or negative, the old stock
                            // is dropped and the average restarts at this entry's own cost. For
                            // example, a balance of −2 followed by an E+ of 5 units costing 60
                            // gives QtdSaldoPos 3, mQtd 5 and an average of 12.
                            if (QtdSaldoPos <= 0) { mQtd = 0; }
                            QtdSaldoPos = QtdSaldoPos + (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = (mPmc * mQtd);

                            mQtd = mQtd + (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = mValor
                                        + (MainMod.drdecimal(sdr1["MValorIliq"])
                                        - MainMod.drdecimal(sdr1["TotalDesconto"])
                                        + MainMod.drdecimal(sdr1["ValDespesa"])
                                        - MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"])
                                     );
                            // mQtd is at least 0 when an entry starts, so this floor only changes
                            // anything when QuantNormal is negative.
                            if (mQtd < 0) { mQtd = 0; }
                            mPmc = 0;
                            mPmc = (mQtd == 0
                                        ? 0
                                        : (mValor)
                                        /
                                        mQtd
                                    );
                            mPmc = MainMod.ArredondaVal(mPmc, 4);
                        }
                        else if (sdr1["AfectaStk"].ToString() == "E-")
                        {
                            // Reversed entries use method 2's formula, with the same reset when
                            // the balance is not positive and the same floor on mQtd. An emptied
                            // valued stock gives an average of 0.
                            if (QtdSaldoPos <= 0) { mQtd = 0; }
                            QtdSaldoPos = QtdSaldoPos - (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = (mPmc * mQtd);
                            mQtd = mQtd - (MainMod.drdecimal(sdr1["QuantNormal"]));
                            mValor = mValor
                                        +
                                        (
                                         (MainMod.drdecimal(sdr1["MValorIliq"])
                                          - MainMod.drdecimal(sdr1["TotalDesconto"])
                                          + MainMod.drdecimal(sdr1["ValDespesa"])
                                          - MainMod.drdecimal(sdr1["MCalculoFacturaDesconto"])
                                        )
                                         *
                                            -1
                                        );
                            if (mQtd < 0) { mQtd = 0; }
                            mPmc = 0;
                            mPmc = (mQtd == 0
                                        ? 0
                                        : (mValor)
                                        /
                                        mQtd
                                    );
                            mPmc = MainMod.ArredondaVal(mPmc, 4);
                        }
                        else
                        {
                        }
                    }
                    sdr1.Close();
                    sdr1.Dispose();

                    if (Afecta == "E+")
                    {
                        // The pending entry follows the same reset rule as the replayed entries.
                        if (QtdSaldoPos <= 0) { mQtd = 0; }
                        mValor = (mPmc * mQtd);
                        mQtd = mQtd + Quantidade;
                        // With Quantidade 0 the pending entry only adjusts value: ValorIliq is
                        // added and the quantity is unchanged. For example, 10 units at 11 plus
                        // ValorIliq 20 give 130 / 10 = 13.
                        if (Quantidade != 0)
                        {
                            mValor = mValor
                                     + (Quantidade * PrecoCusto);
                        }
                        else
                        {
                            mValor = mValor + ValorIliq;
                        }
                        mPmc = 0;
                        mPmc = (mQtd == 0
                                    ? 0
                                    : (mValor)
                                        /
                                        mQtd
                                    );
                        mPmc = MainMod.ArredondaVal(mPmc, 4);
                    }

                    if (Afecta == "E-")
                    {
                        // A pending E- takes Quantidade × PrecoCusto off the stock valued at the
                        // current average, or ValorIliq when Quantidade is 0.
                        mValor = (mPmc * mQtd);
                        mQtd = mQtd - Quantidade;
                        if (Quantidade != 0)
                        {
                            mValor = mValor
                                        + ((Quantidade * PrecoCusto) * -1);
                        }
                        else
                        {
                            mValor = mValor
                                        + (ValorIliq * -1);
                        }
                        mPmc = 0;
                        mPmc = (mQtd ==0
                                    ? 0
                                    : (mValor)
                                        /
                                        mQtd
                                    );
                        mPmc = MainMod.ArredondaVal(mPmc, 4);
                    }

                    rvrPmc = mPmc;
                }
            }
            catch (Exception erro)
            {
                // The exception is rethrown, so a failing query reaches the caller instead of
                // producing a returned 0.
                throw(erro);
            }

            return rvrPmc;
        }

        /// <summary>
        /// Returns the database server's current time from getdate() as text, formatted by
        /// DateTime.ToString under the current culture. Returns an empty string if no row is read.
        /// </summary>
        public string Get_DataSysServer(SqlConnection conn)
        {
            string rvrData="";
            SqlCommand commandBase = new SqlCommand();
            commandBase.Connection = conn;
            commandBase.CommandText = "Select getdate() as MDataSys";
            SqlDataReader sdrSelect = commandBase.ExecuteReader();
            if (sdrSelect.Read()) { rvrData = sdrSelect["MDataSys"].ToString(); }
            sdrSelect.Close();
            return rvrData;
        }

        /// <summary>
        /// Writes the extra taxes of one stored MovProduto line, found by NumRegMovPro, and returns
        /// three totals: tax amounts subject to IVA, the IVA on them, and tax amounts not subject
        /// to IVA. Reads run on connRead; inserts run through cmdBase, so its connection and any
        /// transaction set on it apply to the writes. The totals stay 0 when there is no tax list,
        /// no applicable rule or no line.
        /// </summary>
        public void CalculaImpostosMovProduto(SqlConnection connRead, SqlCommand cmdBase, string CliFor, string Terceiro, string Produto,
            int NumRegMovPro, string Tipo, string Numero, string Ano, string Utilizador, DateTime DataSys, out decimal valSomaIncideIva, 
            out decimal valSomaIva, out decimal valSomaSemIva)
        {
            valSomaIncideIva = 0;
            valSomaIva = 0;
            valSomaSemIva = 0;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = connRead;
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = Terceiro;
            // A CliFor of C reads the Clientes table; any other value reads Fornece.
            if (CliFor.Equals("C"))
            { cmd.CommandText = "Select Impostos, ArreIvaLin, DecIvaLin from Clientes  with(nolock) Where Codigo=@Codigo"; }
            else { cmd.CommandText ="Select Impostos, ArreIvaLin, DecIvaLin from Fornece  with(nolock) Where Codigo=@Codigo"; }

            string Impostos = "";
            int MArreIvaLin = 0, MDecIvaLin = 0;
            // Impostos is the third party's list of tax codes. ArreIvaLin and DecIvaLin are handed
            // to ArredondaVal for every amount written below.
            try
            {
                SqlDataReader sa = cmd.ExecuteReader();
                if (sa.Read())
                {
                    Impostos = sa["Impostos"].ToString();
                    MArreIvaLin = MainMod.drint(sa["ArreIvaLin"]);
                    MDecIvaLin = MainMod.drint(sa["DecIvaLin"]);
                }
                sa.Close();
                sa.Dispose();
            }
            catch (Exception)
            {
                throw;
            }

            // A third party with a blank tax list, or with no row in the table, gets no tax rows.
            if (Impostos.Trim().Equals(""))
            { return; }

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = Produto;
            List<ProdutosImpostos> lstProdImp = new List<ProdutosImpostos>();
            // Only rules whose ValorUnitario and three factors add up to more than 0 are loaded.
            cmd.CommandText = "Select * from ProdutosImpostos  with(nolock) Where Produto=@Codigo and (ValorUnitario+Factor1+Factor2+Factor3)>0 ";
            SqlDataReader sa1 = cmd.ExecuteReader();
            while (sa1.Read())
            {
                // A rule applies when its code occurs in the Impostos text at a position greater
                // than 0. IndexOf matches substrings, so a code found only at the first character
                // is not applied, and a code contained in a longer code can match.
                if (Impostos.IndexOf(sa1["Codigo"].ToString()) > 0)
                {
                    ProdutosImpostos pi = new ProdutosImpostos();
                    pi.Codigo = sa1["Codigo"].ToString();
                    pi.ValorUnitario = MainMod.drdecimal(sa1["ValorUnitario"]);
                    pi.Factor1 = MainMod.drdecimal(sa1["Factor1"]);
                    pi.Factor2 = MainMod.drdecimal(sa1["Factor2"]);
                    pi.Factor3 = MainMod.drdecimal(sa1["Factor3"]);
                    pi.Incid_Iliqido = MainMod.drint(sa1["Incid_Iliquido"]);
                    pi.Incid_Desconto = MainMod.drint(sa1["Incid_Desconto"]);
                    pi.ValorResulSujeitoIva = MainMod.drint(sa1["ValorResulSujeitoIVA"]);
                    pi.CalculaPrecoZero = MainMod.drint(sa1["CalculaPrecoZero"]);
                    pi.ConvertePV1 = MainMod.drdecimal(sa1["ConvertePV1"]);
                    pi.ConvertePV2 = MainMod.drdecimal(sa1["ConvertePV2"]);
                    pi.ConvertePV3 = MainMod.drdecimal(sa1["ConvertePV3"]);
                    pi.ConvertePV4 = MainMod.drdecimal(sa1["ConvertePV4"]);
                    pi.MotivoIseIva = sa1["MotivoIseIva"].ToString();
                    pi.UltValorComIva = MainMod.drdecimal(sa1["UltValorComIva"]);
                    lstProdImp.Add(pi);
                }
            }
            sa1.Close();
            sa1.Dispose();

            // With no applicable rule there is nothing to insert.
            if (!(lstProdImp.Count > 0))
            { return; }

            decimal MValorIliq = 0, MTotalDesconto = 0, MQuantidade=0, MPrecoUnitario = 0;
            decimal MIvaTaxa=0, MValorIncideIva;
            string MIvaTabela = "", MAplic = "", MIdentifica="";
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@NumRegisto", SqlDbType.BigInt).Value = NumRegMovPro;
            // Loads the line's net value, discount, quantity, unit price, IVA table and rate, and
            // Identifica. When the registration number is not found, the method returns with zero
            // totals.
            cmd.CommandText = "Select tipo,Numero,Ano,Codigo,TotalDesconto,QuantNormal,Preco,ValorIliQ,Identifica,IvaTabela,IvaTaxa,Aplic,Terceiro, Identifica  from MovProduto With (NoLock) Where NumRegisto=@NumRegisto";
            SqlDataReader sa2 = cmd.ExecuteReader();
            if (sa2.Read())
            {
                MValorIliq = MainMod.drdecimal(sa2["ValorIliq"]);
                MTotalDesconto = MainMod.drdecimal(sa2["TotalDesconto"]);
                MQuantidade = MainMod.drdecimal(sa2["QuantNormal"]);
                MPrecoUnitario = MainMod.drdecimal(sa2["Preco"]);
                MIvaTabela = sa2["IvaTabela"].ToString();
                MIvaTaxa = MainMod.drdecimal(sa2["IvaTaxa"]);
                MAplic = sa2["Aplic"].ToString();
                MIdentifica = sa2["Identifica"].ToString();
            }
            else
            {
                sa2.Close();
                sa2.Dispose();
                return;
            }
            sa2.Close();
            sa2.Dispose();

            decimal MValorProduto, IVAVT, MValor, Factor1, Factor2, Factor3;
            string MotivoIsencaoIva;
            StringBuilder Sql;
            // Each applicable rule yields at most one row. Its amount MValor comes from the first
            // of three formulas that fits the rule.
            foreach (ProdutosImpostos PI in lstProdImp)
            {
                // The Factor locals are reset for every rule and are set only in the per-quantity
                // branch, so rows from the other branches store 0 in Factor1 to Factor3.
                MValorIncideIva = 0; MValor = 0; Factor1 = 0; Factor2 = 0; Factor3 = 0;

                MValorProduto = MPrecoUnitario;
                MotivoIsencaoIva = "";

                // A fixed amount per unit takes precedence: MValor is ValorUnitario × quantity,
                // and the factors and the base are ignored.
                if (PI.ValorUnitario > 0)
                {
                    MValor = MValor + (PI.ValorUnitario * MQuantidade);
                }
                else
                {
                    // Percentage rules start the base at the net line value, subtract the line
                    // discount, or both, depending on the flags. Each positive factor is then
                    // applied as a percentage of the previous result: base 200 with Factor1 10 and
                    // Factor2 50 gives 20, then 10. If Factor1 is 0, MValor stays 0 whatever the
                    // other factors are.
                    if (PI.Incid_Iliqido == 1 || PI.Incid_Desconto == 1)
                    {
                        if (PI.Incid_Iliqido == 1) { MValorIncideIva = MValorIliq; }
                        if (PI.Incid_Desconto == 1) { MValorIncideIva = MValorIncideIva - MTotalDesconto; }

                        if (PI.Factor1 > 0) { MValor = MValorIncideIva * (PI.Factor1 / 100); }
                        if (PI.Factor2 > 0) { MValor = MValor * (PI.Factor2 / 100); }
                        if (PI.Factor3 > 0) { MValor = MValor * (PI.Factor3 / 100); }
                    }

                    // Rules with neither flag multiply the quantity by all three factors, with a
                    // factor of 0 counted as 1. For example, quantity 4 with Factor1 2.5 and the
                    // others 0 gives 10.
                    if (PI.Incid_Iliqido == 0 && PI.Incid_Desconto == 0)
                    {
                        MValor = 0;
                        if (PI.Factor1 > 0 ||
                            PI.Factor2 > 0 ||
                            PI.Factor3 > 0)
                        {
                            Factor1 = PI.Factor1;
                            Factor2 = PI.Factor2;
                            Factor3 = PI.Factor3;

                            if (Factor1 == 0) { Factor1 = 1; }
                            if (Factor2 == 0) { Factor2 = 1; }
                            if (Factor3 == 0) { Factor3 = 1; }

                            MValor = MQuantidade * Factor1;
                            MValor = MValor * Factor2;
                            MValor = MValor * Factor3;
                        }
                    }
                }

                // IVA on the tax is charged at the line's IVA rate only when the rule is flagged
                // ValorResulSujeitoIva and the amount is not 0. Otherwise the rule's exemption
                // reason goes into the row, even when the rule is flagged but the amount is 0.
                IVAVT = 0;

                if (PI.ValorResulSujeitoIva == 1 && MValor != 0)
                {
                    IVAVT = MValor * (MIvaTaxa / 100);
                }
                else
                {
                    MotivoIsencaoIva = PI.MotivoIseIva;
                }

                // A positive UltValorComIva is turned from a per-unit value into a line total and
                // rounded with the third party's settings; other values become 0. This overwrites
                // the list item, which is read only in this iteration.
                if (PI.UltValorComIva > 0)
                {
                    PI.UltValorComIva = MQuantidade * PI.UltValorComIva;
                    PI.UltValorComIva = MainMod.ArredondaVal(PI.UltValorComIva, MDecIvaLin, MArreIvaLin);
                }
                else
                {
                    PI.UltValorComIva = 0;
                }

                // A row is written when there is a tax amount or a base. A percentage rule whose
                // factors give 0 on a non-zero base therefore still inserts a row with a zero tax.
                if (MValor != 0 || MValorIncideIva!=0)
                {
                    Sql = new StringBuilder();
                    Sql.Append("Insert Into ImpostosMovProduto (");
                    Sql.AppendLine("Tipo, Numero, Ano, CliFor, Terceiro, Produto, Identifica, CodigoImposto, ValorUnitario, Factor1, Factor2, Factor3, ");
                    Sql.AppendLine("Incidencia, Imposto, ValorIVA, TaxaIVA, TabIVA, Processa, Act_UPC, Utilizador, DataSys, MotivoIseIva, UltValorComIva");
                    Sql.AppendLine(") Values (");
                    Sql.AppendLine("@Tipo, @Numero, @Ano, @CliFor, @Terceiro, @Produto, @Identifica, @CodigoImposto, @ValorUnitario, @Factor1, @Factor2, @Factor3, ");
                    Sql.AppendLine("@Incidencia, @Imposto,  @ValorIVA, @TaxaIVA, @TabIVA, @Processa, @Act_UPC, @Utilizador, @DataSys, @MotivoIseIva, @UltValorComIva");
                    Sql.AppendLine(")");

                    // cmdBase may hold parameters from the caller or from the previous rule, so
                    // they are cleared before this insert's set is added.
                    cmdBase.Parameters.Clear();
                    cmdBase.CommandText = Sql.ToString();
                    cmdBase.Parameters.Add("Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    cmdBase.Parameters.Add("Numero", SqlDbType.VarChar, 8).Value = Numero;
                    cmdBase.Parameters.Add("Ano", SqlDbType.VarChar, 4).Value = Ano;
                    cmdBase.Parameters.Add("CliFor", SqlDbType.VarChar, 3).Value = CliFor;
                    cmdBase.Parameters.Add("Terceiro", SqlDbType.VarChar, 10).Value = Terceiro;
                    cmdBase.Parameters.Add("Produto", SqlDbType.VarChar, 15).Value = Produto;
                    cmdBase.Parameters.Add("Identifica", SqlDbType.VarChar, 40).Value = MIdentifica;
                    cmdBase.Parameters.Add("CodigoImposto", SqlDbType.VarChar, 10).Value = PI.Codigo;
                    cmdBase.Parameters.Add("ValorUnitario", SqlDbType.Money).Value = PI.ValorUnitario;
                    cmdBase.Parameters.Add("Factor1", SqlDbType.Money).Value = Factor1;
                    cmdBase.Parameters.Add("Factor2", SqlDbType.Money).Value = Factor2;
                    cmdBase.Parameters.Add("Factor3", SqlDbType.Money).Value = Factor3;
                    cmdBase.Parameters.Add("Incidencia", SqlDbType.Money).Value = MValorIncideIva;
                    // Imposto is stored rounded with the third party's settings. The totals below
                    // read it back from the parameter, so they add exactly the amounts inserted.
                    cmdBase.Parameters.Add("Imposto", SqlDbType.Money).Value = MainMod.ArredondaVal(MValor, MDecIvaLin, MArreIvaLin);
                    // Rules subject to IVA store the rounded IVA, the line's rate and its table,
                    // and add to valSomaIncideIva and valSomaIva. The rest store zero IVA with an
                    // empty table and add to valSomaSemIva.
                    if (PI.ValorResulSujeitoIva == 1)
                    {
                        cmdBase.Parameters.Add("ValorIVA", SqlDbType.Money).Value = MainMod.ArredondaVal(IVAVT, MDecIvaLin, MArreIvaLin);
                        cmdBase.Parameters.Add("TaxaIVA", SqlDbType.Money).Value = MIvaTaxa;
                        cmdBase.Parameters.Add("TabIVA", SqlDbType.VarChar, 2).Value = MIvaTabela;

                        valSomaIncideIva = valSomaIncideIva + MainMod.drdecimal(cmdBase.Parameters["Imposto"].Value);
                        valSomaIva = valSomaIva + MainMod.drdecimal(cmdBase.Parameters["ValorIVA"].Value);
                    }
                    else
                    {
                        cmdBase.Parameters.Add("ValorIVA", SqlDbType.Money).Value = 0.0;
                        cmdBase.Parameters.Add("TaxaIVA", SqlDbType.Money).Value = 0.0;
                        cmdBase.Parameters.Add("TabIVA", SqlDbType.VarChar, 2).Value = "";

                        valSomaSemIva = valSomaSemIva + MainMod.drdecimal(cmdBase.Parameters["Imposto"].Value);
                    }
                    // Every row gets Processa S, Act_UPC N and the caller's user and timestamp.
                    cmdBase.Parameters.Add("Processa", SqlDbType.VarChar, 1).Value = "S";
                    cmdBase.Parameters.Add("Act_UPC", SqlDbType.VarChar, 1).Value = "N";
                    cmdBase.Parameters.Add("Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                    cmdBase.Parameters.Add("DataSys", SqlDbType.DateTime).Value = DataSys;
                    cmdBase.Parameters.Add("@MotivoIseIva", SqlDbType.VarChar, 3).Value = MotivoIsencaoIva;
                    cmdBase.Parameters.Add("@UltValorComIva", SqlDbType.Money).Value = PI.UltValorComIva;
                    // Runs once per qualifying rule. A failing insert throws out of the loop after
                    // the rows of earlier rules have already been sent.
                    cmdBase.ExecuteNonQuery();
                }
            }

        }
    }
}
