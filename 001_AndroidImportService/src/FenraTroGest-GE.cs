/*
 * Validation helpers for document entry. Each one runs parameterised queries on the caller's open
 * SqlConnection and reports the outcome as a Val_Msg_RET, a bool or a message string. They look at
 * the movement type's settings in TabTipoMov, the pending lines in MovProduto and the open period
 * limits. Pending lines are picked out by an empty Numero, a matching Terceiro and Utilizador
 * equal to m_gstrUtilizador. Each method closes its data reader before returning, so the
 * connection is free for the caller's next command.
 */
namespace AndroidImportService
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Data;
    using System.Data.SqlClient;

    public partial class FenraTroGest
    {
        /// <summary>
        /// Checks the customer against the movement type's self-billing setup. Only types with
        /// Autofacturacao=1 return a row, so any other type passes unchanged. If the type has no
        /// customer set, the Diversos flag of strCliente is checked. If it has one, that customer
        /// must match strCliente exactly. When blnMostraMensagem is set, a failure gets a warning
        /// line appended but blnRet is put back to true, so the caller shows the message and
        /// carries on. blnAvisaMasContinua is not read.
        /// </summary>
        public Val_Msg_RET ValidaTipoCliente(SqlConnection conn, string strTipo, string strCliente, bool blnMostraMensagem, bool blnAvisaMasContinua)
        {
            Val_Msg_RET TipoCliente = new Val_Msg_RET();
            StringBuilder strMsg = new StringBuilder();
            TipoCliente.blnRet = true;
            string cliente = "";
            SqlCommand cmd = new SqlCommand();
            // IsNull turns a missing customer into an empty string, so "no customer" and "blank
            // customer" take the same branch below.
            cmd.CommandText = "Select MCliente=IsNull(AutoFacturacaoCliente,'') from TabTipoMov With (NoLock) where Codigo=@tipo and Autofacturacao=1 ";
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar).Value = strTipo;
            cmd.Connection = conn;

            DataTable dtAux = new DataTable();
            SqlDataAdapter a = new System.Data.SqlClient.SqlDataAdapter(cmd);
            a.Fill(dtAux);
            if (dtAux.Rows.Count > 0)
            {
                System.Data.DataRow dr = dtAux.Rows[0];
                cliente = dr["MCliente"].ToString();
                if (cliente.Trim().Length == 0)
                {
                    // Self-billing with no fixed customer is refused when the customer record's
                    // Diversos column reads "1".
                    if (ResultaCampo("Clientes", "Diversos", "Codigo", strCliente, "", conn).ToString().Equals("1"))
                    {
                        TipoCliente.blnRet = false;
                        strMsg.Append(string.Format("O Tipo de movimento {0} de autofaturação não pode ser utilizado para clientes diversos.", strTipo));
                    }
                }
                else
                {
                    // Exact, case-sensitive comparison, so trailing spaces or different casing
                    // count as a different customer.
                    if (!cliente.Equals(strCliente))
                    {
                        TipoCliente.blnRet = false;
                    }
                }
            }

            if (!TipoCliente.blnRet)
            {
                // The default explanation is built only while Msg is still blank. When the type
                // has a customer, it names that customer with the description looked up from
                // Clientes.
                if (TipoCliente.Msg.Trim().Length == 0)
                {
                    if (cliente.Trim().Length > 0)
                    {
                        strMsg.AppendFormat("O Tipo de movimento {0} destina-se a autofaturação para o cliente ", strTipo);
                        strMsg.AppendFormat("{0} - {1}.", cliente, ResultaCampo("Clientes", "Descricao", "Codigo", cliente, "", conn));
                    }
                    else
                    {
                        strMsg.AppendFormat("O Tipo de Movimento {0} não tem cliente definido", strTipo);
                    }
                }
                if (blnMostraMensagem)
                {
                    strMsg.Append("\r\nNÃO VAI CONSEGUIR EMITIR O DOCUMENTO!");
                    TipoCliente.blnRet = true;
                }
            }
            // The message is always copied into the result, even when it is empty.
            TipoCliente.Msg = strMsg.ToString();

            return TipoCliente;

        }

        /// <summary>
        /// Returns true only when the type exists and both AutoFacturacao and AutoFacturacaoAtribNA
        /// are non-zero; IsNull maps NULL to 0. For example, flags 1 and 0 give false, and an
        /// unknown code gives false. The reader is closed before returning so the connection can
        /// run further commands.
        /// </summary>
        public bool isAutoFaturacao(SqlConnection conn, string tipo, string cliente)
        {
            bool r = true;
            DataTable dt = new DataTable();
            dt.TableName = "AutoFact";

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select MAutoFacturacao=IsNull(AutoFacturacao,0),MAutoFacturacaoAtribNA =IsNull(AutoFacturacaoAtribNA,0) from TabTipoMov With (NoLock) where Codigo=@tipo";
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar).Value = tipo;

            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                if (MainMod.drint(dr["MAutoFacturacao"]) == 0 || MainMod.drint(dr["MAutoFacturacaoAtribNA"]) == 0)
                {
                    r = false;
                }
            }
            else
            {
                r = false;
            }
            dr.Close();

            return r;
        }




        /// <summary>
        /// Returns false as soon as an open exchange (Fechado='N', Processo=1, non-empty Ano) for
        /// this party has an Ano different from strAno. Supplier rows are checked first, then
        /// customer rows. If strAno is "A1" and one open row has "A2", the result is false. A party
        /// with no open rows yields true.
        /// </summary>
        public bool VerData_MovTrocas(string strFornecedor, string strAno, SqlConnection conn)
        {

            bool blnRet = true;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            // A null supplier code becomes DBNull, and Terceiro=NULL matches no rows, so both
            // loops are skipped and the result is true.
            cmd.Parameters.Add("@terceiro", System.Data.SqlDbType.VarChar).Value = (object)strFornecedor ?? DBNull.Value;
            cmd.CommandText = "select distinct Ano from MovTrocas With (NoLock) where Terceiro=@terceiro and CliFor='F' and Ano<>'' and Fechado='N' and Processo=1 ";
            SqlDataReader dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // The comparison is exact text, so strAno must be formatted exactly as stored in
                // the Ano column.
                if (!strAno.Equals(dr["Ano"].ToString()))
                {
                    blnRet = false;
                    break;
                }
            }
            dr.Close();
            // The same command and @terceiro parameter are reused with only the text changed. The
            // first reader must be closed before this second ExecuteReader on the same connection.
            cmd.CommandText = "select distinct Ano from MovTrocas With (NoLock) where Terceiro=@terceiro and CliFor='C' and Ano<>'' and Fechado='N' and Processo=1 ";
            dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                if (!strAno.Equals(dr["Ano"].ToString()))
                {
                    blnRet = false;
                    break;
                }
            }
            dr.Close();
            dr.Dispose();


            return blnRet;

        }

        /// <summary>
        /// Blocks an EDI document when a pending line refers to a product with no EDI_Produtos
        /// entry. The check runs only when all of these hold: the type has a CodigoEDI, the
        /// customer exists in EDI_Clientes, and EDI_Config.CriarProduto is 0. Otherwise blnRet
        /// stays true with no message.
        /// </summary>
        public Val_Msg_RET VerEDI_ProdutosNaoConfig(SqlConnection conn, string strTipo, string strCliente)
        {
            Val_Msg_RET RetVal = new Val_Msg_RET();
            RetVal.blnRet = true;
            SqlCommand cmd = new SqlCommand();
            StringBuilder strMsg = new StringBuilder();
            if (ResultaCampo("TabTipoMov", "CodigoEDI", "Codigo", strTipo, "", conn).ToString().Trim().Length == 0) { return RetVal; }
            cmd.Connection = conn;
            cmd.CommandText = "Select Cliente_EAN from EDI_Clientes With (NoLock) where Cliente=@cli";
            cmd.Parameters.Add("@cli", System.Data.SqlDbType.VarChar, 10).Value = strCliente;
            SqlDataReader dr = cmd.ExecuteReader();
            // Only the existence of a Cliente_EAN row matters, so the reader is closed right away,
            // before the next lookups use the connection.
            bool blnAux = dr.Read();
            dr.Close();
            dr.Dispose();
            if (blnAux)
            {
                if (MainMod.drint(ResultaCampo("EDI_Config", "CriarProduto", "", "", "", conn)) == 0)
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // The left join plus "EDI_Produtos.Produto is NULL" keeps only lines whose
                    // product has no EDI mapping. Only lines selected for closing (SelecFecha=1)
                    // and not yet closed are considered. Top 1 means only the first such product
                    // is named.
                    cmd.CommandText = "Select Top 1 MovProduto.Codigo,Produtos.Descricao, EDI_Produtos.Produto from MovProduto  with(nolock) Left Outer Join Produtos  with(nolock) on Produtos.Codigo=MovProduto.Codigo Left Outer Join EDI_Produtos  with(nolock) on EDI_Produtos.Produto=MovProduto.Codigo Where MovProduto.tipo=@tipo and MovProduto.Numero='' and MovProduto.Ano=MovProduto.Ano  and MovProduto.Terceiro=@cliente and MovProduto.Clifor='C' and MovProduto.Fechado='N' and MovProduto.Utilizador=@util and EDI_Produtos.Produto is NULL and MovProduto.SelecFecha=1 ";
                    cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                    cmd.Parameters.Add("@cliente", System.Data.SqlDbType.VarChar, 10).Value = strCliente;
                    cmd.Parameters.Add("@util", System.Data.SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                    DataTable dt = new DataTable();
                    SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    da.Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        // The message names a single product, e.g. "[P01 - Description]", even
                        // when several lines are unconfigured.
                        RetVal.blnRet = false;
                        StringBuilder StrMensagem = new StringBuilder();
                        StrMensagem.AppendLine("Produto Não Configurado:");
                        StrMensagem.Append("[");
                        StrMensagem.Append(dt.Rows[0]["Codigo"]);
                        StrMensagem.Append(" - ");
                        StrMensagem.Append(dt.Rows[0]["Descricao"]);
                        StrMensagem.Append("]");
                        RetVal.Msg = StrMensagem.ToString();
                    }
                }
            }
            cmd.Dispose();
            return RetVal;
        }

        #region Documentos de Transporte: Produtos diversos - Alerta
        /// <summary>
        /// Warns, without blocking, when a transport document whose type has DocTranspEnviaAT=1
        /// contains either of the generic "diversos" product codes held in m_gstrProDiv and
        /// m_gstrProDiv2. Only Msg is set, so callers should treat a non-empty Msg as the alert. An
        /// empty type, or both codes empty, returns at once.
        /// </summary>
        public Val_Msg_RET AlertaProdDivGuia(SqlConnection conn, string strTipo, string strCliente)
        {
            Val_Msg_RET RetVal = new Val_Msg_RET();
            if (strTipo.Trim().Length == 0) return RetVal;
            SqlCommand cmd = new SqlCommand();
            StringBuilder strWhere = new StringBuilder();
            // Each configured code adds an " or Codigo=..." term. Blank codes are left out so that
            // no empty value takes part in the match.
            if (m_gstrProDiv.Trim().Length > 0) strWhere.Append(" or Codigo=@prodiv ");
            if (m_gstrProDiv2.Trim().Length > 0) strWhere.Append(" or Codigo=@prodiv2 ");
            if (strWhere.Length > 0)
            {
                if (MainMod.drint(ResultaCampo("TabTipoMov", "DocTranspEnviaAT", "Codigo", strTipo, "", conn)) == 1)
                {
                    // Removing the first three characters strips the leading " or". For example,
                    // with only m_gstrProDiv2 set, " or Codigo=@prodiv2 " becomes " and (
                    // Codigo=@prodiv2 )", which is appended to the WHERE clause.
                    strWhere = strWhere.Remove(0, 3);
                    strWhere.Insert(0, " and (");
                    strWhere.Append(")");
                    cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = string.Format("Select top 1 Codigo from MovProduto With (NoLock) where Tipo=@tipo and Numero='' and Ano=Ano and Terceiro=@cli and Utilizador=@util  {0}", strWhere.ToString());
                    cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                    cmd.Parameters.Add("@cli", System.Data.SqlDbType.VarChar, 10).Value = strCliente;
                    cmd.Parameters.Add("@util", System.Data.SqlDbType.VarChar, 3).Value = m_gstrUtilizador;
                    // Parameters are added under the same conditions as the clause terms, so every
                    // placeholder in the SQL has a matching value.
                    if (m_gstrProDiv.Trim().Length > 0) cmd.Parameters.Add("@prodiv", System.Data.SqlDbType.VarChar).Value = m_gstrProDiv;
                    if (m_gstrProDiv2.Trim().Length > 0) cmd.Parameters.Add("@prodiv2", System.Data.SqlDbType.VarChar).Value = m_gstrProDiv2;
                    SqlDataReader rs = cmd.ExecuteReader();
                    if (rs.Read())
                    {
                        StringBuilder strMsg = new StringBuilder();
                        strMsg.AppendLine("Este documento contém produtos configurados como diversos.");
                        strMsg.AppendLine("Dadas as limitações técnicas da comunicação de documentos de transporte à AT, apenas é enviada a descrição principal da ficha do produto, não sendo alvo de comunicação as observações à linha (de onde poderão constar eventuais descrições detalhadas dos produtos a transportar).");
                        strMsg.AppendLine("Para evitar constrangimentos com as entidades fiscalizadoras, recomenda-se a abertura de novas fichas de produtos, para lançamento no documento de transporte, em alternativa à utilização de códigos de produtos diversos.");

                        RetVal.Msg = strMsg.ToString();
                    }
                    rs.Close();
                    rs.Dispose();
                }
            }
            cmd.Dispose();
            return RetVal;
        }
        #endregion

        #region Pre Facturas - VER GUIAS OU ENCOMENDAS ASSOCIADAS
        /// <summary>
        /// Applies only to types registered as PreFac_Tipo in MovConferencia_Config. For those, any
        /// pending customer line of this user that came from a delivery note or an order (NumGuia
        /// or NumEncomenda non-empty) produces the message. Types not registered, or an empty type,
        /// return a result with no message.
        /// </summary>
        public Val_Msg_RET Ver_PreFatura_Com_Guias_e_Enc(SqlConnection conn, string strTipo, string strCliente)
        {
            Val_Msg_RET RetVal = new Val_Msg_RET();
            if (strTipo.Trim().Length == 0) return RetVal;
            bool blnContinua = false;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Numregisto from MovConferencia_Config With (NoLock) Where PreFac_Tipo=@tipo";
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 0).Value = strTipo;
            SqlDataReader rs = cmd.ExecuteReader();
            if (rs.Read())
            {
                blnContinua = true;
            }
            rs.Close();
            if (blnContinua)
            {
                StringBuilder strSql = new System.Text.StringBuilder();
                // The first query's @tipo is cleared before the parameters are added again; adding
                // a second @tipo to the same collection would make the command fail.
                cmd.Parameters.Clear();
                strSql.Append("Select Top 1 NumRegisto from MovProduto With (NoLock) where Tipo=@tipo and Numero='' and Ano=Ano and Terceiro=@cli and CliFor='C' and Utilizador=@util and (IsNull(NumGuia,'')<>'' or IsNull(NumEncomenda,'')<>'') ");
                cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = strTipo;
                cmd.Parameters.Add("@cli", System.Data.SqlDbType.VarChar, 10).Value = strCliente;
                cmd.Parameters.Add("@util", System.Data.SqlDbType.VarChar, 2).Value = m_gstrUtilizador;
                cmd.CommandText = strSql.ToString();
                rs = cmd.ExecuteReader();
                if (rs.Read())
                {
                    RetVal.Msg = "Como este tipo de movimento é utilizado no processo de pré-factura, não pode conter produtos oriundos de guias de remessa ou de encomendas!";
                }
                rs.Close();
            }
            // On the path where the second query does not run, the first reader is already closed,
            // so this only disposes it.
            rs.Dispose();
            return RetVal;
        }
        #endregion

        #region Documentos - Verificar se os lançamentos (produtos) ficam com quants negativas
        /// <summary>
        /// Returns a message naming the first product whose quantities on the document sum to a
        /// negative value, or an empty string. The check is off unless
        /// paramgeral_OutrosDados.OC50001_NaoLancaNegativoDoc is non-zero. The document is
        /// identified by type and number, plus year and party when these are not blank. Only
        /// customer lines (CliFor 'C') of the current user with SelecFecha=1 are counted.
        /// </summary>
        public string VerLancamentosNegDoc(SqlConnection conn, string strTipo, string strNumero, string strAno, string strTerceiro, bool blnVerificaAdiantamentos)
        {
            string strCliFor = "C";
            string mensagem = "";
            if (MainMod.drint(ResultaCampo("paramgeral_OutrosDados", "OC50001_NaoLancaNegativoDoc", "", "", "", conn)) == 0)
            {
                return mensagem;
            }
            StringBuilder strWhere = new StringBuilder();
            StringBuilder strSql = new StringBuilder();
            strWhere.Append(" MovProduto.Tipo=@tipo and MovProduto.Numero=@numero");
            if (strAno.Trim().Length > 0) strWhere.Append(" and MovProduto.Ano=@ano");
            // strCliFor is fixed to "C", so the CliFor filter is always applied.
            if (strCliFor.Trim().Length > 0) strWhere.Append(" and MovProduto.CliFor=@clifor");
            if (strTerceiro.Trim().Length > 0) strWhere.Append(" and MovProduto.Terceiro=@terceiro");
            strWhere.Append(" and MovProduto.Utilizador=@util");
            strWhere.AppendFormat(" and MovProduto.SelecFecha=1 ");

            SqlDataReader rs = null;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar).Value = (object)strTipo ?? DBNull.Value;
            cmd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar).Value = (object)strNumero ?? DBNull.Value;
            // @ano and @terceiro are always added even when their filters were skipped. An unused
            // parameter is ignored by SQL Server, so the two lists need not match.
            cmd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar).Value = strAno;
            cmd.Parameters.Add("@clifor", System.Data.SqlDbType.VarChar).Value = strCliFor;
            cmd.Parameters.Add("@terceiro", System.Data.SqlDbType.VarChar).Value = strTerceiro;
            cmd.Parameters.Add("@util", System.Data.SqlDbType.VarChar).Value = (object)m_gstrUtilizador ?? DBNull.Value;
            // With advances checked, the first product linked to an Adiantamentos row is found
            // through IdentificaMP. That product is then left out of the negative-quantity test by
            // adding "Codigo<>@produto" to the shared WHERE text.
            if (blnVerificaAdiantamentos)
            {
                strSql.AppendFormat("Select Top 1 adiantamentos.Produto from MovProduto With (NoLock) ");
                strSql.AppendFormat(" Inner Join Adiantamentos on Adiantamentos.IdentificaMP=MovProduto.Identifica");
                strSql.AppendFormat(" where ");
                strSql.Append(strWhere);
                cmd.CommandText = strSql.ToString();
                rs = cmd.ExecuteReader();
                if (rs.Read())
                {
                    strWhere.Append(" and MovProduto.Codigo<>@produto");
                    cmd.Parameters.Add("@produto", System.Data.SqlDbType.VarChar).Value = rs["Produto"].ToString();
                }
                rs.Close();
                rs.Dispose();
            }

            strSql = new StringBuilder();
            // Lines are grouped by product and VAT table, so the same product under two VAT rates
            // is judged per rate. For example, lines of +2 and -5 for one code and rate sum to -3
            // and trigger the message.
            strSql.Append("Select distinct MovProduto.Codigo,MovProduto.IvaTabela, Sum(MovProduto.QuantNormal) as Quant ");
            strSql.Append(" From MovProduto With (NoLock) ");
            strSql.Append(" where ");
            strSql.Append(strWhere);
            strSql.Append(" Group By MovProduto.Codigo,MovProduto.IvaTabela");
            strSql.Append(" Having Sum(MovProduto.QuantNormal) < 0");

            cmd.CommandText = strSql.ToString();
            rs = cmd.ExecuteReader();
            if (rs.Read())
            {
                mensagem = string.Format("O produto {0} tem quantidades negativas!\nNão pode continuar.\nDocumento: {1} da entidade {2}", rs["Codigo"], strTipo, strTerceiro);
            }
            rs.Close();
            rs.Dispose();

            return mensagem;
        }
        #endregion

        #region validação das datas e armazéns
        /// <summary>
        /// Validates an entry date and a warehouse, in this order: date present and parseable, year
        /// not below m_gstrAnoCalculo, date not before paramGeral.DataEmAberto, warehouse present,
        /// then year and month against the warehouse or the global controls. Most failures return
        /// their message at once; an empty string means the date is accepted.
        /// </summary>
        public string VerDatas(string strData, string strArmaz, SqlConnection conn)
        {
            string ret = "";
            if (strData.Trim().Length == 0)
            {
                ret = "Data Vazia!";
                return ret;
            }
            DateTime Data;
            try
            {
                // Any exception from MainMod.drDateTime is reported as an invalid date instead of
                // being passed on to the caller.
                Data = MainMod.drDateTime(strData);
            }
            catch (Exception)
            {
                ret = "Data Inválida!";
                return ret;
            }
            string ano = Data.Year.ToString();
            // Months below 10 are padded to two digits with "0", e.g. 3 becomes "03". This keeps
            // the text comparisons below with stored Mes values and m_gstrMes consistent.
            string mes = MainMod.Zerar(Data.Month.ToString(), 2, "0");
            if (MainMod.drint(ano) < MainMod.drint(m_gstrAnoCalculo)) { ret = "Ano diferente do Ano da Criação da Empresa\nAno de Abertura = " + m_gstrAnoCalculo; return ret; }
            string DataEmAberto;
            DataEmAberto = ResultaCampo("paramGeral", "DataEmAberto", "", "", "", conn).ToString();
            if (DataEmAberto.Trim() != "")
            {
                // The check is an ordinal string comparison, so it matches date order only because
                // PData's output and DataEmAberto share a layout that sorts chronologically.
                if (string.Compare(MainMod.PData(Data), DataEmAberto) < 0)
                {
                    ret = "Apenas pode efectuar operações a partir de " + MainMod.GData(DataEmAberto);
                    return ret;
                }
            }
            if (strArmaz.Trim().Length == 0) { ret = "Armazém Vazio!"; return ret; }
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select * from Armazens with (nolock) Where Codigo=@Codigo";
            cmd.Parameters.Add("@Codigo", System.Data.SqlDbType.VarChar, 3).Value = strArmaz;
            SqlDataAdapter a = new System.Data.SqlClient.SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            a.Fill(dt);
            // An unknown warehouse code returns no row, and then no year or month check runs at
            // all.
            if (dt.Rows.Count > 0)
            {
                // The warehouse's own year control, when ControlaAno is "1", takes precedence over
                // the global m_gstrControlaAno setting.
                if (dt.Rows[0]["ControlaAno"].ToString().Equals("1"))
                {
                    if (!dt.Rows[0]["Ano"].ToString().Equals(ano)) { ret = "Ano diferente do Ano em Aberto   [Controlo por Armazém]\nAno em Aberto = " + dt.Rows[0]["Ano"].ToString(); return ret; }

                }
                else
                {
                    if (m_gstrControlaAno.Equals("1"))
                    {
                        // Unlike the other failures, this one does not return, so the month checks
                        // still run and a month message can replace this text.
                        if (!ano.Equals(m_gstrAno)) { ret = "Ano diferente do Ano em Aberto (Controlo Geral)\nAno em Aberto = " + m_gstrAno; }
                    }
                }
                // With LancaMesSeguinte set to "1", the global month check lets later months
                // through. If m_gstrMes is "03", then "04" passes but "02" fails. Warehouse-level
                // month control always requires an exact match.
                if (ResultaCampo("ParamGeral", "LancaMesSeguinte", "", "", "", conn).ToString().Equals("1"))
                {
                    if (dt.Rows[0]["ControlaMes"].ToString().Equals("1"))
                    {
                        if (!dt.Rows[0]["Mes"].ToString().Equals(mes)) { ret = "Mês diferente do Mês em Aberto   [Controlo por Armazém]\nMês em Aberto = " + MainMod.Meses(dt.Rows[0]["Mes"], true); return ret; }

                    }
                    else
                    {

                        if (m_gstrControlaMes.Equals("1"))
                        {
                            // Compares two-digit month texts, so "10" correctly sorts after "09".
                            if (string.Compare(mes, m_gstrMes) < 0) { ret = "Mês diferente do Mês em Aberto (Controlo Geral)\nMês em Aberto = " + MainMod.Meses(m_gstrMes, true); return ret; }
                        }
                    }
                }
                else
                {
                    if (dt.Rows[0]["ControlaMes"].ToString().Equals("1"))
                    {
                        if (!dt.Rows[0]["Mes"].ToString().Equals(mes)) { ret = "Mês diferente do Mês em Aberto   [Controlo por Armazém]\nMês em Aberto = " + MainMod.Meses(dt.Rows[0]["Mes"], true); return ret; }

                    }
                    else
                    {

                        if (m_gstrControlaMes.Equals("1"))
                        {
                            if (!mes.Equals(m_gstrMes)) { ret = "Mês diferente do Mês em Aberto (Controlo Geral)\nMês em Aberto = " + MainMod.Meses(m_gstrMes, true); return ret; }
                        }
                    }
                }
            }
            // These disposals run only on the paths that reach the end of the method.
            a.Dispose();
            dt.Dispose();
            cmd.Dispose();
            return ret;
        }
        #endregion
    }
}
