/*
 * Tests cVAUtil in two classes on a database seeded with a ParamGeral row: VerbaOnlineTests covers
 * the online operations (customer check, user locks, searches, document collection, writing and
 * deleting open sale lines) and VerbaDeviceTests the device uploads and the exports built for the
 * device. Operations that sit behind the licence check are reached through Behind, which calls the
 * method with the 0 suffix by reflection, while svc calls go through the check. Answers come as ""
 * or "0" for success, exp_ messages for errors, inf_ notes, or a "file|size" answer whose SQLite
 * file the tests open with Db3 and One.
 */
using System;
using System.IO;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Region "VAUtil Novo": the Verba ERP's online utilities (cVAUtil).</summary>
    public class VerbaOnlineTests : JobTestBase
    {
        /// <summary>
        /// The company name and the 2 decimal places seeded here are what RecolhaDocCliIns0 later
        /// reads back from ParamGeral.
        /// </summary>
        public VerbaOnlineTests(SqlServerFixture sql) : base(sql, "VerbaOL", "INSERT INTO ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) VALUES ('Empresa X', 2, 2, 2)") { }

        /// <summary>Runs a cVAUtil method that stands behind the Verba licence check (that check always refuses here).</summary>
        static string Behind(string method, params object[] args) => (string)Invoke(new cVAUtil(), method, args);

        [Fact]
        public void CheckClienteGivesTheSituationMovimentaFlag()
        {
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('B', 'N');" +
                "INSERT INTO Clientes (Codigo, Situacao) VALUES ('CK1', 'B')");
            // The answer is the Movimenta flag of the customer's situation, "N" for B; an unknown
            // customer answers "0".
            Assert.Equal("N", svc.VAUTIL_CheckCliente(S, db, "sa", "sa", null, null, null, "CK1"));
            Assert.Equal("0", svc.VAUTIL_CheckCliente(S, db, "sa", "sa", null, null, null, "NOPE"));
        }

        [Fact]
        // CVerba.CalculaValoresLinha and its FenraTroGest twin: a 0.50-a-unit tax subject to VAT and flagged not to
        // apply at zero price, on an offered line (price 0).
        public void AZeroPriceLineDropsTheTaxThatDoesNotApplyAndItsVAT()
        {
            // CVerba is not public, so it is made through Activator with nonPublic true; the same
            // case then runs through it and through FenraTroGest.
            foreach (object calc in new object[] { Activator.CreateInstance(typeof(cVAUtil).Assembly.GetType("AndroidImportService.CVerba"), true), new FenraTroGest() })
            {
                // A 0.50-a-unit tax with CalculaPrecoZero 0 on a line of 2 units and no price:
                // both the tax and its VAT must stay 0 instead of 2 x 0.50 = 1.00 and its 23%.
                var tax = new FenraTroGest.ProdutosImpostos { ValorUnitario = 0.5m, ValorResulSujeitoIva = 1, CalculaPrecoZero = 0 };
                var line = new FenraTroGest.ValoresDaLinha { Terceiro = "CZ0", QuantNormal = 2, IvaTaxa = 23 };
                line.ImpostosMovProduto.Add(tax);
                using (var conn = new System.Data.SqlClient.SqlConnection(fx.ConnectionString(db)))
                {
                    conn.Open();
                    // The two types share no declared type here, so CalculaValoresLinha is found
                    // and invoked by reflection on an open connection.
                    calc.GetType().GetMethod("CalculaValoresLinha").Invoke(calc, new object[] { conn, line, 2, 2 });
                }
                Assert.Equal(0m, tax.ValorImposto);
                Assert.Equal(0m, tax.ValorIva);
            }
        }

        [Fact]
        public void UserLockIsRefusedWhileHeldAndFreedByUnlock()
        {
            // The locks live in the static MainMod.m_lista_VAUtil_UserLocks, so a second lock of
            // U1 is refused while the first is held.
            Assert.Equal("", svc.VAUtil_OL_LockUser(S, db, "sa", "sa", "U1"));
            Assert.Equal("exp_Utilizador em Uso", svc.VAUtil_OL_LockUser(S, db, "sa", "sa", "U1"));
            MainMod.VAUtil_UserLocks held = MainMod.m_lista_VAUtil_UserLocks.Find(x => x.utiliz == "U1");
            // The entry's check-in time is set an hour back so the check-in can be seen moving it
            // to now.
            held.lastCheckin = DateTime.Now.AddHours(-1);
            Assert.Equal("", svc.VAUtil_OL_UserCheckIn(S, db, "sa", "sa", "U1"));
            Assert.True((DateTime.Now - held.lastCheckin).TotalMinutes < 1);
            Assert.Equal("", svc.VAUtil_OL_UnlockUser(S, db, "sa", "sa", "U1"));
            Assert.Equal("", svc.VAUtil_OL_LockUser(S, db, "sa", "sa", "U1"));
            // The closing unlock leaves the static list without U1 for any later test.
            Assert.Equal("", svc.VAUtil_OL_UnlockUser(S, db, "sa", "sa", "U1"));
        }

        [Fact]
        public void PesquisaInitListsTheFirstLettersOfTheMatchingDescriptions()
        {
            Sql("INSERT INTO Fornece (Codigo, Descricao) VALUES ('F1', 'alfa'), ('F2', 'beta'), ('F3', 'gama')");
            // Each description gives rows of one, two and three leading letters in AZ, AAZZ and
            // AAAZZZ: alfa, beta and gama give 3 rows in AZ and 3 in AAAZZZ, and beta gives "BE"
            // in AAZZ.
            string f = Db3(svc.VAUtil_OL_PesquisaInit(S, db, "sa", "sa", "Fornece", "", "a", "", "", "", "", "U1"));
            Assert.Equal(3L, One(f, "select count(*) from AZ"));
            Assert.Equal("BE", One(f, "select Letra from AAZZ where Letra like 'B%'"));
            Assert.Equal(3L, One(f, "select count(*) from AAAZZZ"));
        }

        [Fact]
        public void PesquisaFiltrosListsGroupsFamiliesAndLocations()
        {
            Sql("INSERT INTO TabGrupoPro (Codigo, Descricao) VALUES ('G1', 'Grupo um');" +
                "INSERT INTO TabFamPro (Codigo, Descricao) VALUES ('F1', 'Familia um');" +
                "INSERT INTO Produtos (Codigo, Descricao, Grupo, Familia) VALUES ('PF1', 'Prod', 'G1', 'F1');" +
                "INSERT INTO Localizacao (Codigo, Descricao) VALUES ('LF', 'Loja F')");
            // For Produtos the export holds the groups, families and locations in tables named
            // Grupos, Familias and Localizacao.
            string f = Db3(svc.VAUtil_OL_PesquisaFiltros(S, db, "sa", "sa", "Produtos"));
            Assert.Equal("Grupo um", One(f, "select Descricao from Grupos where Codigo='G1'"));
            Assert.Equal("Familia um", One(f, "select Descricao from Familias where Codigo='F1'"));
            Assert.Equal("Loja F", One(f, "select Descricao from Localizacao where Codigo='LF'"));
        }

        [Fact]
        public void PesquisaResultListsTheCustomersOfALetterWithTheirSituation()
        {
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('A', '1');" +
                "INSERT INTO Clientes (Codigo, Descricao, Situacao, Contribuinte) VALUES ('PR1', 'Xavier', 'A', '500'), ('PR2', 'Xana', 'A', '501'), ('PR3', 'Rui', 'A', '502')");
            // Letter "X" takes the two customers whose descriptions start with X and leaves the
            // third out; each row carries its tax number.
            string f = Db3(svc.VAUtil_OL_PesquisaResult(S, db, "sa", "sa", "Clientes", "X", "", "", "", "", "", "", "U1"));
            Assert.Equal(2L, One(f, "select count(*) from TabelaResult"));
            Assert.Equal("501", One(f, "select Contribuinte from TabelaResult where Codigo='PR2'"));
        }

        [Fact]
        public void LocalizacoesCopiesTheLocations()
        {
            Sql("INSERT INTO Localizacao (Codigo, Descricao) VALUES ('LL1', 'Loja'), ('LL2', 'Armazem L')");
            // The rows of Localizacao are copied into a table named Localizacoes.
            string f = Db3(svc.VAUtil_OL_Localizacoes(S, db, "sa", "sa"));
            Assert.Equal("Armazem L", One(f, "select Descricao from Localizacoes where Codigo='LL2'"));
        }

        [Fact]
        public void RecolhaDocCliListsSaleTypesAndTheUsersOpenDocuments()
        {
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('A', '1');" +
                "INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, CopiaDocumentoOriginal, Situacao) VALUES ('FAC', 'Factura', 'FC', '0', 'A');" +
                "INSERT INTO Clientes (Codigo, Descricao) VALUES ('CR1', 'Rita');" +
                "INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, QuantNormal, Preco) VALUES ('FAC', 'CR1', 'C', 'N', '', 'R1', 'PR', 2, 5)");
            // The sale types and the user's open lines (Fechado 'N', empty Numero) come out, the
            // open document carrying the customer's description.
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli(S, db, "sa", "sa", "R1"));
            Assert.Equal("Factura", One(f, "select Descricao from TabTipoMov where Codigo='FAC'"));
            Assert.Equal("Rita", One(f, "select Descricao from DocAbertos where Cliente='CR1' and Tipo='FAC'"));
        }

        [Fact]
        public void RecolhaDocCliIns0GivesTheSettingsForANewSale()
        {
            Sql("INSERT INTO UtilConfGeral (Utilizador, QuantDef) VALUES ('I0', 1);" +
                "INSERT INTO Localizacao (Codigo, Descricao) VALUES ('LI0', 'Loja I')");
            // The new-sale settings of user I0 include the ParamGeral row seeded by the
            // constructor and the locations.
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_0(S, db, "sa", "sa", "I0"));
            Assert.Equal("Empresa X", One(f, "select NomeEmpresa from ParamGeral"));
            Assert.Equal("Loja I", One(f, "select Descricao from Localizacoes where Codigo='LI0'"));
        }

        [Fact]
        public void RecolhaDocCliEditarGivesTheOpenLinesOfTheDocument()
        {
            Sql("INSERT INTO Produtos (Codigo, Descricao, ControloRef) VALUES ('PE1', 'Prod um', '0');" +
                "INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, Descricao, Identifica, QuantNormal, Preco) " +
                "VALUES ('FAC', 'CE1', 'C', 'N', '', 'E1', 'PE1', 'Prod um', 'ID1', 2, 5), ('FAC', 'CE1', 'C', 'S', '', 'E1', 'PE1', 'Prod um', 'ID2', 1, 5)");
            // Of the user's two lines only the open one ('N') is given, its QuantNormal 2 as
            // Quantidade.
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli_Editar(S, db, "sa", "sa", "FAC", "CE1", "E1"));
            Assert.Equal(1L, One(f, "select count(*) from Linhas"));
            Assert.Equal(2.0, Convert.ToDouble(One(f, "select Quantidade from Linhas where Identifica='ID1'")));
        }

        [Fact]
        public void RecolhaDocCliIns1GivesTheProductAsPricedForTheCustomer()
        {
            Sql("INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('A', '1');" +
                "INSERT INTO TabIva (Codigo, Taxa, Incluido) VALUES ('N', 23, '0');" +
                "INSERT INTO TabTipoMov (Codigo, AfectaStk) VALUES ('FAC', 'S');" +
                "INSERT INTO Clientes (Codigo, Descricao) VALUES ('CI1', 'Maria');" +
                "INSERT INTO UtilConfGeral (Utilizador, Precario) VALUES ('I1', 1);" +
                "INSERT INTO Produtos (Codigo, Descricao, Situacao, IvaTabVenda, PrecoVenda1, UnidadeVenda, ControloRef) VALUES ('PI1', 'Prod I', 'A', 'N', 9.5, 'UN', '0')");
            // The product as priced for CI1 by user I1, whose Precario is 1, so PrecoVenda1 9.5.
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_1(S, db, "sa", "sa", "FAC", "CI1", "PI1", "L1", "I1", "V1", ""));
            Assert.Equal("Prod I", One(f, "select Descricao from Produto where Codigo='PI1'"));
            Assert.Equal(9.5, Convert.ToDouble(One(f, "select PrecoVenda1 from Produto where Codigo='PI1'")));
        }

        [Fact]
        public void RecolhaDocCliIns1ComposicaoGivesTheKitComponents()
        {
            Sql("INSERT INTO Armazens (Codigo, Descricao) VALUES ('A1', 'Central');" +
                "INSERT INTO Produtos (Codigo, Descricao) VALUES ('K1', 'Kit'), ('KP2', 'Parte');" +
                "INSERT INTO Composicao (Produto, ProdutoComp, Quantidade, PrecoVigora_Comp, PrecoValor, DataInicial, DataFinal) VALUES ('K1', 'KP2', 2, 0, 3.5, '', '')");
            // Kit quantity 2 times 2 per kit gives 4 for KP2, priced at its PrecoValor 3.5.
            string f = Db3(svc.VAUtil_OL_RecolhaDocCli_Ins_1_Composicao(S, db, "sa", "sa", "U1", "K1", 2, "A1", "C1", "FAC"));
            Assert.Equal(4.0, Convert.ToDouble(One(f, "select Quantidade from Composicao where Codigo='KP2'")));
            Assert.Equal(3.5, Convert.ToDouble(One(f, "select Preco from Composicao where Codigo='KP2'")));
        }

        // No licence check here. The device's kit lines go in through FenraTroGest.GravaComposicaoProdutos, which posts
        // each component through the ERP procedure MeteNoMovPro. A file name that leaves the base folder is refused
        // before anything is written.
        [Fact]
        public void Composicao2SrvPostsTheKitComponentsOfTheDevice()
        {
            // With 1 as the first argument the call answers "" for an empty upload; with the
            // accepted value a name leading out of the folder is refused with an exp_ message.
            Assert.Equal("", svc.VAUtil_OL_Composicao2Srv(1, S, db, "sa", "sa", "k.db3", new byte[0], "KC", "V1", "FAC", "CKC", 1, "A1", 0));
            Assert.Equal("exp_Nome de ficheiro inválido!", svc.VAUtil_OL_Composicao2Srv(451263, S, db, "sa", "sa", "../k.db3", new byte[0], "KC", "V1", "FAC", "CKC", 1, "A1", 0));
            Sql("INSERT INTO Produtos (Codigo, Descricao, IvaTabVenda, UnidadeVenda) VALUES ('KCP', 'Componente', 'N', 'UN');" +
                "INSERT INTO TabTipoMov (Codigo, Descricao, AfectaStk, AfectaCli, Modulo) VALUES ('FKC', 'Factura kit', 'S-', 'D', 'FC')");
            // One component line, 6 units of KCP at 1.5, stands for a kit line of the device.
            byte[] dev = Device("Create Table Composicao (NumRegisto integer primary key autoincrement, NumRegistoMP integer, Codigo text, Descricao text, Quantidade real, Preco real, Localizacao text, Existencia real);" +
                "Insert into Composicao (NumRegistoMP, Codigo, Descricao, Quantidade, Preco, Localizacao, Existencia) Values (1, 'KCP', 'Componente', 6, 1.5, 'L1', 0)");
            string name = "verba_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".db3";
            string r = svc.VAUtil_OL_Composicao2Srv(451263, S, db, "sa", "sa", name, dev, "KC", "V1", "FKC", "CKC", 3, "A01", 0);
            Assert.Equal("", r);
            // The component is posted under FKC with the type's AfectaStk 'S-' and the device's
            // quantity 6, not multiplied by the kit quantity 3.
            Assert.Equal("S- 6.00", Scalar("select AfectaStk + ' ' + convert(varchar, QuantNormal) from MovProduto where Terceiro='CKC' and Codigo='KCP' and Tipo='FKC'"));
        }

        [Fact]
        public void VerbaLicenceRefusesTheGatedOperationsBeforeTheyTouchAnything()
        {
            // An open line IDG1 that a refused DelLin must leave in place.
            Sql("INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, Identifica, QuantNormal) VALUES ('FAC', 'CG1', 'C', 'N', '', 'G1', 'PG1', 'IDG1', 1)");
            string[] answers =
            {
                svc.VAUtil_OL_RecolhaDocCli_DelLin(451263, S, db, "sa", "sa", null, null, null, "G1", "IDG1"),
                svc.VAUtil_OL_RecolhaDocCli_DelDoc(451263, S, db, "sa", "sa", null, null, null, "G1", "CG1", "FAC"),
                svc.VAUtil_OL_RecolhaDocCli_Ins_GravaLinha(451263, S, db, "sa", "sa", null, null, null, "", "FAC", "CG1", "PG1", 1, 1, 0, 0, 0, "", "L1", "", "", "", "G1", "V1", "N", 23, 0, "UN", 0, 0, 0, 0, "", 0, "", "", 0, 0, 0, 0, "", false, false),
                svc.GetVAUtilListaProdutos(S, db, "sa", "sa", "PG1", "", null, null, null, "G1"),
                svc.GetVAUtilDadosProduto(S, db, "sa", "sa", "PG1"),
                svc.VAUtil_RecolhasDocCli(451263, "2026-01-01", "", S, db, "sa", "sa", "gate.db3", new byte[0], null, null, null),
                svc.VAUtil_RecolhasInventario(451263, "G1", "V1", "", S, db, "sa", "sa", "gate.db3", new byte[0], null, null, null),
            };
            // Every gated operation, whatever its form, answers the same licence message before
            // touching the database, as the line count shows.
            foreach (string a in answers) Assert.StartsWith("exp_Licença inválida ou ilegível.", a);
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from MovProduto where Identifica='IDG1'")));
            // The same DelLin with 1 as the first argument answers "".
            Assert.Equal("", svc.VAUtil_OL_RecolhaDocCli_DelLin(1, S, db, "sa", "sa", null, null, null, "G1", "IDG1"));
        }

        [Fact]
        // CVerba.LancaLinhaFaturasAberto writes the line through the ERP procedure MeteNoMovPro; a line sent without a
        // seller takes the customer's, from the ERP procedure GetVendedor. The field checks refuse first.
        public void GravaLinhaWritesAnOpenSaleLine()
        {
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, AfectaStk, AfectaCli, Modulo) VALUES ('FGL', 'Factura', 'S', 'D', 'FC');" +
                "INSERT INTO Clientes (Codigo, Descricao, Vendedor, DecIvaLin) VALUES ('CGL', 'Ana', 'VA', 2);" +
                "INSERT INTO Produtos (Codigo, Descricao, IvaTabVenda, UnidadeVenda, ControloRef) VALUES ('PGL', 'Prod GL', 'N', 'UN', '0')");
            // Quantity 2 at 5 with 10% discount and no seller: the line takes VA from the
            // customer, and its VAT is 23% of 2 x 5 less 10%, so 9 x 0.23 = 2.07.
            string r = Behind("VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0", S, db, "sa", "sa", "", "FGL", "CGL", "PGL", 2m, 5m, 10m, 0m, 0m, "", "L1", "", "", "", "GL", "", "N", 23m, 0, "UN", 0, 0, 0, 0m, "", 0m, "", "", 0m, 0m, 0, 0m, "", false, false);
            Assert.Equal("", r);
            Assert.Equal("VA", Scalar("select Vendedor from MovProduto where Tipo='FGL' and Terceiro='CGL' and Codigo='PGL' and Localizacao='L1' and Fechado='N' and Utilizador='GL' and QuantNormal=2"));
            Assert.Equal(2.07m, Convert.ToDecimal(Scalar("select ValorIva from MovProduto where Tipo='FGL' and Terceiro='CGL'")));
            // 2 x 12.30 VAT included with 1.23 off each: the value discount is stored as its net amount, 2 x 1.00.
            Assert.Equal("", Behind("VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0", S, db, "sa", "sa", "", "FGL", "CGL", "PGL", 2m, 12.30m, 0m, 0m, 0m, "", "L1", "", "", "", "GV", "", "N", 23m, 1, "UN", 0, 0, 0, 0m, "", 0m, "", "", 0m, 0m, 0, 1.23m, "", false, false));
            // The per-unit discount of 1.23 on 12.30 VAT included is 10%, and 1.23 / 1.23 = 1.00
            // net per unit, so 2 units store ValDesconto1 and TotalDesconto 2.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from MovProduto where Utilizador='GV' and DescontoPer1=10 and ValDesconto1=2 and TotalDesconto=2 and PrecoAplicado=12.30")));
            // A quantity of 0 is refused with its message.
            Assert.Equal("exp_A Quantidade nao pode ser igual ou inferior a zero!", Behind("VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0", S, db, "sa", "sa", "", "FGL", "CGL", "PGL", 0m, 5m, 0m, 0m, 0m, "", "L1", "", "", "", "GL", "V1", "N", 23m, 0, "UN", 0, 0, 0, 0m, "", 0m, "", "", 0m, 0m, 0, 0m, "", false, false));
            // A location of a single space counts as none and is refused.
            Assert.Equal("exp_Não selecionou a localização!", Behind("VAUtil_OL_RecolhaDocCli_Ins_GravaLinha0", S, db, "sa", "sa", "", "FGL", "CGL", "PGL", 1m, 5m, 0m, 0m, 0m, "", " ", "", "", "", "GL", "V1", "N", 23m, 0, "UN", 0, 0, 0, 0m, "", 0m, "", "", 0m, 0m, 0, 0m, "", false, false));
        }

        [Fact]
        // The line is deleted by CVerba.EliminaLinhaProdutoFactura, which first logs through the ERP procedure
        // MeteNoLogGeral; another user's line is refused.
        public void DelLinDeletesTheUsersOpenLine()
        {
            Sql("INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, Identifica, QuantNormal) VALUES ('FAC', 'CDL', 'C', 'N', '', 'DL', 'PDL', 'IDDL', 1)");
            // User XX is not the owner DL of the line, so the delete is refused with that message.
            Assert.Contains("pertence a outro utilizador", Behind("VAUtil_OL_RecolhaDocCli_DelLin0", S, db, "sa", "sa", "XX", "IDDL"));
            Assert.Equal("", Behind("VAUtil_OL_RecolhaDocCli_DelLin0", S, db, "sa", "sa", "DL", "IDDL"));
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from MovProduto where Identifica='IDDL'")));
            // The deletion leaves one LogGeral row for the line's product and customer.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from LogGeral where Produto='PDL' and Terceiro='CDL'")));
        }

        [Fact]
        // A line taken from a delivery note whose note line is gone is turned back into that note's line.
        public void DelLinTurnsALineFromADeliveryNoteBackIntoTheNoteLine()
        {
            Sql("INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, Identifica, QuantNormal, TipoGuia, NumGuia, DataGuia, NumOrdemGuias) VALUES ('FAC', 'CDG', 'C', 'N', '', 'DG', 'PDG', 'IDDG', 1, 'GT', '00000001', '2024-01-05', '1')");
            Assert.Equal("", Behind("VAUtil_OL_RecolhaDocCli_DelLin0", S, db, "sa", "sa", "DG", "IDDG"));
            // The line keeps its Identifica but becomes the note GT 00000001, with Ano 2024 from
            // DataGuia, Fechado 'S' and TipoGuia cleared.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from MovProduto where Identifica='IDDG' and Tipo='GT' and Numero='00000001' and Ano='2024' and Fechado='S' and TipoGuia=''")));
        }

        [Fact]
        // As DelLin: each open line goes through EliminaLinhaProdutoFactura and the ERP procedure MeteNoLogGeral.
        public void DelDocDeletesEveryOpenLineOfTheDocument()
        {
            Sql("INSERT INTO MovProduto (Tipo, Terceiro, CliFor, Fechado, Numero, Utilizador, Codigo, Identifica, QuantNormal) VALUES " +
                "('FAC', 'CDD', 'C', 'N', '', 'DD', 'P1', 'IDD1', 1), ('FAC', 'CDD', 'C', 'N', '', 'DD', 'P2', 'IDD2', 1), ('FAC', 'CDD', 'C', 'S', '1', 'DD', 'P2', 'IDD3', 1)");
            // Type FAT matches none of the user's lines, and the answer is the same refusal as for
            // another user.
            Assert.Contains("pertence a outro utilizador", Behind("VAUtil_OL_RecolhaDocCli_DelDoc0", S, db, "sa", "sa", "DD", "CDD", "FAT"));
            Assert.Equal("", Behind("VAUtil_OL_RecolhaDocCli_DelDoc0", S, db, "sa", "sa", "DD", "CDD", "FAC"));
            // Both open FAC lines go, each logged, and the closed line IDD3 is the one row left
            // for CDD.
            Assert.Equal("IDD3", Scalar("select Identifica from MovProduto where Terceiro='CDD'"));
            Assert.Equal(2L, Convert.ToInt64(Scalar("select count(*) from LogGeral where Terceiro='CDD'")));
        }

        [Fact]
        public void ListaProdutosGivesTheMatchingProductsWithTheirPrices()
        {
            Sql("INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1) VALUES ('LPA1', 'Lista A', 4.25), ('LPB1', 'Lista B', 1)");
            // "LPA" matches only LPA1, which comes with its price 4.25.
            string f = Db3(Behind("GetVAUtilListaProdutos0", S, db, "sa", "sa", "LPA", "", "LU"));
            Assert.Equal(1L, One(f, "select count(*) from Produtos"));
            Assert.Equal(4.25, Convert.ToDouble(One(f, "select PrecoVenda1 from Produtos where Codigo='LPA1'")));
        }

        [Fact]
        public void DadosProdutoGivesTheProductAndItsLocations()
        {
            Sql("INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1, ControloRef) VALUES ('DP1', 'Dados', 7, '0');" +
                "INSERT INTO Localizacao (Codigo, Descricao) VALUES ('LDP', 'Loja DP');" +
                "INSERT INTO MovProduto (Codigo, Localizacao, AfectaStk, QuantNormal, Sinal, Tipo) VALUES ('DP1', 'LDP', 'E', 3, 1, 'ENT')");
            // LDP is the only location with a movement of DP1, and the only one given.
            string f = Db3(Behind("GetVAUtilDadosProduto0", S, db, "sa", "sa", "DP1"));
            Assert.Equal("Dados", One(f, "select Descricao from Produto where Codigo='DP1'"));
            Assert.Equal("LDP", One(f, "select Codigo from Localizacoes"));
        }
    }

    /// <summary>Region "VAUtil All": the Verba device uploads and the exports built for the device.</summary>
    public class VerbaDeviceTests : JobTestBase
    {
        public VerbaDeviceTests(SqlServerFixture sql) : base(sql, "VerbaDv", "INSERT INTO ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) VALUES ('Empresa V', 2, 2, 2)") { }

        /// <summary>
        /// As in VerbaOnlineTests, reaches the method behind the licence check by reflection.
        /// </summary>
        static string Behind(string method, params object[] args) => (string)Invoke(new cVAUtil(), method, args);

        /// <summary>
        /// A fresh upload name per call, "verba_" plus 10 hex digits.
        /// </summary>
        static string Name() => "verba_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".db3";

        [Fact]
        public void RecolhasDocCliStoresTheNewLinesAndKeepsTheProcessedOnes()
        {
            // DC2 is already processed with quantity 9 on the server.
            Sql("INSERT INTO PDA_DocCli (Identifica, Processado, Quantidade) VALUES ('DC2', 'S', 9)");
            byte[] dev = Device("Create Table DocCli (NumRegisto integer primary key autoincrement, Utilizador text, Vendedor text, Cliente text, Tipo text, Localizacao text, Produto text, Descricao text, Quantidade real, Ref0C text, Ref1C text, RefDtValidade text, Identifica text, SAFT_SerialNumber text);" +
                "Insert into DocCli (Utilizador, Vendedor, Cliente, Tipo, Localizacao, Produto, Descricao, Quantidade, Ref0C, Ref1C, RefDtValidade, Identifica, SAFT_SerialNumber) Values ('U1', 'V1', 'C1', 'ENC', 'L1', 'P1', 'Prod', 3, '', '', '', 'DC1', ''), ('U1', 'V1', 'C1', 'ENC', 'L1', 'P2', 'Prod 2', 4, '', '', '', 'DC2', '')");
            // The new line DC1 is stored unprocessed with quantity 3, and the device's DC2 leaves
            // the processed row at 9.
            Assert.Equal("0", Behind("VAUtil_RecolhasDocCli0", "2026-01-01", "", S, db, "sa", "sa", Name(), dev));
            Assert.Equal(3.0, Convert.ToDouble(Scalar("select Quantidade from PDA_DocCli where Identifica='DC1' and Processado='N' and Cliente='C1'")));
            Assert.Equal(9.0, Convert.ToDouble(Scalar("select Quantidade from PDA_DocCli where Identifica='DC2'")));
        }

        [Fact]
        public void RecolhasDocForStoresTheLinesAndCountsTheIgnoredOnes()
        {
            Sql("INSERT INTO PDA_DocFor (Identifica, Processado, Quantidade) VALUES ('DF2', 'S', 9)");
            byte[] dev = Device("Create Table DocFor (NumRegisto integer primary key autoincrement, Utilizador text, Vendedor text, Fornecedor text, Tipo text, Localizacao text, Produto text, Descricao text, DescricaoAgeMar text, Quantidade real, Preco real, PrecoAlterado integer, Ref0C text, Ref1C text, RefDtValidade text, Identifica text, SAFT_SerialNumber text);" +
                "Insert into DocFor (Utilizador, Vendedor, Fornecedor, Tipo, Localizacao, Produto, Descricao, DescricaoAgeMar, Quantidade, Preco, PrecoAlterado, Ref0C, Ref1C, RefDtValidade, Identifica, SAFT_SerialNumber) Values ('U1', 'V1', 'F1', 'ECF', 'L1', 'P1', 'Prod', '', 5, 1.5, 1, '', '', '', 'DF1', ''), ('U1', 'V1', 'F1', 'ECF', 'L1', 'P2', 'Prod 2', '', 4, 1, 0, '', '', '', 'DF2', '')");
            // DF2 is already processed, so its line is skipped and counted: the answer starts with
            // "inf_Existem 1 " rather than "0".
            string r = Behind("VAUtil_RecolhasDocFor0", "2026-01-01", "", S, db, "sa", "sa", Name(), dev);
            Assert.StartsWith("inf_Existem 1 ", r);
            Assert.Equal(5.0, Convert.ToDouble(Scalar("select Quantidade from PDA_DocFor where Identifica='DF1' and Processado='N'")));
            Assert.Equal(9.0, Convert.ToDouble(Scalar("select Quantidade from PDA_DocFor where Identifica='DF2'")));
        }

        [Fact]
        public void RecolhasInventarioInsertsNewCountsAndUpdatesOpenOnes()
        {
            // IN2 is still open ('N'), so the device's count replaces it: 1 becomes 8, while IN1
            // is inserted under user U1.
            Sql("INSERT INTO PDA_ProdutosInventarioRecolha (Identifica, Processado, Quantidade, Produto) VALUES ('IN2', 'N', 1, 'P2')");
            byte[] dev = Device("Create Table ProdutosInventario (NumRegisto integer primary key autoincrement, Codigo text, Localizacao text, Ref0 text, Ref1 text, RefDtValidade text, Quantidade real, identifica text);" +
                "Insert into ProdutosInventario (Codigo, Localizacao, Ref0, Ref1, RefDtValidade, Quantidade, identifica) Values ('P1', 'L1', '', '', '', 7, 'IN1'), ('P2', 'L1', '', '', '', 8, 'IN2')");
            Assert.Equal("0", Behind("VAUtil_RecolhasInventario0", "U1", "V1", "", S, db, "sa", "sa", Name(), dev));
            Assert.Equal(7.0, Convert.ToDouble(Scalar("select Quantidade from PDA_ProdutosInventarioRecolha where Identifica='IN1' and Produto='P1' and Utilizador='U1'")));
            Assert.Equal(8.0, Convert.ToDouble(Scalar("select Quantidade from PDA_ProdutosInventarioRecolha where Identifica='IN2'")));
        }

        [Fact]
        // Each pair is posted by CVerba.ProcessaTransferenciasLocalizacao, whose lines go in through the ERP
        // procedure MeteNoMovPro: out of the origin location, into the destination.
        public void TransferenciasPostsEachOriginDestinationPair()
        {
            // TL- takes stock out (S+) and TL+ puts it in (E+); LA holds 10 of PT1 before the
            // transfer.
            Sql("INSERT INTO TabTipoMov (Codigo, AfectaStk, UltNumero) VALUES ('TL-', 'S+', '0'), ('TL+', 'E+', '0');" +
                "INSERT INTO Produtos (Codigo, Descricao, PrecoMedioCusto, ControloRef, OutUnidades) VALUES ('PT1', 'Transf', 2, '0', '0');" +
                "INSERT INTO MovProduto (Codigo, Localizacao, AfectaStk, QuantNormal, Tipo) VALUES ('PT1', 'LA', 'E+', 10, 'ENT')");
            byte[] dev = Device("Create Table TransferenciasLocalizacao (NumRegisto integer primary key autoincrement, LocalizacaoOri text, LocalizacaoDest text, Observacoes text, Produto text, Quantidade real, Ref0 text, Ref1 text, RefDtValidade text, Utilizador text, Vendedor text, IvaTabVenda text);" +
                "Insert into TransferenciasLocalizacao (LocalizacaoOri, LocalizacaoDest, Observacoes, Produto, Quantidade, Ref0, Ref1, RefDtValidade, Utilizador, Vendedor, IvaTabVenda) Values ('LA', 'LB', '', 'PT1', 4, '', '', '', 'U1', 'V1', 'N')");
            string r = Behind("VAUtil_Transferencias0", "2026-01-01", "U1", "", S, db, "sa", "sa", Name(), dev);
            Assert.Equal("0", r);
            // The pair moves 4 units: one line out of LA under TL- and one into LB under TL+.
            Assert.Equal("LA S+ 4.00", Scalar("select Localizacao + ' ' + AfectaStk + ' ' + convert(varchar, QuantNormal) from MovProduto where Tipo='TL-' and Codigo='PT1'"));
            Assert.Equal("LB E+ 4.00", Scalar("select Localizacao + ' ' + AfectaStk + ' ' + convert(varchar, QuantNormal) from MovProduto where Tipo='TL+' and Codigo='PT1'"));
        }

        [Fact]
        public void UploadNamesThatLeaveTheBaseFolderAreRefused()
        {
            byte[] dev = Device("Create Table DocCli (NumRegisto integer primary key autoincrement, Identifica text)");
            string outside = "../verba_out_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".db3";
            // Each upload refuses a name leading out of the folder; the inventory and transfer
            // forms add the name after a colon.
            Assert.Equal("exp_Nome de ficheiro inválido", Behind("VAUtil_RecolhasDocCli0", "2026-01-01", "", S, db, "sa", "sa", outside, dev));
            Assert.Equal("exp_Nome de ficheiro inválido", Behind("VAUtil_RecolhasDocFor0", "2026-01-01", "", S, db, "sa", "sa", outside, dev));
            Assert.Equal("exp_Nome de ficheiro inválido: " + outside, Behind("VAUtil_RecolhasInventario0", "U1", "V1", "", S, db, "sa", "sa", outside, dev));
            Assert.Equal("exp_Nome de ficheiro inválido: " + outside, Behind("VAUtil_Transferencias0", "2026-01-01", "U1", "", S, db, "sa", "sa", outside, dev));
            Assert.False(File.Exists(Path.Combine(basePath, outside)));
        }

        [Fact]
        public void TempTransfCreatesTheEmptyTransferDatabase()
        {
            // "1" is refused with exp_invalid; the accepted call answers "file|size" with a size
            // that matches the file's length.
            Assert.Equal("exp_invalid", svc.SQLToSQLite_VAUtilTempTransf("1", S, db, "sa", "sa"));
            string r = svc.SQLToSQLite_VAUtilTempTransf("142536", S, db, "sa", "sa");
            string f = Path.Combine(basePath, r.Split('|')[0]);
            Assert.Equal(new FileInfo(f).Length.ToString(), r.Split('|')[1]);
            // The transfer database is made with an empty TransferenciasLocalizacao table.
            Assert.Equal(0L, One(f, "select count(*) from TransferenciasLocalizacao"));
        }

        [Fact]
        public void EtiquetasOLBuildsTheLabelDatabase()
        {
            Sql("INSERT INTO Etiq (Codigo, TabelaBase) VALUES ('E1', 'P');" +
                "INSERT INTO EtiqCampos (Codigo, PosX, PosY) VALUES ('E1', 1, 1);" +
                "INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1, ControloRef, OutUnidades) VALUES ('PE1', 'Etiquetado', 3, '0', '0')");
            // The label export answers "file|size" without exp_, and the file holds the Etiq row
            // and its one EtiqCampos row.
            string r = svc.SQLToSQLite_VAUtil_Etiquetas_OL("142536", S, db, "sa", "sa", "", "", "", "", "PE1", "");
            Assert.DoesNotContain("exp_", r);
            string f = Path.Combine(basePath, r.Split('|')[0]);
            Assert.Equal("P", One(f, "select TabelaBase from Etiq where Codigo='E1'"));
            Assert.Equal(1L, One(f, "select count(*) from EtiqCampos"));
        }

        [Fact]
        public void SQLToSQLiteVAUtilBuildsTheOfflineDatabaseInTheBackground()
        {
            Sql("INSERT INTO Produtos (Codigo, Descricao, PrecoVenda1, ControloRef, OutUnidades) VALUES ('POF', 'Offline', 6, '0', '0');" +
                "INSERT INTO TabSituacao (Codigo, Movimenta) VALUES ('O', '1');" +
                "INSERT INTO Clientes (Codigo, Descricao, Situacao) VALUES ('COF', 'Cliente off', 'O')");
            // "0" is refused at once; the accepted call answers the file name, and WaitExport
            // waits for the background build before the product and customer are read.
            Assert.Equal("exp_invalid", svc.SQLToSQLite_VAUtil("0", S, db, "sa", "sa", 1, 1, 1, 1, 1, 1, 0, "", 0, "1", "10", null, null, null, "V1", "D1"));
            string fn = svc.SQLToSQLite_VAUtil("142536", S, db, "sa", "sa", 1, 1, 1, 1, 1, 1, 0, "", 0, "1", "10", null, null, null, "V1", "D1");
            Assert.Contains("|", WaitExport(fn));
            Assert.Equal("Offline", One(fn, "select Descricao from Produtos where Codigo='POF'"));
            Assert.Equal("Cliente off", One(fn, "select Descricao from Clientes where Codigo='COF'"));
        }
    }
}
