/*
 * Checks commercial documents and computes customer balances against a SQL Server database, using
 * an open connection passed in by the caller. Most methods return a Val_Msg_RET: blnRet says
 * whether the operation may go ahead, Msg gives the reason, and Val, strRet or Pergunta carry
 * extra detail. The checks compare an entity (customer or supplier) with a movement type from
 * TabTipoMov, validate a type's document series for a year, and enforce credit limits.
 * LimiteDebito_Cliente uses CalcSaldoClientes and Guia_NumGuiasPendentes to get its balance and
 * pending-guide count. AutorizaMov_Registo inserts a pending authorisation row that
 * AutorizaMov_Controlo reads back later. Instance fields such as the default "diversos" entity
 * codes, the current user and the calculation year are shared by several methods.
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
        /// Checks whether an entity may be used with a movement type and returns blnRet false with
        /// a message when it may not. Blank Entidade or Tipo returns true without querying. Any
        /// exception, including the one raised when CliFor is neither "C" nor "F" and the query
        /// text stays empty, is caught and returned as false with the exception message.
        /// </summary>
        public Val_Msg_RET TipoEntidade_TipoMov(SqlConnection conn, string CliFor, string Entidade, string Tipo)
        {
            // Upper-casing lets callers pass "c" or "f".
            CliFor = CliFor.ToUpper();
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;
            if (Entidade.Trim().Length == 0) return ret;
            if (Tipo.Trim().Length == 0) return ret;
            string strSql = "";
            string strEntDiv = "";
            // A customer is treated as "diversos" either by its Diversos column or by matching the
            // configured default code in strEntDiv.
            if (CliFor.Equals("C"))
            {
                strSql += "Select Clientes.Diversos,Clientes.TipoCli as MTipoEntidade";
                strSql += ",ISNull(TabTipoMov.AfectaCli,'') as MTabTipoMovAfectaTerc,ISNull(TabTipoMov.GuiaTransp,0) as MTabTipoMovGuiaTransp ";
                strSql += " From Clientes  with(nolock)  ";
                // The left join keeps the entity row when the type code is not in TabTipoMov, so
                // the ISNull defaults ('' and 0) then apply.
                strSql += " Left outer join TabTipoMov  with(nolock) on TabTipoMov.Codigo=@tipo ";
                strSql += " Where Clientes.Codigo=@entidade ";
                strEntDiv = m_gstrCliDiversos;
            }
            else if (CliFor.Equals("F"))
            {
                // Suppliers have no Diversos column, so the constant 0 is selected. Only a match
                // with the default supplier code can then mark the entity as "diversos".
                strSql += "Select Diversos=0,Fornece.TipoFor as MTipoEntidade ";
                strSql += ",ISNull(TabTipoMov.AfectaFor,'') as MTabTipoMovAfectaTerc,ISNull(TabTipoMov.GuiaTransp,0) as MTabTipoMovGuiaTransp ";
                strSql += " From Fornece  with(nolock)  ";
                strSql += " Left outer join TabTipoMov  with(nolock) on TabTipoMov.Codigo=@tipo ";
                strSql += " Where Fornece.Codigo=@entidade ";
                strEntDiv = m_gstrForDiversos;
            }
            string strMTabTipoMovAfectaTerc = "";
            string strMTipoEntidade = "";
            string strMDiverso = "";
            // GuiaTransp is turned into "S"/"N" here so the later checks compare strings only.
            string strMTabTipoMovGuiaTransp = "N";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = strSql;
                cmd.Parameters.Add("@entidade", SqlDbType.VarChar, 10).Value = Entidade;
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = Tipo;
                SqlDataReader dr = cmd.ExecuteReader();
                // When no entity row is found, every value keeps its empty default, no rule
                // applies and the method returns true.
                if (dr.Read())
                {
                    strMTabTipoMovAfectaTerc = dr["MTabTipoMovAfectaTerc"].ToString();
                    strMTipoEntidade = dr["MTipoEntidade"].ToString();
                    if (dr["Diversos"].ToString().Equals("1")) { strMDiverso = "S"; }
                    if (dr["MTabTipoMovGuiaTransp"].ToString().Trim().Equals("1")) { strMTabTipoMovGuiaTransp = "S"; }
                }
                dr.Close();
                // The current-account codes (D+, D-, C+, C-) and guide-handling types share one
                // rule: neither "diversos" entities nor entities of type "D" may use them.
                if (strMTabTipoMovAfectaTerc.Equals("D+") || strMTabTipoMovAfectaTerc.Equals("D-") || strMTabTipoMovAfectaTerc.Equals("C+") || strMTabTipoMovAfectaTerc.Equals("C-") || strMTabTipoMovGuiaTransp.Equals("S"))
                {
                    // The guide message takes priority because a type can affect the account and
                    // handle guides at the same time.
                    if (Entidade.Equals(strEntDiv) || strMDiverso.Equals("S"))
                    {
                        ret.blnRet = false;
                        if (strMTabTipoMovGuiaTransp.Equals("S"))
                        {
                            ret.Msg = "Não pode utilizar um cliente diversos para um tipo com tratamento de guias!";
                        }
                        else { ret.Msg = "Não pode utilizar um cliente diversos para um tipo de movimento a crédito!"; }
                    }
                    //a entidade é a pronto e vai afectar ctas correntes , para já não pode!
                    if (strMTipoEntidade.Equals("D"))
                    {
                        ret.blnRet = false;
                        if (strMTabTipoMovGuiaTransp.Equals("S"))
                        {
                            ret.Msg = "Não pode utilizar um cliente a pronto para um tipo com tratamento de guias!";
                        }
                        else { ret.Msg = "Não pode utilizar um cliente a pronto para um tipo de movimento a crédito!"; }
                    }
                }
                else if (strMTabTipoMovAfectaTerc.Equals("S+") || strMTabTipoMovAfectaTerc.Equals("S-"))
                {
                    if (strMTipoEntidade.Equals("X"))
                    {
                        ret.blnRet = false;
                        ret.Msg = "Não pode utilizar um cliente que apenas pode movimentar documentos a crédito para um tipo de movimento a pronto!";
                    }
                }
                else if (strMTabTipoMovAfectaTerc.Equals("NA"))
                {
                    //compras não efectua qq verificação
                }
                // All messages are written for customers, so for suppliers the word is swapped
                // afterwards, e.g. "um cliente diversos" becomes "um fornecedor diversos".
                if (!ret.blnRet)
                {
                    if (CliFor.Equals("F")) { ret.Msg = ret.Msg.Replace("cliente", "fornecedor"); }
                }
            }
            catch (Exception ex)
            {
                ret.blnRet = false;
                ret.Msg = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Validates that a movement type's document series may be used in the year of strPData. It
        /// reads the series row for that type and year, checks that it was communicated, has a
        /// validation code and is neither cancelled nor finalised, then rejects series already used
        /// with the old document numbering.
        /// </summary>
        public Val_Msg_RET ValidaSeriesTabTipoMov(SqlConnection conn, string strTipo, string strPData, bool blnMostraMensagem)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            string strAnoIniSeriesAT = "";
            string strSql = "";
            string strMsg1 = "";
            string strAno = "";
            ret.Msg = "";
            ret.blnRet = true;
            // strPData must begin with a four-digit year, e.g. "2024-05-10" gives "2024".
            strAno = strPData.Substring(0, 4);

            strAnoIniSeriesAT = ResultaCampo("ParamGeral_OutrosDados","QRCode_AnoIniValidaSeries","","","", conn).ToString();
            // Years are compared as strings, which orders four-digit years correctly. Years before
            // the configured start year skip every check and return true.
            if (strAno.CompareTo(strAnoIniSeriesAT) < 0) return ret;
            // Codes longer than three characters are looked up directly in TabTipoMovSeriesAT with
            // a constant classification and module "MP". The classification is never empty or
            // "@@@", so the early exit below cannot apply to them.
            if (strTipo.Trim().Length > 3)
            {
                strSql = "";
                strSql += " Select TipoMovClassifica='XXXXXXXXXX'  ";
                strSql += ",MSerieComunicada=IsNull(TabTipoMovSeriesAT.SerieComunicada,'') ";
                strSql += ",MCodigoValidaAT=IsNull(TabTipoMovSeriesAT.CodigoValidaAT,'') ";
                strSql += ",MDataInicio=IsNull(TabTipoMovSeriesAT.DataInicio,'')";
                strSql += ",MAnulada=IsNull(TabTipoMovSeriesAT.Anulada,0) ";
                strSql += ",MFinalizada=IsNull(TabTipoMovSeriesAT.Finalizada,0)";
                strSql += ",MModulo='MP'  ";
                strSql += " from TabTipoMovSeriesAT  with(nolock) ";
                strSql += " where TabTipoMovSeriesAT.Tipo=@tipo and TabTipoMovSeriesAT.Ano=@ano";
            }
            else
            {
                strSql = "";
                strSql += "Select TabTipoMov.TipoMovClassifica ";
                strSql += ",ISNull(TabTipoMovSeriesAT.SerieComunicada,'') as MSerieComunicada ";
                strSql += ",ISNull(TabTipoMovSeriesAT.CodigoValidaAT,'') as MCodigoValidaAT ";
                strSql += ",ISNull(TabTipoMovSeriesAT.DataInicio,'') as MDataInicio ";
                strSql += ", ISNull(TabTipoMovSeriesAT.Anulada,0) as MAnulada ";
                strSql += ", ISNull(TabTipoMovSeriesAT.Finalizada,0) as MFinalizada ";
                strSql += ", TabTipoMov.Modulo as MModulo ";
                strSql += " from TabTipoMov  with(nolock) ";
                // The left join still returns the type row when no series exists for that year.
                // The ISNull defaults then yield an empty SerieComunicada, which triggers the "not
                // communicated" message.
                strSql += " Left outer join TabTipoMovSeriesAT on (TabTipoMovSeriesAT.Tipo=TabTipoMov.Codigo and TabTipoMovSeriesAT.Ano=@ano)";
                strSql += " where TabTipoMov.Codigo=@tipo";
            }
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = strSql;
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            string strModulo = "";
            try
            {
                SqlDataReader dr = cmd.ExecuteReader();
                // When no row comes back, the series checks are skipped and blnRet stays true
                // before the usage count.
                if (dr.Read())
                {
                    string strT = dr["TipoMovClassifica"].ToString();
                    string strV = dr["MDataInicio"].ToString();
                    strModulo = dr["MModulo"].ToString();
                    // Types without a classification, or classified "@@@", need no series and
                    // return true at once.
                    if (strT.Equals("") || strT.Equals("@@@"))
                    {
                        ret.blnRet = true;
                        dr.Close();
                        dr.Dispose();
                        return ret;
                    }
                    // The checks are nested: a missing communication is reported first, then a
                    // missing validation code, and only a fully registered series is tested for
                    // cancellation or finalisation.
                    if (dr["MSerieComunicada"].Equals(""))
                    {
                        if (strAno.CompareTo(m_QRCode_AnoIniValidaSeries) >= 0)
                        {
                            strMsg1 = "Não comunicou a série à AT.";
                            ret.blnRet = false;
                        }
                    }
                    else
                    {
                        if (dr["MCodigoValidaAT"].Equals(""))
                        {
                            if (strAno.CompareTo(m_QRCode_AnoIniValidaSeries) >= 0)
                            {
                                strMsg1 = "Série sem código de validação da AT.";
                                ret.blnRet = false;
                            }
                        }
                        else
                        {
                            if (MainMod.drint(dr["MAnulada"]) != 0)
                            {
                                strMsg1 = "A Série foi anulada.\r\nNão pode emitir documentos desta série neste ano.";
                                ret.blnRet = false;
                            }
                            // When a series is both cancelled and finalised, the finalised message
                            // replaces the cancelled one.
                            if (MainMod.drint(dr["MFinalizada"]) != 0)
                            {
                                strMsg1 = "A Série foi finalizada.\r\nNão pode emitir documentos desta série neste ano.";
                                ret.blnRet = false;
                            }
                        }
                    }
                }
                dr.Close();

                // From 2022 on, a series that passed the checks is also rejected if documents in
                // it already have NumDocAT equal to "Tipo Ano/Numero", e.g. "FT 2024/15".
                if (strAno.CompareTo("2022") >= 0)
                {
                    if (ret.blnRet)
                    {
                        string strCp = "";
                        string strSql2 = "";
                        // The module chosen in the first query picks which movement table is
                        // counted.
                        if (strModulo.Equals("CL") || strModulo.Equals("FC"))
                        {
                            strCp = "MovCliente";
                        }
                        else if (strModulo.Equals("FO") || strModulo.Equals("FF"))
                        {
                            strCp = "MovFornece";
                        }
                        else if (strModulo.Equals("EC"))
                        {
                            strCp = "MovEnc";
                        }
                        else if (strModulo.Equals("MP"))
                        {
                            strCp = "MovProcessos";
                        }
                        strSql2 = "Select count(numregisto) as contagem from " + strCp + "  with(nolock) ";
                        strSql2 = strSql2 + " Where Tipo=@tipo and Ano=@ano and NumDocAT=Tipo + ' ' + Ano + '/' + Numero";
                        // A fresh command is built because the first one still holds the first
                        // query and its parameters.
                        cmd.Dispose();
                        cmd = new SqlCommand();
                        cmd.CommandText = strSql2;
                        cmd.Connection = conn;
                        cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                        cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
                        SqlDataReader drContagem = cmd.ExecuteReader();
                        if (drContagem.Read())
                        {
                            if (MainMod.drint(drContagem["contagem"]) > 0)
                            {
                                ret.blnRet = false;
                                ret.Msg = "A série foi utilizada antes da atualização obrigatória do programa que deveria ter acontecido até 31/12/2021.\r\n";
                                ret.Msg = ret.Msg + "Não é possível utiliza-la neste ano!";
                            }
                        }
                        drContagem.Close();
                    }
                }
                // When the message is not to be shown, the series message and any usage message
                // are joined, and the type and year are appended. When it is to be shown, Msg
                // keeps only the usage message set above.
                if (!ret.blnRet)
                {
                    if (blnMostraMensagem)
                    {
                    }
                    else { if (ret.Msg.Trim().Length > 0) { strMsg1 = string.Format("{0}\r\n{1}", strMsg1, ret.Msg); } ret.Msg = strMsg1 + "\rTipo:" + strTipo + " do ano " + strAno; }
                }
            }
            catch (Exception)
            {
                // A failed query rejects the series and leaves Msg as it was.
                ret.blnRet = false;
            }

            return ret;
        }

        /// <summary>
        /// Builds a customer's debit, credit and balance totals up to DataIni. Movements before 1
        /// January of DataIni's year are netted into one opening debit or credit. Movements from
        /// that date up to, but not including, DataIni are then added on each side.
        /// </summary>
        public SaldoAnt CalcSaldoAnt(SqlConnection conn, string strCliente, string DataIni, string DataFim, string sqlVendasPronto)
        {
            SaldoAnt ret = new SaldoAnt();
            decimal curDA = 0, curCA = 0, curValorDoc = 0;
            string strAfecta = "";

            decimal curSaldo1 = 0, curDeb = 0, curCred = 0, curSaldo2 = 0, curCreditoSaldoAnt = 0, curDebitoSaldoAnt = 0;

            //+ descobrir o saldo anterior a "DataIni"
            string strAno = "";
            // For example, DataIni "2024-03-15" gives "2024-01-01" as the boundary between the
            // opening balance and the year-to-date movements.
            strAno = DataIni.Substring(0, 4) + "-01-01";

            //inicio-- SaldoAnterior
            StringBuilder stbQuery = new StringBuilder();
            // Movements with Estado 'A' or a non-zero SoParaAtrib are left out. Dates are passed
            // as varchar, so they are expected in year-month-day form.
            stbQuery.Append("Select Codigo,Data,TotalDoc,Afecta from MovCliente  with(nolock) where Data<@data  and Codigo=@codigo and Estado <> 'A' and ISNull(SoParaAtrib,0)=0 ");
            // sqlVendasPronto is added verbatim after the fixed predicates, so it must be empty or
            // SQL text that continues the WHERE clause.
            stbQuery.Append(sqlVendasPronto);
            stbQuery.Append(" Order by Data");

            SqlCommand consSaldoAnt = new SqlCommand();
            consSaldoAnt.Connection = conn;
            consSaldoAnt.CommandText = stbQuery.ToString();
            consSaldoAnt.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = strAno;
            consSaldoAnt.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = strCliente;
            SqlDataReader drSaldos = consSaldoAnt.ExecuteReader();
            while (drSaldos.Read())
            {
                //ler totaldoc
                curValorDoc = MainMod.drdecimal(drSaldos["TotalDoc"]);
                strAfecta = drSaldos["Afecta"].ToString();
                // D codes change the debit side and C codes the credit side. S codes change both
                // sides by the same amount, so they leave the balance unchanged.
                if (strAfecta.Equals("D+"))
                {
                    curDebitoSaldoAnt = curDebitoSaldoAnt + curValorDoc;
                }
                else if (strAfecta.Equals("D-"))
                {
                    curDebitoSaldoAnt = curDebitoSaldoAnt - curValorDoc;
                }
                else if (strAfecta.Equals("C+"))
                {
                    curCreditoSaldoAnt = curCreditoSaldoAnt + curValorDoc;
                }
                else if (strAfecta.Equals("C-"))
                {
                    curCreditoSaldoAnt = curCreditoSaldoAnt - curValorDoc;
                }
                else if (strAfecta.Equals("S+"))
                {
                    curDebitoSaldoAnt = curDebitoSaldoAnt + curValorDoc;
                    curCreditoSaldoAnt = curCreditoSaldoAnt + curValorDoc;
                }
                else if (strAfecta.Equals("S-"))
                {
                    curDebitoSaldoAnt = curDebitoSaldoAnt - curValorDoc;
                    curCreditoSaldoAnt = curCreditoSaldoAnt - curValorDoc;
                }
            }
            drSaldos.Close();


            // Only the net opening position is kept. For example, debits of 100 and credits of 30
            // give an opening debit of 70 and an opening credit of 0.
            curSaldo1 = curDebitoSaldoAnt - curCreditoSaldoAnt;
            if (curSaldo1 > 0)
            {
                curDeb = Math.Abs(curSaldo1);
                curCred = 0;
            }
            else
            {
                curDeb = 0;
                curCred = Math.Abs(curSaldo1);
            }
            curDA = 0;
            curCA = 0;
            //fim-- SaldoAnterior

            stbQuery = new StringBuilder();
            stbQuery.Append("Select Codigo,Data,TotalDoc,Afecta from MovCliente  with(nolock) where Data>=@datai  and Data<@dataf and Codigo=@cliente and Estado <> 'A' and ISNull(SoParaAtrib,0)=0 ");
            stbQuery.Append(sqlVendasPronto);
            stbQuery.Append(" Order by Data");

            String[] ArrayParametros = null;
            ArrayParametros = new string[] { strAno, DataIni, strCliente };

            // The same command object is reused, so its parameters are cleared before the period
            // query adds its own.
            consSaldoAnt.Parameters.Clear();
            consSaldoAnt.CommandText = stbQuery.ToString();
            consSaldoAnt.Parameters.Add("@datai", SqlDbType.VarChar, 10).Value = strAno;
            consSaldoAnt.Parameters.Add("@dataf", SqlDbType.VarChar, 10).Value = DataIni;
            consSaldoAnt.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
            drSaldos = consSaldoAnt.ExecuteReader();

            while (drSaldos.Read())
            {
                //ler totaldoc
                curValorDoc = MainMod.drdecimal(drSaldos["TotalDoc"]);
                strAfecta = drSaldos["Afecta"].ToString();
                if (strAfecta.Equals("D+"))
                {
                    curDA = curDA + curValorDoc;
                }
                else if (strAfecta.Equals("D-"))
                {
                    curDA = curDA - curValorDoc;
                }
                else if (strAfecta.Equals("C+"))
                {
                    curCA = curCA + curValorDoc;
                }
                else if (strAfecta.Equals("C-"))
                {
                    curCA = curCA - curValorDoc;
                }
                else if (strAfecta.Equals("S+"))
                {
                    curDA = curDA + curValorDoc;
                    curCA = curCA + curValorDoc;
                }
                else if (strAfecta.Equals("S-"))
                {
                    curDA = curDA - curValorDoc;
                    curCA = curCA - curValorDoc;

                }
            }
            drSaldos.Close();

            // The opening amounts are added to the period totals. With an opening debit of 70,
            // period debits of 50 and period credits of 20, DA is 120, CA is 20 and Saldo is 100.
            ret.DA = curDA + curDeb;
            ret.CA = curCA + curCred;
            ret.Saldo = ret.DA - ret.CA;

            return ret;
        }

        /// <summary>
        /// Records a pending authorisation request, but only for types whose TabTipoMov.Autorizacao
        /// is 1. For any other type nothing is inserted and true is returned.
        /// </summary>
        public Val_Msg_RET AutorizaMov_Registo(SqlConnection conn, string strTipo, string strTerceiro, string strMensagem)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;
            int intAut = MainMod.drint(ResultaCampo("TabTipoMov","Autorizacao","Codigo",strTipo,"", conn));
            if (intAut != 1) return ret;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // The row starts as pending ('P') and not authorised ('N') with a fixed credit-limit
            // message. It is stamped with the server time and the current user.
            cmd.CommandText = "INSERT INTO AutorizaMov (Estado, Tipo, Terceiro, Autorizado, Mensagem, DataSys, Utilizador) VALUES (@Estado, @Tipo, @Terceiro, @Autorizado, @Mensagem, getdate(), @Utilizador)";
            cmd.Parameters.Add("@Estado", SqlDbType.VarChar, 1).Value = "P";
            cmd.Parameters.Add("@Tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@Terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmd.Parameters.Add("@Autorizado", SqlDbType.VarChar, 1).Value = "N";
            cmd.Parameters.Add("@Mensagem", SqlDbType.VarChar, 100).Value = "Atingiu o Limite de Crédito";
            cmd.Parameters.Add("@Utilizador", SqlDbType.VarChar, 2).Value = gstrUtilizador;
            try
            {
                cmd.ExecuteNonQuery();
                ret.blnRet = true;
            }
            catch (Exception)
            {
                ret.blnRet = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads the latest pending authorisation for a type and third party and reports its state.
        /// strRet is "N" while the request is under analysis and "S" once it has been authorised.
        /// When no pending row exists, strRet and Msg stay unset and blnRet is true.
        /// </summary>
        public Val_Msg_RET AutorizaMov_Controlo(SqlConnection conn, string strTipo, string strUtilizador, string strTerceiro)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // Ordering by NumRegisto descending makes the newest pending request win when there
            // are several.
            cmd.CommandText = "Select Top 1 * from AutorizaMov With (NoLock) Where Estado='P' and Tipo=@tipo and Terceiro=@terceiro Order by NumRegisto DESC";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmd.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                if (dr["Autorizado"].ToString().Equals("N"))
                {
                    ret.strRet = "N";
                    ret.Msg = string.Format("Documento em análise ({0})", dr["DataSys"]);
                    if (dr["Mensagem"].ToString().Length>0) { ret.Msg = string.Format("{0}\r\n\r\nMENSAGEM: {1}", ret.Msg, dr["Mensagem"]); }
                }
                if (dr["Autorizado"].ToString().Equals("S"))
                {
                    ret.strRet = "S";
                    // The authorising user's login is looked up from the user code stored on the
                    // row and shown with the row's timestamp.
                    object r = ResultaCampo("Utilizador", "Login", "Codigo", dr["Utilizador"].ToString(), "", conn);
                    ret.Msg = string.Format("Autorização efetuada por {0} ({1})", r, dr["DataSys"]);
                    if (dr["Mensagem"].ToString().Length > 0) { ret.Msg = string.Format("{0}\r\n\r\nMENSAGEM: {1}", ret.Msg, dr["Mensagem"]); }

                }
            }
            return ret;
        }

        /// <summary>
        /// Checks whether posting curValorLancamento would take a customer past its credit limit.
        /// The check runs only when the current user's UtilConfGeral.BloqueiaCliente is 1;
        /// otherwise true is returned. Pergunta is set to 1 when the type allows an authorisation
        /// request.
        /// </summary>
        public Val_Msg_RET LimiteDebito_Cliente(SqlConnection conn, string cliente, string tipo, decimal curValorLancamento)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = true;
            decimal curLimite = 0; string strControlaLimiteCredito = "";

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            DataTable dt = new DataTable();
            // The adapter holds a reference to cmd, so the command text and parameters set after
            // this line are the ones used by Fill.
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            cmd.Parameters.Add("@utiliz", SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
            cmd.CommandText = "Select BloqueiaCliente from UtilConfGeral With (NoLock) where Utilizador=@utiliz";
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                if (MainMod.drint(dr["BloqueiaCliente"]) == 1)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                    // The code may match either a parent customer or a sub-customer. Only the
                    // first matching row is used.
                    cmd.CommandText = "Select Top 1 Cliente,CtrlLimiteCredito,LimiteCredito from SubClientes With (NoLock) Where (Cliente=@cliente or SubCliente=@cliente) ";
                    SqlDataReader drSubCliente = cmd.ExecuteReader();
                    if (drSubCliente.Read())
                    {
                        // A sub-customer whose control mode is "CP" is checked against its parent
                        // customer's balance and limit instead of its own.
                        if (!drSubCliente["Cliente"].ToString().Equals(cliente))
                        {
                            if (drSubCliente["CtrlLimiteCredito"].ToString().Equals("CP"))
                            {
                                cliente = drSubCliente["Cliente"].ToString();
                            }
                        }
                        // Mode "TB" takes the limit from the SubClientes row rather than from
                        // Clientes.
                        if (drSubCliente["CtrlLimiteCredito"].ToString().Equals("TB"))
                        {
                            strControlaLimiteCredito = drSubCliente["CtrlLimiteCredito"].ToString();
                            curLimite = MainMod.drdecimal(drSubCliente["LimiteCredito"]);
                        }
                    }
                    drSubCliente.Close();
                    
                    decimal xSaldo = 0;
                    decimal xLimite = 0;
                    int GuiasPendentes = 0;
                    DataTable dtCliente = new DataTable();
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = cliente;
                    cmd.CommandText = "Select LimiteCredito,LimiteCredito_PermiteGuias,LimiteCredito_NumMaxGuias  from Clientes With (NoLock) where codigo=@cliente";
                    da = new SqlDataAdapter(cmd);
                    da.Fill(dtCliente);
                    if (dtCliente.Rows.Count > 0)
                    {
                        DataRow drCliente = dtCliente.Rows[0];
                        // The balance covers all dates, because an empty date string adds no date
                        // filter in CalcSaldoClientes.
                        xSaldo = CalcSaldoClientes(conn, cliente, "");
                        if (strControlaLimiteCredito.Equals("TB"))
                        {
                            xLimite = curLimite;
                        }
                        else
                        {
                            xLimite = MainMod.drdecimal(dtCliente.Rows[0]["LimiteCredito"]);
                        }
                        // For example, a balance of 900 plus a posting of 200 exceeds a limit of
                        // 1000, while a posting of 100 does not.
                        if (xSaldo + curValorLancamento > xLimite)
                        {
                            // With no type given, any excess blocks the posting and no
                            // authorisation is offered.
                            if (tipo.Trim().Length > 0)
                            {
                                DataTable dtTipoMov = new DataTable();
                                da = new SqlDataAdapter(cmd);

                                cmd.CommandText = "Select AfectaCli,GuiaTransp,Autorizacao from TabTipoMov With (NoLock) where codigo=@tipo";
                                // @cliente is still in the collection from the client query; @tipo
                                // is added for this lookup.
                                cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                                da.Fill(dtTipoMov);
                                if (dtTipoMov.Rows.Count > 0)
                                {
                                    DataRow drTipoMov = dtTipoMov.Rows[0];
                                    // Only D+ types are blocked outright. Types with other codes
                                    // that do not handle guides pass even when the limit is
                                    // exceeded.
                                    if (drTipoMov["AfectaCli"].ToString().Equals("D+"))
                                    {
                                        ret.blnRet = false;
                                        ret.Msg = "Cliente já ultrapassou o seu Limite de Crédito.\r\nNão pode Movimentar.";
                                        if (MainMod.drint(drTipoMov["Autorizacao"]) == 1) { ret.Pergunta = 1; }
                                    }

                                    // For guide-handling types, a customer allowed to carry guides
                                    // is blocked only when its pending guides reach the maximum.
                                    // Any other customer is blocked at once. These messages
                                    // replace the D+ one when both apply.
                                    if (MainMod.drint(drTipoMov["GuiaTransp"]) == 1)
                                    {
                                        //existe controlo por nr guias
                                        if (MainMod.drint(drCliente["LimiteCredito_PermiteGuias"]) == 1)
                                        {
                                            GuiasPendentes = Guia_NumGuiasPendentes(conn, "C", cliente);
                                            // For example, with a maximum of 3 and 3 pending
                                            // guides the posting is blocked; with 2 it is allowed.
                                            if (GuiasPendentes >= MainMod.drint(drCliente["LimiteCredito_NumMaxGuias"]))
                                            {
                                                ret.blnRet = false;
                                                ret.Msg = string.Format("Cliente já ultrapassou o seu Limite de Crédito.\r\nNão pode Movimentar\r\n( Limite de Guias Pendentes -> {0})", drCliente["LimiteCredito_NumMaxGuias"]);
                                                if (MainMod.drint(drTipoMov["Autorizacao"]) == 1) { ret.Pergunta = 1; }
                                            }
                                        }
                                        else
                                        {
                                            if (MainMod.drint(drTipoMov["Autorizacao"]) == 1) { ret.Pergunta = 1; }
                                            ret.blnRet = false;
                                            ret.Msg = "Cliente já ultrapassou o seu Limite de Crédito.\r\nNão pode Movimentar";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ret.Pergunta = 0; 
                                ret.blnRet = false;
                                ret.Msg = "Cliente já ultrapassou o seu Limite de Crédito.\r\nNão pode Movimentar";
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a customer's balance as the sum of TotalDoc for D+ and C- movements minus the
        /// sum for D- and C+ movements. Only years from m_gstrAnoCalculo onwards count, and when
        /// strData is given only dates up to and including it.
        /// </summary>
        public decimal CalcSaldoClientes(SqlConnection conn, string strCliente, string strData)
        {
            decimal curRetorno = 0;
            string campoOverdraftValue = "TotalDoc";
            bool blnNull = false;
            SqlCommand Consulta = new SqlCommand();
            Consulta.Connection = conn;

            StringBuilder stbWhere1 = new StringBuilder();
            StringBuilder stbWhere2 = new StringBuilder();
            StringBuilder stbWhere3 = new StringBuilder();
            //preenche parametros e predicados da query para a data 
            if (strCliente.Trim().Length > 0)
            {
                Consulta.Parameters.Add("@codigo", SqlDbType.VarChar, 10).Value = strCliente;
                // With a blank customer the predicate becomes Codigo=Codigo, so every customer's
                // movements are summed.
                stbWhere1.Append(" Codigo=@cliente ");
            }
            else { stbWhere1.Append(" Codigo=Codigo "); }
            if (strData.Trim().Length > 0)
            {
                Consulta.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = strData;
                stbWhere2.Append(" and data<=@data ");
            }
            // The year filter is always applied, and @cliente is always added because the query
            // text refers to it by that name.
            stbWhere3.Append(" and ano>=@ano");
            Consulta.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = m_gstrAnoCalculo;
            Consulta.Parameters.Add("@cliente", SqlDbType.VarChar, 10).Value = strCliente;
            // The two sums run as separate scalar queries with the same predicates. For example,
            // debits of 500 and credits of 200 give a balance of 300.
            Consulta.CommandText = string.Format("SELECT sum({3}) from movcliente With (NoLock) where {0} {1} {2} and (afecta='D+' or afecta='C-')", stbWhere1.ToString(), stbWhere2.ToString(), stbWhere3.ToString(), campoOverdraftValue);
            decimal curValorAux1 = MainMod.drdecimal(Consulta.ExecuteScalar());
            Consulta.CommandText = string.Format("SELECT sum({3}) from movcliente With (NoLock) where {0} {1} {2} and (afecta='D-' or afecta='C+')", stbWhere1.ToString(), stbWhere2.ToString(), stbWhere3.ToString(), campoOverdraftValue);
            decimal curValorAux2 = MainMod.drdecimal(Consulta.ExecuteScalar());

            if (curValorAux1 != 0 || curValorAux2 != 0) { blnNull = true; } else { blnNull = false; }
            curRetorno = curValorAux1 - curValorAux2;
            return curRetorno;
        }

        /// <summary>
        /// Checks that a customer and a movement type agree on the cash-accounting VAT regime. Val
        /// is 1 when they agree, 0 when the type is cash-VAT but the customer is not (continua is
        /// set to 0), and -1 as a warning when only the customer is cash-VAT.
        /// </summary>
        public Val_Msg_RET IvaCaixa_ValidaIntervenientes(SqlConnection conn, string cliente, string tipo, ref int continua)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            bool blnCliente = false;
            bool blnDoc = false;
            // continua defaults to 1 and is set to 0 only in the blocking case below.
            continua = 1;

            string AfectaCli = ResultaCampo("TabTipoMov", "AfectaCli", "Codigo", tipo,"", conn).ToString();
            int Cli = MainMod.drint(ResultaCampo("Clientes","IvaCaixa","Codigo",cliente,"", conn));
            int Doc = MainMod.drint(ResultaCampo("TabTipoMov","IvaCaixa","Codigo",tipo,"", conn));
            ret.Val = 1;
            ret.blnRet = true;
            // Types that do not affect the customer account ("NA") skip the check.
            if (AfectaCli.Equals("NA"))
            {
                ret.Msg = "";
                ret.Val = 1;
                return ret;
            }
            if (Cli == 1)
            {
                blnCliente = true;
            }
            if (Doc == 1)
            {
                blnDoc = true;
            }

            //(1) Se o Tipo for de iva de caixa e o cliente não
            if (!(blnCliente || !blnDoc))
            {
                ret.blnRet = false;
                ret.Val = 0;
                ret.Msg = "Não pode Utilizar este Tipo de Movimento para esta Entidade.\n\nTipo: " + tipo + "\nEntidade: " + cliente;
                continua = 0;

            }

            //(2) Se o cliente for de iva de caixa e o Tipo não
            if (blnCliente && !blnDoc)
            {
                ret.blnRet = false;
                ret.Val = -1;
                ret.Msg = "Note que este Tipo de Movimento não está no Regime de IVA de Caixa.\n\nTipo: " + tipo + "\nEntidade: " + cliente;

            }

            // When neither side is cash-VAT, the defaults set earlier stand: blnRet true and Val
            // 1.
            if (blnCliente && blnDoc)
            {
                ret.blnRet = true;
                ret.Val = 1;
                ret.Msg = "";
            }
            return ret;
        }

        /// <summary>
        /// Rounds a document's net, discount and VAT amounts using the entity's rounding rules, and
        /// recalculates VAT when the entity's FormulaIva is 1. A blank VAT code leaves the values
        /// unchanged.
        /// </summary>
        public void Calcula_ResumoIVA(SqlConnection conn, string strCliFor, string strEntidade, string strIvaTab, ref decimal curVal_Iliq, ref decimal curVal_Desc, ref decimal curVal_IVA)
        {
            if (strIvaTab.Trim().Length == 0) return;

            decimal curTaxa = 0;
            int intIncluido = 0;

            DataTable dt = new DataTable();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Taxa,Incluido from TabIva With (NoLock) Where Codigo=@cod";
            cmd.Parameters.Add("@cod", SqlDbType.VarChar, 2).Value = strIvaTab;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            // The VAT code and the entity must exist, since the first row of each lookup is read
            // without a check.
            curTaxa = MainMod.drdecimal(dt.Rows[0]["Taxa"]);
            intIncluido = MainMod.drint(dt.Rows[0]["Incluido"]);

            string tabelaBase = "";
            if (strCliFor.ToUpper().Equals("C")) tabelaBase = "Clientes";
            if (strCliFor.ToUpper().Equals("F")) tabelaBase = "Fornece";
            // Anything other than "C" or "F" (in any case) throws before the entity is read.
            if (tabelaBase.Trim().Length == 0) throw new Exception("Sem tipo de entidade definido!");

            DataTable dtEntidade = new DataTable();
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@cod", SqlDbType.VarChar, 10).Value = strEntidade;
            cmd.CommandText = string.Format("Select FormulaIva FROM {0} with(nolock)  WHERE Codigo=@cod ", tabelaBase);
            da = new SqlDataAdapter(cmd);
            da.Fill(dtEntidade);

            // The three amounts are rounded first. When FormulaIva is not 1, that rounding is the
            // only change made.
            curVal_Iliq = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_Iliq, TipoArredondamento.Valor_Iliquido);
            curVal_Desc = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_Desc, TipoArredondamento.Valor_Desconto);
            curVal_IVA = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_IVA, TipoArredondamento.Valor_IVA);
            if (MainMod.drint(dtEntidade.Rows[0]["FormulaIVA"]) == 1)
            {
                // A tax-inclusive rate with no discount is treated as a gross total to split. For
                // example, net 123, VAT 0 and rate 23 give a total of 123, net 100 and VAT 23.
                if (intIncluido == 1 && curVal_Desc == 0)
                {
                    decimal curTotal = curVal_Iliq + curVal_IVA;
                    curVal_Iliq = curTotal / (1 + (curTaxa / 100));
                    curVal_Iliq = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_Iliq, TipoArredondamento.Valor_Iliquido);
                    // VAT is taken as the remainder of the total, so net plus VAT still equals the
                    // original total before the final rounding.
                    curVal_IVA = curTotal - curVal_Iliq;
                    curVal_IVA = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_IVA, TipoArredondamento.Valor_IVA);
                }
                else
                {
                    // Otherwise VAT is charged on the net amount after discount. For example, net
                    // 100, discount 10 and rate 23 give VAT 20.7 before rounding.
                    curVal_IVA = (curVal_Iliq - curVal_Desc) * (curTaxa / 100);
                    curVal_IVA = Arredonda_Valores(conn, strCliFor, strEntidade, curVal_IVA, TipoArredondamento.Valor_IVA);
                }
               
            }
        }


    }
}
