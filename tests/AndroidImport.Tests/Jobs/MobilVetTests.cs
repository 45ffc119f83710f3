using System;
using System.IO;
using System.Threading.Tasks;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Region "MobilVet": the vets' device exports and imports (cMobilVet).</summary>
    public class MobilVetTests : JobTestBase
    {
        public MobilVetTests(SqlServerFixture sql) : base(sql, "MobVet") { }

        /// <summary>A vet device database as the service builds it (CriaDatabaseMobilVet), filled by the statements given.</summary>
        string Device(string vendedor, string rows)
        {
            object[] args = { vendedor, S, db, "" };
            Invoke(new cMobilVet(), "CriaDatabaseMobilVet", args);
            LiteExec((string)args[3], rows);
            return (string)args[3];
        }

        [Fact]
        public void TemDocumentosPorProcessarCountsTheUsersDocumentsNotIntegrated()
        {
            Sql("INSERT INTO Vet_movcliente (Tipo, Numero, Utilizador, Integrado) VALUES ('FAC', '1', 'T1', 'N'), ('FAC', '2', 'T1', 'N'), ('FAC', '3', 'T1', 'S'), ('FAC', '4', 'T2', 'N')");
            Assert.Equal(2, svc.MobVetTemDocumentosPorProcessar("T1", S, db, "sa", "sa"));
        }

        [Fact]
        public void SQLToDeviceRunsTheSellersJobAndHandsBackItsData()
        {
            ExportJob("V1", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V1', 'U1', 'Clinica Vet', 'A1', 2, 2, 2)");
            Task<string> run = Task.Run(() => svc.MobVetSQLToDevice("", "V1", "", S, db, "sa", "sa"));
            Assert.True(run.Wait(60000), "the export waits for the job's pda_config rows");
            string f = Db3(run.Result);
            Assert.Equal("Clinica Vet", One(f, "select NomeEmpresa from Config"));
        }

        [Fact]
        public void SQLToDeviceNewBuildsTheSellersDatabaseInTheBackground()
        {
            ExportJob("V2", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V2', 'U2', 'Vet Norte', 'A1', 2, 2, 2)");
            LicenceServer(empty: true);
            string fn = svc.MobVetSQLToDevice_new("", "V2", "", S, db, "sa", "sa", "1", "10", S, "sa", "sa", "D1");
            Assert.Contains("|", WaitExport(fn));
            Assert.Equal("Vet Norte", One(fn, "select NomeEmpresa from Config"));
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
            Assert.Equal("0", Invoke(new cMobilVet(), "DeviceToSQL0", 451263, "V3", S, db, "sa", "sa", name, dev));
            Assert.Equal(12.5, Convert.ToDouble(Scalar("select TotalGeral from Vet_movcliente where Tipo='VD' and Numero='7' and Integrado='N'")));
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from Vet_movproduto where Tipo='VD' and Numero='7'")));
        }

        [Fact]
        public void LicenceRefusesTheImportsAndTheUploadedFileIsConsumed()
        {
            LicenceServer(empty: true);
            string name = "mobvet_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db3";
            string full = Path.Combine(basePath, name);
            File.WriteAllBytes(full, Device("Create Table Config (Armazem text)"));
            Assert.StartsWith("exp_", svc.MobVetDeviceToSQL_new(451263, "V4", S, db, "sa", "sa", name, null, null, null));
            Assert.False(File.Exists(full));
            Assert.StartsWith("exp_", svc.MobVetDeviceToSQL(451263, "V4", S, db, "sa", "sa", name, new byte[0], null, null, null));
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from Vet_movcliente where Vendedor='V4'")));
            Assert.Throws<ArgumentException>(() => svc.MobVetDeviceToSQL_new(451263, "V4", S, db, "sa", "sa", "../x.db3", null, null, null));
        }
    }
}
