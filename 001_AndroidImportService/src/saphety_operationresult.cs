/*
 * Data contracts for the service's JSON envelope: a result that carries a validity flag, error
 * entries, a result code and message data. The message data type is used both as the upload body
 * and as the content of a fetched message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AndroidImportService
{
    [DataContract]
    public class Saphety_ResultError
    {
        public Saphety_ResultError()
        {
        }

        /// <summary>
        /// Used for locally raised errors and starts with an empty explanation list.
        /// DataContractJsonSerializer calls no constructor, so a deserialized entry without that
        /// field has a null list.
        /// </summary>
        public Saphety_ResultError(string field, string description)
        {
            Field = field;
            Description = description;
            ExplanationValues = new List<string>();
        }

        [DataMember(Name = "Field", IsRequired = false)]
        public string Field { get; set; }

        [DataMember(Name = "Description", IsRequired = false)]
        public string Description { get; set; }

        [DataMember(Name = "ExplanationValues", IsRequired = false)]
        public IList<string> ExplanationValues { get; set; }
    }

    [DataContract]
    public class Saphety_OperationResult
    {
        /// <summary>
        /// Required, so a reply lacking IsValid fails to deserialize and the calling method returns
        /// -3.
        /// </summary>
        [DataMember(Name = "IsValid", IsRequired = true)]
        public bool IsValid { get; set; }

        [DataMember(Name = "Errors", IsRequired = false)]
        public IList<Saphety_ResultError> Errors { get; set; }

        [DataMember(Name = "ResultData", IsRequired = false)]
        public Saphety_MessageData ResultData { get; set; }

        /// <summary>
        /// Defaults to 0 when absent, which the calling methods treat as failure because they
        /// require 200.
        /// </summary>
        [DataMember(Name = "ResultCode", IsRequired = false)]
        public int ResultCode { get; set; }
    }

    [DataContract]
    public class Saphety_MessageData
    {
        [DataMember(Name = "Sender", IsRequired = false)]
        public string Sender { get; set; }

        [DataMember(Name = "Receiver", IsRequired = false)]
        public string Receiver { get; set; }

        [DataMember(Name = "ContentType", IsRequired = false)]
        public string ContentType { get; set; }

        [DataMember(Name = "Base64Data", IsRequired = false)]
        public string Base64Data { get; set; }

        [DataMember(Name = "MessageId", IsRequired = false)]
        public string MessageId { get; set; }

        [DataMember(Name = "Filename", IsRequired = false)]
        public string Filename { get; set; }
    }
}
