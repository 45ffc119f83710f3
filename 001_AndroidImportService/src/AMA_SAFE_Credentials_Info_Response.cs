/*
 * Response contract for credential information, split into a nested key object, a nested cert
 * object holding a list of certificate strings, and the top-level authMode and multisign members.
 * Each member is serialized under its DataMember name.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace AndroidImportService
{
    [DataContract]
    class AMA_SAFE_Credentials_Info_Key
    {
        [DataMember(Name = "status")] public string status { get; set; }
        [DataMember(Name = "algo")] public string algo { get; set; }
        /// <summary>
        /// len is typed as a string rather than a number, so any arithmetic on it needs parsing
        /// first.
        /// </summary>
        [DataMember(Name = "len")] public string len { get; set; }
    }

    [DataContract]
    class AMA_SAFE_Credentials_Info_Cert
    {
        [DataMember(Name = "certificates")] public IList<string> certificates { get; set; }
    }

    [DataContract]
    class AMA_SAFE_Credentials_Info_Response
    {
        [DataMember(Name = "key")] public AMA_SAFE_Credentials_Info_Key key { get; set; }
        [DataMember(Name = "cert")] public AMA_SAFE_Credentials_Info_Cert cert { get; set; }
        [DataMember(Name = "authMode")] public string authMode { get; set; }
        [DataMember(Name = "multisign")] public int multisign { get; set; }
    }
}
