using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;
using Service = AndroidImportService.AndroidImport;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Region "MobilVet": the vets' device exports and imports (cMobilVet).</summary>
    public class MobilVetTests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture sql;
        readonly string db;
        readonly Service svc = new Service();
        string S => sql.Server;

        public MobilVetTests(SqlServerFixture sql)
        {
            this.sql = sql;
            db = VerbaLite.Db(sql, "MobVet");
        }

        /// <summary>A vet device database as the service builds it (CriaDatabaseMobilVet), filled by the statements given.</summary>
        string Device(string vendedor, string rows)
        {
            string file = "";
            object[] args = { vendedor, S, db, file };
            typeof(cMobilVet).GetMethod("CriaDatabaseMobilVet", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new cMobilVet(), args);
            file = (string)args[3];
            using (var c = new SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                new SQLiteCommand(rows, c).ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();
            return file;
        }

        /// <summary>The msdb job "db - Export to PDA - (Vendedor v)" that fills the seller's PDA tables.</summary>
        void Job(string vendedor, string step)
        {
            string id = Guid.NewGuid().ToString();
            sql.Execute("msdb", $"INSERT INTO sysjobs (job_id, name) VALUES ('{id}', '{db} - Export to PDA - (Vendedor {vendedor})');" +
                                $"INSERT INTO sysjobsteps (job_id, step_id, subsystem, command, database_name) VALUES ('{id}', 1, 'TSQL', '{step.Replace("'", "''")}', '{db}')");
        }

        [Fact]
        public void TemDocumentosPorProcessarCountsTheUsersDocumentsNotIntegrated()
        {
            sql.Execute(db, "INSERT INTO Vet_movcliente (Tipo, Numero, Utilizador, Integrado) VALUES ('FAC', '1', 'T1', 'N'), ('FAC', '2', 'T1', 'N'), ('FAC', '3', 'T1', 'S'), ('FAC', '4', 'T2', 'N')");
            Assert.Equal(2, svc.MobVetTemDocumentosPorProcessar("T1", S, db, "sa", "sa"));
        }

        [Fact]
        public void SQLToDeviceRunsTheSellersJobAndHandsBackItsData()
        {
            Job("V1", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V1', 'U1', 'Clinica Vet', 'A1', 2, 2, 2)");
            Task<string> run = Task.Run(() => svc.MobVetSQLToDevice("", "V1", "", S, db, "sa", "sa"));
            Assert.True(run.Wait(60000), "the export waits for the job's pda_config rows");
            string f = VerbaLite.Save(run.Result);
            Assert.Equal("Clinica Vet", VerbaLite.Scalar(f, "select NomeEmpresa from Config"));
        }

        [Fact]
        public void SQLToDeviceNewBuildsTheSellersDatabaseInTheBackground()
        {
            Job("V2", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V2', 'U2', 'Vet Norte', 'A1', 2, 2, 2)");
            VerbaLite.NoLicence(sql);
            string fn = svc.MobVetSQLToDevice_new("", "V2", "", S, db, "sa", "sa", "1", "10", S, "sa", "sa", "D1");
            VerbaLite.Poll(fn);
            Assert.Equal("Vet Norte", VerbaLite.Scalar(fn, "select NomeEmpresa from Config"));
            File.Delete(fn);
        }

        [Fact]
        public void DeviceToSQLStoresTheVetsDocuments()
        {
            string file = Device("V3",
                "Insert into Config (Armazem, Comando) Values ('A1', '');" +
                "Insert into MovCliente (Tipo, Numero, Ano, Data, Cliente, Vendedor, Utilizador, TotalGeral, Hash, HashControl, CondPag, DataSys) Values ('VD', '7', '2026', '2026-01-02', 'C1', 'V3', 'U3', 12.5, 'H', 0, 0, '2026-01-02 10:00:00');" +
                "Insert into MovProduto (Tipo, Numero, Ano, Produto, Quantidade, Preco, DataSys) Values ('VD', '7', '2026', 'P1', 2, 6.25, '2026-01-02 10:00:00')");
            byte[] dev = File.ReadAllBytes(file);
            File.Delete(file);
            string name = "mobvet_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db3";
            MethodInfo m = typeof(cMobilVet).GetMethod("DeviceToSQL0", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("0", m.Invoke(new cMobilVet(), new object[] { 451263, "V3", S, db, "sa", "sa", name, dev }));
            Assert.Equal(12.5, Convert.ToDouble(VerbaLite.SqlScalar(sql, db, "select TotalGeral from Vet_movcliente where Tipo='VD' and Numero='7' and Integrado='N'")));
            Assert.Equal(1L, Convert.ToInt64(VerbaLite.SqlScalar(sql, db, "select count(*) from Vet_movproduto where Tipo='VD' and Numero='7'")));
        }

        [Fact]
        public void LicenceRefusesTheImportsAndTheUploadedFileIsConsumed()
        {
            VerbaLite.NoLicence(sql);
            string name = "mobvet_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db3";
            string full = Path.Combine(MainMod.GetServerBasePath(), name);
            File.WriteAllBytes(full, VerbaLite.Device("Create Table Config (Armazem text)"));
            Assert.StartsWith("exp_", svc.MobVetDeviceToSQL_new(451263, "V4", S, db, "sa", "sa", name, null, null, null));
            Assert.False(File.Exists(full));
            Assert.StartsWith("exp_", svc.MobVetDeviceToSQL(451263, "V4", S, db, "sa", "sa", name, new byte[0], null, null, null));
            Assert.Equal(0L, Convert.ToInt64(VerbaLite.SqlScalar(sql, db, "select count(*) from Vet_movcliente where Vendedor='V4'")));
            Assert.Throws<ArgumentException>(() => svc.MobVetDeviceToSQL_new(451263, "V4", S, db, "sa", "sa", "../x.db3", null, null, null));
        }
    }
}
