namespace AndroidImportService.wcfMVOClient
{
    // Contract of the local medicines-verification (MVO) communications WCF service, behind AppComInterfaceClient.
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfMVOClient.AppComInterface")]
    public interface AppComInterface
    {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AppComInterface/ProcessRecords", ReplyAction="http://tempuri.org/AppComInterface/ProcessRecordsResponse")]
        int ProcessRecords(string SQLServer, string DbName, string Uid);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AppComInterface/ComEnabled", ReplyAction="http://tempuri.org/AppComInterface/ComEnabledResponse")]
        int ComEnabled(string SQLServer, string DbName);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AppComInterface/TestSinglePack", ReplyAction="http://tempuri.org/AppComInterface/TestSinglePackResponse")]
        string TestSinglePack(string toPing);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AppComInterface/ChangePwd", ReplyAction="http://tempuri.org/AppComInterface/ChangePwdResponse")]
        bool ChangePwd(string SQLServer, string DbName, string newPwd);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AppComInterface/DownloadMasterData", ReplyAction="http://tempuri.org/AppComInterface/DownloadMasterDataResponse")]
        bool DownloadMasterData(string host, string SQLServer, string DbName, string EsquemaCodigoProduto, string ProdutoFiltrar);
    }
}
