using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;
namespace AndroidImport.Tests.Jobs
{
    [Collection("WeFatLine")]
    public class WeFatLineZDebug : WeFatLineTestBase, IClassFixture<SqlServerFixture>
    {
        public WeFatLineZDebug(SqlServerFixture fx) : base(fx, "wfl_dbg") { }
        [Fact]
        public void Dbg()
        {
            var eg = new FenraTroGest();
            Assert.True(eg.Init(S, db, U, "sa", "01", Key));
            string r = (string)Call(eg, "LancaLinhaFaturasAberto_WeFatLine", ("numregisto", 0), ("tipomov", "FAC"), ("cliente", "C1"), ("produto", "P1"), ("armazem", "A01"),
                ("quantidade", 2m), ("utilizador", "01"), ("tabiva", "23"), ("taxaiva", 23m), ("descricaoproduto", "x"));
            Eq("", r);
        }
    }
}
