using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace AndroidImportService
{
    /// <summary>
    /// Settings, nested types and helpers of CVerba that its other pieces use and no piece holds.
    /// </summary>
    partial class CVerba
    {
        // Loaded by Init (CVerba.cs) from ParamGeral / ParamGeralDiv and Actualiza.
        string m_sqlServer = "";
        string m_sqlDatabase = "";
        string m_sqlUid = "";
        string m_sqlPassword = "";
        string m_connstrDB = "";
        string m_AssemblyKeyP = "";
        string m_gstrUtilizador = "";
        int m_gintUsaCodBarrasDinamico = 0;
        int m_gintCasaDec = 0;
        int m_gintCasaDecQuant = 0;
        int m_gintCasaDecPreco = 0;
        int m_gintControlaQuant = 0;
        int m_gintControlaQuant_Div = 0;
        int m_gintControlaQuant_Srv = 0;
        int m_gintControlaQuant_Por = 0;
        int m_gintActualizaUPC = 0;
        string m_gstrAno = "";
        string m_gstrMes = "";
        string m_gstrCambio = "";
        string m_gstrAnoCalculo = "";
        string m_gstrControlaAno = "";
        string m_gstrControlaMes = "";
        string m_contribuinteEmpresa = "";
        string m_gstrProDiv = "";
        string m_gstrProDiv2 = "";
        string m_gstrProDiv3 = "";
        string m_gstrProDiv4 = "";
        string m_gstrProDiv5 = "";
        string m_gstrProDiv6 = "";
        string m_gstrProDiv7 = "";
        string m_gstrProDiv8 = "";
        string m_gstrDescRef0 = "";
        string m_gstrDescRef1 = "";
        string m_versaoAPP = "";

        // The Verba side's own RSA key parts (read by CVerba.Assinatura.cs and AndroidImport.VRB_getPars) are
        // not in the source; they stay without a value, so their users fail on them.
        public static string modulus;
        public static string exponent;
        public static string p;
        public static string q;
        public static string dp;
        public static string dq;
        public static string inverseQ;
        public static string d;

        // FenraTroGest's members that need no settings of their own are used through this instance.
        FenraTroGest m_gest = new FenraTroGest();

        /// <summary>
        /// Cascaded discount amount of the three percentages, with the base rounded to this
        /// instance's m_gintCasaDec and the sum to lngArrCasaDec (as FenraTroGest.Desconto_Calcular_cur).
        /// </summary>
        public decimal Desconto_Calcular_cur(decimal curValorIncid, decimal curDescontoPer1, decimal curDescontoPer2, decimal curDescontoPer3, int lngArrCasaDec)
        {
            curValorIncid = MainMod.ArredondaVal(curValorIncid, m_gintCasaDec, 1);
            decimal curValorDesc1 = curValorIncid * (curDescontoPer1 / 100);
            decimal curValorDesc2 = (curValorIncid - curValorDesc1) * (curDescontoPer2 / 100);
            decimal curValorDesc3 = (curValorIncid - (curValorDesc1 + curValorDesc2)) * (curDescontoPer3 / 100);
            return MainMod.ArredondaVal((curValorDesc1 + curValorDesc2 + curValorDesc3), lngArrCasaDec, 1);
        }

        /// <summary>
        /// Checks a document date against the year and month settings Init loads (AnoCalculo,
        /// ControlaAno/Ano, ControlaMes/Mes). Returns "" when the date may be used, else the reason.
        /// The Verba side has no warehouses, so only the general rules of FenraTroGest.VerDatas apply.
        /// </summary>
        public string VerDatas(string strData, SqlConnection conn)
        {
            string ret = "";
            if (strData.Trim().Length == 0)
            {
                ret = "Data Vazia!";
                return ret;
            }
            DateTime Data = MainMod.drDateTime(strData);
            string ano = Data.Year.ToString();
            string mes = MainMod.Zerar(Data.Month.ToString(), 2, "0");
            if (MainMod.drint(ano) < MainMod.drint(m_gstrAnoCalculo)) { ret = "Ano diferente do Ano da Criação da Empresa\nAno de Abertura = " + m_gstrAnoCalculo; return ret; }
            if (m_gstrControlaAno.Equals("1"))
            {
                if (!ano.Equals(m_gstrAno)) { ret = "Ano diferente do Ano em Aberto (Controlo Geral)\nAno em Aberto = " + m_gstrAno; }
            }
            if (m_gstrControlaMes.Equals("1"))
            {
                if (!mes.Equals(m_gstrMes)) { ret = "Mês diferente do Mês em Aberto (Controlo Geral)\nMês em Aberto = " + MainMod.Meses(m_gstrMes, true); return ret; }
            }
            return ret;
        }

        /// <summary>
        /// Stock of a product from the Verba stock view v_ProdutosRefExistencia (per location and
        /// references). A blank location or reference is not filtered on, so it sums over all of
        /// them. Opens and closes its own connection from m_connstrDB.
        /// </summary>
        public decimal SaldoProduto_STR_PRC(string strProduto, string strLocalizacao, string strRef0, string strRef1, string strRefDtValidade)
        {
            StringBuilder sbSQL = new StringBuilder();
            sbSQL.Append("Select IsNull(Sum(QuantExiste),0) from v_ProdutosRefExistencia With (NoLock) Where Codigo=@Codigo");

            SqlCommand cmd = new SqlCommand();
            cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 15).Value = strProduto ?? "";
            if ((strLocalizacao ?? "").Trim().Length > 0)
            {
                sbSQL.Append(" and Localizacao=@Localizacao");
                cmd.Parameters.Add("@Localizacao", SqlDbType.VarChar, 5).Value = strLocalizacao;
            }
            if ((strRef0 ?? "").Trim().Length > 0)
            {
                sbSQL.Append(" and Ref0=@Ref0");
                cmd.Parameters.Add("@Ref0", SqlDbType.VarChar, 30).Value = strRef0;
            }
            if ((strRef1 ?? "").Trim().Length > 0)
            {
                sbSQL.Append(" and Ref1=@Ref1");
                cmd.Parameters.Add("@Ref1", SqlDbType.VarChar, 30).Value = strRef1;
            }
            if ((strRefDtValidade ?? "").Trim().Length > 0)
            {
                sbSQL.Append(" and RefDtValidade=@RefDtValidade");
                cmd.Parameters.Add("@RefDtValidade", SqlDbType.VarChar, 10).Value = strRefDtValidade;
            }

            decimal Decim_Qtd = 0;
            SqlConnection cnn1 = new SqlConnection(m_connstrDB);
            cnn1.Open();
            cmd.Connection = cnn1;
            cmd.CommandText = sbSQL.ToString();
            Decim_Qtd = MainMod.drdecimal(cmd.ExecuteScalar());
            cmd.Dispose();
            cnn1.Close();
            cnn1.Dispose();
            return Decim_Qtd;
        }

        /// <summary>
        /// FenraTroGest.TAjudaMovPro with the fields the Verba lines carry besides (references,
        /// barcode, order links, alternative unit, SAF-T serial) and the error it returns.
        /// </summary>
        public class TAjudaMovPro : FenraTroGest.TAjudaMovPro
        {
            public int Ret_ErrorNumber = 0;
            public string Ret_ErrorDesc = "";
            public string strRestDataPedido = "";
            public string strRestHoraPedido = "";
            public string strRestNumeroPedido = "";
            public string Ref0 = "";
            public string Ref1 = "";
            public string RefDtValidade = "";
            public string CodigoBarras = "";
            public int NumPontosTroca = 0;
            public string IDLinhaEnc = "";
            public string IDEnc = "";
            public string OutUniCod = "";
            public decimal OutUniQuant = 0;
            public string IdentificaProPrinc = "";
            public int LancadoObs = 0;
            public string DataDisposicao = "";
            public string FitoFarmaceutico_Aplicador = "";
            public string TrfLocOrigem = "";
            public string SAFT_SerialNumber = "";
        }

        /// <summary>
        /// FenraTroGest.TMovPro with the MovProduto columns of the Verba side that MeteNoMovPro
        /// (CVerba.MovProduto.cs) sends besides.
        /// </summary>
        public class TMovPro : FenraTroGest.TMovPro
        {
            public string strRestDataPedido = "";
            public string strRestHoraPedido = "";
            public string strRestNumeroPedido = "";
            public string Ref0 = "";
            public string Ref1 = "";
            public string RefDtValidade = "";
            public string CodigoBarras = "";
            public int NumPontosTroca = 0;
            public string IDLinhaEnc = "";
            public string IDEnc = "";
            public string IdentificaProPrinc = "";
            public int LancadoObs = 0;
            public string DataDisposicao = "";
            public string FitoFarmaceutico_Aplicador = "";
            public string TrfLocOrigem = "";
            public string SAFT_SerialNumber = "";
            public string SAFT_ArcNo = "";
            public string SAFT_Reason = "";
        }
    }
}
