using System;
using System.Diagnostics;
using System.IO;
using AndroidImport.Tests.Support;
using AndroidImportService;
using Xunit;

namespace AndroidImport.Tests.Jobs
{
    /// <summary>The payment-gateway stand-in (stubs/PaymentGateway) as a process, with its own data folder.</summary>
    public sealed class PaymentGatewayProcess : IDisposable
    {
        /// <summary>
        /// DataDir is a fresh GUID-named temp folder, so each fixture instance keeps its own
        /// gateway state. Url is filled in by the constructor once a port is known.
        /// </summary>
        public readonly string Url, DataDir = Path.Combine(Path.GetTempPath(), "paygw_" + Guid.NewGuid().ToString("N"));
        readonly Process process;

        public PaymentGatewayProcess()
        {
            int port = StandIn.FreePort();
            Url = "http://127.0.0.1:" + port;
            process = StandIn.Start("PaymentGateway", port + " \"" + DataDir + "\"");
        }

        /// <summary>What a test may do to the billing stand-in: settle every MB WAY request to a phone.</summary>
        public void Pay(string phone) => File.WriteAllText(Path.Combine(DataDir, "state", "tlm_" + phone), "paid");

        /// <summary>
        /// Counts every transaction file written so far by any test in the class, so callers
        /// compare before and after values.
        /// </summary>
        public int Registered => Directory.GetFiles(Path.Combine(DataDir, "transactions")).Length;

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited. Catching
            // it lets Dispose still release the process handle.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>Region "EPAGAMENTOS": Multibanco references, MB WAY payments and refunds through IfThenPay (cEPagamentos).</summary>
    public class EPagamentosTests : JobTestBase, IClassFixture<PaymentGatewayProcess>
    {
        readonly PaymentGatewayProcess gw;

        /// <summary>
        /// The row uses the empty key that Gateway() loads and Provider 2. Its payment timeout of 3
        /// seconds keeps the unpaid MB WAY test short.
        /// </summary>
        public EPagamentosTests(SqlServerFixture sql, PaymentGatewayProcess gw) : base(sql, "EPag",
                "INSERT INTO ECU4_EPagamentos_Configura (Chave, Provider, EndpointREF_IFTP, EndpointMBWAY_IFTP, EndpointCON_IFTP, EndpointDEV_IFTP, MBKey_IFTP, MBWAYKey_IFTP, BACKOFFICEKey_IFTP, Payment_Timeout_Secs_IFTP) " +
                $"VALUES ('', 2, '{gw.Url}/api/multibanco/reference/init', '{gw.Url}/ifthenpaymbw.asmx', '{gw.Url}/ifmbws/ifmbws.asmx', '{gw.Url}/api/endpoint/payments/refund', 'MBK-1', 'MBW-1', 'BOK-1', 3)")
        {
            this.gw = gw;
        }

        /// <summary>cEPagamentos as the operations set it up behind their licence check.</summary>
        cEPagamentos Gateway()
        {
            // The empty key selects the row inserted by the constructor, the same way "LOJA2"
            // selects its own row in the Init test.
            var e = new cEPagamentos();
            e.Init("", S, db, "sa", "sa", MainMod.assembly, true);
            return e;
        }

        [Fact]
        public void FinalPagamentoMBWAYAttachesTheDocumentToTheTransaction()
        {
            Sql("INSERT INTO ECU4_EPagamentos_Transactions (TransactionID, Valor) VALUES ('TFINAL', 3)");
            // The same call is refused with "exp_invalid" when the first argument is "1" and
            // accepted with "142536", which the other tests also pass.
            Assert.Equal("exp_invalid", svc.Final_Pagamento_MBWAY("1", S, db, "sa", "sa", null, null, null, "D1", "FAC", "12", "2026", "TFINAL"));
            Assert.Equal("", svc.Final_Pagamento_MBWAY("142536", S, db, "sa", "sa", null, null, null, "D1", "FAC", "12", "2026", "TFINAL"));
            // On success the transaction row stores the document as type, number and year, here
            // "FAC|12|2026".
            Assert.Equal("FAC|12|2026", Scalar("select Tipo + '|' + Numero + '|' + Ano from ECU4_EPagamentos_Transactions where TransactionID='TFINAL'"));
            // A company database that cannot be opened: nothing is linked, and the device is told so.
            Assert.StartsWith("exp_", svc.Final_Pagamento_MBWAY("142536", S, db + "_Missing", "sa", "sa", null, null, null, "D1", "FAC", "13", "2026", "TFINAL"));
        }

        [Fact]
        public void LicenceRefusesPaymentsBeforeTheGatewayIsAsked()
        {
            LicenceServer(empty: true);
            int before = gw.Registered;
            Assert.StartsWith("exp_", svc.Referencia_MB("", S, db, "sa", "sa", null, null, null, "D1", "FAC", "1", "2026-01-01", "2026-01-31", "10"));
            Assert.StartsWith("exp_", svc.Referencia_MB("", S, db, "sa", "sa", S, "sa", "sa", "D1", "FAC", "1", "2026-01-01", "2026-01-31", "10"));
            Assert.StartsWith("exp_", svc.Pagamento_MBWAY("", S, db, "sa", "sa", null, null, null, "D1", "912000000", "10"));
            Assert.StartsWith("exp_", svc.Devolucao("", S, db, "sa", "sa", S, "sa", "sa", "D1", 10, "FAC", "1", "2026"));
            Assert.Equal(before, gw.Registered);
        }

        [Fact]
        public void ReferenciaMBGetsAnUnpaidReferenceAndLogsIt()
        {
            string ent = "", reference = "", tid = "";
            Assert.Equal(1, Gateway().Referencia_MB_WebS("FAC", "21", "2026-03-01", 24.6, "2026-03-11", ref ent, ref reference, ref tid));
            Assert.Equal("99999", ent);
            Assert.True(File.Exists(Path.Combine(gw.DataDir, "transactions", tid + ".txt")));
            Assert.Equal(reference, Scalar($"select Referencia_MB from ECU4_EPagamentos_Transactions where TransactionID='{tid}' and Tipo='FAC' and Numero='21'"));
        }

        [Fact]
        public void MBWAYPaymentWaitsForThePaymentAndTheRefundReturnsIt()
        {
            // The phone is marked paid before the request, so the wait inside Pagamento_MBWAY_WebS
            // finds it settled well within the 3-second timeout.
            gw.Pay("912345678");
            string id = "";
            var e = Gateway();
            Assert.Equal(1, e.Pagamento_MBWAY_WebS("D1", "912345678", 10.5, ref id));
            Assert.Equal("", svc.Final_Pagamento_MBWAY("142536", S, db, "sa", "sa", null, null, null, "D1", "FMW", "5", "2026", id));
            string refund = "";
            Assert.Equal(1, Gateway().Devolucao_WebS(10.5, "FMW", "5", "2026", ref refund));
            Assert.NotEqual(0, Convert.ToInt32(Scalar($"select count(*) from ECU4_EPagamentos_Transactions where TransactionID='{id}' and Devolvido='1'")));
        }

        [Fact]
        public void SIBSRefundReturnsThePaidMBWAYPaymentAndLogsTheRefund()
        {
            // The switch to Provider 1 lasts only for Init. The finally block restores Provider 2
            // even if Init throws, while e keeps the settings it loaded.
            Sql($"UPDATE ECU4_EPagamentos_Configura SET Provider=1, Endpoint_SIBS='{gw.Url}', WebHookEndpoint_SIBS='{gw.Url}', ClientID_SIBS='C1'");
            cEPagamentos e;
            try { e = Gateway(); } finally { Sql("UPDATE ECU4_EPagamentos_Configura SET Provider=2"); }
            gw.Pay("914000000");
            string id = "", refund = "";
            Assert.Equal(1, e.Pagamento_MBWAY_WebS("D1", "914000000", 8, ref id));
            Assert.Equal("", svc.Final_Pagamento_MBWAY("142536", S, db, "sa", "sa", null, null, null, "D1", "FSB", "6", "2026", id));
            Assert.Equal(1, e.Devolucao_WebS(8, "FSB", "6", "2026", ref refund));
            Assert.True(File.Exists(Path.Combine(gw.DataDir, "transactions", refund + ".txt")));
            // The refund gets its own row, linked to the payment through TransactionID_Rel, marked
            // Devolucao=1 and carrying the payment's document type.
            Assert.Equal(1, Convert.ToInt32(Scalar($"select count(*) from ECU4_EPagamentos_Transactions where TransactionID='{refund}' and TransactionID_Rel='{id}' and Devolucao=1 and Tipo='FSB'")));
        }

        [Fact]
        public void InitLoadsTheConfigurationRowOfTheKeyItIsGiven()
        {
            // This is a second configuration row beside the empty-key row from the constructor.
            Sql("INSERT INTO ECU4_EPagamentos_Configura (Chave, Provider) VALUES ('LOJA2', 1)");
            var e = new cEPagamentos();
            e.Init("LOJA2", S, db, "sa", "sa", MainMod.assembly, true);
            Assert.Equal("LOJA2|1", e.Chave + "|" + e.Provider);
        }

        [Fact]
        public void UnpaidMBWAYRequestEndsWhenItsTimeIsUpAndAnUnknownDocumentIsNotRefunded()
        {
            string id = "";
            var e = Gateway();
            // This phone was never paid, so the call returns 0 once the configured timeout runs
            // out and records the timeout message.
            Assert.Equal(0, e.Pagamento_MBWAY_WebS("D1", "913000000", 7, ref id));
            Assert.Contains(e.WebS_Exceptions, x => x.Message == "O tempo de espera pelo pagamento acabou!");
            // The five-digit phone "91300" is also refused with 0.
            Assert.Equal(0, e.Pagamento_MBWAY_WebS("D1", "91300", 7, ref id));
            string refund = "";
            var g = Gateway();
            // No payment is linked to FXX 9/2026, so the refund fails. The message writes the
            // document as type, year, slash, number.
            Assert.Equal(0, g.Devolucao_WebS(7, "FXX", "9", "2026", ref refund));
            Assert.Contains(g.WebS_Exceptions, x => x.Message == "Documento Inexistente (FXX2026/9)");
        }
    }
}
