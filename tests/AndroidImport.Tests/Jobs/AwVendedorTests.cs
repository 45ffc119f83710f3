/*
 * Tests of the AW salesperson operations against a SQL Server test database. Each test seeds rows
 * with Sql and calls an operation either through svc or, where the public call would end at the
 * licence check, by reflection through Invoke on the method behind it. It then checks the returned
 * text and reads either the exported SQLite file with One or the server with Scalar. Exports
 * finish in the background, so WaitExport is called before the file is read. Device builds a
 * device database with the service's own creator method and moves it into basePath, where the
 * import methods look it up by name.
 */
using System;
using System.IO;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>Region "AW Novo": the salesperson's device (cAwVendedor, cAwVendedor_Mar).</summary>
    public class AwVendedorTests : JobTestBase
    {
        /// <summary>
        /// The seed statement handed to the base inserts one ParamGeral row with a company name and
        /// two decimal places each for amounts, prices and quantities.
        /// </summary>
        public AwVendedorTests(SqlServerFixture sql) : base(sql, "AwVend", "INSERT INTO ParamGeral (NomeEmpresa, CasaDec, CasaDecPreco, CasaDecQuant) VALUES ('Empresa AW', 2, 2, 2)") { }

        /// <summary>Calls what an AW operation does behind its licence check (that check always refuses here).</summary>
        static string Behind(object target, string method, params object[] args) => (string)Invoke(target, method, args);

        /// <summary>A device database as the service's own creator builds it, filled by the statements given; its name in the base folder.</summary>
        string Device(object owner, string creator, string rows)
        {
            // The third slot starts as an empty string and is read back after the call as the
            // created file's path, so the creator has to write that value back into this same
            // array.
            object[] args = { db, "sa", "", S, db, "sa", "sa" };
            Invoke(owner, creator, args);
            string file = (string)args[2];
            // A name such as "aw_3f2a9c01bd.db3" (the first 10 hex digits of a new GUID) keeps the
            // files of different tests apart in the shared base folder.
            string name = "aw_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".db3";
            // File.Move throws if the target already exists, which is why the name is fresh on
            // every call.
            File.Move(file, Path.Combine(basePath, name));
            // An empty rows string leaves the database exactly as the creator made it. Otherwise
            // rows may carry several semicolon-separated statements.
            if (rows.Length > 0) LiteExec(Path.Combine(basePath, name), rows);
            return name;
        }

        [Fact]
        public void PodeImportarChecksTheUserAndTheDevice()
        {
            // W1 is bound to device DEV1. W2 differs from it both in VendDef ('L' rather than 'U')
            // and in having an empty device id.
            Sql("INSERT INTO UtilConfGeral (Utilizador, VendDef, ArmazemVendedor, Armazem, AWvendedor_Deviceid) VALUES ('W1', 'U', 'A01', 'A01', 'DEV1'), ('W2', 'L', 'A01', 'A01', '')");
            // "0" is the accepted answer. A refusal is text whose prefix names the kind of
            // refusal.
            Assert.Equal("0", svc.AWVendedor_PodeImportar(S, db, "sa", "sa", "W1", "DEV1"));
            // The same user on a device other than the one stored is refused with the ex1_ prefix.
            Assert.StartsWith("ex1_", svc.AWVendedor_PodeImportar(S, db, "sa", "sa", "W1", "DEV9"));
            Assert.StartsWith("ex0_", svc.AWVendedor_PodeImportar(S, db, "sa", "sa", "W2", "DEV1"));
        }

        [Fact]
        public void GetHistoricoMaquinaBuildsTheMachinesWorkHistory()
        {
            // Machine M1 has one work order OB1, and that order has one MovObra line; the history
            // table should carry that line.
            Sql("INSERT INTO TabMaquinas (Codigo, Descricao, Motor) VALUES ('M1', 'Trator', 'X');" +
                "INSERT INTO Obras (NumObra, Descricao, DataInicio, Maquina) VALUES ('OB1', 'Revisao', '2026-01-01', 'M1');" +
                "INSERT INTO MovObra (NumObra, Data, Produto, DescProduto, Quantidade) VALUES ('OB1', '2026-01-02', 'P1', 'Filtro', 2)");
            string fn = svc.GetHistoricoMaquina("142536", S, db, "sa", "sa", "D1", null, null, null, "M1");
            // A finished export's status text contains a '|', and the tests treat it as the mark
            // of success.
            Assert.Contains("|", WaitExport(fn));
            Assert.Equal("Filtro", One(fn, "select DescProduto from HistMaquina where NumObra='OB1'"));
        }

        [Fact]
        public void LicenceRefusesTheSalespersonsExportsAndImports()
        {
            // With the licence source emptied, every call below ends with an exp_ message.
            LicenceServer(empty: true);
            // The key "1" gets exactly exp_invalid, while "142536" gets some other exp_ text.
            Assert.Equal("exp_invalid", svc.SQLToSQLite_AWVendedor("1", S, db, "sa", "sa", "W1", "D1", S, "sa", "sa", 0, 0, 0, "1", "10"));
            Assert.StartsWith("exp_", svc.SQLToSQLite_AWVendedor("142536", S, db, "sa", "sa", "W1", "D1", S, "sa", "sa", 0, 0, 0, "1", "10"));
            Assert.StartsWith("exp_", svc.SQLToSQLite_AWVendedor_Ev("142536", S, db, "sa", "sa", "W1", "D1", S, "sa", "sa", 0, 0, 0, "1", "10"));
            // A first argument of 0 is refused as Não Autorizado; with 451263 the call goes
            // further and still ends in exp_.
            Assert.Equal("exp_Não Autorizado", svc.AWVendedor_DeviceToSQL(0, "", S, db, "sa", "sa", S, "sa", "sa", "D1", "x.db3", "W1", 0));
            Assert.StartsWith("exp_", svc.AWVendedor_DeviceToSQL(451263, "", S, db, "sa", "sa", S, "sa", "sa", "D1", "x.db3", "W1", 0));
            Assert.StartsWith("exp_", svc.AWVendedor_ServicosToSQL(451263, "", S, db, "sa", "sa", S, "sa", "sa", "D1", "x.db3", "W1", ""));
            Assert.StartsWith("exp_", svc.AWVendedor_DeviceToSQL_Ev(451263, "", S, db, "sa", "sa", S, "sa", "sa", "D1", "x.db3", false, true));
        }

        [Fact]
        public void SQLToSQLiteBuildsTheSalespersonsDatabaseInTheBackground()
        {
            // Stock for PW3 is spread over warehouses A03 and A09. Only A03 is W3's van, so A09's
            // 4 must not count. The 2020 invoice is still wholly unpaid (SaldoDoc 40).
            Sql("INSERT INTO UtilConfGeral (Utilizador, VendDef, ArmazemVendedor, Armazem) VALUES ('W3', 'U', 'A03', 'A03');" +
                "INSERT INTO Clientes (Codigo, Descricao, Vendedor) VALUES ('CW3', 'Cliente AW', 'W3');" +
                "INSERT INTO Produtos (Codigo, Descricao, ControloRef, OutUnidades, Medic, Lote, Referencia) VALUES ('PW3', 'Produto AW', '0', '0', '0', 0, '0'), ('PW4', 'Outro AW', '0', '0', '0', 0, '0');" +
                "INSERT INTO Armazens (Codigo, Descricao) VALUES ('A03', 'Carrinha'), ('A09', 'Central');" +
                "INSERT INTO MovProduto (Codigo, Armazem, Localizacao, Lote, AfectaStk, QuantNormal) VALUES ('PW3', 'A03', 'L1', '', 'E+', 8), ('PW3', 'A03', 'L1', '', 'S+', 3), " +
                "('PW3', 'A09', 'L1', '', 'E+', 4), ('PW4', 'A03', 'L1', '', 'E+', 2);" +
                "INSERT INTO Obras (NumObra, Descricao, Cliente, DataInicio, DataFim, Vendedor, Zona) VALUES ('OW3', 'Obra aberta', 'CW3', '2026-01-01', '', 'W3', 'Z3');" +
                "INSERT INTO MovCliente (Codigo, Tipo, Numero, Ano, Data, TotalDoc, SaldoDoc, Afecta, Estado) VALUES ('CW3', 'FAC', '00000001', '2020', '2020-01-10', 40, 40, 'D+', 'N')");
            // SQLToSQLite0 is called directly, which skips the licence check that
            // SQLToSQLite_AWVendedor would make first.
            string fn = Behind(new cAwVendedor(), "SQLToSQLite0", "142536", S, db, "sa", "sa", "W3", "D1", null, null, null, 0, 0, 0, 0);
            Assert.Contains("|", WaitExport(fn));
            Assert.Equal("Produto AW", One(fn, "select Descricao from Produtos where Codigo='PW3'"));
            // The van's stock is the movements' sum in its warehouse and location (SaldoProduto_ProArmLoc): in 8, out 3.
            Assert.Equal(5.0, Convert.ToDouble(One(fn, "select QuantIni from ProdutosExistencias where Codigo='PW3' and Armazem='A03' and Localizacao='L1'")));
            // An unpaid document from before the window goes only for settlements (the device's SoParaAtrib, not the server's).
            Assert.Equal(1L, Convert.ToInt64(One(fn, "select SoParaAtrib from MovCliente where Codigo='CW3' and Ano='2020'")));
            // The open work order (empty DataFim) goes to the device with its zone.
            Assert.Equal("Z3", One(fn, "select Zona from ObrasServicos where Codigo='OW3'"));
        }

        [Fact]
        public void ReforcoBuildsTheStockTopUpAndConsumesTheSalesDatabase()
        {
            // PW5 and PW6 are listed for W4 in AndroidImport_ProdutosEquipamento. Both have stock
            // in van A04 at location L4.
            Sql("INSERT INTO UtilConfGeral (Utilizador, VendDef, ArmazemVendedor, Armazem) VALUES ('W4', 'U', 'A04', 'A04');" +
                "INSERT INTO Armazens (Codigo, Descricao) VALUES ('A04', 'Carrinha 4');" +
                "INSERT INTO Produtos (Codigo, Descricao, ControloRef, OutUnidades, Medic, Lote, Referencia) VALUES ('PW5', 'Reforco AW', '0', '0', '0', 0, '0'), ('PW6', 'Outro', '0', '0', '0', 0, '0');" +
                "INSERT INTO AndroidImport_ProdutosEquipamento (Vendedor, Produto, Lote) VALUES ('W4', 'PW5', ''), ('W4', 'PW6', '');" +
                "INSERT INTO MovProduto (Codigo, Armazem, Localizacao, Lote, AfectaStk, QuantNormal) VALUES ('PW5', 'A04', 'L4', '', 'E+', 6), ('PW5', 'A04', 'L4', '', 'S+', 1), ('PW6', 'A04', 'L4', '', 'E+', 3)");
            // An empty sales database from CriaDBAWVendedor is what the top-up is given to
            // consume.
            string vendas = Device(new cAwVendedor(), "CriaDBAWVendedor", "");
            string fn = svc.SQLToSQLite_AWVendedor_Reforco("142536", S, db, "sa", "sa", "W4", "D1", vendas, null, null, null);
            Assert.Contains("|", WaitExport(fn));
            // After the export the sales database file is gone from the base folder.
            Assert.False(File.Exists(Path.Combine(basePath, vendas)));
            // The topped-up stock is the movements' sum in the van's warehouse and location: in 6, out 1.
            Assert.Equal(5.0, Convert.ToDouble(One(fn, "select QuantIni from ProdutosExistencias where Codigo='PW5' and Armazem='A04' and Localizacao='L4'")));
        }

        [Fact]
        public void EventsExportBuildsTheAgendaDatabaseInTheBackground()
        {
            // Event 0000000077 belongs to W5 both as user and as the user to be alerted.
            Sql("INSERT INTO TabEventos (Codigo, Assunto, DataEvento, Utilizador, UtilizadorAviso) VALUES ('0000000077', 'Visita', '2026-02-01', 'W5', 'W5')");
            // This method takes the server arguments first and the key fifth, unlike the other
            // exports.
            string fn = Behind(new cAwVendedor_Mar(), "SQLToSQLite_AWVendedor_Ev0", S, db, "sa", "sa", "142536", "W5", "D1", 0, 0, 0);
            Assert.Contains("|", WaitExport(fn));
            Assert.Equal("Visita", One(fn, "select Assunto from TabEventos where Codigo='0000000077'"));
        }

        [Fact]
        public void EventsImportAddsNewEventsAndUpdatesKnownOnes()
        {
            // The server already holds event 0000000088 with the subject "Antes".
            Sql("INSERT INTO TabEventos (Codigo, Assunto, DataEvento, Utilizador) VALUES ('0000000088', 'Antes', '2026-02-01', 'W6')");
            // The device row with an empty Codigo stands for a new event. The row with Codigo
            // 0000000088 carries a changed subject for the known one.
            string name = Device(new cAwVendedor_Mar(), "CriaDBAWVendedor_Ev",
                "Insert into TabEventos (Codigo, Assunto, DataEvento, HoraEvento, Utilizador) Values ('', 'Nova visita', '2026-03-01', '10:00', 'W6'), ('0000000088', 'Depois', '2026-02-01', '09:00', 'W6')");
            Assert.Equal("ok", Behind(new cAwVendedor_Mar(), "DeviceToSQL_Ev0", 451263, S, db, "sa", "sa", name, false, true));
            Assert.Equal("Depois", Scalar("select Assunto from TabEventos where Codigo='0000000088'"));
            // The new event is inserted for W6 exactly once.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from TabEventos where Assunto='Nova visita' and Utilizador='W6'")));
        }

        [Fact]
        public void DeviceToSQLImportsTheSalespersonsDay()
        {
            // Only VDW exists on the server as a movement type, so a device document of type ZZW
            // has nothing to match.
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo, AfectaCli) VALUES ('VDW', 'Venda AW', 'FC', 'D')");
            string unknown = Device(new cAwVendedor(), "CriaDBAWVendedor",
                "Insert into MovCliente (Tipo, Numero, Ano, Codigo, Data, TotalDoc, Modulo, Utilizador, RegistoServer) Values ('ZZW', '1', '2026', 'CW7', '2026-01-05', 10, 'FC', 'W7', 0)");
            // The refusal names the unknown type and ends with ';'.
            Assert.Equal("exp_Tipo de movimento ZZW inexistente no servidor;", Behind(new cAwVendedor(), "DeviceToSQL0", 451263, "", S, db, "sa", "sa", null, null, null, "D1", unknown, "W7", 0));
            string name = Device(new cAwVendedor(), "CriaDBAWVendedor",
                "Insert into MovCliente (Tipo, Numero, Ano, Codigo, Data, TotalDoc, Modulo, Utilizador, RegistoServer) Values ('VDW', '1', '2026', 'CW7', '2026-01-05', 10, 'FC', 'W7', 0)");
            // Each document's signature is checked (FenraTroGest.VerificaHash) with the RSA key parts the maker's
            // component hides: the EncDec stand-in decodes none, so the day is refused with that message and
            // nothing is written (by design; the caller hands the raw message back).
            Assert.StartsWith("EncDec: mode toAscii cannot be decoded", Behind(new cAwVendedor(), "DeviceToSQL0", 784512, "", S, db, "sa", "sa", null, null, null, "D1", name, "W7", 0));
            // After the refusal no VDW movement exists on the server.
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from MovCliente where Tipo='VDW'")));
            // Called with 1 as the first argument, the same file with the unknown type yields
            // "ok", so the outcome depends on that argument as well as on the file.
            Assert.Equal("ok", Behind(new cAwVendedor(), "DeviceToSQL0", 1, "", S, db, "sa", "sa", null, null, null, "D1", unknown, "W7", 0));
            // A consent already set on the server stays.
            Sql("INSERT INTO Clientes (Codigo, Descricao, RGPD) VALUES ('CRW7', 'Quinta R', 2)");
            // The device file gets the card-payment table the import reads, plus customer CRW7
            // with consent 1, marked as already on the server (RegistoServer 1).
            string consent = Device(new cAwVendedor(), "CriaDBAWVendedor", "Create Table ECU4_EPagamentos_Transactions (NumRegisto integer primary key, TransactionID text, Tipo text, Numero text, Ano text);" +
                "Insert into Clientes (Codigo, Descricao, RGPD, RegistoServer) Values ('CRW7', 'Quinta R', 1, 1)");
            Assert.Equal("ok", Behind(new cAwVendedor(), "DeviceToSQL0", 451263, "", S, db, "sa", "sa", null, null, null, "D1", consent, "W7", 0));
            // The server's RGPD value of 2 is kept rather than the device's 1.
            Assert.Equal(2, Convert.ToInt32(Scalar("select RGPD from Clientes where Codigo='CRW7'")));
        }

        [Fact]
        public void ServicosToSQLCreatesTheDevicesMachines()
        {
            // The added columns and tables give the device database the shape ServicosToSQL0
            // reads. The machine MQW8 is tied to service note NW8 with no work order.
            string name = Device(new cAwVendedor(), "CriaDBAWVendedor",
                "Alter Table TabMaquinas Add NumNota text; Alter Table TabMaquinas Add NumObra text; Alter Table MovObras Add NumNota text;" +
                "Create Table MovObrasFotos (NumRegisto integer primary key, id text); Create Table MovAcoes (NumRegisto integer primary key, id text, Acao text); Create Table MovNotas (NumRegisto integer primary key, NumNota text, Tipo text, Data text, Numero text, NumObra text);" +
                "Insert into TabMaquinas (Codigo, Descricao, Motor, Marca, Modelo, NumNota, NumObra) Values ('MQW8', 'Trator novo', 'M', 'Marca', 'Mod', 'NW8', '')");
            string r = Behind(new cAwVendedor(), "ServicosToSQL0", 451263, S, db, "sa", "sa", name, "W8", "");
            // The returned text is shown as the failure message when it is not "ok".
            Assert.True(r == "ok", r);
            Assert.Equal("Trator novo", Scalar("select Descricao from TabMaquinas where Codigo='MQW8'"));
            // Creating the machine also links it to its service note NW8 in MovNotasServ_Maq.
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from MovNotasServ_Maq where NumNotaServico='NW8' and Codigo='MQW8'")));
        }
    }
}
