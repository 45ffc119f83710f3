/*
 * Request body for an authorize call: a nested client-data object under clientData, plus a
 * credential ID, a list of hashes and an integer signature count. Each member is serialized under
 * the name given in its DataMember attribute.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AndroidImportService
{
    [DataContract]
    class AMA_SAFE_Authorize_ClientData
    {
        [DataMember(Name = "clientName")] public string clientName { get; set; }
        [DataMember(Name = "documentNames")] public IList<string> documentNames { get; set; }
        [DataMember(Name = "processId")] public string processId { get; set; }
    }

    [DataContract]
    class AMA_SAFE_Authorize_Request
    {
        [DataMember(Name = "clientData")] public AMA_SAFE_Authorize_ClientData clientData { get; set; }
        [DataMember(Name = "credentialID")] public string credentialID { get; set; }
        [DataMember(Name = "hashes")] public IList<string> hashes { get; set; }
        [DataMember(Name = "numSignatures")] public int numSignatures { get; set; }
    }
}
