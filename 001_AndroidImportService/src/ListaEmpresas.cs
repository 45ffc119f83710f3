/*
 * Data contract with three string properties, ID, NomeEmpresa and Contribuinte, each marked
 * [DataMember] so DataContract serializers read and write them.
 */
#pragma warning disable 1591

using System;
using System.Runtime.Serialization;

namespace AndroidImportService
{
    [DataContract]
    public class ListaEmpresas
    {
        /// <summary>
        /// Fields start as empty strings, so an instance made with the parameterless constructor
        /// serializes empty values rather than nulls.
        /// </summary>
        String id = "", contribuinte = "";
        String nomeemp = "";

        public ListaEmpresas()
        {

        }

        public ListaEmpresas(String iID, String iNomeEmpresa, String iContrib)
        {
            id = iID;
            nomeemp = iNomeEmpresa;
            contribuinte = iContrib;
        }

        [DataMember]
        public String ID
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public String NomeEmpresa
        {
            get { return nomeemp; }
            set { nomeemp = value; }
        }

        [DataMember]
        public String Contribuinte
        {
            get { return contribuinte; }
            set { contribuinte = value; }
        }
    }
}
