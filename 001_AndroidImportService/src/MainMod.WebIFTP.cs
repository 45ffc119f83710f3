using System;
using System.ServiceModel;

namespace AndroidImportService
{
    public static partial class MainMod
    {

        /// <summary>
        /// Client of the MB WAY payment web service at the endpoint of the payment settings, with
        /// the given timeout in milliseconds.
        /// </summary>
        public static IFTP_MbWay.IfthenPayMBWSoapClient CreateIFTP_MBWAY_Client(int timeoutMs, string endpoint)
        {
            string address = (endpoint ?? "").Trim();
            return new IFTP_MbWay.IfthenPayMBWSoapClient(BuildSoapBinding(address, TimeSpan.FromMilliseconds(timeoutMs)), new EndpointAddress(address));
        }
    }
}
