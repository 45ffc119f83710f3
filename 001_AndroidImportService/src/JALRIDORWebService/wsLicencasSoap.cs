namespace AndroidImportService.JALRIDORWebService {

// Contract of the online licence web service (ASMX, DataSet answers), behind wsLicencasSoapClient.
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="JALRIDORWebService.wsLicencasSoap")]
public interface wsLicencasSoap {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/update_lic_refresh", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    int update_lic_refresh();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/pode_update_lic", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    string pode_update_lic(string hid, string resp, string appid, string versao, string dataexe);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/update_lic_done", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    bool update_lic_done(string hid, string pid, string resp);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Licencas", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet Licencas(string i, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Licenca", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet Licenca(string i, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Licenca_dis", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet Licenca_dis(string i, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Licencas_c", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet Licencas_c(string c, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AplicacoesImagens", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet AplicacoesImagens(int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AplicacoesLicenca", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet AplicacoesLicenca(string i, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AplicacoesLicenca2", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    System.Data.DataSet AplicacoesLicenca2(string i, int p);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Licenca_ck", ReplyAction="*")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    bool Licenca_ck(string i, string ap_i, int p);
}
}
