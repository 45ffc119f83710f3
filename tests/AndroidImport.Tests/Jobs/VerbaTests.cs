using System;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Service = AndroidImportService.AndroidImport;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Region "VAUtil Novo": the Verba ERP's online utilities (cVAUtil).</summary>
    public class VerbaOnlineTests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture sql;
        readonly string db = "VerbaOL_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public VerbaOnlineTests(SqlServerFixture sql)
        {
            this.sql = sql;
            sql.CreateDatabase(db);
        }

        [Fact]
        public void CheckClienteGivesTheSituationMovimentaFlag()
        {
            sql.Execute(db, "INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('B', 'N');" +
                            "INSERT INTO Clientes (Codigo, Situacao) VALUES ('C1', 'B')");
            var svc = new Service();
            Assert.Equal("N", svc.VAUTIL_CheckCliente(sql.Server, db, "sa", "sa", null, null, null, "C1"));
            Assert.Equal("0", svc.VAUTIL_CheckCliente(sql.Server, db, "sa", "sa", null, null, null, "NOPE"));
        }
    }
}
