using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// More CVerba members that FenraTroGest already holds, passed through to it.
    /// </summary>
    partial class CVerba
    {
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
    }
}
