/*
 * Runs a modal dialog that either requests a mobile payment for an amount or issues a refund for
 * an earlier transaction, depending on how ShowPagamento configured it. The caller calls
 * ShowPagamento and then shows the form. In refund mode the Shown handler starts Devolucao on its
 * own; in payment mode the user types a nine-digit phone number and presses Continuar to run
 * Pagamento. Pagamento sends a SOAP request and then polls the status every second. Devolucao
 * finds the original transaction in SQL Server and posts a JSON refund request. Both end with
 * DialogResult OK and leave the outcome in Retorno and TransactionID, while m_iniciou_pagamento
 * and m_cancelou let the Cancel button, handled through Application.DoEvents inside the polling
 * loop, stop a running payment.
 */
using System;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using AndroidImportService.IFTP_MbWay;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;


namespace AndroidImportService
{
    public partial class cIFTP_Payment : Form
    {
        /// <summary>
        /// Transaction id handed in by the caller for a refund; when it is not blank, Devolucao
        /// uses it and skips the database lookup of the original document.
        /// </summary>
        private string m_devol_hist_transid = "";
        /// <summary>
        /// Timestamp format for the send time stored with a payment: date, time with milliseconds,
        /// and the K offset specifier.
        /// </summary>
        private string m_dtformat = "yyyy-MM-ddTHH:mm:ss.fffK";
        /// <summary>
        /// Holds the request id returned by the payment call, or the server timestamp string in
        /// refund mode; exposed to the caller through TransactionID.
        /// </summary>
        private string iftp_transactionid = "";
        private string iftp_transaction_signature = "";
        /// <summary>
        /// True while Pagamento runs; butCancelar_Click closes the dialog directly only when this
        /// is false, and otherwise just raises m_cancelou for the polling loop.
        /// </summary>
        private bool m_iniciou_pagamento = false;
        /// <summary>
        /// Set by the Cancel button and checked at the top of each polling pass; Pagamento resets
        /// it when the phone number is rejected or a late payment is found.
        /// </summary>
        private bool m_cancelou = false;
        /// <summary>
        /// 1 when the payment or refund succeeded, 0 otherwise; the caller reads it through Retorno
        /// once the dialog closes.
        /// </summary>
        private int m_retorno = 0;

        /// <summary>
        /// Supplies settings, keys, endpoints, timeouts, server time and logging; it must be set
        /// through ShowPagamento before Pagamento or Devolucao run, since both dereference it.
        /// </summary>
        cEPagamentos m_epagamentos = null;
        string m_tipo = "";
        string m_numero = "";
        string m_ano = "";
        // Devolucoes
        string m_tipo_ori = "";
        /// <summary>
        /// Together with m_tipo_ori and m_ano_ori, identifies the original document whose
        /// transaction a refund looks up when no transaction id was passed in.
        /// </summary>
        string m_numero_ori = "";
        string m_ano_ori = "";
        /// <summary>
        /// Amount shown in lblValor and sent to the service as a two-decimal string.
        /// </summary>
        double m_valor = 0;
        int m_payment_expiry_min = 0;
        /// <summary>
        /// Seconds the polling loop waits for payment before it makes one last status check; copied
        /// from PaymentTimeoutSecs_IFTP.
        /// </summary>
        int m_payment_timeout_sec = 0;
        /// <summary>
        /// Refund mode: Shown starts Devolucao automatically, and the Continuar click routes there
        /// instead of to Pagamento.
        /// </summary>
        bool m_devolucao = false;

        public cIFTP_Payment()
        {
            InitializeComponent();
        }

        public int Retorno
        {
            get { return m_retorno; }
        }

        public string TransactionID
        {
            get { return iftp_transactionid; }
        }
        /// <summary>
        /// Stores the inputs and adjusts the layout but does not display the form, so the caller
        /// shows it afterwards; epagamentos must not be null because its timeout is read here.
        /// </summary>
        public void ShowPagamento(cEPagamentos epagamentos, double valor, string tipo_ori = "", string numero_ori = "", string ano_ori = "", bool devolucao = false, string hist_dev_id = "")
        {
            m_devol_hist_transid = hist_dev_id;
            m_epagamentos = epagamentos;
            m_tipo_ori = tipo_ori;
            m_numero_ori = numero_ori;
            m_ano_ori = ano_ori;
            m_valor = valor;
            m_payment_timeout_sec = epagamentos.PaymentTimeoutSecs_IFTP;
            m_devolucao = devolucao;
            // In refund mode the phone panel and both buttons go away, and the log moves up to
            // y=40 with height 187, so its bottom stays at 227, the same as the designer's
            // 108+119.
            if (devolucao)
            {
                this.Text = "IfThenPay - Devoluções";
                butContinuar_MBWAY.Enabled = false;
                butCancelar.Enabled = false;
                panMBWAY.Visible = false;
                txtLog.Location = new System.Drawing.Point(6, 40);
                txtLog.Size = new System.Drawing.Size(txtLog.Width, 187);
            }
            else
            {
                this.Text = "IfThenPay - Pagamentos MBWAY";
            }
        }

        private void cIFTP_Payment_Payment_Load(object sender, EventArgs e)
        {
            // DoEvents lets the label repaint before the form is shown.
            lblValor.Text = string.Format("Valor:  {0}", m_valor.ToString(MainMod.FormatValoresDecimais(2)));
            Application.DoEvents();
        }

        /// <summary>
        /// Adds text on a new line and scrolls to it; a positive wait then pauses the calling
        /// thread for that many milliseconds, so the message stays on screen before the next step.
        /// </summary>
        void UpdateLog(string text, int wait = 0)
        {
            txtLog.AppendText("\r\n");
            txtLog.AppendText(text);
            txtLog.ScrollToCaret();
            if (wait > 0)
            {
                System.Threading.Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// Returns a new Guid as 32 hex characters without hyphens.
        /// </summary>
        private string Shrink_Guid()
        {
            return Guid.NewGuid().ToString().Replace("-", "");
        }

        private void Pagamento()
        {
            m_iniciou_pagamento = true;

            bool _houve_erros = false;
            // The server time string becomes the request timestamp sent to the service and the one
            // stored with the transaction.
            string SQLServerDateTime = m_epagamentos.GetSQLServerDatetime();
            // por logica == para a SQLServerDateTime mas vou deixar nessa logica;
            string PaymentPedidoDatahortimestamp = SQLServerDateTime;

            string mensagem = "";

            // An empty or part-filled mask gives fewer than nine characters and is rejected. The
            // flags are reset, so the user can correct the number or Cancel can close the dialog
            // directly.
            if (txtTelemovel.Text.Trim().Length != 9)
            {
                MessageBox.Show("Tem que introduzir um número de telemóvel válido com MB WAY Configurado!",
                                "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                m_iniciou_pagamento = false;
                m_cancelou = false;
                txtTelemovel.Focus();
            }
            else
            {
                DateTime dtDataHoraEnvio = m_epagamentos.GetSQLServerDatetimeWS();
                // The fixed prefix is joined to the typed number, e.g. 912345678 becomes
                // "351#912345678".
                string telemovel = string.Format("351#{0}", txtTelemovel.Text);
                string dataHoraEnvio = dtDataHoraEnvio.ToString(m_dtformat);

                UpdateLog("Iniciando comunicação com IFThenPay..", 500);

                // Continuar is disabled so a second click cannot start another request while this
                // one is running.
                butContinuar_MBWAY.Enabled = false;
                Application.DoEvents();

                string m_valor_str = MainMod.FDNum1(m_valor, 2);
                try
                {
                    IfthenPayMBWSoapClient ws_iftp = MainMod.CreateIFTP_MBWAY_Client(12000, m_epagamentos.Endpoint_MBW_IFTP);
                    // Sends the key, the fixed "03" argument, the timestamp, the amount, the phone
                    // string, an empty value and the "[REFERENCIA]" text.
                    RespostaPedido respIfmb = ws_iftp.SetPedidoSync(m_epagamentos.MBWayKey_IFTP, "03",
                        SQLServerDateTime, m_valor_str, telemovel, "", "[REFERENCIA]");
                    UpdateLog("Comunicação aceite!", 500);

                    string us = "";
                    // The response is serialised to XML so the raw reply can be stored in the
                    // debug log once the request is accepted.
                    using (var stringwriter = new System.IO.StringWriter())
                    {
                        var serializer = new XmlSerializer(respIfmb.GetType());
                        serializer.Serialize(stringwriter, respIfmb);
                        us = stringwriter.ToString();
                    }
                    iftp_transactionid = respIfmb.IdPedido;
                    // "000" is the only state treated as accepted: the transaction is saved as
                    // UNPAID along with the raw reply. Any other state shows the service's message
                    // and closes with OK, leaving Retorno at 0.
                    if (respIfmb.Estado.Equals("000"))
                    {

                        m_epagamentos.SaveLog_Transactions("0", "MBWAY", dtDataHoraEnvio, respIfmb.IdPedido, m_tipo, m_numero, m_ano, m_valor, "",
                                                     "", "UNPAID", "", dataHoraEnvio, 0, "", PaymentPedidoDatahortimestamp, "", "", false, "");

                        m_epagamentos.SaveLog_Transactions_Debug(respIfmb.IdPedido, "R", us);
                    }
                    else
                    {
                        UpdateLog(respIfmb.MsgDescricao, 2500);
                        m_retorno = 0;
                        m_iniciou_pagamento = false;
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                        return;
                    }


                    // Each pass pumps events so a Cancel click is handled, checks the cancel flag,
                    // queries the status, sleeps one second and checks the timeout. Status "0"
                    // marks PAGO and sets Retorno to 1, "1" keeps waiting, and any other value
                    // shows the text that eselChave finds for it and stops.
                    DateTime iftp_starttimer = DateTime.Now;
                    UpdateLog("Aguardando pagamento..", 0);
                    string estado = "";


                    do
                    {
                        Application.DoEvents();

                        // A payment may finish while cancelling, so the status is checked up to
                        // three times, three seconds apart. If the second check returns "0", one
                        // "Cancelamento em curso (1)" line is logged, then success; the inner
                        // break leaves only the for loop, and the break after it ends polling.
                        if (m_cancelou)
                        {
                            m_retorno = 0;
                            for (int tentativa = 1; tentativa <= 3; tentativa++)
                            {
                                Application.DoEvents();
                                estado = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respIfmb.IdPedido);
                                if (estado.Equals("0"))
                                {
                                    m_cancelou = false;
                                    UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                    m_epagamentos.UpdateLastStatus(respIfmb.IdPedido, "PAGO");
                                    m_retorno = 1;
                                    break;
                                }
                                UpdateLog(string.Format("Cancelamento em curso ({0})!", tentativa), 3000);
                            }
                            break;
                        }

                        estado = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respIfmb.IdPedido);
                        if (estado.Equals("0"))
                        {
                            m_epagamentos.UpdateLastStatus(respIfmb.IdPedido, "PAGO");
                            UpdateLog("Pagamento efectuado com sucesso!", 1500);
                            m_retorno = 1;
                            break;
                        }
                        else
                        {
                            if (estado.Equals("1"))
                            {
                                // Elapsed seconds are shown with n0 formatting, so 12.7 seconds
                                // appears as 13.
                                TimeSpan iftp_total_time = DateTime.Now - iftp_starttimer;

                                UpdateLog(string.Format("Aguardando pagamento..({0:n0})!", iftp_total_time.TotalSeconds));
                            }
                            else
                            {
                                UpdateLog(MainMod.eselChave(estado, cEPagamentos.LISTA_IFTP_Resultado_GetPayments), 2000);
                                m_retorno = 0;
                                break;
                            }
                        }

                        // Once more than m_payment_timeout_sec seconds have passed, one last
                        // status query lets a payment that arrived at the deadline still count;
                        // otherwise the wait ends with Retorno 0.
                        System.Threading.Thread.Sleep(1000);
                        if ((DateTime.Now - iftp_starttimer).TotalSeconds > m_payment_timeout_sec)
                        {
                            estado = m_epagamentos.Get_Payment_Status_TID_IFTP("MBWAY", respIfmb.IdPedido);
                            if (estado.Equals("0"))
                            {
                                m_epagamentos.UpdateLastStatus(respIfmb.IdPedido, "PAGO");
                                UpdateLog("Pagamento efectuado com sucesso!", 1500);
                                m_retorno = 1;
                                break;
                            }
                            else
                            {
                                UpdateLog("O tempo de espera pelo pagamento acabou!", 2000);
                                break;
                            }

                        }
                    } while (true);

                    // A rejected, cancelled or timed-out payment turns the log red and holds for
                    // three seconds.
                    if (m_retorno == 0)
                    {
                        txtLog.BackColor = System.Drawing.Color.Red;
                        txtLog.ForeColor = System.Drawing.Color.White;
                        Application.DoEvents();

                        System.Threading.Thread.Sleep(3000);
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the SOAP call, the logging or the polling go to the Windows
                    // event log, and Retorno is set to 0.
                    _houve_erros = true;

                    m_retorno = 0;
                    MainMod.WriteEventLog(ex, "IFTP_Payment", "Pagamento");
                    UpdateLog("Ocorreram erros. Consulte o visualizador de eventos do Windows para mais informação mais detalhada!");

                    txtLog.BackColor = System.Drawing.Color.Red;
                    txtLog.ForeColor = System.Drawing.Color.White;
                    Application.DoEvents();

                }

                // Cleared so that, after this point, a Cancel click closes the dialog directly.
                m_iniciou_pagamento = false;

                // After an exception, Cancel is disabled and the red log stays for four seconds; a
                // plain failure waits two more seconds. Both paths close with OK, so the caller
                // tells the result by Retorno.
                if (m_retorno == 0 && _houve_erros)
                {
                    butCancelar.Enabled = false;
                    txtLog.BackColor = System.Drawing.Color.Red;
                    txtLog.ForeColor = System.Drawing.Color.White;

                    System.Threading.Thread.Sleep(4000);
                }
                else
                {
                    if (m_retorno == 0) //cancelou
                        System.Threading.Thread.Sleep(2000);
                }

                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
        }

        /// <summary>
        /// Refunds the original transaction. Ids of type "MBREF" are only marked as refunded
        /// locally; other ids are sent to the refund endpoint as JSON, and the result is logged.
        /// </summary>
        private void Devolucao()
        {
            bool _houve_erros = false;

            // This connection is used only to look up the original transaction; its connection
            // string is built from the stored server, database, login and password.
            SqlConnection sqlConn = new SqlConnection();

            sqlConn.ConnectionString = MainMod.ConnStrManual(m_epagamentos.SQLServer, m_epagamentos.SQLDatabase,
                    m_epagamentos.SQLLogin, m_epagamentos.SQLPassword);

            string upd_ts_docori = "";

            try
            {
                sqlConn.Open();

                string transid_docori = "";
                string meio_docori = "";

                SqlCommand ins_cmd = new SqlCommand();
                ins_cmd.Connection = sqlConn;

                // An id passed in by the caller is taken as an "MBWAY" transaction and skips the
                // query, which leaves upd_ts_docori empty for the saved refund record.
                if (m_devol_hist_transid.Trim().Length > 0)
                {
                    transid_docori = m_devol_hist_transid;
                    meio_docori = "MBWAY";
                }
                else
                {
                    // Parameterised lookup by document type, number and year, with sizes 3, 8 and
                    // 4; only the first matching row is read. When there is no match, a message is
                    // shown and the id stays empty.
                    ins_cmd.CommandText = "SELECT TransactionID, STransactionTimeStamp, TransactionTipo from ECU4_EPagamentos_Transactions Where Tipo=@tipo and Numero=@numero and Ano=@ano";
                    ins_cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = m_tipo_ori;
                    ins_cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = m_numero_ori;
                    ins_cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = m_ano_ori;

                    SqlDataReader myReader2 = ins_cmd.ExecuteReader();
                    if (myReader2.Read())
                    {
                        transid_docori = myReader2["TransactionID"].ToString();
                        meio_docori = myReader2["TransactionTipo"].ToString();
                        upd_ts_docori = myReader2["STransactionTimeStamp"].ToString();

                    }
                    else
                    {
                        MessageBox.Show(string.Format("Documento Inexistente ({0}{1}/{2})", m_tipo_ori, m_ano_ori, m_numero_ori), "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    myReader2.Close();
                    myReader2.Dispose();
                }

                // With no transaction id, the connection is switched to master and closed, the
                // failure shows in red for m_tempo_msg_vermelha milliseconds, and the dialog
                // closes with Retorno 0; the finally block checks State before closing again.
                if (transid_docori.Trim().Length <= 0)
                {
                    if (sqlConn.State == ConnectionState.Open)
                    {
                        MainMod.UseMaster(sqlConn);
                        sqlConn.Close();
                    }
                    sqlConn.Dispose();

                    m_retorno = 0;
                    UpdateLog("Documento sem Transação!");
                    UpdateLog("Não é possível efetuar a devolução!");
                    txtLog.BackColor = System.Drawing.Color.Red;
                    txtLog.ForeColor = System.Drawing.Color.White;
                    Application.DoEvents();

                    System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    return;
                }


                // "MBREF" transactions get no call to the service: the original is only marked as
                // refunded locally, and Retorno is 1.
                if (meio_docori.Equals("MBREF"))
                {
                    m_epagamentos.SaveLog_UpdateTransaction_Devolucao_IFTP(transid_docori);

                    m_retorno = 1;
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    return;
                }


                // The same server time string serves as the refund's own transaction id, through
                // iftp_transactionid, and as its request timestamp.
                string timeStamp = m_epagamentos.GetSQLServerDatetime();

                // por logica == para a SQLServerDateTime mas vou deixar nessa logica;
                string PaymentDevRequestTimeStamp = timeStamp;

                iftp_transactionid = timeStamp;

                DateTime iftp_tr_timestamp = m_epagamentos.GetSQLServerDatetimeWS();

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // force .NET 4.0 to use TLS 1.2

                ServicePointManager.Expect100Continue = false;  // disable hanshaking for POST only: com handshaking dá Erro 417 e aparenta funcionar sem
                // https://stackoverflow.com/questions/24024626/http-request-with-post-and-expect100-continue-returns-417-expectation-failed
                

                UpdateLog("Iniciando comunicação com IFThenPay..", 500);

                #region new client
                try
                {
                    // Cookies are turned off on the handler, so no cookies are stored or sent with
                    // the request.
                    var handler = new HttpClientHandler() { UseCookies = false };
                    var client = new HttpClient(handler);

                    IFTP_Transaction_Refund iftr = new IFTP_Transaction_Refund();
                    // The amount is formatted to two decimals and commas become periods, so
                    // "12,50" is sent as "12.50".
                    iftr.amount = MainMod.FDNum1(MainMod.drdouble(m_valor), 2).Replace(",", ".");
                    iftr.backofficekey = m_epagamentos.MBackOfficeKey_IFTP;
                    iftr.requestId = transid_docori;
                    JavaScriptSerializer jse = new JavaScriptSerializer();
                    var requestBody = jse.Serialize(iftr);

                    var request = new HttpRequestMessage()
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(m_epagamentos.Endpoint_DEV_IFTP),
                        Content = new StringContent(requestBody) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
                    };

                    // Result blocks until the response arrives; the raw body is logged before
                    // parsing, so it is kept even if parsing fails.
                    using (var response = client.SendAsync(request))
                    {
                        var responseStr = response.Result.Content.ReadAsStringAsync();

                        m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "R", responseStr.Result);
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(IFTP_Transaction_Refund_Result));
                        Stream result = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(responseStr.Result));


                        // The body is parsed before the HTTP status is checked, so a body that is
                        // not valid JSON throws into the catch below, even on an error status.
                        IFTP_Transaction_Refund_Result stid = (IFTP_Transaction_Refund_Result)ser.ReadObject(result);

                        // Only HTTP 200 with Code 1 counts as success. The original is then marked
                        // refunded, and a new record "1" with state PAGO is saved, linked to the
                        // original id and its timestamp.
                        if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            UpdateLog("Comunicação aceite!", 500);

                            if (stid.Code == 1)
                            {
                                m_epagamentos.SaveLog_UpdateTransaction_Devolucao_IFTP(transid_docori);
                                m_epagamentos.SaveLog_Transactions("1", meio_docori, iftp_tr_timestamp, iftp_transactionid, m_tipo_ori, m_numero_ori, m_ano_ori, m_valor, "",
                                                     "", "PAGO", "", upd_ts_docori, 1, transid_docori, PaymentDevRequestTimeStamp, "", "", false, "");

                                IFTP_Transaction_Refund iftr_log = new IFTP_Transaction_Refund();
                                iftr_log.amount = iftr.amount;
                                // The back-office key is replaced with "***" so the logged copy of
                                // the request never contains it.
                                iftr_log.backofficekey = "***";
                                iftr_log.requestId = iftr.requestId;
                                m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "E", jse.Serialize(iftr_log));
                                m_epagamentos.SaveLog_Transactions_Debug(iftp_transactionid, "R", responseStr.Result);

                                UpdateLog("Devolução efectuada com sucesso..");

                                m_retorno = 1;
                            }
                            else
                            {
                                UpdateLog("Não foi possível efectuar a devolução.");
                                UpdateLog("Operação inexistente ou já efectuada previamente!", 2000);
                                m_retorno = 0;
                            }
                        }
                        else
                        {
                            // On a status other than 200, the reason phrase goes to the event log
                            // and the Code and Message parsed from the body are shown.
                            MainMod.WriteEventLog(new Exception( response.Result.ReasonPhrase), "IFTP_Payment", "Devolução");
                            
                            UpdateLog(string.Format("{0}-{1}", stid.Code, stid.Message), 1000);
                            UpdateLog("Não foi possível efectuar a devolução..", 2000);
                            m_retorno = 0;
                        }
                    }

                } 
                catch (Exception ex)
                {
                    // Errors from the HTTP call or from parsing are logged, and their message is
                    // shown in the log with Retorno 0.
                    _houve_erros = true;
                    MainMod.WriteEventLog(ex, "IFTP_Payment", "Devolução");

                    UpdateLog(ex.Message, 2000);
                    m_retorno = 0;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Errors outside the HTTP block, such as opening the connection or running the
                // lookup, are shown in a message box.
                _houve_erros = true;
                MainMod.WriteEventLog(ex, "IFTP_Payment", "Devolução");

                MessageBox.Show(ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


            finally
            {
                // If the connection is open it is switched to master before closing; this runs on
                // every path, including the early returns above.
                if (sqlConn.State == ConnectionState.Open)
                {
                    MainMod.UseMaster(sqlConn);
                    sqlConn.Close();
                }
                sqlConn.Dispose();


            }

            // After an exception the log turns red for m_tempo_msg_vermelha milliseconds; either
            // way the dialog closes with OK and the outcome is read from Retorno.
            if (m_retorno == 0 && _houve_erros)
            {
                txtLog.BackColor = System.Drawing.Color.Red;
                txtLog.ForeColor = System.Drawing.Color.White;

                Application.DoEvents();
                System.Threading.Thread.Sleep(m_epagamentos.m_tempo_msg_vermelha);

                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            else
            {
                DialogResult = System.Windows.Forms.DialogResult.OK;
            }
        }
            
        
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
        /// The flag is set first, so a running polling loop sees it at its next DoEvents. The
        /// dialog closes with Cancel only when no payment is running; otherwise Pagamento finishes
        /// and closes with OK.
        /// </summary>
        private void butCancelar_Click(object sender, EventArgs e)
        {
            m_cancelou = true;
            Application.DoEvents();

            if (iftp_transactionid.Trim().Length > 0)
            {
            }

            if (!m_iniciou_pagamento)
            {
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Enter moves focus to the next control and Escape (27) to the previous one; both keys are
        /// marked handled, so the text box does not get them.
        /// </summary>
        private void cIFTP_Payment_Payment_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                this.SelectNextControl(this.ActiveControl, true, true, true, true);
                e.Handled = true;
            }
            else
            {
                if (e.KeyChar == 27)
                {
                    this.SelectNextControl(this.ActiveControl, false, true, true, true);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// In refund mode the refund starts once the form is visible; both buttons are disabled
        /// first, so it cannot be started a second time.
        /// </summary>
        private void cIFTP_Payment_Payment_Shown(object sender, EventArgs e)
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
        /// Selecting all on entry lets typing replace the pre-filled number.
        /// </summary>
        private void txtTelemovel_Enter(object sender, EventArgs e)
        {
            txtTelemovel.Focus();
            txtTelemovel.SelectAll();
        }

        /// <summary>
        /// Closes with OK without changing Retorno.
        /// </summary>
        private void butFechar_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }
    }
}
