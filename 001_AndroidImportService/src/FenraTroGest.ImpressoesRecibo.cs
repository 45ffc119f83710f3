/*
 * Prepares a one-row print table for a client or supplier receipt, checks typed discounts against
 * user, client and client/product limits, and copies a table row under a new identity.
 * Impressoes_PreparaRecibo maps the movement type to a header table. It reads the header fields,
 * or, for suppliers without a header, rebuilds totals and party data from LinRec and the supplier
 * table, then rewrites Recibos with one row. DescontosMax_BotaoDescontos runs
 * DescontosMax_Utilizador for each open product line of a client document and stops at the first
 * refusal. ReplicaRegistoNormal reuses the caller's SqlCommand, replacing its parameters, to read
 * a row by NumRegisto and insert its copy, returning the new identity.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Rebuilds the Recibos table for document Tipo/Numero/Ano using one SqlCommand whose
        /// parameter collection grows as the method runs, so the key parameters added before the
        /// header read also serve the final insert. UtilizC is used only when the document itself
        /// carries no user code. Any database error propagates to the caller.
        /// </summary>
        public static void Impressoes_PreparaRecibo(SqlConnection conn, string Tipo, string Numero, string Ano, string UtilizC)
        {
            // This command runs every statement except the TabTipoMov and Estado lookups, which
            // use their own commands with separate parameters.
            SqlCommand cmd = new SqlCommand();
            try
            {
                // TipMovimento receives the Module code from TabTipoMov: CL picks the client
                // tables, FO or FF the supplier tables. tabela names the header table and may gain
                // a Log_ prefix.
                string TipMovimento = "";
                string CliFor = "";
                string tabela = "";

                string terceiro = "";
                string Deferencia = "";
                string NomeTerceiro = "";
                string Morada = "";
                string Localidade = "";
                string CodigoPostal = "";
                string Data = "";
                string Armazem = "";
                string Utilizador = "";
                string NumeroFor = "";
                string DataFor = "";
                string Observa = "";
                string NumDocAT = "";
                string ATCUD = "";
                string QRCode = "";
                string Contribuinte = "";
                string Pais = "";
                string DataPrint = "";
                // TotalGeralPrint and DataPrint are filled only for clients. TotalDesp is never
                // assigned, so it is written as 0.
                decimal TotalGeralPrint = 0;
                decimal TotalIliq = 0;
                decimal TotalDesc = 0;
                decimal TotalIva = 0;
                decimal TotalGeral = 0;
                decimal TotalDesp = 0;

                cmd.Connection = conn;
                // Recibos is cleared before anything is read, so it never holds more than the row
                // this call inserts. It is cleared again just before the insert.
                cmd.CommandText = "Delete from Recibos";
                cmd.ExecuteNonQuery();

                using (SqlCommand cmdAux = new SqlCommand("Select Modulo from TabTipoMov With (NoLock) Where Codigo=@Tipo", conn))
                {
                    cmdAux.Parameters.AddWithValue("@Tipo", Tipo);
                    // Convert.ToString turns a missing row (null) into "". An unknown movement
                    // type then leaves CliFor and tabela empty, so the Estado query below fails
                    // and its error reaches the caller.
                    TipMovimento = Convert.ToString(cmdAux.ExecuteScalar());
                }
                if (TipMovimento.Equals("CL"))
                {
                    CliFor = "C";
                    tabela = "MovCliente";
                }
                else if (TipMovimento.Equals("FO") || TipMovimento.Equals("FF"))
                {
                    CliFor = "F";
                    tabela = "MovFornece";
                }

                string Estado;
                // A table name cannot be a parameter, so it is formatted into the SQL text. Here
                // it can only be one of the two fixed names chosen above, or empty.
                using (SqlCommand cmdAux = new SqlCommand(string.Format("Select Estado from {0} Where Tipo=@Tipo and Numero=@Numero and Ano=@Ano", tabela), conn))
                {
                    cmdAux.Parameters.AddWithValue("@Tipo", Tipo);
                    cmdAux.Parameters.AddWithValue("@Numero", Numero);
                    cmdAux.Parameters.AddWithValue("@Ano", Ano);
                    Estado = Convert.ToString(cmdAux.ExecuteScalar());
                }
                // Estado A sends the read to the log copy of the table, so MovFornece becomes
                // Log_MovFornece. Any other value, including a missing row read as an empty
                // string, keeps the live table.
                if (Estado.Equals("A"))
                {
                    tabela = string.Format("Log_{0}", tabela);
                }

                // No recognised module means there is nothing to print. With such a module the
                // Estado query above has already failed on the empty table name.
                if (CliFor.Equals(""))
                    return;

                StringBuilder SbAux = new StringBuilder();
                SbAux.AppendLine("Select Mov.Deferencia, Mov.Codigo, Mov.Descricao, Mov.Morada, Mov.Local, Mov.CodPostal, Mov.Pais, Mov.Data, Mov.Armazem, Mov.Utilizador, ");
                // Both branches yield the same column names, using empty or zero placeholders, so
                // the reader below can read NumeroFor, DataFor, DataPrint and TotalDocPrint
                // whichever party it is.
                if (CliFor.Equals("C"))
                    SbAux.AppendLine("'' as NumeroFor, '' as DataFor, Mov.DataPrint, Mov.TotalDocPrint, ");
                else
                    SbAux.AppendLine("Mov.NumeroFor, Mov.DataFor, '' as DataPrint, 0 as TotalDocPrint,");
                SbAux.AppendLine("Mov.Contribuinte, Mov.Observa, Mov.Valor, Mov.Desconto, Mov.Iva, Mov.TotalDoc, Mov.NumDocAT, Mov.ATCud, Mov.QRCode, ");
                // The subquery sums DescontoPP over the receipt lines and is used only when the
                // header discount is zero. IsNull turns a receipt with no lines into 0.
                SbAux.AppendLine("IsNull((Select Sum(DescontoPP) from LinRec With (NoLock) Where LinRec.TipoRec = Mov.Tipo and LinRec.NumRec = Mov.Numero and LinRec.AnoRec = Mov.Ano),0) as MDescontoPP ");
                SbAux.AppendFormat("from {0} as Mov With (NoLock) \r\n", tabela);
                SbAux.AppendLine(" Where Mov.Tipo=@Tipo and Mov.Numero=@Numero and Mov.Ano=@Ano ");

                // These three parameters stay on cmd for every later statement, including the
                // LinRec queries and the final insert, which name @Tipo, @Numero and @Ano without
                // adding them again.
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = Tipo;
                cmd.Parameters.Add("@Numero", SqlDbType.VarChar, 8).Value = Numero;
                cmd.Parameters.Add("@Ano", SqlDbType.VarChar, 4).Value = Ano;
                cmd.CommandText = SbAux.ToString();

                // existeCab records whether a header row exists. For suppliers, a missing header
                // switches to rebuilding the data from LinRec.
                bool existeCab = false;
                SqlDataReader rs = cmd.ExecuteReader();
                // Only the first returned row is read. With no row, existeCab stays false and
                // every header value keeps its empty or zero start.
                if (rs.Read())
                {
                    existeCab = true;
                    Deferencia = rs["Deferencia"].ToString();
                    terceiro = rs["Codigo"].ToString();
                    NomeTerceiro = rs["Descricao"].ToString();
                    Morada = rs["Morada"].ToString();
                    Localidade = rs["Local"].ToString();
                    CodigoPostal = rs["CodPostal"].ToString();
                    Pais = rs["Pais"].ToString();
                    Data = MainMod.GData(rs["Data"].ToString());
                    Armazem = rs["Armazem"].ToString();
                    Utilizador = rs["Utilizador"].ToString();
                    NumeroFor = rs["NumeroFor"].ToString();
                    DataFor = rs["DataFor"].ToString();
                    // The print date and print total are taken only for clients, since the
                    // supplier query returns placeholders for them.
                    if (CliFor.Equals("C"))
                    {
                        DataPrint = MainMod.GData(rs["DataPrint"].ToString());
                        TotalGeralPrint = MainMod.drdecimal(rs["TotalDocPrint"]);
                    }
                    Contribuinte = rs["Contribuinte"].ToString();
                    Observa = rs["Observa"].ToString();
                    TotalIliq = MainMod.drdecimal(rs["Valor"]);
                    TotalDesc = MainMod.drdecimal(rs["Desconto"]);
                    TotalIva = MainMod.drdecimal(rs["Iva"]);
                    TotalGeral = MainMod.drdecimal(rs["TotalDoc"]);
                    NumDocAT = rs["NumDocAT"].ToString();
                    ATCUD = rs["ATCUD"].ToString();
                    QRCode = rs["QRCode"].ToString();
                    // Example: a header Desconto of 0, with lines holding DescontoPP 2.50 and
                    // 1.00, gives TotalDesc 3.50. A nonzero header discount is kept as is.
                    if (TotalDesc == 0)
                        TotalDesc = MainMod.drdecimal(rs["MDescontoPP"]);
                }
                // The reader must be closed before cmd runs again, because the connection allows
                // only one open reader at a time unless multiple active result sets are enabled.
                rs.Close();
                rs.Dispose();

                // Se for de fornecedores como não existe essa informação no cabeçalho vamos buscar os dados pela
                // Linha.. Aproveita-se e busca-se os dados do fornecedor para a Tabela Recibo
                if (!existeCab && CliFor.Equals("F"))
                {
                    // The total is the lines with Afecta D+ or C- minus the lines with D- or C+,
                    // then made positive. Example: 150 and 40 give 110, and 40 and 150 give -110,
                    // turned into 110. The discount sum is subtracted the same way but not made
                    // positive.
                    cmd.CommandText = "select MTotal=IsNull(Sum(Valor),0),MDescontoPP=IsNull(Sum(DescontoPP),0) from linrec With (NoLock) where tiporec=@Tipo and numrec=@Numero and anorec= @Ano  and (afecta='D+' or Afecta='C-')";
                    SqlDataReader rr = cmd.ExecuteReader();
                    if (rr.Read())
                    {
                        TotalGeral = MainMod.drdecimal(rr["MTotal"]);
                        TotalDesc = MainMod.drdecimal(rr["MDescontoPP"]);
                    }
                    rr.Close();
                    rr.Dispose();
                    cmd.CommandText = "select MTotal=IsNull(Sum(Valor),0),MDescontoPP=IsNull(Sum(DescontoPP),0) from linrec With (NoLock) where tiporec=@Tipo and numrec=@Numero and anorec= @Ano  and (afecta='D-' or Afecta='C+')";
                    rr = cmd.ExecuteReader();
                    if (rr.Read())
                    {
                        TotalGeral -= MainMod.drdecimal(rr["MTotal"]);
                        TotalDesc -= MainMod.drdecimal(rr["MDescontoPP"]);
                    }
                    rr.Close();
                    rr.Dispose();

                    TotalGeral = Math.Abs(TotalGeral);

                    // Party code, date, notes, warehouse and user come from a single line; Top 1
                    // without an Order by does not fix which line that is.
                    cmd.CommandText = "Select top 1 terceiro,datarec,obsgerais,armazem,Utilizador from linrec With (NoLock) where tiporec=@Tipo and numrec=@Numero and anorec= @Ano";
                    rr = cmd.ExecuteReader();
                    if (rr.Read())
                    {
                        terceiro = rr["Terceiro"].ToString();
                        Data = MainMod.GData(rr["DataRec"].ToString());
                        Observa = rr["ObsGerais"].ToString();
                        Armazem = rr["Armazem"].ToString();
                        Utilizador = rr["Utilizador"].ToString();
                    }
                    rr.Close();
                    rr.Dispose();

                    // Supplier master data gives the default name, address and tax number. @Codigo
                    // stays in the parameter list for the rest of the method.
                    cmd.CommandText = "select deferencia,descricao,morada,Local,codpost,contribuinte,Pais from fornece With (NoLock) where codigo=@Codigo";
                    cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = terceiro;
                    SqlDataReader rs2 = cmd.ExecuteReader();
                    if (rs2.Read())
                    {
                        Deferencia = rs2["Deferencia"].ToString();
                        NomeTerceiro = rs2["Descricao"].ToString();
                        Morada = rs2["Morada"].ToString();
                        Localidade = rs2["Local"].ToString();
                        CodigoPostal = rs2["CodPost"].ToString();
                        Contribuinte = rs2["Contribuinte"].ToString();
                        Pais = rs2["Pais"].ToString();
                    }
                    rs2.Close();
                    rs2.Dispose();
                    // The address fields on the first line returned override the supplier record
                    // only when that line has a Deferencia, Morada or Local. NomeTerceiro is
                    // overridden together with them, even if it is empty.
                    cmd.CommandText = "select deferencia,MORADA,local,nometerceiro,codpostal,Contribuinte,Pais from linrec With (NoLock) where tiporec=@Tipo and numrec= @Numero and anorec= @Ano";
                    rr = cmd.ExecuteReader();
                    if (rr.Read())
                    {
                        if (rr["Deferencia"].ToString().Length > 0 || rr["Morada"].ToString().Length > 0 || rr["Local"].ToString().Length > 0)
                        {
                            Deferencia = rr["Deferencia"].ToString();
                            NomeTerceiro = rr["NomeTerceiro"].ToString();
                            Morada = rr["Morada"].ToString();
                            Localidade = rr["Local"].ToString();
                            CodigoPostal = rr["CodPostal"].ToString();
                            Contribuinte = rr["Contribuinte"].ToString();
                            Pais = rr["Pais"].ToString();
                        }
                    }
                    rr.Close();
                    rr.Dispose();

                    // Fevr2013 - Aqui pois não foi possível apanhar isto no SELECT de cima pprque estou a acrescentar Campos à Tabela LINREC
                    if (NumDocAT.Trim().Length == 0)
                        NumDocAT = Wellenor_GetNumDocAT_("", Tipo, Numero, Ano);
                }

                // An empty user code on the document falls back to the caller's UtilizC, so the
                // insert carries a user code unless both are empty.
                if (Utilizador.Trim().Length == 0)
                    Utilizador = UtilizC;

                // Cleared again right before the insert so the table ends with only the single row
                // inserted below.
                cmd.CommandText = "Delete from Recibos";
                cmd.ExecuteNonQuery();

                // Each VarChar parameter has a fixed Size, and SqlParameter sends at most that
                // many characters. Longer values are cut, for example a user code longer than 2
                // characters.
                cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = terceiro;
                cmd.Parameters.Add("@Deferencia", SqlDbType.VarChar, 50).Value = Deferencia;
                cmd.Parameters.Add("@NomeTerceiro", SqlDbType.VarChar, 50).Value = NomeTerceiro;
                cmd.Parameters.Add("@Morada", SqlDbType.VarChar, 50).Value = Morada;
                cmd.Parameters.Add("@Local", SqlDbType.VarChar, 50).Value = Localidade;
                cmd.Parameters.Add("@CodigoPostal", SqlDbType.VarChar, 50).Value = CodigoPostal;
                cmd.Parameters.Add("@CliFor", SqlDbType.VarChar, 1).Value = CliFor;
                cmd.Parameters.Add("@Data", SqlDbType.VarChar, 10).Value = Data;
                cmd.Parameters.Add("@TotalIliq", SqlDbType.Money).Value = TotalIliq;
                cmd.Parameters.Add("@TotalDesc", SqlDbType.Money).Value = TotalDesc;
                cmd.Parameters.Add("@TotalIva", SqlDbType.Money).Value = TotalIva;
                cmd.Parameters.Add("@TotalGeral", SqlDbType.Money).Value = TotalGeral;
                cmd.Parameters.Add("@TotalDesp", SqlDbType.Money).Value = TotalDesp;
                cmd.Parameters.Add("@Armazem", SqlDbType.VarChar, 3).Value = Armazem;
                cmd.Parameters.Add("@Observa", SqlDbType.Text).Value = Observa;
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = Utilizador;
                cmd.Parameters.Add("@Contribuinte", SqlDbType.VarChar, 30).Value = Contribuinte;
                // ConfPassa is written as 0 on every call.
                cmd.Parameters.Add("@ConfPassa", SqlDbType.SmallInt).Value = 0;
                cmd.Parameters.Add("@DataPrint", SqlDbType.VarChar, 10).Value = DataPrint;
                cmd.Parameters.Add("@TotalGeralPrint", SqlDbType.Money).Value = TotalGeralPrint;
                cmd.Parameters.Add("@Pais", SqlDbType.VarChar, 5).Value = Pais;
                cmd.Parameters.Add("@NumDocAT", SqlDbType.VarChar, 30).Value = NumDocAT;
                cmd.Parameters.Add("@QRCode", SqlDbType.Text).Value = QRCode;
                cmd.Parameters.Add("@ATCUD", SqlDbType.Text).Value = ATCUD;

                // The insert also uses @Tipo, @Numero and @Ano, added before the header query, and
                // stores them exactly as received.
                StringBuilder SbRecibo = new StringBuilder();
                SbRecibo.AppendLine("Insert Into Recibos (");
                SbRecibo.AppendLine("Terceiro, Deferencia, NomeTerceiro, Morada, Local, CodigoPostal, CliFor, Tipo, Numero, Ano, Data, TotalIliq, TotalDesc, TotalIva, ");
                SbRecibo.AppendLine("TotalGeral, TotalDesp, Armazem, Observa, Utilizador, Contribuinte, ConfPassa, DataPrint, TotalGeralPrint, Pais, NumDocAT, QRCode, ATCUD ");
                SbRecibo.AppendLine(") values (");
                SbRecibo.AppendLine("@Terceiro, @Deferencia, @NomeTerceiro, @Morada, @Local, @CodigoPostal, @CliFor, @Tipo, @Numero, @Ano, @Data, @TotalIliq, @TotalDesc, @TotalIva, ");
                SbRecibo.AppendLine("@TotalGeral, @TotalDesp, @Armazem, @Observa, @Utilizador, @Contribuinte, @ConfPassa, @DataPrint, @TotalGeralPrint, @Pais, @NumDocAT, @QRCode, @ATCUD ");
                SbRecibo.AppendLine(") ");

                cmd.CommandText = SbRecibo.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Recibos may already be emptied: the caller must learn that nothing was prepared.
                throw;
            }
            finally
            {
                // Runs on success and on error, so the shared command is released either way.
                cmd.Dispose();
            }
        }
        /// <summary>
        /// Checks the first three discounts for every open line (Fechado N) of this client,
        /// movement type and user in MovProduto, one product code at a time. The first line whose
        /// check fails ends the loop, and its result is returned with its message. With no open
        /// lines the result is a pass with no message. descfin is not forwarded: each check gets 0
        /// for the final discount.
        /// </summary>
        public Val_Msg_RET DescontosMax_BotaoDescontos(SqlConnection conn, string utilizador, decimal desc1, decimal desc2, decimal desc3, decimal descfin, string cliente, string tipo)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;

            SqlCommand cmd = new SqlCommand();
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Select MovProduto.Codigo ");
                sb.AppendLine("from MovProduto With (NoLock) ");
                sb.AppendLine("Where MovProduto.Terceiro=@Terceiro  ");
                sb.AppendLine("and MovProduto.CliFor='C' ");
                sb.AppendLine("and MovProduto.Tipo=@Tipo ");
                sb.AppendLine("and MovPRoduto.Utilizador=@Utilizador ");
                sb.AppendLine("and MovProduto.Fechado='N'");
                cmd.Connection = conn;
                cmd.CommandText = sb.ToString();
                cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = cliente;
                cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = tipo;
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;

                // All product codes are loaded into a DataTable first, so cmd and its reader are
                // no longer active while DescontosMax_Utilizador runs its own commands on the same
                // connection.
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                System.Data.DataTable dt = new System.Data.DataTable();
                da.Fill(dt);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Passing the line's product code makes the client/product level apply to
                    // every line. ret is replaced on each pass, so it holds the result of the last
                    // line checked.
                    ret = DescontosMax_Utilizador(conn, utilizador, desc1, desc2, desc3, 0, cliente, dt.Rows[i]["Codigo"].ToString(), tipo);
                    if (!ret.blnRet)
                        break;
                }
                dt.Dispose();
                da.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                cmd.Dispose();
            }

            return ret;
        }
        /// <summary>
        /// Compares desc1, desc2, desc3 and descfin with three limit levels (user, client and
        /// client/product) and returns blnRet false with a Portuguese message when a limit is
        /// exceeded. Each level's limit variable stays 999 unless a discount exceeds it, so 999
        /// marks a level with no violation. The message shows only the most specific level that was
        /// exceeded.
        /// </summary>
        public Val_Msg_RET DescontosMax_Utilizador(SqlConnection conn, string utilizador, decimal desc1, decimal desc2, decimal desc3, decimal descfin, string cliente, string produto, string tipo)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;

	        // With no discount at all there is nothing to check, and the call passes without
	        // touching the database.
	        if (desc1 == 0 && desc2==0 && desc3==0 && descfin==0)
		        return ret;

            // When several discounts break the same level, each Max variable ends with the limit
            // of the last one checked, not the smallest.
            decimal MaxUtil = 999;
            decimal MaxCli = 999;
            decimal MaxCliProd = 999;
            decimal MaxTodos = 999;
            bool docapronto = false;
            string CodTipoMov = "";
            // cab holds the heading of the level last reached. Only the client/product messages
            // print it, once, before their first line.
            string cab = "";

	        StringBuilder sbMsg1 = new StringBuilder();
	        StringBuilder sbMsg2 = new StringBuilder();
	        StringBuilder sbMsg3 = new StringBuilder();

            SqlCommand cmd = new SqlCommand();
            SqlDataReader rs = null;
            try
            {
                cmd.Connection = conn;
                // User limits apply only when the user's row has LimitaDescontos=1; with no such
                // row the user level is skipped. This is the only level that checks descfin.
                cmd.CommandText = "select LimitaDescontos,LimitDesc1,LimitDesc2,LimitDesc3,LimitDescFinanc from UtilConfGeral With (NoLock) where utilizador=@Utilizador and LimitaDescontos=1 ";
                cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = utilizador;
                cab = string.Format("[Utilizador]");

                rs = cmd.ExecuteReader();
                if (rs.Read())
                {
                    if (desc1 > MainMod.drdecimal(rs["LimitDesc1"]))
                    {
                        MaxUtil = MainMod.drdecimal(rs["LimitDesc1"]);
                        if (sbMsg1.Length > 0)
                            sbMsg1.AppendLine("");
                        sbMsg1.AppendFormat("Máximo do desconto 1 para o utilizador:\r\n{0}%", MainMod.FDNum(MaxUtil, 2));
                    }
                    if (desc2 > MainMod.drdecimal(rs["LimitDesc2"]))
                    {
                        MaxUtil = MainMod.drdecimal(rs["LimitDesc2"]);
                        if (sbMsg1.Length > 0)
                            sbMsg1.AppendLine("");
                        sbMsg1.AppendFormat("Máximo do desconto 2 para o utilizador:\r\n{0}%", MainMod.FDNum(MaxUtil, 2));
                    }
                    if (desc3 > MainMod.drdecimal(rs["LimitDesc3"]))
                    {
                        MaxUtil = MainMod.drdecimal(rs["LimitDesc3"]);
                        if (sbMsg1.Length > 0)
                            sbMsg1.AppendLine("");
                        sbMsg1.AppendFormat("Máximo do desconto 3 para o utilizador:\r\n{0}%", MainMod.FDNum(MaxUtil, 2));
                    }
                    if (descfin > MainMod.drdecimal(rs["LimitDescFinanc"]))
                    {
                        MaxUtil = MainMod.drdecimal(rs["LimitDescFinanc"]);
                        if (sbMsg1.Length > 0)
                            sbMsg1.AppendLine("");
                        sbMsg1.AppendFormat("Máximo do desconto final para o utilizador:\r\n{0}%", MainMod.FDNum(MaxUtil, 2));
                    }
                }
                rs.Close();


                // A movement type whose AfectaCli is S+, S- or NA switches the client and
                // client/product checks to the PP columns instead of the regular ones. An empty
                // tipo keeps the regular ones.
                if (tipo.Trim().Length > 0)
                {
                    CodTipoMov = ResultaCampo("TabTipoMov", "AfectaCli", "Codigo", tipo, "", conn).ToString();
                    if (CodTipoMov.Equals("S+") || CodTipoMov.Equals("S-") || CodTipoMov.Equals("NA"))
                        docapronto = true;
                }


                if (cliente.Trim().Length > 0)
                {
                    // Client limits apply only when ActivaCtrlDescMax=1. @Utilizador from the
                    // first query is still attached to cmd, and @Cliente stays on it for the
                    // product query.
                    cmd.CommandText = "select DescMaxC1,DescMaxC2,DescMaxC3,DescMaxPP1,DescMaxPP2,DescMaxPP3 from Clientes With (NoLock) where Codigo=@Cliente and ActivaCtrlDescMax=1 ";
                    cmd.Parameters.Add("@Cliente", SqlDbType.VarChar, 10).Value = cliente;
                    rs = cmd.ExecuteReader();
                    if (rs.Read())
                    {
                        // Set only when the client row exists, so the heading then names the
                        // client.
                        cab = string.Format("[Cliente -> {0}]", cliente);
                        if (docapronto)
                        {
                            if (desc1 > MainMod.drdecimal(rs["DescMaxPP1"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxPP1"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 1 para doc. a pronto para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                            if (desc2 > MainMod.drdecimal(rs["DescMaxPP2"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxPP2"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 2 para doc. a pronto para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                            if (desc3 > MainMod.drdecimal(rs["DescMaxPP3"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxPP3"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 3 para doc. a pronto para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                        }
                        else
                        {
                            if (desc1 > MainMod.drdecimal(rs["DescMaxC1"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxC1"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 1 para doc. a déb./créd. para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                            if (desc2 > MainMod.drdecimal(rs["DescMaxC2"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxC2"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 2 para doc. a déb./créd. para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                            if (desc3 > MainMod.drdecimal(rs["DescMaxC3"]))
                            {
                                MaxCli = MainMod.drdecimal(rs["DescMaxC3"]);
                                if (sbMsg2.Length > 0)
                                    sbMsg2.AppendLine("");
                                sbMsg2.AppendFormat("Máximo do desconto 3 para doc. a déb./créd. para o cliente:\r\n{0}%", MainMod.FDNum(MaxCli, 2));
                            }
                        }
                    }
                    rs.Close();
                }

                // The heading is set before the query runs, so it replaces the client heading even
                // when no limit row matches.
                if (cliente.Trim().Length > 0 && produto.Trim().Length > 0)
                {
                    cab = string.Format("[Cliente/Produto -> {0}/{1}]", cliente, produto);

                    StringBuilder sb1 = new StringBuilder();
                    // Rows with an empty Cliente apply to every client. Ascending order by Cliente
                    // puts an empty Cliente before a specific one, so when both exist for the
                    // product the general row is the one read.
                    sb1.AppendLine("Select Top 1 DescMax1,DescMax2,DescMax3,DescMaxPP1,DescMaxPP2,DescMaxPP3 from TabDescontosCliMax With (NoLock) ");
                    sb1.AppendLine(" where Produto=@Produto ");
                    sb1.AppendLine(" and (Cliente='' or Cliente=@Cliente)");
                    sb1.AppendLine(" Order by Cliente ");

                    cmd.CommandText = sb1.ToString();
                    cmd.Parameters.Add("@Produto", SqlDbType.VarChar, 15).Value = produto;
                    rs = cmd.ExecuteReader();
                    if (rs.Read())
                    {
                        if (docapronto)
                        {
                            if (desc1 > MainMod.drdecimal(rs["DescMaxPP1"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMaxPP1"]);
                                // The heading goes in once, before the first exceeded
                                // client/product discount. After it sbMsg3 is no longer empty, so
                                // a blank line follows the heading.
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 1 para doc. a pronto para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                            if (desc2 > MainMod.drdecimal(rs["DescMaxPP2"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMaxPP2"]);
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 2 para doc. a pronto para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                            if (desc3 > MainMod.drdecimal(rs["DescMaxPP3"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMaxPP3"]);
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 3 para doc. a pronto para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                        }
                        else
                        {
                            if (desc1 > MainMod.drdecimal(rs["DescMax1"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMax1"]);
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 1 para doc. a déb./créd. para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                            if (desc2 > MainMod.drdecimal(rs["DescMax2"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMax2"]);
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 2 para doc. a déb./créd. para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                            if (desc3 > MainMod.drdecimal(rs["DescMax3"]))
                            {
                                MaxCliProd = MainMod.drdecimal(rs["DescMax3"]);
                                if (cab.Length > 0)
                                {
                                    sbMsg3.AppendLine(cab);
                                    cab = "";
                                }
                                if (sbMsg3.Length > 0)
                                    sbMsg3.AppendLine("");
                                sbMsg3.AppendFormat("Máximo do desconto 3 para doc. a déb./créd. para o cliente/produto:\r\n{0}%", MainMod.FDNum(MaxCliProd, 2));
                            }
                        }
                    }
                    rs.Close();
                }

                // Any level below its 999 marker fails the check. Example: a user limit of 10 and
                // a client limit of 8 with desc1 12 set MaxUtil to 10 and MaxCli to 8. The message
                // then comes from the client level, because no client/product limit was exceeded.
                if (MaxUtil < 999 || MaxCli < 999 || MaxCliProd < 999)
	            {
                    ret.blnRet = false;

                    if (MaxUtil < MaxTodos)
                        MaxTodos = MaxUtil;
                    if (MaxCli < MaxTodos)
                        MaxTodos = MaxCli;
                    if (MaxCliProd < MaxTodos)
                        MaxTodos = MaxCliProd;
                    if (MaxTodos == 999)
                        MaxTodos = 0;

                    // Only one level's text is kept: client/product first, then client, then user.
                    StringBuilder sb2 = new StringBuilder();
                    if (sbMsg3.Length > 0)
                        sb2.Append(sbMsg3.ToString());
                    else if (sbMsg2.Length > 0)
                        sb2.Append(sbMsg2.ToString());
                    else if (sbMsg1.Length > 0)
                        sb2.Append(sbMsg1.ToString());

                    // The general warning heads the message only when some level text exists.
                    if (sb2.Length > 0)
                        sb2.Insert(0, "Ultrapassou o máximo de desconto permitido!\r\n");
                    ret.Msg = sb2.ToString();
	            }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // rs is still null if the first ExecuteReader failed, and may still be open if an
                // error interrupted a read. Disposing it closes it.
                if (rs != null)
                    rs.Dispose();
                cmd.Dispose();
            }
	        return ret;
        }
        /// <summary>
        /// Copies the row with the given NumRegisto into the same table, without a unique-key
        /// override, and returns the new identity.
        /// </summary>
        public int ReplicaRegistoNormal(SqlCommand cmd, int nrDuplicar, string table, string colsignorar)
        {
            return ReplicaRegistoNormal(cmd, nrDuplicar, table, table, colsignorar, "", null);
        }
        public int ReplicaRegistoNormal(SqlCommand cmd, int nrDuplicar, string table_ori, string table_des, string colsignorar, string uniquekeyname, object uniquekeyvalue)
        {
            // Names are matched in lower case followed by a semicolon, so each entry needs its own
            // ';'. Example: "Data;Hora;" becomes "numregisto;data;hora;", and a column Hora is
            // skipped because "hora;" is in it. NumRegisto is always left out of the insert.
            colsignorar = colsignorar.ToLower();
            colsignorar = string.Format("numregisto;{0}", colsignorar);

            Int32 NumRegistoGerado = 0;
            StringBuilder Sb = new StringBuilder();

            // The table names are formatted into the SQL text; only the NumRegisto value is passed
            // as a parameter.
            cmd.CommandText = string.Format("Select * from {0} with (nolock) Where NumRegisto=@Nr", table_ori);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@Nr", SqlDbType.Int).Value = nrDuplicar;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            System.Data.DataTable dt = new System.Data.DataTable(table_ori);
            da.Fill(dt);

            StringBuilder sbColunas = new StringBuilder();
            StringBuilder sbValores = new StringBuilder();

            if (dt.Rows.Count > 0)
            {
                // The old @Nr is removed so that the command carries only the insert parameters,
                // one per copied column, each named after its column.
                cmd.Parameters.Clear();
                string ColName = "";
                foreach (System.Data.DataColumn coluna in dt.Columns)
                {
                    ColName = coluna.ColumnName;
                    if (colsignorar.Contains(string.Format("{0};", ColName.ToLower())))
                        continue;
                    if (sbColunas.Length > 0)
                    {
                        sbColunas.Append(", ");
                        sbValores.Append(", ");
                    }

                    // Se tiver a unique key value a ser enviada por parametros 
                    if (uniquekeyname.Trim().Length > 0)
                    {
                        if (ColName.ToLower().Equals(uniquekeyname.ToLower()))
                            cmd.Parameters.AddWithValue(string.Format("@{0}", ColName), uniquekeyvalue);
                        else
                            cmd.Parameters.AddWithValue(string.Format("@{0}", ColName), dt.Rows[0][coluna.ColumnName]);
                    }
                    else
                        cmd.Parameters.AddWithValue(string.Format("@{0}", ColName), dt.Rows[0][coluna.ColumnName]);

                    sbColunas.Append(ColName);
                    sbValores.AppendFormat("@{0}", ColName);
                }
                // The insert and Select @@Identity run as one batch. ExecuteScalar returns the
                // first value of the first result set, and since the insert itself returns no
                // result set, that value is the identity.
                cmd.CommandText = string.Format("Insert Into {0} ({1}) values ({2})\r\n Select @@Identity ", table_des, sbColunas.ToString(), sbValores.ToString());
                NumRegistoGerado = MainMod.drint(cmd.ExecuteScalar());
            }
            da.Dispose();
            dt.Dispose();
            return NumRegistoGerado;
        }

    }


}
