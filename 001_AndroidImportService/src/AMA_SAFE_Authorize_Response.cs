/*
 * Response contract with one string member, serialized under the name sad.
 */
using System.Runtime.Serialization;

namespace AndroidImportService
{
    [DataContract]
    class AMA_SAFE_Authorize_Response
    {
        [DataMember(Name = "sad")] public string sad { get; set; }
    }
}
