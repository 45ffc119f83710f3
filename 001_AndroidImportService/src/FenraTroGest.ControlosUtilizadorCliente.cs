/*
 * Runs SQL Server business-rule checks for the Android import service and reports results as
 * booleans, balances and Portuguese messages. Every method works on a connection the caller has
 * already opened, and none of them opens or closes it. Some checks call others. The
 * overdue-documents control calls Guia_NumGuiasPendentes, which calls Guia_QtySaldo once per
 * closed guide. Adiantamentos_Pendentes calls Adiantamentos_SaldoDoc once per open advance. The
 * instance methods also read shared class state: gstrUtilizador, gstrUtilizArmazem and
 * m_gintCasaDec. Messages go back to the caller through a ref list, a Val_Msg_RET or ref strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
namespace AndroidImportService
{
    public partial class FenraTroGest
    {
        /// <summary>
        /// Builds a fingerprint of the pcampos layout rows for document code papel. It is the code
        /// followed by the group sums of text lengths and numeric columns, joined with no
        /// separators. For example, code "FA" with sums 12, 30 and 8 for the first three columns
        /// starts "FA12308". In verify mode the result is true only if the fingerprint equals the
        /// decrypted PDocumentos.Imagem. Otherwise the built string is written to
        /// PDocumentos.Imagem. Editing a field's size or position changes the string unless other
        /// edits leave every sum the same.
        /// </summary>
        public static bool Assinatura_ValidaPDocumentos(SqlConnection conn, string papel, bool apenasverifica)
        {
            bool ret = false;
            SqlCommand cmd = new SqlCommand();
            try
            {
                cmd.Connection = conn;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Select CodigoDoc");
                sb.AppendLine(" ,M_FieldID=sum(len(IsNull(fieldID,'')))");
                sb.AppendLine(" ,M_Command=sum(len(IsNull(Command,'')))");
                sb.AppendLine(" ,M_FName=sum(len(IsNull(FName,'')))");
                sb.AppendLine(" ,M_FSize=SUM(IsNull(FSize,0))");
                sb.AppendLine(" ,M_X=SUM(IsNull(x,0))");
                sb.AppendLine(" ,M_Y=SUM(IsNull(y,0))");
                sb.AppendLine(" ,M_X1=SUM(IsNull(x1,0))");
                sb.AppendLine(" ,M_Y1=SUM(IsNull(y1,0))");
                sb.AppendLine(" ,M_X2=SUM(IsNull(x2,0))");
                sb.AppendLine(" ,M_Y2=SUM(IsNull(y2,0))");
                sb.AppendLine(" ,M_Comprimento=SUM(IsNull(Comprimento,0))");
                sb.AppendLine(" ,M_Enabled=SUM(IsNull(Enabled,0))");
                sb.AppendLine(" ,M_Decimais=SUM(IsNull(Decimais,0))");
                sb.AppendLine(" from pcampos With (NoLock) where codigodoc=@CodigoDoc ");
                sb.AppendLine("  group by codigoDoc ");
                cmd.CommandText = sb.ToString();
                // The parameter is limited to 2 characters. It is never cleared, so the
                // PDocumentos select and the update below reuse it.
                cmd.Parameters.Add("@CodigoDoc", SqlDbType.VarChar, 2).Value = papel;
                StringBuilder sbImagem = new StringBuilder();
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    sbImagem.Append(dr["CodigoDoc"].ToString());
                    sbImagem.Append(MainMod.drint(dr["M_FieldID"]));
                    sbImagem.Append(MainMod.drint(dr["M_Command"]));
                    sbImagem.Append(MainMod.drint(dr["M_FName"]));
                    sbImagem.Append(MainMod.drint(dr["M_FSize"]));
                    sbImagem.Append(MainMod.drint(dr["M_X"]));
                    sbImagem.Append(MainMod.drint(dr["M_Y"]));
                    sbImagem.Append(MainMod.drint(dr["M_X1"]));
                    sbImagem.Append(MainMod.drint(dr["M_Y1"]));
                    sbImagem.Append(MainMod.drint(dr["M_X2"]));
                    sbImagem.Append(MainMod.drint(dr["M_Y2"]));
                    sbImagem.Append(MainMod.drint(dr["M_Comprimento"]));
                    sbImagem.Append(MainMod.drint(dr["M_Enabled"]));
                    sbImagem.Append(MainMod.drint(dr["M_Decimais"]));
                }
                // The reader must be closed before the same command runs again on this connection.
                dr.Close();

                sb = new StringBuilder();
                sb.Append("Select Imagem=IsNull(Imagem,'') from PDocumentos With (NoLock) where Codigo=@CodigoDoc");
                cmd.CommandText = sb.ToString();
                string m_Imagem = "";
                SqlDataReader dr1 = cmd.ExecuteReader();
                if (dr1.Read())
                {
                    // Stays empty when PDocumentos has no row for the code. The stored value is
                    // passed through efun_DecryptNovo with mEnc before the comparison.
                    m_Imagem = efun_DecryptNovo(dr1["Imagem"].ToString(), mEnc);
                }
                dr1.Close();
                if (apenasverifica == true)
                {
                    if (sbImagem.ToString().Equals(m_Imagem))
                    {
                        ret = true;
                    }
                }
                else
                {
                    // The update's affected-row count is not checked, so this mode returns true
                    // even if no PDocumentos row matched.
                    ret = true;
                    cmd.CommandText = "Update PDocumentos Set Imagem=@Imagem Where Codigo=@CodigoDoc";
                    cmd.Parameters.Add("@Imagem", SqlDbType.Text).Value = sbImagem.ToString();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Any failure propagates to the caller. The finally block still disposes the
                // command.
                throw ex;
            }
            finally
            {
                cmd.Dispose();
            }
            return ret;
        }


        /// <summary>
        /// Decides whether the current user gstrUtilizador may use warehouse strArmazem, based on
        /// the user's UtilConfGeral row. The checks run in this order. First comes the
        /// transfer-destination list, when asked for. Then the lock to the user's own warehouse,
        /// when AltArmazem is 0 and the general list is empty. Then an empty list allows
        /// everything. Finally, exact membership in the semicolon list decides.
        /// </summary>
        public bool UtilizadorControloArmazens(SqlConnection conn, string strArmazem, bool blnMostraMensagem, bool blnControloArmazemDestinoTRA, ref List<FaturaCli0_Ini_Msg> msgret)
        {
            bool ret = false;
            int blnVisibilidade = 0;
            string tAcssArmazem = "";
            string tAcssArmazemTRA = "";
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select AltArmazem,ArmazensAcessos,ArmazensAcessosTRA from UtilConfGeral With (NoLock) where Utilizador=@util";
            cmd.Parameters.Add("@util", SqlDbType.VarChar).Value = gstrUtilizador;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                tAcssArmazem = dr["ArmazensAcessos"].ToString();
                tAcssArmazemTRA = dr["ArmazensAcessosTRA"].ToString();
                blnVisibilidade = MainMod.drint(dr["AltArmazem"]);
                // When the destination check is asked for and ArmazensAcessosTRA is not blank,
                // membership in that list alone decides. Its message is added even when
                // blnMostraMensagem is false. For example, "01;03" accepts "03" but rejects "3"
                // and " 03". If the list is blank, the normal checks below decide.
                if (blnControloArmazemDestinoTRA == true)
                {
                    if (tAcssArmazemTRA.Trim().Length > 0)
                    {
                        ret = tAcssArmazemTRA.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Contains(strArmazem);
                        if(ret==false)
                        {
                            msgret.Add(new FaturaCli0_Ini_Msg(string.Format("Não pode utilizar o Armazém {0}", strArmazem)));
                        }
                        dr.Close();
                        dr.Dispose();
                        return ret;
                    }
                }
            }
            // With no UtilConfGeral row, AltArmazem stays 0 and both lists stay empty. The user is
            // then limited to gstrUtilizArmazem.
            dr.Close();
            dr.Dispose();
            // AltArmazem 0 with no access list pins the user to gstrUtilizArmazem. A blank
            // strArmazem skips this lock.
            if (blnVisibilidade == 0)
            {
                if (strArmazem.Trim().Length > 0 && tAcssArmazem.Trim().Length == 0)
                {
                    if (strArmazem.Equals(gstrUtilizArmazem) == false)// o utilizador não pode alterar o  armazem estando definida essa opção 
                    {
                        ret = false;
                        if (blnMostraMensagem == true)
                        {
                            msgret.Add(new FaturaCli0_Ini_Msg(string.Format("Não pode utilizar o Armazém {0}", strArmazem)));
                        }
                        return ret;
                    }
                }
            }
            // An empty access list allows any warehouse, including a blank one.
            if (tAcssArmazem.Trim().Length == 0)
            {
                ret = true;
                return ret;
            }
            ret = false;
            // A list exists but no warehouse was given, so access is refused with no message.
            if (strArmazem.Trim().Length == 0)
            {
                return ret;
            }
            // Split already drops empty entries, and the Trim test also skips whitespace-only
            // ones. The comparison is exact and case-sensitive, so "01;02" accepts "02" only.
            string[] armazensAcesso = tAcssArmazem.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string armazemAcesso in armazensAcesso)
            {
                if (armazemAcesso.Trim().Length > 0)
                {
                    if (strArmazem.Equals(armazemAcesso))
                    {
                        ret = true;
                        break;
                    }
                }
            }
            if (ret == false)
            {
                if (blnMostraMensagem == true && strArmazem.Trim().Length > 0)
                {
                    msgret.Add(new FaturaCli0_Ini_Msg(string.Format("Não pode utilizar o Armazém {0}", strArmazem)));
                }

            }
            return ret;
        }

        /// <summary>
        /// Reports in blnRet whether strUtilizador may use movement type strTipoMov. It is allowed
        /// when a TabTipoMovUtilizador row pairs the two, or when the user has no rows there at
        /// all, which means no restriction. For example, a user listed only for "FA" and "GR" is
        /// refused "NC", while an unlisted user is allowed any type. A non-empty Msg does not by
        /// itself mean refusal: an allowed type can still carry a warning, so callers must test
        /// blnRet.
        /// </summary>
        public Val_Msg_RET TipoMov_Utilizador(SqlConnection conn, string strTipoMov, string strUtilizador, bool blnMostraMensagem)
        {
            Val_Msg_RET ret = new Val_Msg_RET();
            ret.blnRet = false;

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Top 1 NumRegisto from TabTipoMovUtilizador With (NoLock) where Tipo=@tipo and Util=@util";
            cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipoMov;
            cmd.Parameters.Add("@util", SqlDbType.VarChar).Value = strUtilizador;
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                ret.blnRet = true;
            }
            dr.Close();
            // The next query uses only @util, so the old @tipo parameter is removed first.
            cmd.Parameters.Clear();
            cmd.CommandText = "Select isnull(count(*),0) from TabTipoMovUtilizador  with(nolock) Where Util=@util ";
            cmd.Parameters.Add("@util", SqlDbType.VarChar).Value = strUtilizador;
            // count(*) returns an int, which makes this cast valid.
            int numTiposTodosAcessos = (int)cmd.ExecuteScalar();
            if (numTiposTodosAcessos == 0)
            {
                ret.blnRet = true;
            }

            string m_VendedorUtil = "";
            // Looks for a UtilConfGeral row that assigns this type to one of its vendor movement
            // columns. Only the first row read is used, and a blank type skips the lookup.
            if (strTipoMov.Trim().Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Select VendedorUtil from UtilConfGeral With (NoLock) where ");
                sb.Append("   (VendedorVPronto=@tipo");
                sb.Append(" or VendedorVCredito=@tipo");
                sb.Append(" or VendedorDVPronto=@tipo");
                sb.Append(" or VendedorDVCredito=@tipo");
                sb.Append(" or VendedorGTransp=@tipo");
                sb.Append(" or VendedorGRemessa=@tipo");
                sb.Append(" or VendedorQuebras=@tipo");
                sb.Append(" or VendedorRecibos=@tipo");
                sb.Append(" or VendedorVCreditoLoja=@tipo");
                sb.Append(" or VendedorVCreditoLojaR=@tipo");
                sb.Append(" or VendedorDVCreditoLoja=@tipo)");
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@tipo", SqlDbType.VarChar).Value = strTipoMov;
                cmd.CommandText = sb.ToString();
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    m_VendedorUtil = dr["VendedorUtil"].ToString();
                }
                dr.Close();
                dr.Dispose();
            }

            // The refusal message is only set for a non-blank type. A blank type with blnRet false
            // reaches the else branch, and there m_VendedorUtil is still empty, so no message is
            // produced.
            if (ret.blnRet == false && strTipoMov.Trim().Length > 0)
            {
                if (blnMostraMensagem == true)
                {
                    ret.Msg = string.Format("Não pode Movimentar este Tipo de Movimento ({0})", strTipoMov);
                }
            }
            else
            {
                if (blnMostraMensagem == true)
                {
                    if (m_VendedorUtil.Trim().Length > 0)
                    {
                        // The vendor name comes from ResultaCampo, called with table TabVendedor,
                        // field Descricao, key column codigo and the vendor code found above.
                        ret.Msg = string.Format("Não deve Movimentar o Tipo de Movimento {0} porque este está definido nas configurações do Vendedor {1}!",
                            strTipoMov, ResultaCampo("TabVendedor", "Descricao", "codigo", m_VendedorUtil, "", conn));
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Counts the closed guides (fechado='S') of a client ("C") or any other party type for the
        /// third party strTerceiro that still have a positive balance from Guia_QtySaldo. It
        /// returns 0 early for blank arguments or when no guide movement types exist for module FC
        /// or FF.
        /// </summary>
        public int Guia_NumGuiasPendentes(SqlConnection conn, string strCliFor, string strTerceiro)
        {
            int ret = 0;
            StringBuilder sb = new StringBuilder();
            StringBuilder strTipo = new StringBuilder();
            if (strCliFor.Trim().Length == 0)
                return ret;
            if (strTerceiro.Trim().Length == 0)
                return ret;
            SqlCommand cmd1 = new SqlCommand();
            cmd1.Connection = conn;
            DataTable dt = new DataTable();
            SqlDataAdapter adapt1 = new SqlDataAdapter(cmd1);
            if (strCliFor.Equals("C"))
            {
                sb.Append("select Codigo from tabtipomov With (NoLock) where GuiaTransp=1 and modulo='FC'");
            }
            else
            {
                sb.Append("select Codigo from tabtipomov With (NoLock) where GuiaTransp=1 and modulo='FF'");
            }
            cmd1.CommandText = sb.ToString();
            adapt1.Fill(dt);
            foreach (DataRow dr in dt.Rows)
            {
                if (strTipo.Length == 0)
                {
                    // Builds an OR filter from the guide types. Types GR and GT give " and
                    // (tipo='GR'  or tipo='GT'  )", with the closing parenthesis added after the
                    // loop.
                    strTipo.AppendFormat(" and (tipo='{0}' ", dr["Codigo"]);
                }
                else
                {
                    strTipo.AppendFormat(" or tipo='{0}' ", dr["Codigo"]);
                }
            }
            if (strTipo.Length > 0)
            {
                strTipo.Append(" )");
                DataTable ndt = new DataTable();
                cmd1.Parameters.Clear();
                // DISTINCT over tipo, Numero, Ano and data yields one row per guide rather than
                // one per product line.
                cmd1.CommandText = string.Format("select Distinct tipo,Numero,Ano,data from movproduto With (NoLock) where Terceiro=@terceiro and CliFor=@clifor {0}  and fechado='S' ", strTipo);
                cmd1.Parameters.Add("@terceiro", SqlDbType.VarChar, 10).Value = strTerceiro;
                cmd1.Parameters.Add("@clifor", SqlDbType.VarChar, 1).Value = strCliFor;
                adapt1.Fill(ndt);
                foreach (DataRow dr in ndt.Rows)
                {
                    // Blank product and order arguments ask for the whole guide's balance. Each
                    // guide costs four more queries.
                    if (Guia_QtySaldo(conn, dr["tipo"].ToString(), dr["Numero"].ToString(), dr["Data"].ToString(), "", "") > 0)
                    {
                        ret += 1;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Balance of a guide: the quantity issued in HistoricoGuias minus the quantities already
        /// drawn from it in MovProduto, MovClienteGuias and MovForneceGuias. For example, 100
        /// issued minus (30 + 20 + 10) drawn gives 40. The result goes negative if more was drawn
        /// than issued, and callers test for &gt; 0.
        /// </summary>
        public decimal Guia_QtySaldo(SqlConnection Conn, string strTipoGuia, string strNumGuia, string strPDataGuia, string strProdutoGuia, string strNumOrdemGuias)
        {
            decimal ret = 0;
            decimal m_QtyLancada = 0;
            decimal m_QtyUsadaFC = 0;
            decimal m_QtyUsadaFF = 0;
            StringBuilder strSql = new StringBuilder();
            StringBuilder strSql1 = new StringBuilder();
            SqlCommand cmd1 = new SqlCommand();
            cmd1.Connection = Conn;

            strSql.Append("Select MValor=IsNull(sum(QuantNormal),0) from HistoricoGuias with (NoLock) where Tipo=@tipo and Numero=@num and Data=@data ");
            // strSql1 holds the optional product and order filters, appended identically to all
            // four queries. Their parameters stay on cmd1 because Parameters is never cleared.
            if (strProdutoGuia.Trim().Length > 0)
            {
                strSql1.Append(" and Codigo=@codigo");
                cmd1.Parameters.Add("@codigo", SqlDbType.VarChar).Value = strProdutoGuia;
            }
            if (strNumOrdemGuias.Trim().Length > 0)
            {
                strSql1.Append(" and NumOrdemGuias=@numordem");
                cmd1.Parameters.Add("@numordem", SqlDbType.VarChar).Value = strNumOrdemGuias;
            }
            strSql.Append(strSql1);
            cmd1.CommandText = strSql.ToString();
            // Values longer than these sizes (3, 8 and 10 characters) are truncated.
            cmd1.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipoGuia;
            cmd1.Parameters.Add("@num", SqlDbType.VarChar, 8).Value = strNumGuia;
            cmd1.Parameters.Add("@data", SqlDbType.VarChar, 10).Value = strPDataGuia;
            SqlDataReader dr1 = cmd1.ExecuteReader();
            if (dr1.Read())
            {
                m_QtyLancada = MainMod.drdecimal(dr1["MValor"]);
            }
            dr1.Close();

            strSql = new StringBuilder();
            strSql.Append("Select MValor=IsNull(Sum(QuantNormal),0) from MovProduto with (NoLock) where TipoGuia=@tipo and NumGuia=@num and DataGuia=@data ");
            strSql.Append(strSql1);
            cmd1.CommandText = strSql.ToString();
            dr1 = cmd1.ExecuteReader();
            if (dr1.Read())
            {
                m_QtyUsadaFC = MainMod.drdecimal(dr1["MValor"]);
            }
            dr1.Close();

            strSql = new StringBuilder();
            strSql.Append("Select MValor=IsNull( sum(QuantNormal) ,0) from MovClienteGuias with (NoLock) where TipoGuia=@tipo and NumGuia=@num and DataGuia=@data ");
            strSql.Append(strSql1);
            cmd1.CommandText = strSql.ToString();
            dr1 = cmd1.ExecuteReader();
            if (dr1.Read())
            {
                m_QtyUsadaFF = MainMod.drdecimal(dr1["MValor"]);
            }
            dr1.Close();

            strSql = new StringBuilder();
            strSql.Append("Select MValor=IsNull( sum(QuantNormal) ,0) from MovForneceGuias with (NoLock) where TipoGuia=@tipo and NumGuia=@num and DataGuia=@data ");
            strSql.Append(strSql1);
            cmd1.CommandText = strSql.ToString();
            dr1 = cmd1.ExecuteReader();
            if (dr1.Read())
            {
                // This total combines the client and supplier guide tables.
                m_QtyUsadaFF = m_QtyUsadaFF + MainMod.drdecimal(dr1["MValor"]);
            }
            dr1.Close();
            ret = m_QtyLancada - (m_QtyUsadaFC + m_QtyUsadaFF);
            return ret;
        }

        /// <summary>
        /// Returns false and a message when the client has overdue debit documents and a rule on
        /// its Clientes row blocks the requested movement. Rules are checked in a fixed order, and
        /// the first match jumps to sair. Blocking rules also set blnPedePassword. pass then
        /// receives the decrypted password of the unlock user DocVencUtilizador, and the caller
        /// compares against it. Without a matching rule, or without overdue value, the method
        /// returns true.
        /// </summary>
        public bool Controlo_Doc_Vencidos(SqlConnection conn, string strCliente, string strTipoMov, bool blnMostraMensagens, ref string retmsg, ref string pass)
        {
            bool ret = true;
            decimal unpaid = 0;
            string strSql = "";
            string m_DataCTR = "";
            DateTime dtDataCTR;
            dtDataCTR = new DateTime();
            string strMMSG = "";
            string m_UtilCouDocVenc = "";
            string m_Password = "";
            StringBuilder strCli = new StringBuilder();
            string strLoginDesbloqueio = "";
            bool blnPedePassword = false;
            int m_GT = 0;

            // By default the filter covers only the given client. Quotes are doubled because the
            // code is placed in the SQL text rather than passed as a parameter.
            strCli.AppendFormat(" Codigo='{0}'", (strCliente ?? "").Replace("'", "''"));
            string strClientePrincipal = "";

            DataTable dt = new DataTable();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select Top 1 Cliente from SubClientes With (NoLock) where (Cliente=@cli or SubCliente=@cli) ";
            cmd.Parameters.Add("@cli", SqlDbType.VarChar).Value = strCliente ?? "";
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                strClientePrincipal = dt.Rows[0]["Cliente"].ToString();
            }
            cmd.CommandText = "Select SubCliente,CtrlDocVenc from SubClientes With (NoLock) where Cliente=@cli and CtrlDocVenc='CP' ";
            cmd.Parameters["@cli"].Value = strClientePrincipal;
            dt = new DataTable();
            da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                strCli = new StringBuilder();
                // Sub-clients marked CtrlDocVenc='CP' are evaluated together under the main
                // client. The Clientes settings and the guide count below use the main client's
                // code. For main M with S1 and S2, the filter becomes " (Codigo='M' or Codigo='S1'
                // or Codigo='S2')".
                strCliente = strClientePrincipal;
                strCli.AppendFormat(" (Codigo='{0}'", strClientePrincipal.Replace("'", "''"));
                foreach (DataRow dr in dt.Rows)
                {
                    strCli.AppendFormat(" or Codigo='{0}'", dr["SubCliente"].ToString().Replace("'", "''"));
                }
                strCli.Append(")  ");
            }

            DataTable dt1 = new DataTable();
            cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "Select  Descricao, DocVencUtilizador,DocVencRecebeAviso,DocVencDiasControlo,DocVencBloqueiaFacturas,DocVencBloqueiaGuias,DocVencNumMaxGuias,DocVencBloqueiaDevolucoes,DocVencVPronto_NA,DocVencRecebimentos,DocVencBloqueiaObras,DocVencDocs_NA from Clientes with (nolock) where Codigo=@cli";
            cmd.Parameters.Add("@cli", SqlDbType.VarChar).Value = strCliente ?? "";
            da = new SqlDataAdapter(cmd);
            da.Fill(dt1);
            string nomecliDOCV = "";
            if (dt1.Rows.Count > 0)
            {
                nomecliDOCV = dt1.Rows[0]["Descricao"].ToString();
                DataRow dr1 = dt1.Rows[0];
                // With no movement type and no warning wanted for this client, nothing is checked
                // and the result stays true.
                if (strTipoMov.Trim().Length == 0 && MainMod.drint(dr1["DocVencRecebeAviso"]) == 0)
                {
                    goto sair;
                }
                m_UtilCouDocVenc = dr1["DocVencUtilizador"].ToString();
                dtDataCTR = MainMod.drDateTime(Get_DataSysServer(conn));
                // The cutoff is the server date minus DocVencDiasControlo days. With 30, only
                // documents due at least 30 days ago count as overdue.
                m_DataCTR = dtDataCTR.AddDays(MainMod.drint(dr1["DocVencDiasControlo"]) * -1).ToString("yyyy-MM-dd");
                strSql = string.Format(" and DataVenc<='{0}'", m_DataCTR);

                // Sums the open balance of debit (D+) documents due on or before the cutoff,
                // counting positive balances only.
                unpaid = MainMod.drdecimal(MainMod.GetFieldValue(conn, string.Format("Select Sal=sum(SaldoDoc) from MovCliente with (nolock) where {0} and SaldoDoc>0 and Afecta='D+' {1}", strCli, strSql)));
                if (unpaid > 0)
                {
                    // Warning-only case. With a blank type and warnings enabled, the message is
                    // set without asking for a password.
                    if (MainMod.drint(dr1["DocVencRecebeAviso"]) == 1 && strTipoMov.Trim().Length == 0)
                    {
                        if (blnMostraMensagens == true)
                        {
                            strMMSG = string.Format("Cliente com Documentos Vencidos!\n\nValor de {0}", MainMod.FDNum(unpaid, m_gintCasaDec));
                            goto sair;
                        }
                    }
                    // "OBRAS" is tested by name before the TabTipoMov lookup.
                    if (MainMod.drint(dr1["DocVencBloqueiaObras"]) == 1 && strTipoMov.Trim() == "OBRAS")
                    {
                        strMMSG = "Não pode Movimentar Obras para este Cliente";
                        blnPedePassword = true;
                        goto sair;
                    }

                    //Caso Bloqueie Movimentos 
                    DataTable dt2 = new DataTable();
                    // da was built on this same command, so Fill runs the new text. Clearing the
                    // parameters replaces @cli with @tipo.
                    cmd.CommandText = "Select AfectaCli,GuiaTransp from TabTipoMov with (nolock) where Codigo=@tipo";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = strTipoMov;
                    da.Fill(dt2);
                    if (dt2.Rows.Count > 0)
                    {
                        DataRow dr2 = dt2.Rows[0];
                        if (MainMod.drint(dr1["DocVencBloqueiaFacturas"]) == 1)
                        {
                            if (dr2["AfectaCli"].Equals("D+"))
                            {
                                strMMSG = "Não pode efectuar movimentos a Débito para este Cliente";
                                blnPedePassword = true;
                                goto sair;
                            }
                        }
                        if (MainMod.drint(dr1["DocVencBloqueiaGuias"]) == 1)
                        {
                            if (MainMod.drint(dr2["GuiaTransp"]) == 1)
                            {
                                // A positive DocVencNumMaxGuias is a limit. With a limit of 3,
                                // three pending guides block the movement and two do not. A limit
                                // of 0 blocks every guide type.
                                if (MainMod.drint(dr1["DocVencNumMaxGuias"]) > 0)
                                {
                                    m_GT = Guia_NumGuiasPendentes(conn, "C", strCliente);
                                    if (m_GT >= MainMod.drint(dr1["DocVencNumMaxGuias"]))
                                    {
                                        strMMSG = string.Format("Não pode efectuar mais Guias de Remessa para este Cliente ( Limite -> {0} )", dr1["DocVencNumMaxGuias"]);
                                        blnPedePassword = true;
                                        goto sair;
                                    }
                                }
                                else
                                {
                                    strMMSG = "Não pode efectuar movimentos considerados Guia de Remessa para este Cliente";
                                    blnPedePassword = true;
                                    goto sair;
                                }
                            }
                        }
                        if (MainMod.drint(dr1["DocVencBloqueiaDevolucoes"]) == 1)
                        {
                            if (dr2["AfectaCli"].Equals("D-") || dr2["AfectaCli"].Equals("S-"))
                            {
                                strMMSG = "Não pode efectuar Devoluções para este Cliente";
                                blnPedePassword = true;
                                goto sair;
                            }
                        }
                        if (MainMod.drint(dr1["DocVencVPronto_NA"]) == 1)
                        {
                            if (dr2["AfectaCli"].Equals("S+"))
                            {
                                strMMSG = "Não pode efectuar movimentos com afectação Simultâneo (S+) para este Cliente";
                                blnPedePassword = true;
                                goto sair;
                            }
                        }
                        if (MainMod.drint(dr1["DocVencDocs_NA"]) == 1)
                        {
                            if (dr2["AfectaCli"].Equals("NA"))
                            {
                                strMMSG = "Não pode efectuar movimentos sem afectação (NA) para este Cliente";
                                blnPedePassword = true;
                                goto sair;
                            }
                        }
                        // This is the last rule, so it needs no jump to reach sair.
                        if (MainMod.drint(dr1["DocVencRecebimentos"]) == 1 && dr2["AfectaCli"].Equals("C+"))
                        {
                            strMMSG = "Não pode efectuar movimentos a Crédito (C+) para este Cliente";
                            blnPedePassword = true;
                        }
                    }
                }
            }
        // The client name is appended to the message. When messages are off, retmsg is cleared,
        // but ret stays false.
        sair:

            if (strMMSG.Trim().Length > 0)
            {
                ret = false;
                retmsg = string.Format("{0}\r\n({1})", strMMSG, nomecliDOCV);
            }
            if (blnMostraMensagens == false)
            {
                retmsg = "";
            }
            // Runs only when a blocking rule matched and the client names an unlock user. That
            // user's login is appended only when a message is being returned.
            if (blnPedePassword == true)
            {
                if (m_UtilCouDocVenc.Trim().Length > 0)
                {
                    strLoginDesbloqueio = "";
                    cmd.Parameters.Clear();
                    cmd.CommandText = "Select Login, Password from Utilizador with(nolock)  Where Codigo=@Codigo";
                    // User codes longer than 2 characters are truncated.
                    cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 2).Value = m_UtilCouDocVenc;
                    SqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        m_Password = dr["Password"].ToString();
                        strLoginDesbloqueio = dr["Login"].ToString();
                    }
                    dr.Close();
                    dr.Dispose();
                    CSSL c = new CSSL();
                    // The stored password is passed through CSSL.Decrypt with MainMod.assembly,
                    // and the result is returned in pass.
                    pass = c.Decrypt(m_Password, MainMod.assembly);
                    if (retmsg.Trim().Length > 0)
                    {
                        retmsg = string.Format("{0}\r\nUtilizador de Desbloqueio: {1}-{2}.", retmsg, m_UtilCouDocVenc, strLoginDesbloqueio);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// True as soon as any open advance of the client has a positive balance. Open means Estado
        /// is null or 'N', and the document's FC movement type is flagged Adiantamento. Advances
        /// are checked newest first.
        /// </summary>
        public bool Adiantamentos_Pendentes(SqlConnection conn, string strCliente)
        {
            StringBuilder sb = new StringBuilder();
            decimal rec = 0;
            bool blnRet = false;
            sb.Append("Select MovCliente.Data,MovCliente.Tipo,MovCliente.Numero from MovCliente With (NoLock) ");
            sb.Append(" Inner Join TabTipoMov With (NoLock) On TabTipoMov.Codigo=MovCliente.Tipo ");
            sb.Append(" Where MovCliente.Codigo=@cli and TabTipoMov.Modulo='FC' and TabTipoMov.Adiantamento=1 and IsNull(MovCliente.Estado,'N')='N' ");
            sb.Append(" Order by MovCliente.Data DESC");
            DataTable dt = new DataTable();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@cli", SqlDbType.VarChar).Value = strCliente;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            foreach (DataRow dr in dt.Rows)
            {
                rec = Adiantamentos_SaldoDoc(conn, dr["Tipo"].ToString(), dr["Numero"].ToString(), dr["Data"].ToString());
                if (rec > 0)
                {
                    blnRet = true;
                    break;
                }
            }
            return blnRet;
        }

        /// <summary>
        /// Remaining value of an open advance: TotalDoc minus non-receipt allocations in Atribui,
        /// counted with the document on either side, minus the open Adiantamentos totals rounded to
        /// 2 decimals. For example, 500 minus 200 allocated and 100 used gives 200.
        /// </summary>
        public decimal Adiantamentos_SaldoDoc(SqlConnection conn, string strTipo, string strNumero, string strPData)
        {
            decimal ret = 0;
            StringBuilder sb = new StringBuilder();
            decimal m_Recebido = 0;
            sb.Append("Select MovCliente.TotalDoc,MovCliente.Afecta from MovCliente With (NoLock) ");
            sb.Append(" Where MovCliente.Tipo=@tip and MovCliente.Numero=@num and MovCliente.Data=@dat and IsNull(MovCliente.Estado,'N')='N' ");
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = sb.ToString();
            cmd.Parameters.Add("@tip", SqlDbType.VarChar).Value = strTipo;
            cmd.Parameters.Add("@num", SqlDbType.VarChar).Value = strNumero;
            cmd.Parameters.Add("@dat", SqlDbType.VarChar).Value = strPData;
            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            // If several rows match, ret is reset for each one, so the last row's balance is
            // returned.
            foreach (DataRow dr in dt.Rows)
            {
                ret = MainMod.drdecimal(dr["TotalDoc"]);
                m_Recebido = 0;
                // A D+ document must first be covered by receipts, counted from both sides of
                // Atribui. With TotalDoc 500 and 300 received, the result is 0. With 500 received,
                // the deductions below apply.
                if (dr["Afecta"].Equals("D+"))  //caso facture a credito, considera como recebido sómente o valor dos recibos 
                {
                    sb = new StringBuilder();
                    sb.Append("Select MVal=IsNull(Sum(Atribui.AValor),0) from Atribui With (NoLock) ");
                    sb.Append(" Inner Join TabTipoMov with (NoLock) on TabTipoMov.Codigo=Atribui.Tipo1 and TabTipoMov.Recibo=1");
                    sb.Append(" where Atribui.Tipo0=@tip and Atribui.Num0=@num and Atribui.Data0=@dat");
                    cmd.CommandText = sb.ToString();
                    // Every scalar query reuses the @tip, @num and @dat parameters added above.
                    m_Recebido += MainMod.drdecimal(cmd.ExecuteScalar());

                    sb = new StringBuilder();
                    sb.Append("Select MVal=IsNull(Sum(Atribui.AValor),0) from Atribui With (NoLock) ");
                    sb.Append(" Inner Join TabTipoMov with (NoLock) on TabTipoMov.Codigo=Atribui.Tipo0 and TabTipoMov.Recibo=1");
                    sb.Append(" where Atribui.Tipo1=@tip and Atribui.Num1=@num and Atribui.Data1=@dat");
                    cmd.CommandText = sb.ToString();
                    m_Recebido += MainMod.drdecimal(cmd.ExecuteScalar());
                    if (m_Recebido < MainMod.drdecimal(dr["TotalDoc"]))
                    {
                        ret = 0;
                        break;
                    }
                }

                sb = new StringBuilder();
                sb.Append("Select MVal=IsNull(Sum(Atribui.AValor),0) from Atribui With (NoLock) ");
                sb.Append(" Inner Join TabTipoMov with (NoLock) on TabTipoMov.Codigo=Atribui.Tipo1 and TabTipoMov.Recibo<>1");
                sb.Append(" where Atribui.Tipo0=@tip and Atribui.Num0=@num and Atribui.Data0=@dat");
                cmd.CommandText = sb.ToString();
                ret -= MainMod.drdecimal(cmd.ExecuteScalar());

                sb = new StringBuilder();
                sb.Append("Select MVal=IsNull(Sum(Atribui.AValor),0) from Atribui With (NoLock) ");
                sb.Append(" Inner Join TabTipoMov with (NoLock) on TabTipoMov.Codigo=Atribui.Tipo0 and TabTipoMov.Recibo<>1");
                sb.Append(" where Atribui.Tipo1=@tip and Atribui.Num1=@num and Atribui.Data1=@dat");
                cmd.CommandText = sb.ToString();
                ret -= MainMod.drdecimal(cmd.ExecuteScalar());

                sb = new StringBuilder();
                sb.Append("Select MVal=IsNull(Sum( Round(Total,2) ),0) from Adiantamentos With (NoLock) where Tipo=@tip and Numero=@num and Data=@dat and Estado='N' ");
                cmd.CommandText = sb.ToString();
                ret -= MainMod.drdecimal(cmd.ExecuteScalar());
            }
            cmd.Dispose();
            return ret;
        }
    }
}
