/*
 * Runs one MB WAY payment or one refund against the SIBS gateway from a modal WinForms dialog, and
 * reports the outcome through Retorno (1 marks a completed payment or refund) and TransactionID.
 * The caller hands over the payment settings object, the amount and the mode through ShowPagamento
 * before showing the form. In payment mode the operator types a phone number and presses
 * Continuar; in refund mode the Shown handler starts the refund by itself. Pagamento creates a
 * checkout, sends the MB WAY purchase and then polls for the final status. Devolucao finds the
 * original transaction, may try Cancel_Payment first, and then posts a refund. Each HTTP call
 * blocks the UI thread on Task.Result, and Application.DoEvents lets a Cancelar click set the
 * shared m_cancelou flag.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

namespace AndroidImportService
{
    /// <summary>
    /// Modal dialog holding one gateway operation at a time. All state lives in the m_ fields,
    /// which ShowPagamento fills and the button handlers read.
    /// </summary>
    public class cSIBSGateway_Payment : Form
    {
        // Componentes
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Sets m_cancelou; it closes the dialog at once only while no payment is running.
        /// </summary>
        private System.Windows.Forms.Button butCancelar;
        /// <summary>
        /// Panel with the phone input and both action buttons; refund mode hides it and lets txtLog
        /// take its space.
        /// </summary>
        private System.Windows.Forms.Panel panMBWAY;
        private System.Windows.Forms.Panel panCCredito;
        /// <summary>
        /// Progress log; it turns red with white text when an operation ends without success.
        /// </summary>
        private System.Windows.Forms.TextBox txtLog;
        /// <summary>
        /// Nine-digit mask, which matches the length check in Pagamento.
        /// </summary>
        private System.Windows.Forms.MaskedTextBox txtTelemovel;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.Button butContinuar_MBWAY;
        private System.Windows.Forms.Label lblValor;
        private System.Windows.Forms.Button butFechar;

        // Tag - Devolução
        
        private string m_devol_hist_transid = "";
        /// <summary>
        /// Together with m_devol_hist_transid, this lets a refund name the original transaction
        /// directly; when the id is blank, Devolucao reads both values from the transactions table
        /// instead.
        /// </summary>
        private string m_devol_hist_trans_timestamp = "";

        // Parametros
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";

        // Task
        private string sibs_transactionid = "";
        /// <summary>
        /// Pagamento uses the transactionID and transactionSignature from the checkout reply in the
        /// next step: the id is part of the purchase URL, and the signature is sent as the Digest
        /// authorization of the purchase request.
        /// </summary>
        private string sibs_transaction_signature = "";
        /// <summary>
        /// True while Pagamento is running, so butCancelar_Click only raises m_cancelou and doesn't
        /// close the form in the middle of a payment.
        /// </summary>
        private bool m_iniciou_pagamento = false;
        /// <summary>
        /// Cancellation flag, checked after each gateway reply and on every pass of the polling
        /// loop; nothing in this class resets it to false.
        /// </summary>
        private bool m_cancelou = false;
        /// <summary>
        /// Outcome read by the caller through Retorno: 1 means success and 0 means failure or
        /// cancellation. Devolucao also stores Cancel_Payment's -1 here for a moment before the
        /// refund overwrites it.
        /// </summary>
        private int m_retorno = 0;
        private cEPagamentos m_epagamentos = null;
        private string m_tipo = "";
        private string m_numero = "";
        private string m_ano = "";

        /// <summary>
        /// Tipo, number and year of the original document, which Devolucao and Cancel_Payment use
        /// to find the transaction and to log it.
        /// </summary>
        private string m_tipo_ori = "";
        private string m_numero_ori = "";
        private string m_ano_ori = "";
        private double m_valor = 0;

        private int m_payment_expiry_min = 0;
        /// <summary>
        /// Seconds Pagamento waits for a webhook status before it asks the gateway directly; it
        /// comes from PaymentTimeoutSecs_SIBS.
        /// </summary>
        private int m_payment_timeout_sec = 0;
        /// <summary>
        /// Selects Devolucao over Pagamento in the Continuar handler and makes the Shown handler
        /// start the operation without user input.
        /// </summary>
        private bool m_devolucao = false;

        public cSIBSGateway_Payment()
        {
            InitializeComponent();

            
        }

        /// <summary>
        /// 1 after a confirmed payment or refund, otherwise 0; the dialog result itself is OK on
        /// both success and failure, so callers must read this value.
        /// </summary>
        public int Retorno
        {
            get { return m_retorno; }
        }

        /// <summary>
        /// Gateway transaction id of the last checkout or refund; it stays empty if the first
        /// request failed.
        /// </summary>
        public string TransactionID
        {
            get { return sibs_transactionid; }
        }

        /// <summary>
        /// Only stores parameters and adjusts the layout; it doesn't display the form. Call it
        /// before ShowDialog, because Load reads m_valor and Shown reads m_devolucao.
        /// </summary>
        public void ShowPagamento(cEPagamentos epagamentos, double valor,string tipo_ori="",string numero_ori="",string ano_ori="",bool devolucao=false, string hist_dev_id = "", string hist_dev_trans_timestamp = "")
        {
            m_devol_hist_trans_timestamp = hist_dev_trans_timestamp;
            m_devol_hist_transid = hist_dev_id;

            m_epagamentos = epagamentos;
            m_tipo_ori = tipo_ori;
            m_numero_ori = numero_ori;
            m_ano_ori = ano_ori;
            m_valor = valor;
            // The polling timeout comes from the settings object on every call, so each dialog
            // instance uses the value current at that moment.
            m_payment_timeout_sec = epagamentos.PaymentTimeoutSecs_SIBS;
            m_devolucao = devolucao;
            // In refund mode both buttons are disabled and the phone panel is hidden. The log box
            // moves up to (6,40) and grows to 192 pixels to fill the freed area.
            if (devolucao)
            {
                this.Text = "SIBS Gateway Devoluções";
                butContinuar_MBWAY.Enabled = false;
                butCancelar.Enabled = false;
                panMBWAY.Visible = false;
                txtLog.Location = new Point(6, 40);
                txtLog.Size = new Size(txtLog.Width, 192);
            }
            else
            {
                this.Text = "SIBS Gateway Pagamentos MBWAY";
            }
        }
        private void cSIBSGateway_Payment_Load(object sender, EventArgs e)
        {
            // Shows the amount with two decimals, using the format string MainMod supplies.
            lblValor.Text = string.Format("Valor:  {0}", m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            Application.DoEvents();
        }

        /// <summary>
        /// Appends text on a new line and scrolls to it. A positive wait sleeps on the UI thread
        /// for that many milliseconds so the operator can read the message, and the form doesn't
        /// respond during that pause.
        /// </summary>
        private void UpdateLog(string text, int wait = 0)
        {
            txtLog.AppendText("\r\n");
            txtLog.AppendText(text);
            txtLog.ScrollToCaret();
            if (wait > 0)
            {
                Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// A new GUID with its hyphens removed, giving 32 hex characters that serve as a
        /// per-request merchant transaction id.
        /// </summary>
        private string Shrink_Guid()
        {
            return System.Guid.NewGuid().ToString().Replace("-", "");
        }
        /// <summary>
        /// Payment flow. It validates the phone, POSTs a checkout to /api/v2/payments, and on 200
        /// POSTs the MB WAY purchase to /api/v2/payments/{id}/mbway-id/purchase. After that it
        /// polls until Success, Declined, cancellation or timeout. m_retorno becomes 1 only when a
        /// status check returns "Success". At the end DialogResult is set to OK, which closes the
        /// modal dialog.
        /// </summary>
        private void Pagamento()
        {
            bool erro = false;
            bool cancelado = false;
            m_iniciou_pagamento = true;
            string merchanttransact = Shrink_Guid();
            string der = "";

            // A wrong length shows a warning and returns before any request is sent, with
            // m_iniciou_pagamento reset so Cancelar can close the form again.
            if (txtTelemovel.Text.Trim().Length != 9)
            {
                MessageBox.Show("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtTelemovel.Focus();
                m_iniciou_pagamento = false;
                return;
            }

            // Timestamps come from the SQL Server clock through the settings object rather than
            // from the local PC, and the same value is used in the checkout body and the
            // transaction log.
            DateTime DataSQLServer = m_epagamentos.GetSQLServerDatetimeWS();
            // For example, typing 912345678 gives the customer phone "351#912345678", which is
            // sent in the purchase step.
            string customerphone = string.Format("351#{0}", txtTelemovel.Text);
            string transport_time=DataSQLServer.ToString(m_dtformat);

            UpdateLog("Iniciando comunicação com SIBS..", 500);

            // Disabling Continuar before the blocking calls stops a second click from starting a
            // second payment. DoEvents repaints the form and processes clicks already queued,
            // which may include Cancelar.
            butContinuar_MBWAY.Enabled = false;
            Application.DoEvents();

            try
            {
                // Reset so an earlier run on the same instance can't leave a success value behind.
                m_retorno = 0;
                SIBSMerchant merchant = new SIBSMerchant
                {
                    channel = "web",
                    terminalId = m_epagamentos.TerminalID_SIBS,
                    merchantTransactionId = merchanttransact
                };

                SIBSTransaction_MBWAY tran = new SIBSTransaction_MBWAY
                {
                    transactionTimestamp = transport_time,
                    description = "Descricao do movimento",
                    moto = false,
                    paymentMethod = new System.Collections.Generic.List<string> { "MBWAY"},
                    paymentType = "PURS",
                    amount = new SIBSAmount
                    {
                        currency = "EUR",
                        value = m_valor
                    }                    
                };

                SIBSCheckout_MBWAY sibspayment = new SIBSCheckout_MBWAY
                {
                    merchant = merchant,
                    transaction = tran
                };

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string objectstr = serializer.Serialize(sibspayment);

                // Sets process-wide ServicePointManager settings: TLS 1.2 for the connection and
                // no Expect: 100-continue handshake before the POST body.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = false;

                try
                {
                    // Cookies are turned off; authentication goes only through the Bearer or
                    // Digest Authorization header and the X-IBM-Client-Id header on each request.
                    var handler = new HttpClientHandler() { UseCookies = false };
                    var client = new HttpClient(handler);
                    var request = new HttpRequestMessage()
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(string.Format("{0}/api/v2/payments", m_epagamentos.Endpoint_SIBS)),
                        Headers = {
                        { "Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS) }
                        },
                        Content = new StringContent(objectstr)
                        {
                            Headers =
                                {
                                    ContentType = new MediaTypeHeaderValue("application/json")
                                }
                        }
                    };
                    request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);
                    var task = client.SendAsync(request);
                    try
                    {
                        // task.Result blocks until the response headers arrive; the body is read
                        // later through response.Result.
                        var response = task.Result.Content.ReadAsStringAsync();

                        // A cancellation seen after the checkout reply skips the purchase step.
                        // Cancelado then stops the red failure display at the end of the method.
                        if (m_cancelou)
                        {
                            m_retorno = 0;
                            cancelado = true;
                        }
                        else if (task.Result.StatusCode == HttpStatusCode.OK)
                        {
                            UpdateLog("Comunicação aceite!", 500);

                            DataContractJsonSerializer jsonserializer = new DataContractJsonSerializer(typeof(SIBSCheckout_payment_result));
                            var ms = new MemoryStream(Encoding.UTF8.GetBytes(response.Result));
                            SIBSCheckout_payment_result sibscheckoutpaymentresult = (SIBSCheckout_payment_result)jsonserializer.ReadObject(ms);
                            sibs_transactionid = sibscheckoutpaymentresult.transactionID;
                            sibs_transaction_signature = sibscheckoutpaymentresult.transactionSignature;

                            SIBSCheckout_payment_mbway sibspaymentdetails = new SIBSCheckout_payment_mbway { customerPhone = customerphone };
                            serializer = new JavaScriptSerializer();
                            objectstr = serializer.Serialize(sibspaymentdetails);

                            request = new HttpRequestMessage()
                            {
                                Method = HttpMethod.Post,
                                RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/mbway-id/purchase", m_epagamentos.Endpoint_SIBS, sibs_transactionid)),
                                Headers = {
                            { "Authorization", string.Format("Digest {0}", sibs_transaction_signature) }
                            },
                                Content = new StringContent(objectstr)
                                {
                                    Headers = {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                                }
                            };
                            request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                            // The transaction row is written with status "0" before the purchase
                            // request is sent, followed by a debug entry of the request body
                            // ("E"). The reply is logged under "R" once it arrives.
                            m_epagamentos.SaveLog_Transactions("0", "MBWAY", DataSQLServer, sibs_transactionid, m_tipo, m_numero, m_ano, m_valor, "", "", "", "", transport_time, 0, "",
                                merchanttransact, "", "");
                            m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "E", objectstr);

                            var task2 = client.SendAsync(request);
                            try
                            {
                                var response2 = task2.Result.Content.ReadAsStringAsync();

                                m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", response2.Result);

                                if (task2.Result.StatusCode == HttpStatusCode.OK)
                                {
                                    // The purchase has already been sent at this point, so
                                    // cancelling only stops this dialog from waiting; it doesn't
                                    // withdraw the request at the gateway.
                                    if (m_cancelou)
                                    {
                                        m_retorno = 0;
                                        cancelado = true;
                                    }
                                    else
                                    {
                                        UpdateLog("Pedido de pagamento efetuado com sucessso..", 500);

                                        // The purchase reply is deserialized but none of its
                                        // values are read below; the final status comes from
                                        // polling.
                                        DataContractJsonSerializer jsonserializer2 = new DataContractJsonSerializer(typeof(SIBSCheckout_purchase_result));
                                        var ms2 = new MemoryStream(Encoding.UTF8.GetBytes(response2.Result));
                                        SIBSCheckout_purchase_result sibscheckoutpurchaseresult = (SIBSCheckout_purchase_result)jsonserializer2.ReadObject(ms2);

                                        string ret = "";
                                        DateTime dt2 = System.DateTime.Now;
                                        UpdateLog("Aguardando pagamento..", 0);
                                        // Each pass handles pending UI messages, checks
                                        // m_cancelou, and asks the local webhook store for the
                                        // status. "Success" or "Declined" ends the loop, and any
                                        // other value sleeps about 2 seconds and checks again. For
                                        // example, with a 60 second timeout the loop makes about
                                        // 30 webhook checks before the direct check.
                                        while (true)
                                        {
                                            Application.DoEvents();

                                            if (m_cancelou)
                                            {
                                                m_retorno = 0;
                                                break;
                                            }

                                            ret = m_epagamentos.Get_Payment_Status_LocalWebHook_TID_SIBS(sibs_transactionid);

                                            if (ret.Equals("Success"))
                                            {
                                                UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                                m_retorno = 1;
                                                break;
                                            }
                                            else
                                            {
                                                if (ret.Equals("Declined"))
                                                {
                                                    UpdateLog("Pagamento recusado pelo cliente !", 2000);
                                                    m_retorno = 0;
                                                    break;
                                                }
                                            }

                                            // Elapsed time is measured from the first status check
                                            // and shown rounded to whole seconds.
                                            TimeSpan ts1 = System.DateTime.Now - dt2;
                                            UpdateLog(string.Format("Aguardando pagamento..({0:n0}) !", ts1.TotalSeconds), 0);
                                            Thread.Sleep(2000);

                                            TimeSpan ts2 = System.DateTime.Now - dt2;
                                            // After the timeout, one direct status request by
                                            // transaction id is made. If that doesn't give Success
                                            // or Declined either, the wait ends with m_retorno
                                            // left at 0.
                                            if (ts2.TotalSeconds > m_payment_timeout_sec)
                                            {
                                                ret = m_epagamentos.Get_Payment_Status_TID(sibs_transactionid);

                                                if (ret.Equals("Success"))
                                                {
                                                    UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                                    m_retorno = 1;
                                                    break;
                                                }
                                                else
                                                {
                                                    if (ret.Equals("Declined"))
                                                    {
                                                        UpdateLog("Pagamento recusado pelo cliente !", 2000);
                                                        m_retorno = 0;
                                                        break;
                                                    }
                                                }

                                                UpdateLog("O tempo de espera pelo pagamento acabou!", 2000);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    UpdateLog(string.Format("Ocorreu uma anómalia no pedido de pagamento\r\n{0}", task2.Result.ReasonPhrase), 1500);
                                    m_retorno = 0;
                                }
                            }
                            finally
                            {
                                // Disposing the task only after the finally has run keeps
                                // task2.Result usable in the branches above.
                                if (task2 != null) task2.Dispose();
                            }
                        }
                        else
                        {                        
                            // A non-200 checkout reply is written to the Windows event log with
                            // its reason phrase and shown in the dialog log.
                            MainMod.WriteEventLog(new Exception(task.Result.ReasonPhrase), "CSIBSGateway_Payment", "Pagamento", "", EventLogEntryType.Error);
                            UpdateLog(string.Format("Ocorreu uma anómalia no pedido de comunicação para pagamento\r\n({0})", task.Result.ReasonPhrase), 1500);
                            m_retorno = 0;
                        }
                    }
                    finally
                    {
                        if (task != null) task.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    erro = true;

                    MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", EventLogEntryType.Error);

                    UpdateLog(ex.Message, 2000);
                    m_iniciou_pagamento = false;
                    m_retorno = 0;
                }
            }
            catch (Exception ex)
            {
                erro = true;

                UpdateLog(ex.Message, 2000);
                m_retorno = 0;
            }
            finally
            {

            }

            // Without cancellation, any result of 0 turns the log red for m_tempo_msg_vermelha
            // milliseconds, whether it came from an exception or from a decline or timeout.
            if (!cancelado)
            {
                if ((m_retorno == 0) && (erro == true))
                {
                    txtLog.BackColor = Color.Red;
                    txtLog.ForeColor = Color.White;
                    Application.DoEvents();
                    Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                }
                else
                {
                    if (m_retorno == 0)
                    {
                        txtLog.BackColor = Color.Red;
                        txtLog.ForeColor = Color.White;
                        Application.DoEvents();
                        Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                    }
                }
            }

            DialogResult = System.Windows.Forms.DialogResult.OK;
            m_iniciou_pagamento = false;
        }

        /// <summary>
        /// Refund flow. It opens its own SQL connection to find the original transaction unless
        /// ShowPagamento already supplied it. For an MBREF transaction whose state isn't "1" it
        /// first tries Cancel_Payment, then POSTs to /api/v2/payments/{id}/refund. Each path ends
        /// by setting DialogResult to OK, which closes the dialog. Retorno tells the caller the
        /// outcome.
        /// </summary>
        private void Devolucao()
        {
            bool erro = false;
            string hist_trans_timestamp = "";

            // The connection string is built from the settings object's server, database, login
            // and password; the finally block below closes and disposes it.
            SqlConnection SQLConn = new SqlConnection();
            SQLConn.ConnectionString = MainMod.ConnStrManual(m_epagamentos.SQLServer, m_epagamentos.SQLDatabase, m_epagamentos.SQLLogin, m_epagamentos.SQLPassword);

            try
            {
                string transaction_id = "";
                string tipo_tran = "MBWAY";
                string estado = "";

                SQLConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQLConn;

                // A non-blank history id skips the database lookup, and the type is then always
                // treated as MBWAY, so the cancellation branch below is never taken.
                if (m_devol_hist_transid.Trim().Length>0)
                {
                    transaction_id = m_devol_hist_transid;
                    hist_trans_timestamp = m_devol_hist_trans_timestamp;
                    tipo_tran = "MBWAY";
                }
                else
                {
                    // Reads by document key; only the first matching row is used. EstadoJalridor
                    // and TransactionTipo decide whether a cancellation is tried before the
                    // refund.
                    cmd.CommandText = "SELECT EstadoJalridor, TransactionID, TransactionTipo, STransactionTimeStamp from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                    cmd.Parameters.Add("@tipo", System.Data.SqlDbType.VarChar, 3).Value = m_tipo_ori;
                    cmd.Parameters.Add("@numero", System.Data.SqlDbType.VarChar, 8).Value = m_numero_ori;
                    cmd.Parameters.Add("@ano", System.Data.SqlDbType.VarChar, 4).Value = m_ano_ori;
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        tipo_tran = reader["TransactionTipo"].ToString();
                        transaction_id = reader["TransactionID"].ToString();
                        estado = reader["EstadoJalridor"].ToString();
                        hist_trans_timestamp = reader["STransactionTimeStamp"].ToString();
                    }
                    else
                    {
                        // No row leaves transaction_id empty, so after this message the "Documento
                        // sem Transação" branch below closes the dialog.
                        MessageBox.Show(string.Format("Documento Inexistente ({0}{1}/{2})", m_tipo_ori, m_ano_ori, m_numero_ori)
                            , "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    reader.Close();
                    reader.Dispose();
                }

                if (transaction_id.Trim().Length > 0)
                {
                    // A fresh merchant id is generated for the refund itself; it also appears in
                    // the description, for example "Devolução " followed by the 32 hex characters.
                    string merchanttransactionid = Shrink_Guid();

                    DateTime DTSS = m_epagamentos.GetSQLServerDatetimeWS();

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.Expect100Continue = false;

                    try
                    {
                        var handler = new HttpClientHandler() { UseCookies = false };
                        var client = new HttpClient(handler);

                        SIBSCancelPayment sibspayment = new SIBSCancelPayment
                        {
                            merchant = new SIBSMerchant
                            {
                                channel = "web",
                                merchantTransactionId = merchanttransactionid,
                                terminalId = m_epagamentos.TerminalID_SIBS
                            },
                            transaction = new SIBSTransaction_Cancel
                            {
                                amount = new SIBSAmount
                                {
                                    currency = "EUR",
                                    value = m_valor
                                },
                                description = string.Format("Devolução {0}", merchanttransactionid),
                                originalTransaction = new SIBSOriginalTransaction
                                {
                                    id = transaction_id,
                                    datetime = hist_trans_timestamp
                                },
                                transactionTimestamp = DTSS.ToString(m_dtformat),
                            }
                        };

                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        string objectstr = serializer.Serialize(sibspayment);

                        var request = new HttpRequestMessage()
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/refund", m_epagamentos.Endpoint_SIBS, transaction_id)),
                            Headers = {
                        { "Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS) }
                        },
                            Content = new StringContent(objectstr)
                            {
                                Headers = {
                                ContentType = new MediaTypeHeaderValue("application/json")
                            }
                            }
                        };
                        request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                        UpdateLog("Iniciando comunicação com SIBS..", 500);

                        // Cancel_Payment returns 0 for failure, which closes with a red log, or 1
                        // for success, which closes at once. With -1 no branch matches, so the
                        // refund request below is sent instead.
                        if ((estado != "1") && (tipo_tran.Equals("MBREF")))
                        {
                            {
                                int tent_cancel = Cancel_Payment(transaction_id, hist_trans_timestamp, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor);

                                m_retorno=tent_cancel;
                                if (tent_cancel == 0)
                                {
                                    txtLog.BackColor = Color.Red;
                                    txtLog.ForeColor = Color.White;
                                    Application.DoEvents();
                                    Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                                    DialogResult = System.Windows.Forms.DialogResult.OK;
                                    return;
                                    
                                }
                                else
                                {
                                    if (tent_cancel == 1)
                                    { 
                                        m_retorno = 1;
                                        DialogResult = System.Windows.Forms.DialogResult.OK;
                                        return;
                                    }
                                }
                            }
                        }

                        // The reply is deserialized before the status code is checked, so a
                        // non-200 reply whose body isn't valid JSON throws and ends in the catch
                        // below with m_retorno 0.
                        var task = client.SendAsync(request);
                        try
                        {
                            var response = task.Result.Content.ReadAsStringAsync();

                            DataContractJsonSerializer jsonserializer = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                            var ms = new MemoryStream(Encoding.UTF8.GetBytes(response.Result));
                            SIBSPaymentStatus sibspaymentstatus = (SIBSPaymentStatus)jsonserializer.ReadObject(ms);

                            if (task.Result.StatusCode == HttpStatusCode.OK)
                            {
                                UpdateLog("Comunicação aceite!", 500);
                                // On success TransactionID now returns the refund's transaction
                                // id, and the log row is written with status "1", linked to the
                                // original id.
                                sibs_transactionid = sibspaymentstatus.transactionID;

                                m_epagamentos.SaveLog_Transactions("1", tipo_tran, DTSS, sibs_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor, "", "", "", "",
                                    hist_trans_timestamp, 1, transaction_id, merchanttransactionid, "", "");

                                m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "E", objectstr);
                                m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", response.Result);

                                // Only a paymentStatus of "Success" counts as a completed refund;
                                // any other status is logged and leaves m_retorno 0.
                                if (sibspaymentstatus.paymentStatus.Equals("Success"))
                                {
                                    UpdateLog("Devolução efectuada com sucesso..", 2000);
                                    m_retorno = 1;
                                }
                                else
                                {
                                    UpdateLog("Não foi possível efectuar a devolução.", 2000);
                                    m_retorno = 0;
                                }
                            }
                            else
                            {
                                MainMod.WriteEventLog(new Exception(task.Result.ReasonPhrase), "CSIBSGateway_Payment", "Devolução", "", EventLogEntryType.Error);
                                UpdateLog("Não foi possível efectuar a devolução..", 2000);

                                // sibs_transactionid isn't set from this reply, so this branch
                                // runs only if the field already held an id; otherwise the raw
                                // reply or a placeholder is logged under the original transaction
                                // id.
                                if (sibs_transactionid.Trim().Length > 0)
                                {
                                    m_epagamentos.SaveLog_Transactions("1", tipo_tran, DTSS, sibs_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor, "", "", "", "",
                                        hist_trans_timestamp, 1, transaction_id, merchanttransactionid, "", "");

                                    m_epagamentos.SaveLog_Transactions_Debug(sibs_transactionid, "R", response.Result);
                                }
                                else
                                {
                                    if (response.Result != null)
                                    {
                                        m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", response.Result);
                                    }
                                    else
                                    {
                                        m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                                    }
                                    UpdateLog("Não foi possível devolver!", 1500);
                                }

                                m_retorno = 0;
                            }
                        }
                        finally
                        {
                            if (task != null) task.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        erro = true;

                        MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", EventLogEntryType.Error);

                        UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!", 0);
                        m_retorno = 0;
                    }
                }
                else
                {
                    UpdateLog("Documento sem Transação!", 0);
                    UpdateLog("Não é possível efetuar a devolução!", 0);
                    txtLog.BackColor = Color.Red;
                    txtLog.ForeColor = Color.White;
                    Application.DoEvents();
                    Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                    m_retorno = 0;
                    DialogResult = System.Windows.Forms.DialogResult.OK;

                    return;
                }
            }
            catch (Exception ex)
            {
                erro = true;

                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Pagamento", "", EventLogEntryType.Error);

                UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!", 0);
            }
            finally
            {
                // The connection is switched to the master database through MainMod.UseMaster
                // before it is closed, and it is disposed whether or not it was ever opened.
                if (SQLConn.State == System.Data.ConnectionState.Open)
                {
                    MainMod.UseMaster(SQLConn);
                    SQLConn.Close();
                }
                SQLConn.Dispose();
            }

            // An exception with no success turns the log red. Every other outcome, including a
            // refund that was refused, waits one second, so the red display here depends on erro
            // being set.
            if ((m_retorno == 0) && (erro == true))
            {
                txtLog.BackColor = Color.Red;
                txtLog.ForeColor = Color.White;
                Application.DoEvents();
                Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            else
            {
                Thread.Sleep(1000);
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
        }

        /// <summary>
        /// Continuar runs the refund or the payment depending on m_devolucao. In refund mode the
        /// Shown handler calls it with null arguments, which neither method reads.
        /// </summary>
        private void butContinuar_MBWAY_Click(object sender, EventArgs e)
        {
            if (!m_devolucao)
            {
                Pagamento();
            }
            else
            {
                Devolucao();
            }
        }

        /// <summary>
        /// DoEvents lets the flag take effect in any loop that is already running. While no payment
        /// is running the dialog closes at once with DialogResult.Cancel, and Retorno stays at its
        /// last value.
        /// </summary>
        private void butCancelar_Click(object sender, EventArgs e)
        {
            m_cancelou = true;
            Application.DoEvents();

            if (!m_iniciou_pagamento)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
        }
        /// <summary>
        /// KeyPreview is on, so the form sees keys first. Enter (13) moves focus to the next
        /// control and Escape (27) to the previous one, and both keys are marked handled so
        /// controls don't act on them too.
        /// </summary>
        private void cSIBSGateway_Payment_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                SelectNextControl(this.ActiveControl, true, true, true, true);
                e.Handled = true;
            }
            else
            {
                if (e.KeyChar == 27)
                {
                    SelectNextControl(this.ActiveControl, false, true, true, true);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// DoEvents paints the form before the refund starts. In refund mode the refund then runs
        /// at once through the Continuar handler, with both buttons disabled so it can't be started
        /// twice.
        /// </summary>
        private void cSIBSGateway_Payment_Shown(object sender, EventArgs e)
        {
            Application.DoEvents();

            if (m_devolucao)
            {
                butCancelar.Enabled = false;
                butContinuar_MBWAY.Enabled = false;
                butContinuar_MBWAY_Click(null, null);
            }
        }

        /// <summary>
        /// Tries to cancel an operation instead of refunding it. It returns 1 if the cancellation
        /// was already recorded or the gateway reports Success, 0 if the reply carries no
        /// transaction id or an exception occurs, and -1 if the gateway returned a transaction id
        /// without a successful 200 reply. Devolucao then falls through to the refund.
        /// </summary>
        private int Cancel_Payment(string transaction_id, string transactiontimestamp, string tipo, string numero, string ano, double valor)
        {
            int ret = 0;

            // The check for an earlier cancellation runs before any network call, so a repeat
            // request returns success without contacting the gateway.
            if (m_epagamentos.VerificaCancelamentoJaEfetuado(transaction_id))
            {
                UpdateLog("Este cancelamento já foi efetuado!", 2000);
                return 1;
            }


            // Unlike the GUID ids elsewhere, the merchant id is built from the document key; for
            // example tipo "AB", ano "0001" and numero "15" give "AB0001/15".
            string merchanttransactionid = string.Format("{0}{1}/{2}", tipo, ano, numero);

            DateTime DTSS = m_epagamentos.GetSQLServerDatetimeWS();

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;

            try
            {
                var handler = new HttpClientHandler() { UseCookies = false };
                var client = new HttpClient(handler);

                SIBSCancelPayment sibspayment = new SIBSCancelPayment
                {
                    merchant = new SIBSMerchant
                    {
                        channel = "web",
                        merchantTransactionId = merchanttransactionid,
                        terminalId = m_epagamentos.TerminalID_SIBS
                    },
                    transaction = new SIBSTransaction_Cancel
                    {
                        amount = new SIBSAmount
                        {
                            currency = "EUR",
                            value = valor
                        },
                        description = "Cancelamento",
                        originalTransaction = new SIBSOriginalTransaction
                        {
                            id = transaction_id,
                            datetime = transactiontimestamp
                        },
                        transactionTimestamp = DTSS.ToString(m_dtformat)
                    }
                };


                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string objectstr = serializer.Serialize(sibspayment);

                var request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(string.Format("{0}/api/v2/payments/{1}/cancellation", m_epagamentos.Endpoint_SIBS, transaction_id)),
                    Headers = {
                        { "Authorization", string.Format("Bearer {0}", m_epagamentos.Token_SIBS) }
                    },
                    Content = new StringContent(objectstr)
                    {
                        Headers = {
                            ContentType = new MediaTypeHeaderValue("application/json")
                        }
                    }
                };
                request.Headers.Add("X-IBM-Client-Id", m_epagamentos.ClientID_SIBS);

                var task = client.SendAsync(request);
                try
                {
                    UpdateLog("Enviando cancelamento de operação..", 500);

                    var response = task.Result.Content.ReadAsStringAsync();

                    DataContractJsonSerializer jsonserializer = new DataContractJsonSerializer(typeof(SIBSPaymentStatus));
                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(response.Result));
                    SIBSPaymentStatus sibspaymentstatus = (SIBSPaymentStatus)jsonserializer.ReadObject(ms);
                    string tipo_operacao = "MBREF";
                    string TID = "";

                    // A null deserialized reply throws here; it is swallowed so TID stays empty
                    // and the method later returns 0.
                    try
                    {
                        TID = sibspaymentstatus.transactionID;
                    }
                    catch (Exception)
                    {

                    }

                    // For example, a 200 reply with paymentStatus "Success" logs the row with
                    // status "2" and returns 1. A 200 reply with another status and a transaction
                    // id returns -1, as does any non-200 reply that carries an id. On a 200 reply
                    // a null paymentStatus throws, which the outer catch turns into 0.
                    if (task.Result.StatusCode == HttpStatusCode.OK)
                    {
                        if (sibspaymentstatus.paymentStatus.Equals("Success"))
                        {
                            // The amount logged is the field m_valor, not the valor parameter that
                            // was sent to the gateway; Devolucao passes the same value for both.
                            m_epagamentos.SaveLog_Transactions("2", tipo_operacao, DTSS, TID, tipo, numero, ano, m_valor, "", "", sibspaymentstatus.paymentStatus, "",
                                transactiontimestamp, 1, transaction_id, merchanttransactionid, "", "", true, "5");
                            m_epagamentos.SaveLog_Transactions_Debug(TID, "R", response.Result);

                            //devolução efetuada com sucesso
                            UpdateLog("Cancelamento concluído com sucesso.", 500);
                            ret = 1;
                            return ret;
                        }
                    }
                    {
                        // The block after the if runs for every outcome except success, because
                        // the success branch returns before reaching it.
                        if (TID.Trim().Length == 0)
                        {
                            if (response.Result != null)
                            {
                                m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", response.Result);
                            }
                            else
                            {
                                m_epagamentos.SaveLog_Transactions_Debug(transaction_id, "R", "Sem resultado SIBS (body.result)");
                            }
                            UpdateLog("Não foi possível cancelar!", 1500);
                            ret = 0;
                        }
                        else
                        {
                            ret = -1;
                        }
                    }
                }
                finally
                {
                    if (task != null) task.Dispose();
                }
            }
            catch (Exception ex)
            {
                MainMod.WriteEventLog(ex, "CSIBSGateway_Payment", "Cancel_Payment", "", EventLogEntryType.Error);

                UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada !", 0);
                ret = 0;
            }

            return ret;

            
        }

        /// <summary>
        /// Selects the whole number on entry, so typing replaces the default text.
        /// </summary>
        private void txtTelemovel_Enter(object sender, EventArgs e)
        {
            txtTelemovel.Focus();
            txtTelemovel.SelectAll();
        }

        /// <summary>
        /// butFechar starts hidden in the designer and isn't made visible in this class; when
        /// clicked it closes with OK.
        /// </summary>
        private void butFechar_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void lblCapPag_Click(object sender, EventArgs e)
        {

        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout: the amount label at the top, the phone panel with Continuar and
        /// Cancelar, and the log box below. butFechar is hidden and the empty panCCredito is
        /// off-screen. It also wires the Load, Shown and KeyPress handlers, with KeyPreview on and
        /// the control box removed, so the dialog can only be closed through its buttons or a
        /// DialogResult set in code.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(cSIBSGateway_Payment));
            this.butCancelar = new System.Windows.Forms.Button();
            this.panMBWAY = new System.Windows.Forms.Panel();
            this.butContinuar_MBWAY = new System.Windows.Forms.Button();
            this.txtTelemovel = new System.Windows.Forms.MaskedTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panCCredito = new System.Windows.Forms.Panel();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblValor = new System.Windows.Forms.Label();
            this.butFechar = new System.Windows.Forms.Button();
            this.panMBWAY.SuspendLayout();
            this.SuspendLayout();
            // 
            // butCancelar
            // 
            this.butCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butCancelar.Image = ((System.Drawing.Image)(resources.GetObject("butCancelar.Image")));
            this.butCancelar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butCancelar.Location = new System.Drawing.Point(306, 5);
            this.butCancelar.Margin = new System.Windows.Forms.Padding(5);
            this.butCancelar.Name = "butCancelar";
            this.butCancelar.Size = new System.Drawing.Size(82, 54);
            this.butCancelar.TabIndex = 7;
            this.butCancelar.Text = "&Cancelar";
            this.butCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butCancelar.UseVisualStyleBackColor = true;
            this.butCancelar.Click += new System.EventHandler(this.butCancelar_Click);
            // 
            // panMBWAY
            // 
            this.panMBWAY.Controls.Add(this.butContinuar_MBWAY);
            this.panMBWAY.Controls.Add(this.txtTelemovel);
            this.panMBWAY.Controls.Add(this.label1);
            this.panMBWAY.Controls.Add(this.butCancelar);
            this.panMBWAY.Location = new System.Drawing.Point(4, 41);
            this.panMBWAY.Name = "panMBWAY";
            this.panMBWAY.Size = new System.Drawing.Size(392, 63);
            this.panMBWAY.TabIndex = 1;
            // 
            // butContinuar_MBWAY
            // 
            this.butContinuar_MBWAY.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butContinuar_MBWAY.Image = global::AndroidImportService.Properties.Resources.check_24;
            this.butContinuar_MBWAY.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butContinuar_MBWAY.Location = new System.Drawing.Point(219, 4);
            this.butContinuar_MBWAY.Margin = new System.Windows.Forms.Padding(4);
            this.butContinuar_MBWAY.Name = "butContinuar_MBWAY";
            this.butContinuar_MBWAY.Size = new System.Drawing.Size(81, 54);
            this.butContinuar_MBWAY.TabIndex = 2;
            this.butContinuar_MBWAY.Text = "Continuar";
            this.butContinuar_MBWAY.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butContinuar_MBWAY.UseVisualStyleBackColor = true;
            this.butContinuar_MBWAY.Click += new System.EventHandler(this.butContinuar_MBWAY_Click);
            // 
            // txtTelemovel
            // 
            this.txtTelemovel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTelemovel.Location = new System.Drawing.Point(3, 32);
            this.txtTelemovel.Mask = "999999999";
            this.txtTelemovel.Name = "txtTelemovel";
            this.txtTelemovel.Size = new System.Drawing.Size(194, 26);
            this.txtTelemovel.TabIndex = 1;
            this.txtTelemovel.Text = "912345678";
            this.txtTelemovel.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtTelemovel.Enter += new System.EventHandler(this.txtTelemovel_Enter);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(143, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Número de telemóvel :";
            // 
            // panCCredito
            // 
            this.panCCredito.Location = new System.Drawing.Point(516, 63);
            this.panCCredito.Name = "panCCredito";
            this.panCCredito.Size = new System.Drawing.Size(490, 100);
            this.panCCredito.TabIndex = 5;
            this.panCCredito.Visible = false;
            // 
            // txtLog
            // 
            this.txtLog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Location = new System.Drawing.Point(6, 111);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(386, 119);
            this.txtLog.TabIndex = 6;
            this.txtLog.TabStop = false;
            // 
            // lblValor
            // 
            this.lblValor.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblValor.Location = new System.Drawing.Point(4, 10);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new System.Drawing.Size(388, 20);
            this.lblValor.TabIndex = 9;
            this.lblValor.Text = "0.00";
            this.lblValor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // butFechar
            // 
            this.butFechar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butFechar.Image = ((System.Drawing.Image)(resources.GetObject("butFechar.Image")));
            this.butFechar.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.butFechar.Location = new System.Drawing.Point(158, 179);
            this.butFechar.Margin = new System.Windows.Forms.Padding(5);
            this.butFechar.Name = "butFechar";
            this.butFechar.Size = new System.Drawing.Size(82, 54);
            this.butFechar.TabIndex = 16;
            this.butFechar.Text = "&Fechar";
            this.butFechar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.butFechar.UseVisualStyleBackColor = true;
            this.butFechar.Visible = false;
            this.butFechar.Click += new System.EventHandler(this.butFechar_Click);
            // 
            // cSIBSGateway_Payment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(399, 238);
            this.ControlBox = false;
            this.Controls.Add(this.butFechar);
            this.Controls.Add(this.lblValor);
            this.Controls.Add(this.panMBWAY);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.panCCredito);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "cSIBSGateway_Payment";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SIBS Gateway Pagamentos MBWAY";
            this.Load += new System.EventHandler(this.cSIBSGateway_Payment_Load);
            this.Shown += new System.EventHandler(this.cSIBSGateway_Payment_Shown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cSIBSGateway_Payment_KeyPress);
            this.panMBWAY.ResumeLayout(false);
            this.panMBWAY.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        /// <summary>
        /// Standard designer disposal. Only the components container is disposed here, and it stays
        /// null in this class, so the child controls are released through base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
