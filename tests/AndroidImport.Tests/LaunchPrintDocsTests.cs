/*
 * These tests run the print program's private entry point by reflection, passing one Base64
 * argument built from the fields joined by the separator. Each run captures the console and points
 * PRINTDOCS_OUTDIR at a fresh folder. RunOne requires no console text and exactly one file whose
 * name starts with the expected method name and an underscore, then returns the file's text. Each
 * fact checks a few key=value lines from that file. The mail test first starts a local SMTP
 * listener and awaits the dialogue it captured.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AndroidImport.Tests.Support;
using Xunit;

namespace AndroidImport.Tests
{
    /// <summary>003: one Base64 argument, split on &lt;@§£&gt;, runs one job of the document library (its stand-in writes a file per job).</summary>
    public class LaunchPrintDocsTests : IDisposable
    {
        private const string Sep = "<@§£>";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own root; Run adds a
        /// random subfolder per call, so files from earlier runs are never counted.
        /// </summary>
        private readonly string m_out = Path.Combine(Path.GetTempPath(), "printdocs_" + Path.GetRandomFileName());

        /// <summary>The settings the runs read from the environment are unset again, their files removed.</summary>
        public void Dispose()
        {
            // Setting a variable to null removes it, so later tests in the same process do not
            // inherit the output folder or a closed SMTP port.
            foreach (string v in new[] { "PRINTDOCS_OUTDIR", "PRINTDOCS_SMTPHOST", "PRINTDOCS_SMTPPORT" }) Environment.SetEnvironmentVariable(v, null);
            if (Directory.Exists(m_out)) Directory.Delete(m_out, true);
        }

        /// <summary>Runs LaunchPrintDocs.Program.Main (internal, private Main) with the fields; returns the files written and the console text.</summary>
        private string[] Run(out string console, params string[] fields)
        {
            string dir = Path.Combine(m_out, Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("PRINTDOCS_OUTDIR", dir);
            // For example, the fields "WEGEXTCLI", "S" and "pdf" are joined with the separator
            // between each pair, encoded as UTF-8 and then as Base64, giving the single argument
            // Main receives.
            string arg = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(Sep, fields)));
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            // The finally block restores the real console even when Invoke throws, which it does
            // with a TargetInvocationException if Main fails.
            Console.SetOut(sw);
            try
            {
                // Passing true makes a missing assembly or type throw instead of returning null.
                Type.GetType("LaunchPrintDocs.Program, LaunchPrintDocs", true)
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new[] { arg } });
            }
            finally { Console.SetOut(old); }
            console = sw.ToString();
            // A run that fails early may never create its folder, so an empty array stands for "no
            // files".
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
        }

        private string RunOne(string method, params string[] fields)
        {
            string[] files = Run(out string console, fields);
            // Any console output means the program printed an error instead of running the job.
            Assert.Equal("", console);
            Assert.Single(files);
            Assert.StartsWith(method + "_", Path.GetFileName(files[0]));
            return File.ReadAllText(files[0]);
        }

        [Fact]
        public void DocumentCommandPrintsTheDocument()
        {
            string txt = RunOne("ImpDoc", "GARRITIX", "S", "pdf", "P1", "FT", "2026-01-01", "2026-01-31", "a", "b", "c", "uh", "up", "co", "op", "nd", "nc", "gl", "true", "1.5", "false");
            Assert.Contains("Parceiro=P1", txt);
            Assert.Contains("TaxaForcada=1.5", txt);
            Assert.Contains("Bool=True", txt);
        }

        [Fact]
        public async Task SendMailHandsTheMessageToTheSmtpServer()
        {
            // The listener must start before the run so the SMTP variables are already set when
            // the program reads them.
            Task<string> received = StandIn.Smtp();
            string txt = RunOne("SendMail", "WEGSENDMAIL", "S", "pdf", "P1", "FT", "2026-01-01", "2026-01-31", "cliente@example.test", "", "Fatura FT 1", "Segue a fatura.");
            Assert.Contains("Para=cliente@example.test", txt);
            string mail = await received;
            Assert.Contains("Subject: Fatura FT 1", mail);
            Assert.Contains("Segue a fatura.", mail);
        }

        [Fact]
        public void ExtCliPrintsTheStatement()
        {
            string txt = RunOne("ImpExtracto", "WEGEXTCLI", "S", "pdf", "C1", "EX", "2026-01-01", "2026-01-31", "a", "co", "N", "true", "false");
            Assert.Contains("Parceiro=C1", txt);
            Assert.Contains("BoolX=False", txt);
        }

        [Fact]
        public void DiaMovCliPrintsTheJournal()
        {
            string txt = RunOne("ImpDiario", "WEGDIAMOVCLI", "S", "pdf", "C1", "DI", "2026-01-01", "2026-01-31", "ca", "co", "N", "true");
            Assert.Contains("Carteira=ca", txt);
            Assert.Contains("BoolY=True", txt);
        }

        [Fact]
        public void PrestaContasPrintsTheAccountability()
        {
            string txt = RunOne("ImpPrestacaoContas", "WEGPRESTACONTAS", "S", "pdf", "V1", "PC", "2026-01-01", "2026-01-31", "v1", "v2", "v3", "co", "N", "true");
            Assert.Contains("SegViaMesmo=v3", txt);
            Assert.Contains("UsaHomo=N", txt);
        }

        [Fact]
        public void MovProCliPrintsTheProductHistory()
        {
            // The command name here is in lower case, yet the written file must still start with
            // ImpHistProCli_.
            string txt = RunOne("ImpHistProCli", "wegmovprocli", "S", "pdf", "C1", "HP", "2026-01-01", "2026-01-31", "a", "ord", "co", "N", "false");
            Assert.Contains("Ordenado=ord", txt);
            Assert.Contains("BoolY=False", txt);
        }

        [Fact]
        public void ShortArgumentListOnlyPrintsTheError()
        {
            // Only three fields are given, fewer than any job here uses, so no file is expected,
            // only some console text.
            string[] files = Run(out string console, "WEGEXTCLI", "S", "pdf");
            Assert.Empty(files);
            Assert.NotEqual("", console.Trim());
        }
    }
}
