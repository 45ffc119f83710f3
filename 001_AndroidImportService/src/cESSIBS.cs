/*
 * Declares data contracts for payment-related JSON: merchant, amount, payment reference, payment
 * status, token and cancellation shapes that nest inside one another. Each property carries a
 * DataMember whose Name is the exact, case-sensitive JSON key, so DataContractJsonSerializer maps
 * the key regardless of the C# spelling. Smaller types are reused. SIBSAmount appears in
 * SIBS_PaymentReference, SIBSPaymentStatus and SIBSTransaction_Cancel. SIBS_Execution and
 * SIBS_ReturnStatus appear in both SIBSCheckout_MBREF_Result and SIBSPaymentStatus. Nothing here
 * parses or checks values; dates and statuses stay plain strings.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace AndroidImportService
{
    /// <summary>
    /// Status block shared by SIBSCheckout_MBREF_Result and SIBSPaymentStatus. All three members
    /// are strings, and each stays null when the JSON omits its key.
    /// </summary>
    [DataContract()]
    public class SIBS_ReturnStatus
    {
        private string _statusCode;
        [DataMember(Name = "statusCode")]
        public string statusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        private string _statusMsg;
        [DataMember(Name = "statusMsg")]
        public string statusMsg
        {
            get { return _statusMsg; }
            set { _statusMsg = value; }
        }

        private string _statusDescription;
        [DataMember(Name = "statusDescription")]
        public string statusDescription
        {
            get { return _statusDescription; }
            set { _statusDescription = value; }
        }
    }

    /// <summary>
    /// Start and end times are kept as the raw strings from the JSON. No date parsing or time-zone
    /// handling happens here.
    /// </summary>
    [DataContract()]
    public class SIBS_Execution
    {

        private string _startTime;
        [DataMember(Name = "startTime")]
        public string startTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        private string _endTime;
        [DataMember(Name = "endTime")]
        public string endTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

    }

    /// <summary>
    /// terminalId is read and written as a 32-bit integer. The different casing of the backing
    /// field _terminalID has no effect on the JSON key, which comes only from the DataMember Name.
    /// </summary>
    [DataContract()]
    public class SIBSMerchant
    {
        private int _terminalID;
        [DataMember(Name = "terminalId")]
        public int terminalId
        {
            get { return _terminalID; }
            set { _terminalID = value; }
        }

        private string _channel;
        [DataMember(Name = "channel")]
        public string channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        private string _merchantTransactionId;
        [DataMember(Name = "merchantTransactionId")]
        public string merchantTransactionId
        {
            get { return _merchantTransactionId; }
            set { _merchantTransactionId = value; }
        }
    }

    /// <summary>
    /// value is a double, e.g. 12.5 with currency "EUR". Binary floating point cannot hold every
    /// decimal amount exactly; 0.1, for instance, is stored as an approximation.
    /// </summary>
    [DataContract()]
    public class SIBSAmount
    {
        private double _value;
        [DataMember(Name = "value")]
        public double value
        {
            get { return _value; }
            // Inside this setter, value is the setter's incoming argument, not the property of the
            // same name. The assignment therefore stores the new amount in the backing field.
            set { _value = value; }
        }

        private string _currency;
        [DataMember(Name = "currency")]
        public string currency
        {
            get { return _currency; }
            set { _currency = value; }
        }

    }

    /// <summary>
    /// Holds only the customer phone. As a string it keeps leading zeros or a "+" prefix that a
    /// numeric type would lose.
    /// </summary>
    [DataContract()]
    public class SIBSCheckout_payment_mbway
    {
        private string _customerPhone;
        [DataMember(Name="customerPhone")]
        public string customerPhone
        {
            get { return _customerPhone; }
            set { _customerPhone = value; }
        }

    }

    /// <summary>
    /// Result shape combining the payment reference, the execution times, a paymentStatus string
    /// and the shared returnStatus block. Nested objects absent from the JSON stay null, so readers
    /// must check each level before going deeper.
    /// </summary>
    [DataContract()]
    public class SIBSCheckout_MBREF_Result
    {
        private SIBS_PaymentReference _paymentReference;
        [DataMember(Name = "paymentReference")]
        public SIBS_PaymentReference paymentReference
        {
            get { return _paymentReference; }
            set { _paymentReference = value; }
        }

        private SIBS_Execution _execution;
        [DataMember(Name = "execution")]
        public SIBS_Execution execution
        {
            get { return _execution; }
            set { _execution = value; }
        }

        private string _paymentStatus;
        [DataMember(Name = "paymentStatus")]
        public string paymentStatus
        {
            get { return _paymentStatus; }
            set { _paymentStatus = value; }
        }

        private SIBS_ReturnStatus _returnStatus;
        [DataMember(Name = "returnStatus")]
        public SIBS_ReturnStatus returnStatus
        {
            get { return _returnStatus; }
            set { _returnStatus = value; }

        }


    }

    /// <summary>
    /// Reference details in which paymentEntity and entity are separate keys with separate members.
    /// expireDate is a plain string with no date conversion.
    /// </summary>
    [DataContract()]
    public class SIBS_PaymentReference
    {
        private SIBSAmount _amount;
        [DataMember(Name = "amount")]
        public SIBSAmount amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        private string _paymentEntity;
        [DataMember(Name = "paymentEntity")]
        public string paymentEntity
        {
            get { return _paymentEntity; }
            set { _paymentEntity = value; }
        }

        private string _entity;
        [DataMember(Name = "entity")]
        public string entity
        {
            get { return _entity; }
            set { _entity = value; }
        }

        private string _reference;
        [DataMember(Name = "reference")]
        public string reference
        {
            get { return _reference; }
            set { _reference = value; }
        }

        private string _status;
        [DataMember(Name = "status")]
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }

        private string _expireDate;
        [DataMember(Name = "expireDate")]
        public string expireDate
        {
            get { return _expireDate; }
            set { _expireDate = value; }
        }


    }

    /// <summary>
    /// Status reply combining merchant, amount, token, execution and returnStatus. The key
    /// "transactionID" ends in a capital ID, and keys match by exact case, so a reply spelling it
    /// "transactionId" would leave this member null.
    /// </summary>
    [DataContract()]
    public class SIBSPaymentStatus
    {
        private SIBSMerchant _merchant;
        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant
        {
            get { return _merchant; }
            set { _merchant = value; }
        }

        private string _transactionID;
        [DataMember(Name = "transactionID")]
        public string transactionID
        {
            get { return _transactionID; }
            set { _transactionID = value; }
        }

        private SIBSAmount _amount;
        [DataMember(Name = "amount")]
        public SIBSAmount amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        private string _paymentType;
        [DataMember(Name = "paymentType")]
        public string paymentType
        {
            get { return _paymentType; }
            set { _paymentType = value; }
        }

        private string _paymentStatus;
        [DataMember(Name = "paymentStatus")]
        public string paymentStatus
        {
            get { return _paymentStatus; }
            set { _paymentStatus = value; }
        }

        /// <summary>
        /// A nested object, not a string. Its tokenType and value are read from a sub-object of the
        /// reply.
        /// </summary>
        private SIBSToken _token;
        [DataMember(Name = "token")]
        public SIBSToken token
        {
            get { return _token; }
            set { _token = value; }
        }

        private string _paymentMethod;
        [DataMember(Name = "paymentMethod")]
        public string paymentMethod
        {
            get { return _paymentMethod; }
            set { _paymentMethod = value; }
        }

        private SIBS_Execution _execution;
        [DataMember(Name = "execution")]
        public SIBS_Execution execution
        {
            get { return _execution; }
            set { _execution = value; }
        }
        private SIBS_ReturnStatus _returnStatus;
        [DataMember(Name = "returnStatus")]
        public SIBS_ReturnStatus returnStatus
        {
            get { return _returnStatus; }
            set { _returnStatus = value; }

        }


    }

    [DataContract()]
    public class SIBSToken
    {
        private string _tokenType;
        [DataMember(Name = "tokenType")]
        public string tokenType
        {
            get { return _tokenType; }
            set { _tokenType = value; }
        }

        private string _value;
        [DataMember(Name = "value")]
        public string value
        {
            get { return _value; }
            // As in SIBSAmount, value on the right is the setter's argument, not this property, so
            // the assignment stores the incoming text in the backing field.
            set { _value = value; }
        }


    }

    /// <summary>
    /// Transaction part of a cancellation. amount and originalTransaction nest as objects, and
    /// transactionTimestamp is carried exactly as the caller supplies it.
    /// </summary>
    [DataContract()]
    public class SIBSTransaction_Cancel
    {
        private string _transactionTimestamp;
        [DataMember(Name = "transactionTimestamp")]
        public string transactionTimestamp
        {
            get { return _transactionTimestamp; }
            set { _transactionTimestamp = value; }
        }

        private string _description;
        [DataMember(Name = "description")]
        public string description
        {
            get { return _description; }
            set { _description = value; }
        }

        private SIBSAmount _amount;
        [DataMember(Name = "amount")]
        public SIBSAmount amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        private SIBSOriginalTransaction _originalTransaction;
        [DataMember(Name = "originalTransaction")]
        public SIBSOriginalTransaction originalTransaction
        {
            get { return _originalTransaction; }
            set { _originalTransaction = value; }
        }
    }

    /// <summary>
    /// Identifies the transaction being cancelled by id and datetime, both kept as strings.
    /// </summary>
    [DataContract()]
    public class SIBSOriginalTransaction
    {
        private string _id;
        [DataMember(Name = "id")]
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _datetime;
        [DataMember(Name = "datetime")]
        public string datetime
        {
            get { return _datetime; }
            set { _datetime = value; }
        }
    }

    /// <summary>
    /// Top-level cancellation body. Written by DataContractJsonSerializer it nests as
    /// {"merchant":{...},"transaction":{"transactionTimestamp":...,"description":...,"amount":{"value":...,"currency":...},"originalTransaction":{"id":...,"datetime":...}}}.
    /// Null members are written as null by default.
    /// </summary>
    [DataContract()]
    public class SIBSCancelPayment
    {
        private SIBSMerchant _merchant;
        [DataMember(Name = "merchant")]
        public SIBSMerchant merchant
        {
            get { return _merchant; }
            set { _merchant = value; }
        }

        private SIBSTransaction_Cancel _transaction;
        [DataMember(Name = "transaction")]
        public SIBSTransaction_Cancel transaction
        {
            get { return _transaction; }
            set { _transaction = value; }
        }
    }

    /// <summary>
    /// Flat check result with statusCode, statusMsg, a double valor and a bool pago. A missing pago
    /// key reads as false and a missing valor as 0, so an absent key cannot be told apart from
    /// those values.
    /// </summary>
    [DataContract()]
    public class SGWCheckTransactionRET
    {
        private string _statusCode;
        [DataMember(Name = "statusCode")]
        public string statusCode
        {
            get { return _statusCode; }
            set { _statusCode = value; }
        }

        private string _statusMsg;
        [DataMember(Name = "statusMsg")]
        public string statusMsg
        {
            get { return _statusMsg; }
            set { _statusMsg = value; }
        }

        private double _valor;
        [DataMember(Name = "valor")]
        public double valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

        private bool _pago;
        [DataMember(Name = "pago")]
        public bool pago
        {
            get { return _pago; }
            set { _pago = value; }
        }

    }

}
