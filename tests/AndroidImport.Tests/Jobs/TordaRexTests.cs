/*
 * Tests of the service's licence seats, legacy seller transfers, app updates and key exchange, run
 * against one SQL Server fixture per class. TordaRexServer builds the ERP database and a licence
 * database once, and each test instance works in its own temporary folder, which the constructor
 * installs as MainMod.FilePath and settingsdir and Dispose clears. Tests change static MainMod and
 * ModTordaRexLic state, so the class sits in the "Settings file" collection and each test puts
 * those statics back in a finally block. Seat tests build a registered seat by reflection
 * (HoldSeat) and count seats by the temp-table names in tempdb (SeatsHeld).
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The SQL Server stand-in with the ERP database of these tests and a licence database (EuroUpdates).</summary>
    public sealed class TordaRexServer : IDisposable
    {
        /// <summary>
        /// Name of the ERP database that every test of the class reads and writes; it is created
        /// once and shared by all tests.
        /// </summary>
        public const string Erp = "TR_ERP";
        /// <summary>
        /// Owned by this fixture and disposed in Dispose, so the server lives as long as the test
        /// class.
        /// </summary>
        public readonly SqlServerFixture Sql = new SqlServerFixture();

        public TordaRexServer()
        {
            // The ERP database must be created first: the DROP TABLE sent to it below needs its
            // Licenca table to exist already.
            Sql.CreateDatabase(Erp);
            // The licence as the licence server keeps it: the encrypted document that only the maker's component opens.
            const string licence = "CREATE TABLE Licenca (NumRegisto int IDENTITY(1,1) NOT NULL, Licenca text NULL, PropoeActLic int NULL, LastCheckUpdate datetime NULL) "
                + "INSERT INTO Licenca (Licenca) VALUES ('<Licenca><id>A1</id><ver>8</ver><data>c2VhbGVk</data></Licenca>')";
            // The licence database is not made by CreateDatabase, so it is created by hand on
            // master before its table is added.
            Sql.Execute("master", "CREATE DATABASE EuroUpdates");
            Sql.Execute("EuroUpdates", licence);
            // The ERP's own Licenca table is dropped and rebuilt with the same script, so both
            // databases hold the same single licence row.
            Sql.Execute(Erp, "DROP TABLE Licenca " + licence);
        }

        public void Dispose()
        {
            // Disposing the fixture releases the server and both databases once the whole class
            // has run.
            Sql.Dispose();
        }
    }

    /// <summary>
    /// Regions "ServiceVersion" (tested through the WCF channel, ServiceContractTests), "TORDAREX Novo" (licence
    /// seats), "TORDAREX Antigo" (all but the file transport: FileTransferTests) and "Funções para Forcar Download
    /// Licenças TordaRex".
    /// </summary>
    [Collection("Settings file")]
    public class TordaRexTests : IClassFixture<TordaRexServer>, IDisposable
    {
        /// <summary>
        /// Used to reach private instance members: FenraTroLic's connection and name fields,
        /// ContaAppLogged and the service's timer handler.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly TordaRexServer m_srv;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder
        /// and no test sees another's files.
        /// </summary>
        private readonly string m_base = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tordarex_tr_" + Guid.NewGuid().ToString("N"))).FullName;

        public TordaRexTests(TordaRexServer srv)
        {
            m_srv = srv;
            // The service writes device databases and downloaded packages under FilePath, which is
            // why the tests look for their files in m_base.
            MainMod.FilePath = m_base;
            MainMod.settingsdir = m_base;
        }

        public void Dispose()
        {
            // Statics are cleared so a later class doesn't inherit this folder or an update server
            // URL that no longer answers.
            MainMod.FilePath = null;
            MainMod.settingsdir = null;
            MainMod.JalridorURL = null;
            // Only IOException is swallowed, for files still held open; any other failure of the
            // delete still fails the test.
            try { Directory.Delete(m_base, true); } catch (IOException) { }
        }

        /// <summary>
        /// Server has the "host,port" form; OpenConnections relies on the port after the comma.
        /// </summary>
        private string Server { get { return m_srv.Sql.Server; } }

        // ---------------------------------------------------------------- TORDAREX Novo: licence seats

        [Fact]
        public void SeatsAndDeviceChecksAreRefusedWithoutALicenceTheComponentOpens()
        {
            // The licence server settings are static, so they are saved here and restored in
            // finally for the tests that follow.
            string s = ModTordaRexLic.m_SQLServer, l = ModTordaRexLic.m_SQLLogin, p = ModTordaRexLic.m_SQLPassword;
            try
            {
                AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
                ModTordaRexLic.m_SQLServer = Server; // the licence server WELIC_Init relies on
                ModTordaRexLic.m_SQLLogin = "sa";
                ModTordaRexLic.m_SQLPassword = "sa";
                // Each init answers 0 because the licence document can't be opened, and none of
                // them may add a seat for its terminal.
                Assert.Equal(0, svc.WELIC_Init(Server, TordaRexServer.Erp, "sa", "sa", 1, "", "TR-G1"));
                Assert.Equal(0, svc.WELIC_Init_App("app.exe", "GES123", Server, "sa", "sa", Server, "sa", "sa", 1, "", "TR-G2"));
                Assert.Equal(0, svc.VLIC_Init(Server, TordaRexServer.Erp, "sa", "sa", 1, "", "TR-G3"));
                // The "TR-G" ids belong only to this test, so any entry with that prefix would
                // mean a seat was granted.
                Assert.DoesNotContain(MainMod.m_listaLics, x => x.id.StartsWith("TR-G"));
                Assert.DoesNotContain(MainMod.m_listaLics_Verba, x => x.id.StartsWith("TR-G"));

                Assert.StartsWith("exp_", svc.CheckReg(Server, "sa", "sa", "DEV1", "GES123"));
                Assert.StartsWith("exp_Licença inválida", svc.CheckRegVerba(Server, TordaRexServer.Erp, "sa", "sa", "DEV1", "0"));
            }
            finally
            {
                ModTordaRexLic.m_SQLServer = s;
                ModTordaRexLic.m_SQLLogin = l;
                ModTordaRexLic.m_SQLPassword = p;
            }
        }

        [Fact]
        public void WELIC_LicCheckIn_RenewsTheTerminalsSeat()
        {
            // The last check-in is set 100 s back, so a renewal shows as a check-in less than 10 s
            // old.
            MainMod.ListaLics seat = new MainMod.ListaLics(new FenraTroLic(), "TR-CI1") { lastCheckin = DateTime.Now.AddSeconds(-100) };
            MainMod.m_listaLics.Add(seat);
            try
            {
                new AndroidImportService.AndroidImport().WELIC_LicCheckIn("TR-CI1");
                Assert.True((DateTime.Now - seat.lastCheckin).TotalSeconds < 10);
            }
            finally
            {
                MainMod.m_listaLics.Remove(seat);
            }
        }

        [Fact]
        public void WELIC_LicLogoff_FreesTheSeatOnTheLicenceServer()
        {
            FenraTroLic lic = new FenraTroLic();
            // The licence server connection is kept so the test can check that logoff closes it.
            SqlConnection holder = HoldSeat(lic, "WELICGES123TRLO1");
            MainMod.m_listaLics.Add(new MainMod.ListaLics(lic, "TR-LO1"));

            new AndroidImportService.AndroidImport().WELIC_LicLogoff("TR-LO1");

            Assert.DoesNotContain(MainMod.m_listaLics, x => x.id == "TR-LO1");
            Assert.Equal(System.Data.ConnectionState.Closed, holder.State);
            // The temp table names start with "#", so the count uses the "#" prefix.
            Assert.Equal(0, SeatsHeld("#WELICGES123TRLO1"));
        }

        [Fact]
        public void VLIC_LicCheckIn_RenewsTheTerminalsSeat()
        {
            MainMod.ListaLicsVerba seat = new MainMod.ListaLicsVerba(new CVerbaLic(), "TR-CI2") { lastCheckin = DateTime.Now.AddSeconds(-100) };
            MainMod.m_listaLics_Verba.Add(seat);
            try
            {
                new AndroidImportService.AndroidImport().VLIC_LicCheckIn("TR-CI2");
                Assert.True((DateTime.Now - seat.lastCheckin).TotalSeconds < 10);
            }
            finally
            {
                MainMod.m_listaLics_Verba.Remove(seat);
            }
        }

        [Fact]
        public void VLIC_LicLogoff_FreesTheSeatOnTheLicenceServer()
        {
            CVerbaLic lic = new CVerbaLic();
            // The name carries application "0", the form a VLIC seat is registered under.
            HoldSeat(lic, "WELIC0TRLO2");
            MainMod.m_listaLics_Verba.Add(new MainMod.ListaLicsVerba(lic, "TR-LO2"));

            new AndroidImportService.AndroidImport().VLIC_LicLogoff("TR-LO2");

            Assert.DoesNotContain(MainMod.m_listaLics_Verba, x => x.id == "TR-LO2");
            Assert.Equal(0, SeatsHeld("#WELIC0TRLO2"));
        }

        [Fact]
        public void AVerbaSeatCountsAgainstTheLicencesSeats()
        {
            string s = ModTordaRexLic.m_SQLServer, l = ModTordaRexLic.m_SQLLogin, p = ModTordaRexLic.m_SQLPassword;
            CVerbaLic held = new CVerbaLic();
            FenraTroLic other = new FenraTroLic();
            try
            {
                ModTordaRexLic.m_SQLServer = Server; // the licence server the seats are counted on
                ModTordaRexLic.m_SQLLogin = "sa";
                ModTordaRexLic.m_SQLPassword = "sa";
                // A seat as VLIC_Init registers it (RegistaPosto, behind the licence check): application "0", login time, machine.
                HoldSeat(held, "WELIC0_____20261213093000" + Environment.MachineName);
                // The second seat belongs to another application (GES123) and must not add to the
                // count.
                HoldSeat(other, "WELICGES12320261213093000TRVS1");
                // The count RegistaPosto holds against the application's seats before it grants one.
                Assert.Equal(1, typeof(FenraTroLic).GetMethod("ContaAppLogged", Members).Invoke(new CVerbaLic(), null));
            }
            finally
            {
                // KillReg ends both seats even when the assert fails, so their temp tables don't
                // linger on the shared server.
                held.KillReg();
                other.KillReg();
                ModTordaRexLic.m_SQLServer = s;
                ModTordaRexLic.m_SQLLogin = l;
                ModTordaRexLic.m_SQLPassword = p;
            }
        }

        [Fact]
        public void WELIC_Init_App_AnswersOkForATerminalThatAlreadyHoldsASeat()
        {
            MainMod.ListaLics seat = new MainMod.ListaLics(new FenraTroLic(), "TR-IA1");
            MainMod.m_listaLics.Add(seat);
            try
            {
                // No licence server is reachable at all: the held seat answers without asking it.
                Assert.Equal(1, new AndroidImportService.AndroidImport().WELIC_Init_App("app.exe", "GES123", "127.0.0.1,1", "sa", "sa", "127.0.0.1,1", "sa", "sa", 1, "", "TR-IA1"));
                // Exactly one entry with this id remains: the call must not add a second seat for
                // the terminal.
                Assert.Single(MainMod.m_listaLics, x => x.id == "TR-IA1");
            }
            finally
            {
                MainMod.m_listaLics.Remove(seat);
            }
        }

        [Fact]
        public void TheSeatTimerFreesSeatsThatStoppedCheckingIn()
        {
            string s = ModTordaRexLic.m_SQLServer, l = ModTordaRexLic.m_SQLLogin;
            FenraTroLic lic = new FenraTroLic();
            HoldSeat(lic, "WELICGES123TRTM1");
            // The last check-in is set 60 s past the timeout, so the timer treats the seat as
            // idle.
            MainMod.ListaLics idle = new MainMod.ListaLics(lic, "TR-TM1") { lastCheckin = DateTime.Now.AddSeconds(-MainMod.Timeout_Licencas_Segs - 60) };
            MainMod.m_listaLics.Add(idle);
            try
            {
                AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
                ModTordaRexLic.m_SQLServer = Server;
                ModTordaRexLic.m_SQLLogin = "sa";
                svc.WELIC_Init(Server, TordaRexServer.Erp, "sa", "sa", 1, "", "TR-TM2"); // refused; it starts the seat timer
                // The timer's tick, now rather than in 30 s.
                svc.GetType().GetMethod("tmrCheckLics_Elapsed", Members).Invoke(svc, new object[] { null, null });
                Assert.DoesNotContain(MainMod.m_listaLics, x => x.id == "TR-TM1");
                Assert.Equal(0, SeatsHeld("#WELICGES123TRTM1"));
            }
            finally
            {
                ModTordaRexLic.m_SQLServer = s;
                ModTordaRexLic.m_SQLLogin = l;
                // Remove returns false when the tick has already dropped the seat, so this is
                // harmless either way.
                MainMod.m_listaLics.Remove(idle);
            }
        }

        /// <summary>
        /// The state a seat is in once FenraTroLic.Init has registered it (RegistaPosto, behind the licence check):
        /// a #WELIC table held on an open connection to the licence server, and a #WSLIC table on the application's.
        /// </summary>
        private SqlConnection HoldSeat(FenraTroLic lic, string name)
        {
            // The seat lasts as long as this connection: a "#" table is a local temp table that is
            // dropped when its session closes, so the connection is not disposed here.
            SqlConnection temp = new SqlConnection(m_srv.Sql.ConnectionString("master"));
            temp.Open();
            new SqlCommand("CREATE TABLE [#" + name + "] ( [NumRegisto] [numeric](18, 0) NOT NULL )", temp).ExecuteNonQuery();
            SqlConnection app = new SqlConnection(m_srv.Sql.ConnectionString("master"));
            app.Open();
            // The application-side table wraps the same name in "WSLICsrv£@£" and "£@£", as set in
            // m_nomeregistoappDBApp below.
            new SqlCommand("CREATE TABLE [#WSLICsrv£@£" + name + "£@£] ( [NumRegisto] [numeric](18, 0) NOT NULL )", app).ExecuteNonQuery();
            // The private fields receive the open connections and names, so logoff and KillReg
            // find and close what this method opened.
            typeof(FenraTroLic).GetField("m_connTemp", Members).SetValue(lic, temp);
            typeof(FenraTroLic).GetField("m_connAPP", Members).SetValue(lic, app);
            typeof(FenraTroLic).GetField("m_nomeregistoapptempdb", Members).SetValue(lic, name);
            typeof(FenraTroLic).GetField("m_nomeregistoappDBApp", Members).SetValue(lic, "WSLICsrv£@£" + name + "£@£");
            // Exactly one table with this name must exist before the test goes on, or later counts
            // of 0 would prove nothing.
            Assert.Equal(1, SeatsHeld("#" + name));
            return temp;
        }

        /// <summary>Seats the licence server counts (FenraTroLic.ContaAppLogged's query) under a name.</summary>
        private int SeatsHeld(string prefix)
        {
            using (SqlConnection conn = new SqlConnection(m_srv.Sql.ConnectionString("tempdb")))
            {
                conn.Open();
                // Local temp table names are padded in tempdb sysobjects, so they are matched on
                // their first @n characters, e.g. the 17 of "#WELICGES123TRLO1"; longer names with
                // that start also count.
                SqlCommand cmd = new SqlCommand("select isnull(count(name),0) as conta from sysobjects with (nolock) where substring(name,1,@n)=@prefixo", conn);
                cmd.Parameters.AddWithValue("@n", prefix.Length);
                cmd.Parameters.AddWithValue("@prefixo", prefix);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        // ---------------------------------------------------------------- TORDAREX Antigo

        [Fact]
        public void EchoAndDelayOperationsAnswer()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            Assert.Equal("a1", svc.Teste("a1"));
            Assert.Equal("a2", svc.WELIC_IsAlive("a2"));
            Assert.Equal("a3", svc.VLIC_IsAlive("a3"));
            Stopwatch sw = Stopwatch.StartNew();
            // Multi(300) waits at least 300 ms, and its answer holds "Pedido recebido às:" twice:
            // the split gives three pieces, so the count is 3 - 1 = 2.
            string multi = svc.Multi(300);
            Assert.True(sw.ElapsedMilliseconds >= 300);
            Assert.Equal(2, multi.Split(new[] { "Pedido recebido às:" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void CheckPassword_OpensTheDatabaseOrTellsWhy()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            Assert.Equal("ok", svc.CheckPassword(Server, TordaRexServer.Erp, "sa", "sa"));
            // An empty login fails at the server, and the error text comes back after the "exp_"
            // prefix.
            Assert.StartsWith("exp_Login failed", svc.CheckPassword(Server, TordaRexServer.Erp, "", "sa"));
        }

        [Fact]
        public void CheckSrv_GetNomeEmpresa_ReadsTheCompanyName()
        {
            // The rows are deleted first so that exactly one company name can be read.
            m_srv.Sql.Execute(TordaRexServer.Erp, "DELETE FROM ParamGeral; INSERT INTO ParamGeral (NomeEmpresa) VALUES ('Quinta do Teste, Lda')");
            Assert.Equal("Quinta do Teste, Lda", new AndroidImportService.AndroidImport().CheckSrv_GetNomeEmpresa(Server, TordaRexServer.Erp, "sa", "sa"));
        }

        [Fact]
        public void SQLToDevice1Img_GivesTheProductPhotoInBase64()
        {
            m_srv.Sql.Execute(TordaRexServer.Erp, "INSERT INTO Produtos (Codigo, Foto) VALUES ('TRIMG1', 0x010203FF)");
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // With 451263 the stored bytes come back as Base64; the same product asked for with 1
            // gives an empty string.
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3, 255 }), svc.SQLToDevice1Img(451263, "TRIMG1", Server, TordaRexServer.Erp, "sa", "sa"));
            Assert.Equal("", svc.SQLToDevice1Img(1, "TRIMG1", Server, TordaRexServer.Erp, "sa", "sa"));
        }

        [Fact]
        public void SQLToDevice1Img_ClosesItsConnection()
        {
            m_srv.Sql.Execute(TordaRexServer.Erp, "INSERT INTO Produtos (Codigo, Foto) VALUES ('TRIMG2', 0x0102)");
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            int before = OpenConnections();
            // 0x0102 is the bits 00000001 00000010, which Base64 writes as "AQI=".
            Assert.Equal("AQI=", svc.SQLToDevice1Img(451263, "TRIMG2", Server, TordaRexServer.Erp, "sa", "sa"));
            // A product that doesn't exist answers an empty string.
            Assert.Equal("", svc.SQLToDevice1Img(451263, "TRIMG-NONE", Server, TordaRexServer.Erp, "sa", "sa"));
            // The count must match the one taken before, so neither call, found or not found,
            // leaves a connection open.
            Assert.Equal(before, OpenConnections());
        }

        /// <summary>The connections open to this class's SQL Server stand-in (the client ends, whose far end is its port).</summary>
        private int OpenConnections()
        {
            // The port is everything after the comma in Server, e.g. 1433 in "host,1433".
            int port = int.Parse(Server.Substring(Server.IndexOf(',') + 1));
            int n = 0;
            // Established TCP connections of the whole machine are counted, filtered on the
            // server's port as the remote end.
            foreach (System.Net.NetworkInformation.TcpConnectionInformation c in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                if (c.RemoteEndPoint.Port == port && c.State == System.Net.NetworkInformation.TcpState.Established) n++;
            return n;
        }

        [Fact]
        public void VendedoresSQLToDevice_TakesTheSellersLockAndCreatesItsDatabase()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // An empty answer means success; the database file is named
            // "<something>_TR_ERP_V7.db3" in FilePath.
            Assert.Equal("", svc.VendedoresSQLToDevice("", "V7", "", Server, TordaRexServer.Erp, "sa", "sa"));
            Assert.Single(Directory.GetFiles(m_base, "*_" + TordaRexServer.Erp + "_V7.db3"));
            // The lock is given back when the call ends: the seller can start another transfer.
            Assert.Equal("", svc.VendedoresSQLToDevice("", "V7", "", Server, TordaRexServer.Erp, "sa", "sa"));
            // While another transfer holds it, the seller is refused.
            using (SqlConnection held = new SqlConnection(m_srv.Sql.ConnectionString(TordaRexServer.Erp)))
            {
                held.Open();
                // LockVendedor with false takes the lock and answers true; the call with true
                // below gives it back.
                Assert.True(MainMod.LockVendedor(held, TordaRexServer.Erp, "V7", false));
                Assert.StartsWith("exp_Este Vendedor está a utilizar", svc.VendedoresSQLToDevice("", "V7", "", Server, TordaRexServer.Erp, "sa", "sa"));
                MainMod.LockVendedor(held, TordaRexServer.Erp, "V7", true);
            }
        }

        [Fact]
        public void VendedoresDeviceToSQL_KeepsTheNewerOfTheDevicesAndTheServersCommands()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // The server starts with one PDA_Servico row, whose commands begin with 20260101.
            m_srv.Sql.Execute(TordaRexServer.Erp, "DELETE FROM PDA_Servico; INSERT INTO PDA_Servico (Comando) VALUES ('20260101;old')");
            // The device's leading field 20260301 is above the server's 20260101, so its commands
            // replace the server's; the uploaded file is not left in the folder afterwards.
            Assert.Equal("0", svc.VendedoresDeviceToSQL(451263, "V1", Server, TordaRexServer.Erp, "sa", "sa", "dev_v1.db3", DeviceDb("20260301;new;cmd")));
            Assert.Equal("20260301;new;cmd", Comando());
            Assert.False(File.Exists(Path.Combine(m_base, "dev_v1.db3")));
            // An older device leaves the server's newer commands alone.
            Assert.Equal("0", svc.VendedoresDeviceToSQL(451263, "V1", Server, TordaRexServer.Erp, "sa", "sa", "dev_v2.db3", DeviceDb("20260201;device")));
            Assert.Equal("20260301;new;cmd", Comando());
        }

        /// <summary>The one PDA_Servico row's commands.</summary>
        private string Comando()
        {
            using (SqlConnection conn = new SqlConnection(m_srv.Sql.ConnectionString(TordaRexServer.Erp)))
            {
                conn.Open();
                // Exactly one row must exist, so the newer commands replace the old row rather
                // than being added beside it.
                Assert.Equal(1, Convert.ToInt32(new SqlCommand("select count(*) from PDA_Servico", conn).ExecuteScalar()));
                return (string)new SqlCommand("select Comando from PDA_Servico", conn).ExecuteScalar();
            }
        }

        /// <summary>The bytes of a device database whose Config row carries the device's commands.</summary>
        private byte[] DeviceDb(string comando)
        {
            string dev = Path.Combine(m_base, Guid.NewGuid().ToString("N") + ".tmp");
            SQLiteConnection.CreateFile(dev);
            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + dev))
            {
                c.Open();
                // The commands go in as a parameter, so the semicolons in them stay part of the
                // value.
                SQLiteCommand cmd = new SQLiteCommand("create table Config (armazem text, Comando text); insert into Config values ('01', @c)", c);
                cmd.Parameters.AddWithValue("@c", comando);
                cmd.ExecuteNonQuery();
            }
            // Pooled SQLite connections can keep the file open; clearing the pools lets the bytes
            // be read.
            SQLiteConnection.ClearAllPools();
            return File.ReadAllBytes(dev);
        }

        // ---------------------------------------------------------------- updates of the apps

        [Fact]
        public void GetListaActualizacoes_ComparesThePackageWithTheServersVersion()
        {
            // The ERP's version 202600010005 is reported as 2026.1.5 in the answer below.
            m_srv.Sql.Execute(TordaRexServer.Erp, "DELETE FROM Actualiza; INSERT INTO Actualiza (Versao) VALUES ('202600010005')");
            string data = UpdateData("pt.tr.app", "PackageVersion=3.2.1\nParent=X;WelraNor\nParentVersion=2026.1.1\nMinSrvVersion=20250101\n", null);
            using (Process upd = StartUpdateServer(data))
            {
                // Fields are joined by "<@>": 1 to offer the update, the package in lower case
                // although asked as "PT.TR.App", version 3.2.1 against the device's 3.0.0, the
                // part of Parent after ";", parent version, ERP version, MinSrvVersion and a last
                // value.
                Assert.Equal("1<@>pt.tr.app<@>3.2.1<@>WelraNor<@>2026.1.1<@>2026.1.5<@>20250101<@>20260226",
                    new AndroidImportService.AndroidImport().GetListaActualizacoes(Server, TordaRexServer.Erp, "sa", "sa", "PT.TR.App", "3.0.0"));
                // Disposing a Process doesn't end it, so the server is killed inside the using.
                upd.Kill();
            }
        }

        [Fact]
        public void RequestDownload_GivesThePackageInBase64()
        {
            string data = UpdateData("pt.tr.dl", "PackageVersion=1.1\n", "apk one");
            using (Process upd = StartUpdateServer(data))
            {
                // The answer is the .apk's bytes, "apk one" in ASCII, in Base64.
                Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("apk one")), new AndroidImportService.AndroidImport().RequestDownload("pt.tr.dl", "1.1"));
                upd.Kill();
            }
        }

        [Fact]
        public void RequestDownload_New_KeepsThePackageAndDropsOlderOnes()
        {
            string data = UpdateData("pt.tr.dn", "PackageVersion=1.2\n", "apk two");
            // An older package of the same name is placed in TempApk so the test can check it is
            // removed.
            string kept = Directory.CreateDirectory(Path.Combine(m_base, "TempApk")).FullName;
            File.WriteAllText(Path.Combine(kept, "pt.tr.dn_1.1.apk"), "older");
            using (Process upd = StartUpdateServer(data))
            {
                string r = new AndroidImportService.AndroidImport().RequestDownload_New("pt.tr.dn", "1.2");
                upd.Kill();
                // The answer is "OK_" followed by the path of the saved package, which holds the
                // downloaded content.
                Assert.StartsWith("OK_", r);
                Assert.Equal("apk two", File.ReadAllText(r.Substring(3)));
                Assert.Equal(Path.Combine(kept, "pt.tr.dn_1.2.apk"), Path.GetFullPath(r.Substring(3)));
                // The 1.1 file is gone once 1.2 is kept.
                Assert.False(File.Exists(Path.Combine(kept, "pt.tr.dn_1.1.apk")));
            }
        }

        [Fact]
        public void UpdateChecksOfferNothingTheyCannotBackUp()
        {
            m_srv.Sql.Execute(TordaRexServer.Erp, "DELETE FROM Actualiza; INSERT INTO Actualiza (Versao) VALUES ('202600010005')");
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // No update server set: nothing to offer, and nothing asked.
            MainMod.JalridorURL = "";
            // Flag 0 and seven empty fields: nothing is offered when no server is set.
            Assert.Equal("0<@><@><@><@><@><@><@>", svc.GetListaActualizacoes(Server, TordaRexServer.Erp, "sa", "sa", "pt.tr.app", "1"));

            string data = UpdateData("pt.tr.min", "PackageVersion=2.0\nParent=WelraNor\nParentVersion=2026.1.1\nMinSrvVersion=20991231\n", null);
            using (Process upd = StartUpdateServer(data))
            {
                // The package needs a newer service than this one: no update, whatever the ERP's version.
                Assert.StartsWith("0<@>pt.tr.min<@>2.0<@>", svc.GetListaActualizacoes(Server, TordaRexServer.Erp, "sa", "sa", "pt.tr.min", "1"));
                // A package with no .txt in the data folder is answered with an error naming it.
                Assert.Equal("exp_Pacote desconhecido: pt.tr.none", svc.GetListaActualizacoes(Server, TordaRexServer.Erp, "sa", "sa", "pt.tr.none", "1"));
                // The package file is not on the web folder.
                Assert.StartsWith("exp_Não foi possível descarregar a actualização.", svc.RequestDownload_New("pt.tr.min", "2.0"));
                upd.Kill();
            }
        }

        /// <summary>A data folder of the update server stand-in: one package, and its .apk when content is given.</summary>
        private string UpdateData(string package, string values, string content)
        {
            // The same "upd" folder is used for every package of a test: packages/<package>.txt
            // holds the key=value lines, www/pda/Android/<package>.apk the content.
            string data = Path.Combine(m_base, "upd");
            Directory.CreateDirectory(Path.Combine(data, "packages"));
            string www = Directory.CreateDirectory(Path.Combine(data, "www", "pda", "Android")).FullName;
            File.WriteAllText(Path.Combine(data, "packages", package + ".txt"), values);
            if (content != null) File.WriteAllText(Path.Combine(www, package + ".apk"), content);
            return data;
        }

        /// <summary>Starts the update server stand-in (stubs/UpdateServer) and points the service's JalridorURL at it.</summary>
        private static Process StartUpdateServer(string dataDir)
        {
            // The process serves dataDir and gives back its URL, which the service then uses for
            // all update calls.
            Process p = StandIn.UpdateServer(dataDir, out string url);
            MainMod.JalridorURL = url;
            return p;
        }

        // ---------------------------------------------------------------- Funções para Forcar Download Licenças TordaRex

        [Fact]
        public void KeyPartsStayHidden_EveryRequestIsRefusedAfterTheKeyExchange()
        {
            // GlobalCache is static and holds the shared key, so it is saved here and restored in
            // finally.
            byte[] saved = MainMod.GlobalCache;
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            try
            {
                // Without the devices' shared key the exchange cannot even start.
                Assert.Throws<ArgumentException>(() => svc.CRY_getPars("AAAAAAAAAAA=", "AAAAAAAAAAA="));

                const string shared = "tordarex-test-key";
                // GlobalCache gets the UTF-8 bytes of the same text the two parameters are
                // encrypted with below.
                MainMod.GlobalCache = Encoding.UTF8.GetBytes(shared);
                string p1 = MainMod.BlowfishEncrypt("pass-of-the-parts", shared);
                string p2 = MainMod.BlowfishEncrypt("device-answer-key", shared);

                // The third argument "modulus" is answered with an "exp_" error rather than an
                // exception.
                Assert.StartsWith("exp_", svc.WEG_getPars(p1, p2, "modulus"));
                // The key exchange works; the hidden parts are not decoded (the component refuses).
                Assert.Throws<System.Security.Cryptography.CryptographicException>(() => svc.WEG_getPars(p1, p2, "0"));
                Assert.Throws<System.Security.Cryptography.CryptographicException>(() => svc.WEG2_getPars(p1, p2));
                Assert.Throws<System.Security.Cryptography.CryptographicException>(() => svc.CRY_getPars(p1, p2));
                Assert.Throws<System.Security.Cryptography.CryptographicException>(() => svc.VRB_getPars(p1, p2));
            }
            finally
            {
                MainMod.GlobalCache = saved;
            }
        }
    }
}
