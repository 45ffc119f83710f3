/*
 * A modal form that asks a payment gateway to create an MB payment reference for one document and
 * shows progress in a log box. The caller first passes the document data through ShowReference,
 * then shows the form. Its Shown handler runs Create_MB_Reference. That method posts a checkout,
 * uses the returned transaction ID and signature in a second request that generates the reference,
 * and records the outcome through cEPagamentos. The form always closes itself with
 * DialogResult.OK, so the caller reads Retorno (1 success, 0 failure) and ReferenciaMB afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net;

namespace AndroidImportService
{
    public partial class cSIBSGateway_References : Form
    {
        /// <summary>
        /// Milliseconds the red error log stays visible before the form closes after a failure.
        /// </summary>
        private int m_tempoespera_msg_erro = 5000;
        /// <summary>
        /// Timestamp format with milliseconds. "K" appends the time-zone offset, "Z" for UTC
        /// values, or nothing for DateTime values of unspecified kind.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";
        private string sibs_transactionid = "";
        private string sibs_transaction_signature = "";
        private string sibs_referenceMB = "";

        //Variáveis privadas do formulario
        private bool m_iniciou_pagamento = false;
        /// <summary>
        /// Set only by the Cancel button. Create_MB_Reference checks it at several points during
        /// the exchange.
        /// </summary>
        private bool m_cancelou = false;
        /// <summary>
        /// Outcome of Create_MB_Reference, 1 or 0. It stays 0 until the method finishes.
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

        /// <summary>
        /// Read this after the dialog closes to learn the outcome. DialogResult is OK whether or
        /// not the reference was created.
        /// </summary>
        public int Retorno
        {
            get
            {
                return this.m_retorno;
            }
        }

        public string TransactionID
        {
            get
            {
                return this.sibs_transactionid;
            }
        }

        /// <summary>
        /// Holds "" until the second gateway call succeeds and its response is parsed.
        /// </summary>
        public string ReferenciaMB
        {
            get
            {
                return this.sibs_referenceMB;
            }
        }

        public cSIBSGateway_References()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before the form is shown, because the Shown handler uses these fields
        /// straight away. It stores the values and displays nothing.
        /// </summary>
        public void ShowReference(cEPagamentos epagamentos, string Tipo, string Numero, string DataDoc_AMD, double Valor, string DataValidade_AMD)
        {
            this.m_epagamentos = epagamentos;
            this.m_tipo = Tipo;
            this.m_numero = Numero;
            // The first four characters of DataDoc_AMD become the year. A string shorter than four
            // characters makes Substring throw here, before the form opens.
            this.m_ano = DataDoc_AMD.Substring(0, 4);
            this.m_valor = Valor;
            this.m_datadoc = DataDoc_AMD;
            this.m_datavalidade = DataValidade_AMD;
        }

        private void cSIBSGateway_References_Load(object sender, EventArgs e)
        {
            // Runs in Load, before Shown, so the amount is already on screen with two decimals
            // when the blocking gateway work starts.
            this.lblValor.Text = string.Format("Valor:  {0}", this.m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            Application.DoEvents();
        }

        /// <summary>
        /// Each entry starts with CRLF, so entries sit on separate lines and the first one leaves a
        /// blank line at the top. A positive wait sleeps the UI thread; for example, 500 keeps a
        /// message readable for half a second before work continues.
        /// </summary>
        private void UpdateLog(string text, int wait = 0)
        {
            this.txtLog.AppendText("\r\n");
            this.txtLog.AppendText(text);
            this.txtLog.ScrollToCaret();
            if (wait > 0)
            {
                Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// Returns the 32 hex digits of a new GUID with the hyphens removed.
        /// </summary>
        private string Shrink_Guid()
        {
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        /// <summary>
        /// The button starts disabled in the designer. When clicked, it sets the flag and closes
        /// the dialog with OK.
        /// </summary>
        private void butCancelar_Click(object sender, EventArgs e)
        {
            this.m_cancelou = true;
            Application.DoEvents();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Two-step exchange. It posts a checkout, then asks for a reference for the returned
        /// transaction. Every path writes a log record, either through cEPagamentos or the UI log,
        /// and the method ends by closing the form. It returns 1 only when both calls return 200
        /// and the reference is parsed.
        /// </summary>
        private int Create_MB_Reference()
        {
            int retorno = 0;
            // Merchant-side transaction ID: the document type followed directly by the year, then
            // a slash and the document number.
            string remoteXRef = string.Format("{0}{1}/{2}", this.m_tipo, this.m_ano, this.m_numero) ;
            string remoteRef = "";
            retorno = 0;
            // The start time comes from the server through cEPagamentos rather than the local
            // clock. The same value is reused as the request timestamp and as the record date.
            DateTime dt = this.m_epagamentos.GetSQLServerDatetimeWS();
            DateTime dtmax = default(DateTime);
            string paymentInitialDatetime = dt.ToString(this.m_dtformat);
            try
            {
                // A 10-character validity date is read as year at positions 0 to 3, month at 5 to
                // 6 and day at 8 to 9. Any other length gives a deadline of 24 hours after the
                // server time.
                if (this.m_datavalidade.Trim().Length != 10)
                {
                    //Validade é de 24horas
                    dtmax = dt.AddHours(24);
                }
                else
                {
                    //Maximo até ao fim desse dia
                    int ano = MainMod.drint(this.m_datavalidade.Substring(0, 4));
                    int mes = MainMod.drint(this.m_datavalidade.Substring(5, 2));
                    int dia = MainMod.drint(this.m_datavalidade.Substring(8, 2));
                    // The deadline is the last second of the validity day. An impossible month or
                    // day makes this constructor throw, and the outer catch handles it.
                    dtmax = new DateTime(ano, mes, dia, 23, 59, 59);
                }
                SIBSMerchant merchant = new SIBSMerchant()
                {
                    channel = "web",
                    terminalId = this.m_epagamentos.TerminalID_SIBS,
                    merchantTransactionId = remoteXRef
                };
                this.UpdateLog("Iniciando comunicação com SIBS..", 500);
                // minAmount and maxAmount both equal m_valor, so the reference accepts only the
                // exact document amount in EUR.
                SIBSTransaction_MBREF transaction = new SIBSTransaction_MBREF()
                {
                    transactionTimestamp = paymentInitialDatetime,
                    description = "Descricao do movimento",
                    moto = false,
                    paymentMethod = new List<string>() { "REFERENCE" },
                    paymentType = "PURS",
                    amount = new SIBSAmount()
                    {
                        currency = "EUR",
                        value = this.m_valor
                    },
                    paymentReference = new SIBSPaymentReference()
                    {
                        entity = this.m_epagamentos.PaymentEntity_SIBS,
                        minAmount = new SIBSMinAmount()
                        {
                            currency = "EUR",
                            value = this.m_valor
                        },
                        maxAmount = new SIBSMaxAmount()
                        {
                            currency = "EUR",
                            value = this.m_valor
                        },
                        initialDatetime = dt.ToString(this.m_dtformat),
                        finalDatetime = dtmax.ToString(this.m_dtformat)
                    }
                };
                SIBSCheckout_MBREF checkout = new SIBSCheckout_MBREF()
                {
                    merchant = merchant,
                    transaction = transaction
                };
                if (this.m_cancelou) this.DialogResult = DialogResult.Cancel;
                var serializer = new JavaScriptSerializer();
                string postdata = serializer.Serialize(checkout);
                // ServicePointManager settings are process-wide. TLS 1.2 is forced for every later
                // connection, and request bodies are sent without waiting for an HTTP 100 reply.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                try
                {
                    HttpClientHandler aHandler = new HttpClientHandler();
                    aHandler.UseCookies = false; //Para não guardar cookies
                    HttpClient client = new HttpClient(aHandler);
                    // First call: POST to {Endpoint}/api/v2/payments with the Bearer token and the
                    // serialized checkout as the JSON body. The client ID header is added on the
                    // next line.
                    HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}/api/v2/payments", this.m_epagamentos.Endpoint_SIBS))
                    {
                        Headers = {
                       { "Authorization", string.Format("Bearer {0}",this.m_epagamentos.Token_SIBS) }
                    },
                        Content = new StringContent(postdata)
                        {
                            Headers = {
                            ContentType = new MediaTypeHeaderValue("application/json")
                        }
                        }
                    };
                    req.Headers.Add("X-IBM-Client-Id", this.m_epagamentos.ClientID_SIBS);
                    // In debug mode, an amount of exactly 0.5 throws here to exercise the error
                    // path. The catch below then records the transaction with state "0".
                    if (cEPagamentos.TESTES_DEBUG)
                    {
                        if (this.m_valor == 0.5)
                        {
                            throw new Exception("TESTES DEBUG!!");
                        }
                    }

                    // Reading .Result blocks the UI thread until the reply arrives. Network
                    // failures surface as an AggregateException, which the surrounding catch
                    // handles.
                    var response = client.SendAsync(req);
                    try
                    {
                        if (this.m_cancelou) this.DialogResult = DialogResult.OK;
                        var responseText = response.Result.Content.ReadAsStringAsync();
                        if (this.m_cancelou) this.DialogResult = DialogResult.OK;
                        // Only 200 counts as success. Any other status, including other 2xx codes,
                        // takes the failure branch.
                        if (response.Result.StatusCode == HttpStatusCode.OK)
                        {
                            this.UpdateLog("Comunicação aceite!", 100);
                            this.UpdateLog("Início de transação..", 0);
                            DataContractJsonSerializer paymentSerializer = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            MemoryStream paymentStream = new MemoryStream(Encoding.UTF8.GetBytes(responseText.Result));
                            SIBSCheckout_payment_result paymentResult = (SIBSCheckout_payment_result)paymentSerializer.ReadObject(paymentStream);
                            // The transaction ID and signature returned by the first call are the
                            // only inputs the second call needs.
                            string sibs_TransID = paymentResult.transactionID;
                            string sibs_TransSign = paymentResult.transactionSignature;
                            // Second call: POST to
                            // /payments/{transactionID}/service-reference/generate with an empty
                            // JSON body. It authorizes with "Digest" plus the signature from the
                            // first reply instead of the Bearer token.
                            req = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}/api/v2/payments/{1}/service-reference/generate", this.m_epagamentos.Endpoint_SIBS, sibs_TransID))
                            {
                                Headers = {
                               { "Authorization", string.Format("Digest {0}",sibs_TransSign) }
                             },
                                Content = new StringContent("")
                                {
                                    Headers = {
                                       ContentType = new MediaTypeHeaderValue("application/json")
                                     }
                                }
                            };
                            req.Headers.Add("X-IBM-Client-Id", this.m_epagamentos.ClientID_SIBS);
                            var response_2 = client.SendAsync(req);
                            try
                            {
                                var responseText_2 = response_2.Result.Content.ReadAsStringAsync();
                                if (response_2.Result.StatusCode == HttpStatusCode.OK)
                                {
                                    if (this.m_cancelou) this.DialogResult = DialogResult.OK;
                                    DataContractJsonSerializer referenceSerializer = new DataContractJsonSerializer(typeof(SIBSCheckout_MBREF_Result));
                                    MemoryStream referenceStream = new MemoryStream(Encoding.UTF8.GetBytes(responseText_2.Result));
                                    SIBSCheckout_MBREF_Result referenceResult = (SIBSCheckout_MBREF_Result)referenceSerializer.ReadObject(referenceStream);
                                    // This assignment is the only place ReferenciaMB gets a value.
                                    this.sibs_referenceMB = referenceResult.paymentReference.reference;
                                    this.UpdateLog(string.Format("Referência gerada ({0})", this.sibs_referenceMB), 500);
                                    // Records state "0" with entity, reference, status and
                                    // deadline taken from the gateway reply. The debug log then
                                    // stores the request body that was sent.
                                    this.m_epagamentos.SaveLog_Transactions("0", "MBREF", dt, sibs_TransID, this.m_tipo, this.m_numero, m_ano, this.m_valor, referenceResult.paymentReference.entity, referenceResult.paymentReference.reference, referenceResult.paymentReference.status, dtmax.ToString(this.m_dtformat), paymentInitialDatetime, 0, "", remoteXRef, this.m_datadoc, this.m_datavalidade, false, "");
                                    this.m_epagamentos.SaveLog_Transactions_Debug(sibs_TransID, "R", postdata);
                                    retorno = 1;
                                }
                                else
                                {
                                    // On failure of the second call, the same record is written
                                    // with empty entity, reference, status and deadline. The debug
                                    // log stores the gateway's reply text instead of the request.
                                    this.UpdateLog(string.Format("Ocorreu uma anómalia ao gerar a referência \r\n{0}", response_2.Result.ReasonPhrase), 2000);
                                    this.m_epagamentos.SaveLog_Transactions("0", "MBREF", dt, sibs_TransID, this.m_tipo, this.m_numero, m_ano, this.m_valor, "", "", "", "", paymentInitialDatetime, 0, "", remoteXRef, this.m_datadoc, this.m_datavalidade, false, "");
                                    this.m_epagamentos.SaveLog_Transactions_Debug(sibs_TransID, "R", responseText_2.Result);
                                    retorno = 0;
                                }
                            }
                            finally
                            {
                                if (response_2 != null) { response_2.Dispose(); }
                            }
                        }
                        else
                        {
                            //Ocorreu uma excepção no SIBS
                            //Caso ainda não exista a transação no Gateway colocar logo no estado 0
                            if (this.m_epagamentos.CheckTipoNumeroAno_Transaction(this.m_tipo, this.m_numero, this.m_ano) == false)
                            {
                                // A record is written only when none exists yet for this type,
                                // number and year, and the transaction ID is empty because the
                                // first call produced none.
                                this.m_epagamentos.SaveLog_Transactions("0", "MBREF", dt, "", this.m_tipo, this.m_numero, m_ano, this.m_valor, "", "", "", "", paymentInitialDatetime, 0, "", remoteXRef, this.m_datadoc, this.m_datavalidade, false, "");
                            }
                            MainMod.WriteEventLog(new System.Exception(response.Result.ReasonPhrase), "CSIBSGateway_References", "Create_MB_Reference");
                            this.UpdateLog(response.Result.ReasonPhrase, 1500);
                            retorno = 0;
                        }
                    }
                    finally
                    {
                        if (response != null) { response.Dispose(); }
                    }
                }
                catch (Exception ex)
                {
                    // Catches errors while building or sending the requests, reading the replies
                    // or deserializing JSON. It logs to the event log and the UI, then records
                    // state "0" only if no record exists yet.
                    MainMod.WriteEventLog(ex, "CSIBSGateway_References", "Create_MB_Reference");
                    this.UpdateLog(ex.Message, 2000);
                    retorno = 0;
                    //Caso ainda não exista a transação no Gateway colocar logo no estado 0
                    if (this.m_epagamentos.CheckTipoNumeroAno_Transaction(this.m_tipo, this.m_numero, this.m_ano) == false)
                    {
                        this.m_epagamentos.SaveLog_Transactions("0", "MBREF", dt, "", this.m_tipo, this.m_numero, m_ano, this.m_valor, "", "", "", "", paymentInitialDatetime, 0, "", remoteXRef, this.m_datadoc, this.m_datavalidade, false, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for errors outside the request block, such as an invalid validity date.
                // Unlike the inner catch, it writes only to the UI log, not the event log.
                this.UpdateLog(ex.Message, 2000);
                retorno = 0;
                //Caso ainda não exista a transação no Gateway colocar logo no estado 0
                if (this.m_epagamentos.CheckTipoNumeroAno_Transaction(this.m_tipo, this.m_numero, this.m_ano) == false)
                {
                    this.m_epagamentos.SaveLog_Transactions("0", "MBREF", dt, "", this.m_tipo, this.m_numero, m_ano, this.m_valor, "", "", "", "", paymentInitialDatetime, 0, "", remoteXRef, this.m_datadoc, this.m_datavalidade, false, "");
                }
            }
            finally
            {
            }
            // On failure the log turns red and the UI thread pauses for m_tempoespera_msg_erro
            // (5000 ms) before the form closes.
            if (retorno == 0)
            {
                this.txtLog.BackColor = Color.Red;
                this.txtLog.ForeColor = Color.White;
                Application.DoEvents();
                Thread.Sleep(this.m_tempoespera_msg_erro);
            }
            this.m_retorno = retorno;
            // The form closes with OK on both outcomes, so success is known only through Retorno.
            this.DialogResult = DialogResult.OK;
            return retorno;
        }

        /// <summary>
        /// Shown fires once the form is visible. DoEvents lets the controls paint before the
        /// blocking exchange starts.
        /// </summary>
        private void cSIBSGateway_References_Shown(object sender, EventArgs e)
        {
            Application.DoEvents();
            this.m_retorno = this.Create_MB_Reference();
        }
    }
}
