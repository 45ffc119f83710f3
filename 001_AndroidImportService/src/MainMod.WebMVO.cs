using System;
using System.ServiceModel;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Client of the medicines-verification communications service at the server and port
        /// of the company's MVO settings (http://server:port/AppComInterface).
        /// </summary>
        public static wcfMVOClient.AppComInterfaceClient BuildWsMVOClient(string server, int port)
        {
            string address = string.Format("http://{0}:{1}/AppComInterface", server.Trim(), port);
            return new wcfMVOClient.AppComInterfaceClient(BuildSoapBinding(address, TimeSpan.FromMinutes(5)), new EndpointAddress(address));
        }
    }
}
