namespace AndroidImportService.wsActualizacoes {
    // Contract of the update/version web service (ASMX, DataSet/DataTable answers), behind ActualizacoesSoapClient.
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="wsActualizacoes.ActualizacoesSoap")]
    public interface ActualizacoesSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/VerAplic", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet VerAplic(System.Data.DataSet dsAplics);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ListaAplicacoes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ListaAplicacoes2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes2(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDVersions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDVersions(int pp, string adpackage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetServiceVersions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetServiceVersions(int pp, string sname);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetFileDateTime", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetFileDateTime(int pp, string FileName);
    }
}
