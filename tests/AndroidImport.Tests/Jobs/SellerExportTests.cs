using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AndroidImport.Tests.Support;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The order-taking sellers' export (cWEncoMovel.SQLToDevice) on a database made from erp-schema.sql alone, and
    /// one server holding the databases of many companies, as the ERP's servers do.
    /// </summary>
    [Collection("Settings file")]
    public class SellerExportTests : JobTestBase
    {
        public SellerExportTests(SqlServerFixture fx) : base(fx, "SellerExp") { }

        [Fact]
        public void SQLToDeviceRunsTwiceInARowForTheSameSeller()
        {
            ExportJob("E1", "INSERT INTO PDA_Config (Vendedor, NomeEmpresa, VendedorDescricao, DecimaisPreco) VALUES ('E1', 'Shop E1', 'Seller E1', 2)");
            Sql("INSERT INTO PDA_Clientes (Vendedor, Codigo, Descricao, Localidade, Saldo) VALUES ('E1', 'C1', 'Ana', 'Porto', 12.5); " +
                "INSERT INTO PDA_Produtos (Vendedor, Codigo, Descricao, Situacao, Unidade, IvaIncluido, TaxaIva, PrecoVenda1, PrecoVenda2, Existencia, Lote) " +
                "VALUES ('E1', 'P1', 'Cafe', 'A', 'UN', '1', 23, 12.3, 8, 40, 'L1')");
            // Each export makes the seller's ##PDA table on its own connection: closing it (no pooling) drops it again.
            for (int i = 0; i < 2; i++)
            {
                string r = svc.SQLToDevice("", "E1", "", S, db, U, P);
                Assert.Equal("Shop E1", Lite64(r, "select NomeEmpresa from Config").Rows[0][0]);
                Assert.Equal("Ana", Lite64(r, "select Descricao from Clientes").Rows[0][0]);
                DataRow p = Lite64(r, "select Descricao, PrecoVenda1, Existencia, Lote from Produtos").Rows.Cast<DataRow>().Single();
                Assert.Equal("Cafe|10|40|L1", string.Join("|", p.ItemArray.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))));
            }
        }

        [Fact]
        public void SQLToDeviceWhoseDirectJobStepsWriteNoConfigEndsWithAnError()
        {
            // TabJobs names the seller, so the job's steps run directly; they write no PDA_Config row.
            Sql("INSERT INTO TabJobs (Vendedor) VALUES ('E5')");
            ExportJob("E5", "DELETE FROM PDA_Config WHERE Vendedor='E5'");
            Task<string> run = Task.Run(() => svc.SQLToDevice("", "E5", "", S, db, U, P));
            Assert.True(run.Wait(30000), "the export ends once the steps have run");
            Assert.Equal("exp_A exportação para o PDA não criou a configuração do vendedor (PDA_Config).", run.Result);
            // The seller was given back: the same call again is not refused.
            Assert.Equal(run.Result, svc.SQLToDevice("", "E5", "", S, db, U, P));
        }

        [Fact]
        public void TenCompanyDatabasesAreMadeAndUsedOnOneServer()
        {
            string[] dbs = Enumerable.Range(1, 10).Select(i => "EuroGest" + (100 + i).ToString("0000")).ToArray();
            for (int i = 0; i < dbs.Length; i++)
            {
                fx.CreateDatabase(dbs[i]);
                fx.Execute(dbs[i], string.Concat(Enumerable.Range(0, i + 1).Select(n => $"INSERT INTO Vet_movcliente (Tipo, Numero, Utilizador, Integrado) VALUES ('FAC', '{n}', 'T1', 'N'); ")));
            }
            // Twice round, each company's count from its own database.
            for (int round = 0; round < 2; round++)
                for (int i = 0; i < dbs.Length; i++)
                    Assert.Equal(i + 1, svc.MobVetTemDocumentosPorProcessar("T1", S, dbs[i], U, P));
        }
    }
}
