namespace AndroidImportService.wcfMVOClient
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class AppComInterfaceClient : System.ServiceModel.ClientBase<AppComInterface>, AppComInterface
    {

        public AppComInterfaceClient()
        {
        }

        public AppComInterfaceClient(string endpointConfigurationName) 
                : base(endpointConfigurationName)
        {
        }

        public AppComInterfaceClient(string endpointConfigurationName, string remoteAddress) 
                : base(endpointConfigurationName, remoteAddress)
        {
        }

        public AppComInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) 
                : base(endpointConfigurationName, remoteAddress)
        {
        }

        public AppComInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public int ProcessRecords(string SQLServer, string DbName, string Uid)
        {
            return base.Channel.ProcessRecords(SQLServer, DbName, Uid);
        }

        public int ComEnabled(string SQLServer, string DbName)
        {
            return base.Channel.ComEnabled(SQLServer, DbName);
        }

        public string TestSinglePack(string toPing)
        {
            return base.Channel.TestSinglePack(toPing);
        }

        public bool ChangePwd(string SQLServer, string DbName, string newPwd)
        {
            return base.Channel.ChangePwd(SQLServer, DbName, newPwd);
        }
        public bool DownloadMasterData(string host,  string SQLServer, string DbName,string EsquemaCodigoProduto, string ProdutoFiltrar)
        {
            return base.Channel.DownloadMasterData(host,SQLServer, DbName, EsquemaCodigoProduto, ProdutoFiltrar);
        }

    }
}
