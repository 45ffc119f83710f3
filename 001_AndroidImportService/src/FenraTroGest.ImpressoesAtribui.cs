/*
 * Checks that a print layout has the fields a document needs, opens a connection to a
 * previous-year database whose settings are stored in ParamGeral, and fills the TransaAtrib work
 * table with the documents allocated to or from a given document. The two layout checks read
 * TabTipoMov to learn a movement type's module, then query pCampos or pdocumentos for the layout
 * code passed as Papel, and throw an exception with a message when the layout lacks fields.
 * Impressoes_PreparaAtribui opens its own connections from the given credentials and calls the
 * previous-year method to reach documents missing from the current year's table. It then rebuilds
 * TransaAtrib from either LinRec rows or Atribui rows. TransaAtrib is emptied with no filter on
 * each call, so it holds only the result of the last call.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Returns true unless three things hold together: the document has a value in TabIva5 or
        /// TabIva6, layout Papel has an enabled field matching one of the TaxIva1 to TaxIva4
        /// patterns, and layout Papel has no enabled TaxIva5 or TaxIva6 field. In that case it
        /// throws rather than returning false. Tipo picks the table: codes longer than three
        /// characters use MovProcessos, and shorter codes use MovCliente, MovFornece, MovCaixa or
        /// MovBanco according to the module in TabTipoMov. Any other module leaves the table empty,
        /// and the method returns true without further queries.
        /// </summary>
        public static bool Assinatura_VerificaIvas_Doc_Layout(SqlConnection conn, string Tipo, string Numero, string Ano, string Papel)
        {
            bool b = true;
            // A single command serves every query here. Its parameters are cleared between query
            // groups, and the finally block disposes it.
            SqlCommand sqlC = new SqlCommand();

            try
            {
                string Tabela = "";

                sqlC.Connection = conn;

                // Codes longer than three characters skip TabTipoMov entirely. For example, a
                // four-character code goes straight to MovProcessos.
                if (Tipo.Length > 3)
                {
                    Tabela = "MovProcessos";
                }
                else
                {
                    // Quotes in Tipo are doubled, so a code containing an apostrophe stays inside
                    // the SQL literal. The result is turned into text before the module
                    // comparisons below.
                    string TipoModulo = MainMod.GetFieldValue(sqlC, string.Format("Select Modulo from TabTipoMov With (NoLock) Where Codigo='{0}'", Tipo.Replace("'", "''"))).ToString();
                    // CL and FC share MovCliente, FO and FF share MovFornece, and only CA and BA
                    // map to the two remaining tables.
                    if (TipoModulo.Equals("CL") || TipoModulo.Equals("FC"))
                    {
                        Tabela = "MovCliente";
                    }
                    else
                    {
                        if (TipoModulo.Equals("FO") || TipoModulo.Equals("FF"))
                        {
                            Tabela = "MovFornece";
                        }
                        else
                        {
                            if (TipoModulo.Equals("CA"))
                            {
                                Tabela = "MovCaixa";
                            }
                            else
                            {
                                if (TipoModulo.Equals("BA"))
                                {
                                    Tabela = "MovBanco";
                                }
                            }
                        }
                    }
                }
                // When no module matched, the table name stays empty, no further query runs, and b
                // keeps its initial true.
                if (Tabela.Trim().Length > 0)
                {
                    bool PreencheVal5Val6 = false;
                    // The table name has to be placed into the text, because SQL cannot take a
                    // table name as a parameter. The document key goes in as parameters.
                    sqlC.CommandText = string.Format("Select TabIva5, TabIva6 from {0} Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", Tabela);
                    sqlC.Parameters.Add("@Tipo", SqlDbType.VarChar, 10).Value = Tipo;
                    sqlC.Parameters.Add("@Numero", SqlDbType.VarChar, 10).Value = Numero;
                    sqlC.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    SqlDataReader dr = sqlC.ExecuteReader();
                    // Only the first row is read. If the document is not found, PreencheVal5Val6
                    // stays false and the layout is never examined.
                    if (dr.Read())
                    {
                        // Trim makes a whitespace-only TabIva5 or TabIva6 count as empty, so only
                        // a real value triggers the layout check.
                        if (dr["TabIva5"].ToString().Trim().Length > 0 || dr["TabIva6"].ToString().Trim().Length > 0)
                        {
                            PreencheVal5Val6 = true;
                        }
                    }
                    // The reader must be closed before the same command runs another
                    // ExecuteReader, because a connection allows only one open reader unless
                    // multiple active result sets are enabled.
                    dr.Close();
                    dr.Dispose();
                    if (PreencheVal5Val6)
                    {
                        bool ExisteValIvaConcatenadoPapel = false;

                        // Clearing removes @Tipo, @Numero and @Ano. Both pCampos queries that
                        // follow then carry only @CodigoDoc, which is added once and reused.
                        sqlC.Parameters.Clear();
                        sqlC.Parameters.Add("@CodigoDoc", SqlDbType.VarChar, 2).Value = Papel;
                        sqlC.CommandText = "Select top 1 FieldID " +
                                            " from pCampos With (NoLock) " +
                                            " where CodigoDoc=@CodigoDoc and Enabled=1 and (FieldID like '%.TaxIva1%' or FieldID like '%.TaxIva2%' or FieldID like '%.TaxIva3' or FieldID like '%.TaxIva4%') ";
                        dr = sqlC.ExecuteReader();
                        if (dr.Read())
                        {
                            ExisteValIvaConcatenadoPapel = true;
                        }
                        dr.Close();
                        dr.Dispose();
                        // The TaxIva5/TaxIva6 test runs only for layouts that already print the
                        // first IVA positions. A layout with none of those fields passes
                        // unchanged.
                        if (ExisteValIvaConcatenadoPapel)
                        {
                            sqlC.CommandText = "Select top 1 FieldID " +
                                            " from pCampos With (NoLock) " +
                                            " where CodigoDoc=@CodigoDoc and Enabled=1 and (FieldID like '%.TaxIva5%' or FieldID like '%.TaxIva6%') ";
                            dr = sqlC.ExecuteReader();
                            // No enabled TaxIva5 or TaxIva6 field for this layout means the layout
                            // cannot print the extra IVA summary lines, so b becomes false.
                            if (!dr.Read())
                            {
                                b = false;
                            }
                            dr.Close();
                            dr.Dispose();

                            // This is the only place b becomes false, and it is turned into an
                            // exception at once. The method therefore either returns true or
                            // throws.
                            if (!b)
                            {
                                throw new System.Exception("O documento de impressão não está preparado para imprimir valores do resumo de IVA para as posição 5 ou 6.");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every error, including the layout message above, is rethrown as a new exception
                // carrying only the message with "exp_" prefixed. For example, the layout error
                // surfaces as "exp_O documento de impressão…".
                throw new System.Exception(string.Format("exp_{0}", ex.Message));
            }
            finally
            {
                sqlC.Dispose();
            }
            return b;
        }
        /// <summary>
        /// Checks the layout of a client document type that issues receipts. The PCampos count runs
        /// only when TipoMov's module is CL, TabTipoMov.Recibo is 1 and the layout's
        /// pdocumentos.Recibo is 1. A count of exactly 1 raises an exception whose message already
        /// starts with exp_. Every other path returns true.
        /// </summary>
        public static bool VerificaLayoutRecibo(SqlConnection conn, string TipoMov, string Papel)
        {
            bool b = true;
            SqlCommand sqlC = new SqlCommand();
            try
            {
                sqlC.Connection = conn;
                string Modulo = "";
                int Recibo = 0;

                // IsNull turns a null Recibo into 0 before it is read. If TipoMov has no row,
                // Modulo stays empty and no further check runs.
                sqlC.CommandText = "Select Modulo,MRecibo=IsNull(Recibo,0) from TabTipoMov With (NoLock) where Codigo=@Tipo";
                sqlC.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = TipoMov;
                SqlDataReader dr = sqlC.ExecuteReader();
                // Only the first row of TabTipoMov is read. Modulo and Recibo keep their defaults
                // of an empty string and 0 when there is none.
                if (dr.Read())
                {
                    Modulo = dr["Modulo"].ToString();
                    Recibo = MainMod.drint(dr["MRecibo"]);
                }
                dr.Close();
                dr.Dispose();

                // Only the CL module is checked here. FC, which the IVA check groups with CL, does
                // not enter this branch.
                if (Modulo.Equals("CL"))
                {
                    if (Recibo == 1)
                    {
                        int iRecibo = 0;

                        // The @Tipo parameter is dropped so that only @CodigoDoc goes with the
                        // pdocumentos query.
                        sqlC.Parameters.Clear();
                        sqlC.Parameters.Add("@CodigoDoc", SqlDbType.VarChar, 2).Value = Papel;
                        sqlC.CommandText = "select MRecibo=isnull(Recibo,0) from pdocumentos With (NoLock) where codigo=@CodigoDoc ";
                        // ExecuteScalar returns the first column of the first row. The value is
                        // converted with drint and compared with 1 below.
                        iRecibo = MainMod.drint(sqlC.ExecuteScalar());

                        if (iRecibo == 1)
                        {
                            // This count runs through GetFieldValue on the connection, with Papel
                            // quoted inline and a null Papel replaced by an empty string. Four
                            // FieldIDs are counted. For example, a layout with only
                            // Recibos.DataPrint gives 1 and throws, while one with both DataPrint
                            // fields gives 2 and passes.
                            int iExisteCampos = MainMod.drint(MainMod.GetFieldValue(conn, string.Format("Select count(*) from PCampos Where CodigoDoc='{0}' and (" +
                                                                                                "FieldID='MovCliente.DataPrint' or FieldID='MovCliente.TotalDocPrint' or FieldID='Recibos.DataPrint' or FieldID='Recibos.TotalGeralPrint') ", (Papel ?? "").Replace("'", "''"))));
                            if (iExisteCampos == 1)
                            {
                                throw new System.Exception(string.Format("exp_O Documento de impressão [{0}] não está com a definição DataPrint/TotalDocPrint.\r\nFavor de contactar o Supervisor ou o fornecedor do programa.", Papel));
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // A bare throw keeps the original stack trace. The message thrown above already
                // carries its exp_ prefix.
                throw;
            }
            finally
            {
                sqlC.Dispose();
            }
            // Nothing in the method assigns b after its initialisation, so any call that does not
            // throw returns true.
            return b;
        }
        /// <summary>
        /// Returns an open connection to the previous-year database described in ParamGeral.
        /// Returns null when ParamGeral has no row, or when its server, database or user name is
        /// blank. The caller owns the returned connection and has to close it. The conn passed in
        /// must already be open, because the ParamGeral query runs on it.
        /// </summary>
        public static SqlConnection Wellenor_Abre_Connexao_AnoAnterior(SqlConnection conn)
        {
            SqlConnection connAnoAnt = null;
            SqlCommand sqlC = new SqlCommand();
            try
            {
                string AnoAntServer = "";
                string AnoAntEmpresa = "";
                string AnoAntUID = "";
                string AnoAntPass = "";

                // CSSL decrypts only the stored password. The other three settings are used
                // exactly as stored.
                CSSL sslDecript = new CSSL();

                sqlC.Connection = conn;
                sqlC.CommandText = "Select AnoAntServer,AnoAntEmpresa,AnoAntUID,AnoAntPass from ParamGeral With (NoLock)";
                SqlDataReader dr = sqlC.ExecuteReader();
                // Only the first ParamGeral row is read. With no row, all four values stay empty
                // and the method returns null.
                if (dr.Read())
                {
                    AnoAntServer = dr["AnoAntServer"].ToString();
                    AnoAntEmpresa = dr["AnoAntEmpresa"].ToString();
                    AnoAntUID = dr["AnoAntUID"].ToString();
                    // MainMod.assembly is passed to Decrypt together with the stored text. The
                    // decrypted result is used directly in the connection string.
                    AnoAntPass = sslDecript.Decrypt(dr["AnoAntPass"].ToString(), MainMod.assembly);
                }
                dr.Close();
                dr.Dispose();

                // The password is not tested, so a blank password still produces a connection
                // attempt. If server and database are set but the user name is blank, the method
                // returns null without opening anything.
                if (AnoAntServer.Trim().Length > 0 && AnoAntEmpresa.Trim().Length > 0 && AnoAntUID.Trim().Length > 0)
                {
                    connAnoAnt = new SqlConnection(MainMod.ConnStrManual(AnoAntServer, AnoAntEmpresa, AnoAntUID, AnoAntPass));
                    // A failure to open is not caught here and reaches the caller through the
                    // rethrow below.
                    connAnoAnt.Open();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
            }
            return connAnoAnt;
        }
        /// <summary>
        /// Rebuilds TransaAtrib for the document identified by Tipo, Numero and Ano, but only for
        /// client or supplier modules. If LinRec has lines for the document, each line becomes a
        /// row. Otherwise Atribui is read twice: first the rows where the document is on the
        /// Tipo0/Num0/Ano0 side, then the rows where it is on the Tipo1/Num1/Ano1 side. For each
        /// referenced document, TotalDoc, SaldoDoc, NumDocAT and ATCUD come from the current year's
        /// table, or from the previous-year database when the document is absent there.
        /// </summary>
        public static void Impressoes_PreparaAtribui(string sqlServer, string sqlDbName, string sqlLogin, string sqlPassword, string Tipo, string Numero, string Ano, string UtilizC)
        {
            // Two connections to the same database are needed. sqlC1 keeps a reader open for the
            // whole loop while sqlC2 inserts one row per record, and a single connection cannot
            // run another command while a reader is open.
            SqlConnection connC1 = new SqlConnection(MainMod.ConnStrManual(sqlServer, sqlDbName, sqlLogin, sqlPassword));
            SqlConnection connC2 = new SqlConnection(MainMod.ConnStrManual(sqlServer, sqlDbName, sqlLogin, sqlPassword));
            SqlConnection connAnoAnt = null;
            SqlCommand sqlC1 = new SqlCommand();
            // sqlCAnoAnt runs its lookups while dr1 is still open, so it uses a third connection,
            // connAnoAnt.
            SqlCommand sqlCAnoAnt = new SqlCommand();
            SqlCommand sqlC2 = new SqlCommand();
            try
            {
                connC1.Open();
                connC2.Open();

                string CliFor = "";
                string Tabela = "";
                string TipoModulo = "";

                sqlC1.Connection = connC1;
                // Only the CL/FC and FO/FF modules set CliFor and Tabela. Any other module, or a
                // type missing from TabTipoMov, leaves CliFor empty.
                TipoModulo = MainMod.GetFieldValue(sqlC1, string.Format("Select Modulo from TabTipoMov With (NoLock) Where Codigo='{0}'", (Tipo ?? "").Replace("'", "''"))).ToString();
                if (TipoModulo.Equals("CL") || TipoModulo.Equals("FC"))
                {
                    CliFor = "C";
                    Tabela = "MovCliente";
                }
                else
                {
                    if (TipoModulo.Equals("FO") || TipoModulo.Equals("FF"))
                    {
                        CliFor = "F";
                        Tabela = "MovFornece";
                    }
                }
                // Returning here still runs the finally block, which closes connC1 and connC2
                // opened above. connAnoAnt is still null at this point, so it is skipped.
                if (CliFor.Equals("")) return;

                // Tenta abrir a connexão do Ano Anterior (caso esteja definida na Definição da Empresa).
                try
                {
                    // Any error from the previous-year lookup, including a failed Open, is
                    // swallowed, and connAnoAnt stays null so the fallback below is used.
                    connAnoAnt = Wellenor_Abre_Connexao_AnoAnterior(connC1);
                }
                catch
                {
                }
                if (connAnoAnt == null)
                {
                    // The fallback points at the current database. A lookup for a document that is
                    // absent from the current table then queries the same table again, finds no
                    // row, and that line gets no TransaAtrib row.
                    connAnoAnt = new SqlConnection(MainMod.ConnStrManual(sqlServer, sqlDbName, sqlLogin, sqlPassword));
                }
                // A connection returned by Wellenor_Abre_Connexao_AnoAnterior is already open. Only
                // the fallback connection created above needs opening.
                if (connAnoAnt.State == ConnectionState.Closed)
                {
                    connAnoAnt.Open();
                }

                // RecibosLinhas
                bool Processado = MainMod.drint(MainMod.GetFieldValue(sqlC1, string.Format("Select Count(NumRegisto) from LinRec Where TipoRec='{0}' and NumRec='{1}' and AnoRec='{2}'", (Tipo ?? "").Replace("'", "''"), (Numero ?? "").Replace("'", "''"), (Ano ?? "").Replace("'", "''")))) > 0;

                // The Processado flag above is true when LinRec has at least one line for this
                // TipoRec/NumRec/AnoRec. It is counted on sqlC1 before any parameters are added to
                // that command.
                sqlC2.Connection = connC2;                
                sqlC2.CommandText = "Delete from TransaAtrib";
                // Every row is removed, not only the rows for this document or for UtilizC, so
                // after the call the table holds only this call's result.
                sqlC2.ExecuteNonQuery();

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // The insert text is built once and executed once for each accepted source row.
                // Only the parameter values change between executions.
                sb.AppendLine("Insert Into TransaAtrib (");
                sb.AppendLine("Clifor, NumRec, TipoRec, AnoRec, Data, DataFor, Numero, NumeroFor, Tipo, TotalDoc, SaldoDoc, ValAtrib, Utilizador, DescTipo, NumDocAT, ATCUD");
                sb.AppendLine(") values (");
                sb.AppendLine("@Clifor, @NumRec, @TipoRec, @AnoRec, @Data, @DataFor, @Numero, @NumeroFor, @Tipo, @TotalDoc, @SaldoDoc, @ValAtrib, @Utilizador, @DescTipo,  @NumDocAT, @ATCUD");
                sb.AppendLine(") ");

                sqlC2.CommandText = sb.ToString();
                // These first four values stay fixed for every row: the C/F side and the key of
                // the document being prepared.
                sqlC2.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                sqlC2.Parameters.Add("@NumRec", SqlDbType.VarChar, 8).Value = Numero;
                sqlC2.Parameters.Add("@TipoRec", SqlDbType.VarChar, 3).Value = Tipo;
                sqlC2.Parameters.Add("@AnoRec", SqlDbType.VarChar, 4).Value = Ano;
                // The remaining parameters are created without values and are filled for each row
                // read below. Values left from a previous row stay in place until they are
                // overwritten.
                sqlC2.Parameters.Add("@Data", SqlDbType.VarChar, 10);
                sqlC2.Parameters.Add("@DataFor", SqlDbType.VarChar, 10);
                sqlC2.Parameters.Add("@Numero", SqlDbType.VarChar, 8);
                sqlC2.Parameters.Add("@NumeroFor", SqlDbType.VarChar, 8);
                sqlC2.Parameters.Add("@Tipo", SqlDbType.VarChar, 3);
                sqlC2.Parameters.Add("@TotalDoc", SqlDbType.Money);
                sqlC2.Parameters.Add("@SaldoDoc", SqlDbType.Money);
                sqlC2.Parameters.Add("@ValAtrib", SqlDbType.Money);
                sqlC2.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2);
                sqlC2.Parameters.Add("@DescTipo", SqlDbType.VarChar, 30);
                sqlC2.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30);
                // ATCUD is sent as text, matching the varchar(1000) conversion the selects apply
                // to the stored ATCUD.
                sqlC2.Parameters.Add("@ATCUD", SqlDbType.Text);

                // Lines recorded in LinRec take precedence. Atribui is read only when LinRec has
                // none for this document.
                if (Processado)
                {
                    sb = new System.Text.StringBuilder();
                    // The inner join to TabTipoMov drops any LinRec line whose Tipo has no
                    // TabTipoMov row.
                    sb.AppendLine("Select LinRec.clifor,LinRec.tipo,LinRec.data,LinRec.Ano,LinRec.Num,LinRec.datafor,LinRec.numerofor,LinRec.valor,LinRec.Processado");
                    sb.AppendLine(",MTipoDescricao=IsNull(TabTipoMov.Descricao,'') ");
                    sb.AppendLine(",MTipoTipoMovClassifica=IsNull(TabTipoMov.TipoMovClassifica,'') ");
                    // MExisteDoc counts matching documents in the current year's table. A count of
                    // 0 sends that line to the previous-year lookup.
                    sb.AppendFormat(",MExisteDoc=(Select Count(*) from {0} as MMov With (NoLock) WHERE MMov.Tipo=LinRec.Tipo and MMov.Numero=LinRec.Num and MMov.Ano=LinRec.Ano)\r\n", Tabela);
                    // IsNull supplies 0 and empty defaults when the left join finds no document.
                    // In that case MExisteDoc is 0, so the defaults are never inserted.
                    sb.AppendLine(",IsNull(MovTerceiro.TotalDoc,0) as AtribTotalDoc, IsNull(MovTerceiro.SaldoDoc,0) as AtribSaldoDoc, IsNull(MovTerceiro.NumDocAT, '') as AtribNumDocAT ");
                    sb.AppendLine(",IsNull(Convert(varchar (1000), MovTerceiro.ATCUD),'') as AtribATCud ");
                    sb.AppendLine(" from LinRec With (NoLock) ");
                    sb.AppendLine(" Inner join TabTipoMov on TabTipoMov.Codigo=LinRec.Tipo ");
                    sb.AppendFormat("Left Outer Join {0} as MovTerceiro With (NoLock) on MovTerceiro.Tipo = LinRec.Tipo and MovTerceiro.Numero = LinRec.Num and MovTerceiro.Ano = LinRec.Ano \r\n", Tabela);
                    sb.AppendLine(" where LinRec.tiporec=@Tipo and LinRec.numrec= @Numero and LinRec.anorec= @Ano ");
                    sb.AppendLine(" order by LinRec.data,LinRec.tipo,LinRec.num ");

                    // These parameters are added to sqlC1, which carried none when Processado was
                    // counted.
                    sqlC1.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlC1.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlC1.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                    sqlC1.CommandText = sb.ToString();
                    // dr1 stays open on connC1 until the loop ends. Every insert goes through
                    // sqlC2 on connC2.
                    SqlDataReader dr1 = sqlC1.ExecuteReader();
                    while(dr1.Read())
                    {
                        sqlC2.Parameters["@Data"].Value = dr1["Data"].ToString();
                        sqlC2.Parameters["@DataFor"].Value = dr1["DataFor"].ToString();
                        sqlC2.Parameters["@Numero"].Value = dr1["Num"].ToString();
                        sqlC2.Parameters["@NumeroFor"].Value = dr1["NumeroFor"].ToString();
                        sqlC2.Parameters["@Tipo"].Value = dr1["Tipo"].ToString();
                        sqlC2.Parameters["@ValAtrib"].Value = dr1["Valor"];

                        if (MainMod.drint(dr1["MExisteDoc"]) > 0)
                        {
                            sqlC2.Parameters["@TotalDoc"].Value = dr1["AtribTotalDoc"];
                            sqlC2.Parameters["@SaldoDoc"].Value = dr1["AtribSaldoDoc"];
                            // For clients, the balance is reduced by the line amount only when
                            // Processado is N, while for suppliers it is always reduced. For
                            // example, SaldoDoc 100 and Valor 30 give 70 for a supplier or an
                            // unprocessed client line, and 100 for a processed client line.
                            if (CliFor.Equals("C"))
                            {
                                if (dr1["Processado"].ToString().Equals("N"))
                                {
                                    sqlC2.Parameters["@SaldoDoc"].Value = MainMod.drdecimal(dr1["AtribSaldoDoc"]) - MainMod.drdecimal(dr1["Valor"]);
                                }
                            }
                            if (CliFor.Equals("F"))
                            {
                                sqlC2.Parameters["@SaldoDoc"].Value = MainMod.drdecimal(dr1["AtribSaldoDoc"]) - MainMod.drdecimal(dr1["Valor"]);
                            }
                            sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                            sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                            sqlC2.Parameters["@NumDocAT"].Value = dr1["AtribNumDocAT"].ToString();
                            // When the document has no stored NumDocAT, the value comes from a
                            // helper that is given the type's TipoMovClassifica, the type, the
                            // number and the year.
                            if (dr1["AtribNumDocAT"].ToString().Equals(""))
                            {
                                sqlC2.Parameters["@NumDocAT"].Value = Wellenor_GetNumDocAT_(dr1["MTipoTipoMovClassifica"].ToString(), dr1["Tipo"].ToString(), dr1["Num"].ToString(), dr1["Ano"].ToString());
                            }
                            sqlC2.Parameters["@ATCUD"].Value = dr1["AtribATCud"].ToString();
                            // In the LinRec branch the insert sits inside each found path, so a
                            // line whose document exists in neither year produces no row.
                            sqlC2.ExecuteNonQuery();
                        }
                        else
                        {
                            // The lookup command is reset for every line: its parameters are
                            // cleared and added again with that line's type, number and year.
                            sqlCAnoAnt.Connection = connAnoAnt;
                            sqlCAnoAnt.CommandText = string.Format("SELECT TOTALDOC,SALDODOC,NumDocAT, ATCUD FROM {0} With (NoLock) WHERE TIPO=@Tipo AND NUMERO=@Numero AND ANO=@Ano", Tabela);
                            sqlCAnoAnt.Parameters.Clear();
                            sqlCAnoAnt.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = dr1["Tipo"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = dr1["Num"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = dr1["Ano"].ToString();
                            SqlDataReader drAnoAnt = sqlCAnoAnt.ExecuteReader();
                            // The balance rules of the current-year path are repeated here on the
                            // previous-year values, with the same client/supplier split.
                            if (drAnoAnt.Read())
                            {
                                sqlC2.Parameters["@TotalDoc"].Value = drAnoAnt["TotalDoc"];
                                sqlC2.Parameters["@SaldoDoc"].Value = drAnoAnt["SaldoDoc"];
                                if (CliFor.Equals("C"))
                                {
                                    if (dr1["Processado"].ToString().Equals("N"))
                                    {
                                        sqlC2.Parameters["@SaldoDoc"].Value = MainMod.drdecimal(drAnoAnt["SaldoDoc"]) - MainMod.drdecimal(dr1["Valor"]);
                                    }
                                }
                                if (CliFor.Equals("F"))
                                {
                                    sqlC2.Parameters["@SaldoDoc"].Value = MainMod.drdecimal(drAnoAnt["SaldoDoc"]) - MainMod.drdecimal(dr1["Valor"]);
                                }
                                sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                                sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                                // The reader's name lookup falls back to a case-insensitive match,
                                // so NumDocAt and ATCud find the NumDocAT and ATCUD columns.
                                sqlC2.Parameters["@NumDocAT"].Value = drAnoAnt["NumDocAt"].ToString();
                                if (drAnoAnt["NumDocAT"].ToString().Equals(""))
                                {
                                    sqlC2.Parameters["@NumDocAT"].Value = Wellenor_GetNumDocAT_(dr1["MTipoTipoMovClassifica"].ToString(), dr1["Tipo"].ToString(), dr1["Num"].ToString(), dr1["Ano"].ToString());
                                }
                                sqlC2.Parameters["@ATCUD"].Value = drAnoAnt["ATCud"].ToString();
                                sqlC2.ExecuteNonQuery();
                            }
                            // drAnoAnt is closed whether or not a row was found, so the next line
                            // can reuse connAnoAnt.
                            drAnoAnt.Close();
                            drAnoAnt.Dispose();
                        }
                    }
                    dr1.Close();
                    dr1.Dispose();
                }
                else
                {
                    sb = new System.Text.StringBuilder();
                    // Atribui.* supplies the Data1, Num1, Tipo1, Ano1 and aValor columns read in
                    // the loop.
                    sb.AppendLine("Select Atribui.* ");
                    sb.AppendLine(",MTipoDescricao=IsNull(TabTipoMov.Descricao,'') ");
                    sb.AppendFormat(",MExisteDoc=(Select Count(*) from {0} as MMov With (NoLock) WHERE MMov.Tipo=Atribui.Tipo1 and MMov.Numero=Atribui.Num1 and MMov.Ano=Atribui.Ano1)\r\n", Tabela);
                    sb.AppendLine(",IsNull(MovTerceiro.TotalDoc,0) as AtribTotalDoc, IsNull(MovTerceiro.SaldoDoc,0) as AtribSaldoDoc, IsNull(MovTerceiro.NumDocAT, '') as AtribNumDocAT ");
                    // For MovFornece, DataFor and NumeroFor are selected. For any other table,
                    // empty strings are selected instead, so that the loop can read MDataFor and
                    // MNumeroFor the same way in both cases.
                    if (!Tabela.ToLower().Contains("movfornece"))
                    {
                        sb.AppendLine(", '' as MDataFor, '' as MNumeroFor");
                    }
                    else
                    {
                        sb.AppendLine(", DataFor as MDataFor, NumeroFor as MNumeroFor");
                    }
                    sb.AppendLine(",IsNull(Convert(varchar (1000), MovTerceiro.ATCUD),'') as AtribATCud ");
                    sb.AppendLine(" from Atribui With (NoLock) ");
                    sb.AppendLine(" Inner join TabTipoMov on TabTipoMov.Codigo=Atribui.tipo1 ");
                    sb.AppendFormat("Left Outer Join {0} as MovTerceiro With (NoLock) on MovTerceiro.Tipo = Atribui.Tipo1 and MovTerceiro.Numero = Atribui.Num1 and MovTerceiro.Ano = Atribui.Ano1 \r\n", Tabela);
                    // This first query lists the Tipo1/Num1/Ano1 documents of rows where the
                    // prepared document is on the 0 side.
                    sb.AppendLine(" where Atribui.tipo0=@Tipo and Atribui.num0=@Numero and Atribui.ano0=@Ano");
                    sb.AppendLine(" order by Atribui.data1,Atribui.tipo1,Atribui.num1");

                    // These parameters are added once and reused with new values by the second
                    // Atribui query.
                    sqlC1.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                    sqlC1.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                    sqlC1.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;

                    sqlC1.CommandText = sb.ToString();
                    SqlDataReader dr1 = sqlC1.ExecuteReader();
                    while (dr1.Read())
                    {
                        sqlC2.Parameters["@Data"].Value = dr1["Data1"].ToString();
                        sqlC2.Parameters["@DataFor"].Value = dr1["MDataFor"].ToString();
                        sqlC2.Parameters["@Numero"].Value = dr1["Num1"].ToString();
                        sqlC2.Parameters["@NumeroFor"].Value = dr1["MNumeroFor"].ToString();
                        sqlC2.Parameters["@Tipo"].Value = dr1["Tipo1"].ToString();
                        // Unlike the LinRec branch, the Atribui branches store SaldoDoc as read
                        // and do not subtract aValor.
                        sqlC2.Parameters["@ValAtrib"].Value = dr1["aValor"];

                        if (MainMod.drint(dr1["MExisteDoc"]) > 0)
                        {
                            sqlC2.Parameters["@TotalDoc"].Value = dr1["AtribTotalDoc"];
                            sqlC2.Parameters["@SaldoDoc"].Value = dr1["AtribSaldoDoc"];
                            sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                            sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                            sqlC2.Parameters["@NumDocAT"].Value = dr1["AtribNumDocAT"].ToString();
                            sqlC2.Parameters["@ATCUD"].Value = dr1["AtribATCud"].ToString();
                        }
                        else
                        {
                            sqlCAnoAnt.Connection = connAnoAnt;
                            sqlCAnoAnt.CommandText = string.Format("SELECT TOTALDOC,SALDODOC,NumDocAT, ATCUD FROM {0} With (NoLock) WHERE TIPO=@Tipo AND NUMERO=@Numero AND ANO=@Ano", Tabela);
                            sqlCAnoAnt.Parameters.Clear();
                            sqlCAnoAnt.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = dr1["Tipo1"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = dr1["Num1"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = dr1["Ano1"].ToString();
                            SqlDataReader drAnoAnt = sqlCAnoAnt.ExecuteReader();
                            // The result of Read is kept so that the skip decision can be made
                            // after the reader has been closed.
                            bool ExisteAnoAnt = drAnoAnt.Read();
                            if (ExisteAnoAnt)
                            {
                                sqlC2.Parameters["@TotalDoc"].Value = drAnoAnt["TotalDoc"];
                                sqlC2.Parameters["@SaldoDoc"].Value = drAnoAnt["SaldoDoc"];
                                sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                                sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                                sqlC2.Parameters["@NumDocAT"].Value = drAnoAnt["NumDocAt"].ToString();
                                sqlC2.Parameters["@ATCUD"].Value = drAnoAnt["ATCud"].ToString();
                            }
                            drAnoAnt.Close();
                            drAnoAnt.Dispose();
                            // continue skips the insert. Parameter values from this row remain set
                            // but are overwritten before the next execution.
                            if (!ExisteAnoAnt) continue;
                        }
                        // In the Atribui branches the insert runs only when the document was
                        // found, in this year's table or in the previous year's database.
                        sqlC2.ExecuteNonQuery();
                    }
                    // dr1 has to be closed before sqlC1 executes the second query on the same
                    // connection.
                    dr1.Close();
                    dr1.Dispose();

                    // The second query mirrors the first. Here the prepared document is on the 1
                    // side, and the query lists the Tipo0/Num0/Ano0 documents.
                    sb = new System.Text.StringBuilder();
                    sb.AppendLine("Select Atribui.* ");
                    sb.AppendLine(",MTipoDescricao=IsNull(TabTipoMov.Descricao,'') ");
                    sb.AppendFormat(",MExisteDoc=(Select Count(*) from {0} as MMov With (NoLock) WHERE MMov.Tipo=Atribui.Tipo0 and MMov.Numero=Atribui.Num0 and MMov.Ano=Atribui.Ano0)\r\n", Tabela);
                    sb.AppendLine(",IsNull(MovTerceiro.TotalDoc,0) as AtribTotalDoc, IsNull(MovTerceiro.SaldoDoc,0) as AtribSaldoDoc, IsNull(MovTerceiro.NumDocAT, '') as AtribNumDocAT ");
                    sb.AppendLine(",IsNull(Convert(varchar (1000), MovTerceiro.ATCUD),'') as AtribATCud ");
                    if (!Tabela.ToLower().Contains("movfornece"))
                    {
                        sb.AppendLine(", '' as MDataFor, '' as MNumeroFor");
                    }
                    else
                    {
                        sb.AppendLine(", DataFor as MDataFor, NumeroFor as MNumeroFor");
                    }
                    sb.AppendLine(" from Atribui With (NoLock) ");
                    sb.AppendLine(" Inner join TabTipoMov on TabTipoMov.Codigo=Atribui.tipo0");
                    sb.AppendFormat("Left Outer Join {0} as MovTerceiro With (NoLock) on MovTerceiro.Tipo = Atribui.Tipo0 and MovTerceiro.Numero = Atribui.Num0 and MovTerceiro.Ano = Atribui.Ano0 \r\n", Tabela);
                    sb.AppendLine(" where Atribui.tipo1=@Tipo and Atribui.num1=@Numero and Atribui.ano1=@Ano");
                    sb.AppendLine(" order by Atribui.data0,Atribui.tipo0,Atribui.num0");

                    // The parameters already exist from the first query, so they are set by name
                    // instead of being added again.
                    sqlC1.Parameters["@Tipo"].Value = Tipo;
                    sqlC1.Parameters["@Numero"].Value = Numero;
                    sqlC1.Parameters["@Ano"].Value = Ano;

                    sqlC1.CommandText = sb.ToString();
                    // Rows come back ordered by Data0, Tipo0 and Num0, and are inserted in that
                    // order after the first query's rows.
                    dr1 = sqlC1.ExecuteReader();
                    while(dr1.Read())
                    {
                        sqlC2.Parameters["@Data"].Value = dr1["Data0"].ToString();
                        sqlC2.Parameters["@DataFor"].Value = dr1["MDataFor"].ToString();
                        sqlC2.Parameters["@Numero"].Value = dr1["Num0"].ToString();
                        sqlC2.Parameters["@NumeroFor"].Value = dr1["MNumeroFor"].ToString();
                        sqlC2.Parameters["@Tipo"].Value = dr1["Tipo0"].ToString();
                        sqlC2.Parameters["@ValAtrib"].Value = dr1["aValor"];

                        if (MainMod.drint(dr1["MExisteDoc"]) > 0)
                        {
                            sqlC2.Parameters["@TotalDoc"].Value = dr1["AtribTotalDoc"];
                            sqlC2.Parameters["@SaldoDoc"].Value = dr1["AtribSaldoDoc"];
                            sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                            sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                            sqlC2.Parameters["@NumDocAT"].Value = dr1["AtribNumDocAT"].ToString();
                            sqlC2.Parameters["@ATCUD"].Value = dr1["AtribATCud"].ToString();
                        }
                        else
                        {
                            sqlCAnoAnt.Connection = connAnoAnt;
                            sqlCAnoAnt.CommandText = string.Format("SELECT TOTALDOC,SALDODOC,NumDocAT, ATCUD FROM {0} With (NoLock) WHERE TIPO=@Tipo AND NUMERO=@Numero AND ANO=@Ano", Tabela);
                            sqlCAnoAnt.Parameters.Clear();
                            sqlCAnoAnt.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = dr1["Tipo0"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = dr1["Num0"].ToString();
                            sqlCAnoAnt.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = dr1["Ano0"].ToString();
                            SqlDataReader drAnoAnt = sqlCAnoAnt.ExecuteReader();
                            bool ExisteAnoAnt = drAnoAnt.Read();
                            if (ExisteAnoAnt)
                            {
                                sqlC2.Parameters["@TotalDoc"].Value = drAnoAnt["TotalDoc"];
                                sqlC2.Parameters["@SaldoDoc"].Value = drAnoAnt["SaldoDoc"];
                                sqlC2.Parameters["@Utilizador"].Value = UtilizC;
                                sqlC2.Parameters["@DescTipo"].Value = dr1["MTipoDescricao"].ToString();
                                sqlC2.Parameters["@NumDocAT"].Value = drAnoAnt["NumDocAt"].ToString();
                                sqlC2.Parameters["@ATCUD"].Value = drAnoAnt["ATCud"].ToString();
                            }
                            drAnoAnt.Close();
                            drAnoAnt.Dispose();
                            if (!ExisteAnoAnt) continue;
                        }
                        // Rows from both Atribui queries are appended to the same TransaAtrib
                        // content. Neither query removes what the other inserted.
                        sqlC2.ExecuteNonQuery();
                    }
                    dr1.Close();
                    dr1.Dispose();
                }
            }
            catch (System.Exception)
            {
                // A bare rethrow keeps the stack trace. The finally block below still releases the
                // commands and connections.
                throw;
            }
            finally
            {
                // The commands are disposed first, then each connection is closed if open and
                // disposed. This includes the previous-year connection from the helper, which this
                // method owns.
                sqlC1.Dispose();
                sqlCAnoAnt.Dispose();
                sqlC2.Dispose();
                if (connC1 != null)
                {
                    // A connection whose Open failed is not in the Open state, so only Dispose
                    // runs for it.
                    if (connC1.State == ConnectionState.Open)
                    {
                        connC1.Close();
                    }
                    connC1.Dispose();
                }
                if (connC2 != null)
                {
                    if (connC2.State == ConnectionState.Open)
                    {
                        connC2.Close();
                    }
                    connC2.Dispose();
                }
                // connAnoAnt is still null when the method returned early for a module other than
                // client or supplier, so this check skips it.
                if (connAnoAnt != null)
                {
                    if(connAnoAnt.State == ConnectionState.Open)
                    {
                        connAnoAnt.Close();
                    }
                    connAnoAnt.Dispose();
                }
            }
        }
    }
}
