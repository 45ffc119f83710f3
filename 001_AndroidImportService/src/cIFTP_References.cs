/*
 * Asks a remote payment endpoint for a Multibanco payment reference for one document, showing
 * progress in a log box. The caller passes the document data through ShowReference before showing
 * the form. Load then displays the amount, and Shown calls Create_MB_Reference at once, on the UI
 * thread. That method posts a JSON order, reads the reference and request id from the reply,
 * records the transaction through cEPagamentos, and sets Retorno to 1 on success or 0 on any
 * failure. It then sets DialogResult to OK, after which the caller reads Retorno, TransactionID
 * and ReferenciaMB.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AndroidImportService {
    public partial class cIFTP_References : Form {
        /// <summary>
        /// Milliseconds the form stays on screen, blocking its thread, after a failure is shown.
        /// </summary>
        private int m_tempoespera_msg_erro = 5000;
        /// <summary>
        /// Round-trip format with milliseconds and offset, used for log dates and for the expiry
        /// timestamp.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";
        private string iftp_transactionid = "";
        private string iftp_transaction_signature = "";
        private string iftp_referenceMB = "";
        private bool m_iniciou_pagamento = false;
        /// <summary>
        /// Set by the Cancel button; Create_MB_Reference reads it at three points and sets
        /// DialogResult from it, but it does not stop the request.
        /// </summary>
        private bool m_cancelou = false;
        /// <summary>
        /// 0 means no reference was created, 1 means one was created and logged.
        /// </summary>
        private int m_retorno = 0;
        private cEPagamentos m_epagamentos = null;
        private string m_tipo = "";
        private string m_numero = "";
        private string m_ano = "";
        private string m_datavalidade = "";
        private string m_datadoc = "";
        private string m_tipo_ori = "";
        private string m_numero_ori = "";
        private string m_ano_ori = "";
        private double m_valor = 0;
        private bool m_devolucao = false;
        public cIFTP_References() {
            InitializeComponent();
        }

        public int Retorno {
            get { return m_retorno; }
        }
        public string TransactionID {
            get { return iftp_transactionid; }
        }
        public string ReferenciaMB {
            get { return iftp_referenceMB; }
        }

        /// <summary>
        /// Only stores the values; it must be called before the form is shown, because Load and
        /// Shown read them. DataDoc_AMD must hold at least four characters, its year, or Substring
        /// throws.
        /// </summary>
        public void ShowReference(cEPagamentos epagamentos, string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD) {
            m_epagamentos = epagamentos;
            m_tipo = Tipo;
            m_numero = Numero;
            m_ano = DataDoc_AMD.Substring(0, 4);
            m_valor = Valor;
            m_datadoc = DataDoc_AMD;
            m_datavalidade = DataValidade_AMD;
        }

        private void cIFTP_References_Load(object sender, EventArgs e) {
            lblValor.Text = string.Format("Valor:  {0}", m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            // Lets the label repaint before Shown starts the blocking request.
            Application.DoEvents();
        }
        /// <summary>
        /// Each entry goes on a new line and is scrolled into view; a positive wait blocks the UI
        /// thread so the message stays readable.
        /// </summary>
        private void UpdateLog(string text, int wait = 0) {
            txtLog.AppendText("\r\n");
            txtLog.AppendText(text);
            txtLog.ScrollToCaret();
            if (wait > 0) {
                System.Threading.Thread.Sleep(wait);
            }
        }
        /// <summary>
        /// Returns a new GUID as 32 hex characters with no hyphens.
        /// </summary>
        private string Shrink_Guid() {
            return Guid.NewGuid().ToString().Replace("-", "");
        }
        private void butCancelar_Click(object sender, EventArgs e) {
            m_cancelou = true;
            Application.DoEvents();
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private int Create_MB_Reference() {
            int iTipo = 0;
            // For example, tipo "FT", ano "YYYY" and numero "15" give "FTYYYY/15".
            string iftp_ordernumber = string.Format("{0}{1}/{2}", m_tipo, m_ano, m_numero);
            string iftp_erro = "";
            iTipo = 0;
            DateTime sqlserverdate;
            // Server time, not the local clock, is the base for log dates and the default expiry.
            sqlserverdate = m_epagamentos.GetSQLServerDatetimeWS();
            DateTime dt_validade_rcbo;
            dt_validade_rcbo = default(DateTime);
            string logdate = sqlserverdate.ToString(m_dtformat);
            try {
                // A value that is not 10 characters gets a default expiry 24 hours after server
                // time. Otherwise the value is read as yyyy-MM-dd, with separators at positions 4
                // and 7, and expires at 23:59:59 that day.
                if (!(m_datavalidade.Trim().Length == 10)) {
                    dt_validade_rcbo = sqlserverdate.AddHours(24);
                } else {
                    var validade_ano = MainMod.drint(m_datavalidade.Substring(0, 4));
                    var validade_mes = MainMod.drint(m_datavalidade.Substring(5, 2));
                    var validade_dia = MainMod.drint(m_datavalidade.Substring(8, 2));
                    dt_validade_rcbo = new DateTime(validade_ano, validade_mes, validade_dia, 23, 59, 59);
                }
                var gen = new IFTPTransaction_MBREF();
                gen.mbKey = m_epagamentos.MBKey_IFTP;
                gen.orderId = iftp_ordernumber;
                // Invariant culture keeps "." as the decimal separator, so 12.5 is sent as "12.5"
                // whatever the machine locale.
                gen.amount = m_valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Whole days between document date and expiry date, for example 30 when the
                // document is dated the 1st and expires on the 31st of the same month.
                var expDays = MainMod.drDateTime(m_datavalidade) - MainMod.drDateTime(m_datadoc);
                gen.expiryDays = MainMod.drint(expDays.TotalDays);
                if (m_cancelou) { DialogResult = System.Windows.Forms.DialogResult.Cancel; }

                var jsonSerializerSettings = new JavaScriptSerializer();
                string jsonstr;
                jsonstr = jsonSerializerSettings.Serialize(gen);

                // These are process-wide settings: TLS 1.2 is forced, and the body is sent without
                // waiting for a 100-Continue reply.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;

                try {
                    var httpClientHandler = new HttpClientHandler() {
                        UseCookies = false
                    };
                    HttpClient httpClient = new HttpClient(httpClientHandler);
                    var httpRequestMessage = new HttpRequestMessage {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(string.Format("{0}", m_epagamentos.Endpoint_REF_IFTP)),
                        Content = new StringContent(jsonstr) {
                            Headers = {
                                ContentType = new MediaTypeHeaderValue("application/json"),
                            }
                        }
                    };
                    if (cEPagamentos.TESTES_DEBUG) { if (m_valor == 0.50) { throw (new Exception("TESTES ELSIF!!")); } }
                    // Result blocks until the response arrives, so the form is frozen during the
                    // call.
                    using (var responseMessage = httpClient.SendAsync(httpRequestMessage)) {
                        if (m_cancelou) { DialogResult = System.Windows.Forms.DialogResult.OK; }
                        var returnvalue = responseMessage.Result.Content.ReadAsStringAsync();
                        if (m_cancelou) { DialogResult = System.Windows.Forms.DialogResult.OK; }
                        // Only 200 counts as success; any other status is logged with its reason
                        // phrase.
                        if (responseMessage.Result.StatusCode == System.Net.HttpStatusCode.OK) {
                            UpdateLog("Comunicação aceite!", 500);
                            UpdateLog("Processando referência MB..", 0);
                            var serializer = new DataContractJsonSerializer(typeof(IFTPTransaction_MBREF_Result));
                            var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(returnvalue.Result));
                            var respostaObj = (IFTPTransaction_MBREF_Result)serializer.ReadObject(ms);
                            iftp_referenceMB = respostaObj.Reference;
                            iftp_transactionid = respostaObj.RequestId;
                            UpdateLog(string.Format("Referência gerada ({0})", iftp_referenceMB), 500);
                            // The new reference is recorded as "UNPAID" with its expiry, and the
                            // raw response body is kept under the "R" debug entry.
                            m_epagamentos.SaveLog_Transactions("0", "MBREF", sqlserverdate, iftp_transactionid, m_tipo, m_numero, m_ano, m_valor, respostaObj.Entity, respostaObj.Reference, "UNPAID", dt_validade_rcbo.ToString(m_dtformat), logdate, 0, "", iftp_ordernumber, m_datadoc, m_datavalidade, false, "");
                            m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "R", returnvalue.Result);
                            iTipo = 1;
                        } else {
                            // A placeholder row with empty reference fields is written only if
                            // none exists yet for this tipo, numero and ano, so retries do not
                            // duplicate it.
                            if (!m_epagamentos.CheckTipoNumeroAno_Transaction(m_tipo, m_numero, m_ano)) {
                                m_epagamentos.SaveLog_Transactions("0", "MBREF", sqlserverdate, "", m_tipo, m_numero, m_ano, m_valor, "", "", "", "", logdate, 0, "", iftp_ordernumber, m_datadoc, m_datavalidade, false, "");
                            }
                            MainMod.WriteEventLog(new Exception(responseMessage.Result.ReasonPhrase), "IFTP_References", "Create_MB_Reference", "", EventLogEntryType.Error);
                            UpdateLog(responseMessage.Result.ReasonPhrase, 1500);
                            iTipo = 0;
                        }
                    }
                }
                catch (Exception x) {
                    // Catches request and reply-parsing errors; it logs them the same way as a
                    // non-200 status.
                    MainMod.WriteEventLog(x, "IFTP_References", "Create_MB_Reference", "", EventLogEntryType.Error);
                    UpdateLog(x.Message, 2000);
                    iTipo = 0;
                    if (!m_epagamentos.CheckTipoNumeroAno_Transaction(m_tipo, m_numero, m_ano)) {
                        m_epagamentos.SaveLog_Transactions("0", "MBREF", sqlserverdate, "", m_tipo, m_numero, m_ano, m_valor, "", "", "", "", logdate, 0, "", iftp_ordernumber, m_datadoc, m_datavalidade, false, "");
                    }
                }
            }
            catch (Exception x) {
                // Catches errors raised before the request, such as an unparseable expiry date or
                // an invalid DateTime.
                MainMod.WriteEventLog(x, "IFTP_References", "Create_MB_Reference", "", EventLogEntryType.Error);
                UpdateLog(x.Message, 2000);
                iTipo = 0;
                if (!m_epagamentos.CheckTipoNumeroAno_Transaction(m_tipo, m_numero, m_ano)) {
                    m_epagamentos.SaveLog_Transactions("0", "MBREF", sqlserverdate, "", m_tipo, m_numero, m_ano, m_valor, "", "", "", "", logdate, 0, "", iftp_ordernumber, m_datadoc, m_datavalidade, false, "");
                }
            }
            finally { }
            // On failure the log turns red. DoEvents paints it before the thread sleeps for
            // m_tempoespera_msg_erro.
            if (iTipo == 0) {
                txtLog.BackColor = Color.Red;
                txtLog.ForeColor = Color.White;
                Application.DoEvents();
                System.Threading.Thread.Sleep(m_tempoespera_msg_erro);
            }
            m_retorno = iTipo;
            // DialogResult is OK even on failure, so callers must check Retorno instead.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            return iTipo;
        }
        /// <summary>
        /// Runs once the form is visible, so the log entries written during the request can be
        /// seen.
        /// </summary>
        private void cIFTP_References_Shown(object sender, EventArgs e) {
            Application.DoEvents();
            m_retorno = Create_MB_Reference();
        }
    }
}
