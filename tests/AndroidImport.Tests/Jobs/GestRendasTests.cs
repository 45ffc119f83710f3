/*
 * These tests drive the AndroidImport service's GestRendas jobs against a SQL Server fixture that
 * GestRendasServer seeds once for the whole class. Each test instance points the static
 * MainMod.FilePath at its own new temp folder and clears it again on dispose. The "Settings file"
 * collection keeps these tests from running in parallel with others that share that static path. A
 * device build is checked by polling CheckFile_New until its state leaves "0" and then opening the
 * resulting SQLite file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The land-rent database, its user database GestRendasConfig and the Verba company it bills through.</summary>
    public sealed class GestRendasServer : IDisposable
    {
        public const string Db = "TR_GestRendas";
        /// <summary>
        /// IClassFixture gives every test in the class this one instance, so the rows seeded here
        /// and any later changes to them are shared by all the tests.
        /// </summary>
        public readonly Support.SqlServerFixture Sql = new Support.SqlServerFixture();

        public GestRendasServer()
        {
            Sql.CreateDatabase(Db);
            Sql.CreateDatabase("GestRendasConfig");
            Sql.CreateDatabase("VerbaTR1");
            // R2's empty VerbaCod and the inactive second contract give the export rows it must
            // leave out. The missing-Verba test expects "VerbaTRMissing" in its error, which
            // matches the VerbaTR1 database created above for VerbaEmpresa 'TR1'.
            Sql.Execute(Db, "INSERT INTO Rendeiros (Codigo, VerbaCod) VALUES ('R1', 'C1'); INSERT INTO Rendeiros (Codigo, VerbaCod) VALUES ('R2', '');"
                + "INSERT INTO Configura (VerbaEmpresa) VALUES ('TR1');"
                + "INSERT INTO Contratos (ParcelaActiva) VALUES ('1'); INSERT INTO Contratos (ParcelaActiva) VALUES ('0');");
            // C1 owes 100 (one invoice of 100 with 60 still open, a debit note of 40 fully paid) and has a credit of 30.
            Sql.Execute("VerbaTR1", "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('C1', 'FAC', '00000001', '2026', '2026-01-05', 100, 60, 'D+');"
                + "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('C1', 'NDB', '00000002', '2026', '2026-01-06', 40, 0, 'D+');"
                + "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('C1', 'REC', '00000003', '2026', '2026-01-07', 30, 0, 'C+');");
            // u1 may use the app (its base access row), u2 may not.
            Sql.Execute("GestRendasConfig", "INSERT INTO UserManagement (LoginName, Pin, Password, CtrlCap) VALUES ('u1', '1111', 'pw-u1', '');"
                + "INSERT INTO UserManagement (LoginName, Pin, Password, CtrlCap) VALUES ('u2', '2222', 'pw-u2', '');"
                + "INSERT INTO Acessos (Utilizador, Value, Chave, Chave1, Form, Ctrl) VALUES ('u1', 1, 'k', 'k', '', '')");
        }

        public void Dispose()
        {
            Sql.Dispose();
        }
    }

    /// <summary>Region "GEST RENDAS" (CGestRendas).</summary>
    [Collection("Settings file")]
    public class GestRendasTests : IClassFixture<GestRendasServer>, IDisposable
    {
        private readonly GestRendasServer m_srv;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh folder named
        /// with a dash-free GUID.
        /// </summary>
        private readonly string m_base = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tordarex_gr_" + Guid.NewGuid().ToString("N"))).FullName;

        public GestRendasTests(GestRendasServer srv)
        {
            m_srv = srv;
            MainMod.FilePath = m_base;
        }

        public void Dispose()
        {
            MainMod.FilePath = null;
            // Pooled SQLite connections can keep the db3 file open, which would make the delete
            // fail. The catch ignores whatever is still locked.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(m_base, true); } catch (IOException) { }
        }

        private static object Scalar(SQLiteConnection c, string sql)
        {
            // SQLite returns count(*) as a 64-bit integer, which is why the asserts compare with
            // 2L rather than 2.
            return new SQLiteCommand(sql, c).ExecuteScalar();
        }

        [Fact]
        public void GestRendas_SQLToDevice_BuildsTheDevicesDatabase()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // The call returns the target path at once, under the folder set in MainMod.FilePath,
            // while the build goes on in the background.
            string fn = svc.GestRendas_SQLToDevice("142536", m_srv.Sql.Server, GestRendasServer.Db, "sa", "sa");
            Assert.StartsWith(m_base, fn);

            // The device polls until the background build has renamed the file.
            string state = "0";
            // The loop polls every 200 ms for up to 60 seconds and stops as soon as the state is
            // anything other than "0".
            for (DateTime end = DateTime.Now.AddSeconds(60); state == "0" && DateTime.Now < end; Thread.Sleep(200))
                state = svc.CheckFile_New(0, fn);
            // A finished build answers with the file name followed by "|". An "exp_" error would
            // fail this check.
            Assert.StartsWith(Path.GetFileName(fn) + "|", state);

            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + fn))
            {
                c.Open();
                Assert.Equal(2L, Scalar(c, "select count(*) from Rendeiros"));
                Assert.Equal(1L, Scalar(c, "select count(*) from Contratos"));
                // Only the FAC still has a non-zero SaldoDoc, so it is the one pending document.
                Assert.Equal("FAC", Scalar(c, "select Tipo from DocsPendentes where Rendeiro='R1'"));
                Assert.Equal(1L, Scalar(c, "select count(*) from DocsPendentes"));
                // 110 comes from the document totals: debits 100 + 40, minus the 30 credit.
                Assert.Equal(110.0, Convert.ToDouble(Scalar(c, "select Saldo from Saldos where Rendeiro='R1'")));
                // group_concat must yield only u1, because u2 has no Acessos row.
                Assert.Equal("u1", Scalar(c, "select group_concat(LoginName) from UserManagement"));
            }
        }

        [Fact]
        public void GestRendas_SQLToDevice_CopiesAnNvarcharColumn()
        {
            // The altered table stays that way for later tests on the shared fixture.
            // count(Apelido) counts non-null values, so 0 means the column reached the device with
            // only nulls. Without the column the query would throw.
            m_srv.Sql.Execute("GestRendasConfig", "ALTER TABLE UserManagement ADD Apelido nvarchar(50) NULL");
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            string fn = svc.GestRendas_SQLToDevice("142536", m_srv.Sql.Server, GestRendasServer.Db, "sa", "sa");
            string state = "0";
            for (DateTime end = DateTime.Now.AddSeconds(60); state == "0" && DateTime.Now < end; Thread.Sleep(200))
                state = svc.CheckFile_New(0, fn);
            Assert.StartsWith(Path.GetFileName(fn) + "|", state);

            using (SQLiteConnection c = new SQLiteConnection("Data Source=" + fn))
            {
                c.Open();
                Assert.Equal(0L, Scalar(c, "select count(Apelido) from UserManagement"));
            }
        }

        [Fact]
        public void GestRendas_ChangePin_SetsTheUsersPin()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // Success is an empty string. An unknown login gives an "exp_" answer instead.
            Assert.Equal("", svc.GestRendas_ChangePin("142536", m_srv.Sql.Server, "sa", "sa", "u2", "9876"));
            Assert.Equal("9876", PinOf("u2"));
            Assert.StartsWith("exp_", svc.GestRendas_ChangePin("142536", m_srv.Sql.Server, "sa", "sa", "nobody", "1"));
        }

        [Fact]
        public void GestRendas_GetPassword_ReadsTheUsersPassword()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            Assert.Equal("pw-u1", svc.GestRendas_GetPassword("142536", m_srv.Sql.Server, "GestRendasConfig", "sa", "sa", "u1"));
            // The exact not-found text is checked, not just its prefix.
            Assert.Equal("exp_Utilizador Não Encontrado", svc.GestRendas_GetPassword("142536", m_srv.Sql.Server, "GestRendasConfig", "sa", "sa", "nobody"));
        }

        [Fact]
        public void GestRendas_ChangePinAndGetPassword_ReportAFailedConnection()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // Empty credentials and a database that does not exist both have to come back as
            // "exp_" strings, not as exceptions.
            Assert.StartsWith("exp_", svc.GestRendas_ChangePin("142536", m_srv.Sql.Server, "", "", "u2", "5555"));
            Assert.StartsWith("exp_", svc.GestRendas_GetPassword("142536", m_srv.Sql.Server, "TR_NoSuchDb", "sa", "sa", "u1"));
        }

        [Fact]
        public void GestRendas_SQLToDevice_HandsAFailedBuildToTheDevicesPoll()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // The database cannot be opened: the answer is an error at once.
            Assert.StartsWith("exp_", svc.GestRendas_SQLToDevice("142536", m_srv.Sql.Server, "TR_NoSuchDb", "", ""));

            // The company's Verba database is missing: the build fails in the background and the poll tells it.
            m_srv.Sql.Execute(GestRendasServer.Db, "UPDATE Configura SET VerbaEmpresa='TRMissing'");
            // The finally block puts 'TR1' back so that later tests on the shared fixture still
            // find the Verba database.
            try
            {
                string fn = svc.GestRendas_SQLToDevice("142536", m_srv.Sql.Server, GestRendasServer.Db, "sa", "sa");
                string state = "0";
                for (DateTime end = DateTime.Now.AddSeconds(60); state == "0" && DateTime.Now < end; Thread.Sleep(200))
                    state = svc.CheckFile_New(0, fn);
                Assert.StartsWith("exp_", state);
                // The error names the Verba database it tried to open, built from the changed
                // VerbaEmpresa.
                Assert.Contains("VerbaTRMissing", state);
            }
            finally
            {
                m_srv.Sql.Execute(GestRendasServer.Db, "UPDATE Configura SET VerbaEmpresa='TR1'");
            }
        }

        [Fact]
        public void EveryGestRendasJobRefusesAWrongPassPhrase()
        {
            AndroidImportService.AndroidImport svc = new AndroidImportService.AndroidImport();
            // Each wrong pass phrase, including an empty one, is refused with exactly
            // "exp_invalid".
            Assert.Equal("exp_invalid", svc.GestRendas_SQLToDevice("451263", m_srv.Sql.Server, GestRendasServer.Db, "sa", "sa"));
            Assert.Equal("exp_invalid", svc.GestRendas_ChangePin("", m_srv.Sql.Server, "sa", "sa", "u1", "0000"));
            Assert.Equal("exp_invalid", svc.GestRendas_GetPassword("x", m_srv.Sql.Server, "GestRendasConfig", "sa", "sa", "u1"));
            // A refused call must leave no file in the folder and, as the next line checks, must
            // not change u1's PIN.
            Assert.Empty(Directory.GetFiles(m_base));
            Assert.Equal("1111", PinOf("u1"));
        }

        private string PinOf(string user)
        {
            // The PIN is read straight from SQL Server with a parameter, so the check does not go
            // through the service.
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(m_srv.Sql.ConnectionString("GestRendasConfig")))
            {
                conn.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("select Pin from UserManagement where LoginName=@u", conn);
                cmd.Parameters.AddWithValue("@u", user);
                // Convert.ToString turns a null scalar, meaning no such user, into an empty
                // string.
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }
    }
}
