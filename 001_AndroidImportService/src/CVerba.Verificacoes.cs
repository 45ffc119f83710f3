using System.Data.SqlClient;
using System.Data.SQLite;

namespace AndroidImportService
{
    /// <summary>
    /// Members the Verba jobs call on CVerba that belong to the business rules FenraTroGest holds
    /// for both sides (the WelraNor jobs call the same members with the same arguments on
    /// FenraTroGest); they are passed through to it.
    /// </summary>
    partial class CVerba
    {
        public void DescontoTabelado(SqlConnection conn, string strCliente, string strProduto, ref decimal curDesc1, ref decimal curDesc2, ref decimal curDesc3)
        {
            m_gest.DescontoTabelado(conn, strCliente, strProduto, ref curDesc1, ref curDesc2, ref curDesc3);
        }

        public static string VerificaTiposMovimentoAntesExportacao(SQLiteConnection connLite, SqlConnection connSQL)
        {
            return new FenraTroGest().VerificaTiposMovimentoAntesExportacao(connLite, connSQL);
        }

        public static bool LockDocsMovCliente(SqlCommand cmd, string tipo, string numero, string ano)
        {
            return new FenraTroGest().LockDocsMovCliente(cmd, tipo, numero, ano);
        }

        public static int CheckCabimentoAtribuicao(SqlCommand cmd, string tipo0, string num0, string ano0, string tipo1, string num1, string ano1, decimal avalor, ref string data1)
        {
            return new FenraTroGest().CheckCabimentoAtribuicao(cmd, tipo0, num0, ano0, tipo1, num1, ano1, avalor, ref data1);
        }
    }
}
