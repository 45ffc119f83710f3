/*
 * These methods check a document against SQL Server data before it is saved or closed. Each one
 * takes a connection that the caller has already opened, builds its own commands and does not
 * depend on the other methods. Most return a Val_Msg_RET: blnRet starts true and is set false
 * together with a user message in Msg when a check fails. They read single values through
 * ResultaCampo and MainMod helpers, get the server clock from GetServerData, and read the class
 * field gstrUtilizador. Every reader is closed before the next command runs on the same
 * connection.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data;
using System.Net.NetworkInformation;

/// <summary>
/// Classe com diversas funções que podem ser usadas em vários sitios
/// </summary>

namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Verifica se Existe mais recente de que a data da movimentação 
        /// na tabela de alterações com novas taxas de IVA's que já foram executadas
        /// Verifica também se existem documentos ou produtos que nao estão ao nivel do que esta nos TabIva_Alteracoes
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strPDataRef"></param>
        /// <param name="strTipo"></param>
        /// <param name="strNumero"></param>
        /// <param name="strAno"></param>
        /// <param name="strCliFor"></param>
        /// <param name="strTerceiro"></param>
        /// <returns></returns>
        public Val_Msg_RET UpdateTabIvaDocsAbertos_Verifica(SqlConnection conn,
            string strPDataRef, string strTipo, string strNumero, string strAno,
            string strCliFor, string strTerceiro, string strTabIva1,
            string strTabIva2, string strTabIva3, string strTabIva4,
            string strTabIva5, string strTabIva6)
        {
            // Blocks the operation when TabIva_Alteracoes or TabIva_AlteracoesProdutos holds rows
            // dated up to the reference date for the VAT codes in play. The codes come from the
            // six strTabIva arguments or, when all six are blank, from the document's own
            // MovProduto lines. It returns blnRet true when neither table has a matching row.
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;

            StringBuilder sbSql = new StringBuilder();

            sbSql.Append(" Select Top 1 DataExecucao from TabIva_Alteracoes Where JaExecutado=1 ");
            if (strPDataRef.Trim().Length > 0)
            {
                sbSql.AppendFormat(" and TabIva_Alteracoes.DataExecucao <='{0}' ", strPDataRef.Replace("'", "''"));
            }
            sbSql.Append(" Order By DataExecucao DESC ");

            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            string strDataTxs = "";
            strDataTxs = MainMod.GetFieldValue(conn, sbSql.ToString(), true).ToString();

            sbSql = new StringBuilder();
            sbSql.Append(" Select Top 1 DataExecucao from TabIva_AlteracoesProdutos Where JaExecutado=1 ");
            if (strPDataRef.Trim().Length > 0)
            {
                sbSql.AppendFormat(" and TabIva_AlteracoesProdutos.DataExecucao <='{0}' ", strPDataRef.Replace("'", "''"));
            }
            sbSql.Append(" Order By DataExecucao DESC ");
            string strDataProds = "";
            strDataProds = MainMod.GetFieldValue(conn, sbSql.ToString()).ToString();
            if (strDataProds.CompareTo(strDataTxs) < 0)
            {
                strDataProds = "";
            }

            string strCodFldIvaMovPrd = "";
            // The module of the movement type decides which previous-rate column of the product
            // table the product filter uses. FC uses the sales column, every other module uses the
            // purchase column, and ST then picks sales for C and purchase for anything else.
            string strTipoMod = ResultaCampo("TabTipoMov", "Modulo", "codigo", strTipo, "",
                conn).ToString();

            if (strTipoMod.Equals("FC"))
            {
                strCodFldIvaMovPrd = "IvaTabVendaAnt";
            }
            else
            {
                strCodFldIvaMovPrd = "IvaTabCompraAnt";
            }
            if (strTipoMod.Equals("ST"))
            {
                if (strCliFor.Equals("C"))
                {
                    strCodFldIvaMovPrd = "IvaTabVendaAnt";
                }
                else
                {
                    strCodFldIvaMovPrd = "IvaTabCompraAnt";
                }

            }

            DataTable dttable;
            SqlDataAdapter dtadapter;
            StringBuilder sbFiltroIva = new StringBuilder();
            StringBuilder sbFiltroProd = new StringBuilder();
            // When all six codes are blank, the codes are the distinct IvaTabela values found on
            // the lines of this document.
            if (strTabIva1.Trim().Length == 0
                && strTabIva2.Trim().Length == 0
                && strTabIva3.Trim().Length == 0
                && strTabIva4.Trim().Length == 0
                && strTabIva5.Trim().Length == 0
                && strTabIva6.Trim().Length == 0)
            {
                sbSql = new StringBuilder();
                sbSql.Append("Select Distinct MovProduto.IvaTabela from MovProduto With (NoLock) ");
                // NumRegisto>0 is an always-present condition. It lets each optional filter below
                // start with "and".
                sbSql.Append(" Where MovProduto.NumRegisto>0 ");
                if (strTipo.Trim().Length > 0)
                {
                    sbSql.Append("and MovProduto.Tipo=@tipo ");
                    cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
                }
                if (strNumero.Trim().Length > 0)
                {
                    sbSql.Append("and MovProduto.Numero=@numero ");
                    cmdSql.Parameters.Add("@numero", SqlDbType.VarChar).Value = strNumero;
                }
                else
                {
                    // With no document number, the query takes the unnumbered lines that are not
                    // closed ('S') and have SelecFecha=1.
                    sbSql.Append("and IsNull(MovProduto.Numero,'')='' and IsNull(MovProduto.Fechado,'')<>'S' and SelecFecha=1 ");
                }
                if (strAno.Trim().Length > 0)
                {
                    sbSql.Append("and MovProduto.Ano=@ano ");
                    cmdSql.Parameters.Add("@ano", SqlDbType.VarChar).Value = strAno;
                }
                sbSql.Append(" and MovProduto.Terceiro=@terceiro ");
                cmdSql.Parameters.Add("@terceiro", SqlDbType.VarChar).Value = strTerceiro ?? "";
                sbSql.Append(" and MovProduto.Utilizador=@utilizador ");
                // The lines are also restricted to the current user in gstrUtilizador, with null
                // treated as an empty string.
                cmdSql.Parameters.Add("@utilizador", SqlDbType.VarChar).Value = gstrUtilizador ?? "";

                // The adapter holds a reference to cmdSql, so the CommandText set on the next line
                // is the text that Fill runs.
                dttable = new DataTable(); dtadapter = new SqlDataAdapter(cmdSql);
                cmdSql.CommandText = sbSql.ToString();
                dtadapter.Fill(dttable);
                foreach (DataRow dr in dttable.Rows)
                {
                    // Each code is written straight into SQL text, so its single quotes are
                    // doubled.
                    string strIvaTabela = dr["IvaTabela"].ToString().Replace("'", "''");
                    if (sbFiltroIva.Length == 0)
                    {
                        sbFiltroIva.AppendFormat(" And (CodigoIva='{0}'", strIvaTabela);
                        sbFiltroProd.AppendFormat(" And ({0}='{1}'", strCodFldIvaMovPrd, strIvaTabela);
                    }
                    else
                    {
                        sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strIvaTabela);
                        sbFiltroProd.AppendFormat(" or {0}='{1}'", strCodFldIvaMovPrd, strIvaTabela);

                    }
                }
                // The list is only closed when it was opened. For codes A and B the result is "
                // And (CodigoIva='A' or CodigoIva='B' ) ". If no lines are found, both filters
                // stay empty and the final queries are not limited by code.
                if (sbFiltroIva.Length > 0)
                {
                    sbFiltroIva.Append(") ");
                }
                if (sbFiltroProd.Length > 0)
                {
                    sbFiltroProd.Append(") ");
                }
            }
            else
            {
                // Only the non-blank codes are added, so a code in strTabIva3 alone still yields a
                // one-item list.
                if (strTabIva1.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva1.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva1.Replace("'", "''"));
                }
                if (strTabIva2.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva2.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva2.Replace("'", "''"));
                }
                if (strTabIva3.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva3.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva3.Replace("'", "''"));
                }
                if (strTabIva4.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva4.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva4.Replace("'", "''"));
                }
                if (strTabIva5.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva5.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva5.Replace("'", "''"));
                }
                if (strTabIva6.Trim().Length > 0)
                {
                    sbFiltroIva.AppendFormat(" or CodigoIva='{0}' ", strTabIva6.Replace("'", "''"));
                    sbFiltroProd.AppendFormat(" or {0}='{1}' ", strCodFldIvaMovPrd, strTabIva6.Replace("'", "''"));
                }
                if (sbFiltroIva.Length > 0)
                {
                    String auxStringIvaCli = sbFiltroIva.ToString();
                    // sbFiltroIva was built as a chain of " or ..." pieces; Substring(3) drops the
                    // leading " or" so the list becomes " and ( CodigoIva='x' or CodigoIva='y' )".
                    // The same cut on sbFiltroProd works because every piece there also starts with "
                    // or".
                    String auxStringIvaCliCompare = string.Format(" and ({0})", auxStringIvaCli.Substring(3));
                    sbFiltroIva.Clear();
                    sbFiltroIva.Append(auxStringIvaCliCompare);
                }
                if (sbFiltroProd.Length > 0)
                {
                    String auxStringProdData = sbFiltroProd.ToString();
                    String auxStringProdCompare = string.Format(" and ({0})", auxStringProdData.Substring(3));
                    sbFiltroProd.Clear();
                    sbFiltroProd.Append(auxStringProdCompare);
                }
            }

            // @dataref is added last and shares cmdSql with any parameters added earlier, such as
            // @tipo or @terceiro. Both final queries use it.
            cmdSql.Parameters.Add("@dataref", SqlDbType.VarChar).Value = strPDataRef;
            cmdSql.CommandText = string.Format("Select * from TabIva_Alteracoes With (NoLock) " +
                "where DataExecucao<>'' and DataExecucao<=@dataref {0}", sbFiltroIva.ToString());
            
            // A single row in either table is enough to fail, and the rows are not inspected
            // further. The connection must already be open.
            SqlDataReader dr2 = cmdSql.ExecuteReader();
            if (dr2.Read())
            {
                valRet.blnRet = false;
                valRet.Msg = "Detectou-se que existem alterações pendentes ao nível das Taxas do IVA em vigor ou produtos lançados com taxas de iva que não se encontram conformes.\r\nEsta operação deve ser executada no WelraNor (BackOffice)\r\nAguarde que este processo esteja completo ou contacte o responsável por esta operação.";
            }


            // The reader has to be closed before the same connection can run the product query.
            dr2.Close();
            cmdSql.CommandText = string.Format("Select * from TabIva_AlteracoesProdutos With (NoLock) " +
                "where DataExecucao<>'' and DataExecucao<=@dataref {0}", sbFiltroProd.ToString());
            dr2 = cmdSql.ExecuteReader();
            if (dr2.Read())
            {
                valRet.blnRet = false;
                // Both checks set the same text. A failure in either table, or in both, gives one
                // identical message.
                valRet.Msg = "Detectou-se que existem alterações pendentes ao nível das Taxas do IVA em vigor ou produtos lançados com taxas de iva que não se encontram conformes.\r\nEsta operação deve ser executada no WelraNor (BackOffice)\r\nAguarde que este processo esteja completo ou contacte o responsável por esta operação.";
            }
            dr2.Close();
            dr2.Dispose();
            dr2.Dispose();
            return valRet;
        }

        /// <summary>
        /// Verifica se um determinado registo está em regime de Iva de Caixa.
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strCliFor"></param>
        /// <param name="strTerceiro"></param>
        /// <param name="strTipo"></param>
        /// <returns></returns>
        public bool IvaCaixa_EmRegimeIvaCaixa(SqlConnection conn, string strCliFor,
            string strTerceiro, string strTipo)
        {
            // The result is true only when two flags both equal 1: the third party's IvaCaixa
            // (Clientes for "C", Fornece for "F") and the movement type's IvaCaixa. Any other
            // strCliFor leaves blnRetCab false, so the result is false.
            bool blnRetorno = false;
            bool blnRetCab, blnRetTipo;
            blnRetCab = false;
            blnRetTipo = false;
            if (strCliFor.Equals("C"))
            {
                if (MainMod.drint(ResultaCampo("Clientes", "IvaCaixa", "Codigo", strTerceiro, "",
                    conn)) == 1)
                {
                    blnRetCab = true;
                }
            }
            if (strCliFor.Equals("F"))
            {
                if (MainMod.drint(ResultaCampo("Fornece", "IvaCaixa", "Codigo", strTerceiro, "",
                    conn)) == 1)
                {
                    blnRetCab = true;
                }
            }
            if (MainMod.drint(ResultaCampo("TabTipoMov", "IvaCaixa", "Codigo", strTipo, "",
                    conn)) == 1)
            {
                blnRetTipo = true;
            }

            if (blnRetTipo && blnRetCab)
            {
                blnRetorno = true;
            }

            return blnRetorno;
        }

        /// <summary>
        /// Calcula o valor  por atribuir de uma linha de pendente 
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strTipo"></param>
        /// <param name="strNum"></param>
        /// <param name="strAno"></param>
        /// <param name="strCliFor"></param>
        /// <param name="strTerceiro"></param>
        /// <returns></returns>
        public decimal ValorPorAtribuir(SqlConnection conn, string strTipo, string strNum,
            string strAno, string strCliFor, string strTerceiro)
        {
            // The amount is built from three additions. First come Valor, DescontoPP and
            // ValorIRS_Integra from each unprocessed LinRec row. Then comes the sum of AValor in
            // atribui where the document is the first side (tipo0), then where it is the second
            // side (tipo1).
            decimal decValor = 0;
            //Vai buscar os dados do pendente
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            cmdSql.CommandText = "select Valor,MDescontoPP=IsNull(DescontoPP,0),MValorIRS_Integra=IsNull(ValorIRS_Integra,0) "
                + "from LinRec With (NoLock) where tipo=@tipo and num=@numero and ano=@ano "
                + "and terceiro=@terceiro and clifor=@clifor and processado='N'";
            // The sized parameters are reused unchanged by all three queries below.
            cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipo;
            cmdSql.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = strNum;
            cmdSql.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = strAno;
            cmdSql.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
            cmdSql.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
            SqlDataReader dr2 = cmdSql.ExecuteReader();
            while (dr2.Read())
            {
                    // Missing DescontoPP and IRS values are turned into 0 by IsNull in the query.
                    // If several rows match, every row is added.
                    decValor = decValor + MainMod.drdecimal(dr2["Valor"]) + MainMod.drdecimal(dr2["MDescontoPP"])
                        + MainMod.drdecimal(dr2["MValorIRS_Integra"]);
            }
            dr2.Close();

            
            //Soma os valores ja atribuidos ao documento a partir do atribui
            cmdSql.CommandText = "select MValor=IsNull(Sum(AValor),0) from atribui With "
                    + "(NoLock) where tipo0=@tipo and num0=@numero and ano0=@ano and "
                    + "clifor=@clifor and terceiro=@terceiro ";
            dr2 = cmdSql.ExecuteReader();
            if (dr2.Read())
            {
                // The code only adds. For example, Valor 100, DescontoPP 2, IRS 0 and atribui sums
                // of -30 and -10 give 62.
                decValor = decValor + MainMod.drdecimal(dr2["MValor"]);
            }
            dr2.Close();
            cmdSql.CommandText = "select MValor=IsNull(Sum(AValor),0) from atribui With (NoLock) where tipo1=@tipo"
                        + " and num1=@numero and ano1=@ano and clifor=@clifor and terceiro=@terceiro ";
            dr2 = cmdSql.ExecuteReader();
            if (dr2.Read())
            {
                decValor = decValor + MainMod.drdecimal(dr2["MValor"]);
            }
            dr2.Close();
            return decValor;
        }
        /// <summary>
        /// Verifica se existem documentos de data posterior à que está a utilizar e posterior ao numero do documento.
        /// Controlo para evitar lapsos. Caso haja thats no valid, o utilizador pode depois desligar a mensagem nas
        /// configurações
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strModulo"></param>
        /// <param name="strTipo"></param>
        /// <param name="strNumero"></param>
        /// <param name="strPData"></param>
        /// <returns></returns>
        public Val_Msg_RET Ver_Compara_Numero_Data_bln(SqlConnection conn, string strModulo,
            string strTipo, string strNumero, string strPData)
        {
            // A failure happens only when the newest document of the same type and year dated
            // after strPData has a lower number than strNumero. The check is skipped unless the
            // user's MensagemCompara_Numero_Data setting equals "1".
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;
            #region Seleciona Tabela Atual
            string strTabela = "";
            string strSQL = "";
            object objvalor = ResultaCampo("UtilConfGeral", "MensagemCompara_Numero_Data",
                "Utilizador", gstrUtilizador, "", conn);
            if (objvalor.ToString().Equals("1"))
            {
                // The module chooses the movement table. CL/FC, CA/CX, FO/FF, BA/BC and ST each
                // map to one table, and an unknown module leaves strTabela empty so the method
                // returns success.
                if (strModulo.Equals("CL") || strModulo.Equals("FC"))
                    strTabela = "MovCliente";
                if (strModulo.Equals("CA") || strModulo.Equals("CX"))
                    strTabela = "MovCaixa";
                if (strModulo.Equals("FO") || strModulo.Equals("FF"))
                    strTabela = "MovFornece";
                if (strModulo.Equals("BA") || strModulo.Equals("BC"))
                    strTabela = "MovBanco";
                if (strModulo.Equals("ST"))
                    strTabela = "MovProduto";
            }
            if (strTabela.Length == 0)
                return valRet;
            #endregion
            #region  SQL para validar Documentos de data superior e numeração inferior
            objvalor = ResultaCampo("TabTipoMov", "Recibo", "Codigo", strTipo, "",
                conn);
            // For movement types with Recibo=1 the comparison uses DataPrint. Otherwise it uses
            // Data.
            if (MainMod.drint(objvalor) == 1)
            {
                // The table name is placed into the text because it cannot be a parameter. It only
                // ever comes from the fixed list above.
                strSQL = string.Format("Select Top 1 Tipo,Numero,Data from {0} with (NoLock) where Tipo=@tipo and DataPrint>@data "
                        + "and Ano=@ano  order by DataPrint desc,Numero Desc ", strTabela);
            }
            else
            {
                strSQL = string.Format("Select Top 1 Tipo,Numero,Data from {0} with (NoLock) where Tipo=@tipo and Data>@data "
                        + "and Ano=@ano  order by Data desc,Numero Desc ", strTabela);
            }
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection = conn;
            cmdSql.CommandText = strSQL;
            cmdSql.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipo;
            cmdSql.Parameters.Add("@data", SqlDbType.VarChar).Value = strPData;
            // The year is the first four characters of strPData, so the date must start with a
            // four-digit year ("yyyy-MM-dd"). A string shorter than four characters throws here.
            cmdSql.Parameters.Add("@ano", SqlDbType.VarChar).Value = strPData.Substring(0, 4);
            SqlDataReader dr2 = cmdSql.ExecuteReader();
            if (dr2.Read())
            {
                // The numbers are compared as text, not as numbers. With equal-length padded
                // values such as "00012" against "00009", the result is positive and the check
                // fails.
                if (strNumero.CompareTo(dr2["Numero"]) > 0)
                {
                    valRet.blnRet = false;
                    valRet.Msg = string.Format("Já Existem Documentos com Data Superior e "
                        + "Numeração Inferior!\r\n\r\nData  [ {0} ]     Tipo  [ {1} ]     Nº  "
                        + "[ {2} ]", MainMod.GData(dr2["Data"]),
                        dr2["Tipo"], dr2["Numero"]);
                }
            }
            dr2.Close();
            dr2.Dispose();
            #endregion
            return valRet;

        }
        /// <summary>
        /// Faz um controlo da data do documento que está a encerrar.
        /// Se a diferença entre a data do documento e a data do SYS for superior a um
        /// determinado numero de dias, e a opção estiver ligada, então não deixa que o utilizador
        /// grave
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strTipo"></param>
        /// <param name="strData"></param>
        /// <returns></returns>
        public Val_Msg_RET Controlo_DiasData (SqlConnection conn, string strTipo, string strData)
        {
            // Returns success for a blank type or date. Otherwise the document date is compared
            // with the server date only when ParamGeral.ControloDiasData is zero or more and the
            // type's ControloHash equals 1.
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;
            int intAux = 0;
            object objAux = null;

            if (strTipo.Trim().Length == 0)
                return valRet;
            if (strData.Trim().Length == 0)
                return valRet;

            intAux = MainMod.drint(ResultaCampo("ParamGeral", "ControloDiasData", "", "",
                "", conn));

            if (intAux >= 0)
            {
                objAux = ResultaCampo("TabTipoMov", "ControloHash", "Codigo", strTipo, "",
                   conn);
                if (MainMod.drint(objAux) == 1)
                {
                    DateTime auxDoc, auxSys;
                    auxDoc = MainMod.drDateTime(strData);
                    auxSys = MainMod.drDateTime(GetServerData(conn, false));
                    // The difference is document date minus server date, so earlier dates always
                    // pass. For example, a limit of 3 with a document 5 days ahead gives 5 > 3 and
                    // fails. A limit of 0 rejects any positive difference.
                    if ((auxDoc - auxSys).TotalDays > intAux)
                    {
                        valRet.blnRet = false;
                        StringBuilder sbMsg = new StringBuilder();
                        sbMsg.AppendFormat("Definiu como data de encerramento do documento o dia {0}. " +
                            "A data atual indicada pelo servidor é {1}.\r\n",
                            MainMod.GData(strData),auxSys.ToString("dd-MM-yyyy"));
                        sbMsg.AppendFormat("Encontra-se ativa uma definição que impede o lançamento " +
                            "de documentos com data superior a {0}.\r\n",
                            auxSys.AddDays(intAux).ToString("dd-MM-yyyy"));
                        sbMsg.AppendFormat("Por favor, encerre o documento até à data permitida.\r\n\r\n");
                        sbMsg.AppendFormat("Para poder encerrar um documento com a data pretendida, nos " +
                            "Parâmetros Gerais, separador Geral, Página 4, reconfigure a opção " +
                            "'Controlo do registo de datas no encerramento de documentos assinados (AT)'.");
                        valRet.Msg = sbMsg.ToString();
                    }
                }
             }

            return valRet;
        }
        /// <summary>
        /// Controlo apenas para documentos nas compras e vendas a exigir que para os modulos de compras e vendas apenas possam conter numeros;
        /// </summary>
        /// <param name="strNumero"></param>
        /// <returns></returns>
        public Val_Msg_RET ValidaNumeroDoc (string strNumero)
        {
            // An empty or blank number passes.
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;

            if (strNumero.Trim().Length == 0)
            {
                return valRet;
            }

            // Only '.', ',' and '-' are rejected. A value such as "12A" passes this check.
            if (valRet.blnRet)
            {
                if (strNumero.Contains(".")) valRet.blnRet = false;
                if (strNumero.Contains(",")) valRet.blnRet = false;
                if (strNumero.Contains("-")) valRet.blnRet = false;
            }
            if (!valRet.blnRet)
            {
                valRet.Msg = string.Format("O número do documento apenas pode conter algarismos.\r\nControlo ao abrigo da Portaria Nº 363/2010");
            }
            return valRet;
        }

        public Val_Msg_RET VerificaDataSys (SqlConnection conn, string strModulo)
        {
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;
            string strTabela = "";

            if (strModulo.Trim().Length == 0)
                return valRet;

            // Only the customer and supplier modules map to a table. For any other non-empty
            // module, strTabela stays empty and the check passes.
            if (strModulo.Equals("CL") || strModulo.Equals("FC"))
                strTabela = "MovCliente";
            if (strModulo.Equals("FO") || strModulo.Equals("FF"))
                strTabela = "MovFornece";
            if (strTabela.Length == 0)
                return valRet;
            // The server time is read before the query. Both values are then cut to "yyyy-MM-dd",
            // so the comparison is by day and the time of day has no effect.
            string strServerData = GetServerData(conn, false);
            StringBuilder sbSelect = new StringBuilder();
            // The table name comes only from the two fixed choices above. The query returns the
            // most recent DataSys in it.
            sbSelect.AppendFormat("Select top 1 isnull(DataSys,'') from {0} With (NoLock) Order by DataSys DESC",
                strTabela);
            SqlCommand cmdSql = new SqlCommand();
            cmdSql.Connection= conn;
            cmdSql.CommandText= sbSelect.ToString();
            object objData = cmdSql.ExecuteScalar();
            // ExecuteScalar returns null for an empty table, and then the check passes.
            if (objData != null)
            {
                string strDataBD = MainMod.drDateTime(objData).ToString("yyyy-MM-dd");
                string strDataSys= MainMod.drDateTime(
                    strServerData).ToString("yyyy-MM-dd");

                // For "yyyy-MM-dd" strings, text order matches date order. A server day earlier
                // than the newest stored day fails.
                if (strDataSys.CompareTo(strDataBD)<0)
                {
                    valRet.blnRet = false;
                    valRet.Msg = 
                        "Está a efectuar um lançamento com Data/Hora inferior à do último movimento efectuado!\r\n\r\nVerifique da Data/Hora do sistema antes de continuar";
                }
            }

            return valRet;
        }
        /// <summary>
        /// Função para verificar se o CAE foi preenchido mas na empresa nao estão definidos CAE's
        /// Nesse caso o preenchimento é invalido pois o CAE nao consta do conjunto na tabela tabCAE 
        /// Contudo nao será exigido caso nao existam CAE's definidos. Evitar forçar preenchimento quando
        /// a tabela TabCAE está completamente vazia
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="strCAE"></param>
        /// <returns></returns>
        public Val_Msg_RET ValidaCAE (SqlConnection conn, string strCAE)
        {
            // Only a blank CAE is checked. It fails when TabCAE has at least one row. A filled-in
            // CAE passes without being looked up, and a blank one passes when the table is empty.
            Val_Msg_RET valRet = new Val_Msg_RET();
            valRet.blnRet = true;
            if (strCAE.Trim().Length==0)
            {
                object objValor = MainMod.GetFieldValue(conn, " Select count(Numregisto) as contagem from TabCAE With (NoLock) ");
                if (objValor != null)
                {
                    if (MainMod.drint(objValor) > 0)
                    {
                        valRet.Msg = "Existem CAE's definidos para esta empresa e não preencheu o mesmo neste documento!";
                        valRet.blnRet = false;
                    }
                }
            }
            return valRet;
        }
    }
}
