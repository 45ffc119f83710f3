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

        // The Verba side's own RSA key parts (read by CVerba.8.cs and AndroidImport.VRB_getPars) are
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
            DateTime Data;
            try
            {
                Data = MainMod.drDateTime(strData);
            }
            catch (Exception)
            {
                ret = "Data Inválida!";
                return ret;
            }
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
        /// (CVerba.2.cs) sends besides.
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
