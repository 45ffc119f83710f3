/*
 * Integration tests for the device-sync service jobs, run against the fixture's SQL Server and
 * against SQLite device files. Each test class passes the fixture and a database to JobTestBase
 * and seeds rows with SQL. It then calls a public service method, or a private worker through
 * Invoke, and reads back SQL Server rows or the SQLite file that was produced. StandInSessions
 * counts the server's open client connections through reflection, so tests can show that a failing
 * job closed its connection. All classes share the "Settings file" xUnit collection, so their
 * tests never run in parallel. WEncoMovelVerbaTests sets the static MainMod.welranorservers in its
 * constructor and clears it in Dispose.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The client connections the fixture's SQL Server stand-in holds. The jobs' connections are not pooled, so one that a
    /// job closes leaves the stand-in at once, and one that it leaves open stays counted.
    /// </summary>
    internal static class StandInSessions
    {
        /// <summary>
        /// Reads the fixture's private "server" field, then that object's private "clients"
        /// collection. If either field is renamed, GetField returns null and the chained call
        /// throws. The lock is taken on the collection itself for the moment Count is read.
        /// </summary>
        public static int Count(SqlServerFixture fx)
        {
            // NonPublic | Instance finds only instance fields that are not public, so a public or
            // static field with the same name would not be found.
            const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Instance;
            object server = typeof(SqlServerFixture).GetField("server", f).GetValue(fx);
            var clients = (System.Collections.ICollection)server.GetType().GetField("clients", f).GetValue(server);
            lock (clients) return clients.Count;
        }

        /// <summary>The count once the pooled test connections are let go and the closed ones have left (up to 5 s for it to fall to atMost).</summary>
        public static int Settled(SqlServerFixture fx, int atMost = 0)
        {
            // Clearing the pools closes the idle pooled connections that the tests' own
            // SqlConnections left behind, so only the jobs' sessions are left to count.
            SqlConnection.ClearAllPools();
            // The deadline is 5 s from now on the local clock.
            DateTime end = DateTime.Now.AddSeconds(5);
            int n;
            while ((n = Count(fx)) > atMost && DateTime.Now < end) Thread.Sleep(50);
            return n;
        }
    }

    // ==================================================================== AUTIL - REAPRO CONTOLADA (CQRecPoc)

    /// <summary>QR collection to a workstation: a desktop session holds the global temp table ##WEP&lt;posto&gt;.</summary>
    [Collection("Settings file")]
    public class QRecPocTests : JobTestBase
    {
        /// <summary>
        /// The second base argument names the database that the class's db and Sql helpers use.
        /// </summary>
        public QRecPocTests(SqlServerFixture fx) : base(fx, "EuroPocConfig") { }

        /// <summary>A workstation session: keeps ##WEP&lt;posto&gt; while it is open, drops it on Dispose.</summary>
        private sealed class Posto : IDisposable
        {
            public readonly SqlConnection Conn;
            readonly string table;

            public Posto(SqlServerFixture fx, string posto)
            {
                // Bracketed global temp table name, e.g. posto "01" gives [##WEP01]. SQL Server
                // keeps a ## table only while the session that created it is open.
                table = "[##WEP" + posto + "]";
                // The connection goes to tempdb and is kept in Conn for the object's lifetime,
                // because closing it would drop the table and take the workstation offline.
                Conn = new SqlConnection(fx.ConnectionString("tempdb"));
                Conn.Open();
                // One varchar(1700) column, which is where the service writes the collected QR
                // code.
                new SqlCommand("create table " + table + " (QRCode varchar(1700))", Conn).ExecuteNonQuery();
            }

            public void Dispose()
            {
                // The table is dropped while Conn is still open, so the workstation is offline at
                // once rather than when the session ends.
                new SqlCommand("drop table " + table, Conn).ExecuteNonQuery();
                Conn.Dispose();
            }
        }

        /// <summary>
        /// The service receives codes as base64 of UTF-8 bytes, so non-ASCII text such as "€"
        /// reaches the table intact.
        /// </summary>
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// While workstations "01" and "2" are open, the decoded answer joins their table names
        /// with ';'. Once both are disposed, the tables are gone and the answer is an "exp_"
        /// message instead of base64.
        /// </summary>
        [Fact]
        public void GetPostosOnline_QRecPoc_ListsTheLoggedWorkstations()
        {
            using (new Posto(fx, "01"))
            using (new Posto(fx, "2"))
            {
                string r = svc.GetPostosOnline_QRecPoc(S, U, P);
                Assert.Equal("##WEP01;##WEP2", Encoding.UTF8.GetString(Convert.FromBase64String(r)));
            }
            Assert.StartsWith("exp_Não existem postos", svc.GetPostosOnline_QRecPoc(S, U, P));
        }

        /// <summary>
        /// The empty string means the workstation is online. An absent table gives "exp_" with the
        /// posto number in parentheses.
        /// </summary>
        [Fact]
        public void CheckPostoOnline_QRecPoc_AnswersEmptyOnlyForALoggedWorkstation()
        {
            using (new Posto(fx, "07"))
            {
                Assert.Equal("", svc.CheckPostoOnline_QRecPoc(S, U, P, "07"));
                Assert.Equal("exp_O posto (08) não se encontra ligado!", svc.CheckPostoOnline_QRecPoc(S, U, P, "08"));
            }
        }

        /// <summary>
        /// Both calls answer "", but only the first code is stored, so a success answer does not
        /// tell whether the row was written.
        /// </summary>
        [Fact]
        public void RegistaRecolha_QRecPoc_WritesTheCodeOnlyIntoAnEmptyTable()
        {
            using (var w = new Posto(fx, "05"))
            {
                Assert.Equal("", svc.RegistaRecolha_QRecPoc(S, U, P, "05", B64("A:1*B:2*€")));
                Assert.Equal("", svc.RegistaRecolha_QRecPoc(S, U, P, "05", B64("second")));
                var t = new DataTable();
                // Reads through the workstation's own session, which owns the ## table.
                new SqlDataAdapter("select QRCode from [##WEP05]", w.Conn).Fill(t);
                Assert.Single(t.Rows);
                // "A:1*B:2*€" comes back exactly, which shows the base64/UTF-8 round trip keeps
                // the multi-byte character.
                Assert.Equal("A:1*B:2*€", t.Rows[0][0]);
            }
        }

        /// <summary>
        /// Settled(fx) first lets earlier connections drain, giving a baseline. After the three
        /// failures, Settled(fx, before) waits for the count to fall back to it. A leak of one
        /// connection per call would leave the count at before + 3.
        /// </summary>
        [Fact]
        public void RegistaRecolha_QRecPoc_LeavesNoConnectionOpenWhenItFails()
        {
            // Workstation 09 is not logged in (no ##WEP09 table): each call fails on the table, and its connection must close.
            int before = StandInSessions.Settled(fx);
            // Three calls, each with a different code, so a leak would show up as a growing count
            // rather than a single extra session.
            for (int i = 0; i < 3; i++)
                Assert.StartsWith("exp_", svc.RegistaRecolha_QRecPoc(S, U, P, "09", B64("code " + i)));
            Assert.Equal(before, StandInSessions.Settled(fx, before));
        }

        /// <summary>
        /// The device rows are inserted out of NumRegisto order (2, then 1). The query orders by
        /// NumRegisto, so row 0 must be "FS A/1".
        /// </summary>
        [Fact]
        public void IntegraRecolhasOffline_QRecPoc_CopiesTheDeviceRowsAsNotIntegrated()
        {
            DeviceFile("qr1.db3",
                "create table RecolhaQR (NumRegisto integer, NIFEmpresa text, QRCode text, NifEmitente text, NifAdquirente text, PaisAdquirente text, TipoDoc text, IDDoc text, DataDoc text);" +
                "insert into RecolhaQR values (2, '500', 'QR-B', '501', '999', 'PT', 'FT', 'FT A/2', '2026-12-02');" +
                "insert into RecolhaQR values (1, '500', 'QR-A', '501', '999', 'PT', 'FS', 'FS A/1', '2026-12-01');");
            // The device file is named relative to the service's folder, and "" means it was
            // integrated.
            Assert.Equal("", svc.IntegraRecolhasOffline_QRecPoc("qr1.db3", S, U, P));
            var t = new DataTable();
            // fx.ConnectionString(db) is given straight to SqlDataAdapter, which opens and closes
            // its own connection for the Fill.
            new SqlDataAdapter("select IDDoc, Integrou, DataDoc from RecolhaQR where NIFEmpresa='500' order by NumRegisto", fx.ConnectionString(db)).Fill(t);
            Assert.Equal(2, t.Rows.Count);
            Assert.Equal("FS A/1", t.Rows[0]["IDDoc"]);
            // The second row (NumRegisto 2) comes in with Integrou 0, i.e. not yet integrated.
            Assert.Equal(0, Convert.ToInt32(t.Rows[1]["Integrou"]));
        }

        // ---------------------------------------------------------------- rules and error paths

        [Fact]
        public void IntegraRecolhasOffline_QRecPoc_SkipsRowsAlreadyIntegrated()
        {
            // A file sent again: its rows already integrated are skipped, the new one goes in.
            Sql("CREATE UNIQUE INDEX UQ_RecolhaQR ON RecolhaQR (NIFEmpresa, IDDoc)");
            // The unique index on (NIFEmpresa, IDDoc) makes a second insert of "FT 1" fail. dup1
            // brings FT 1, and dup2 brings FT 1 again plus FT 2. Both calls answering "" and the
            // final count being 2 (1 + 1 new) shows that the repeated row was skipped rather than
            // inserted.
            const string table = "create table RecolhaQR (NumRegisto integer, NIFEmpresa text, QRCode text, NifEmitente text, NifAdquirente text, PaisAdquirente text, TipoDoc text, IDDoc text, DataDoc text);";
            DeviceFile("dup1.db3", table + "insert into RecolhaQR values (1, '600', 'Q1', '', '', 'PT', 'FT', 'FT 1', '2026-12-01');");
            DeviceFile("dup2.db3", table + "insert into RecolhaQR values (1, '600', 'Q1', '', '', 'PT', 'FT', 'FT 1', '2026-12-01'); insert into RecolhaQR values (2, '600', 'Q2', '', '', 'PT', 'FT', 'FT 2', '2026-12-02');");
            Assert.Equal("", svc.IntegraRecolhasOffline_QRecPoc("dup1.db3", S, U, P));
            Assert.Equal("", svc.IntegraRecolhasOffline_QRecPoc("dup2.db3", S, U, P));
            Assert.Equal(2, Convert.ToInt32(Scalar("select count(*) from RecolhaQR where NIFEmpresa='600'")));
        }
    }

    // ==================================================================== ALUGUER SERVICOS (cAluSer)

    /// <summary>Rental technicians: requests (MovOcorrencias) of one technician, their visit times and products.</summary>
    [Collection("Settings file")]
    public class AluSerTests : JobTestBase
    {
        /// <summary>
        /// All AluSer tests share one database, so each test uses its own process numbers and
        /// technicians.
        /// </summary>
        public AluSerTests(SqlServerFixture fx) : base(fx, "aluser") { }

        /// <summary>A request of technician tec on contract CT1 (2 hours to intervene), customer, site and occurrence.</summary>
        private void Pedido(string proc, string tec, string data, string concl = "", string lastEquip = "")
        {
            // The IF NOT EXISTS guards let every call seed contract CT1, customer CL1, site PL1
            // and occurrence OC1 only once. Each call still adds one MovOcorrencias row, always
            // registered at 10:30. The arguments are placed straight into the SQL text, so they
            // must not contain quotes.
            Sql("IF NOT EXISTS (SELECT 1 FROM TabContratos WHERE NumContrato='CT1') " +
                "INSERT INTO TabContratos (NumContrato, TempoMaxIntervencao, TipoTempoIntervencao) VALUES ('CT1', '2', 'Horas'); " +
                "IF NOT EXISTS (SELECT 1 FROM Clientes WHERE Codigo='CL1') INSERT INTO Clientes (Codigo, Descricao) VALUES ('CL1', 'Ana'); " +
                "IF NOT EXISTS (SELECT 1 FROM TabPolos WHERE Codigo='PL1') INSERT INTO TabPolos (Codigo, Descricao, Morada) VALUES ('PL1', 'Site 1', 'Rua 1'); " +
                "IF NOT EXISTS (SELECT 1 FROM TabOcorrencias WHERE Codigo='OC1') INSERT INTO TabOcorrencias (Codigo, Descricao) VALUES ('OC1', 'Broken'); " +
                "INSERT INTO MovOcorrencias (NumProcesso, Tecnico, Cliente, Polo, Ocorrencia, NumContrato, DataRegisto, HoraRegisto, DataConclusao, LastEquipamento) " +
                $"VALUES ('{proc}', '{tec}', 'CL1', 'PL1', 'OC1', 'CT1', '{data}', '10:30', '{concl}', '{lastEquip}')");
        }

        /// <summary>
        /// Looks up the row's NumRegisto by process number and converts it to long. It expects
        /// exactly one row per NumProcesso.
        /// </summary>
        private long NumRegisto(string proc) => Convert.ToInt64(Scalar($"select NumRegisto from MovOcorrencias where NumProcesso='{proc}'"));

        /// <summary>Runs InsertTablesMovimentos, the work behind the ALU123 licence check, into a device file.</summary>
        private DataTable Movimentos(string file, string tec, string idequip, bool transfer, int dias)
        {
            // Both connections are opened here and handed open to the private worker. The using
            // blocks close them before Lite reads the file, so the SQLite file is no longer held
            // by this connection.
            using (var sql = new SqlConnection(fx.ConnectionString(db)))
            using (var lite = new SQLiteConnection("Data Source=" + file))
            {
                sql.Open();
                lite.Open();
                // The worker returns "1" on success. dias limits how far back the requests are
                // taken, and transfer with idequip selects the device-transfer filter.
                Assert.Equal("1", Invoke(new cAluSer(), "InsertTablesMovimentos", sql, lite, tec, idequip, transfer, dias, U));
            }
            return Lite(file, "select NumProcesso, DtLimIntervencao, ClienteDesc, PoloDesc from Pedidos order by NumProcesso");
        }

        /// <summary>
        /// PR-NEW is 3 days old, PR-OLD is 40 days old, and PR-OTH belongs to T2. With dias = 30
        /// only PR-NEW is exported, even though it already has a conclusion date.
        /// </summary>
        [Fact]
        public void AluSer_PrepareDB_BehindTheLicence_ExportsTheRequestsOfTheHistoryDays()
        {
            Sql("INSERT INTO TabIntervencoes (Codigo, Descricao) VALUES ('I1', 'Repair')");
            Pedido("PR-NEW", "T1", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), concl: "2026-01-01");
            Pedido("PR-OLD", "T1", DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd"));
            Pedido("PR-OTH", "T2", DateTime.Now.ToString("yyyy-MM-dd"));
            // CreateDB fills args[2] with the path of the new device file, which is read back
            // after the call.
            object[] args = { db, "T1", "" };
            Assert.True((bool)Invoke(new cAluSer(), "CreateDB", args));
            string file = (string)args[2];
            DataTable t = Movimentos(file, "T1", "", false, 30);
            Assert.Single(t.Rows);
            Assert.Equal("PR-NEW", t.Rows[0]["NumProcesso"]);
            // The limit is the registration time 10:30 plus contract CT1's 2 hours, giving the
            // registration date + "T12:30:00".
            Assert.Equal(DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + "T12:30:00", t.Rows[0]["DtLimIntervencao"]);
            Assert.Equal("Site 1", t.Rows[0]["PoloDesc"]);
            // The intervention table is copied into the device file as well.
            Assert.Equal("Repair", Lite(file, "select Descricao from Intervencoes where Codigo='I1'").Rows[0][0]);
        }

        /// <summary>
        /// CK-READ is already on DEV1, and CK-DONE is concluded. With transfer = true and device
        /// DEV1, only CK-OPEN is left to send.
        /// </summary>
        [Fact]
        public void AluSer_CheckPedidos_BehindTheLicence_GivesOnlyOpenRequestsNotYetOnTheDevice()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Pedido("CK-OPEN", "T3", today);
            Pedido("CK-READ", "T3", today, lastEquip: "DEV1");
            Pedido("CK-DONE", "T3", today, concl: today);
            object[] args = { db, U, "T3", "" };
            // CreateDBTransf returns a SQLite connection string and fills args[3] with the file
            // path.
            string conn = (string)Invoke(new cAluSer(), "CreateDBTransf", args);
            Assert.StartsWith("Data Source=", conn);
            DataTable t = Movimentos((string)args[3], "T3", "DEV1", true, 0);
            Assert.Single(t.Rows);
            Assert.Equal("CK-OPEN", t.Rows[0]["NumProcesso"]);
        }

        [Fact]
        public void AluSer_SetPedidoRead_MarksTheRequestAsOnTheDevice()
        {
            Pedido("RD-1", "T4", "2026-12-01");
            // "0" is the success answer, and the request is identified by its NumRegisto as text.
            Assert.Equal("0", svc.AluSer_SetPedidoRead("451263", S, db, U, P, "T4", "DEV9", NumRegisto("RD-1").ToString()));
            Assert.Equal("DEV9", Scalar("select LastEquipamento from MovOcorrencias where NumProcesso='RD-1'"));
        }

        [Fact]
        public void AluSer_SetDatasPedido_ConclusionStampsTheRequestAndReleasesItsProducts()
        {
            Pedido("DT-1", "T5", "2026-12-01");
            // P1 is pending (Estado 'P') and P2 has Estado 'F'. Both are 'S+' movements of DT-1.
            Sql("INSERT INTO MovAluguerProdutos (NumProcesso, Produto, Movimento, Estado) VALUES ('DT-1', 'P1', 'S+', 'P'), ('DT-1', 'P2', 'S+', 'F')");
            // Step "Conclusao" with date, time and intervention I1. The answer echoes the stored
            // date and time as "D:<date>H:<time>".
            string r = svc.AluSer_SetDatasPedido("451263", S, db, U, P, "Conclusao", NumRegisto("DT-1").ToString(), "2026-12-13", "17:45", "I1");
            Assert.Equal("D:2026-12-13H:17:45", r);
            Assert.Equal("2026-12-13|17:45|I1", Scalar("select DataConclusao + '|' + HoraConclusao + '|' + Intervencao from MovOcorrencias where NumProcesso='DT-1'"));
            // Concluding clears the pending product's Estado to "" and leaves the 'F' product
            // unchanged.
            Assert.Equal("", Scalar("select Estado from MovAluguerProdutos where Produto='P1'"));
            Assert.Equal("F", Scalar("select Estado from MovAluguerProdutos where Produto='P2'"));
        }

        [Fact]
        public void AluSer_GeraGTR_IsNotSupported()
        {
            // The GTR step is refused with a fixed "exp_" text, whatever arguments are given.
            Assert.Equal("exp_Não suportado!", svc.AluSer_GeraGTR("451263", S, db, U, P, "GT", "0", "1", "", ""));
        }

        [Fact]
        public void AluSer_UpdateGPSPolo_StoresTheSitePosition()
        {
            Sql("INSERT INTO TabPolos (Codigo, Descricao) VALUES ('GP1', 'Yard')");
            // Latitude and longitude are passed as text and stored as given.
            Assert.Equal("OK", svc.AluSer_UpdateGPSPolo("451263", S, db, U, P, "GP1", "41.15", "-8.61"));
            Assert.Equal("41.15;-8.61", Scalar("select Latitude + ';' + Longitude from TabPolos where Codigo='GP1'"));
        }

        /// <summary>
        /// EL-1 belongs to T6 and is already on DEV2.
        /// </summary>
        [Fact]
        public void AluSer_CheckPedidoEliminado_CountsAndFreesAReassignedRequest()
        {
            Pedido("EL-1", "T6", "2026-12-01", lastEquip: "DEV2");
            string n = NumRegisto("EL-1").ToString();
            // Asking as the owner T6 answers "1" and leaves the device mark in place.
            Assert.Equal("1", svc.AluSer_CheckPedidoEliminado("451263", S, db, U, P, n, "T6"));
            Assert.Equal("DEV2", Scalar("select LastEquipamento from MovOcorrencias where NumProcesso='EL-1'"));
            // Asking as another technician answers "0" and clears LastEquipamento, so the request
            // can go to a device again.
            Assert.Equal("0", svc.AluSer_CheckPedidoEliminado("451263", S, db, U, P, n, "T7"));
            Assert.Equal("", Scalar("select LastEquipamento from MovOcorrencias where NumProcesso='EL-1'"));
        }

        // ---------------------------------------------------------------- rules and error paths

        [Fact]
        public void AluSer_SetDatasPedido_RefusesAnEmptyDateOrTimeAndAnUnknownStep()
        {
            // The refused calls must write nothing. After the accepted "ChegadaTecCli" step, the
            // departure columns are still NULL, shown as '' by IsNull, and only the arrival date,
            // time and intervention I2 are set.
            Pedido("DE-1", "T8", "2026-12-01");
            string n = NumRegisto("DE-1").ToString();
            Assert.Equal("exp_EmptyDate", svc.AluSer_SetDatasPedido("451263", S, db, U, P, "saidatecpolo", n, "", "10:00", "I1"));
            Assert.Equal("exp_EmptyTime", svc.AluSer_SetDatasPedido("451263", S, db, U, P, "saidatecpolo", n, "2026-12-13", "", "I1"));
            // An unknown step name, here "lunch", gives an "exp_" answer even when the date and
            // time are filled.
            Assert.StartsWith("exp_", svc.AluSer_SetDatasPedido("451263", S, db, U, P, "lunch", n, "2026-12-13", "10:00", "I1"));
            Assert.Equal("D:2026-12-13H:08:15", svc.AluSer_SetDatasPedido("451263", S, db, U, P, "ChegadaTecCli", n, "2026-12-13", "08:15", "I2"));
            Assert.Equal("||2026-12-13|08:15|I2", Scalar("select IsNull(DataSaidaTecPolo,'') + '|' + IsNull(HoraSaidaTecPolo,'') + '|' + DataChegadaTecCli + '|' + HoraChegadaTecCli + '|' + Intervencao from MovOcorrencias where NumProcesso='DE-1'"));
        }
    }

    // ==================================================================== AGLeitura (CAGLeitura)

    /// <summary>Meter reading: counters of customers (Clientes_Leituras), their readings and the readers' routes.</summary>
    [Collection("Settings file")]
    public class AGLeituraTests : JobTestBase
    {
        /// <summary>
        /// The AGLeitura tests share their own database.
        /// </summary>
        public AGLeituraTests(SqlServerFixture fx) : base(fx, "agleitura") { }

        [Fact]
        public void SQLToSQLite_AGLeitura_BehindTheLicence_ExportsCountersHistoryAndRoutes()
        {
            // old is 20 days back and recent is 2 days back. With a 7-day history window, only the
            // recent reading falls inside it.
            string old = DateTime.Now.AddDays(-20).ToString("yyyy-MM-dd"), recent = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
            // Counter CNT1 uses address 001 of customer C1 and is marked 'Sim'. CNT2 uses '000'
            // and is marked 'Não'. CNT1 has two readings, 100 (difference 10) and 130 (difference
            // 30). User U1 has CNT1 in position 1 of the route.
            Sql("INSERT INTO ParamGeral (NomeEmpresa, ContribuinteEmpresa, CasaDecQuant) VALUES ('Water Co', '500', 3); " +
                "INSERT INTO Clientes (Codigo, Descricao, Morada, Local) VALUES ('C1', 'Ana', 'Rua A', 'Porto'); " +
                "INSERT INTO ClientesMoradas (Cliente, Codigo, Morada, Local) VALUES ('C1', '001', 'Farm road', 'Braga'); " +
                "INSERT INTO Produtos (Codigo, Descricao) VALUES ('AG', 'Water'); " +
                "INSERT INTO Clientes_Leituras (Cliente, Produto, Identificador, MoradaContador, ProdutoRecolha) VALUES ('C1', 'AG', 'CNT1', '001', 'Sim'), ('C1', 'AG', 'CNT2', '000', 'Não'); " +
                $"INSERT INTO MovLeituras (Identificador, Data, Quantidade, Diferenca, ProdutoRecolha, InicioContagem) VALUES ('CNT1', '{old}', 100, 10, 'Sim', 0), ('CNT1', '{recent}', 130, 30, 'Sim', 0); " +
                "INSERT INTO Utilizador (Codigo, Login) VALUES ('U1', 'rui'); INSERT INTO ItinerarioLeituras (Utilizador, Identificador, Ordem) VALUES ('U1', 'CNT1', 1)");
            string file, conn;
            // CriaDBAGLeitura needs an open connection. It returns the SQLite connection string
            // and fills a[3] with the working file path.
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                object[] a = { c, db, U, "" };
                conn = (string)Invoke(new CAGLeitura(), "CriaDBAGLeitura", a);
                file = (string)a[3];
            }
            // The private worker is called with the history window 7 and route user U1, and ""
            // means success.
            Assert.Equal("", Invoke(new CAGLeitura(), "SQLToSQLite_AGLeitura0", "<SERVICE_ACCESS_CODE>", S, db, U, P, conn, file, 7, "U1"));
            // The final file's name is the working file's name minus its last three characters.
            // The worker leaves the data there and removes the working file.
            string final = file.Substring(0, file.Length - 3);
            Assert.False(File.Exists(file));
            DataTable t = Lite(final, "select Identificador, Morada, Localidade, UltLeitura, UltData, Minimo, Maximo, NumContagens from MovLeituras");
            // Only one of the two counters comes out, and the checks below show that it is CNT1.
            Assert.Single(t.Rows);
            // The address comes from ClientesMoradas row 001, not from the customer's own Morada
            // and Local.
            Assert.Equal("Farm road|Braga", t.Rows[0]["Morada"] + "|" + t.Rows[0]["Localidade"]);
            Assert.Equal(130.0, Convert.ToDouble(t.Rows[0]["UltLeitura"]));
            Assert.Equal(recent, t.Rows[0]["UltData"]);
            // Minimo and Maximo are the smallest and largest Diferenca (10 and 30). NumContagens
            // counts both readings, including the one older than the history window.
            Assert.Equal("10|30|2", Convert.ToDouble(t.Rows[0]["Minimo"]) + "|" + Convert.ToDouble(t.Rows[0]["Maximo"]) + "|" + t.Rows[0]["NumContagens"]);
            // The history table holds only the reading inside the 7-day window.
            Assert.Equal(recent, Lite(final, "select group_concat(Data) from MovLeiturasHist").Rows[0][0]);
            // The route row carries the user's login as UtilizadorNome.
            Assert.Equal("rui", Lite(final, "select UtilizadorNome from ItinerarioLeituras where Identificador='CNT1'").Rows[0][0]);
            Assert.Equal("Water Co", Lite(final, "select NomeEmpresa from ParamGeral").Rows[0][0]);
        }
    }

    // ==================================================================== AW (CAWGestPesa)

    /// <summary>Weighing station: packages (MovEmbalagens) put on pallets (MovPaletes).</summary>
    [Collection("Settings file")]
    public class AWGestPesaTests : JobTestBase
    {
        /// <summary>
        /// The AWGestPesa tests share their own database.
        /// </summary>
        public AWGestPesaTests(SqlServerFixture fx) : base(fx, "awgestpesa") { }

        /// <summary>Package nemb of 10 kg gross / 8 net / 2 tare on pallet npal ('' = none).</summary>
        private void Embalagem(string nemb, string npal, decimal bruto = 10)
        {
            // Box CX and product PERA are seeded once. Each package has tare 2, net = bruto - 2
            // and OutUniQuant 1, so bruto 12 gives net 10.
            Sql("IF NOT EXISTS (SELECT 1 FROM TabEmbalagens WHERE Codigo='CX') INSERT INTO TabEmbalagens (Codigo, Descricao) VALUES ('CX', 'Box'); " +
                "IF NOT EXISTS (SELECT 1 FROM Produtos WHERE Codigo='PERA') INSERT INTO Produtos (Codigo, Descricao) VALUES ('PERA', 'Pear'); " +
                "INSERT INTO MovEmbalagens (NumEmbalagem, NumPalete, Embalagem, Produto, Lote, PesoBruto, Tara, PesoLiquido, OutUniQuant) " +
                $"VALUES ('{nemb}', '{npal}', 'CX', 'PERA', 'L1', {bruto}, 2, {bruto - 2}, 1)");
        }

        [Fact]
        public void SQLToSQLite_AWGestPesa_ExportsTheStationSettings()
        {
            Sql("INSERT INTO ParamGeral (NomeEmpresa, CasaDecQuant) VALUES ('Fruit Co', 2); INSERT INTO PDA_Servico (Comando) VALUES ('tare-on'); " +
                "INSERT INTO Utilizador (Codigo, Login, Password) VALUES ('W1', 'wes', 'x'); INSERT INTO UtilConfGeral (Utilizador, Armazem, ArmazemVendedor) VALUES ('W1', 'A2', 'A1'); " +
                "INSERT INTO UtilConfig_Div (Utilizador, NomeForm, Chave) VALUES ('W1', 'SituacoesPesquisa', 'S1')");
            // The export answers at once with the path of a .db3 file that is built in the
            // background.
            string path = svc.SQLToSQLite_AWGestPesa("PASSCODE_PLACEHOLDER", S, db, U, P);
            Assert.EndsWith(".db3", path);
            // WaitExport's text starts with the file name followed by "|".
            Assert.StartsWith(Path.GetFileName(path) + "|", WaitExport(path));
            // ParamGeral in the file joins the company name with the PDA_Servico command.
            Assert.Equal("Fruit Co|tare-on", Lite(path, "select NomeEmpresa || '|' || Comando from ParamGeral").Rows[0][0]);
            // The user's ArmazemVendedor (A1) becomes ArmazemOrigem, and Armazem (A2) becomes
            // ArmazemDestino.
            Assert.Equal("wes|A1|A2", Lite(path, "select Login || '|' || ArmazemOrigem || '|' || ArmazemDestino from UtilConfGeral").Rows[0][0]);
            // The SituacoesPesquisa key's Chave is exported as Situacao.
            Assert.Equal("S1", Lite(path, "select Situacao from UtilConfig_Div where Utilizador='W1'").Rows[0][0]);
        }

        [Fact]
        public void DadosEmbalagens_AWGestPesa_GivesThePackageWithItsPalletCustomer()
        {
            // Pallet PD1 belongs to customer CLP and is still 'Pendente'.
            Sql("INSERT INTO Clientes (Codigo, Descricao) VALUES ('CLP', 'Market'); INSERT INTO MovPaletes (NumPalete, Cliente, Estado) VALUES ('PD1', 'CLP', 'Pendente')");
            Embalagem("ED1", "PD1", 12);
            // The answer is a SQLite file, read here through Lite64.
            DataTable t = Lite64(svc.DadosEmbalagens_AWGestPesa("", S, db, U, P, "ED1"), "select * from DadosEmbalagens");
            // PaleteDescricao is the pallet customer's description, not the pallet's own.
            Assert.Equal("PD1|Market|Box|Pear", t.Rows[0]["Palete"] + "|" + t.Rows[0]["PaleteDescricao"] + "|" + t.Rows[0]["TipoEmbalagemDescricao"] + "|" + t.Rows[0]["ProdutoDescricao"]);
            // Gross 12 minus tare 2 gives net 10.
            Assert.Equal(10.0, Convert.ToDouble(t.Rows[0]["PesoLiquido"]));
        }

        [Fact]
        public void PaletesDisponiveis_AWGestPesa_ListsThePendingPallets()
        {
            // Only 'Pendente' pallets are listed, so the 'Fechada' PA2 must be absent.
            Sql("INSERT INTO MovPaletes (NumPalete, Cliente, Estado) VALUES ('PA1', '', 'Pendente'), ('PA2', '', 'Fechada')");
            DataTable t = Lite64(svc.PaletesDisponiveis_AWGestPesa("", S, db, U, P), "select NumPalete from PaletesDisponiveis");
            Assert.Contains(t.Rows.Cast<DataRow>(), r => (string)r[0] == "PA1");
            Assert.DoesNotContain(t.Rows.Cast<DataRow>(), r => (string)r[0] == "PA2");
        }

        [Fact]
        public void MontaPalete_AWGestPesa_PutsThePackageOnThePalletAndGivesItsTotals()
        {
            // EM1 (20 kg) is already on PM1, and EM2 (10 kg) has no pallet.
            Embalagem("EM1", "PM1", 20);
            Embalagem("EM2", "");
            // The totals returned are those of the whole pallet after adding EM2: 2 packages and
            // 20 + 10 = 30 kg gross.
            DataTable t = Lite64(svc.MontaPalete_AWGestPesa("", S, db, U, P, "PM1", "EM2"), "select * from ContagensPalete");
            Assert.Equal("PM1", Scalar("select NumPalete from MovEmbalagens where NumEmbalagem='EM2'"));
            Assert.Equal(2L, Convert.ToInt64(t.Rows[0]["NumEmbalagens"]));
            Assert.Equal(30.0, Convert.ToDouble(t.Rows[0]["PesoBruto"]));
        }

        [Fact]
        public void QuantidadesPalete_AWGestPesa_SumsThePalletPackages()
        {
            // PQ1 gets 10 kg and 15 kg packages. EQ3 on PQ2 must not be counted.
            Embalagem("EQ1", "PQ1", 10);
            Embalagem("EQ2", "PQ1", 15);
            Embalagem("EQ3", "PQ2", 99);
            DataTable t = Lite64(svc.QuantidadesPalete_AWGestPesa("", S, db, U, P, "PQ1"), "select * from ContagensPalete");
            // The expected figures are count 2, gross 10 + 15 = 25, net 8 + 13 = 21, tare 2 + 2 =
            // 4, and OutUniQuant 1 + 1 = 2.
            Assert.Equal("2|25|21|4|2", t.Rows[0]["NumEmbalagens"] + "|" + Convert.ToDouble(t.Rows[0]["PesoBruto"]) + "|" + Convert.ToDouble(t.Rows[0]["PesoLiquido"]) + "|" + Convert.ToDouble(t.Rows[0]["Tara"]) + "|" + Convert.ToDouble(t.Rows[0]["OutUniQuant"]));
        }

        [Fact]
        public void MontaPalete_AWGestPesa_RefusesAnUnknownPackageOrOneAlreadyOnAPallet()
        {
            // ER1 is on pallet PR1.
            Embalagem("ER1", "PR1");
            // An unknown package gives "exp_". A package already on another pallet gives an "ex1_"
            // answer naming that pallet, and it stays on PR1.
            Assert.Equal("exp_Embalagem Inexistente!", svc.MontaPalete_AWGestPesa("", S, db, U, P, "PR2", "ER404"));
            Assert.Equal("ex1_Embalagem já associada à palete nº PR1!", svc.MontaPalete_AWGestPesa("", S, db, U, P, "PR2", "ER1"));
            Assert.Equal("PR1", Scalar("select NumPalete from MovEmbalagens where NumEmbalagem='ER1'"));
            // This first argument is refused with "exp_invalid", and the empty folder afterwards
            // shows that no export file was started.
            Assert.Equal("exp_invalid", svc.SQLToSQLite_AWGestPesa("142536", S, db, U, P));
            Assert.Empty(Directory.GetFiles(basePath));
        }
    }

    // ==================================================================== TORDAREX VENDEDORES (cWEncoMovel)

    /// <summary>
    /// Order-taking sellers: the exports wait for the ERP's "Export to PDA" job of the seller (a SQL Agent job in
    /// msdb, or its steps run directly when TabJobs names the seller) to write the seller's pda_config row, then
    /// copy the PDA_ staging tables into the device file.
    /// </summary>
    [Collection("Settings file")]
    public class WEncoMovelTests : JobTestBase
    {
        /// <summary>
        /// The seller export tests share their own database.
        /// </summary>
        public WEncoMovelTests(SqlServerFixture fx) : base(fx, "wencomovel") { }

        /// <summary>The seller's export job: one T-SQL step that writes the seller's configuration row.</summary>
        private void ConfigJob(string v, bool viaTabJobs = false)
        {
            // The job's single step inserts the seller's PDA_Config row, which the exports wait
            // for.
            ExportJob(v, $"INSERT INTO PDA_Config (Vendedor, NomeEmpresa, VendedorDescricao, DecimaisPreco) VALUES ('{v}', 'Shop {v}', 'Seller {v}', 2)");
            // The TabJobs row makes the service run the job's steps itself.
            if (viaTabJobs) Sql($"INSERT INTO TabJobs (Vendedor) VALUES ('{v}')");
        }

        private void Inventario(string v)
        {
            // The product code is "PI" + seller, e.g. PIN1 for seller N1, which is the key the
            // assertions query.
            Sql($"INSERT INTO PDA_ProdutosInventario (Vendedor, Produto, ProdutoDescricao, Armazem, Lote) VALUES ('{v}', 'PI{v}', 'Item {v}', 'A1', 'L9'); " +
                $"INSERT INTO PDA_ProdutosInventarioTabelas (Vendedor, Tabela, Codigo, Descricao) VALUES ('{v}', 'Cor', 'AZ', 'Blue')");
        }

        private void Imagem(string v)
        {
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                // Parameterised insert, so the byte array goes in as an Image value. The tests
                // only check that the row is exported.
                var cmd = new SqlCommand("INSERT INTO PDA_Produtos (Vendedor, Codigo, Imagem) VALUES (@v, @c, @i)", c);
                cmd.Parameters.AddWithValue("@v", v);
                cmd.Parameters.AddWithValue("@c", "IMG" + v);
                cmd.Parameters.Add("@i", SqlDbType.Image).Value = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void SQLToDevice_CopiesTheSellerConfigAndCustomersAfterTheAgentJob()
        {
            ConfigJob("D1");
            // The row of seller D9 must not reach D1's file.
            Sql("INSERT INTO PDA_Clientes (Vendedor, Codigo, Descricao, Localidade, Saldo) VALUES ('D1', 'CD1', 'Ana', 'Porto', 12.5), ('D9', 'CD9', 'Other', '', 0)");
            string r = svc.SQLToDevice("", "D1", "", S, db, U, P);
            // VendedorNome in the device's Config comes from PDA_Config's VendedorDescricao.
            Assert.Equal("Shop D1|Seller D1", Lite64(r, "select NomeEmpresa || '|' || VendedorNome from Config").Rows[0][0]);
            DataTable t = Lite64(r, "select * from Clientes");
            Assert.Single(t.Rows);
            Assert.Equal("Ana", t.Rows[0]["Descricao"]);
            // SQLToDevice returns the file in its answer and leaves no file in basePath.
            Assert.Empty(Directory.GetFiles(basePath));
        }

        [Fact]
        public void SQLToDeviceInv_CopiesTheInventoryListsAfterTheTabJobsSteps()
        {
            // This seller goes through the TabJobs path rather than SQL Agent.
            ConfigJob("N1", viaTabJobs: true);
            Inventario("N1");
            string r = svc.SQLToDeviceInv("", "N1", "", S, db, U, P);
            Assert.Equal("Item N1|A1|L9", Lite64(r, "select ProdutoDescricao || '|' || Armazem || '|' || Lote from ProdutosInventario where Produto='PIN1'").Rows[0][0]);
            Assert.Equal("Blue", Lite64(r, "select Descricao from ProdutosInventarioTabelas where Codigo='AZ'").Rows[0][0]);
        }

        [Fact]
        public void SQLToDeviceImg_CopiesTheProductImages()
        {
            ConfigJob("G1");
            Imagem("G1");
            DataTable t = Lite64(svc.SQLToDeviceImg("", "G1", "", S, db, U, P), "select * from ImagensProdutos");
            Assert.Single(t.Rows);
            // The code is looked for among all the row's values, so the column order does not
            // matter.
            Assert.Contains("IMGG1", t.Rows[0].ItemArray.Select(x => x.ToString()));
        }

        [Fact]
        public void SQLToSQLite_WEncoMovelInv_BuildsTheInventoryFileInTheBackground()
        {
            ConfigJob("N2");
            Inventario("N2");
            // The path comes back at once while the file is built in the background.
            string path = svc.SQLToSQLite_WEncoMovelInv("142536", "N2", "", S, db, U, P);
            // The name in WaitExport's text is the path relative to basePath: the path minus
            // basePath and one separator.
            Assert.StartsWith(path.Substring(basePath.Length + 1) + "|", WaitExport(path));
            Assert.Equal("Item N2", Lite(path, "select ProdutoDescricao from ProdutosInventario where Produto='PIN2'").Rows[0][0]);
        }

        [Fact]
        public void SQLToSQLite_WEncoMovelImg_BuildsTheImagesFileInTheBackground()
        {
            ConfigJob("G2");
            Imagem("G2");
            string path = svc.SQLToSQLite_WEncoMovelImg("142536", "G2", "", S, db, U, P);
            Assert.StartsWith(path.Substring(basePath.Length + 1) + "|", WaitExport(path));
            Assert.Equal(1L, Lite(path, "select count(*) from ImagensProdutos").Rows[0][0]);
        }

        [Fact]
        public void TemRecibosPorProcessar_CountsTheSellersReceiptsAndTheExchangeFiles()
        {
            // For R1, ('', '') and (NULL, 'N') are counted. The processed row 'S' and the row with
            // enviadoECN 'S' are not, and R2's row belongs to another seller, giving 2.
            Sql("INSERT INTO PDA_Recibos (Vendedor, Processado, enviadoECN) VALUES ('R1', '', ''), ('R1', NULL, 'N'), ('R1', 'S', ''), ('R1', '', 'S'), ('R2', '', '')");
            // Empty exchange codes leave the exchange database out of the count.
            Assert.Equal(2, svc.TemRecibosPorProcessar(S, U, P, db, "R1", "", ""));
            // The exchange database holds one unprocessed 5015 file from ECN-R1 to ECN-F. The
            // processed one and the one from ECN-R9 do not match, so the total becomes 2 + 1 = 3.
            fx.CreateDatabase("elsifcomnet");
            fx.Execute("elsifcomnet", "CREATE TABLE FicheirosRecebe (NumRegisto int IDENTITY(1,1), Tipo varchar(10), Processada varchar(1), Emissor varchar(20), Receptor varchar(20)); " +
                "INSERT INTO FicheirosRecebe (Tipo, Processada, Emissor, Receptor) VALUES ('5015', 'N', 'ECN-R1', 'ECN-F'), ('5015', 'S', 'ECN-R1', 'ECN-F'), ('5015', 'N', 'ECN-R9', 'ECN-F')");
            // The service reads the exchange server's login from elsifcomnet_config, with the
            // password encrypted by MainMod.EncryptData under MainMod.P.
            Sql($"INSERT INTO elsifcomnet_config (Servidor, Login, Password) VALUES ('{S}', '{U}', '{MainMod.EncryptData(P, MainMod.P)}')");
            Assert.Equal(3, svc.TemRecibosPorProcessar(S, U, P, db, "R1", "ECN-R1", "ECN-F"));
        }

        // ---------------------------------------------------------------- rules and error paths

        [Fact]
        public void TheSellerLockRefusesASecondTransferAndIsFreedAfterAFailedJobStart()
        {
            // The lock is taken on a connection this test holds open, so the service sees the
            // seller as busy.
            using (var held = new SqlConnection(fx.ConnectionString(db)))
            {
                held.Open();
                // false takes the lock and returns true when it is granted, and true at the next
                // call releases it.
                Assert.True(MainMod.LockVendedor(held, db, "L1", false));
                Assert.Equal("exp_Este Vendedor está a utilizar o serviço de transferência.\r\nNão pode Importar", svc.SQLToDeviceInv("", "L1", "", S, db, U, P));
                MainMod.LockVendedor(held, db, "L1", true);
            }
            // No export job for the seller: SQL Agent's answer comes back and the lock is released.
            string r = svc.SQLToDeviceInv("", "L1", "", S, db, U, P);
            // With no export job, SQL Agent's error text is passed through inside the "exp_"
            // answer.
            Assert.StartsWith("exp_Ocorreu um erro!", r);
            Assert.Contains("does not exist", r);
            // The same seller succeeding after a job is created shows that the failed run released
            // its lock.
            ConfigJob("L1");
            Inventario("L1");
            Assert.Equal("Item L1", Lite64(svc.SQLToDeviceInv("", "L1", "", S, db, U, P), "select ProdutoDescricao from ProdutosInventario").Rows[0][0]);
        }

        [Fact]
        public void TheExportsEndWithAnErrorWhenTheAgentJobWritesNoConfig()
        {
            // No TabJobs row: SQL Agent runs the seller's job, whose step writes no pda_config row.
            ExportJob("J1", "DELETE FROM PDA_Config WHERE Vendedor='J1'");
            // The two background exports are wrapped in WaitExport, so every entry returns the
            // final answer text.
            Func<string>[] exports =
            {
                () => svc.SQLToDevice("", "J1", "", S, db, U, P),
                () => svc.SQLToDeviceImg("", "J1", "", S, db, U, P),
                () => svc.SQLToDeviceInv("", "J1", "", S, db, U, P),
                () => WaitExport(svc.SQLToSQLite_WEncoMovelInv("142536", "J1", "", S, db, U, P), 30),
                () => WaitExport(svc.SQLToSQLite_WEncoMovelImg("142536", "J1", "", S, db, U, P), 30),
            };
            // Each one in turn: a seller still locked by the one before would be refused instead.
            foreach (Func<string> export in exports)
            {
                // Each export runs on a task, so an export that never ends fails the Wait after 40
                // s instead of hanging the run.
                var run = System.Threading.Tasks.Task.Run(export);
                Assert.True(run.Wait(40000), "the export ends once the job has run");
                Assert.StartsWith("exp_", run.Result);
                // Every path reports the same MainMod.ErroExportacaoSemPDAConfig text.
                Assert.Contains(MainMod.ErroExportacaoSemPDAConfig, run.Result);
            }
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                // Being able to take the lock afterwards shows that none of the five failed
                // exports left the seller locked.
                Assert.True(MainMod.LockVendedor(c, db, "J1", false));
            }
        }
    }

    /// <summary>
    /// The Verba app asks this service for a supplier's data: the suppliers are the WelraNor servers of the
    /// settings (MainMod.welranorservers), each a company database "AlreRo"/"EuroGest" + CodEmpresa.
    /// </summary>
    [Collection("Settings file")]
    public class WEncoMovelVerbaTests : JobTestBase
    {
        /// <summary>
        /// The database passed to the base holds the supplier's ParamGeral row. EuroGest01 is
        /// created alongside it.
        /// </summary>
        public WEncoMovelVerbaTests(SqlServerFixture fx) : base(fx, "AlreRo01")
        {
            // xUnit builds a new instance for each test, so the static set guarded by the lock
            // lets EuroGest01 be created and seeded only once per fixture.
            lock (made)
                if (made.Add(fx))
                {
                    fx.CreateDatabase("EuroGest01");
                    Sql("INSERT INTO ParamGeral (NomeEmpresa, ContribuinteEmpresa) VALUES ('Supplier One', '501')");
                }
            // The static server list is set again for every test. The password is stored encrypted
            // with EncryptData under MainMod.P, like the other saved logins.
            MainMod.welranorservers = new System.Collections.Generic.Dictionary<string, WelraNorServer>
            {
                ["SUP1"] = new WelraNorServer { ID = "SUP1", Server = S, Login = U, Pwd = MainMod.EncryptData(P, MainMod.P), CodEmpresa = "01", Vendedor = "V7" },
            };
        }

        /// <summary>
        /// Keyed by fixture instance, so a new fixture gets its databases set up again.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<SqlServerFixture> made = new System.Collections.Generic.HashSet<SqlServerFixture>();

        public override void Dispose()
        {
            // Clearing the static list keeps the supplier from reaching tests of other classes in
            // the collection.
            MainMod.welranorservers = null;
            base.Dispose();
        }

        [Fact]
        public void EmpresasWelraNorToVerba_ListsTheSuppliersCompanies()
        {
            ListaEmpresas ok = Assert.Single(svc.EmpresasWelraNorToVerba());
            // The entry combines the server ID with the supplier's company name and tax number.
            Assert.Equal("SUP1|Supplier One|501", ok.ID + "|" + ok.NomeEmpresa + "|" + ok.Contribuinte);
        }

        [Fact]
        public void DadosEmpresaToVerba_GivesTaxNumberNameAndSeller()
        {
            // The answer is tax number, name and the server's Vendedor, joined by "<@>". An
            // unknown supplier ID gives an "exp_" answer.
            Assert.Equal("501<@>Supplier One<@>V7", svc.DadosEmpresaToVerba("", "", "SUP1"));
            Assert.StartsWith("exp_O Fornecedor Indicado não se encontra disponível", svc.DadosEmpresaToVerba("", "", "NOPE"));
        }

        [Fact]
        public void SQLToVerba_BuildsTheCustomersFileOfTheSellersUser()
        {
            // The settings row maps seller V7 to user U7, whose warehouse A1 gives Armazem and
            // EmpresaCab1 (A1's Linha1). Only C1 has the tax number 123 asked for below.
            fx.Execute("EuroGest01",
                "INSERT INTO UtilConfig_Div (Utilizador, NomeForm, Chave, Conteudo, TipoConteudo) VALUES ('V7', 'frmPDA_JOBS', 'Utilizador', 'U7', 'String'); " +
                "INSERT INTO UtilConfGeral (Utilizador, Armazem) VALUES ('U7', 'A1'); INSERT INTO Armazens (Codigo, Descricao, Linha1) VALUES ('A1', 'Main', 'Line one'); " +
                "INSERT INTO TabVendedor (Codigo, Descricao) VALUES ('V7', 'Seller Seven'); INSERT INTO ParamGeral (NomeEmpresa, ContribuinteEmpresa, CasaDecPreco) VALUES ('Supplier One', '501', 2); " +
                "INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('A', '1'); INSERT INTO TabGrupoCli (Codigo, Descricao) VALUES ('G', 'Grp'); " +
                "INSERT INTO TabFamCli (Codigo, Descricao) VALUES ('F', 'Fam'); INSERT INTO TabSubFamCli (Codigo, Descricao) VALUES ('S', 'Sub'); " +
                "INSERT INTO Clientes (Codigo, Descricao, Contribuinte, Situacao, Grupo, Familia, SubFamilia, LimiteCredito) VALUES ('C1', 'Shop', '123', 'A', 'G', 'F', 'S', 0), ('C2', 'Other', '999', 'A', 'G', 'F', 'S', 0)");
            // The second argument is the customer's tax number, and the third is the supplier ID
            // from the server list.
            string r = svc.SQLToVerba("", "123", "SUP1");
            Assert.Equal("Supplier One|A1|Seller Seven|Line one", Lite64(r, "select NomeEmpresa || '|' || Armazem || '|' || VendedorNome || '|' || EmpresaCab1 from Config").Rows[0][0]);
            DataTable t = Lite64(r, "select Codigo, Descricao from Clientes");
            Assert.Single(t.Rows);
            Assert.Equal("Shop", t.Rows[0]["Descricao"]);
        }
    }

    // ==================================================================== AV - VENDEDORES (cAVVendedor)

    /// <summary>
    /// Van sellers of the Verba app. The exports and the import sit behind the Verba licence (CVerbaLic), which
    /// refuses here: their tests are in LicenceGateTests.
    /// </summary>
    [Collection("Settings file")]
    public class AVVendedorTests : JobTestBase
    {
        /// <summary>
        /// The seller tests share their own database.
        /// </summary>
        public AVVendedorTests(SqlServerFixture fx) : base(fx, "avvendedor") { }

        [Fact]
        public void AVVendedor_PodeImportar_AcceptsTheSellersLastDeviceOrAFirstOne()
        {
            // A1 is bound to device DEV-1. A2 has an empty key, so any device is accepted as a
            // first one.
            Sql("INSERT INTO TabVendedor (Codigo, Descricao) VALUES ('A1', 'Ana'), ('A2', 'Rui'); " +
                "INSERT INTO ConfiguraExportVendedores (Vendedor, ChaveEquipamento) VALUES ('A1', 'DEV-1'), ('A2', '')");
            Assert.Equal("0", svc.AVVendedor_PodeImportar(S, db, U, P, "A1", "DEV-1"));
            Assert.Equal("0", svc.AVVendedor_PodeImportar(S, db, U, P, "A2", "DEV-9"));
        }

        [Fact]
        public void AVVendedor_PodeImportar_RefusesUnknownOrUnconfiguredSellersAndAnotherDevice()
        {
            Sql("INSERT INTO TabVendedor (Codigo, Descricao) VALUES ('B1', 'Eva'), ('B2', 'Sem config'); " +
                "INSERT INTO ConfiguraExportVendedores (Vendedor, ChaveEquipamento) VALUES ('B1', 'DEV-1')");
            // A device other than the bound one gives "ex1_".
            Assert.StartsWith("ex1_", svc.AVVendedor_PodeImportar(S, db, U, P, "B1", "DEV-2"));
            // A seller missing from TabVendedor and one with no ConfiguraExportVendedores row both
            // give "ex0_", with different texts. The second ends in " ! ".
            Assert.StartsWith("ex0_O vendedor configurado", svc.AVVendedor_PodeImportar(S, db, U, P, "ZZ", "DEV-1"));
            Assert.Equal("ex0_O vendedor (B2) não está configurado na empresa para utilização deste aplicativo ! ", svc.AVVendedor_PodeImportar(S, db, U, P, "B2", "DEV-1"));
        }
    }

    // ==================================================================== licence and pass-phrase gates

    /// <summary>
    /// The licence gates of the six regions: the licence is read (EuroUpdates..Licenca for FenraTroLic, the
    /// company's own Licenca table for CVerbaLic) and refused, since nothing here can decode it. Each gated job
    /// answers its error the way its caller expects (a returned "exp_" text, or the error the device's CheckFile_New
    /// poll hands over) and writes nothing.
    /// </summary>
    [Collection("Settings file")]
    public class LicenceGateTests : JobTestBase
    {
        /// <summary>
        /// The third base argument seeds a Licenca row that the licence check reads and refuses.
        /// </summary>
        public LicenceGateTests(SqlServerFixture fx)
            : base(fx, "gates", "INSERT INTO Licenca (Licenca) VALUES ('<Licenca><id>1</id><ver>3</ver><data>AAAA</data></Licenca>')")
        {
            LicenceServer();
        }

        /// <summary>
        /// Builds a device file with one reading and an empty inventory table and returns its path,
        /// which is also read as bytes for the upload variants.
        /// </summary>
        private string Device(string name) => DeviceFile(name, "create table MovLeituras (NumRegisto integer, Identificador text, Cliente text, Data text, Leitura real); " +
            "insert into MovLeituras values (1, 'CNT1', 'C1', '2026-12-01', 10); create table produtosinventario (produto text, quantidade real)");

        [Fact]
        public void LicenceRefusedJobsAnswerTheirErrorAndWriteNothing()
        {
            // ALUGUER SERVICOS (ALU123): the export's worker files the error for the device's poll.
            string alu = svc.AluSer_PrepareDB("451263", S, db, U, P, "T1", null, null, null);
            // The error is filed for WaitExport's poll rather than returned, and no device file is
            // left.
            Assert.StartsWith("exp_", WaitExport(alu));
            Assert.False(File.Exists(alu));
            Assert.StartsWith("exp_", svc.AluSer_CheckPedidos("451263", S, db, U, P, "T1", "DEV", S, U, P));

            // AGLeitura (GEI123)
            Assert.StartsWith("exp_", svc.SQLToSQLite_AGLeitura("<SERVICE_ACCESS_CODE>", S, db, U, P, S, U, P, 7, "U1"));
            string ag = Device("ag.db3");
            // Upload by bytes. MovLeiturasREC staying empty shows that nothing was written.
            Assert.StartsWith("exp_", svc.DeviceTOSQL_AGLeitura("", S, db, U, P, "ag.db3", File.ReadAllBytes(ag), "U1", S, U, P));
            Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from MovLeiturasREC")));

            // TORDAREX VENDEDORES (WEC543 / ENC123): imports refused before the file is read or deleted.
            string inv = Device("inv.db3");
            // Two calls name inv.db3 in the folder and two upload its bytes as inv2.db3.
            Assert.StartsWith("exp_", svc.WEncoMovelInv_DeviceToSQL(451263, "V1", S, db, U, P, "inv.db3", S, U, P));
            Assert.StartsWith("exp_", svc.DeviceToSQLInv(451263, "V1", S, db, U, P, "inv2.db3", File.ReadAllBytes(inv), S, U, P));
            Assert.StartsWith("exp_", svc.WEncoMovel_DeviceToSQL(451263, "V1", S, db, U, P, 30, "inv.db3", S, U, P, ""));
            Assert.StartsWith("exp_", svc.DeviceToSQL(784512, "V1", S, db, U, P, 30, "inv2.db3", File.ReadAllBytes(inv), S, U, P));
            // The named file is not deleted, the uploaded one is never saved, and the collection
            // table stays empty.
            Assert.True(File.Exists(inv));
            Assert.False(File.Exists(Path.Combine(basePath, "inv2.db3")));
            Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from PDA_ProdutosInventarioRecolha")));
            // The seller export reads the licence before it locks the seller or starts the job.
            string wec = svc.SQLToSQLite_WEncoMovel("142536", "V1", "", S, db, U, P, "DEV", S, U, P, "1", "14");
            // The refusal comes through the export's poll, like the other background jobs.
            Assert.StartsWith("exp_", WaitExport(wec));

            // AV - VENDEDORES (Verba licence)
            string av = svc.SQLToSQLite_AVVendedor("142536", S, db, U, P, "A1", "DEV", 0, 0, 0, "1", "14");
            Assert.StartsWith("exp_", WaitExport(av));
            // The refused AV export leaves no file at its returned path.
            Assert.False(File.Exists(av));
            string reforco = svc.SQLToSQLite_AVVendedor_Reforco("142536", S, db, U, P, "A1", "DEV", "ag.db3");
            Assert.StartsWith("exp_", WaitExport(reforco));
            Assert.StartsWith("exp_", svc.AVVendedor_DeviceToSQL(451263, "", S, db, U, P, "ag.db3", "A1", "DEV"));
            // ag.db3 is still there after the refused AV import.
            Assert.True(File.Exists(ag));
        }

        [Fact]
        public void WrongPassPhrasesAndEscapingNamesAreRefusedBeforeAnyWork()
        {
            // Each call is refused with a fixed text before any database or file work. The folder
            // check at the end covers them all.
            Assert.Equal("exp_invalid", svc.SQLToSQLite_AVVendedor("451263", S, db, U, P, "A1", "DEV", 0, 0, 0, "", ""));
            Assert.Equal("exp_invalid", svc.SQLToSQLite_AVVendedor_Reforco("1", S, db, U, P, "A1", "DEV", "x.db3"));
            // A numeric pass-phrase of 0 gives "exp_Não Autorizado" rather than "exp_invalid".
            Assert.Equal("exp_Não Autorizado", svc.AVVendedor_DeviceToSQL(0, "", S, db, U, P, "x.db3", "A1", "DEV"));
            Assert.Equal("exp_Aplicação não suportada", svc.AluSer_PrepareDB("142536", S, db, U, P, "T1", null, null, null));
            Assert.Equal("exp_invalid", svc.SQLToSQLite_AGLeitura("142536", S, db, U, P, S, U, P, 7, "U1"));
            Assert.Equal("exp_invalid", svc.SQLToSQLite_WEncoMovel("451263", "V1", "", S, db, U, P, "", S, U, P, "", ""));
            Assert.Equal("exp_invalid", svc.SQLToSQLite_WEncoMovelInv("", "V1", "", S, db, U, P));
            Assert.Equal("exp_invalid", svc.SQLToSQLite_WEncoMovelImg("", "V1", "", S, db, U, P));
            // "..\" climbs out of basePath into a sibling whose name begins with basePath's folder
            // name, e.g. C:\d\files becomes C:\d\files_out.db3. A check that only compares the
            // start of the full path would therefore let it through.
            string outside = "..\\" + Path.GetFileName(basePath) + "_out.db3";
            Assert.StartsWith("exp_Nome de ficheiro inválido", svc.SQLToSQLite_AVVendedor_Reforco("142536", S, db, U, P, "A1", "DEV", outside));
            Assert.StartsWith("exp_", svc.IntegraRecolhasOffline_QRecPoc(outside, S, U, P));
            // No refused call may leave a file in basePath.
            Assert.Empty(Directory.GetFiles(basePath));
        }
    }
}
