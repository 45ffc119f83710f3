/*
 * Tests the customer order and receipt operations of the WeFatLine jobs on a database of this
 * class's own. Job calls an operation directly, and Behind calls one that sits behind the licence
 * check. Each answer is compared as text: JSON fields, an empty string or "exp_" alone for
 * success, and "exp_" followed by a message for a refusal. After a call, Scalar reads the tables
 * back so the test can see what was written, deleted, logged or rolled back.
 */
using System;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Customer orders (EncCli1_*) and receipts (Recibos_*).</summary>
    [Collection("WeFatLine")]
    public class WeFatLineEncRecTests : WeFatLineTestBase
    {
        public WeFatLineEncRecTests(SqlServerFixture fx) : base(fx, "wfl_encrec") { }

        /// <summary>
        /// Writes a pending ('P') order header for the customer and one CliLinEnc line per
        /// quantity. All lines are product P1 at 2.5 in warehouse A01 for seller V1.
        /// </summary>
        private void Encomenda(string numenc, string cliente, params decimal[] quants)
        {
            Sql("INSERT INTO CliMovEnc (NumEnc, CodCliente, DataPedido, Situacao) VALUES ('" + numenc + "', '" + cliente + "', '2026-03-01', 'P')");
            // FormattableString.Invariant prints each decimal quantity with a '.' whatever the
            // current culture, so the SQL stays valid.
            foreach (decimal q in quants)
                Sql(FormattableString.Invariant($"INSERT INTO CliLinEnc (NumEnc, CodProduto, Quantidade, PrecoVenda, TipoMov, Armazem, Vendedor, DataParaEntrega, NumOrdem) VALUES ('{numenc}', 'P1', {q}, 2.5, 'P', 'A01', 'V1', '2026-03-09', '1')"));
        }

        [Fact]
        public void EncCli1_Ini_OpensTheCustomersOrder()
        {
            Encomenda("E10", "C1", 3);
            Has(Job("WeFatLine_EncCli1_Ini", ("utilizador", "01"), ("cliente", "C1"), ("numenc", "E10")),
                "{\"NumEnc\":\"E10\",\"Cliente\":\"C1\",\"DataPedido\":\"2026-03-01\",\"Situacao\":\"P\"}", "\"CodProduto\":\"P1\"");
            // Asking for the order with another customer code answers code 1 with the refusal
            // text. The empty object and empty list still follow the separators.
            Eq("1>A encomenda pertence a outro cliente!~{}¿[]", Job("WeFatLine_EncCli1_Ini", ("utilizador", "01"), ("cliente", "CD"), ("numenc", "E10")));
        }

        [Fact]
        public void EncCli1_EliminaLinha_DeletesTheOrderLine()
        {
            Encomenda("E20", "C1", 1, 2);
            // Order E20 has lines of quantity 1 and 2. Deleting the one with the lowest NumRegisto
            // must leave a sum of 2.00, so only that line may go.
            int nr = Convert.ToInt32(Scalar("Select Min(NumRegisto) from CliLinEnc Where NumEnc='E20'"));
            // An empty answer means the deletion succeeded.
            Eq("", Job("WeFatLine_EncCli1_EliminaLinha", ("utilizador", "01"), ("numEnc", "E20"), ("numRegisto", nr)));
            Eq("2.00", Scalar("Select Convert(varchar(20), Sum(Quantidade)) from CliLinEnc Where NumEnc='E20'"));
        }

        [Fact]
        public void EncCli1_Fecho_Ini_ProposesTheNextOrder()
        {
            // An alternative address for C1 turns TemMoradasAlt into 1. With nothing else set, EDI
            // stays 0.
            Sql("INSERT INTO ClientesMoradas (Cliente, Codigo, Morada) VALUES ('C1', 'M1', 'Armazém 2')");
            Has(Job("WeFatLine_EncCli1_Fecho_Ini", ("utilizador", "01"), ("cliente", "C1"), ("data", "2026-03-01")), "\"TemMoradasAlt\":1", "\"EDI\":0");
        }

        /// <summary>The general log's "Accao|Produto|Valor" of the order's entry with this text (MeteNoLogGeral).</summary>
        private object LogEnc(string observa) =>
            Scalar("Select Accao + '|' + Produto + '|' + Convert(varchar(20), Valor) from LogGeral Where Modulo='EC' and Convert(varchar(100), Observa)='" + observa + "'");

        // Behind the licence check. InsertCliLinEnc writes the line and logs it (MeteNoLogGeral); the answer is its
        // NumRegisto.
        [Fact]
        public void EncCli1_Ins_GravaLinha_WritesTheOrderLine()
        {
            // An unknown product is refused before any line is written.
            Eq("exp_Produto inexistente!", Behind("WeFatLine_EncCli1_Ins_GravaLinha", ("utilizador", "01"), ("numenc", "E30"), ("produto", "NOPE")));
            // The answer is the new line's NumRegisto, which the next query puts straight into its
            // SQL.
            string r = Behind("WeFatLine_EncCli1_Ins_GravaLinha", ("utilizador", "01"), ("numenc", "E30"), ("dataenc", "2026-03-01"), ("dataentrega", "2026-03-05"),
                ("cliente", "C1"), ("produto", "P1"), ("armazem", "A01"), ("quantidade", 4m), ("preco", 2.5m), ("tabiva", "23"), ("taxaiva", 23m), ("unidadevenda", "UN"));
            // The varchar conversion of the stored decimals gives 4 → "4.00" and 2.5 → "2.50",
            // next to the delivery date given as dataentrega.
            Eq("P1|4.00|2.50|2026-03-05", Scalar("Select CodProduto + '|' + Convert(varchar(20), Quantidade) + '|' + Convert(varchar(20), PrecoVenda) + '|' + DataParaEntrega " +
                "from CliLinEnc Where NumEnc='E30' and NumRegisto=" + r));
            // The log entry records action N, product P1 and the quantity 4.00 as its value.
            Eq("N|P1|4.00", LogEnc("Enc. Nº. E30"));
        }

        // Behind the licence check: lines without quantity go, the header is written and logged (MeteNoLogGeral). As
        // the operation documents, a saved order answers "exp_" alone.
        [Fact]
        public void EncCli1_FechoDoc_WritesTheHeader()
        {
            // Lines of quantity 2 and 0 are written, and then the header is removed, so FechoDoc
            // itself must write it.
            Encomenda("E40", "C1", 2, 0);
            Sql("DELETE FROM CliMovEnc WHERE NumEnc='E40'");
            // Order E41 has no lines at all and is refused.
            Eq("exp_Encomenda sem linhas!", Behind("WeFatLine_EncCli1_FechoDoc", ("utilizador", "01"), ("numeroencomenda", "E41"), ("cliente", "C1")));
            Eq("exp_", Behind("WeFatLine_EncCli1_FechoDoc", ("utilizador", "01"), ("data", "2026-03-01"), ("numeroencomenda", "E40"), ("cliente", "C1"), ("nome", "Cliente Um")));
            // The written header's DataPrevista equals the delivery date that Encomenda gave the
            // lines.
            Eq("C1|Cliente Um|2026-03-09", Scalar("Select CodCliente + '|' + Descricao + '|' + DataPrevista from CliMovEnc Where NumEnc='E40'"));
            Eq("2.00", Scalar("Select Convert(varchar(20), Sum(Quantidade)) from CliLinEnc Where NumEnc='E40' and TipoMov='P'"));
            // Only one line is left because the zero-quantity line was removed; the sum above
            // shows the quantity-2 line kept.
            Assert.Equal(1, Convert.ToInt32(Scalar("Select Count(*) from CliLinEnc Where NumEnc='E40'")));
            // The closing entry is logged with action N, an empty product and a value of 0.00.
            Eq("N||0.00", LogEnc("Enc. Nº. E40 (Encerrou Enc.)"));
        }

        [Fact]
        public void Recibos_Documentos_ListsTheOpenDocuments()
        {
            // Both documents belong to R1, but only the first is marked 'D+' with 20 still open;
            // the second is marked 'NA'.
            Sql("INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, DataVenc, TotalDoc, SaldoDoc, Afecta) VALUES " +
                "('R1', 'FAC', '00000031', '2026', '2026-02-01', '2026-03-03', 50, 20, 'D+'), ('R1', 'FAC', '00000032', '2026', '2026-02-02', '2026-03-04', 50, 10, 'NA')");
            string r = Job("WeFatLine_Recibos_Documentos", ("utilizador", "01"), ("cliente", "R1"));
            Has(r, "\"Numero\":\"00000031\"", "\"Valor\":50", "\"Saldo\":20");
            // The 'NA' document must not be listed.
            Assert.DoesNotContain("00000032", r);
        }

        [Fact]
        public void Recibos_Fecho_Ini_ProposesNumberAndCollector()
        {
            // REC's last number is 00000007, so the next proposed number is 00000008; the
            // collector K1 comes from C1.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, UltNumero) VALUES ('REC', 'Recibo', 'CL', 'RC', '00000007'); UPDATE Clientes SET Cobrador='K1' WHERE Codigo='C1'");
            Has(Job("WeFatLine_Recibos_Fecho_Ini", ("utilizador", "01"), ("tipo", "REC"), ("cliente", "C1")), "\"ProxNumTabTipoMov\":\"00000008\"", "\"Cobrador\":\"K1\"");
        }

        [Fact]
        public void Recibos_PreparaDadosTransporte_ProposesLoadingAndUnloading()
        {
            // This test inserts no address, so "Rua 1" comes from the data the base class seeds
            // for C1.
            Has(Job("WeFatLine_Recibos_PreparaDadosTransporte", ("utilizador", "01"), ("tipo", "FAC"), ("cliente", "C1"), ("armazem", "A01"), ("data", "2026-03-01")),
                "\"Descarga_Morada\":\"Rua 1\"");
        }

        // Behind the licence check: the receipt goes to MeteNoMovCli, whose registry hash needs the maker's hidden
        // keys (refused by the encryption stand-in): the receipt rolls back with that answer.
        [Fact]
        public void Recibos_FechoDoc_ClosesTheReceipt()
        {
            // RE2 starts numbering at 00000000, and invoice 00000041 is fully open at 50.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, UltNumero) VALUES ('RE2', 'Recibo 2', 'CL', 'RC', '00000000');" +
                "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('R2', 'FAC', '00000041', '2026', '2026-02-01', 50, 50, 'D+')");
            // A receipt total of 0 is refused before anything is posted.
            Eq("exp_Recibo sem valor!", Behind("WeFatLine_Recibos_FechoDoc", ("utilizador", "01"), ("tipo", "RE2"), ("data", "2026-03-01"), ("cliente", "R2"), ("totaldocumento", "0")));
            // listadocumentos carries one "Tipo|Numero|Ano|Value;" entry per settled document.
            string r = Behind("WeFatLine_Recibos_FechoDoc", ("utilizador", "01"), ("tipo", "RE2"), ("data", "2026-03-01"), ("cliente", "R2"), ("nome", "Cliente R2"),
                ("totaldocumento", "50"), ("listadocumentos", "FAC|00000041|2026|50;"));
            Assert.StartsWith("exp_EncDec:", r);
            // The rollback leaves the invoice's balance at 50.00 and writes no RE2 document.
            Eq("50.00", Scalar("Select Convert(varchar(20), SaldoDoc) from MovCliente Where Tipo='FAC' and Numero='00000041'"));
            Assert.Equal(0, Convert.ToInt32(Scalar("Select Count(*) from MovCliente Where Tipo='RE2'")));
        }
    }
}
