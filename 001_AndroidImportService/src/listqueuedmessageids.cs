/*
 * Data contracts for the queued-message listing reply, read with DataContractJsonSerializer: a
 * validity flag, result code and errors, plus a nested list of message id, receiver and sender
 * triples. The triple type also serves as the request body when a message is marked as processed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AndroidImportService
{
    [DataContract]
    public class ListQueuedMessageIds_MessageId
    {
        [DataMember]
        public string MessageId { get; set; }

        [DataMember]
        public string Receiver { get; set; }

        [DataMember]
        public string Sender { get; set; }
    }

    [DataContract]
    public class ListQueuedMessageIds_ResultData
    {
        [DataMember]
        public IList<ListQueuedMessageIds_MessageId> MessageIds { get; set; }
    }

    [DataContract]
    public class ListQueuedMessageIds
    {
        [DataMember]
        public IList<Saphety_ResultError> Errors { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public int ResultCode { get; set; }

        [DataMember]
        public ListQueuedMessageIds_ResultData ResultData { get; set; }
    }
}
