// Stand-in for the local medicines-verification (MVO) communications service (AppComInterface:
// ProcessRecords). The real service forwards the queued MVO_Movimentos of a database to the national
// verification system; that system can't be reached here, so this one takes the request (1 = accepted,
// 0 = no server or database named), records it in <dataDir>/requests.log and sends nothing on.
//
//   MvoService.exe <port> <dataDir> [path]
//     WCF service (BasicHttpBinding): http://127.0.0.1:<port>/<path>, path AppComInterface unless given
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace Stubs.MvoService
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "AppComInterface")]
    public interface IAppComInterface
    {
        [OperationContract(Action = "http://tempuri.org/AppComInterface/ProcessRecords", ReplyAction = "http://tempuri.org/AppComInterface/ProcessRecordsResponse")]
        int ProcessRecords(string SQLServer, string DbName, string Uid);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class AppCom : IAppComInterface
    {
        private readonly string m_log;

        public AppCom(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            m_log = Path.Combine(dataDir, "requests.log");
        }

        public int ProcessRecords(string SQLServer, string DbName, string Uid)
        {
            int result = (string.IsNullOrEmpty(SQLServer) || string.IsNullOrEmpty(DbName)) ? 0 : 1;
            string line = string.Format("{0:yyyy-MM-ddTHH:mm:ss}\tProcessRecords\t{1}\t{2}\t{3}\t{4}", DateTime.UtcNow, SQLServer, DbName, Uid, result);
            File.AppendAllText(m_log, line + Environment.NewLine);
            Console.WriteLine(line);
            return result;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MvoService.exe <port> <dataDir> [path]");
                return 2;
            }
            int port = int.Parse(args[0]);
            string dataDir = Path.GetFullPath(args[1]);
            string path = args.Length > 2 ? args[2].Trim('/') : "AppComInterface";
            string url = string.Format("http://127.0.0.1:{0}/{1}", port, path);

            ServiceHost host = new ServiceHost(new AppCom(dataDir), new Uri(url));
            host.AddServiceEndpoint(typeof(IAppComInterface), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);
            host.Open();

            Console.WriteLine("MvoService: {0}, log {1}", url, Path.Combine(dataDir, "requests.log"));
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Close();
            return 0;
        }
    }
}
