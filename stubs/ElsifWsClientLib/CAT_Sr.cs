// Stand-in for the maker's client library of the Portuguese tax authority's web services (ElsifWsClientLib:
// CAT_Sr, cDadosTransp_Ret, CAtReturn_Sr), written from its callers (CVerba.GuiaVendedor.cs, FenraTroGest.AWVendedorGeraGTR.cs, FenraTroGest.WebServicesAT.cs, FenraTroGest.MudaEstadoDoc.cs).
// The authority's services can't be had here, so it opens no connection: it takes the document as the client
// does and answers as the client answers when the service is not reachable (a failure code and message, no
// document id, empty envelopes), so the callers' own handling of an unsent document runs.
using System;

namespace ElsifWsClientLib
{
    /// <summary>Answer to a transport document registration.</summary>
    public class cDadosTransp_Ret
    {
        public int ReturnCode { get; set; } = 0;
        public string ReturnMessage { get; set; } = "";
        public string AtDocCodeID { get; set; } = "";
        public string EnvelopeSent { get; set; } = "";
        public string EnvelopeReceived { get; set; } = "";
    }

    /// <summary>Answer to an invoice communication.</summary>
    public class CAtReturn_Sr
    {
        public int Code { get; set; } = 0;
        public string Description { get; set; } = "";
        public string EnvelopeSent { get; set; } = "";
        public string EnvelopeReceived { get; set; } = "";
    }

    public class CAT_Sr
    {
        /// <summary>Code the client gives when the service does not answer.</summary>
        private const int CodigoSemLigacao = -1;

        private int m_timeoutSegs = 0;
        private int m_linhas = 0;

        public void SetRequestTimeOut(int Timeout)
        {
            m_timeoutSegs = Timeout;
        }

        /// <summary>Counts one line of the transport document sent by the next RegistaDocTransp2023.</summary>
        public void DocTransp_AppendLine(string Descricao, double Quantidade, string Unidade, double Preco, string GuiaRef)
        {
            m_linhas++;
        }

        public cDadosTransp_Ret RegistaDocTransp2023(bool ModoTeste, string CertificadoCliente, string ChavePublicaAT, string SubUtilizador, string Password,
            string ContribuinteEmpresa, string NomeEmpresa, string MoradaEmpresa, string LocalidadeEmpresa, string CodPostalEmpresa, string PaisEmpresa,
            string NumDoc, string DataDoc, string Referencia, string Indicador, string TipoDoc, string Natureza,
            string ContribuinteCliente, string NomeCliente, string MoradaCliente, string LocalidadeCliente, string CodPostalCliente, string PaisCliente,
            string MoradaCarga, string LocalidadeCarga, string CodPostalCarga, string PaisCarga,
            string MoradaDescarga, string LocalidadeDescarga, string CodPostalDescarga, string PaisDescarga,
            string DataInicio, string DataFim, string Extra, string ATCUD)
        {
            cDadosTransp_Ret ret = new cDadosTransp_Ret();
            ret.ReturnCode = CodigoSemLigacao;
            ret.ReturnMessage = SemLigacao("documento de transporte " + NumDoc + " (" + m_linhas + " linhas)");
            ret.AtDocCodeID = "";
            // The lines belong to this document; the next one starts empty.
            m_linhas = 0;
            return ret;
        }

        public CAtReturn_Sr ChangeDoc_2022(bool UsoDiferidoIvaMadeira, string PasswordHeader, string UtilizadorHeader, string CodigoSoftware,
            string Contribuinte, string Utilizador, string Password, string VersaoSaft, string Estabelecimento, string NumDocAT, string ATCUD,
            string DataEmissao, string TipoDoc, int AutoFacturacao, string ContribuinteAdquirente, string PaisAdquirente,
            string Estado, string DataEstado, string Hash, int IvaCaixa)
        {
            CAtReturn_Sr ret = new CAtReturn_Sr();
            ret.Code = CodigoSemLigacao;
            ret.Description = SemLigacao("documento " + NumDocAT);
            return ret;
        }

        private int m_ivas = 0;

        /// <summary>Counts one VAT rate of the invoice sent by the next RegisterDoc_2022.</summary>
        public void DocFatura_AppendIva(double TaxaIva, double Incidencia, double ValorIva)
        {
            m_ivas++;
        }

        public CAtReturn_Sr RegisterDoc_2022(bool UsoDiferidoIvaMadeira, string PasswordHeader, string UtilizadorHeader, string CodigoSoftware,
            string Contribuinte, string Utilizador, string Password, string VersaoSaft, string Estabelecimento, string NumDocAT, string ATCUD,
            string DataEmissao, string TipoDoc, int AutoFacturacao, string ContribuinteAdquirente, string PaisAdquirente,
            string Estado, string DataEstado, string Hash, int IvaCaixa, double TotalSemIva, double TotalIva, double TotalDoc)
        {
            CAtReturn_Sr ret = new CAtReturn_Sr();
            ret.Code = CodigoSemLigacao;
            ret.Description = SemLigacao("documento " + NumDocAT + " (" + m_ivas + " taxas de IVA)");
            // The VAT lines belong to this document; the next one starts empty.
            m_ivas = 0;
            return ret;
        }

        private string SemLigacao(string doc)
        {
            return String.Format("Serviço da AT não acessível: {0} não comunicado (tempo limite {1} s).", doc, m_timeoutSegs);
        }
    }
}
