/*
 * Data contract holding a message's id, receiver and sender together with free-text error
 * information, for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace AndroidImportService
{
    [DataContract]
    public class ChangeQueuedToError
    {
        public ChangeQueuedToError()
        {
        }

        [DataMember]
        public string MessageId { get; set; }

        [DataMember]
        public string Receiver { get; set; }

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public string ErrorInformation { get; set; }
    }
}
