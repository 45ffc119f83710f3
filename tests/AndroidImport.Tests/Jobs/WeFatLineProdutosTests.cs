/*
 * Checks the product jobs of the line screens, the till and the lot price against one SQL Server
 * database per fixture, seeded once with movements in two warehouses. Each test calls a job by
 * name with its parameters and reads the text it answers: "0>~", then an object, then "¿", then an
 * array, or a bare value. A second class drops the movement table so that a failed stock procedure
 * can be seen reaching the caller. The expected stock is each warehouse's entries minus its
 * outputs: P1 has 7 in A01 and 5 in A02, and P2 has 3 in A01.
 */
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// Product lookups of the line screens, the till and the lot price. The stock is what the ERP's SaldoProduto
    /// procedures give: the sum of the movements (P1: 10 in, 3 sold in A01, 5 in A02; P2: 4 in, 1 returned to the
    /// supplier in A01).
    /// </summary>
    [Collection("WeFatLine")]
    public class WeFatLineProdutosTests : WeFatLineTestBase
    {
        public WeFatLineProdutosTests(SqlServerFixture fx) : base(fx, "wfl_prod")
        {
            // xUnit builds a new instance for every test, so this constructor runs each time. The
            // shared set lets the inserts run only for the first instance of a fixture; run again,
            // they would add the movements a second time and double every stock the tests expect.
            // AfectaStk E+ adds to stock, while S+ (sold) and E- (returned) subtract.
            lock (seeded)
                if (seeded.Add(fx))
                    Sql("INSERT INTO Armazens (Codigo, Descricao) VALUES ('A02', 'Loja');" +
                        "INSERT INTO Produtos (Codigo, Descricao, Grupo, Familia, UnidadeVenda, IvaTabVenda) VALUES ('P2', 'Parafuso grande', 'G2', 'F2', 'UN', '23');" +
                        "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Armazem, QuantNormal, AfectaStk, Fechado) VALUES " +
                        "('P1', 'ENT', '00000001', '2026', '2026-01-05', 'A01', 10, 'E+', 'S'), ('P1', 'FAC', '00000001', '2026', '2026-01-06', 'A01', 3, 'S+', 'S'), " +
                        "('P1', 'ENT', '00000002', '2026', '2026-01-07', 'A02', 5, 'E+', 'S'), ('P2', 'ENT', '00000003', '2026', '2026-01-05', 'A01', 4, 'E+', 'S'), " +
                        "('P2', 'DVF', '00000001', '2026', '2026-01-08', 'A01', 1, 'E-', 'S')");
        }

        /// <summary>
        /// Static, so it outlives the per-test instances. The lock above guards it against tests of
        /// the collection building instances in parallel.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<SqlServerFixture> seeded = new System.Collections.Generic.HashSet<SqlServerFixture>();

        [Fact]
        public void CP_DadosProduto_AnswersTheProductAndItsWarehouses()
        {
            string r = Job("WeFatLine_CP_DadosProduto", ("utilizador", "01"), ("codigo", "P1"));
            // Product fields come first, then "¿", then one row per warehouse. Existencia is 10 -
            // 3 = 7 in A01 and 5 in A02.
            Assert.StartsWith("0>~{\"Codigo\":\"P1\",\"Descricao\":\"Parafuso\"", r);
            Assert.Contains("¿[{\"Armazem\":\"A01\",\"Descricao\":\"Central\",\"Existencia\":7.0000},{\"Armazem\":\"A02\",\"Descricao\":\"Loja\",\"Existencia\":5.0000}]", r);
            // An unknown code answers status 1 with the message instead of an empty product.
            Assert.StartsWith("1>Produto inexistente!~", Job("WeFatLine_CP_DadosProduto", ("utilizador", "01"), ("codigo", "NOPE")));
        }

        [Fact]
        public void CP_ListaProdutos_FiltersByDescriptionAndFamily()
        {
            // P3 matches the family but not the description, and P2 matches the description but is
            // in F2. This leaves P1 alone, so Total is 1, and the match on "parafuso" ignores
            // case.
            Sql("INSERT INTO Produtos (Codigo, Descricao, Familia) VALUES ('P3', 'Porca', 'F1')");
            string r = Job("WeFatLine_CP_ListaProdutos", ("utilizador", "01"), ("descricao", "parafuso"), ("familia", "F1"));
            Assert.StartsWith("0>~{\"Total\":1}¿[{\"Codigo\":\"P1\"", r);
            // Without a warehouse list, Existencia adds every warehouse (7 + 5 = 12). With A02
            // listed, only its 5 counts.
            Assert.EndsWith("\"Existencia\":12.0000}]", r);
            Assert.EndsWith("\"Existencia\":5.0000}]", Job("WeFatLine_CP_ListaProdutos", ("utilizador", "01"), ("descricao", "parafuso"), ("familia", "F1"), ("listaarmazens", "A02")));
        }

        [Fact]
        public void FaturaCli1_Ins_VerProduto_FillsTheLineScreen()
        {
            string r = Job("WeFatLine_FaturaCli1_Ins_VerProduto", ("utilizador", "01"), ("produto", "P1"), ("armazem", "A01"), ("cliente", "C1"), ("tipo", "FAC"), ("data", "2026-03-01"));
            // ExistGeral is the 12 over all warehouses, and ExistArm is the 7 of the warehouse
            // asked for.
            Has(r, "\"Produto\":\"P1\"", "\"IvaVendas\":\"23\",\"IvaVendasTaxa\":23", "\"PVP1\":2.5", "\"ExistGeral\":12.0000,", "\"ExistArm\":7.0000,");
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void FaturaCli1_Ins_VerProduto_PricesByTheCustomersPriceList()
        {
            // The user and customer made here pick the customer's price level 3: Preco comes from
            // PrecoVenda3 (2.75) and Precario answers 3.
            Sql("INSERT INTO Utilizador (Codigo, Login, Password) VALUES ('p1', 'up1', ''); INSERT INTO UtilConfGeral (Utilizador, Armazem, Precario, PVP) VALUES ('p1', 'A01', 'C', 1);" +
                "INSERT INTO Clientes (Codigo, Descricao, PrecoStock) VALUES ('CP', 'Cliente preço 3', 3); UPDATE Produtos SET PrecoVenda3=2.75 WHERE Codigo='P1'");
            Has(Job("WeFatLine_FaturaCli1_Ins_VerProduto", ("utilizador", "p1"), ("produto", "P1"), ("armazem", "A01"), ("cliente", "CP"), ("tipo", "FAC"), ("data", "2026-03-01")),
                "\"Preco\":2.75", "\"Precario\":3");
        }

        [Fact]
        public void EncCli1_Ins_VerProduto_BringsTheOrderLineBeingChanged()
        {
            Sql("INSERT INTO CliLinEnc (NumEnc, CodProduto, Quantidade, PrecoVenda, Desc1, TipoMov) VALUES ('E1', 'P1', 4, 2.1, 5, 'P')");
            // NumRegisto is given by the database on insert, so it is read back to name the line
            // the job must bring.
            object nr = Scalar("Select NumRegisto from CliLinEnc Where NumEnc='E1'");
            string r = Job("WeFatLine_EncCli1_Ins_VerProduto", ("utilizador", "01"), ("produto", "P1"), ("armazem", "A01"), ("cliente", "C1"), ("data", "2026-03-01"),
                ("numenc", "E1"), ("numregisto", System.Convert.ToInt32(nr)));
            // The order line's own quantity, price and first discount (D1) replace the product's
            // defaults.
            Has(r, "\"Quantidade\":4", "\"Preco\":2.1", "\"D1\":5");
        }

        [Fact]
        public void FaturaCli1_Ins_PrecoLote_ReadsTheLotPrice()
        {
            Sql("INSERT INTO TabProdutoLotePreco (Produto, Lote, Armazem, PrecoVenda) VALUES ('P1', 'L1', '', 3.75)");
            // The lot price row is stored with an empty warehouse, and the job finds it for a lot
            // asked without one.
            Eq("{\"Encontrou\":1,\"Preco\":3.7500}", Job("WeFatLine_FaturaCli1_Ins_PrecoLote", ("utilizador", "01"), ("produto", "P1"), ("lote", "L1")));
        }

        [Fact]
        public void EncCli1_Ins_GetExistArmProduto_AnswersTheStockAsText()
        {
            // The answer is the stock as bare text, with no status prefix: P2 in A01 is 4 - 1 = 3,
            // and P1 in A02 is 5.
            Eq("3.0000", Job("WeFatLine_EncCli1_Ins_GetExistArmProduto", ("utilizador", "01"), ("pro", "P2"), ("arm", "A01")));
            Eq("5.0000", Job("WeFatLine_EncCli1_Ins_GetExistArmProduto", ("utilizador", "01"), ("pro", "P1"), ("arm", "A02")));
        }

        [Fact]
        public void FtTouch_GetDadosProdutos_ListsTheGroupsProducts()
        {
            // tabpatamar names the level and tabpatamarsel the value. Group G1 holds only P1,
            // since P2 is in G2, and its stock is that of the warehouse given.
            string r = Job("WeFatLine_FtTouch_GetDadosProdutos", ("utilizador", "01"), ("cliente", "C1"), ("tabpatamar", "Grupo"), ("tabpatamarsel", "G1"), ("armazem", "A01"), ("tipo", "FAC"));
            Assert.StartsWith("0>~{\"Total\":1}¿[{\"Codigo\":\"P1\"", r);
            Assert.EndsWith("\"Existencia\":7.0000}]", r);
        }

        [Fact]
        public void FaturaCli1_TotaisLinha_CalculatesTheLine()
        {
            string r = Job("WeFatLine_FaturaCli1_TotaisLinha", ("utilizador", "01"), ("tipo", "FAC"), ("cliente", "C1"), ("produto", "P1"),
                ("quant", "2"), ("preco", "10"), ("d1", "10"), ("tabiva", "23"));
            // 2 × 10 = 20 before discount, and 10% of it is 2. VAT is 23% of the remaining 18,
            // which is 4.14. The total is 18 + 4.14 = 22.14.
            Has(r, "\"TotIliq\":20", "\"TotDesc\":2", "\"TotIva\":4.14", "\"Total\":22.14");
        }

        [Fact]
        public void FaturaCli1_Calcula_Valor_Combustiveis_GivesTheQuantityTheAmountBuys()
        {
            // The amount typed includes VAT, so 5 buys 5 / (1 × 1.23) = 4.065 units, kept to three
            // decimals, at the unit price of 1.
            Eq("{\"Quantidade\":4.065,\"Preco\":1}", Job("WeFatLine_FaturaCli1_Calcula_Valor_Combustiveis", ("utilizador", "01"), ("cliente", "C1"), ("produto", "P1"),
                ("tabiva", "23"), ("preco", 1m), ("totaldigitado", 5m)));
        }
    }

    /// <summary>A company whose stock procedures fail (its MovProduto table is missing).</summary>
    [Collection("WeFatLine")]
    public class WeFatLineProdutosStockErrorTests : WeFatLineTestBase
    {
        /// <summary>
        /// Its own database and its own seeded set, so dropping the table never touches the
        /// database of the class above.
        /// </summary>
        public WeFatLineProdutosStockErrorTests(SqlServerFixture fx) : base(fx, "wfl_prod_stkerr")
        {
            lock (seeded)
                if (seeded.Add(fx))
                    Sql("DROP TABLE MovProduto");
        }

        static readonly System.Collections.Generic.HashSet<SqlServerFixture> seeded = new System.Collections.Generic.HashSet<SqlServerFixture>();

        [Fact]
        public void EncCli1_Ins_GetExistArmProduto_AnswersTheProceduresErrorNotAZeroStock()
        {
            // The failed procedure answers with the "exp_" error prefix; the job must not turn it
            // into a stock of 0.
            Assert.StartsWith("exp_", Job("WeFatLine_EncCli1_Ins_GetExistArmProduto", ("utilizador", "01"), ("pro", "P1"), ("arm", "A01")));
        }
    }
}
