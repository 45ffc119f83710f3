using System;
using System.IO;
using System.Threading.Tasks;
using AndroidImport.Tests.Support;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>
    /// Output of the print and report operations: the report program (003, LaunchPrintDocs.exe beside the service)
    /// runs its print library's stand-in, which writes a file per job into PRINTDOCS_OUTDIR and mails through
    /// PRINTDOCS_SMTPHOST/PORT (the program inherits this process's environment).
    /// </summary>
    [Collection("WeFatLine")]
    public class WeFatLinePrintTests : WeFatLineTestBase
    {
        readonly string outDir;

        public WeFatLinePrintTests(SqlServerFixture fx) : base(fx, "wfl_print")
        {
            outDir = Path.Combine(basePath, "printdocs");
            Environment.SetEnvironmentVariable("PRINTDOCS_OUTDIR", outDir);
            Environment.SetEnvironmentVariable("PRINTDOCS_SMTPHOST", "127.0.0.1");
        }

        public override void Dispose()
        {
            foreach (string v in new[] { "PRINTDOCS_OUTDIR", "PRINTDOCS_SMTPHOST", "PRINTDOCS_SMTPPORT" }) Environment.SetEnvironmentVariable(v, null);
            base.Dispose();
        }

        /// <summary>A closed customer document, printable (the calculation year before the document's).</summary>
        private void Documento(string tipo, string numero, string cliente, string data, decimal total)
        {
            Sql("UPDATE ParamGeral SET AnoCalculo='2009'");
            Sql(FormattableString.Invariant($"INSERT INTO MovCliente (Codigo, Descricao, Tipo, Numero, Ano, Data, DataVenc, Valor, Iva, TotalDoc, SaldoDoc, Afecta, Estado, Utilizador, PagaComo, TabIva1, TaxIva1) VALUES ") +
                FormattableString.Invariant($"('{cliente}', 'Cliente', '{tipo}', '{numero}', '{data.Substring(0, 4)}', '{data}', '{data}', {total}, 0, {total}, {total}, 'D+', 'N', '01', 'N', '23', 23)"));
        }

        /// <summary>The one file the print library wrote, for the method.</summary>
        private string Saida(string method)
        {
            string[] files = Directory.GetFiles(outDir);
            Assert.Single(files);
            Assert.StartsWith(method + "_", Path.GetFileName(files[0]));
            return File.ReadAllText(files[0]);
        }

        [Fact]
        public void GetDadosExtracto_CreatePdf_PrintsTheStatement()
        {
            Documento("FAC", "00000071", "Y1", "2026-01-10", 100);
            string r = Job("WeFatLine_GetDadosExtracto", ("utilizador", "01"), ("cliente", "Y1"), ("dataini", "2026-01-01"), ("datafim", "2026-12-31"), ("createpdf", true));
            Has(r, "0>~", "\"SaldoFinal\":100");
            Has(Saida("ImpExtracto"), "Extensao=pdf", "Parceiro=Y1", "DataIni=2026-01-01", "DataFim=2026-12-31");
        }

        [Fact]
        public void PrintPDFDoc_Printer_PrintsTheDocument()
        {
            Documento("FAC", "00000072", "Y2", "2010-02-03", 12);
            Eq("", Job("WeFatLine_PrintPDFDoc", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000072"), ("data", "2010-02-03"), ("cliente", "Y2"),
                ("papel", "A4"), ("printername", "Balcao"), ("cambio", "1.25")));
            Has(Saida("ImpDoc"), "Parceiro=Y2", "Tipo=FAC", "DataIni=2010-02-03", "DataFim=2010-02-03", "PapelCartao=A4", "TaxaForcada=1.25");
            Eq("12.00", Scalar("Select Convert(varchar(20), TotalDocPrint) from MovCliente Where Numero='00000072'"));
        }

        [Fact]
        public async Task PrintPDFDoc_SendMail_MailsTheCustomer()
        {
            Sql("UPDATE Clientes SET Email='cliente.um@example.test' WHERE Codigo='C1'");
            Documento("FAC", "00000073", "C1", "2010-02-04", 15);
            Task<string> mail = StandIn.Smtp();
            Eq("", Job("WeFatLine_PrintPDFDoc", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000073"), ("data", "2010-02-04"), ("cliente", "C1"), ("sendmail", true)));
            Has(Saida("SendMail"), "Parceiro=C1", "Tipo=FAC", "DataIni=2010-02-04", "Para=cliente.um@example.test", "Texto=00000073");
            Has(await mail, "RCPT TO:<cliente.um@example.test>", "00000073");
        }

        // The report program writes its error (here: no SMTP server) and ends with exit code 0: the operation answers it, unrecorded.
        [Fact]
        public void PrintPDFDoc_FailedRun_AnswersTheError()
        {
            Sql("UPDATE Clientes SET Email='cliente.um@example.test' WHERE Codigo='C1'");
            Documento("FAC", "00000074", "C1", "2010-02-05", 15);
            Environment.SetEnvironmentVariable("PRINTDOCS_SMTPPORT", StandIn.FreePort().ToString());
            string r = Job("WeFatLine_PrintPDFDoc", ("utilizador", "01"), ("tipo", "FAC"), ("numero", "00000074"), ("data", "2010-02-05"), ("cliente", "C1"), ("sendmail", true));
            Assert.StartsWith("exp_", r);
            Assert.Equal(DBNull.Value, Scalar("Select TotalDocPrint from MovCliente Where Numero='00000074'"));
        }

        // The receipt's print table (FenraTroGest.Impressoes_PreparaRecibo, which no operation calls yet): Recibos holds
        // the one receipt asked for, and an error on the way (here a movement type that is not a receipt's) reaches
        // the caller instead of leaving Recibos empty as if there were nothing to print.
        [Fact]
        public void Impressoes_PreparaRecibo_FillsRecibosOrAnswersTheError()
        {
            Sql("INSERT INTO TabTipoMov (Codigo, Descricao, Modulo) VALUES ('RCB', 'Recibo', 'CL');" +
                "INSERT INTO MovCliente (Codigo, Descricao, Tipo, Numero, Ano, Data, TotalDoc, Estado, Utilizador) VALUES ('Y3', 'Cliente', 'RCB', '00000001', '2026', '2026-03-01', 12.5, 'N', '01')");
            using (var c = new System.Data.SqlClient.SqlConnection(fx.ConnectionString(db)))
            {
                c.Open();
                AndroidImportService.FenraTroGest.Impressoes_PreparaRecibo(c, "RCB", "00000001", "2026", "01");
                Eq("Y3|RCB|12.50", Scalar("Select Terceiro + '|' + Tipo + '|' + Convert(varchar(20), TotalGeral) from Recibos"));
                Assert.ThrowsAny<System.Data.SqlClient.SqlException>(() => AndroidImportService.FenraTroGest.Impressoes_PreparaRecibo(c, "ZZ", "00000001", "2026", "01"));
            }
        }
    }
}
