using System.Data.SqlClient;

namespace AndroidImportService
{
    /// <summary>
    /// Static helpers that FenraTroGest's pieces and callers name on FenraTroGest but that the
    /// project holds in CVerba (CVerba.ProdutosGuias.cs, CVerba.MovCliente.cs); they are passed through, not written
    /// again.
    /// </summary>
    public partial class FenraTroGest
    {
        /// <summary>See CVerba.GetListaCamposZerar_Eliminacao (CVerba.ProdutosGuias.cs).</summary>
        public static string GetListaCamposZerar_Eliminacao(SqlConnection Conn, string strTabela, string listaCamposExc)
        {
            return CVerba.GetListaCamposZerar_Eliminacao(Conn, strTabela, listaCamposExc);
        }

        /// <summary>See CVerba.GetNumDocAT (CVerba.MovCliente.cs).</summary>
        public static string GetNumDocAT(string TipoMovClassifica, string Tipo, string Numero, string Data, string QRCOde_AnoIniValidaSeries)
        {
            return CVerba.GetNumDocAT(TipoMovClassifica, Tipo, Numero, Data, QRCOde_AnoIniValidaSeries);
        }

        /// <summary>See CVerba.GetATCUD (CVerba.MovCliente.cs).</summary>
        public static string GetATCUD(SqlConnection conn, SqlTransaction trans, string Tipo, string Numero, string Data)
        {
            return CVerba.GetATCUD(conn, trans, Tipo, Numero, Data);
        }
    }
}
