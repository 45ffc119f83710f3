/*
 * Carries the outcome of a transaction request as eight string values, each exposed through a
 * property that a data-contract serializer reads and writes under the name in its DataMember
 * attribute.
 */
namespace AndroidImportService
{
    using System.Runtime.Serialization;

    /// <summary>
    /// With DataContract, only members marked DataMember are serialized, so the private backing
    /// fields below are reached only through their properties.
    /// </summary>
    [DataContract()]
    public class IFTPTransaction_MBREF_Result
    {
        /// <summary>
        /// Every value, including amount and expiry date, stays as raw text with no parsing or
        /// validation, and stays null when absent from the input.
        /// </summary>
        private string amount;
        private string entity;
        private string expiryDate;
        private string message;
        private string orderId;
        private string reference;
        private string requestId;
        private string status;

        /// <summary>
        /// The explicit Name fixes the serialized key, so renaming a property leaves the wire
        /// format unchanged.
        /// </summary>
        [DataMember(Name = "Amount")]
        public string Amount
        {
            get { return this.amount; }
            set { this.amount = value; }
        }

        [DataMember(Name = "Entity")]
        public string Entity
        {
            get { return this.entity; }
            set { this.entity = value; }
        }

        [DataMember(Name = "ExpiryDate")]
        public string ExpiryDate
        {
            // Because this is a string, no date format is checked or converted here.
            get { return this.expiryDate; }
            set { this.expiryDate = value; }
        }

        [DataMember(Name = "Message")]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        [DataMember(Name = "OrderId")]
        public string OrderId
        {
            get { return this.orderId; }
            set { this.orderId = value; }
        }

        [DataMember(Name = "Reference")]
        public string Reference
        {
            get { return this.reference; }
            set { this.reference = value; }
        }

        [DataMember(Name = "RequestId")]
        public string RequestId
        {
            get { return this.requestId; }
            set { this.requestId = value; }
        }

        [DataMember(Name = "Status")]
        public string Status
        {
            get { return this.status; }
            set { this.status = value; }
        }
    }
}
