// Stand-in for the update/version web service (ActualizacoesSoap: GetServiceVersions, GetDVersions,
// GetFileDateTime) and for the web folder the updates are downloaded from. It answers from the
// packages, services and files held in its data folder.
//
//   UpdateServer.exe <port> <dataDir> [basePath]
//     SOAP service: http://127.0.0.1:<port>/<basePath>Actualizacoes.asmx
//     licences:     http://127.0.0.1:<port>/<basePath>wsLicencas.asmx  (the LicenceServer stand-in: always
//                   refuses; log in <dataDir>/licences/requests.log), as both pages sit under one address
//     files:        http://127.0.0.1:<port>/<path>  ->  <dataDir>/www/<path>
//   With the JalridorURL setting http://127.0.0.1:<port>/pda/Android/ and basePath pda/Android/, the
//   service's update file is www/pda/Android/AndroidImportService/<file> and an app's package is
//   www/pda/Android/<app>.apk.
//
//   <dataDir>/services/<ServiceName>.txt   ServiceVersion=<version>
//   <dataDir>/packages/<PackageName>.txt   PackageVersion=, Parent=, ParentVersion=, MinSrvVersion=
//   <dataDir>/www/...                      files served over HTTP; GetFileDateTime gives their UTC time
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace Stubs.UpdateServer
{
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "ActualizacoesSoap")]
    public interface IActualizacoesSoap
    {
        [OperationContract(Action = "http://tempuri.org/GetDVersions", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable GetDVersions(int pp, string adpackage);

        [OperationContract(Action = "http://tempuri.org/GetServiceVersions", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        DataTable GetServiceVersions(int pp, string sname);

        [OperationContract(Action = "http://tempuri.org/GetFileDateTime", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        string GetFileDateTime(int pp, string FileName);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Actualizacoes : IActualizacoesSoap
    {
        private readonly string m_dataDir;

        public Actualizacoes(string dataDir)
        {
            m_dataDir = dataDir;
        }

        public string WwwDir
        {
            get { return Path.Combine(m_dataDir, "www"); }
        }

        /// <summary>
        /// One row per package file (all of them when adpackage is empty). An unknown package gives
        /// a single row with only Error set, which is how the callers tell it apart.
        /// </summary>
        public DataTable GetDVersions(int pp, string adpackage)
        {
            DataTable dt = new DataTable("DVersions");
            dt.Columns.Add("PackageName", typeof(string));
            dt.Columns.Add("PackageVersion", typeof(string));
            dt.Columns.Add("Parent", typeof(string));
            dt.Columns.Add("ParentVersion", typeof(string));
            dt.Columns.Add("MinSrvVersion", typeof(string));
            dt.Columns.Add("Error", typeof(string));

            string wanted = (adpackage ?? "").Trim().ToLower();
            string dir = Path.Combine(m_dataDir, "packages");
            if (Directory.Exists(dir))
            {
                string[] files = Directory.GetFiles(dir, "*.txt");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    if (wanted.Length > 0 && !name.ToLower().Equals(wanted))
                    {
                        continue;
                    }
                    Dictionary<string, string> v = ReadValues(f);
                    dt.Rows.Add(name, Get(v, "PackageVersion"), Get(v, "Parent"), Get(v, "ParentVersion"), Get(v, "MinSrvVersion"), "");
                }
            }
            if (wanted.Length > 0 && dt.Rows.Count == 0)
            {
                dt.Rows.Add("", "", "", "", "", string.Format("Pacote desconhecido: {0}", adpackage));
            }
            return dt;
        }

        /// <summary>
        /// The version held for the service sname, one row, or no row when the server holds none.
        /// </summary>
        public DataTable GetServiceVersions(int pp, string sname)
        {
            DataTable dt = new DataTable("ServiceVersions");
            dt.Columns.Add("ServiceName", typeof(string));
            dt.Columns.Add("ServiceVersion", typeof(string));

            string dir = Path.Combine(m_dataDir, "services");
            string wanted = (sname ?? "").Trim().ToLower();
            if (Directory.Exists(dir) && wanted.Length > 0)
            {
                foreach (string f in Directory.GetFiles(dir, "*.txt"))
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    if (name.ToLower().Equals(wanted))
                    {
                        dt.Rows.Add(name, Get(ReadValues(f), "ServiceVersion"));
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Last write time (UTC, yyyy-MM-ddTHH:mm:ss) of www/FileName, or "" when the file is not held.
        /// </summary>
        public string GetFileDateTime(int pp, string FileName)
        {
            string path = LocalPath(FileName);
            if (path == null || !File.Exists(path))
            {
                return "";
            }
            return File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a relative name ("a/b/c.exe") to its file under www, or null when it leaves www.
        /// </summary>
        public string LocalPath(string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return null;
            }
            string root = Path.GetFullPath(WwwDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string rel = relative.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
        }

        private static Dictionary<string, string> ReadValues(string file)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : "";
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <dataDir> [basePath]");
                return 2;
            }
            int port = int.Parse(args[0]);
            string dataDir = Path.GetFullPath(args[1]);
            string basePath = args.Length > 2 ? args[2].Trim('/') : "";
            string baseUrl = string.Format("http://127.0.0.1:{0}/", port);
            string pagesUrl = baseUrl + (basePath.Length > 0 ? basePath + "/" : "");

            Actualizacoes service = new Actualizacoes(dataDir);
            ServiceHost host = new ServiceHost(service, new Uri(pagesUrl + "Actualizacoes.asmx"));
            host.AddServiceEndpoint(typeof(IActualizacoesSoap), new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);
            host.Open();
            ServiceHost licences = Stubs.LicenceServer.Program.Open(pagesUrl + "wsLicencas.asmx", Path.Combine(dataDir, "licences"));

            HttpListener files = new HttpListener();
            files.Prefixes.Add(baseUrl);
            files.Start();
            new Thread(() => ServeFiles(files, service)) { IsBackground = true }.Start();

            Console.WriteLine("UpdateServer: {0}Actualizacoes.asmx, {0}wsLicencas.asmx, files from {1}", pagesUrl, service.WwwDir);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            files.Stop();
            licences.Close();
            host.Close();
            return 0;
        }

        private static void ServeFiles(HttpListener listener, Actualizacoes service)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    string path = service.LocalPath(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath));
                    if (ctx.Request.HttpMethod != "GET" || path == null || !File.Exists(path))
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    else
                    {
                        byte[] data = File.ReadAllBytes(path);
                        ctx.Response.ContentType = "application/octet-stream";
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(path).ToString("R");
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    Console.WriteLine("GET {0} {1}", ctx.Request.Url.AbsolutePath, ctx.Response.StatusCode);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }
    }
}
