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
        /// <summary>
        /// Same lookup as FenraTroGest.ResultaCampo: one column of the first matching row.
        /// </summary>
        public object ResultaCampo(string strTabela, string strCampoResult, string strCampoChave, string strChave, string strSQL_Adicional, SqlConnection connLiga)
        {
            return m_gest.ResultaCampo(strTabela, strCampoResult, strCampoChave, strChave, strSQL_Adicional, connLiga);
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
