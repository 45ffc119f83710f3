using System;
using System.Data.SqlClient;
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

        /// <summary>A customer and a product of the seller, in the ERP's tables and the seller's PDA_ copies.</summary>
        void Catalogue(string v)
        {
            Sql($"INSERT INTO Clientes (Codigo, Descricao, Situacao, RGPD) VALUES ('C{v}', 'Quinta {v}', 'A', 1); INSERT INTO Produtos (Codigo, Descricao, Situacao) VALUES ('P{v}', 'Racao', 'A'); " +
                $"INSERT INTO PDA_Clientes (Vendedor, Codigo, Descricao, Localidade, NumSercla, Diversos, CodigoPostal_Codigo, CondPag) VALUES ('{v}', 'C{v}', 'Quinta {v}', 'Braga', 'S12', 0, '4700', 30); " +
                $"INSERT INTO PDA_Produtos (Vendedor, Codigo, Descricao, Situacao, Unidade, IvaIncluido, TabIva, TaxaIva, PrecoVenda1, Existencia, Lote, Referencia, FormulaLote) " +
                $"VALUES ('{v}', 'P{v}', 'Racao', 'A', 'KG', '0', '2', 6, 7.5, 100, 'L1', 'R1', 0)");
        }

        /// <summary>The customer and product rows of a device file: "description|serial|payment" and "description|price|VAT table".</summary>
        static void AssertCatalogue(string f, string v)
        {
            Assert.Equal($"Quinta {v}|S12|30", One(f, "select Descricao || '|' || NumSercla || '|' || CondPag from Clientes"));
            Assert.Equal("Racao|7.5|2", One(f, "select Descricao || '|' || PrecoVenda1 || '|' || TabIva from Produtos"));
        }

        [Fact]
        public void SQLToDeviceRunsTheSellersJobAndHandsBackItsData()
        {
            ExportJob("V1", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V1', 'U1', 'Clinica Vet', 'A1', 2, 2, 2)");
            Catalogue("V1");
            // While another session holds the seller's ##PDA table the export fails; the failure must give the seller back.
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                new SqlCommand("create table [##PDAV1MOBVET] (x int)", c).ExecuteNonQuery();
                Assert.StartsWith("exp_", svc.MobVetSQLToDevice("", "V1", "", S, db, "sa", "sa"));
                new SqlCommand("drop table [##PDAV1MOBVET]", c).ExecuteNonQuery();
            }
            // Twice in a row: the first export's ##PDA table goes when its (unpooled) connection closes.
            for (int i = 0; i < 2; i++)
            {
                Task<string> run = Task.Run(() => svc.MobVetSQLToDevice("", "V1", "", S, db, "sa", "sa"));
                Assert.True(run.Wait(60000), "the export waits for the job's pda_config rows");
                string f = Db3(run.Result);
                Assert.Equal("Clinica Vet", One(f, "select NomeEmpresa from Config"));
                AssertCatalogue(f, "V1");
            }
        }

        [Fact]
        public void SQLToDeviceWhoseFileCannotBeMadeGivesTheSellerBack()
        {
            // The service's folder is unusable (a file stands at its path): the device file can't be made once the seller is locked.
            string notAFolder = Path.Combine(basePath, "files");
            File.WriteAllText(notAFolder, "");
            MainMod.FilePath = notAFolder;
            try
            {
                Assert.StartsWith("exp_", svc.MobVetSQLToDevice("", "V7", "", S, db, "sa", "sa"));
            }
            finally { MainMod.FilePath = basePath; }
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                Assert.True(MainMod.LockVendedor(c, db, "V7", false), "the seller is free again");
                MainMod.LockVendedor(c, db, "V7", true);
            }
        }

        [Fact]
        public void SQLToDeviceNewBuildsTheSellersDatabaseInTheBackground()
        {
            ExportJob("V2", "INSERT INTO PDA_Config (Vendedor, Utilizador, NomeEmpresa, Armazem, DecimaisPreco, DecimaisQuantidade, DecimaisGeral) VALUES ('V2', 'U2', 'Vet Norte', 'A1', 2, 2, 2)");
            Catalogue("V2");
            Sql("INSERT INTO ECU4_EPagamentos_Configura (Chave, Provider, Lista_PagaComo, Lista_TipoMov) VALUES ('K1', 1, 'MB', 'VD')");
            LicenceServer(empty: true);
            // The synchronous export first: its closed connections must take its ##PDA table and seller lock with them.
            Assert.Equal("Vet Norte", One(Db3(svc.MobVetSQLToDevice("", "V2", "", S, db, "sa", "sa")), "select NomeEmpresa from Config"));
            for (int i = 0; i < 2; i++)
            {
                string fn = svc.MobVetSQLToDevice_new("", "V2", "", S, db, "sa", "sa", "1", "10", S, "sa", "sa", "D1");
                Assert.Contains("|", WaitExport(fn));
                Assert.Equal("Vet Norte", One(fn, "select NomeEmpresa from Config"));
                AssertCatalogue(fn, "V2");
                Assert.Equal("MB|VD", One(fn, "select Lista_PagaComo || '|' || Lista_TipoMov from ECU4_EPagamentos_Configura"));
            }
        }

        [Fact]
        public void ExportsWhoseDirectJobStepsWriteNoConfigEndWithAnError()
        {
            // TabJobs names the seller, so the job's steps run directly; they write no PDA_Config row.
            Sql("INSERT INTO TabJobs (Vendedor) VALUES ('V5')");
            ExportJob("V5", "DELETE FROM PDA_Config WHERE Vendedor='V5'");
            LicenceServer(empty: true);
            Task<string> run = Task.Run(() => svc.MobVetSQLToDevice("", "V5", "", S, db, "sa", "sa"));
            Assert.True(run.Wait(30000), "the export ends once the steps have run");
            Assert.Contains("PDA_Config", run.Result);
            // The background export too, and it is not refused: the first gave the seller back.
            Assert.Contains("PDA_Config", WaitExport(svc.MobVetSQLToDevice_new("", "V5", "", S, db, "sa", "sa", "1", "10", S, "sa", "sa", "D1"), 30));
        }

        [Fact]
        public void ExportsWhoseAgentJobWritesNoConfigEndWithAnError()
        {
            // No TabJobs row: SQL Agent runs the seller's job, whose step writes no PDA_Config row.
            ExportJob("V6", "DELETE FROM PDA_Config WHERE Vendedor='V6'");
            LicenceServer(empty: true);
            Task<string> run = Task.Run(() => svc.MobVetSQLToDevice("", "V6", "", S, db, "sa", "sa"));
            Assert.True(run.Wait(30000), "the export ends once the job has run");
            Assert.Contains(MainMod.ErroExportacaoSemPDAConfig, run.Result);
            // The background export too, and it is not refused: the first gave the seller back.
            Assert.Contains(MainMod.ErroExportacaoSemPDAConfig, WaitExport(svc.MobVetSQLToDevice_new("", "V6", "", S, db, "sa", "sa", "1", "10", S, "sa", "sa", "D1"), 30));
            using (var c = new SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                Assert.True(MainMod.LockVendedor(c, db, "V6", false));
            }
        }

        [Fact]
        public void DeviceToSQLStoresTheVetsDocuments()
        {
            Sql("INSERT INTO Clientes (Codigo, Descricao, RGPD) VALUES ('CR3', 'Quinta R', 2)");
            string file = Device("V3",
                "Insert into Config (Armazem, Comando) Values ('A1', '');" +
                "Insert into Clientes (Codigo, Descricao, RGPD) Values ('CR3', 'Quinta R', 1);" +
                "Insert into MovCliente (Tipo, Numero, Ano, Data, Cliente, Vendedor, Utilizador, TotalGeral, Hash, HashControl, CondPag, DataSys) Values ('VD', '7', '2026', '2026-01-02', 'C1', 'V3', 'U3', 12.5, 'H', 0, 0, '2026-01-02 10:00:00');" +
                "Insert into MovProduto (Tipo, Numero, Ano, Produto, Quantidade, Preco, DataSys) Values ('VD', '7', '2026', 'P1', 2, 6.25, '2026-01-02 10:00:00')");
            byte[] dev = File.ReadAllBytes(file);
            File.Delete(file);
            string name = "mobvet_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db3";
            Assert.Equal("0", Invoke(new cMobilVet(), "DeviceToSQL0", 451263, "V3", S, db, "sa", "sa", name, dev));
            Assert.Equal(12.5, Convert.ToDouble(Scalar("select TotalGeral from Vet_movcliente where Tipo='VD' and Numero='7' and Integrado='N'")));
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from Vet_movproduto where Tipo='VD' and Numero='7'")));
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from Vet_movcliente where Tipo='VD' and Numero='7' and TaxaIva5=0 and TaxaIva6=0")));
            // A consent already set on the server stays.
            Assert.Equal(2, Convert.ToInt32(Scalar("select RGPD from Clientes where Codigo='CR3'")));
        }

        [Fact]
        public void DeviceToSQLStopsWhenTheUploadCannotBeWritten()
        {
            // An earlier upload of the same name, with document VD 8, is still held open (locked) in the service's folder.
            string name = "mobvet_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db3";
            string stale = Device("V6", "Insert into Config (Armazem, Comando) Values ('A1', '');" +
                "Insert into MovCliente (Tipo, Numero, Ano, Data, Cliente, Vendedor, Utilizador, TotalGeral, Hash, HashControl, CondPag, DataSys) Values ('VD', '8', '2026', '2026-01-03', 'C1', 'V6', 'U6', 3, 'H', 0, 0, '2026-01-03 10:00:00')");
            File.Move(stale, Path.Combine(basePath, name));
            string file = Device("V6", "Insert into Config (Armazem, Comando) Values ('A1', '')");
            byte[] dev = File.ReadAllBytes(file);
            File.Delete(file);
            using (new FileStream(Path.Combine(basePath, name), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // The new upload can't be written: the job stops with that error and imports nothing.
                Assert.StartsWith("exp_", (string)Invoke(new cMobilVet(), "DeviceToSQL0", 451263, "V6", S, db, "sa", "sa", name, dev));
            }
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from Vet_movcliente where Tipo='VD' and Numero='8'")));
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
