using System;
using System.IO;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// The Verba van seller's export and import (cAVVendedor) on the plain ERP schema. Both stand behind the Verba
    /// licence (CVerbaLic), which refuses here: the device's call ends there, and the work behind it is called as the
    /// job calls it once the licence has passed.
    /// </summary>
    [Collection("Settings file")]
    public class AVVendedorExportTests : JobTestBase
    {
        public AVVendedorExportTests(SqlServerFixture fx)
            : base(fx, "AVVend", "INSERT INTO Licenca (Licenca) VALUES ('<Licenca><id>1</id><ver>3</ver><data>AAAA</data></Licenca>');" +
                "INSERT INTO ParamGeral (NomeEmpresa, AnoCalculo, CasaDec, CasaDecPreco, CasaDecQuant) VALUES ('Empresa AV', '2026', 2, 2, 2);" +
                "INSERT INTO TabVendedor (Codigo, Descricao) VALUES ('A1', 'Ana');" +
                "INSERT INTO ConfiguraExportVendedores (Vendedor, Encomenda, DescPP) VALUES ('A1', 'ENC', 'NCP');" +
                "INSERT INTO Produtos (Codigo, Descricao, ControloRef, OutUnidades) VALUES ('PA1', 'Produto um', '0', '0'), ('PA2', 'Produto dois', '0', '0')")
        { }

        static string Behind(string method, params object[] args) => (string)Invoke(new cAVVendedor(), method, args);

        /// <summary>The seller's database as the export builds it: its name in the base folder.</summary>
        string Export()
        {
            string fn = svc.SQLToSQLite_AVVendedor("142536", S, db, U, P, "A1", "DEV", 0, 0, 0, "1", "14");
            Assert.StartsWith("exp_Licença inválida", WaitExport(fn));
            string building = fn + "___";
            Assert.Equal("", Behind("SQLToSQLite0_AposLicenca", "142536", S, db, U, P, "Data Source=" + building + ";", building, "A1", "DEV", 0, 0, 0, "1", "14"));
            return fn;
        }

        [Fact]
        public void SQLToSQLite_AVVendedor_BuildsTheSellersDatabase()
        {
            string fn = Export();
            Assert.Equal("Produto um|Produto dois", One(fn, "select group_concat(Descricao, '|') from (select Descricao from Produtos order by Codigo)"));
            Assert.Equal("NCP", One(fn, "select DescPP from ConfiguraExportVendedores where Vendedor='A1'"));
        }

        [Fact]
        public void AVVendedor_DeviceToSQL_ImportsTheSellersDay()
        {
            string name = Path.GetFileName(Export()), order = "enc_" + name;
            // The device app keeps its card payments in a table of its own.
            LiteExec(Path.Combine(basePath, name), "Create Table ECU4_EPagamentos_Transactions (NumRegisto integer primary key autoincrement, TransactionID text, Tipo text, Numero text, Ano text)");
            File.Copy(Path.Combine(basePath, name), Path.Combine(basePath, order));
            Assert.StartsWith("exp_Licença inválida", svc.AVVendedor_DeviceToSQL(451263, "", S, db, U, P, name, "A1", "DEV"));

            // A customer made on the device reaches the server under a code of the server's; a consent already set on the server stays.
            Sql("INSERT INTO Clientes (Codigo, Descricao, RGPD) VALUES ('CRA1', 'Quinta R', 2)");
            LiteExec(Path.Combine(basePath, name), "Insert into Clientes (Codigo, Descricao, Vendedor) Values ('N1', 'Novo', 'A1');" +
                "Insert into Clientes (Codigo, Descricao, RGPD, RegistoServer) Values ('CRA1', 'Quinta R', 1, 1)");
            Assert.StartsWith("clientes", Behind("DeviceToSQL_AposLicenca", 451263, "", S, db, U, P, name, "A1", "DEV"));
            Assert.Equal(1, Convert.ToInt32(Scalar("select count(*) from Clientes where Descricao='Novo'")));
            Assert.Equal(2, Convert.ToInt32(Scalar("select RGPD from Clientes where Codigo='CRA1'")));

            // An order is copied to the server and signed; the signature's key parts are hidden by the maker's
            // component (the EncDec stand-in decodes none), so the import stops there and writes nothing.
            LiteExec(Path.Combine(basePath, order),
                "Insert into MovEnc (Tipo, Numero, Ano, Codigo, Data, TotalDoc, Utilizador, VersaoApp) Values ('ENC', '00000001', '2026', 'C1', '2026-01-05', 10, 'A1', '000100000500');" +
                "Insert into MovEncLin (Tipo, Numero, Ano, Codigo, Terceiro, CliFor, QuantNormal, Preco, Sinal, Identifica) Values ('ENC', '00000001', '2026', 'PA1', 'C1', 'C', 2, 5, 1, 'IDA1')");
            Assert.StartsWith("EncDec: mode RSA cannot be decoded", Behind("DeviceToSQL_AposLicenca", 451263, "", S, db, U, P, order, "A1", "DEV"));
            Assert.Equal(0, Convert.ToInt32(Scalar("select count(*) from MovEnc")));
        }
    }
}
