namespace AndroidImportService.IFTP_MbWay {
    // Client of the IfThenPay MB WAY SOAP service (IfthenPayMBW, ASMX): only SetPedidoSync is called
    // (cIFTP_Payment.cs, cEPagamentos.cs). The address comes from the caller (MainMod.CreateIFTP_MBWAY_Client).
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.ifthenpay.com/")]
    public partial class RespostaPedido {
        
        private string idPedidoField;
        
        private string valorField;
        
        private string codigoMoedaField;
        
        private string estadoField;
        
        private string dataHoraField;
        
        private string msgDescricaoField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string IdPedido {
            get {
                return this.idPedidoField;
            }
            set {
                this.idPedidoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Valor {
            get {
                return this.valorField;
            }
            set {
                this.valorField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string CodigoMoeda {
            get {
                return this.codigoMoedaField;
            }
            set {
                this.codigoMoedaField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Estado {
            get {
                return this.estadoField;
            }
            set {
                this.estadoField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string DataHora {
            get {
                return this.dataHoraField;
            }
            set {
                this.dataHoraField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string MsgDescricao {
            get {
                return this.msgDescricaoField;
            }
            set {
                this.msgDescricaoField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://www.ifthenpay.com/", ConfigurationName="IFTP_MbWay.IfthenPayMBWSoap")]
    public interface IfthenPayMBWSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="https://www.ifthenpay.com/SetPedidoSync", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RespostaPedido SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class IfthenPayMBWSoapClient : System.ServiceModel.ClientBase<IfthenPayMBWSoap>, IfthenPayMBWSoap {
        
        public IfthenPayMBWSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public RespostaPedido SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao) {
            return base.Channel.SetPedidoSync(MbWayKey, canal, referencia, valor, nrtlm, email, descricao);
        }
    }
}
