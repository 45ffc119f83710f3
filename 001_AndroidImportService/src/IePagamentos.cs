using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AndroidImportService
{
    /// <summary>
    /// COM interface of cEPagamentos (the class is [ClassInterface(None)], so COM clients see it through this
    /// interface): the public properties and methods of cEPagamentos.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IePagamentos
    {
        bool Cancela_Pagamento_MBWAY_Webs { get; set; }
        string Chave { get; }
        string SQLServer { get; }
        string SQLDatabase { get; }
        string SQLLogin { get; }
        string SQLPassword { get; }
        string SSLPassword { get; }
        int Provider { get; }
        bool DevolucaoNaEliminacao { get; }
        int TerminalID_SIBS { get; }
        string ClientID_SIBS { get; }
        string Token_SIBS { get; }
        string Endpoint_SIBS { get; }
        string PaymentEntity_SIBS { get; }
        int PaymentTimeoutSecs_SIBS { get; }
        int PaymentTimeoutSecs_IFTP { get; }
        string Endpoint_REF_IFTP { get; }
        string Endpoint_MBW_IFTP { get; }
        string Endpoint_DEV_IFTP { get; }
        string Endpoint_CON_IFTP { get; }
        string MBKey_IFTP { get; }
        string MBWayKey_IFTP { get; }
        string MBackOfficeKey_IFTP { get; }
        string ChaveAntiFishing_IFTP { get; }
        string ProviderList { get; }
        string TransactionTipoList { get; }
        string TransactionStatusList { get; }
        string TransactionStatusList_JALRIDOR { get; }
        string OperacaoList { get; }
        List<Exception> WebS_Exceptions { get; }
        string Last_TransactionID { get; }
        string Last_Error { get; }
        string Lista_TransactionTipo();
        string Lista_TransactionStatus();
        string Lista_TransactionStatus_JALRIDOR();
        string Lista_Provider();
        void ActDB(string SQLServer, string SQLDatabase, string SQLLogin, string SQLPwd);
        bool Configura();
        void Init(string Chave, string SQLServer, string SQLDatabase, string SQLLogin, string SQLPwd, string SSLPwd, bool NOForms);
        string GetSQLServerDatetime();
        DateTime GetSQLServerDatetimeWS();
        int Referencia_MB(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refReferencia, ref string refTransID);
        int Referencia_MB_WebS(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refEntidade, ref string refReferencia, ref string refTransID);
        int Referencia_MB_WebS(string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD, ref string refReferencia, ref string refTransID);
        int Pagamento_MBWAY(double valor, ref string id);
        int Pagamento_MBWAY_WebS(string did, string telemovel, double valor, ref string id);
        int Pagamento_MBWAY_WebS_SIBS(string did, string telemovel, double valor, ref string id);
        int Pagamento_MBWAY_WebS_SIBS1999(string telemovel, double valor, ref string id);
        int Pagamento_MBWAY_WebS_IFTP(string did, string telemovel, double valor, ref string id);
        int Devolucao(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id);
        int Devolucao_WebS(double valor, string tipo_ori, string numero_ori, string ano_ori, ref string id);
        bool VerificaCancelamentoJaEfetuado(string transaction_id);
        void SaveLog_UpdateTransaction_Devolucao_IFTP(string transactionid);
        bool CheckTipoNumeroAno_Transaction(string tipo, string numero, string ano);
        bool CheckTipoNumeroAno_Transaction(string tipo, string numero, string ano, ref string transaction_id);
        void SaveLog_Transactions(string OperacaoTipo, string TransactionTipo, DateTime data, string ID, string Tipo, string Numero, string Ano, double Valor, string Entidade_MB, string Referencia_MB, string LastStatus, string Referencia_MB_Validade, string STransactionTimeStamp, int Devolucao, string TransactionId_Rel, string RefLoc, string DataDoc, string DataValidade, bool isCancelamento = false, string cancelamento_elsifstatus = "");
        void SaveLog_Transactions_Debug(string TransID, string TransTipo, string Buffer);
        string Get_Payment_Status_TID(string transaction_id);
        string Get_Payment_Status_TID(string TENT, string transaction_id);
        string Get_Payment_Status_TID_IFTP(string TENT, string transaction_id);
        int UpdateLastStatus(string transactionID, string status);
        string Get_Payment_Status_LocalWebHook_TID_SIBS(string transaction_id);
        void Historico(ref bool Imprime, ref string DataIni, ref string DataFim, ref string Tipo, ref string Numero, ref string Ano, ref string TipoTransa, ref string Estado, ref bool refincompletas, ref int provider);
        bool Transacao_Paga(string tipo, string numero, string ano, bool forcewebcheck);
    }

    /// <summary>
    /// COM event (source) interface of cEPagamentos; cEPagamentos raises no events.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IePagamentos_Events
    {
    }
}
