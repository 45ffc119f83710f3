using System;
using System.ServiceModel;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Client of the online licence web service (wsLicencas.asmx under the JalridorURL
        /// setting).
        /// </summary>
        public static JALRIDORWebService.wsLicencasSoapClient BuildWsJalridorLicencasClient()
        {
            string address = WebServiceAddress("wsLicencas.asmx");
            return new JALRIDORWebService.wsLicencasSoapClient(BuildSoapBinding(address, TimeSpan.FromMinutes(2)), new EndpointAddress(address));
        }
    }
}
