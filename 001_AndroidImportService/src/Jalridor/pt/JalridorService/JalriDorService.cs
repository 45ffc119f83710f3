namespace AndroidImportService.Jalridor.pt.JalridorService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    using System.Data;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9032.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="JalridorServiceSoap", Namespace="https://www.jalridor.pt/")]
    public class JalridorService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback CheckATCertOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckSiteOperationCompleted;
        
        private System.Threading.SendOrPostCallback Msg_LidaOperationCompleted;
        
        private System.Threading.SendOrPostCallback Msg_ExisteOperationCompleted;
        
        private System.Threading.SendOrPostCallback HistoricoAcessoOperationCompleted;
        
        private System.Threading.SendOrPostCallback LicencaOperationCompleted;
        
        private System.Threading.SendOrPostCallback PedeConversaoOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckMacacoOperationCompleted;
        
        private System.Threading.SendOrPostCallback EditaPedidoOperationCompleted;
        
        private System.Threading.SendOrPostCallback DuplicaPedidoOperationCompleted;
        
        private System.Threading.SendOrPostCallback EliminaPedidoOperationCompleted;
        
        private System.Threading.SendOrPostCallback FechaPedidoOperationCompleted;
        
        private System.Threading.SendOrPostCallback InicioAssistenciaOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetAssistenciasOperationCompleted;
        
        private System.Threading.SendOrPostCallback CheckRPOperationCompleted;
        
        private System.Threading.SendOrPostCallback InsertRPOperationCompleted;
        
        private System.Threading.SendOrPostCallback AppDownloads_GetAvailableFilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AppDownloads_DownloadFileCompleteOperationCompleted;
        
        private System.Threading.SendOrPostCallback AppDownloads_GetFileSizeInBytesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AppDownloads_GetFileDateOperationCompleted;
        
        private System.Threading.SendOrPostCallback AppDownloads_GetFileChunkOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public JalridorService() {
            this.Url = global::AndroidImportService.Properties.Settings.Default.AndroidImport_Jalridor_pt_JalridorService_JalridorService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event CheckATCertCompletedEventHandler CheckATCertCompleted;
        
        public event CheckSiteCompletedEventHandler CheckSiteCompleted;
        
        public event Msg_LidaCompletedEventHandler Msg_LidaCompleted;
        
        public event Msg_ExisteCompletedEventHandler Msg_ExisteCompleted;
        
        public event HistoricoAcessoCompletedEventHandler HistoricoAcessoCompleted;
        
        public event LicencaCompletedEventHandler LicencaCompleted;
        
        public event PedeConversaoCompletedEventHandler PedeConversaoCompleted;
        
        public event CheckMacacoCompletedEventHandler CheckMacacoCompleted;
        
        public event EditaPedidoCompletedEventHandler EditaPedidoCompleted;
        
        public event DuplicaPedidoCompletedEventHandler DuplicaPedidoCompleted;
        
        public event EliminaPedidoCompletedEventHandler EliminaPedidoCompleted;
        
        public event FechaPedidoCompletedEventHandler FechaPedidoCompleted;
        
        public event InicioAssistenciaCompletedEventHandler InicioAssistenciaCompleted;
        
        public event GetAssistenciasCompletedEventHandler GetAssistenciasCompleted;
        
        public event CheckRPCompletedEventHandler CheckRPCompleted;
        
        public event InsertRPCompletedEventHandler InsertRPCompleted;
        
        public event AppDownloads_GetAvailableFilesCompletedEventHandler AppDownloads_GetAvailableFilesCompleted;
        
        public event AppDownloads_DownloadFileCompleteCompletedEventHandler AppDownloads_DownloadFileCompleteCompleted;
        
        public event AppDownloads_GetFileSizeInBytesCompletedEventHandler AppDownloads_GetFileSizeInBytesCompleted;
        
        public event AppDownloads_GetFileDateCompletedEventHandler AppDownloads_GetFileDateCompleted;
        
        public event AppDownloads_GetFileChunkCompletedEventHandler AppDownloads_GetFileChunkCompleted;

        #region Web Service Calls

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/CheckATCert", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckATCert(int pa, string sn, string pattern, string certpw, string lcid) {
            object[] results = this.Invoke("CheckATCert", new object[] {
                        pa,
                        sn,
                        pattern,
                        certpw,
                        lcid});
            return ((string)(results[0]));
        }
        
        public void CheckATCertAsync(int pa, string sn, string pattern, string certpw, string lcid) {
            this.CheckATCertAsync(pa, sn, pattern, certpw, lcid, null);
        }
        
        public void CheckATCertAsync(int pa, string sn, string pattern, string certpw, string lcid, object userState) {
            if ((this.CheckATCertOperationCompleted == null)) {
                this.CheckATCertOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckATCertOperationCompleted);
            }
            this.InvokeAsync("CheckATCert", new object[] {
                        pa,
                        sn,
                        pattern,
                        certpw,
                        lcid}, this.CheckATCertOperationCompleted, userState);
        }
        
        private void OnCheckATCertOperationCompleted(object arg) {
            if ((this.CheckATCertCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckATCertCompleted(this, new CheckATCertCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/CheckSite", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckSite() {
            object[] results = this.Invoke("CheckSite", new object[0]);
            return ((string)(results[0]));
        }
        
        public void CheckSiteAsync() {
            this.CheckSiteAsync(null);
        }
        
        public void CheckSiteAsync(object userState) {
            if ((this.CheckSiteOperationCompleted == null)) {
                this.CheckSiteOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckSiteOperationCompleted);
            }
            this.InvokeAsync("CheckSite", new object[0], this.CheckSiteOperationCompleted, userState);
        }
        
        private void OnCheckSiteOperationCompleted(object arg) {
            if ((this.CheckSiteCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckSiteCompleted(this, new CheckSiteCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/Msg_Lida", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Msg_Lida(int p, string key, string msgid, string licid) {
            object[] results = this.Invoke("Msg_Lida", new object[] {
                        p,
                        key,
                        msgid,
                        licid});
            return ((string)(results[0]));
        }
        
        public void Msg_LidaAsync(int p, string key, string msgid, string licid) {
            this.Msg_LidaAsync(p, key, msgid, licid, null);
        }
        
        public void Msg_LidaAsync(int p, string key, string msgid, string licid, object userState) {
            if ((this.Msg_LidaOperationCompleted == null)) {
                this.Msg_LidaOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMsg_LidaOperationCompleted);
            }
            this.InvokeAsync("Msg_Lida", new object[] {
                        p,
                        key,
                        msgid,
                        licid}, this.Msg_LidaOperationCompleted, userState);
        }
        
        private void OnMsg_LidaOperationCompleted(object arg) {
            if ((this.Msg_LidaCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.Msg_LidaCompleted(this, new Msg_LidaCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/Msg_Existe", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Msg_Existe(int p, string appid, string licid, string key, string[] msgvistas) {
            object[] results = this.Invoke("Msg_Existe", new object[] {
                        p,
                        appid,
                        licid,
                        key,
                        msgvistas});
            return ((string)(results[0]));
        }
        
        public void Msg_ExisteAsync(int p, string appid, string licid, string key, string[] msgvistas) {
            this.Msg_ExisteAsync(p, appid, licid, key, msgvistas, null);
        }
        
        public void Msg_ExisteAsync(int p, string appid, string licid, string key, string[] msgvistas, object userState) {
            if ((this.Msg_ExisteOperationCompleted == null)) {
                this.Msg_ExisteOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMsg_ExisteOperationCompleted);
            }
            this.InvokeAsync("Msg_Existe", new object[] {
                        p,
                        appid,
                        licid,
                        key,
                        msgvistas}, this.Msg_ExisteOperationCompleted, userState);
        }
        
        private void OnMsg_ExisteOperationCompleted(object arg) {
            if ((this.Msg_ExisteCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.Msg_ExisteCompleted(this, new Msg_ExisteCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/HistoricoAcesso", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void HistoricoAcesso(int p, string ID, string LicID, string Data, string Hora, string AppID, string AppVersao, string Equipamento, string EquipamentoVersao, string EquipamentoUtilizador, string EmpresaCodigo, string EmpresaContribuinte, string EmpresaUtilizador, string Outros) {
            this.Invoke("HistoricoAcesso", new object[] {
                        p,
                        ID,
                        LicID,
                        Data,
                        Hora,
                        AppID,
                        AppVersao,
                        Equipamento,
                        EquipamentoVersao,
                        EquipamentoUtilizador,
                        EmpresaCodigo,
                        EmpresaContribuinte,
                        EmpresaUtilizador,
                        Outros});
        }
        
        public void HistoricoAcessoAsync(int p, string ID, string LicID, string Data, string Hora, string AppID, string AppVersao, string Equipamento, string EquipamentoVersao, string EquipamentoUtilizador, string EmpresaCodigo, string EmpresaContribuinte, string EmpresaUtilizador, string Outros) {
            this.HistoricoAcessoAsync(p, ID, LicID, Data, Hora, AppID, AppVersao, Equipamento, EquipamentoVersao, EquipamentoUtilizador, EmpresaCodigo, EmpresaContribuinte, EmpresaUtilizador, Outros, null);
        }
        
        public void HistoricoAcessoAsync(int p, string ID, string LicID, string Data, string Hora, string AppID, string AppVersao, string Equipamento, string EquipamentoVersao, string EquipamentoUtilizador, string EmpresaCodigo, string EmpresaContribuinte, string EmpresaUtilizador, string Outros, object userState) {
            if ((this.HistoricoAcessoOperationCompleted == null)) {
                this.HistoricoAcessoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnHistoricoAcessoOperationCompleted);
            }
            this.InvokeAsync("HistoricoAcesso", new object[] {
                        p,
                        ID,
                        LicID,
                        Data,
                        Hora,
                        AppID,
                        AppVersao,
                        Equipamento,
                        EquipamentoVersao,
                        EquipamentoUtilizador,
                        EmpresaCodigo,
                        EmpresaContribuinte,
                        EmpresaUtilizador,
                        Outros}, this.HistoricoAcessoOperationCompleted, userState);
        }
        
        private void OnHistoricoAcessoOperationCompleted(object arg) {
            if ((this.HistoricoAcessoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.HistoricoAcessoCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/Licenca", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string Licenca(int p, string licid) {
            object[] results = this.Invoke("Licenca", new object[] {
                        p,
                        licid});
            return ((string)(results[0]));
        }
        
        public void LicencaAsync(int p, string licid) {
            this.LicencaAsync(p, licid, null);
        }
        
        public void LicencaAsync(int p, string licid, object userState) {
            if ((this.LicencaOperationCompleted == null)) {
                this.LicencaOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLicencaOperationCompleted);
            }
            this.InvokeAsync("Licenca", new object[] {
                        p,
                        licid}, this.LicencaOperationCompleted, userState);
        }
        
        private void OnLicencaOperationCompleted(object arg) {
            if ((this.LicencaCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.LicencaCompleted(this, new LicencaCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/PedeConversao", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string PedeConversao(int p, string licid, string p1, string p2, string p3, string p4, string p5, string p6, string p7, string p8, string p9, string p10, string p11) {
            object[] results = this.Invoke("PedeConversao", new object[] {
                        p,
                        licid,
                        p1,
                        p2,
                        p3,
                        p4,
                        p5,
                        p6,
                        p7,
                        p8,
                        p9,
                        p10,
                        p11});
            return ((string)(results[0]));
        }
        
        public void PedeConversaoAsync(int p, string licid, string p1, string p2, string p3, string p4, string p5, string p6, string p7, string p8, string p9, string p10, string p11) {
            this.PedeConversaoAsync(p, licid, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, null);
        }
        
        public void PedeConversaoAsync(int p, string licid, string p1, string p2, string p3, string p4, string p5, string p6, string p7, string p8, string p9, string p10, string p11, object userState) {
            if ((this.PedeConversaoOperationCompleted == null)) {
                this.PedeConversaoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPedeConversaoOperationCompleted);
            }
            this.InvokeAsync("PedeConversao", new object[] {
                        p,
                        licid,
                        p1,
                        p2,
                        p3,
                        p4,
                        p5,
                        p6,
                        p7,
                        p8,
                        p9,
                        p10,
                        p11}, this.PedeConversaoOperationCompleted, userState);
        }
        
        private void OnPedeConversaoOperationCompleted(object arg) {
            if ((this.PedeConversaoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.PedeConversaoCompleted(this, new PedeConversaoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/CheckMacaco", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckMacaco(int p) {
            object[] results = this.Invoke("CheckMacaco", new object[] {
                        p});
            return ((string)(results[0]));
        }
        
        public void CheckMacacoAsync(int p) {
            this.CheckMacacoAsync(p, null);
        }
        
        public void CheckMacacoAsync(int p, object userState) {
            if ((this.CheckMacacoOperationCompleted == null)) {
                this.CheckMacacoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckMacacoOperationCompleted);
            }
            this.InvokeAsync("CheckMacaco", new object[] {
                        p}, this.CheckMacacoOperationCompleted, userState);
        }
        
        private void OnCheckMacacoOperationCompleted(object arg) {
            if ((this.CheckMacacoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckMacacoCompleted(this, new CheckMacacoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/EditaPedido", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string EditaPedido(int p, string u, string upw, string np) {
            object[] results = this.Invoke("EditaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np});
            return ((string)(results[0]));
        }
        
        public void EditaPedidoAsync(int p, string u, string upw, string np) {
            this.EditaPedidoAsync(p, u, upw, np, null);
        }
        
        public void EditaPedidoAsync(int p, string u, string upw, string np, object userState) {
            if ((this.EditaPedidoOperationCompleted == null)) {
                this.EditaPedidoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnEditaPedidoOperationCompleted);
            }
            this.InvokeAsync("EditaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np}, this.EditaPedidoOperationCompleted, userState);
        }
        
        private void OnEditaPedidoOperationCompleted(object arg) {
            if ((this.EditaPedidoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.EditaPedidoCompleted(this, new EditaPedidoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/DuplicaPedido", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DuplicaPedido(int p, string u, string upw, string np) {
            object[] results = this.Invoke("DuplicaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np});
            return ((string)(results[0]));
        }
        
        public void DuplicaPedidoAsync(int p, string u, string upw, string np) {
            this.DuplicaPedidoAsync(p, u, upw, np, null);
        }
        
        public void DuplicaPedidoAsync(int p, string u, string upw, string np, object userState) {
            if ((this.DuplicaPedidoOperationCompleted == null)) {
                this.DuplicaPedidoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnDuplicaPedidoOperationCompleted);
            }
            this.InvokeAsync("DuplicaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np}, this.DuplicaPedidoOperationCompleted, userState);
        }
        
        private void OnDuplicaPedidoOperationCompleted(object arg) {
            if ((this.DuplicaPedidoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.DuplicaPedidoCompleted(this, new DuplicaPedidoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/EliminaPedido", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string EliminaPedido(int p, string u, string upw, string np) {
            object[] results = this.Invoke("EliminaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np});
            return ((string)(results[0]));
        }
        
        public void EliminaPedidoAsync(int p, string u, string upw, string np) {
            this.EliminaPedidoAsync(p, u, upw, np, null);
        }
        
        public void EliminaPedidoAsync(int p, string u, string upw, string np, object userState) {
            if ((this.EliminaPedidoOperationCompleted == null)) {
                this.EliminaPedidoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnEliminaPedidoOperationCompleted);
            }
            this.InvokeAsync("EliminaPedido", new object[] {
                        p,
                        u,
                        upw,
                        np}, this.EliminaPedidoOperationCompleted, userState);
        }
        
        private void OnEliminaPedidoOperationCompleted(object arg) {
            if ((this.EliminaPedidoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.EliminaPedidoCompleted(this, new EliminaPedidoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/FechaPedido", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string FechaPedido(int p, string u, string upw, int enc, string tec, string np, string di, string hi, string hf, decimal d, string lt, int dc, int afm, int cha, string nc, string da, string oa, string ac, int trtec, int dc_te, int dc_tr, string inter) {
            object[] results = this.Invoke("FechaPedido", new object[] {
                        p,
                        u,
                        upw,
                        enc,
                        tec,
                        np,
                        di,
                        hi,
                        hf,
                        d,
                        lt,
                        dc,
                        afm,
                        cha,
                        nc,
                        da,
                        oa,
                        ac,
                        trtec,
                        dc_te,
                        dc_tr,
                        inter});
            return ((string)(results[0]));
        }
        
        public void FechaPedidoAsync(int p, string u, string upw, int enc, string tec, string np, string di, string hi, string hf, decimal d, string lt, int dc, int afm, int cha, string nc, string da, string oa, string ac, int trtec, int dc_te, int dc_tr, string inter) {
            this.FechaPedidoAsync(p, u, upw, enc, tec, np, di, hi, hf, d, lt, dc, afm, cha, nc, da, oa, ac, trtec, dc_te, dc_tr, inter, null);
        }
        
        public void FechaPedidoAsync(int p, string u, string upw, int enc, string tec, string np, string di, string hi, string hf, decimal d, string lt, int dc, int afm, int cha, string nc, string da, string oa, string ac, int trtec, int dc_te, int dc_tr, string inter, object userState) {
            if ((this.FechaPedidoOperationCompleted == null)) {
                this.FechaPedidoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnFechaPedidoOperationCompleted);
            }
            this.InvokeAsync("FechaPedido", new object[] {
                        p,
                        u,
                        upw,
                        enc,
                        tec,
                        np,
                        di,
                        hi,
                        hf,
                        d,
                        lt,
                        dc,
                        afm,
                        cha,
                        nc,
                        da,
                        oa,
                        ac,
                        trtec,
                        dc_te,
                        dc_tr,
                        inter}, this.FechaPedidoOperationCompleted, userState);
        }
        
        private void OnFechaPedidoOperationCompleted(object arg) {
            if ((this.FechaPedidoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.FechaPedidoCompleted(this, new FechaPedidoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/InicioAssistencia", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string InicioAssistencia(int p, string u, string upw, string np, string h) {
            object[] results = this.Invoke("InicioAssistencia", new object[] {
                        p,
                        u,
                        upw,
                        np,
                        h});
            return ((string)(results[0]));
        }
        
        public void InicioAssistenciaAsync(int p, string u, string upw, string np, string h) {
            this.InicioAssistenciaAsync(p, u, upw, np, h, null);
        }
        
        public void InicioAssistenciaAsync(int p, string u, string upw, string np, string h, object userState) {
            if ((this.InicioAssistenciaOperationCompleted == null)) {
                this.InicioAssistenciaOperationCompleted = new System.Threading.SendOrPostCallback(this.OnInicioAssistenciaOperationCompleted);
            }
            this.InvokeAsync("InicioAssistencia", new object[] {
                        p,
                        u,
                        upw,
                        np,
                        h}, this.InicioAssistenciaOperationCompleted, userState);
        }
        
        private void OnInicioAssistenciaOperationCompleted(object arg) {
            if ((this.InicioAssistenciaCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.InicioAssistenciaCompleted(this, new InicioAssistenciaCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/GetAssistencias", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetAssistencias(int p, string t, int a, int d) {
            object[] results = this.Invoke("GetAssistencias", new object[] {
                        p,
                        t,
                        a,
                        d});
            return ((string)(results[0]));
        }
        
        public void GetAssistenciasAsync(int p, string t, int a, int d) {
            this.GetAssistenciasAsync(p, t, a, d, null);
        }
        
        public void GetAssistenciasAsync(int p, string t, int a, int d, object userState) {
            if ((this.GetAssistenciasOperationCompleted == null)) {
                this.GetAssistenciasOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetAssistenciasOperationCompleted);
            }
            this.InvokeAsync("GetAssistencias", new object[] {
                        p,
                        t,
                        a,
                        d}, this.GetAssistenciasOperationCompleted, userState);
        }
        
        private void OnGetAssistenciasOperationCompleted(object arg) {
            if ((this.GetAssistenciasCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetAssistenciasCompleted(this, new GetAssistenciasCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/CheckRP", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CheckRP(string licID, string id, string mac, int idtype) {
            object[] results = this.Invoke("CheckRP", new object[] {
                        licID,
                        id,
                        mac,
                        idtype});
            return ((string)(results[0]));
        }
        
        public void CheckRPAsync(string licID, string id, string mac, int idtype) {
            this.CheckRPAsync(licID, id, mac, idtype, null);
        }
        
        public void CheckRPAsync(string licID, string id, string mac, int idtype, object userState) {
            if ((this.CheckRPOperationCompleted == null)) {
                this.CheckRPOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCheckRPOperationCompleted);
            }
            this.InvokeAsync("CheckRP", new object[] {
                        licID,
                        id,
                        mac,
                        idtype}, this.CheckRPOperationCompleted, userState);
        }
        
        private void OnCheckRPOperationCompleted(object arg) {
            if ((this.CheckRPCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CheckRPCompleted(this, new CheckRPCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/InsertRP", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string InsertRP(int p, string licID, string id, string mac, int idtype) {
            object[] results = this.Invoke("InsertRP", new object[] {
                        p,
                        licID,
                        id,
                        mac,
                        idtype});
            return ((string)(results[0]));
        }
        
        public void InsertRPAsync(int p, string licID, string id, string mac, int idtype) {
            this.InsertRPAsync(p, licID, id, mac, idtype, null);
        }
        
        public void InsertRPAsync(int p, string licID, string id, string mac, int idtype, object userState) {
            if ((this.InsertRPOperationCompleted == null)) {
                this.InsertRPOperationCompleted = new System.Threading.SendOrPostCallback(this.OnInsertRPOperationCompleted);
            }
            this.InvokeAsync("InsertRP", new object[] {
                        p,
                        licID,
                        id,
                        mac,
                        idtype}, this.InsertRPOperationCompleted, userState);
        }
        
        private void OnInsertRPOperationCompleted(object arg) {
            if ((this.InsertRPCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.InsertRPCompleted(this, new InsertRPCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/AppDownloads_GetAvailableFiles", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Data.DataTable AppDownloads_GetAvailableFiles(int pp, string appName) {
            object[] results = this.Invoke("AppDownloads_GetAvailableFiles", new object[] {
                        pp,
                        appName});
            return ((System.Data.DataTable)(results[0]));
        }
        
        public void AppDownloads_GetAvailableFilesAsync(int pp, string appName) {
            this.AppDownloads_GetAvailableFilesAsync(pp, appName, null);
        }
        
        public void AppDownloads_GetAvailableFilesAsync(int pp, string appName, object userState) {
            if ((this.AppDownloads_GetAvailableFilesOperationCompleted == null)) {
                this.AppDownloads_GetAvailableFilesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppDownloads_GetAvailableFilesOperationCompleted);
            }
            this.InvokeAsync("AppDownloads_GetAvailableFiles", new object[] {
                        pp,
                        appName}, this.AppDownloads_GetAvailableFilesOperationCompleted, userState);
        }
        
        private void OnAppDownloads_GetAvailableFilesOperationCompleted(object arg) {
            if ((this.AppDownloads_GetAvailableFilesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AppDownloads_GetAvailableFilesCompleted(this, new AppDownloads_GetAvailableFilesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/AppDownloads_DownloadFileComplete", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] AppDownloads_DownloadFileComplete(int pp, string fileName) {
            object[] results = this.Invoke("AppDownloads_DownloadFileComplete", new object[] {
                        pp,
                        fileName});
            return ((byte[])(results[0]));
        }
        
        public void AppDownloads_DownloadFileCompleteAsync(int pp, string fileName) {
            this.AppDownloads_DownloadFileCompleteAsync(pp, fileName, null);
        }
        
        public void AppDownloads_DownloadFileCompleteAsync(int pp, string fileName, object userState) {
            if ((this.AppDownloads_DownloadFileCompleteOperationCompleted == null)) {
                this.AppDownloads_DownloadFileCompleteOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppDownloads_DownloadFileCompleteOperationCompleted);
            }
            this.InvokeAsync("AppDownloads_DownloadFileComplete", new object[] {
                        pp,
                        fileName}, this.AppDownloads_DownloadFileCompleteOperationCompleted, userState);
        }
        
        private void OnAppDownloads_DownloadFileCompleteOperationCompleted(object arg) {
            if ((this.AppDownloads_DownloadFileCompleteCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AppDownloads_DownloadFileCompleteCompleted(this, new AppDownloads_DownloadFileCompleteCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/AppDownloads_GetFileSizeInBytes", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long AppDownloads_GetFileSizeInBytes(int pp, string fileName) {
            object[] results = this.Invoke("AppDownloads_GetFileSizeInBytes", new object[] {
                        pp,
                        fileName});
            return ((long)(results[0]));
        }
        
        public void AppDownloads_GetFileSizeInBytesAsync(int pp, string fileName) {
            this.AppDownloads_GetFileSizeInBytesAsync(pp, fileName, null);
        }
        
        public void AppDownloads_GetFileSizeInBytesAsync(int pp, string fileName, object userState) {
            if ((this.AppDownloads_GetFileSizeInBytesOperationCompleted == null)) {
                this.AppDownloads_GetFileSizeInBytesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppDownloads_GetFileSizeInBytesOperationCompleted);
            }
            this.InvokeAsync("AppDownloads_GetFileSizeInBytes", new object[] {
                        pp,
                        fileName}, this.AppDownloads_GetFileSizeInBytesOperationCompleted, userState);
        }
        
        private void OnAppDownloads_GetFileSizeInBytesOperationCompleted(object arg) {
            if ((this.AppDownloads_GetFileSizeInBytesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AppDownloads_GetFileSizeInBytesCompleted(this, new AppDownloads_GetFileSizeInBytesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/AppDownloads_GetFileDate", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AppDownloads_GetFileDate(int pp, string fileName) {
            object[] results = this.Invoke("AppDownloads_GetFileDate", new object[] {
                        pp,
                        fileName});
            return ((string)(results[0]));
        }
        
        public void AppDownloads_GetFileDateAsync(int pp, string fileName) {
            this.AppDownloads_GetFileDateAsync(pp, fileName, null);
        }
        
        public void AppDownloads_GetFileDateAsync(int pp, string fileName, object userState) {
            if ((this.AppDownloads_GetFileDateOperationCompleted == null)) {
                this.AppDownloads_GetFileDateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppDownloads_GetFileDateOperationCompleted);
            }
            this.InvokeAsync("AppDownloads_GetFileDate", new object[] {
                        pp,
                        fileName}, this.AppDownloads_GetFileDateOperationCompleted, userState);
        }
        
        private void OnAppDownloads_GetFileDateOperationCompleted(object arg) {
            if ((this.AppDownloads_GetFileDateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AppDownloads_GetFileDateCompleted(this, new AppDownloads_GetFileDateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://www.jalridor.pt/AppDownloads_GetFileChunk", RequestNamespace="https://www.jalridor.pt/", ResponseNamespace="https://www.jalridor.pt/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] AppDownloads_GetFileChunk(int pp, string fileName, long chunkPos, long chunkLength) {
            object[] results = this.Invoke("AppDownloads_GetFileChunk", new object[] {
                        pp,
                        fileName,
                        chunkPos,
                        chunkLength});
            return ((byte[])(results[0]));
        }
        
        public void AppDownloads_GetFileChunkAsync(int pp, string fileName, long chunkPos, long chunkLength) {
            this.AppDownloads_GetFileChunkAsync(pp, fileName, chunkPos, chunkLength, null);
        }
        
        public void AppDownloads_GetFileChunkAsync(int pp, string fileName, long chunkPos, long chunkLength, object userState) {
            if ((this.AppDownloads_GetFileChunkOperationCompleted == null)) {
                this.AppDownloads_GetFileChunkOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAppDownloads_GetFileChunkOperationCompleted);
            }
            this.InvokeAsync("AppDownloads_GetFileChunk", new object[] {
                        pp,
                        fileName,
                        chunkPos,
                        chunkLength}, this.AppDownloads_GetFileChunkOperationCompleted, userState);
        }
        
        private void OnAppDownloads_GetFileChunkOperationCompleted(object arg) {
            if ((this.AppDownloads_GetFileChunkCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AppDownloads_GetFileChunkCompleted(this, new AppDownloads_GetFileChunkCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        #endregion

        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
