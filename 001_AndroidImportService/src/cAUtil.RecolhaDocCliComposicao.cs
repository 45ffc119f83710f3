/*
 * Builds throwaway SQLite databases from SQL Server data and hands them back as Base64 text. Each
 * public method opens the SQL Server connection and asks CriaDBAutil_OL_Tables for a new SQLite
 * file, retrying while it answers exp_exists. It then opens that file with journaling and sync
 * turned off and fills one table. Finally it closes both connections, reads the file into memory,
 * deletes it and returns its Base64 encoding. One method fills Composicao with the components a
 * product breaks into, spreading lot-tracked amounts across lots by balance; the other copies a
 * client's open document lines from MovProduto into Linhas. Failures come back as strings starting
 * with exp_ rather than as exceptions, so callers must check that prefix before decoding.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace AndroidImportService
{
    public partial class cAUtil
    {
        #region cAUtil_OL_RecolhaDocCli_Ins_1_Composicao
        /// <summary>
        /// Returns the Base64 bytes of a SQLite file whose Composicao table lists the components to
        /// pick for quantidade units of produto, or an exp_ message. Composition rows are filtered
        /// by the start time of the client's open document and gated by QtyCtrl and
        /// ArmazensConsiderar. Each component then becomes one row, or, when it is lot-tracked, one
        /// row per lot drawn from stock until the needed amount is covered.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_Ins_1_Composicao(string sqlServer, string dbName, string uid, string pwd, string utilizador, string produto, decimal quantidade, string armazem, string cliente, string tipo)
        {
            // Holds the result: an exp_ message on failure or the Base64 text on success.
            string ret = "";

            // A failed open returns before any SQLite file is requested, so nothing else exists
            // yet on that path.
            SqlConnection sqlconn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            { sqlconn.Open(); }
            catch (Exception exc)
            { return string.Format("exp_{0}", exc.Message); }

            string filename;
            string stmp;
            // The loop exists only for retries. exp_exists from the file creator repeats the
            // attempt, and every other path leaves through break or return, so the body normally
            // runs once.
            while (true)
            {
                filename = "";
                stmp = "";

                // Returns a SQLite connection string and sets filename to the created file, or
                // returns a message starting with exp_.
                stmp = CriaDBAutil_OL_Tables(sqlconn, "recolhadoccli_ins_1_composicao", dbName, uid, ref filename);
                if (stmp.StartsWith("exp_"))
                {
                    // exp_exists restarts the loop to get another file; any other exp_ message is
                    // returned unchanged after the SQL Server connection is closed.
                    if (stmp.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        sqlconn.Close();
                        sqlconn.Dispose();
                        return stmp;
                    }
                }


                SqlCommand sqlcmd = new SqlCommand();
                sqlcmd.Connection = sqlconn;

                // stmp is a connection string here, since every exp_ answer was handled above.
                SQLiteConnection sqliteconn = new SQLiteConnection(stmp);
                try
                { sqliteconn.Open(); }
                catch (Exception exc)
                {
                    ret = string.Format("exp_{0}", exc.Message);
                    break;
                }
                SQLiteCommand sqlitecmd = new SQLiteCommand();
                sqlitecmd.Connection = sqliteconn;
                try
                {
                    // With the rollback journal and synchronous writes off, the bulk inserts below
                    // run without per-write disk syncs; the file only lives until it is encoded
                    // and deleted further down.
                    sqlitecmd.CommandText = "PRAGMA journal_mode = OFF";
                    sqlitecmd.ExecuteNonQuery();
                    sqlitecmd.CommandText = "PRAGMA synchronous = 0";
                    sqlitecmd.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    sqlitecmd.Dispose();

                    sqliteconn.Close();
                    sqliteconn.Dispose();

                    sqlcmd.Dispose();

                    sqlconn.Close();
                    sqlconn.Dispose();
                    ret = string.Format("exp_{0}", exc.Message);
                    break;
                }


                // Helper used for the open-document, location and balance lookups below; Init
                // receives the same server credentials and user before any other call on it.
                FenraTroGest CWEG = new FenraTroGest();



                CWEG.Init(sqlServer, dbName, uid, pwd, utilizador, "");


                string DtHoraInicioCont;
                string DataAcerto;
                DtHoraInicioCont = "";
                DataAcerto = "";
                // Fills DtHoraInicioCont and DataAcerto by reference from the client's open
                // document of this tipo for this user; DtHoraInicioCont feeds the validity filter
                // on the composition.
                CWEG.GetDataHoraDocAberto(sqlconn, cliente, tipo, utilizador, ref DtHoraInicioCont, ref DataAcerto);

                StringBuilder sb = new StringBuilder();
                StringBuilder sb2 = new StringBuilder();
                sb.Append("Select Codigo, Descricao ");
                sb.Append("From Armazens with (nolock) ");
                sb.Append("Where NumRegisto>0 ");
                sqlcmd.CommandText = sb.ToString();
                sqlcmd.CommandTimeout = MainMod.cmdTimeout;

                // Parameters are declared once and reused: both insert paths below overwrite all
                // twelve values before ExecuteNonQuery, so a row never inherits a value from the
                // previous one.
                sqlitecmd.Parameters.Clear();
                sqlitecmd.Parameters.Add("@NumRegistoMP", DbType.Int32);
                sqlitecmd.Parameters.Add("@Codigo", DbType.String);
                sqlitecmd.Parameters.Add("@Descricao", DbType.String);
                sqlitecmd.Parameters.Add("@Quantidade", DbType.Decimal);
                sqlitecmd.Parameters.Add("@Preco", DbType.Decimal);
                sqlitecmd.Parameters.Add("@Armazem", DbType.String);
                sqlitecmd.Parameters.Add("@Localizacao", DbType.String);
                sqlitecmd.Parameters.Add("@Lote", DbType.String);
                sqlitecmd.Parameters.Add("@CtrlLote", DbType.String);
                sqlitecmd.Parameters.Add("@Existencia", DbType.Decimal);
                sqlitecmd.Parameters.Add("@DataFabrico", DbType.String);
                sqlitecmd.Parameters.Add("@DataValidade", DbType.String);

                // Values bind by parameter name, so the column list and the VALUES list must name
                // the same twelve fields.
                sb2.Append("Insert Into Composicao (");
                sb2.Append("NumRegistoMP,Codigo, Descricao, Quantidade, Preco, Armazem, Localizacao, Lote, CtrlLote, Existencia, DataFabrico, DataValidade ");
                sb2.Append(") Values (");
                sb2.Append("@NumRegistoMP,@Codigo, @Descricao, @Quantidade, @Preco, @Armazem, @Localizacao, @Lote, @CtrlLote, @Existencia, @DataFabrico, @DataValidade ");
                sb2.Append(")");
                sqlitecmd.CommandText = sb2.ToString();

                try
                {
                    string SQLQr2;
                    string SQLG2;

                    string SQL;
                    string SQL2;
                    string SQLPreco;

                    decimal tmpSaldo;
                    decimal swQtd;
                    decimal swQtdcont;
                    decimal totalqtd;
                    decimal totalqtdrest;
                    string wi;

                    SQLQr2 = "";
                    SQLG2 = "";
                    SQL = "";
                    SQL2 = "";
                    SQLPreco = "";
                    tmpSaldo = 0;
                    swQtd = 0;
                    swQtdcont = 0;
                    totalqtd = 0;
                    totalqtdrest = 0;
                    wi = "";


                    totalqtd = quantidade;

                    // Keeps only composition rows valid at the open document's start time, or rows
                    // with no validity window at all (both bounds empty).
                    SQL = " and ((DataInicial<=@DtHoraInicio and Datafinal>=@DtHoraInicio) or (DataInicial='' and Datafinal=''))";
                    DataTable dbtc = new DataTable();
                    SqlCommand sqlc = new SqlCommand();
                    // Only the fixed WHERE fragment is formatted in; the product code and the time
                    // travel as parameters, with null turned into an empty string.
                    sqlc.CommandText = string.Format("select *  from composicao With (NoLock) where produto=@produto {0}", SQL);
                    sqlc.Parameters.AddWithValue("@produto", produto ?? "");
                    sqlc.Parameters.AddWithValue("@DtHoraInicio", DtHoraInicioCont ?? "");
                    sqlc.Connection = sqlconn;
                    SqlDataAdapter adpc = new SqlDataAdapter(sqlc);
                    adpc.Fill(dbtc);

                    // No composition for this product: jump to PF, which still returns the SQLite
                    // file as Base64, just with no Composicao rows.
                    if (dbtc.Rows.Count == 0)
                        goto PF;

                    decimal qtgcontrolar = 0;
                    // QtyCtrl and ArmazensConsiderar are read from the first row only and apply to
                    // every row of the composition.
                    qtgcontrolar = MainMod.drdecimal(dbtc.Rows[0]["QtyCtrl"]);
                    // A positive QtyCtrl acts as a threshold: with QtyCtrl 6 and quantidade 4 no
                    // components are written.
                    if ((qtgcontrolar > 0) && (qtgcontrolar > quantidade))
                        goto PF;

                    string ac = string.Empty;
                    // ArmazensConsiderar restricts the warehouse; an empty value allows any. The
                    // test is a substring check, so the caller's armazem only has to appear
                    // somewhere in the text.
                    ac = dbtc.Rows[0]["ArmazensConsiderar"].ToString().Trim();
                    if (ac.Length > 0)
                    {
                        if (!ac.Contains(armazem))
                            goto PF;
                    }

                    // Example: QtyCtrl 6 and quantidade 14 give totalqtd = Truncate(14 / 6) = 2,
                    // so each component amount is multiplied by 2 and the leftover 2 units add
                    // nothing. With QtyCtrl 0 or less, totalqtd is quantidade itself.
                    if ((qtgcontrolar > 0) && (quantidade >= qtgcontrolar))
                    {
                        totalqtd = Math.Truncate(quantidade / qtgcontrolar);
                    }
                    else
                    {
                        totalqtd = quantidade;
                    }



                    // One pass per composition row. ProdutoComp names the component product, and
                    // quantidade is its amount per unit of totalqtd.
                    foreach (DataRow dblinhatect in dbtc.Rows)
                    {
                        DataTable DBT2 = new DataTable();
                        SqlCommand sqlcdbt2 = new SqlCommand();
                        sqlcdbt2.Connection = sqlconn;
                        // Reads the component's lot flags and its seven sale prices; a component
                        // with no Produtos row is skipped without any insert.
                        sqlcdbt2.CommandText = "Select Codigo,Descricao,Lote,FormulaLote,ControlaDataValidade_Fabrico,Precovenda1,Precovenda2,Precovenda3,Precovenda4,Precovenda5,Precovenda6,Precovenda7 from Produtos With (NoLock) where codigo=@codigo";
                        sqlcdbt2.Parameters.AddWithValue("@codigo", dblinhatect["ProdutoComp"].ToString());
                        SqlDataAdapter adp2 = new SqlDataAdapter(sqlcdbt2);
                        adp2.Fill(DBT2);


                        if (DBT2.Rows.Count > 0)
                        {
                            // Required amount of this component, e.g. 3 per unit with totalqtd 2
                            // gives 6.
                            swQtd = MainMod.drdecimal(dblinhatect["quantidade"]) * totalqtd;

                            foreach (DataRow dblinha2 in DBT2.Rows)
                            {
                                // Lot-tracked components (Lote = 1) are spread across lots; all
                                // others get a single row.
                                if (MainMod.drint(dblinha2["Lote"]) == 1)
                                {
                                    // SQLG2 is cleared per component, while SQLQr2 keeps its
                                    // earlier value unless one of the cases below assigns it;
                                    // together they pick the lot columns and their order.
                                    SQLG2 = "";

                                    // FormulaLote 1 groups by the date and lot columns with no
                                    // ORDER BY; ControlaDataValidade_Fabrico 1 leads with
                                    // DataFabrico, 2 with DataValidade.
                                    if (MainMod.drint(dblinha2["FormulaLote"]) == 1)
                                    {
                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 1)
                                        {
                                            SQLG2 = " group by DataFabrico,Lote,DataValidade";
                                            SQLQr2 = "Distinct DataFabrico,Lote,DataValidade";
                                        }

                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 2)
                                        {
                                            SQLG2 = " group by DataValidade,Lote,DataFabrico";
                                            SQLQr2 = "Distinct DataValidade,Lote,DataFabrico";
                                        }
                                    }

                                    // FormulaLote 2 sorts lots by the leading date descending, so
                                    // the newest date is consumed first.
                                    if (MainMod.drint(dblinha2["FormulaLote"]) == 2)
                                    {
                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 1)
                                        {
                                            SQLG2 = " Order by DataFabrico Desc,Lote,DataValidade";
                                            SQLQr2 = "Distinct DataFabrico,Lote,DataValidade";
                                        }

                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 2)
                                        {
                                            SQLG2 = " Order by DataValidade Desc,Lote,DataFabrico";
                                            SQLQr2 = "Distinct DataValidade,Lote,DataFabrico";
                                        }
                                    }

                                    // FormulaLote 3 sorts by both dates ascending before the lot,
                                    // so the oldest date is consumed first.
                                    if (MainMod.drint(dblinha2["FormulaLote"]) == 3)
                                    {
                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 1)
                                        {
                                            SQLG2 = " Order by DataFabrico,DataValidade,Lote";
                                            SQLQr2 = "Distinct DataFabrico,DataValidade,Lote";
                                        }

                                        if (MainMod.drint(dblinha2["ControlaDataValidade_Fabrico"]) == 2)
                                        {
                                            SQLG2 = " Order by DataValidade,DataFabrico,Lote";
                                            SQLQr2 = "Distinct DataValidade,DataFabrico,Lote";
                                        }
                                    }

                                    // totalqtdrest tracks how much of swQtd is still not assigned
                                    // to a lot.
                                    swQtdcont = 0;
                                    totalqtdrest = swQtd;

                                    wi = "";
                                    // The warehouse on the composition row wins; a blank one falls
                                    // back to the caller's armazem.
                                    wi = dblinhatect["Armazem"].ToString();
                                    if (wi.Trim().Length == 0) wi = armazem;


                                    DataTable DBT3 = new DataTable();
                                    SqlCommand sqlcdbt3 = new SqlCommand();
                                    sqlcdbt3.Connection = sqlconn;
                                    // Only the column list and the GROUP BY or ORDER BY text are
                                    // formatted in, both fixed strings chosen above; codigo and
                                    // armazem are parameters.
                                    sqlcdbt3.CommandText = string.Format("Select {0} from MovProduto with (nolock) where Codigo=@codigo and Armazem=@armazem {1}", SQLQr2, SQLG2);
                                    sqlcdbt3.Parameters.AddWithValue("@codigo", dblinhatect["ProdutoComp"].ToString());
                                    sqlcdbt3.Parameters.AddWithValue("@armazem", wi ?? "");
                                    SqlDataAdapter adp3 = new SqlDataAdapter(sqlcdbt3);
                                    adp3.Fill(DBT3);

                                    foreach (DataRow dblinha3 in DBT3.Rows)
                                    {
                                        // Location of the component in warehouse wi; the balance
                                        // is then taken for that location and this lot.
                                        SQL2 = CWEG.VerLocalizacao(dblinha2["Codigo"].ToString(), wi, "", false, true, sqlconn, "");
                                        tmpSaldo = CWEG.SaldoProduto_STR_PRC(dblinha2["Codigo"].ToString(), wi, SQL2, dblinha3["Lote"].ToString(), "", "", "", "", "", "", "", "", "", "", false);

                                        // Lots with no positive balance or a blank lot code are
                                        // skipped; if the listed lots run out first, the rows
                                        // written cover less than swQtd.
                                        if ((tmpSaldo > 0) && (dblinha3["Lote"].ToString().Trim().Length != 0))
                                        {
                                            sqlitecmd.Parameters["@NumRegistoMP"].Value = dblinhatect["NumRegisto"];
                                            sqlitecmd.Parameters["@Codigo"].Value = dblinha2["Codigo"];
                                            sqlitecmd.Parameters["@Descricao"].Value = dblinha2["Descricao"];
                                            // Provisional value; the allocation step further down
                                            // replaces it with the amount taken from this lot.
                                            sqlitecmd.Parameters["@Quantidade"].Value = (MainMod.drdecimal(dblinhatect["quantidade"]) * totalqtd);


                                            if (MainMod.drint(dblinhatect["PrecoVigora_Comp"]) == 1) // PrecoVigora CP=1 --> Preços no ponto de venda
                                            {
                                                // Builds the column name from the composition's
                                                // price number, e.g. Preco 3 reads the Precovenda3
                                                // column of the Produtos row; a number outside 1 to
                                                // 7 matches no selected column and ends in the
                                                // exp_Armazens error.
                                                SQLPreco = string.Format("PrecoVenda{0}", dblinhatect["Preco"]);
                                                sqlitecmd.Parameters["@Preco"].Value = dblinha2[SQLPreco];
                                            }
                                            else
                                            {
                                                sqlitecmd.Parameters["@Preco"].Value = dblinhatect["PrecoValor"];
                                            }
                                            sqlitecmd.Parameters["@Armazem"].Value = wi;

                                            // An empty location is stored as "0"; SQL2 is
                                            // recomputed at the top of each lot iteration, so this
                                            // does not carry over.
                                            if (SQL2.Trim().Length == 0) SQL2 = "0";
                                            sqlitecmd.Parameters["@Localizacao"].Value = SQL2;

                                            sqlitecmd.Parameters["@Lote"].Value = dblinha3["Lote"];

                                            sqlitecmd.Parameters["@CtrlLote"].Value = "Sim";

                                            // Existencia records the lot's current balance
                                            // alongside the amount taken from it.
                                            tmpSaldo = CWEG.SaldoProduto_STR_PRC(dblinha2["Codigo"].ToString(), wi, SQL2, dblinha3["Lote"].ToString(), "", "", "", "", "", "", "", "", "", "", false);
                                            sqlitecmd.Parameters["@Existencia"].Value = tmpSaldo;

                                            sqlitecmd.Parameters["@DataFabrico"].Value = dblinha3["DataFabrico"];
                                            sqlitecmd.Parameters["@DataValidade"].Value = dblinha3["DataValidade"];


                                            // Takes the smaller of the lot balance and what is
                                            // still needed. Example: need 6 and lot A holds 4, so
                                            // 4 is written and 2 remain; lot B holds 10, so 2 is
                                            // written, the remainder reaches 0 and the lot loop
                                            // stops.
                                            swQtdcont = tmpSaldo;
                                            if (swQtdcont >= totalqtdrest)
                                            {
                                                sqlitecmd.Parameters["@Quantidade"].Value = totalqtdrest;
                                            }
                                            else
                                            {
                                                sqlitecmd.Parameters["@Quantidade"].Value = tmpSaldo;
                                            }
                                            // Reads back the value just chosen, so the remainder
                                            // always matches what was inserted.
                                            totalqtdrest = totalqtdrest - MainMod.drdecimal(sqlitecmd.Parameters["@Quantidade"].Value);



                                            sqlitecmd.ExecuteNonQuery();
                                            // Stops reading lots once the component is covered;
                                            // the outer loops go on with the next component.
                                            if (totalqtdrest <= 0)
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Same warehouse fallback as in the lot branch.
                                    wi = "";
                                    wi = dblinhatect["Armazem"].ToString();
                                    if (wi.Trim().Length == 0) wi = armazem;

                                    sqlitecmd.Parameters["@NumRegistoMP"].Value = dblinhatect["NumRegisto"];
                                    sqlitecmd.Parameters["@Codigo"].Value = dblinhatect["ProdutoComp"];
                                    // The description comes from a separate lookup on produtos by
                                    // the component code.
                                    sqlitecmd.Parameters["@Descricao"].Value = CWEG.ResultaCampo("produtos", "descricao", "codigo", dblinhatect["ProdutoComp"].ToString(), "", sqlconn);


                                    // Without lots the full required amount is written as one row,
                                    // with no check against the balance.
                                    sqlitecmd.Parameters["@Quantidade"].Value = (MainMod.drdecimal(dblinhatect["quantidade"]) * totalqtd);


                                    if (MainMod.drint(dblinhatect["PrecoVigora_Comp"]) == 1) // PrecoVigora CP=1 --> Preços no ponto de venda
                                    {
                                        SQLPreco = string.Format("PrecoVenda{0}", dblinhatect["Preco"]);
                                        sqlitecmd.Parameters["@Preco"].Value = dblinha2[SQLPreco];
                                    }
                                    else
                                    {
                                        sqlitecmd.Parameters["@Preco"].Value = dblinhatect["PrecoValor"];
                                    }
                                    sqlitecmd.Parameters["@Armazem"].Value = wi;


                                    string st5;
                                    // The location is stored as returned, without the "0"
                                    // substitution used in the lot branch.
                                    st5 = CWEG.VerLocalizacao(produto, wi, "", false, true, sqlconn, "");
                                    sqlitecmd.Parameters["@Localizacao"].Value = st5;


                                    // Lote, CtrlLote and both dates stay empty strings for
                                    // products that are not lot-tracked; CtrlLote is "Sim" only in
                                    // the lot branch.
                                    sqlitecmd.Parameters["@Lote"].Value = "";


                                    sqlitecmd.Parameters["@CtrlLote"].Value = "";




                                    // Balance for the component at that location with an empty lot
                                    // argument, stored as Existencia.
                                    tmpSaldo = CWEG.SaldoProduto_STR_PRC(dblinhatect["ProdutoComp"].ToString(), wi, st5, "", "", "", "", "", "", "", "", "", "", "", false);
                                    sqlitecmd.Parameters["@Existencia"].Value = tmpSaldo;

                                    sqlitecmd.Parameters["@DataFabrico"].Value = "";
                                    sqlitecmd.Parameters["@DataValidade"].Value = "";





                                    sqlitecmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure in the composition queries or inserts ends here. The message
                    // gets the exp_Armazens prefix and the loop is left without returning a file.
                    sqlitecmd.Dispose();
                    sqliteconn.Close();
                    sqliteconn.Dispose();

                    sqlcmd.Dispose();

                    sqlconn.Close();
                    sqlconn.Dispose();
                    ret = string.Format("exp_{0} {1}", "Armazens", exc.Message);
                    break;
                }

            // PF is reached both after the loops and from the early exits above; SQL Server and
            // SQLite are closed before the file is read.
            PF:
                sqlconn.Close();
                sqlconn.Dispose();


                sqliteconn.Close();
                sqliteconn.Dispose();

                string szRet = "";

                // The whole SQLite file is loaded into memory and returned as Base64 text, which
                // is about a third larger than the file.
                FileStream fs = System.IO.File.Open(filename, FileMode.Open);
                byte[] btyte = new byte[fs.Length];
                int numByte = fs.Read(btyte, 0, (int)fs.Length);
                szRet = Convert.ToBase64String(btyte);
                fs.Close();
                // The file is deleted once its bytes are held; the encoded content is returned
                // whether or not the delete succeeds.
                try
                {
                    System.IO.File.Delete(filename);
                }
                catch (Exception exc)
                {
                    ret = string.Format("exp_{0}", exc.Message);
                }

                ret = szRet;







                // The success path leaves the retry loop after a single pass.
                break;

            }

            return ret;
        }
        #endregion

        #region cAUtil_OL_RecolhaDocCli_Editar
        /// <summary>
        /// Returns the Base64 bytes of a SQLite file whose Linhas table holds the open lines of a
        /// client's document, or an exp_ message. A line qualifies when it matches tipo, cliente
        /// and utilizador, belongs to a client (clifor 'C'), has no document number yet and is not
        /// closed. Lines are copied in NumRegisto order.
        /// </summary>
        public string AUtil_OL_RecolhaDocCli_Editar(string sqlServer, string dbName, string uid, string pwd, string tipo, string cliente, string utilizador)
        {
            string ret = "";
            SqlConnection sqlconn = new SqlConnection(MainMod.ConnStrManual(sqlServer, dbName, uid, pwd));
            try
            { sqlconn.Open(); }
            catch (Exception exc)
            { return string.Format("exp_{0}", exc.Message); }

            string filename;
            string stmp;
            while (true)
            {
                filename = "";
                stmp = "";

                // Same file-creation and retry contract as the composition method, with a
                // different table set name.
                stmp = CriaDBAutil_OL_Tables(sqlconn, "recolhadoccli_editar", dbName, uid, ref filename);
                if (stmp.StartsWith("exp_"))
                {
                    if (stmp.ToLower() == "exp_exists")
                        continue;
                    else
                    {
                        sqlconn.Close();
                        sqlconn.Dispose();
                        return stmp;
                    }
                }


                SqlCommand sqlcmd = new SqlCommand();
                sqlcmd.Connection = sqlconn;

                SQLiteConnection sqliteconn = new SQLiteConnection(stmp);
                try
                { sqliteconn.Open(); }
                catch (Exception exc)
                {
                    ret = string.Format("exp_{0}", exc.Message);
                    break;
                }
                SQLiteCommand sqlitecmd = new SQLiteCommand();
                sqlitecmd.Connection = sqliteconn;
                try
                {
                    // Same journal and sync settings as the composition method, for fast bulk
                    // inserts.
                    sqlitecmd.CommandText = "PRAGMA journal_mode = OFF";
                    sqlitecmd.ExecuteNonQuery();
                    sqlitecmd.CommandText = "PRAGMA synchronous = 0";
                    sqlitecmd.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    sqlitecmd.Dispose();

                    sqliteconn.Close();
                    sqliteconn.Dispose();

                    sqlcmd.Dispose();

                    sqlconn.Close();
                    sqlconn.Dispose();
                    ret = string.Format("exp_{0}", exc.Message);
                    break;
                }


                StringBuilder sb = new StringBuilder();
                StringBuilder sb2 = new StringBuilder();
                // MovProdutoOutrosDados is left-joined so lines without extra data still appear,
                // with Saft_SerialNumber as an empty string; the inner join to produtos drops
                // lines whose code has no product.
                sb.Append("Select isnull(MovProdutoOutrosDados.Saft_SerialNumber,'') as Saft_SerialNumber, Produtos.Referencia as ProdRef,MovProduto.* ");
                sb.Append(" From MovProduto with (nolock) ");
                sb.Append(" inner join produtos on produtos.codigo=movproduto.Codigo ");
                sb.Append(" left outer join MovProdutoOutrosDados on  MovProdutoOutrosDados.IdentificaMP=MovProduto.Identifica ");

                sb.Append(" Where MovProduto.NumRegisto>0 ");
                // An empty numero together with fechado 'N' selects lines of a document that has
                // been neither numbered nor closed.
                sb.Append(" and MovProduto.tipo=@tipo and MovProduto.terceiro=@cliente and MovProduto.clifor='C' and len(isnull(MovProduto.numero,''))=0 and MovProduto.fechado='N'   and MovProduto.utilizador=@utilizador ");
                sb.Append(" Order by MovProduto.NumRegisto ");
                sqlcmd.CommandText = sb.ToString();
                sqlcmd.CommandTimeout = MainMod.cmdTimeout;

                // Sizes 3, 10 and 2 fix the SQL types sent for tipo, cliente and utilizador.
                sqlcmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                sqlcmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                sqlcmd.Parameters.Add("@utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                sqlitecmd.Parameters.Clear();


                // The column list and the VALUES list must name the same parameters; each one is
                // added below before the insert runs.
                sb2.Append("Insert into Linhas (NumRegistoMP, Identifica,Codigo,Descricao,IvaTabela,IvaTaxa, Armazem,Localizacao,Lote,Estacao,Sexo,Referencia,Modelo,Cor,Tamanho, Comprimento, Fornecedor, Preco, Quantidade, PVPAplicado, Desconto1,Desconto2, Desconto3, UnidadeVenda, Vendedor, Observacoes, SAFT_SerialNumber) ");
                sb2.Append(" VALUES (");
                sb2.Append(" @NumRegistoMP, @Identifica, @Codigo, @Descricao, @IvaTabela, @IvaTaxa, @Armazem, @Localizacao, @Lote, @Estacao, @Sexo, @Referencia, @Modelo, @Cor, @Tamanho, @Comprimento, @Fornecedor, @Preco, @Quantidade, @PVPAplicado, @Desconto1, @Desconto2, @Desconto3, @UnidadeVenda, @Vendedor, @Observacoes, @Saft_SerialNumber) ");

                sqlitecmd.Parameters.Add("@Identifica", DbType.String);
                sqlitecmd.Parameters.Add("@NumRegistoMP", DbType.Int32);
                sqlitecmd.Parameters.Add("@Codigo", DbType.String);
                sqlitecmd.Parameters.Add("@Descricao", DbType.String);
                sqlitecmd.Parameters.Add("@IvaTabela", DbType.String);
                sqlitecmd.Parameters.Add("@IvaTaxa", DbType.Decimal);
                sqlitecmd.Parameters.Add("@IvaIncluido", DbType.Int32);
                sqlitecmd.Parameters.Add("@Armazem", DbType.String);
                sqlitecmd.Parameters.Add("@Localizacao", DbType.String);
                sqlitecmd.Parameters.Add("@Lote", DbType.String);
                sqlitecmd.Parameters.Add("@Estacao", DbType.String);
                sqlitecmd.Parameters.Add("@Sexo", DbType.String);
                sqlitecmd.Parameters.Add("@Referencia", DbType.String);
                sqlitecmd.Parameters.Add("@Modelo", DbType.String);
                sqlitecmd.Parameters.Add("@Cor", DbType.String);
                sqlitecmd.Parameters.Add("@Tamanho", DbType.String);
                sqlitecmd.Parameters.Add("@Comprimento", DbType.String);
                sqlitecmd.Parameters.Add("@Fornecedor", DbType.String);
                sqlitecmd.Parameters.Add("@Preco", DbType.Decimal);
                sqlitecmd.Parameters.Add("@Quantidade", DbType.Decimal);
                sqlitecmd.Parameters.Add("@PVPAplicado", DbType.String);
                sqlitecmd.Parameters.Add("@Desconto1", DbType.Decimal);
                sqlitecmd.Parameters.Add("@Desconto2", DbType.Decimal);
                sqlitecmd.Parameters.Add("@Desconto3", DbType.Decimal);
                sqlitecmd.Parameters.Add("@UnidadeVenda", DbType.String);
                sqlitecmd.Parameters.Add("@Vendedor", DbType.String);
                sqlitecmd.Parameters.Add("@Observacoes", DbType.String);
                sqlitecmd.Parameters.Add("@Saft_SerialNumber", DbType.String);
                sqlitecmd.CommandText = sb2.ToString();

                try
                {
                    // Rows are streamed and inserted one at a time while the reader stays open on
                    // the SQL Server connection.
                    SqlDataReader sqlrdr = sqlcmd.ExecuteReader();
                    while (sqlrdr.Read())
                    {
                        try
                        {
                            // Identifica and NumRegisto carry the source line's keys into the
                            // SQLite row.
                            sqlitecmd.Parameters["@Identifica"].Value = sqlrdr["Identifica"];
                            sqlitecmd.Parameters["@NumRegistoMP"].Value = sqlrdr["NumRegisto"];
                            sqlitecmd.Parameters["@Codigo"].Value = sqlrdr["Codigo"];
                            sqlitecmd.Parameters["@Descricao"].Value = sqlrdr["Descricao"];
                            sqlitecmd.Parameters["@IvaTabela"].Value = sqlrdr["IvaTabela"];
                            sqlitecmd.Parameters["@IvaTaxa"].Value = sqlrdr["IvaTaxa"];
                            sqlitecmd.Parameters["@Armazem"].Value = sqlrdr["Armazem"];
                            sqlitecmd.Parameters["@Localizacao"].Value = sqlrdr["Localizacao"];
                            sqlitecmd.Parameters["@Lote"].Value = sqlrdr["Lote"];
                            sqlitecmd.Parameters["@Estacao"].Value = sqlrdr["Estacao"];
                            sqlitecmd.Parameters["@Sexo"].Value = sqlrdr["Sexo"];
                            sqlitecmd.Parameters["@Referencia"].Value = sqlrdr["Referencia"];
                            sqlitecmd.Parameters["@Modelo"].Value = sqlrdr["Modelo"];
                            sqlitecmd.Parameters["@Cor"].Value = sqlrdr["Cor"];
                            sqlitecmd.Parameters["@Tamanho"].Value = sqlrdr["Tamanho"];
                            sqlitecmd.Parameters["@Comprimento"].Value = sqlrdr["Comprimento"];
                            // Fornecedor is copied from Fornece only when the product's Referencia
                            // is "1"; otherwise it is blank.
                            if (sqlrdr["ProdRef"].ToString() == "1")
                            {
                                sqlitecmd.Parameters["@Fornecedor"].Value = sqlrdr["Fornece"];
                            }
                            else
                            {
                                sqlitecmd.Parameters["@Fornecedor"].Value = "";
                            }
                            // Source and target names differ: PrecoAplicado goes to Preco,
                            // QuantNormal to Quantidade, DescontoPer1 to 3 to Desconto1 to 3,
                            // Unidade to UnidadeVenda and ObsLinha to Observacoes.
                            sqlitecmd.Parameters["@Preco"].Value = sqlrdr["PrecoAplicado"];
                            sqlitecmd.Parameters["@Quantidade"].Value = sqlrdr["QuantNormal"];
                            sqlitecmd.Parameters["@PVPAplicado"].Value = sqlrdr["PVPAplicado"];
                            sqlitecmd.Parameters["@Desconto1"].Value = sqlrdr["DescontoPer1"];
                            sqlitecmd.Parameters["@Desconto2"].Value = sqlrdr["DescontoPer2"];
                            sqlitecmd.Parameters["@Desconto3"].Value = sqlrdr["DescontoPer3"];
                            sqlitecmd.Parameters["@UnidadeVenda"].Value = sqlrdr["Unidade"];
                            sqlitecmd.Parameters["@Vendedor"].Value = sqlrdr["Vendedor"];
                            sqlitecmd.Parameters["@Observacoes"].Value = sqlrdr["ObsLinha"];
                            sqlitecmd.Parameters["@Saft_SerialNumber"].Value = sqlrdr["Saft_SerialNumber"];
                            sqlitecmd.ExecuteNonQuery();
                        }
                        catch (Exception exc)
                        {
                            // A failed line closes the reader and both connections, then returns
                            // at once with the exp_Linhas message.
                            sqlrdr.Close();

                            sqlitecmd.Dispose();
                            sqliteconn.Close();
                            sqliteconn.Dispose();

                            sqlcmd.Dispose();

                            sqlconn.Close();
                            sqlconn.Dispose();
                            ret = string.Format("exp_{0} {1}", "Linhas", exc.Message);
                            return ret;
                        }
                    }
                    sqlrdr.Close();
                }
                catch (Exception exc)
                {
                    // Reached when the query itself fails; leaves the loop with the exp_Linhas
                    // message instead of returning directly.
                    sqlitecmd.Dispose();
                    sqliteconn.Close();
                    sqliteconn.Dispose();

                    sqlcmd.Dispose();

                    sqlconn.Close();
                    sqlconn.Dispose();
                    ret = string.Format("exp_{0} {1}", "Linhas", exc.Message);
                    break;
                }


                // Both connections are closed before the file is opened for reading.
                sqlconn.Close();
                sqlconn.Dispose();


                sqlitecmd.Dispose();
                sqliteconn.Close();
                sqliteconn.Dispose();

                string szRet = "";

                // Same read, encode and delete sequence as the composition method.
                FileStream fs = System.IO.File.Open(filename, FileMode.Open);
                byte[] btyte = new byte[fs.Length];
                int numByte = fs.Read(btyte, 0, (int)fs.Length);
                szRet = Convert.ToBase64String(btyte);
                fs.Close();
                try
                {
                    System.IO.File.Delete(filename);
                }
                catch (Exception exc)
                {
                    ret = string.Format("exp_{0}", exc.Message);
                }

                ret = szRet;






                break;

            }

            return ret;
        }
        #endregion
    }
}
