/*
 * Checks two service operations against a test company database. The labels export must pick
 * products by the stock movements of the locations it is given. The single-product lookup for a
 * customer document must surcharge a product once and take discounts from the source named by the
 * user's settings. Each test seeds rows with Sql, calls the operation on svc and reads the SQLite
 * file the answer names with One. An answer containing "exp_" marks a failure.
 */
using System;
using AndroidImport.Tests.Support;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The Verba online utilities (cVAUtil) where they read the location stock view and the user's discount source.</summary>
    public class VAUtilSchemaTests : JobTestBase
    {
        /// <summary>
        /// The extra statement given to the base seeds ParamGeral with two decimal places for
        /// amounts, prices and quantities, so every test here starts from those settings.
        /// </summary>
        public VAUtilSchemaTests(SqlServerFixture sql) : base(sql, "VAUtilSch", "INSERT INTO ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) VALUES ('Empresa V', 2, 2, 2)") { }

        [Fact]
        public void EtiquetasOLWithALocationTakesTheProductsMovedThere()
        {
            // Only PL1 has a movement in location LJ and only PL2 in AR, so filtering on "LJ" must
            // leave PL1 alone in EtiqProdutos.
            Sql("INSERT INTO Etiq (Codigo, TabelaBase) VALUES ('EL', 'P');" +
                "INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1, ControloRef, OutUnidades) VALUES ('PL1', 'Na loja', 3, '0', '0'), ('PL2', 'No armazem', 4, '0', '0');" +
                "INSERT INTO MovProduto (Codigo, Localizacao, QuantNormal, Sinal, EntradaSaida) VALUES ('PL1', 'LJ', 5, 1, 'E'), ('PL2', 'AR', 7, 1, 'E')");
            string r = svc.SQLToSQLite_VAUtil_Etiquetas_OL("142536", S, db, "sa", "sa", "LJ", "", "", "", "", "");
            Assert.DoesNotContain("exp_", r);
            // The answer is the file name before the '|', relative to basePath.
            string f = System.IO.Path.Combine(basePath, r.Split('|')[0]);
            Assert.Equal("PL1", One(f, "select group_concat(Codigo) from EtiqProdutos"));
        }

        [Fact]
        public void EtiquetasOLReadsALocationListThatStartsWithABlankEntry()
        {
            // The location list ";MT" has an empty first entry before the separator; PB1 appearing
            // shows that the empty entry does not stop MT from being read.
            Sql("INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1, ControloRef, OutUnidades) VALUES ('PB1', 'Na montra', 2, '0', '0');" +
                "INSERT INTO MovProduto (Codigo, Localizacao, QuantNormal, Sinal, EntradaSaida, AfectaStk) VALUES ('PB1', 'MT', 3, 1, 'E', 'S')");
            string r = svc.SQLToSQLite_VAUtil_Etiquetas_OL("142536", S, db, "sa", "sa", ";MT", "", "", "", "", "");
            Assert.DoesNotContain("exp_", r);
            string f = System.IO.Path.Combine(basePath, r.Split('|')[0]);
            Assert.Equal("PB1", One(f, "select group_concat(Codigo) from ProdutosInventario"));
        }

        [Fact]
        public void RecolhaDocCliIns1SurchargesAProductInTwoLocationsOnce()
        {
            // Worked number: PS1 sells at 10 and customer CS1 has a 10% surcharge, so each row
            // must show 10 × 1.10 = 11. A second surcharge would give 12.1.
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('B', '1');" +
                "INSERT INTO TabIva (Codigo, Taxa, Incluido) VALUES ('S', 23, '0');" +
                "INSERT INTO TabTipoMov (Codigo, AfectaStk) VALUES ('FAS', 'S');" +
                "INSERT INTO Clientes (Codigo, Descricao, TaxaAgravamento) VALUES ('CS1', 'Ana', 10);" +
                "INSERT INTO UtilConfGeral (Utilizador, Precario, Descontos) VALUES ('S1', 'D', 'P');" +
                "INSERT INTO Produtos (Codigo, Descricao, Situacao, IvaTabVenda, PrecoVenda1, UnidadeVenda, ControloRef) VALUES ('PS1', 'Prod S', 'B', 'S', 10, 'UN', '0');" +
                "INSERT INTO MovProduto (Codigo, Localizacao, QuantNormal, Sinal, EntradaSaida, AfectaStk) VALUES ('PS1', 'L1', 5, 1, 'E', 'S'), ('PS1', 'L2', 5, 1, 'E', 'S')");
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_1(S, db, "sa", "sa", "FAS", "CS1", "PS1", "L1", "S1", "V1", ""));
            // Stock in both L1 and L2 gives two Produto rows, and both must carry 11. A row with a
            // doubled surcharge would lower the count.
            Assert.Equal(2, Convert.ToInt32(One(f, "select count(*) from Produto where Codigo='PS1' and PrecoVenda1=11")));
        }

        [Fact]
        public void RecolhaDocCliIns1TakesTheDiscountsFromTheUsersSource()
        {
            // User D1's Descontos is 'P' and D2's is 'C'; the product carries discount 12 and the
            // customer carries 5, so the two users must see different values.
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('A', '1');" +
                "INSERT INTO TabIva (Codigo, Taxa, Incluido) VALUES ('N', 23, '0');" +
                "INSERT INTO TabTipoMov (Codigo, AfectaStk) VALUES ('FAC', 'S');" +
                "INSERT INTO Clientes (Codigo, Descricao, Desconto1) VALUES ('CD1', 'Rui', 5);" +
                "INSERT INTO UtilConfGeral (Utilizador, Precario, Descontos) VALUES ('D1', 'D', 'P'), ('D2', 'D', 'C');" +
                "INSERT INTO Produtos (Codigo, Descricao, Situacao, IvaTabVenda, PrecoVenda1, DescontoVenda1, UnidadeVenda, ControloRef) VALUES ('PD1', 'Prod D', 'A', 'N', 9.5, 12, 'UN', '0')");
            // With D1 the discount comes from the product: 12.
            string byProduct = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_1(S, db, "sa", "sa", "FAC", "CD1", "PD1", "L1", "D1", "V1", ""));
            Assert.Equal(12.0, Convert.ToDouble(One(byProduct, "select Desconto1 from Produto where Codigo='PD1'")));
            // With D2 the same call takes the customer's 5 instead.
            string byCustomer = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_1(S, db, "sa", "sa", "FAC", "CD1", "PD1", "L1", "D2", "V1", ""));
            Assert.Equal(5.0, Convert.ToDouble(One(byCustomer, "select Desconto1 from Produto where Codigo='PD1'")));
        }
    }
}
