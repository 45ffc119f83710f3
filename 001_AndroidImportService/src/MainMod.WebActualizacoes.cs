using System;
using System.ServiceModel;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Client of the update web service (Actualizacoes.asmx under the JalridorURL setting),
        /// which the service's update timer asks for the service's versions and files.
        /// </summary>
        public static wsActualizacoes.ActualizacoesSoapClient BuildWsJalridorActualizacoesClient()
        {
            string address = WebServiceAddress("Actualizacoes.asmx");
            return new wsActualizacoes.ActualizacoesSoapClient(BuildSoapBinding(address, TimeSpan.FromMinutes(30)), new EndpointAddress(address));
        }

        /// <summary>
        /// Client of the same update web service (GetElsifURL), which the devices' requests ask
        /// for application packages and their versions.
        /// </summary>
        public static wsActualizacoes.ActualizacoesSoapClient BuildWsElsifActualizacoesClient()
        {
            return BuildWsJalridorActualizacoesClient();
        }
    }
}
