using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The service as the devices reach it: AndroidImport hosted on a ServiceHost opened the way 002 opens it
    /// (EAndroidTransf.OnStart), called through a channel built from IAndroidImport.
    /// </summary>
    [Collection("Settings file")]
    public class ServiceContractTests : IClassFixture<Support.SqlServerFixture>, IDisposable
    {
        private readonly string m_base = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tordarex_wcf_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Support.SqlServerFixture m_sql;

        public ServiceContractTests(Support.SqlServerFixture sql)
        {
            m_sql = sql;
            MainMod.FilePath = m_base;
        }

        public void Dispose()
        {
            MainMod.FilePath = null;
            try { Directory.Delete(m_base, true); } catch (IOException) { }
        }

        [Fact]
        public void OperationsAnswerThroughTheContractOnTheHostOf002()
        {
            int port = Support.StandIn.FreePort();
            ServiceHost host = new ServiceHost(typeof(AndroidImportService.AndroidImport), new Uri(string.Format("http://127.0.0.1:{0}/AndroidImportService", port)));
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);
            BasicHttpBinding binding = Binding002();
            host.AddServiceEndpoint(typeof(IAndroidImport), binding, "");
            ServiceBehaviorAttribute bh = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            bh.ConcurrencyMode = ConcurrencyMode.Multiple;
            bh.InstanceContextMode = InstanceContextMode.PerCall;
            bh.IncludeExceptionDetailInFaults = true;
            // Mono's ServiceHost.Open leaves an ambient transaction on the thread that opens a service with
            // TransactionScopeRequired operations (WELIC_/VLIC_LicCheckIn, LicLogoff): open it on a thread of its own
            // so that the test threads stay clean.
            Exception error = null;
            Thread opener = new Thread(() => { try { host.Open(); } catch (Exception e) { error = e; } });
            opener.Start();
            opener.Join();
            Assert.Null(error);
            try
            {
                ChannelFactory<IAndroidImport> factory = new ChannelFactory<IAndroidImport>(Binding002(), new EndpointAddress(host.BaseAddresses[0]));
                IAndroidImport svc = factory.CreateChannel();

                Assert.Equal("20260226", svc.ServiceVersion());

                // A device pushes a file in two chunks (SendFileChunk's job test).
                Assert.Equal("0", svc.SendFileChunk("wcf.db3", 0, 3, new byte[] { 1, 2, 3 }));
                Assert.Equal("0", svc.SendFileChunk("wcf.db3", 3, 2, new byte[] { 4, 5 }));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(m_base, "wcf.db3")));

                // The temporary transfer file (SQLToSQLite_AUtilTempTransf): its forwarder reads the request while serving it.
                string[] part = svc.SQLToSQLite_AUtilTempTransf("142536", m_sql.Server, "master", "sa", "sa").Split('|');
                Assert.Equal(new FileInfo(Path.Combine(m_base, part[0])).Length.ToString(), part[1]);

                ((IClientChannel)svc).Close();
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>The binding settings of EAndroidTransf.OnStart.</summary>
        private static BasicHttpBinding Binding002()
        {
            BasicHttpBinding b = new BasicHttpBinding();
            System.Xml.XmlDictionaryReaderQuotas quotas = new System.Xml.XmlDictionaryReaderQuotas();
            quotas.MaxStringContentLength = int.MaxValue;
            quotas.MaxArrayLength = int.MaxValue;
            quotas.MaxBytesPerRead = int.MaxValue;
            quotas.MaxDepth = int.MaxValue;
            quotas.MaxNameTableCharCount = int.MaxValue;
            b.ReaderQuotas = quotas;
            b.MaxBufferSize = int.MaxValue;
            b.MaxReceivedMessageSize = int.MaxValue;
            b.MaxBufferPoolSize = long.MaxValue;
            b.SendTimeout = TimeSpan.FromMinutes(30);
            b.ReceiveTimeout = TimeSpan.FromMinutes(30);
            b.OpenTimeout = TimeSpan.FromMinutes(30);
            b.TransferMode = TransferMode.Buffered;
            b.CloseTimeout = TimeSpan.FromMinutes(30);
            return b;
        }
    }
}
