// Stand-in for the maker's document printing and mailing library that 003 (LaunchPrintDocs) calls, written
// from 003's Program.cs. The reports and documents it renders come from the maker's databases and layouts,
// which can't be had: each method writes what it was asked to produce (the method and every field it got)
// to a text file in the output folder, and SendMail also hands the message to an SMTP server.
// Settings (an environment variable wins over the appSettings key of LaunchPrintDocs.exe.config):
//   PRINTDOCS_OUTDIR   / PrintDocs.OutputDir  folder for the files (relative = beside the exe; default PrintDocsOut)
//   PRINTDOCS_SMTPHOST / PrintDocs.SmtpHost   SMTP server (default 127.0.0.1)
//   PRINTDOCS_SMTPPORT / PrintDocs.SmtpPort   SMTP port (default 25)
//   PRINTDOCS_MAILFROM / PrintDocs.MailFrom   sender address (default printdocs@localhost)
using System;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace GARRITIX_PrintDocs
{
    public class cPrintDocs
    {
        public void ImpDoc(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string PapvalbeNia, string PapelCartao, string Repasse, string URLHomo, string URLProd, string Consolida, string TipoOpe,
            string NaoDataProcessamento, string NaoCnab, string GerarLan, bool Bool, string TaxaForcada, bool BoolX)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, PapvalbeNia, PapelCartao, Repasse,
                URLHomo, URLProd, Consolida, TipoOpe, NaoDataProcessamento, NaoCnab, GerarLan, Bool, TaxaForcada, BoolX);
        }

        /// <summary>
        /// Mails a document. The caller's field names tell nothing of the message, so the stand-in reads
        /// the last four fields as: Para (recipients, comma-separated), Anexo (file to attach, may be empty),
        /// Assunto (subject) and Texto (body).
        /// </summary>
        public void SendMail(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string Para, string Anexo, string Assunto, string Texto)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, Para, Anexo, Assunto, Texto);

            using (MailMessage msg = new MailMessage())
            {
                msg.From = new MailAddress(Definicao("PRINTDOCS_MAILFROM", "PrintDocs.MailFrom", "printdocs@localhost"));
                msg.To.Add(Para);
                msg.Subject = Assunto;
                msg.Body = Texto;
                if (Anexo.Trim().Length > 0)
                    msg.Attachments.Add(new Attachment(Anexo));

                using (SmtpClient smtp = new SmtpClient(Definicao("PRINTDOCS_SMTPHOST", "PrintDocs.SmtpHost", "127.0.0.1"),
                    Convert.ToInt32(Definicao("PRINTDOCS_SMTPPORT", "PrintDocs.SmtpPort", "25"))))
                {
                    smtp.Send(msg);
                }
            }
        }

        public void ImpExtracto(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string PapvalbeNia, string Consolida, string UsaHomo, bool Bool, bool BoolX)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, PapvalbeNia, Consolida, UsaHomo, Bool, BoolX);
        }

        public void ImpDiario(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string Carteira, string Consolida, string UsaHomo, bool BoolY)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, Carteira, Consolida, UsaHomo, BoolY);
        }

        public void ImpPrestacaoContas(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string FormatVia, string FormatSegViaAposExp, string SegViaMesmo, string Consolida, string UsaHomo, bool BoolY)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, FormatVia, FormatSegViaAposExp,
                SegViaMesmo, Consolida, UsaHomo, BoolY);
        }

        public void ImpHistProCli(string Sistema, string Extensao, string Parceiro, string Tipo, string DataIni, string DataFim,
            string PapvalbeNia, string Ordenado, string Consolida, string UsaHomo, bool BoolY)
        {
            Grava(MethodBase.GetCurrentMethod(), Sistema, Extensao, Parceiro, Tipo, DataIni, DataFim, PapvalbeNia, Ordenado,
                Consolida, UsaHomo, BoolY);
        }

        /// <summary>Writes the method and its fields, one "name=value" a line, to a new file.</summary>
        private static void Grava(MethodBase metodo, params object[] valores)
        {
            ParameterInfo[] pars = metodo.GetParameters();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(metodo.Name);
            for (int i = 0; i < pars.Length; i++)
                sb.AppendFormat("{0}={1}\r\n", pars[i].Name, valores[i]);

            string pasta = Definicao("PRINTDOCS_OUTDIR", "PrintDocs.OutputDir", "PrintDocsOut");
            pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pasta);
            Directory.CreateDirectory(pasta);
            string fich = Path.Combine(pasta, String.Format("{0}_{1:yyyyMMdd_HHmmss_fff}_{2}.txt", metodo.Name, DateTime.Now,
                Guid.NewGuid().ToString("N").Substring(0, 8)));
            File.WriteAllText(fich, sb.ToString(), Encoding.UTF8);
        }

        private static string Definicao(string variavel, string chave, string omissao)
        {
            string v = Environment.GetEnvironmentVariable(variavel);
            if (String.IsNullOrEmpty(v))
                v = ConfigurationManager.AppSettings[chave];
            return String.IsNullOrEmpty(v) ? omissao : v;
        }
    }
}
