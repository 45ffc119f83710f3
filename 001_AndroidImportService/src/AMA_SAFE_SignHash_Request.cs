/*
 * Request body for a sign-hash call. Its client data has only clientName and processId, with no
 * document names as in the authorize request. Alongside the credential ID and hashes, it adds the
 * sad string and a signAlgo name.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AndroidImportService
{
    [DataContract]
    class AMA_SAFE_ClientData
    {
        [DataMember(Name = "clientName")] public string clientName { get; set; }
        [DataMember(Name = "processId")] public string processId { get; set; }
    }

    [DataContract]
    class AMA_SAFE_SignHash_Request
    {
        [DataMember(Name = "clientData")] public AMA_SAFE_ClientData clientData { get; set; }
        [DataMember(Name = "credentialID")] public string credentialID { get; set; }
        [DataMember(Name = "hashes")] public IList<string> hashes { get; set; }
        [DataMember(Name = "sad")] public string sad { get; set; }
        [DataMember(Name = "signAlgo")] public string signAlgo { get; set; }
    }
}
