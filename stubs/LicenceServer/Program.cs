// Stand-in for the online licence web service (wsLicencasSoap: pode_update_lic, update_lic_refresh,
// update_lic_done, Licenca, AplicacoesImagens). It always refuses: no licence update is granted and no
// licence is handed out. Every request is appended to <dataDir>/requests.log.
//
//   LicenceServer.exe <port> <dataDir>
//     SOAP service: http://127.0.0.1:<port>/wsLicencas.asmx
// The UpdateServer stand-in hosts this same service beside Actualizacoes.asmx, as the code reaches both
// under one web-service address (the JalridorURL setting).
using System;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace Stubs.LicenceServer
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "wsLicencasSoap")]
    public interface IwsLicencasSoap
    {
        [OperationContract(Action = "http://tempuri.org/update_lic_refresh", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        int update_lic_refresh();

        [OperationContract(Action = "http://tempuri.org/pode_update_lic", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string pode_update_lic(string hid, string resp, string appid, string versao, string dataexe);

        [OperationContract(Action = "http://tempuri.org/update_lic_done", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        bool update_lic_done(string hid, string pid, string resp);

        [OperationContract(Action = "http://tempuri.org/Licenca", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataSet Licenca(string i, int p);

        [OperationContract(Action = "http://tempuri.org/AplicacoesImagens", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataSet AplicacoesImagens(int p);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class Licencas : IwsLicencasSoap
    {
        private readonly string m_log;

        public Licencas(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            m_log = Path.Combine(dataDir, "requests.log");
        }

        private void Log(string op, params object[] args)
        {
            string line = string.Format("{0:yyyy-MM-ddTHH:mm:ss}\t{1}\t{2}\trefused", DateTime.UtcNow, op, string.Join("\t", args));
            File.AppendAllText(m_log, line + Environment.NewLine);
            Console.WriteLine(line);
        }

        /// <summary>No interval of its own: -1 leaves the caller's check interval as it is.</summary>
        public int update_lic_refresh()
        {
            Log("update_lic_refresh");
            return -1;
        }

        /// <summary>An empty code: no licence update is granted to this installation.</summary>
        public string pode_update_lic(string hid, string resp, string appid, string versao, string dataexe)
        {
            Log("pode_update_lic", hid, appid, versao, dataexe);
            return "";
        }

        public bool update_lic_done(string hid, string pid, string resp)
        {
            Log("update_lic_done", hid, pid);
            return false;
        }

        /// <summary>No licence is handed out.</summary>
        public DataSet Licenca(string i, int p)
        {
            Log("Licenca", i, p);
            return null;
        }

        public DataSet AplicacoesImagens(int p)
        {
            Log("AplicacoesImagens", p);
            return null;
        }
    }

    public static class Program
    {
        /// <summary>Hosts the refusing licence service at url (also used by the UpdateServer stand-in).</summary>
        public static ServiceHost Open(string url, string dataDir)
        {
            ServiceHost host = new ServiceHost(new Licencas(dataDir), new Uri(url));
            host.AddServiceEndpoint(typeof(IwsLicencasSoap), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: LicenceServer.exe <port> <dataDir>");
                return 2;
            }
            int port = int.Parse(args[0]);
            string dataDir = Path.GetFullPath(args[1]);
            string url = string.Format("http://127.0.0.1:{0}/wsLicencas.asmx", port);
            ServiceHost host = Open(url, dataDir);

            Console.WriteLine("LicenceServer: {0}, log {1}", url, Path.Combine(dataDir, "requests.log"));
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
            return 0;
        }
    }
}
