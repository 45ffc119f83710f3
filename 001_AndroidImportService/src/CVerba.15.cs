using System.Data;
using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// CVerba members that FenraTroGest already holds: passed through to it, with the Verba side's
    /// own settings where FenraTroGest would use its own.
    /// </summary>
    partial class CVerba
    {
        // FenraTroGest's members that need no settings of their own are used through this instance.
        FenraTroGest m_gest = new FenraTroGest();

        /// <summary>
        /// Same lookup as FenraTroGest.ResultaCampo: one column of the first matching row.
        /// </summary>
        public object ResultaCampo(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga)
        {
            return m_gest.ResultaCampo(strTabela, strCampoResult, strCampoChave, strChave, strSQL_Adicional, connLiga);
        }

        /// <summary>
        /// Date and time of the client's open document of this type and user (FenraTroGest.GetDataHoraDocAberto).
        /// </summary>
        public void GetDataHoraDocAberto(SqlConnection Conn, string cliente, string tipo, string utilizador, ref string datadoc, ref string horadoc)
        {
            m_gest.GetDataHoraDocAberto(Conn, cliente, tipo, utilizador, ref datadoc, ref horadoc);
        }

        /// <summary>
        /// Writes the general log (FenraTroGest.LancLogGeral); with no confirmation user the line
        /// carries this instance's user.
        /// </summary>
        public void LancLogGeral(SqlConnection connRead, SqlCommand cmdBase, string strModulo, string strAccao, string strTipo, string strNum, string strAno, string strProduto, string strTerceiro, string strObserva, string strCaption_Form, decimal curValor, string strUtilizadorConfirmacao)
        {
            if (strUtilizadorConfirmacao.Trim().Length == 0)
            {
                strUtilizadorConfirmacao = m_gstrUtilizador;
            }
            m_gest.LancLogGeral(connRead, cmdBase, strModulo, strAccao, strTipo, strNum, strAno, strProduto, strTerceiro, strObserva, strCaption_Form, curValor, strUtilizadorConfirmacao);
        }

        public void UtilizadorDescontosMax(SqlConnection conn, string strUtilizador, string strCliente, string strProduto, ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3)
        {
            m_gest.UtilizadorDescontosMax(conn, strUtilizador, strCliente, strProduto, ref curDesc1, ref curDesc2, ref curDesc3);
        }

        /// <summary>
        /// The client's equivalent VAT table, or "" (FenraTroGest.ClientesTabIva; the Verba side
        /// has no warehouse mapping).
        /// </summary>
        public string ClientesTabIva(SqlConnection connRead, string strCliente, string strTabIva)
        {
            return m_gest.ClientesTabIva(connRead, strCliente, strTabIva, "");
        }

        /// <summary>
        /// FenraTroGest.CtrlExistenciaProduto_semsql for the Verba side, which has neither the
        /// warehouse "ignore stock control" flag nor lots.
        /// </summary>
        public bool CtrlExistenciaProduto_semsql(string strProduto
            , object pg_proddiversos
            , object pg_proddiversos2
            , object pg_ControlaQuant
            , object pg_controlaQuant_Diversos
            , object pg_controlaQuant_Servicos
            , object pg_controlaQuant_Portes
            , object p_ctrlexistencia
            , object p_servico
            , object p_portes)
        {
            return m_gest.CtrlExistenciaProduto_semsql(strProduto, 0, pg_proddiversos, pg_proddiversos2, pg_ControlaQuant, pg_controlaQuant_Diversos,
                pg_controlaQuant_Servicos, pg_controlaQuant_Portes, p_ctrlexistencia, p_servico, p_portes, 0);
        }

        public static string sqlSituacoesPesquisa(SqlConnection conn, string utilizador, string tableprefix_field)
        {
            return FenraTroGest.sqlSituacoesPesquisa(conn, utilizador, tableprefix_field);
        }

        /// <summary>
        /// Chooses a location for a product as FenraTroGest.VerLocalizacao does, without
        /// warehouse or lot: the fixed location for "E+"/"TR" movement types, else the location of
        /// the latest movement, or (blnApenasComExistencia) the one with the most positive stock
        /// and then the latest movement. Returns "0" when nothing is found.
        /// </summary>
        public string VerLocalizacao(string strProduto, string strTipo, bool blnApenasComExistencia, bool blnApenasComExistencia_E_MaisRecenteSemExistencia, SqlConnection ConnLiga)
        {
            string strRetorno = "";
            SqlCommand Comm;
            SqlDataReader DRs;

            if (strTipo.Trim().Length > 0)
            {
                string strAfectaStk = ResultaCampo("TabTipoMov", "AfectaStk", "Codigo", strTipo, "", ConnLiga).ToString();
                if ((strAfectaStk.Equals("E+")) | (strAfectaStk.Equals("TR")))
                {
                    Comm = new SqlCommand("Select Localizacao from ProdutosLocalizacoes With (NoLock) Where Produto=@Produto", ConnLiga);
                    Comm.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto ?? "";
                    DRs = Comm.ExecuteReader();
                    if (DRs.Read())
                    {
                        strRetorno = DRs["Localizacao"].ToString();
                    }
                    DRs.Close();
                    if (strRetorno.Trim().Length > 0)
                    {
                        return strRetorno;
                    }
                }
            }

            if (blnApenasComExistencia)
            {
                decimal curMaxStock = 0;
                DataTable dt = new DataTable();
                Comm = new SqlCommand("select distinct Localizacao from movproduto With (NoLock) where codigo=@Produto order by localizacao DESC", ConnLiga);
                Comm.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto ?? "";
                SqlDataAdapter da = new SqlDataAdapter(Comm);
                da.Fill(dt);
                foreach (DataRow rw in dt.Rows)
                {
                    decimal curStock = SaldoProduto_STR_PRC(strProduto, rw["Localizacao"].ToString(), "", "", "");
                    if (curStock > 0 && curStock > curMaxStock)
                    {
                        strRetorno = rw["Localizacao"].ToString();
                        curMaxStock = curStock;
                    }
                }
            }

            if (strRetorno.Trim().Length == 0)
            {
                Comm = new SqlCommand("select TOP 1 Localizacao from movproduto With (NoLock) where codigo=@Produto order by Data DESC,NumRegisto DESC", ConnLiga);
                Comm.Parameters.Add("@Produto", SqlDbType.VarChar).Value = strProduto ?? "";
                DRs = Comm.ExecuteReader();
                if (DRs.Read())
                {
                    strRetorno = DRs["Localizacao"].ToString();
                }
                DRs.Close();
            }

            if (strRetorno.Trim().Length == 0)
            {
                strRetorno = "0";
            }
            return strRetorno;
        }
    }
}
