namespace AndroidImportService.wsActualizacoes {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ActualizacoesSoapClient : System.ServiceModel.ClientBase<ActualizacoesSoap>, ActualizacoesSoap {
        
        public ActualizacoesSoapClient() {
        }
        
        public ActualizacoesSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ActualizacoesSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActualizacoesSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActualizacoesSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Data.DataSet VerAplic(System.Data.DataSet dsAplics) {
            return base.Channel.VerAplic(dsAplics);
        }
        
        public System.Data.DataSet ListaAplicacoes(string i, int p) {
            return base.Channel.ListaAplicacoes(i, p);
        }

        public System.Data.DataSet ListaAplicacoes2(string i, int p) {
            return base.Channel.ListaAplicacoes2(i, p);
        }
        
        public System.Data.DataTable GetDVersions(int pp, string adpackage) {
            return base.Channel.GetDVersions(pp, adpackage);
        }
        
        public System.Data.DataTable GetServiceVersions(int pp, string sname) {
            return base.Channel.GetServiceVersions(pp, sname);
        }
        
        public string GetFileDateTime(int pp, string FileName) {
            return base.Channel.GetFileDateTime(pp, FileName);
        }
    }
}
