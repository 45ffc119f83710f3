/*
 * Tests the touch-till operations and the data behind the print and report operations. Linha
 * writes an open till line of user 01 with its VAT already worked out. Documento writes a closed
 * document as a MovCliente header plus one MovProduto line. Till operations answer a DataSet
 * through Call, with tables Linhas and Totais and an Erro table only on failure; the other
 * operations answer text through Job or Behind. Existencia reads a product's stock back through
 * the till's product buttons, so stock changes can be checked.
 */
using System;
using System.Data;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The touch till (FtTouch_*) and the print and report data.</summary>
    [Collection("WeFatLine")]
    public class WeFatLineTouchPrintTests : WeFatLineTestBase
    {
        public WeFatLineTouchPrintTests(SqlServerFixture fx) : base(fx, "wfl_touch") { }

        /// <summary>An open till line of user 01 for the customer; returns its NumRegisto.</summary>
        private int Linha(string cliente, decimal q, decimal preco, string id, string tipo = "FAC")
        {
            // The line is open (Fechado 'N', empty Numero) and marked for closing (SelecFecha 1).
            // ValorIliq is q × preco and ValorIva is that amount times 0.23, rounded to 2 places:
            // 2 × 10 gives 20 and 4.60, a total of 24.6.
            Sql(FormattableString.Invariant($"INSERT INTO MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Terceiro, CliFor, Utilizador, Fechado, Armazem, QuantNormal, Preco, PrecoAplicado, ") +
                FormattableString.Invariant($"IvaTabela, IvaTaxa, ValorIliq, TotalDesconto, ValorIva, SelecFecha, Identifica) VALUES ('P1', 'Parafuso', '{tipo}', '', '2026', '2026-03-01', '{cliente}', 'C', '01', 'N', 'A01', ") +
                FormattableString.Invariant($"{q}, {preco}, {preco}, '23', 23, {q * preco}, 0, {Math.Round(q * preco * 0.23m, 2)}, 1, '{id}')"));
            // The line is found again by Identifica, so each id a test passes must be unique.
            return Convert.ToInt32(Scalar("Select NumRegisto from MovProduto Where Identifica='" + id + "'"));
        }

        /// <summary>A closed customer document with one line.</summary>
        private void Documento(string tipo, string numero, string cliente, string data, decimal total, string afecta = "D+")
        {
            // The header's TotalDoc and SaldoDoc both equal total. The line holds quantity 2 at
            // total / 2, so a total of 8 gives a price of 4. Afecta defaults to 'D+', and the
            // statement test below counts 'D+' as debit and 'C+' as credit.
            Sql(FormattableString.Invariant($"INSERT INTO MovCliente (Codigo, Descricao, Tipo, Numero, Ano, Data, DataVenc, Valor, Iva, TotalDoc, SaldoDoc, Afecta, Estado, Utilizador, PagaComo, TabIva1, TaxIva1) VALUES ") +
                FormattableString.Invariant($"('{cliente}', 'Cliente', '{tipo}', '{numero}', '{data.Substring(0, 4)}', '{data}', '{data}', {total}, 0, {total}, {total}, '{afecta}', 'N', '01', 'N', '23', 23);") +
                FormattableString.Invariant($"INSERT INTO MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Terceiro, CliFor, Utilizador, Fechado, QuantNormal, Preco, ValorIliq, TotalDesconto, ValorIva) VALUES ") +
                FormattableString.Invariant($"('P1', 'Parafuso', '{tipo}', '{numero}', '{data.Substring(0, 4)}', '{data}', '{cliente}', 'C', '01', 'S', 2, {total / 2}, {total}, 0, 0)"));
        }

        [Fact]
        public void Touch_TpEntTpMov_AnswersTypesAndCustomer()
        {
            // Customer C1 and its description come from the base class's seed.
            DataSet ds = (DataSet)Call(Svc, "WeFatLine_Touch_TpEntTpMov", ("clisel", "C1"), ("tiposel", "FAC"));
            Eq("FAC", ds.Tables["TiposMov"].Rows[0]["Codigo"]);
            Eq("Cliente Um", ds.Tables["Cliente"].Rows[0]["Descricao"]);
        }

        [Fact]
        public void FtTouch_GetDocAberto_AnswersTheOpenDocument()
        {
            Linha("T1", 2, 10m, "ID-T1");
            // Worked number: 2 × 10 plus 23% VAT gives a TotalDoc of 24.6.
            Has(Job("WeFatLine_FtTouch_GetDocAberto", ("utilizador", "01"), ("cliente", "T1"), ("tipo", "FAC")), "\"TotalDoc\":24.6", "\"Identifica\":\"ID-T1\"");
        }

        [Fact]
        public void FtTouch_IncrementaQuant_AddsToTheLine()
        {
            Linha("T2", 2, 10m, "ID-T2");
            // Adding 1 to quantity 2 gives 3, and the total becomes 3 × 10 × 1.23 = 36.9.
            DataSet ds = (DataSet)Call(Svc, "We_FatLine_FtTouch_IncrementaQuant", ("utilizador", "01"), ("tipo", "FAC"), ("cliente", "T2"), ("identifica", "ID-T2"), ("quant_inc", 1));
            Assert.Equal(3m, ds.Tables["Linhas"].Rows[0]["QuantNormal"]);
            Assert.Equal(36.9m, ds.Tables["Totais"].Rows[0]["TotalDoc"]);
        }

        /// <summary>The stock in A01 of the till's product buttons of a group (FtTouch_GetDadosProdutos, one product).</summary>
        private string Existencia(string grupo) =>
            Between(Job("WeFatLine_FtTouch_GetDadosProdutos", ("utilizador", "01"), ("cliente", "C1"), ("tabpatamar", "Grupo"), ("tabpatamarsel", grupo), ("armazem", "A01"), ("tipo", "FAC")), "\"Existencia\":", "}");

        // The line is deleted by EliminaLinhaProdutoFactura_WeFatLine and the deletion logged (MeteNoLogGeral); the
        // till answers the document without it.
        [Fact]
        public void FtTouch_EliminaLinha_DeletesTheLine()
        {
            // Two lines of 10 each: 1 × 10 and 2 × 5.
            Linha("T3", 1, 10m, "ID-T3");
            Linha("T3", 2, 5m, "ID-T3B");
            DataSet ds = (DataSet)Call(Svc, "WeFatLine_FtTouch_EliminaLinha", ("utilizador", "01"), ("identifica", "ID-T3"));
            // The Erro table is absent when the deletion succeeds.
            Assert.Null(ds.Tables["Erro"]);
            Eq("ID-T3B", ds.Tables["Linhas"].Rows[0]["Identifica"]);
            // Only ID-T3B's 10 is left, so the total is 10 × 1.23 = 12.3.
            Assert.Equal(12.3m, ds.Tables["Totais"].Rows[0]["TotalDoc"]);
            Assert.Equal(0, Convert.ToInt32(Scalar("Select Count(*) from MovProduto Where Identifica='ID-T3'")));
            // The deletion is logged with action 'E'.
            Eq("E", Scalar("Select Accao from LogGeral Where Terceiro='T3'"));
        }

        // As EliminaLinha for every line of the document: the lines go and the stock they took comes back. The
        // operation answers nothing.
        [Fact]
        public void DocAberto_RepoeQuant_GivesUpTheOpenDocument()
        {
            // Product PR in group G4 gets 5 units into A01 through a closed 'E+' movement.
            Sql("INSERT INTO Produtos (Codigo, Descricao, Grupo, UnidadeVenda, IvaTabVenda) VALUES ('PR', 'Reposto', 'G4', 'UN', '23');" +
                "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Armazem, QuantNormal, AfectaStk, Fechado) VALUES ('PR', 'ENT', '00000001', '2026', '2026-01-15', 'A01', 5, 'E+', 'S')");
            Linha("T4", 2, 10m, "ID-T4");
            // The open line is moved onto PR and marked 'S+', so its quantity of 2 is taken from
            // the stock.
            Sql("UPDATE MovProduto SET Codigo='PR', AfectaStk='S+' WHERE Identifica='ID-T4'");
            // Worked number: 5 − 2 = 3, shown with four decimal places.
            Eq("3.0000", Existencia("G4"));
            Call(Svc, "WeFatLine_DocAberto_RepoeQuant", ("tipo", "FAC"), ("cliente", "T4"), ("utilizador", "01"));
            Assert.Equal(0, Convert.ToInt32(Scalar("Select Count(*) from MovProduto Where Identifica='ID-T4'")));
            // With the line gone, the stock is back to 5.
            Eq("5.0000", Existencia("G4"));
        }

        [Fact]
        public void FtTouch_GetTiposConsulta_LimitsToTheUsersTypes()
        {
            // Type VD is linked to user k9 alone. Assert.Single below shows that no other type
            // reaches k9's list.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica) VALUES ('VD', 'Venda', 'FC', 'FR'); INSERT INTO TabTipoMovUtilizador (Tipo, Util) VALUES ('VD', 'k9')");
            DataSet ds = (DataSet)Call(Svc, "WeFatLine_FtTouch_GetTiposConsulta", ("utilizador", "k9"));
            Assert.Single(ds.Tables["TiposConsulta"].Rows);
            Eq("VD", ds.Tables["TiposConsulta"].Rows[0]["Codigo"]);
        }

        [Fact]
        public void FtTouch_SelecFecha_MarksTheLineForClosing()
        {
            int nr = Linha("T5", 1, 10m, "ID-T5");
            Linha("T5", 1, 5m, "ID-T5B");
            // Only the line numbered nr gets selFecha 0.
            Call(Svc, "We_FatLine_FtTouch_SelecFecha", ("utilizador", "01"), ("tipo", "FAC"), ("cliente", "T5"), ("nrSelFecha", nr), ("selFecha", 0));
            // The first line becomes 0, and the second keeps the 1 that Linha wrote.
            Eq("0|1", Scalar("Select Convert(varchar(5), (Select SelecFecha from MovProduto Where Identifica='ID-T5')) + '|' + Convert(varchar(5), (Select SelecFecha from MovProduto Where Identifica='ID-T5B'))"));
        }

        [Fact]
        public void GetDadosTouchBase_AnswersTheUsersTillData()
        {
            // Every value expected here comes from the base class's seed for user 01.
            Has(Job("WeFatLine_GetDadosTouchBase", ("utilizador", "01")), "\"Armazem\":\"A01\"", "\"Caixa\":\"CX\"", "\"CliDiversos\":\"CD\"", "\"CasaDec\":2", "\"Grupos\":[\"G1\"]");
        }

        // Behind the licence check. The line is posted through the ERP procedure MeteNoMovPro and the till answers the
        // open document; the sale lowers the stock its product buttons show next.
        [Fact]
        public void FtTouch_GravaLinha_PostsAndAnswersTheDocument()
        {
            Sql("INSERT INTO Produtos (Codigo, Descricao, Grupo, UnidadeVenda, IvaTabVenda) VALUES ('PG', 'Vendido', 'G6', 'UN', '23');" +
                "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Armazem, QuantNormal, AfectaStk, Fechado) VALUES ('PG', 'ENT', '00000002', '2026', '2026-01-15', 'A01', 10, 'E+', 'S')");
            Eq("10.0000", Existencia("G6"));
            // The _Licenciado method is called on a new CWeFatLine, which runs the body past the
            // licence check. The quantity is sent with a decimal comma.
            DataSet ds = (DataSet)Call(new CWeFatLine(), "WeFatLine_FtTouch_GravaLinha_Licenciado", ("utilizador", "01"), ("tipomov", "FAC"), ("cliente", "T6"),
                ("produto", "PG"), ("armazem", "A01"), ("quantidade", "1,5"), ("preco", "2"), ("tabiva", "23"), ("taxaiva", "23"));
            Assert.Null(ds.Tables["Erro"]);
            Eq("PG", ds.Tables["Linhas"].Rows[0]["Codigo"]);
            // "1,5" is stored as 1.5.
            Assert.Equal(1.5m, ds.Tables["Linhas"].Rows[0]["QuantNormal"]);
            // Worked number: 1.5 × 2 = 3, plus 23% VAT gives 3.69.
            Assert.Equal(3.69m, ds.Tables["Totais"].Rows[0]["TotalDoc"]);
            // The stock falls from 10 by 1.5 to 8.5.
            Eq("8.5000", Existencia("G6"));
        }

        // Behind the licence check: the customer's open document is closed through FaturaCli1_FechoDoc, whose
        // header hash needs the maker's hidden keys (refused here): the receipt rolls back with that answer.
        [Fact]
        public void FtTouch_GeraTalao_ClosesTheCustomersDocument()
        {
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, AfectaCli, AfectaStk, UltNumero) VALUES ('TLO', 'Talão', 'FC', 'FS', 'S+', 'S-', '00000000')");
            // An unknown customer is refused before any document is touched.
            Eq("exp_Cliente inexistente!", Behind("WeFatLine_FtTouch_GeraTalao", ("utilizador", "01"), ("cliente", "NOPE"), ("tipoft", "TLO")));
            Linha("C1", 1, 10m, "ID-T7", "TLO");
            Assert.StartsWith("exp_EncDec:", Behind("WeFatLine_FtTouch_GeraTalao", ("utilizador", "01"), ("cliente", "C1"), ("tipoft", "TLO")));
            // After the rollback, the till line is still open.
            Eq("N", Scalar("Select Fechado from MovProduto Where Identifica='ID-T7'"));
        }

        // From 2011 on a document may print only when its integrity hash (Hash_Elsif) checks, which needs the maker's
        // hidden key (refused here): such documents are refused. Earlier ones carry no hash.
        [Fact]
        public void VerificacoesImpressao_ChecksYearAndSignature()
        {
            // AnoCalculo 2009 sets the earliest year whose documents may print.
            Sql("UPDATE ParamGeral SET AnoCalculo='2009'");
            // Document 00000051 falls before the hash years, while 00000052 falls after them.
            Documento("FAC", "00000051", "C1", "2010-02-01", 10);
            Documento("FAC", "00000052", "C1", "2026-02-01", 10);
            Eq("", Job("WeFatLine_VerificacoesImpressao", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000051"), ("ano", "2010")));
            // The same document asked for with a year earlier than AnoCalculo is refused as
            // earlier.
            Assert.StartsWith("exp_Não pode imprimir este documento porque é anterior", Job("WeFatLine_VerificacoesImpressao", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000051"), ("ano", "2008")));
            // The later document needs its signature checked, so it is refused.
            Assert.StartsWith("exp_Só é possível validar assinaturas", Job("WeFatLine_VerificacoesImpressao", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000052"), ("ano", "2026")));
        }

        [Fact]
        public void GetDadosPrintDialog_ListsLayoutsAndLatestDocuments()
        {
            Sql("INSERT INTO PDocumentos (Codigo) VALUES ('A4')");
            Documento("FAC", "00000054", "P9", "2026-02-02", 10);
            // The answer lists the A4 layout and P9's latest document.
            Has(Job("WeFatLine_GetDadosPrintDialog", ("tipo", "FAC"), ("cliente", "P9")), "\"Papeis\":[\"A4\"]", "\"Numero\":\"00000054\"");
        }

        [Fact]
        public void PrintPDFDoc_RecordsThePrint()
        {
            Sql("UPDATE ParamGeral SET AnoCalculo='2009'");
            Documento("FAC", "00000053", "P8", "2010-02-03", 12);
            Eq("", Job("WeFatLine_PrintPDFDoc", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000053"), ("data", "2010-02-03"), ("cliente", "P8")));
            // A successful print stores the printed total, 12.00, in TotalDocPrint.
            Eq("12.00", Scalar("Select Convert(varchar(20), TotalDocPrint) from MovCliente Where Numero='00000053'"));
            // From the QR code's start year on, a document whose series has no validation code gets no QR code and is not printed.
            Sql("UPDATE ParamGeral_OutrosDados SET QRCode_AnoIniQRCode='2010'");
            Documento("FAC", "00000055", "P8", "2010-02-03", 12);
            Assert.StartsWith("exp_Não pode imprimir este documento porque não foi gerado o QR-Code", Job("WeFatLine_PrintPDFDoc", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000055"), ("data", "2010-02-03"), ("cliente", "P8")));
            // The refused print leaves TotalDocPrint NULL.
            Assert.Equal(DBNull.Value, Scalar("Select TotalDocPrint from MovCliente Where Numero='00000055'"));
        }

        [Fact]
        public void GetPrinters_AnswersAJsonList()
        {
            string r = Svc.WeFatLine_GetPrinters(PP);
            Assert.StartsWith("[", r);
            // A key of "0" is refused with "exp_invalid", while PP yields a JSON list.
            Eq("exp_invalid", Svc.WeFatLine_GetPrinters("0"));
        }

        [Fact]
        public void GetDadosExtracto_RunsTheBalance()
        {
            Documento("FAC", "00000061", "X1", "2026-01-10", 100);
            Documento("NC", "00000001", "X1", "2026-01-20", 30, "C+");
            string r = Job("WeFatLine_GetDadosExtracto", ("utilizador", "01"), ("cliente", "X1"), ("dataini", "2026-01-01"), ("datafim", "2026-12-31"));
            // Worked numbers: the FAC 100 is a debit and the 'C+' NC 30 is a credit, so the final
            // balance is 70.
            Has(r, "\"SaldoFinal\":70", "\"Debito\":100", "\"Credito\":30");
            // The balance before the period (CalcSaldoAnt): last year's 50 as one opening amount plus this year's
            // 100 before dataini; a document only for settlements (SoParaAtrib) or cancelled counts for nothing,
            // so the final balance is the same from either start date.
            Documento("FAC", "00000060", "X1", "2025-12-01", 50);
            // Added to the balance: 50 from the year before, a 1000 marked SoParaAtrib, and a 70
            // that is cancelled below.
            Documento("FAC", "00000059", "X1", "2026-01-05", 1000);
            Documento("FAC", "00000058", "X1", "2026-01-12", 70);
            Sql("UPDATE MovCliente SET SoParaAtrib=1 WHERE Codigo='X1' and Numero='00000059'; UPDATE MovCliente SET Estado='A' WHERE Codigo='X1' and Numero='00000058'");
            // From the later start date, the opening balance is 50 + 100 = 150, because the 1000
            // and the 70 count for nothing. The period then holds the 30 credit, so the final
            // balance is 150 − 30 = 120.
            Has(Job("WeFatLine_GetDadosExtracto", ("utilizador", "01"), ("cliente", "X1"), ("dataini", "2026-01-15"), ("datafim", "2026-12-31"), ("impsaldoper", true)),
                "\"SaldoAnt_Debito\":150", "\"SaldoAnt_Credito\":0", "\"SaldoAnt\":150", "\"SaldoFinal\":120");
            // From the earlier start date, only the 50 opens the balance; 50 + 100 − 30 still
            // gives 120.
            Has(Job("WeFatLine_GetDadosExtracto", ("utilizador", "01"), ("cliente", "X1"), ("dataini", "2026-01-01"), ("datafim", "2026-12-31"), ("impsaldoper", true)),
                "\"SaldoAnt\":50", "\"SaldoFinal\":120");
        }

        [Fact]
        public void GetDadosDiario_TotalsTheDaysDocuments()
        {
            Documento("FD", "00000001", "X2", "2026-04-01", 40);
            Documento("FD", "00000002", "X2", "2026-04-01", 2);
            // Two documents of the same day: 40 + 2 = 42.
            Has(Job("WeFatLine_GetDadosDiario", ("utilizador", "01"), ("tipo", "FD"), ("dataini", "2026-04-01"), ("datafim", "2026-04-01")), "\"TotalDoc\":42");
        }

        [Fact]
        public void GetDadosPrestaContas_SumsTheSalesPerProduct()
        {
            Documento("FP", "00000001", "X3", "2026-05-01", 8);
            // Documento's line holds quantity 2 at 4, so P1 sums to quantity 2 and total 8.
            Has(Job("WeFatLine_GetDadosPrestaContas", ("utilizador", "01"), ("grupo", "G1"), ("dataini", "2026-05-01"), ("datafim", "2026-05-01")),
                "\"Codigo\":\"P1\"", "\"Quantidade\":2", "\"Total\":8");
        }

        [Fact]
        public void GetDadosHistMovProCli_ListsTheCustomersLines()
        {
            Documento("FH", "00000001", "X4", "2026-06-01", 6);
            // The line that Documento wrote is listed with its type FH and quantity 2.
            Has(Job("WeFatLine_GetDadosHistMovProCli", ("utilizador", "01"), ("cliente", "X4"), ("produto", "P1"), ("dataini", "2026-01-01"), ("datafim", "2026-12-31")),
                "\"Tipo\":\"FH\"", "\"QuantNormal\":2");
        }
    }
}
