/*
 * Defines plain property-bag types that a data-contract serializer maps to and from text, one
 * group prefixed SIBS and one prefixed IFTP. The checkout types nest a merchant object and a
 * transaction object, and the transaction may nest a payment reference that in turn nests max and
 * min amounts; the result types are flat apart from their amount, merchant, execution and status
 * members. No type holds logic or shared state: each property reads and writes only its own
 * private field. Because every DataMember sets Name explicitly, the text member names stay fixed
 * even if a C# property is renamed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Net.Http;
using System.Security.Cryptography;
namespace AndroidImportService
{
    #region Ref
    /// <summary>
    /// Only members marked DataMember are serialized under DataContract, so the private backing
    /// fields never appear in the output themselves; each is reached only through its property.
    /// </summary>
    [DataContract]
    public class SIBSMaxAmount
    {
        /// <summary>
        /// Kept as double, so the amount travels as a number, for example 10.5 serializes as 10.5;
        /// if "value" is absent on input it stays 0, since DataMember leaves IsRequired false.
        /// </summary>
        private double _value;
        private string _currency;
        [DataMember(Name = "value")]
        public double value { get { return _value; } set { _value = value; } }
        [DataMember(Name = "currency")]
        public string currency { get { return _currency; } set { _currency = value; } }
    }

    /// <summary>
    /// Same shape as SIBSMaxAmount but a separate type, so a SIBSMaxAmount instance cannot be
    /// assigned to SIBSPaymentReference.minAmount; any shape change made to one has to be repeated
    /// on the other by hand.
    /// </summary>
    [DataContract]
    public class SIBSMinAmount
    {
        private double _value;
        private string _currency;
        [DataMember(Name = "value")]
        public double value { get { return _value; } set { _value = value; } }
        [DataMember(Name = "currency")]
        public string currency { get { return _currency; } set { _currency = value; } }
    }
    
    /// <summary>
    /// Both date-times are carried as raw strings and nothing here parses or validates them, so the
    /// caller must produce the exact text format the receiver expects.
    /// </summary>
    [DataContract]
    public class SIBSPaymentReference
    {
        private string _initialDatetime;
        private string _finalDatetime;
        private SIBSMaxAmount _maxAmount;
        private SIBSMinAmount _minAmount;
        private string _entity;

        [DataMember(Name = "initialDatetime")]
        public string initialDatetime { get { return _initialDatetime; } set { _initialDatetime = value; } }
        [DataMember(Name = "finalDatetime")]
        public string finalDatetime { get { return _finalDatetime; } set { _finalDatetime = value; } }
        /// <summary>
        /// Either amount may be left null; with the default EmitDefaultValue of true, a null amount
        /// is still written out as a null member rather than omitted.
        /// </summary>
        [DataMember(Name = "maxAmount")]
        public SIBSMaxAmount maxAmount { get { return _maxAmount; } set { _maxAmount = value; } }
        [DataMember(Name = "minAmount")]
        public SIBSMinAmount minAmount { get { return _minAmount; } set { _minAmount = value; } }
        [DataMember(Name = "entity")]
        public string entity { get { return _entity; } set { _entity = value; } }
    }

    /// <summary>
    /// Differs from SIBSTransaction_MBREF only in lacking paymentReference, so the two serialize to
    /// identical text except for that one member.
    /// </summary>
    [DataContract]
    public class SIBSTransaction_MBWAY
    {
        private string _transactionTimestamp;
        private string _description;
        private bool _moto;
        private string _paymentType;
        private SIBSAmount _amount;
        private IList<string> _paymentMethod;

        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp { get { return _transactionTimestamp; } set { _transactionTimestamp = value; } }
        [DataMember(Name = "description")]
        public string description { get { return _description; } set { _description = value; } }
        /// <summary>
        /// A bool defaults to false, so an instance whose moto is never set still sends false, and
        /// input missing "moto" reads back as false rather than failing.
        /// </summary>
        [DataMember(Name = "moto")]
        public bool moto { get { return _moto; } set { _moto = value; } }
        [DataMember(Name = "paymentType")]
        public string paymentType { get { return _paymentType; } set { _paymentType = value; } }
        [DataMember(Name = "amount")]
        public SIBSAmount amount { get { return _amount; } set { _amount = value; } }
        /// <summary>
        /// The list is serialized in its current order; left null, the member is written as null
        /// instead of an empty list.
        /// </summary>
        [DataMember(Name = "paymentMethod")]
        public IList<string> paymentMethod { get { return _paymentMethod; } set { _paymentMethod = value; } }
    }
    /// <summary>
    /// Carries the same six members as SIBSTransaction_MBWAY under the same names, plus
    /// paymentReference; keep the shared members in step between the two types.
    /// </summary>
    [DataContract]
    public class SIBSTransaction_MBREF
    {
        private string _transactionTimestamp;
        private string _description;
        private bool _moto;
        private string _paymentType;
        private SIBSAmount _amount;
        private IList<string> _paymentMethod;
        private SIBSPaymentReference _paymentReference;

        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp { get { return _transactionTimestamp; } set { _transactionTimestamp = value; } }
        [DataMember(Name = "description")]
        public string description { get { return _description; } set { _description = value; } }
        [DataMember(Name = "moto")]
        public bool moto { get { return _moto; } set { _moto = value; } }
        [DataMember(Name = "paymentType")]
        public string paymentType { get { return _paymentType; } set { _paymentType = value; } }
        [DataMember(Name = "amount")]
        public SIBSAmount amount { get { return _amount; } set { _amount = value; } }
        [DataMember(Name = "paymentMethod")]
        public IList<string> paymentMethod { get { return _paymentMethod; } set { _paymentMethod = value; } }
        [DataMember(Name = "paymentReference")]
        public SIBSPaymentReference paymentReference { get { return _paymentReference; } set { _paymentReference = value; } }

    }
    /// <summary>
    /// Pairs a merchant with the reference-style transaction; the only difference from
    /// SIBSCheckout_MBWAY is the declared transaction type, which decides whether a
    /// paymentReference member can be sent.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_MBREF
    {

        private SIBSMerchant _merchant;
        private SIBSTransaction_MBREF _transaction;

        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant { get { return _merchant; } set { _merchant = value; } }

        [DataMember(Name = "transaction")]
        public SIBSTransaction_MBREF transaction { get { return _transaction; } set { _transaction = value; } }


    }
    /// <summary>
    /// The counterpart of SIBSCheckout_MBREF built on SIBSTransaction_MBWAY, so it has no
    /// paymentReference member in its output.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_MBWAY
    {

        private SIBSMerchant _merchant;
        private SIBSTransaction_MBWAY _transaction;

        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant { get { return _merchant; } set { _merchant = value; } }

        [DataMember(Name = "transaction")]
        public SIBSTransaction_MBWAY transaction { get { return _transaction; } set { _transaction = value; } }


    }
    #endregion

    #region Payment
    /// <summary>
    /// Same members as SIBSMaxAmount and SIBSMinAmount, declared again as its own type for the
    /// payment result.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_payment_result_Amount
    {
        private double _value;
        private string _currency;
        [DataMember(Name = "value")]
        public double value { get { return _value; } set { _value = value; } }
        [DataMember(Name = "currency")]
        public string currency { get { return _currency; } set { _currency = value; } }
    }
    [DataContract]
    public class SIBSCheckout_payment_result_Merchant
    {
        private string _terminalId;
        private string _merchantTransactionId;
        [DataMember(Name = "terminalId")]
        public string terminalId { get { return _terminalId; } set { _terminalId = value; } }
        [DataMember(Name = "merchantTransactionId")]
        public string merchantTransactionId { get { return _merchantTransactionId; } set { _merchantTransactionId = value; } }
    }

    /// <summary>
    /// Receives the payment result: the identifiers, the signature, the form context and the expiry
    /// are kept as opaque strings that later calls can pass back unchanged, and execution and
    /// returnStatus reuse the same types as SIBSCheckout_purchase_result.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_payment_result
    {
        private SIBSCheckout_payment_result_Amount _amount;
        private SIBSCheckout_payment_result_Merchant _merchant;
        private string _transactionID;
        private string _transactionSignature;
        private string _formContext;
        private string _expiry;
        /// <summary>
        /// Declared as a list of object, so the runtime type of each item depends on the serializer
        /// and the incoming value; check the type before casting an item.
        /// </summary>
        private IList<object> _tokenList;
        private IList<string> _paymentMethodList;
        private SIBS_Execution _execution;
        private SIBS_ReturnStatus _returnStatus;

        [DataMember(Name = "amount")]
        public SIBSCheckout_payment_result_Amount amount { get { return _amount; } set { _amount = value; } }
        [DataMember(Name = "merchant")]
        public SIBSCheckout_payment_result_Merchant merchant { get { return _merchant; } set { _merchant = value; } }
        [DataMember(Name = "transactionID")]
        public string transactionID { get { return _transactionID; } set { _transactionID = value; } }
        [DataMember(Name = "transactionSignature")]
        public string transactionSignature { get { return _transactionSignature; } set { _transactionSignature = value; } }
        [DataMember(Name = "formContext")]
        public string formContext { get { return _formContext; } set { _formContext = value; } }
        /// <summary>
        /// The expiry stays a string and is not turned into a date here, so any comparison with the
        /// current time has to parse it first.
        /// </summary>
        [DataMember(Name = "expiry")]
        public string expiry { get { return _expiry; } set { _expiry = value; } }
        [DataMember(Name = "tokenList")]
        public IList<object> tokenList { get { return _tokenList; } set { _tokenList = value; } }
        [DataMember(Name = "paymentMethodList")]
        public IList<string> paymentMethodList { get { return _paymentMethodList; } set { _paymentMethodList = value; } }
        [DataMember(Name = "execution")]
        public SIBS_Execution execution { get { return _execution; } set { _execution = value; } }
        [DataMember(Name = "returnStatus")]
        public SIBS_ReturnStatus returnStatus { get { return _returnStatus; } set { _returnStatus = value; } }


    }
    /// <summary>
    /// A smaller result holding the transaction id, the execution and return status, and
    /// paymentStatus as free text; nothing here limits which status strings can arrive.
    /// </summary>
    [DataContract]
    public class SIBSCheckout_purchase_result
    {
        private string _transactionID;
        private SIBS_Execution _execution;
        private string _paymentStatus;
        private SIBS_ReturnStatus _returnStatus;

        [DataMember(Name = "transactionID")]
        public string transactionID { get { return _transactionID; } set { _transactionID = value; } }
        [DataMember(Name = "execution")]
        public SIBS_Execution execution { get { return _execution; } set { _execution = value; } }
        [DataMember(Name = "paymentStatus")]
        public string paymentStatus { get { return _paymentStatus; } set { _paymentStatus = value; } }
        [DataMember(Name = "returnStatus")]
        public SIBS_ReturnStatus returnStatus { get { return _returnStatus; } set { _returnStatus = value; } }
    }
    #endregion
    #region Pagamentos MULTIBANCO
    /// <summary>
    /// All amounts (Valor, Tarifa, ValorLiquido) and the timestamp DtHrPagamento are strings, so no
    /// numeric or date parsing happens during deserialization and the receiver's text format passes
    /// through unchanged.
    /// </summary>
    [DataContract]
    public class IFTP_GetPayments_Result
    {
        /// <summary>
        /// The explicit null initializers match the default anyway, and a data-contract serializer
        /// does not run field initializers when it deserializes, so members absent from the input
        /// end up null in either case.
        /// </summary>
        private string _entidade = null;
        /// <summary>
        /// Typed as object, so the value that arrives here depends on the serializer and the input;
        /// read it with a type check rather than a direct cast.
        /// </summary>
        private object _SubEntidade = null;
        private string _referencia = null;
        private string _valor = null;
        private string _Id;
        private string _DtHrPagamento;
        private string _Processamento;
        private string _Terminal;
        private string _Tarifa;
        private string _ValorLiquido;
        private string _CodigoErro;
        private string _MensagemErro;

        /// <summary>
        /// Member names in this type start with a capital letter while IFTP_Transaction_Pagamento
        /// uses lower-case names; matching is case-sensitive, so each Name must be kept exactly as
        /// it stands.
        /// </summary>
        [DataMember(Name = "Entidade")]
        public string Entidade { get { return _entidade; } set { _entidade = value; } }
        [DataMember(Name = "SubEntidade")]
        public object SubEntidade { get { return _SubEntidade; } set { _SubEntidade = value; } }
        [DataMember(Name = "Referencia")]
        public string Referencia { get { return _referencia; } set { _referencia = value; } }
        [DataMember(Name = "Valor")]
        public string Valor { get { return _valor; } set { _valor = value; } }
        [DataMember(Name = "Id")]
        public string Id { get { return _Id; } set { _Id = value; } }
        [DataMember(Name = "DtHrPagamento")]
        public string DtHrPagamento { get { return _DtHrPagamento; } set { _DtHrPagamento = value; } }
        [DataMember(Name = "Processamento")]
        public string Processamento { get { return _Processamento; } set { _Processamento = value; } }
        [DataMember(Name = "Terminal")]
        public string Terminal { get { return _Terminal; } set { _Terminal = value; } }
        [DataMember(Name = "Tarifa")]
        public string Tarifa { get { return _Tarifa; } set { _Tarifa = value; } }
        [DataMember(Name = "ValorLiquido")]
        public string ValorLiquido { get { return _ValorLiquido; } set { _ValorLiquido = value; } }
        [DataMember(Name = "CodigoErro")]
        public string CodigoErro { get { return _CodigoErro; } set { _CodigoErro = value; } }
        [DataMember(Name = "MensagemErro")]
        public string MensagemErro { get { return _MensagemErro; } set { _MensagemErro = value; } }
    }
    /// <summary>
    /// An outgoing payment request built entirely of strings; valor holds the amount as text, for
    /// example "10.50", so its decimal separator and precision are whatever the caller formats.
    /// </summary>
    [DataContract]
    public class IFTP_Transaction_Pagamento
    {
        /// <summary>
        /// Members left null are still written as null members, because EmitDefaultValue is not
        /// turned off anywhere in this type.
        /// </summary>
        private string _MbWayKey = null;
        private string _canal = null;
        private string _referencia = null;
        private string _valor = null;
        private string _nrtlm;
        private string _email;
        private string _descricao;

        [DataMember(Name = "MbWayKey")]
        public string MbWayKey { get { return _MbWayKey; } set { _MbWayKey = value; } }
        [DataMember(Name = "canal")]
        public string canal { get { return _canal; } set { _canal = value; } }
        [DataMember(Name = "referencia")]
        public string referencia { get { return _referencia; } set { _referencia = value; } }
        [DataMember(Name = "valor")]
        public string valor { get { return _valor; } set { _valor = value; } }
        [DataMember(Name = "nrtlm")]
        public string nrtlm { get { return _nrtlm; } set { _nrtlm = value; } }
        [DataMember(Name = "email")]
        public string email { get { return _email; } set { _email = value; } }
        [DataMember(Name = "descricao")]
        public string descricao { get { return _descricao; } set { _descricao = value; } }
    
    }

    /// <summary>
    /// Code is an int, so an input whose "Code" is not an integer makes deserialization throw
    /// instead of leaving Code at 0; a missing "Code" reads back as 0.
    /// </summary>
    [DataContract]
    public class IFTP_Transaction_Refund_Result
    {
        private int _code = 0;
        private string _message = null;
        [DataMember(Name = "Code")]
        public int Code { get { return _code; } set { _code = value; } }
        [DataMember(Name = "Message")]
        public string Message { get { return _message; } set { _message = value; } }
    
    }

    /// <summary>
    /// Refund request whose amount is a string, so the caller formats the number, and it is sent
    /// alongside the key and request id exactly as given.
    /// </summary>
    [DataContract]
    public class IFTP_Transaction_Refund
    {
        private string _backofficekey = null;
        private string _requestId = null;
        private string _amount = null;

        [DataMember(Name = "backofficekey")]
        public string backofficekey { get { return _backofficekey; } set { _backofficekey = value; } }
        [DataMember(Name = "requestId")]
        public string requestId { get { return _requestId; } set { _requestId = value; } }
        [DataMember(Name = "amount")]
        public string amount { get { return _amount; } set { _amount = value; } }
    
    }
    #endregion
    #region Criar pagamentos MULTIBANCO
    /// <summary>
    /// Request for creating a reference-style payment; all members are strings except expiryDays,
    /// which is sent as a number.
    /// </summary>
    [DataContract]
    public class IFTPTransaction_MBREF
    {
        private string _mbKey = null;
        private string _orderId = null;
        /// <summary>
        /// Amount travels as text here, unlike the double used by the SIBS amount types, so the
        /// same sum must be formatted differently for each group.
        /// </summary>
        private string _amount = null;
        private string _description = null;
        private string _url;
        private string _clientCode;
        private string _clientName;
        private string _clientEmail;
        private string _clientUsername;
        private string _clientPhone;
        /// <summary>
        /// An int that defaults to 0, so an instance whose expiryDays is never set sends 0 rather
        /// than omitting the member.
        /// </summary>
        private int _expiryDays;

        [DataMember(Name = "mbKey")]
        public string mbKey { get { return _mbKey; } set { _mbKey = value; } }
        [DataMember(Name = "orderId")]
        public string orderId { get { return _orderId; } set { _orderId = value; } }
        [DataMember(Name = "amount")]
        public string amount { get { return _amount; } set { _amount = value; } }
        [DataMember(Name = "description")]
        public string description { get { return _description; } set { _description = value; } }
        [DataMember(Name = "url")]
        public string url { get { return _url; } set { _url = value; } }
        [DataMember(Name = "clientCode")]
        public string clientCode { get { return _clientCode; } set { _clientCode = value; } }
        [DataMember(Name = "clientName")]
        public string clientName { get { return _clientName; } set { _clientName = value; } }
        [DataMember(Name = "clientEmail")]
        public string clientEmail { get { return _clientEmail; } set { _clientEmail = value; } }
        [DataMember(Name = "clientUsername")]
        public string clientUsername { get { return _clientUsername; } set { _clientUsername = value; } }
        [DataMember(Name = "clientPhone")]
        public string clientPhone { get { return _clientPhone; } set { _clientPhone = value; } }
        [DataMember(Name = "expiryDays")]
        public int expiryDays { get { return _expiryDays; } set { _expiryDays = value; } }
    }
    #endregion
}
