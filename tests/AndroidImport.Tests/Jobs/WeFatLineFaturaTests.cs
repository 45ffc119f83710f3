/*
 * Exercises the customer invoice jobs against a SQL Server database. Each test seeds rows with raw
 * SQL, runs a job by name with named parameters, then checks both the answer text (quoted
 * "Key":value pairs) and the rows the job leaves behind. Linha is the main seeding path: it first
 * makes sure the user's ERP rows exist through Util, then inserts one open sale line whose amounts
 * come from quantity, price and VAT table, and returns that line's NumRegisto so later calls can
 * address it. Answers that start with exp_ are refusals, and several tests confirm that a refused
 * call leaves the stored rows unchanged.
 */
using System;
using System.Data;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The open customer invoice (FaturaCli0_*, FaturaCli1_*): each test has its own user, so its open
    /// document (lines of type FAC of customer C1 with no number) is its own.
    /// </summary>
    [Collection("WeFatLine")]
    public class WeFatLineFaturaTests : WeFatLineTestBase
    {
        public WeFatLineFaturaTests(SqlServerFixture fx) : base(fx, "wfl_fatura") { }

        /// <summary>
        /// Static, so it outlives the per-test class instances and remembers which user codes
        /// already have their Utilizador and UtilConfGeral rows for the whole run.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> users = new System.Collections.Generic.HashSet<string>();

        /// <summary>The test's user (every ERP user has its settings row).</summary>
        private void Util(string util)
        {
            // HashSet.Add returns false for a code already seen, so the two INSERTs run at most
            // once per user code and never create duplicate user rows. The lock serialises access
            // to the shared static set.
            lock (users) if (users.Add(util)) Sql("INSERT INTO Utilizador (Codigo, Login, Password) VALUES ('" + util + "', 'u" + util + "', ''); INSERT INTO UtilConfGeral (Utilizador, Armazem, Caixa) VALUES ('" + util + "', 'A01', 'CX')");
        }

        /// <summary>An open line of the user's document; returns its NumRegisto.</summary>
        private int Linha(string util, string cod, decimal q, decimal preco, string tab = "23", string cliente = "C1", string extra = "", string tipo = "FAC")
        {
            // Only table "23" carries a rate; every other table code is taken as 0 %. Example:
            // q=2, preco=10 on "23" gives il=20 and iva=Math.Round(20*23/100, 2)=4.6; on "00" iva
            // is 0.
            decimal taxa = tab == "23" ? 23 : 0, il = q * preco, iva = Math.Round(il * taxa / 100, 2);
            // A fresh GUID in Identifica is the only handle used to find this exact row again
            // (extra update and NumRegisto read-back), independent of other lines of the same
            // user.
            string id = Guid.NewGuid().ToString("N");
            // The user's settings row (warehouse A01, cash CX) must exist before any job reads
            // this user's document.
            Util(util);
            // Invariant formatting writes decimals with a dot whatever the thread culture, e.g.
            // 2.5m as 2.5 and not 2,5, which would break the VALUES list. Empty Numero and Fechado
            // 'N' make the line part of the user's open document; SelecFecha 1 marks it chosen for
            // closing.
            Sql(FormattableString.Invariant($"INSERT INTO MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Terceiro, CliFor, Utilizador, Fechado, Armazem, QuantNormal, Preco, PrecoAplicado, ") +
                FormattableString.Invariant($"IvaTabela, IvaTaxa, ValorIliq, TotalDesconto, ValorIva, SelecFecha, Identifica, AfectaCli, AfectaStk, Vendedor) VALUES ('{cod}', 'Linha {cod}', '{tipo}', '', '2026', '2026-03-01', ") +
                FormattableString.Invariant($"'{cliente}', 'C', '{util}', 'N', 'A01', {q}, {preco}, {preco}, '{tab}', {taxa}, {il}, 0, {iva}, 1, '{id}', 'D+', 'S-', 'V1')"));
            // Extra columns go in as a SET clause after the insert, so a test can add fields such
            // as Lote or TipoGuia without Linha knowing them.
            if (extra.Length > 0) Sql("UPDATE MovProduto SET " + extra + " WHERE Identifica='" + id + "'");
            return Convert.ToInt32(Scalar("Select NumRegisto from MovProduto Where Identifica='" + id + "'"));
        }

        /// <summary>
        /// Counts the user's lines still open (Fechado 'N'), whatever their type or customer.
        /// </summary>
        private int Abertas(string util) => Convert.ToInt32(Scalar("Select Count(*) from MovProduto Where Utilizador='" + util + "' and Fechado='N'"));

        /// <summary>The stock of a product in warehouse A01 as the order screen reads it (SaldoProduto_ProArm).</summary>
        private string Stock(string produto) => Job("WeFatLine_EncCli1_Ins_GetExistArmProduto", ("utilizador", "01"), ("pro", produto), ("arm", "A01"));

        [Fact]
        public void FaturaCli0_Ini_ProposesTheUsersOpenDocument()
        {
            // One 23 % line dated 2026-03-01 in A01 for C1, so Ini can only propose those values.
            Linha("a1", "P1", 1, 2.5m);
            Has(Job("WeFatLine_FaturaCli0_Ini", ("utilizador", "a1")), "\"Armazem_Value\":\"A01\"", "\"Cliente_Value\":\"C1\"", "\"TipoMov_Value\":\"FAC\"", "\"Data_Value\":\"2026-03-01\"");
        }

        [Fact]
        public void FaturaCli0_V1_SavesTheChoicesForTheNextOpening()
        {
            // Success answers an empty string; the date is sent as dd-MM-yyyy while Ini reads back
            // yyyy-MM-dd.
            Eq("", Job("WeFatLine_FaturaCli0_V1", ("utilizador", "a2"), ("tipo", "FAC"), ("armazem", "A01"), ("cliente", "CD"), ("data", "01-03-2026")));
            // CD has no lines, so the proposed customer can only come from the choices V1 stored.
            Has(Job("WeFatLine_FaturaCli0_Ini", ("utilizador", "a2")), "\"Cliente_Value\":\"CD\"", "\"TipoMov_Value\":\"FAC\"");
        }

        [Fact]
        public void FaturaCli1_GetDoc_AnswersTheLinesAndTotals()
        {
            // Traced through Linha: 2×10 at 23 % gives 20 with VAT 4.6.
            Linha("a3", "P1", 2, 10m);
            // 1×5 on table "00" gives 5 with no VAT, so TotalMerc 25, TotalIva 4.6 and TotalDoc
            // 29.6.
            Linha("a3", "P1", 1, 5m, "00");
            string r = Job("WeFatLine_FaturaCli1_GetDoc", ("utilizador", "a3"), ("tipo", "FAC"), ("cliente", "C1"));
            Has(r, "\"TotalMerc\":25", "\"TotalIva\":4.6", "\"TotalDoc\":29.6", "\"Data\":\"2026-03-01\"", "\"QuantNormal\":2");
        }

        [Fact]
        public void FaturaCli1_GetTotais_SummarisesTheChosenLinesByVatTable()
        {
            // A 5 % financial discount of C1 on P1 (TabDescontosFinanceiros), taken on the open document's chosen lines only.
            Sql("INSERT INTO TabDescontosFinanceiros (Cliente, Produto, DescontoFinanceiro) VALUES ('C1', 'P1', 5)");
            // Only this line's NumRegisto goes into lista_selfecha; the "00" line is left out of
            // the choice.
            int n1 = Linha("a4", "P1", 2, 10m);
            Linha("a4", "P1", 1, 5m, "00");
            string r = Job("WeFatLine_FaturaCli1_GetTotais", ("utilizador", "a4"), ("tipo", "FAC"), ("cliente", "C1"), ("lista_selfecha", n1 + ";"));
            // Only the chosen 23 % line is summarised, so the VAT summary opens with table 23.
            Assert.StartsWith("[{\"TabIva\":\"23\",\"TaxaIva\":23", r);
            // 5 % of the chosen line's 20 is a financial discount of 1.
            Has(r, "\"TOT_DescFin\":1,");
            Assert.DoesNotContain("\"TabIva\":\"00\"", r);
            // Linha inserts every line with SelecFecha 1, so the job must reset the line left out
            // of the list to 0.
            Assert.Equal(0, Convert.ToInt32(Scalar("Select SelecFecha from MovProduto Where Utilizador='a4' and IvaTabela='00'")));
        }

        [Fact]
        public void FaturaCli1_GetTotais_Descontos_Fim_GivesTheValueOfThePercentage()
        {
            // 4×25 on table "00" gives 100 with no VAT, so 10 % is a value of 10 and the document
            // totals 90.
            Linha("a5", "P1", 4, 25m, "00");
            Has(Job("WeFatLine_FaturaCli1_GetTotais_Descontos_Fim", ("utilizador", "a5"), ("tipo", "FAC"), ("cliente", "C1"), ("descfinalperc", 10m)),
                "\"DescFinPerc\":10", "\"DescFinVal\":10", "\"TotalDocumento\":90");
        }

        [Fact]
        public void GetTotaisDS_AnswersTotalsAndVatSummary()
        {
            Linha("a6", "P1", 2, 10m);
            // The service method is called directly and answers a DataSet with Totais and
            // ResumoIvas tables, not text.
            DataSet ds = (DataSet)Call(Svc, "WeFatLine_GetTotaisDS", ("utilizador", "a6"), ("tipo", "FAC"), ("cliente", "C1"));
            // 2×10 = 20 plus 23 % VAT 4.6 gives 24.6.
            Assert.Equal(24.6m, ds.Tables["Totais"].Rows[0]["TotalDoc"]);
            Eq("23", ds.Tables["ResumoIvas"].Rows[0]["TabIva"]);
        }

        [Fact]
        public void FaturaCli1_Ins_AlteraProduto_AnswersTheUsersLine()
        {
            int nr = Linha("a7", "P1", 3, 2m);
            Has(Job("WeFatLine_FaturaCli1_Ins_AlteraProduto", ("utilizador", "a7"), ("numregisto", nr)), "\"Codigo\":\"P1\"", "\"QuantNormal\":3");
            // The same NumRegisto asked for by another user answers a refusal, since the line
            // belongs to a7.
            Assert.StartsWith("exp_", Job("WeFatLine_FaturaCli1_Ins_AlteraProduto", ("utilizador", "zz"), ("numregisto", nr)));
        }

        // The line is deleted by EliminaLinhaProdutoFactura_WeFatLine, which logs the deletion (MeteNoLogGeral).
        [Fact]
        public void FaturaCli1_Elimina_Prod_DeletesTheLine()
        {
            int nr = Linha("a8", "P1", 1, 2m);
            Linha("a8", "P1", 1, 3m);
            // A user who does not own the line is refused before anything is deleted.
            Assert.StartsWith("exp_A T E N", Job("WeFatLine_FaturaCli1_Elimina_Prod", ("utilizador", "zz"), ("identifica", nr.ToString())));
            Eq("", Job("WeFatLine_FaturaCli1_Elimina_Prod", ("utilizador", "a8"), ("identifica", nr.ToString())));
            Assert.Equal(0, Convert.ToInt32(Scalar("Select Count(*) from MovProduto Where NumRegisto=" + nr)));
            Assert.Equal(1, Abertas("a8"));
            // Each deletion is logged as E| followed by the line's description, which Linha builds
            // as "Linha " plus the product code.
            Eq("E|Linha P1;", Log("a8"));
        }

        // As Elimina_Prod, line by line in one transaction, each deletion logged.
        [Fact]
        public void FaturaCli1_Elimina_Doc_DeletesEveryLine()
        {
            Linha("a9", "P1", 1, 2m);
            Linha("a9", "P1", 1, 3m, extra: "TipoGuia='GT'");
            // The warning answer deletes nothing: both lines stay open.
            Assert.StartsWith("exp_O documento tem linhas de guias", Job("WeFatLine_FaturaCli1_Elimina_Doc", ("utilizador", "a9"), ("tipo", "FAC"), ("cliente", "C1")));
            Assert.Equal(2, Abertas("a9"));
            Eq("", Job("WeFatLine_FaturaCli1_Elimina_Doc", ("utilizador", "a9"), ("tipo", "FAC"), ("cliente", "C1"), ("ignoraavisos", true)));
            Assert.Equal(0, Abertas("a9"));
            // Two deleted lines give two log entries, in the same form as a single deletion.
            Eq("E|Linha P1;E|Linha P1;", Log("a9"));
        }

        // The lines go to the new customer and the change is logged (MeteNoLogGeral).
        [Fact]
        public void FaturaCli1_MudaCliente_Doc_MovesTheDocument()
        {
            Linha("b1", "P1", 1, 2m);
            // The year is sent along with the old and new customer codes; success answers an empty
            // string.
            Eq("", Job("WeFatLine_FaturaCli1_MudaCliente_Doc", ("utilizador", "b1"), ("tipo", "FAC"), ("cliente", "C1"), ("newcliente", "CD"), ("ano", "2026")));
            Eq("CD", Scalar("Select Terceiro from MovProduto Where Utilizador='b1'"));
            // The change is logged as A| with the old and new customer.
            Eq("A|Mudança de cliente C1 -> CD;", Log("b1"));
        }

        [Fact]
        public void FaturaCli1_LancaDescontos_RecalculatesTheLines()
        {
            Linha("b2", "P1", 2, 10m);
            // d1 is the first discount percentage, applied to the user's open FAC lines of C1.
            Eq("", Job("WeFatLine_FaturaCli1_LancaDescontos", ("utilizador", "b2"), ("tipo", "FAC"), ("cliente", "C1"), ("d1", "10")));
            // 10 % of 2×10 gives a discount of 2; VAT is then taken on the net 18: 18×23/100 =
            // 4.14.
            Eq("10.00|2.00|4.14", Scalar("Select Convert(varchar(20), DescontoPer1) + '|' + Convert(varchar(20), TotalDesconto) + '|' + Convert(varchar(20), ValorIva) from MovProduto Where Utilizador='b2'"));
        }

        // The reason given goes to the general log (MeteNoLogGeral).
        [Fact]
        public void FaturaCli1_LancaImportDocs_ChangesTheQuantities()
        {
            int nr = Linha("b3", "P1", 5, 2m);
            // listaQty holds NumRegisto|quantity pairs, each ended by ";". The job answers SEMMSG,
            // not an empty string.
            Eq("SEMMSG", Job("WeFatLine_FaturaCli1_LancaImportDocs", ("utilizador", "b3"), ("tipo", "FAC"), ("cliente", "C1"), ("data", "2026-03-01"), ("listaQty", nr + "|3;"),
                ("motivo", "Entrega parcial")));
            // Quantity 3 at price 2 gives ValorIliq 6.
            Eq("3.00|6.00", Scalar("Select Convert(varchar(20), QuantNormal) + '|' + Convert(varchar(20), ValorIliq) from MovProduto Where Utilizador='b3'"));
            Eq("A|Entrega parcial;", Log("b3"));
        }

        [Fact]
        public void FaturaCli1_GetBonus_ListsTheBonusOfTheLines()
        {
            Linha("b4", "P1", 10, 1m);
            // A bonus rule for A01/C1/P1 with empty dates and cumulative formula 'S', over one
            // tier B1 for 1 to 5 units.
            Sql("INSERT INTO TabBonus (Armazem, Cliente, Produto, DataInicial, DataFinal, Codigo, FormulaAcumulativa, AplicaPerc) VALUES ('A01', 'C1', 'P1', '', '', 'B1', 'S', 0);" +
                "INSERT INTO TabBonusPatamares (Codigo, LimiteMinimo, LimiteMaximo, BonusQuantidade) VALUES ('B1', 1, 5, '1')");
            string r = Job("WeFatLine_FaturaCli1_GetBonus", ("utilizador", "b4"), ("tipo", "FAC"), ("cliente", "C1"), ("pdataref", "2026-03-01"));
            // With the cumulative rule, the test expects a bonus of 2 for the line's 10 units.
            Has(r, "\"Produto\":\"P1\"", "\"QuantMov\":10", "\"Bonus\":2", "\"ProdutoBonus\":\"P1\"");
        }

        // Lines are posted by the business class through the ERP procedure MeteNoMovPro.
        [Fact]
        public void FaturaCli1_LancaBonus_PostsFreeLines()
        {
            // No line is seeded here, so the user rows must be created directly before LancaBonus
            // posts lines for this user.
            Util("b5");
            // listaBonus holds product|quantity|warehouse entries, each ended by ";". An unknown
            // product is refused and nothing is posted.
            Eq("exp_Produto NOPE inexistente!", Job("WeFatLine_FaturaCli1_LancaBonus", ("utilizador", "b5"), ("tipo", "FAC"), ("cliente", "C1"), ("listaBonus", "NOPE|2|A01;")));
            Assert.Equal(0, Abertas("b5"));
            Eq("", Job("WeFatLine_FaturaCli1_LancaBonus", ("utilizador", "b5"), ("tipo", "FAC"), ("cliente", "C1"), ("listaBonus", "P1|2|A01;")));
            // A free line carries price 0 and AfectaStk S+, unlike the S- that Linha gives sale
            // lines.
            Eq("P1|2.00|0.00|A01|S+", Scalar("Select Codigo + '|' + Convert(varchar(20), QuantNormal) + '|' + Convert(varchar(20), Preco) + '|' + Armazem + '|' + AfectaStk from MovProduto Where Utilizador='b5' and Fechado='N'"));
        }

        [Fact]
        public void FaturaCli1_AnulaRetencaoFonte_ClearsTheWithholding()
        {
            // The withholding fields are set through extra, after Linha's insert.
            Linha("b6", "P1", 1, 100m, extra: "TaxaIRS=25, IncidIRS=100, ValorIRS=25");
            Eq("", Job("WeFatLine_FaturaCli1_AnulaRetencaoFonte", ("utilizador", "b6"), ("tipo", "FAC"), ("cliente", "C1")));
            Assert.Equal(0m, Scalar("Select ValorIRS from MovProduto Where Utilizador='b6'"));
        }

        [Fact]
        public void FaturaCli1_GetDocsRefDev_ListsTheCustomersClosedLines()
        {
            // Two closed lines of C1 for P1; the second is dated 2025 and so falls outside the
            // 2026 range asked below.
            Sql("INSERT INTO MovProduto (Codigo, Descricao, Tipo, Numero, Ano, Data, Terceiro, CliFor, Fechado, QuantNormal, Preco) VALUES " +
                "('P1', 'Parafuso', 'FAC', '00000007', '2026', '2026-02-10', 'C1', 'C', 'S', 4, 2.5), ('P1', 'Parafuso', 'FAC', '00000008', '2026', '2025-02-10', 'C1', 'C', 'S', 1, 2.5)");
            // The dates are sent as dd-MM-yyyy.
            string r = Job("WeFatLine_FaturaCli1_GetDocsRefDev", ("utilizador", "01"), ("cliente", "C1"), ("dataini", "01-01-2026"), ("datafim", "31-12-2026"), ("produto", "P1"));
            Has(r, "\"Numero\":\"00000007\"");
            Assert.DoesNotContain("00000008", r);
        }

        [Fact]
        public void FaturaCli1_PedeAutorizacaoLimiteCredito_RegistersTheRequest()
        {
            // A type with Autorizacao '1' is what this request is registered against.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, Autorizacao) VALUES ('FAU', 'Fatura autorizada', 'FC', 'FT', '1')");
            string r = Job("WeFatLine_FaturaCli1_PedeAutorizacaoLimiteCredito", ("utilizador", "b7"), ("tipo", "FAU"), ("cliente", "C1"), ("mensagem", "limite"));
            Assert.False(r.StartsWith("exp_"), r);
            // One pending request (Estado 'P') for C1 is expected.
            Assert.Equal(1, Convert.ToInt32(Scalar("Select Count(*) from AutorizaMov Where Terceiro='C1' and Estado='P'")));
        }

        [Fact]
        public void FaturaCli1_Grava_MovProGuias_SavesTheNoteChoice()
        {
            // lista carries one note reference; chkpropoe 1 asks for the data to be proposed on
            // the next document.
            Eq("", Job("WeFatLine_FaturaCli1_Grava_MovProGuias", ("utilizador", "b8"), ("lista", "GT|1|2026"), ("chkpropoe", 1)));
            // The saved choice is read back through a different job, which shows that the two
            // share the stored values.
            Has(Job("WeFatLine_FaturaCli1_GetMovPro_Guias", ("utilizador", "b8"), ("tipo", "FAC"), ("cliente", "C1")), "\"strGuiaRef\":\"GT|1|2026\"", "\"chkPropoeDadosNoPrxDoc\":1");
        }

        [Fact]
        public void FaturaCli1_GetMovPro_Guias_ShowsPendingNotes()
        {
            // A type flagged GuiaTransp, a closed movement of that type for C1, and its
            // HistoricoGuias row make up a pending note.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, GuiaTransp) VALUES ('GT', 'Guia', 'FC', 'GT', '1');" +
                "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Terceiro, CliFor, Fechado, QuantNormal) VALUES ('P1', 'GT', '00000001', '2026', '2026-02-01', 'C1', 'C', 'S', 5);" +
                "INSERT INTO HistoricoGuias (Tipo, Numero, Data, Codigo, QuantNormal) VALUES ('GT', '00000001', '2026-02-01', 'P1', 5)");
            Has(Job("WeFatLine_FaturaCli1_GetMovPro_Guias", ("utilizador", "b9"), ("tipo", "FAC"), ("cliente", "C1")), "\"intMostraSelGuias\":1");
        }

        [Fact]
        public void FaturaCli1_GetDocumentos_Guias_ListsTheCustomersNotes()
        {
            // Only the GR1 document, whose type is classified GR, is expected; the FAC document of
            // the same customer is left out.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica) VALUES ('GR1', 'Remessa', 'FC', 'GR');" +
                "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc) VALUES ('C1', 'GR1', '00000003', '2026', '2026-02-01', 12), ('C1', 'FAC', '00000004', '2026', '2026-02-01', 5)");
            string r = Job("WeFatLine_FaturaCli1_GetDocumentos_Guias", ("utilizador", "01"), ("cliente", "C1"), ("dataini", "2026-01-01"), ("datafim", "2026-12-31"));
            Has(r, "\"Tipo\":\"GR1\"");
            Assert.DoesNotContain("00000004", r);
        }

        [Fact]
        public void FaturaCli1_GetDocumentos_Atrib_ListsDocumentsWithABalance()
        {
            // Only a document with a balance is listed: 00000011 has 20 left to allocate, while
            // 00000012 has a balance of 0.
            Sql("INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('CA', 'FAC', '00000011', '2026', '2026-02-01', 50, 20, 'D+'), ('CA', 'FAC', '00000012', '2026', '2026-02-02', 50, 0, 'D+')");
            string r = Job("WeFatLine_FaturaCli1_GetDocumentos_Atrib", ("utilizador", "01"), ("cliente", "CA"), ("dataref", "2026-03-01"));
            Has(r, "\"Numero\":\"00000011\"", "\"PorAtribuir\":20");
            Assert.DoesNotContain("00000012", r);
        }

        [Fact]
        public void FaturaCli1_LancaAtribs_AllocatesAndLowersTheBalances()
        {
            Sql("INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('CB', 'FAC', '00000021', '2026', '2026-02-01', 50, 50, 'D+'), ('CB', 'NC', '00000001', '2026', '2026-03-01', 30, 30, 'C+')");
            // listaAtrib holds type|number|year|value entries; 30 of the credit note goes to
            // invoice 00000021.
            Eq("", Job("WeFatLine_FaturaCli1_LancaAtribs", ("utilizador", "01"), ("cliente", "CB"), ("tipo", "NC"), ("numero", "00000001"), ("data", "2026-03-01"), ("listaAtrib", "FAC|00000021|2026|30;")));
            // Both balances drop by the allocated 30: the invoice from 50 to 20, the credit note
            // from 30 to 0.
            Eq("20.00|0.00", Scalar("Select Convert(varchar(20), (Select SaldoDoc from MovCliente Where Tipo='FAC' and Numero='00000021')) + '|' + Convert(varchar(20), (Select SaldoDoc from MovCliente Where Tipo='NC' and Numero='00000001'))"));
            Assert.Equal(30m, Scalar("Select AValor from Atribui Where Terceiro='CB'"));
        }

        [Fact]
        public void FaturaCli1_Fecho_Ini_ProposesTheNextNumber()
        {
            Linha("c1", "P1", 1, 2m);
            // One alternative address of C1 sets TemMoradasAlt to 1.
            Sql("INSERT INTO ClientesMoradas (Cliente, Codigo, Morada) VALUES ('C1', 'M1', 'Armazém 2')");
            // ProxNumTabTipoMov is the next number of the type, 00000001 here.
            Has(Job("WeFatLine_FaturaCli1_Fecho_Ini", ("utilizador", "c1"), ("armazem", "A01"), ("tipo", "FAC"), ("data", "2026-03-01"), ("cliente", "C1")),
                "\"ProxNumTabTipoMov\":\"00000001\"", "\"TemMoradasAlt\":1");
        }

        [Fact]
        public void eInvoice_Ini_EnablesTheFieldsOfTheDocumentClass()
        {
            // Only the FAC-class observation field is enabled; the reference is built as
            // classification, type and number, then "/" and the year.
            Has(Job("WeFatLine_eInvoice_Ini", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000005"), ("data", "2026-03-01"), ("cliente", "C1")),
                "\"txtObsFixaFAC_Enabled\":1", "\"txtObsFixaNC_Enabled\":0", "\"TipoMovClassifica\":\"FT\"", "\"txtRef_Fatura_Text\":\"FT FAC00000005/2026\"");
        }

        // Behind the licence check. The line is posted by the business class through the ERP procedure
        // MeteNoMovPro: the answer is its NumRegisto, and the sale takes its quantity from the stock the order
        // screen reads next (the movements' sum).
        [Fact]
        public void FaturaCli1_Ins_GravaLinha_PostsTheLine()
        {
            // The user rows are created directly because this test posts its line through the job
            // rather than through Linha.
            Util("c3");
            // An entry movement of 10 units (E+) in A01 is the product's only stock.
            Sql("INSERT INTO Produtos (Codigo, Descricao, UnidadeVenda, IvaTabVenda, PrecoVenda1) VALUES ('PS', 'Com stock', 'UN', '23', 2.5);" +
                "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Armazem, QuantNormal, AfectaStk, Fechado) VALUES ('PS', 'ENT', '00000001', '2026', '2026-02-01', 'A01', 10, 'E+', 'S')");
            Eq("10.0000", Stock("PS"));
            // The answer is the new line's NumRegisto as text.
            string r = Behind("WeFatLine_FaturaCli1_Ins_GravaLinha", ("utilizador", "c3"), ("tipomov", "FAC"), ("cliente", "C1"), ("produto", "PS"), ("armazem", "A01"),
                ("quantidade", 2m), ("preco", 2.5m), ("tabiva", "23"), ("taxaiva", 23m), ("unidadevenda", "UN"));
            Eq(r, Scalar("Select Convert(varchar(20), NumRegisto) from MovProduto Where Utilizador='c3' and Fechado='N'"));
            // 2×2.5 gives ValorIliq 5.00 at the sent rate of 23.
            Eq("PS|C1|2.00|2.50|5.00|23.00", Scalar("Select Codigo + '|' + Terceiro + '|' + Convert(varchar(20), QuantNormal) + '|' + Convert(varchar(20), Preco) + '|' + " +
                "Convert(varchar(20), ValorIliq) + '|' + Convert(varchar(20), IvaTaxa) from MovProduto Where NumRegisto=" + r));
            // The 2 units sold bring the stock from 10 down to 8.
            Eq("8.0000", Stock("PS"));
        }

        // Behind the licence check: a changed line replaces the old one in one transaction, so a new line the business
        // class refuses (a lot product sent without its lot's dates) leaves the old line as it was.
        [Fact]
        public void FaturaCli1_Ins_GravaLinha_KeepsTheLineWhenItsChangeIsRefused()
        {
            // A lot-controlled product (Lote and CtrlExistencia set) with 10 units of lot L1 in
            // stock.
            Sql("INSERT INTO Produtos (Codigo, Descricao, UnidadeVenda, IvaTabVenda, PrecoVenda1, Lote, CtrlExistencia) VALUES ('PLT', 'Com lote', 'UN', '23', 2.5, 1, 1);" +
                "INSERT INTO MovProduto (Codigo, Tipo, Numero, Ano, Data, Armazem, Lote, QuantNormal, AfectaStk, Fechado) VALUES ('PLT', 'ENT', '00000001', '2026', '2026-02-01', 'A01', 'L1', 10, 'E+', 'S')");
            int nr = Linha("e1", "PLT", 2, 2.5m, extra: "Lote='L1'");
            // Sending numregisto asks the job to replace that line; without the lot's dates the
            // new line is refused.
            Eq("exp_Falha ao registar linha do produto!", Behind("WeFatLine_FaturaCli1_Ins_GravaLinha", ("utilizador", "e1"), ("numregisto", nr), ("tipomov", "FAC"),
                ("cliente", "C1"), ("produto", "PLT"), ("armazem", "A01"), ("quantidade", 3m), ("preco", 2.5m), ("tabiva", "23"), ("taxaiva", 23m), ("unidadevenda", "UN"), ("lote", "L1")));
            // The refused change leaves the old line at quantity 2.
            Eq("PLT|L1|2.00", Scalar("Select Codigo + '|' + Lote + '|' + Convert(varchar(20), QuantNormal) from MovProduto Where NumRegisto=" + nr));
            // With the lot's dates the change goes through: the old line gives way to the new one.
            string r = Behind("WeFatLine_FaturaCli1_Ins_GravaLinha", ("utilizador", "e1"), ("numregisto", nr), ("tipomov", "FAC"), ("cliente", "C1"), ("produto", "PLT"),
                ("armazem", "A01"), ("quantidade", 3m), ("preco", 2.5m), ("tabiva", "23"), ("taxaiva", 23m), ("unidadevenda", "UN"), ("lote", "L1"),
                ("loteDataValidade", "2027-01-31"), ("loteDataFabrico", "2026-01-01"));
            // The job answers a new NumRegisto, and the row read back for e1 carries it with
            // quantity 3.
            Eq(r + "|PLT|L1|3.00", Scalar("Select Convert(varchar(20), NumRegisto) + '|' + Codigo + '|' + Lote + '|' + Convert(varchar(20), QuantNormal) from MovProduto Where Utilizador='e1'"));
        }

        // The document's state change sent to the tax authority (FenraTroGest.WebS_MudaEstadoDoc, which no operation
        // calls yet): an error on the way (here the company's web password, which the encryption stand-in cannot
        // decrypt) answers -1 and its message, as a rejection does, not the 0 of an accepted document.
        [Fact]
        public void WebS_MudaEstadoDoc_AnswersAnErrorAsNotSent()
        {
            // The password is set only for this test, and the finally block puts NULL back so
            // other tests run without it.
            Sql("UPDATE ParamGeral SET Saft_WebPassword='sealed'");
            try
            {
                using (var c = new System.Data.SqlClient.SqlConnection(fx.ConnectionString(db)))
                {
                    c.Open();
                    // The call's arguments are passed by position. The test reads slot 10 after
                    // the call, so that slot carries the message back.
                    object[] args = { "", "", "", new System.Data.SqlClient.SqlCommand("", c), new System.Data.SqlClient.SqlCommand("", c), "FAC", "00000001", "2026", "A",
                        "2026-03-01 10:00:00", "", 0, false };
                    // Any error on the way answers -1, the same as a rejection; 0 stands for an
                    // accepted document.
                    Assert.Equal(-1, (int)Invoke(new FenraTroGest(), "WebS_MudaEstadoDoc", args));
                    Assert.StartsWith("EncDec:", (string)args[10]);
                }
            }
            finally { Sql("UPDATE ParamGeral SET Saft_WebPassword=NULL"); }
        }

        // Behind the licence check: the lines are numbered and closed and the header goes to MeteNoMovCli, which
        // refuses a number out of sequence (its message already has the exp_) and signs its registry hash with the
        // maker's hidden keys (the encryption stand-in refuses them): the closing answers that refusal and rolls
        // back, so the document stays open.
        [Fact]
        public void FaturaCli1_FechoDoc_ClosesTheDocument()
        {
            // UltNumero '00000000' makes 00000001 the only number in sequence, so the "5" sent
            // below is out of sequence.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, AfectaCli, AfectaStk, UltNumero) VALUES ('FT2', 'Fatura 2', 'FC', 'FT', 'D+', 'S-', '00000000')");
            Linha("c4", "P1", 2, 10m, tipo: "FT2");
            // CD has no open lines of this user, so the closing finds nothing to number.
            Assert.StartsWith("exp_Documento sem linhas", Behind("WeFatLine_FaturaCli1_FechoDoc", ("utilizador", "c4"), ("tipo", "FT2"), ("data", "2026-03-01"), ("cliente", "CD")));
            // A number out of sequence is refused.
            Assert.StartsWith("exp_Foi detectada uma anomalia na numeração", Behind("WeFatLine_FaturaCli1_FechoDoc", ("utilizador", "c4"), ("tipo", "FT2"), ("data", "2026-03-01"),
                ("cliente", "C1"), ("numero", "5")));
            // With a full header the closing reaches MeteNoMovCli, whose refusal is expected.
            string r = Behind("WeFatLine_FaturaCli1_FechoDoc", ("utilizador", "c4"), ("tipo", "FT2"), ("data", "2026-03-01"), ("cliente", "C1"), ("nome", "Cliente Um"),
                ("morada", "Rua 1"), ("local", "Lisboa"), ("codpostal", "1000-001"), ("pais", "PT"), ("condpag", 30), ("pagacomo", "N"));
            Assert.StartsWith("exp_EncDec:", r);
            // After the rollback the lines are still open and have no number.
            Eq("N|", Scalar("Select Fechado + '|' + Numero from MovProduto Where Utilizador='c4'"));
            // No header row is left behind for the type.
            Assert.Equal(0, Convert.ToInt32(Scalar("Select Count(*) from MovCliente Where Tipo='FT2'")));
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void FaturaCli0_V1_RefusesASelfBillingTypeOfAnotherCustomer()
        {
            // The type is reserved for self-billing of customer CD.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, TipoMovClassifica, Autofacturacao, AutoFacturacaoCliente) VALUES ('FAA', 'Autofaturação', 'FC', 'FT', '1', 'CD')");
            Assert.StartsWith("exp_O Tipo de movimento FAA destina-se a autofaturação para o cliente CD", Job("WeFatLine_FaturaCli0_V1", ("utilizador", "d1"), ("tipo", "FAA"), ("cliente", "C1")));
            // The same type with its own customer passes and answers an empty string.
            Eq("", Job("WeFatLine_FaturaCli0_V1", ("utilizador", "d1"), ("tipo", "FAA"), ("cliente", "CD")));
        }

        [Fact]
        public void FaturaCli1_LancaAtribs_RefusesMoreThanTheBalance()
        {
            // The invoice holds a balance of only 50, while the credit note offers 80.
            Sql("INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta) VALUES ('CE', 'FAC', '00000071', '2026', '2026-02-01', 50, 50, 'D+'), ('CE', 'NC', '00000007', '2026', '2026-03-01', 80, 80, 'C+')");
            // Allocating 60 against a balance of 50 is refused, naming the document as type
            // year/number.
            Assert.StartsWith("exp_Documento FAC 2026/00000071 sem saldo suficiente", Job("WeFatLine_FaturaCli1_LancaAtribs", ("utilizador", "01"), ("cliente", "CE"), ("tipo", "NC"), ("numero", "00000007"),
                ("data", "2026-03-01"), ("listaAtrib", "FAC|00000071|2026|60;")));
            // The balance stays 50 and no Atribui row is written.
            Eq("50.00|0", Scalar("Select Convert(varchar(20), SaldoDoc) + '|' + Convert(varchar(5), (Select Count(*) from Atribui Where Terceiro='CE')) from MovCliente Where Numero='00000071'"));
        }

        // Behind the licence check: act_precos_lote brings the product's prices to the active prices of the lot
        // chosen, before the line of that lot is posted.
        [Fact]
        public void FaturaCli1_Ins_GravaLinha_TakesTheLotPrices()
        {
            Util("d4");
            // The product's prices start at 1 and 1. The lot L7 has an active price row
            // (Act_Activa 1) of 3.5 and 4, with an empty warehouse.
            Sql("INSERT INTO Produtos (Codigo, Descricao, UnidadeVenda, IvaTabVenda, PrecoVenda1, PrecoVenda2) VALUES ('PL', 'Com lote', 'UN', '23', 1, 1);" +
                "INSERT INTO TabProdutoLotePreco (Produto, Lote, Armazem, Act_Activa, Act_PVP1, Act_PVP2) VALUES ('PL', 'L7', '', 1, 3.5, 4)");
            string r = Behind("WeFatLine_FaturaCli1_Ins_GravaLinha", ("utilizador", "d4"), ("tipomov", "FAC"), ("cliente", "C1"), ("produto", "PL"),
                ("armazem", "A01"), ("quantidade", 1m), ("preco", 3.5m), ("tabiva", "23"), ("taxaiva", 23m), ("lote", "L7"), ("act_precos_lote", 1));
            Eq(r, Scalar("Select Convert(varchar(20), NumRegisto) from MovProduto Where Utilizador='d4' and Codigo='PL'"));
            // The product's prices now match the lot's active prices.
            Eq("3.50|4.00", Scalar("Select Convert(varchar(20), PrecoVenda1) + '|' + Convert(varchar(20), PrecoVenda2) from Produtos Where Codigo='PL'"));
        }

        [Fact]
        public void FaturaCli1_GetTotais_Descontos_Fim_TakesAValueAndHoldsTheUsersLimit()
        {
            // 4×25 on table "00" gives a total of 100 with no VAT.
            Linha("d3", "P1", 4, 25m, "00");
            // LimitaDescontos '1' caps this user's final discount at 5 %.
            Sql("UPDATE UtilConfGeral SET LimitaDescontos='1', LimitDescFinanc='5' WHERE Utilizador='d3'");
            // A value of 4 on 100 is 4 %, within the limit, so the total is 96 and the message is
            // empty.
            Has(Job("WeFatLine_FaturaCli1_GetTotais_Descontos_Fim", ("utilizador", "d3"), ("tipo", "FAC"), ("cliente", "C1"), ("descfinalval", 4m)),
                "\"DescFinPerc\":4,", "\"DescFinVal\":4,", "\"TotalDocumento\":96,", "\"Mensagem\":\"\"");
            // A value of 20 is 20 %, over the 5 % limit, so the discount drops to 0, the total
            // stays 100 and the message names the user's maximum.
            Has(Job("WeFatLine_FaturaCli1_GetTotais_Descontos_Fim", ("utilizador", "d3"), ("tipo", "FAC"), ("cliente", "C1"), ("descfinalval", 20m)),
                "\"DescFinPerc\":0,", "\"TotalDocumento\":100,", "Máximo do desconto final para o utilizador");
        }

        // Behind the licence check: a 0% VAT table needs an exemption reason (its own or one sent) before numbering.
        [Fact]
        public void FaturaCli1_FechoDoc_RefusesAnExemptTableWithoutReason()
        {
            // Table 01 has rate 0 and no exemption reason (MotivoIseIva empty).
            Sql("INSERT INTO TabIva (Codigo, Taxa, Incluido, MotivoIseIva) VALUES ('01', 0, '0', '')");
            // Linha applies rate 0 to any table other than "23", so this line carries no VAT.
            Linha("d2", "P1", 1, 10m, "01");
            Eq("exp_Motivo de isenção não definido para a tabela de Iva 01!", Behind("WeFatLine_FaturaCli1_FechoDoc", ("utilizador", "d2"), ("tipo", "FAC"), ("data", "2026-03-01"), ("cliente", "C1")));
            // The refusal comes before numbering: the line stays open with no number.
            Eq("N|", Scalar("Select Fechado + '|' + Numero from MovProduto Where Utilizador='d2'"));
        }

        [Fact]
        public void FaturaCli1_eInvoice_Grava_StoresTheProcessNumber()
        {
            // The document has rows in both BOCabs and MovProStk, so the process number can be
            // stored in each.
            Sql("INSERT INTO BOCabs (Tipo, Numero, Ano) VALUES ('FAC', '00000005', '2026'); INSERT INTO MovProStk (Tipo, Numero, Ano) VALUES ('FAC', '00000005', '2026')");
            // Success answers "0", not an empty string.
            Eq("0", Job("WeFatLine_FaturaCli1_eInvoice_Grava", ("utilizador", "01"), ("numprocesso", "PR-9"), ("tipo", "FAC"), ("numero", "00000005"), ("data", "2026-03-01")));
            // The same process number is read back from both tables.
            Eq("PR-9|PR-9", Scalar("Select (Select NumProcesso from BOCabs Where Numero='00000005') + '|' + (Select NumProcesso from MovProStk Where Numero='00000005')"));
        }
    }
}
