/*
 * Response contract that returns the signatures as a list of strings under the member name
 * signatures.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AndroidImportService
{
    [DataContract]
    class AMA_SAFE_SignHash_Response
    {
        [DataMember(Name = "signatures")] public IList<string> signatures { get; set; }
    }
}
