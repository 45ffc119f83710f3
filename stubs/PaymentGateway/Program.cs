// Stand-in for the payment gateways cEPagamentos talks to: IfThenPay (MB WAY SOAP SetPedidoSync,
// getPayments, Multibanco reference, refund) and the SIBS gateway (payments, MB WAY purchase, reference
// generation, status, refund, cancellation, and the local webhook service's sgwchecktransaction).
// It is a billing stand-in: every request it registers stays unpaid; only a test may set another state,
// by writing a state file (see below). Refunds and cancellations succeed only for paid transactions.
//
//   PaymentGateway.exe <port> <dataDir>
//     IfThenPay  MB WAY SOAP   http://127.0.0.1:<port>/ifthenpaymbw.asmx            (EndpointMBWAY_IFTP)
//                getPayments   http://127.0.0.1:<port>/ifmbws/ifmbws.asmx            (EndpointCON_IFTP)
//                MB reference  http://127.0.0.1:<port>/api/multibanco/reference/...  (EndpointREF_IFTP)
//                refund        http://127.0.0.1:<port>/api/endpoint/payments/refund  (EndpointDEV_IFTP)
//     SIBS       http://127.0.0.1:<port>  (Endpoint_SIBS; also WebHookEndpoint_SIBS)
//
//   <dataDir>/transactions/<id>.txt   every transaction registered (key=value lines), written by the stand-in
//   <dataDir>/state/<id>              written by a test: "paid" or "declined" for that transaction
//   <dataDir>/state/tlm_<9 digits>    written by a test: the same, for every MB WAY request to that phone
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace Stubs.PaymentGateway
{
    /// <summary>
    /// The transactions the gateways have registered, one key=value file each, and the states tests set.
    /// </summary>
    public class Store
    {
        /// <summary>Multibanco entity this stand-in issues IfThenPay references under.</summary>
        public const string IFTP_ENTITY = "99999";

        private readonly string m_dataDir;
        private readonly object m_lock = new object();

        public Store(string dataDir)
        {
            m_dataDir = dataDir;
            Directory.CreateDirectory(Path.Combine(m_dataDir, "transactions"));
            Directory.CreateDirectory(Path.Combine(m_dataDir, "state"));
        }

        public object Lock
        {
            get { return m_lock; }
        }

        public Dictionary<string, string> Create(Dictionary<string, string> values)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 20).ToUpper();
            values["Id"] = id;
            values["Created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            Save(values);
            return values;
        }

        public void Save(Dictionary<string, string> values)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in values)
            {
                sb.AppendFormat("{0}={1}\n", kv.Key, (kv.Value ?? "").Replace("\n", " "));
            }
            File.WriteAllText(TransactionFile(values["Id"]), sb.ToString());
        }

        public Dictionary<string, string> Load(string id)
        {
            string file = TransactionFile(id);
            if (file == null || !File.Exists(file))
            {
                return null;
            }
            return Parse(file);
        }

        public List<Dictionary<string, string>> All()
        {
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            foreach (string f in Directory.GetFiles(Path.Combine(m_dataDir, "transactions"), "*.txt"))
            {
                list.Add(Parse(f));
            }
            return list;
        }

        /// <summary>
        /// "paid", "declined" or "pending": what a test wrote for the transaction (or, for MB WAY, for its
        /// phone), else pending. A refunded or cancelled transaction reports that instead.
        /// </summary>
        public string State(Dictionary<string, string> t)
        {
            string closed = Get(t, "Closed");
            if (closed.Length > 0)
            {
                return closed;
            }
            string state = ReadState(t["Id"]);
            if (state.Length == 0 && Get(t, "Kind") == "MBWAY")
            {
                string phone = Get(t, "Phone");
                int hash = phone.IndexOf('#');
                state = ReadState("tlm_" + (hash >= 0 ? phone.Substring(hash + 1) : phone));
            }
            return (state == "paid" || state == "declined") ? state : "pending";
        }

        /// <summary>Next 9-digit Multibanco reference number of this stand-in.</summary>
        public string NextReference()
        {
            string file = Path.Combine(m_dataDir, "reference.seq");
            long n = File.Exists(file) ? long.Parse(File.ReadAllText(file).Trim()) : 0;
            n++;
            File.WriteAllText(file, n.ToString(CultureInfo.InvariantCulture));
            // References here are plain sequential numbers from 100000001 up, not tied to the
            // entity, key or amount, and with no check digits; real Multibanco references carry
            // check digits.
            return (100000000 + n).ToString(CultureInfo.InvariantCulture);
        }

        public static string Get(Dictionary<string, string> t, string key)
        {
            string v;
            return (t != null && t.TryGetValue(key, out v)) ? v : "";
        }

        private string ReadState(string name)
        {
            string file = SafeName(name) ? Path.Combine(m_dataDir, "state", name) : null;
            return (file != null && File.Exists(file)) ? File.ReadAllText(file).Trim().ToLower() : "";
        }

        private string TransactionFile(string id)
        {
            return SafeName(id) ? Path.Combine(m_dataDir, "transactions", id + ".txt") : null;
        }

        private static bool SafeName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\' }) < 0 && !name.Contains("..");
        }

        private static Dictionary<string, string> Parse(string file)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return values;
        }
    }

    [XmlType(Namespace = "https://www.ifthenpay.com/")]
    public class RespostaPedido
    {
        [XmlElement(Order = 0)] public string IdPedido;
        [XmlElement(Order = 1)] public string Valor;
        [XmlElement(Order = 2)] public string CodigoMoeda;
        [XmlElement(Order = 3)] public string Estado;
        [XmlElement(Order = 4)] public string DataHora;
        [XmlElement(Order = 5)] public string MsgDescricao;
    }

    [ServiceContract(Namespace = "https://www.ifthenpay.com/", Name = "IfthenPayMBWSoap")]
    public interface IIfthenPayMBWSoap
    {
        [OperationContract(Action = "https://www.ifthenpay.com/SetPedidoSync", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        RespostaPedido SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class IfthenPayMBW : IIfthenPayMBWSoap
    {
        private readonly Store m_store;

        public IfthenPayMBW(Store store)
        {
            m_store = store;
        }

        /// <summary>
        /// Registers an MB WAY request (Estado "000") that then waits, unpaid, for the customer. A request
        /// without key, phone or a valid amount is refused (Estado "999").
        /// </summary>
        public RespostaPedido SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao)
        {
            RespostaPedido r = new RespostaPedido();
            r.Valor = valor;
            r.CodigoMoeda = "EUR";
            r.DataHora = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            decimal amount;
            // Any non-empty MB WAY key is accepted here, while the real IfThenPay service refuses
            // a key that is not registered to a merchant account.
            if (string.IsNullOrEmpty(MbWayKey) || string.IsNullOrEmpty(nrtlm)
                || !decimal.TryParse((valor ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                r.IdPedido = "";
                r.Estado = "999";
                r.MsgDescricao = "Pedido recusado: chave, telemóvel ou valor inválido";
                Console.WriteLine("IFTP SetPedidoSync refused key={0} tlm={1} valor={2}", MbWayKey, nrtlm, valor);
                return r;
            }
            lock (m_store.Lock)
            {
                Dictionary<string, string> t = m_store.Create(new Dictionary<string, string>
                {
                    { "Provider", "IFTP" }, { "Kind", "MBWAY" }, { "Key", MbWayKey }, { "Referencia", referencia ?? "" },
                    { "Valor", amount.ToString(CultureInfo.InvariantCulture) }, { "Phone", nrtlm }, { "Descricao", descricao ?? "" }
                });
                r.IdPedido = t["Id"];
            }
            r.Estado = "000";
            r.MsgDescricao = "Pedido registado, aguarda pagamento";
            Console.WriteLine("IFTP SetPedidoSync {0} ref={1} valor={2} tlm={3}", r.IdPedido, referencia, valor, nrtlm);
            return r;
        }
    }

    /// <summary>The REST/GET parts of both gateways.</summary>
    public class RestGateway
    {
        private readonly Store m_store;
        private readonly JavaScriptSerializer m_json = new JavaScriptSerializer();

        public RestGateway(Store store)
        {
            m_store = store;
        }

        public void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string method = ctx.Request.HttpMethod;
            string body = "";
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = sr.ReadToEnd();
            }
            int status = 200;
            string contentType = "application/json";
            string answer;
            string[] seg = path.Trim('/').Split('/');
            int sgw = Array.FindIndex(seg, x => x.Equals("sgwchecktransaction", StringComparison.OrdinalIgnoreCase));
            lock (m_store.Lock)
            {
                if (method == "GET" && path.EndsWith("/getPayments", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "text/xml; charset=utf-8";
                    answer = IftpGetPayments(ctx.Request.QueryString);
                }
                else if (method == "POST" && path.StartsWith("/api/multibanco/reference", StringComparison.OrdinalIgnoreCase))
                {
                    answer = IftpReference(Parse(body), ref status);
                }
                else if (method == "POST" && path.Equals("/api/endpoint/payments/refund", StringComparison.OrdinalIgnoreCase))
                {
                    answer = IftpRefund(Parse(body), ref status);
                }
                else if (method == "POST" && path.Equals("/api/v2/payments", StringComparison.OrdinalIgnoreCase))
                {
                    answer = SibsCreate(ctx.Request, Parse(body), ref status);
                }
                else if (seg.Length == 5 && seg[0] == "api" && seg[1] == "v2" && seg[2] == "payments")
                {
                    answer = SibsOperation(ctx.Request, seg[3], method + " " + seg[4], ref status);
                }
                else if (seg.Length == 6 && seg[0] == "api" && seg[2] == "payments" && seg[4] == "mbway-id" && seg[5] == "purchase" && method == "POST")
                {
                    answer = SibsPurchase(ctx.Request, seg[3], Parse(body), ref status);
                }
                else if (seg.Length == 6 && seg[0] == "api" && seg[2] == "payments" && seg[4] == "service-reference" && seg[5] == "generate" && method == "POST")
                {
                    answer = SibsGenerateReference(ctx.Request, seg[3], ref status);
                }
                else if (method == "GET" && sgw >= 0 && sgw + 1 < seg.Length)
                {
                    answer = SgwCheckTransaction(seg[sgw + 1]);
                }
                else
                {
                    status = 404;
                    answer = "";
                }
            }
            Console.WriteLine("{0} {1} {2}", method, path, status);
            byte[] data = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }

        #region IfThenPay

        /// <summary>
        /// getPayments: CodigoErro 0 with the payment when the MB WAY request (subentidade = MB WAY key,
        /// referencia = the request's referencia) or the Multibanco reference is paid; 1 = no payments;
        /// 3 = no backoffice key.
        /// </summary>
        private string IftpGetPayments(System.Collections.Specialized.NameValueCollection q)
        {
            string entidade = q["entidade"] ?? "";
            string subentidade = q["subentidade"] ?? "";
            string referencia = q["referencia"] ?? "";
            Dictionary<string, string> found = null;
            string codigo;
            string mensagem;
            // Any non-empty backoffice key passes here, while the real getPayments service checks
            // the key against the merchant's account.
            if (string.IsNullOrEmpty(q["chavebackoffice"]))
            {
                codigo = "3";
                mensagem = "Chave inválida";
            }
            else
            {
                foreach (Dictionary<string, string> t in m_store.All())
                {
                    if (Store.Get(t, "Provider") != "IFTP" || referencia.Length == 0 || m_store.State(t) != "paid")
                    {
                        continue;
                    }
                    bool mbway = entidade.Equals("MBWAY", StringComparison.OrdinalIgnoreCase);
                    if (mbway && Store.Get(t, "Kind") == "MBWAY" && Store.Get(t, "Key") == subentidade && Store.Get(t, "Referencia") == referencia)
                    {
                        found = t;
                    }
                    else if (!mbway && Store.Get(t, "Kind") == "MBREF" && Store.Get(t, "Reference") == referencia)
                    {
                        found = t;
                    }
                }
                codigo = found != null ? "0" : "1";
                mensagem = found != null ? "Sucesso" : "Não existem pagamentos";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ArrayOfIfmb xmlns=\"https://www.ifthenpay.com/\">\n  <Ifmb>\n");
            if (found != null)
            {
                sb.AppendFormat("    <Entidade>{0}</Entidade>\n", SecurityElement.Escape(entidade));
                sb.AppendFormat("    <SubEntidade>{0}</SubEntidade>\n", SecurityElement.Escape(subentidade));
                sb.AppendFormat("    <Referencia>{0}</Referencia>\n", SecurityElement.Escape(referencia));
                sb.AppendFormat("    <Valor>{0}</Valor>\n", Store.Get(found, "Valor"));
                sb.AppendFormat("    <Id>{0}</Id>\n", found["Id"]);
            }
            sb.AppendFormat("    <CodigoErro>{0}</CodigoErro>\n    <MensagemErro>{1}</MensagemErro>\n  </Ifmb>\n</ArrayOfIfmb>\n", codigo, SecurityElement.Escape(mensagem));
            return sb.ToString();
        }

        /// <summary>Issues an unpaid Multibanco reference for {mbKey, orderId, amount, expiryDays}.</summary>
        private string IftpReference(Dictionary<string, object> req, ref int status)
        {
            string mbKey = Str(req, "mbKey");
            decimal amount;
            // Any non-empty mbKey is accepted here, while the real IfThenPay reference endpoint
            // refuses a key that is not registered to the merchant.
            if (mbKey.Length == 0 || !TryAmount(Str(req, "amount"), out amount))
            {
                status = 400;
                return m_json.Serialize(new Dictionary<string, object> { { "Status", "-1" }, { "Message", "Invalid mbKey or amount" } });
            }
            int days;
            int.TryParse(Str(req, "expiryDays"), out days);
            string reference = m_store.NextReference();
            Dictionary<string, string> t = m_store.Create(new Dictionary<string, string>
            {
                { "Provider", "IFTP" }, { "Kind", "MBREF" }, { "Key", mbKey }, { "OrderId", Str(req, "orderId") },
                { "Valor", amount.ToString(CultureInfo.InvariantCulture) }, { "Entity", Store.IFTP_ENTITY }, { "Reference", reference }
            });
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "Amount", amount.ToString("0.00", CultureInfo.InvariantCulture) }, { "Entity", Store.IFTP_ENTITY },
                { "ExpiryDate", days > 0 ? DateTime.Today.AddDays(days).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "" },
                { "Message", "Success" }, { "OrderId", Str(req, "orderId") }, { "Reference", reference }, { "RequestId", t["Id"] }, { "Status", "0" }
            });
        }

        /// <summary>Refund {backofficekey, requestId, amount}: Code 1 only for a paid, not yet refunded request.</summary>
        private string IftpRefund(Dictionary<string, object> req, ref int status)
        {
            Dictionary<string, string> t = m_store.Load(Str(req, "requestId"));
            decimal amount;
            string message;
            int code = 0;
            if (Str(req, "backofficekey").Length == 0)
            {
                message = "Invalid backoffice key";
            }
            else if (t == null || Store.Get(t, "Provider") != "IFTP")
            {
                message = "Request not found";
            }
            else if (m_store.State(t) != "paid")
            {
                message = "Request not paid";
            }
            else if (!TryAmount(Str(req, "amount"), out amount) || amount > decimal.Parse(t["Valor"], CultureInfo.InvariantCulture))
            {
                message = "Invalid amount";
            }
            else
            {
                t["Closed"] = "refunded";
                m_store.Save(t);
                code = 1;
                message = "Success";
            }
            return m_json.Serialize(new Dictionary<string, object> { { "Code", code }, { "Message", message } });
        }

        #endregion

        #region SIBS

        private static bool SibsAuthorized(HttpListenerRequest r)
        {
            // Only the presence of both headers is checked here, while the real SIBS gateway
            // validates the bearer token and client id and refuses unknown ones.
            return !string.IsNullOrEmpty(r.Headers["Authorization"]) && !string.IsNullOrEmpty(r.Headers["X-IBM-Client-Id"]);
        }

        private static Dictionary<string, object> ReturnStatus(string code, string msg)
        {
            return new Dictionary<string, object> { { "statusCode", code }, { "statusMsg", msg }, { "statusDescription", msg } };
        }

        private static Dictionary<string, object> Execution()
        {
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            return new Dictionary<string, object> { { "startTime", now }, { "endTime", now } };
        }

        private static string SibsStatus(string state)
        {
            return state == "paid" ? "Success" : state == "declined" ? "Declined" : state == "pending" ? "Pending" : "Refunded";
        }

        /// <summary>POST /api/v2/payments: registers a checkout (MB WAY or reference) and returns its id and signature.</summary>
        private string SibsCreate(HttpListenerRequest r, Dictionary<string, object> req, ref int status)
        {
            if (!SibsAuthorized(r))
            {
                status = 401;
                return m_json.Serialize(new Dictionary<string, object> { { "returnStatus", ReturnStatus("E0401", "Unauthorized") } });
            }
            Dictionary<string, object> merchant = req.ContainsKey("merchant") ? req["merchant"] as Dictionary<string, object> : null;
            Dictionary<string, object> transaction = req.ContainsKey("transaction") ? req["transaction"] as Dictionary<string, object> : null;
            Dictionary<string, object> amountObj = transaction != null && transaction.ContainsKey("amount") ? transaction["amount"] as Dictionary<string, object> : null;
            decimal amount;
            if (merchant == null || amountObj == null || !TryAmount(Str(amountObj, "value"), out amount))
            {
                status = 400;
                return m_json.Serialize(new Dictionary<string, object> { { "returnStatus", ReturnStatus("E0400", "Invalid request") } });
            }
            string kind = "MBWAY";
            string entity = "";
            if (transaction.ContainsKey("paymentReference") && transaction["paymentReference"] is Dictionary<string, object>)
            {
                kind = "MBREF";
                entity = Str((Dictionary<string, object>)transaction["paymentReference"], "entity");
            }
            Dictionary<string, string> t = m_store.Create(new Dictionary<string, string>
            {
                { "Provider", "SIBS" }, { "Kind", kind }, { "Terminal", Str(merchant, "terminalId") },
                { "MerchantTransactionId", Str(merchant, "merchantTransactionId") }, { "Valor", amount.ToString(CultureInfo.InvariantCulture) },
                { "Entity", entity }, { "Signature", Guid.NewGuid().ToString("N") }
            });
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "amount", new Dictionary<string, object> { { "value", amount }, { "currency", "EUR" } } },
                { "merchant", new Dictionary<string, object> { { "terminalId", Terminal(Str(merchant, "terminalId")) }, { "merchantTransactionId", Str(merchant, "merchantTransactionId") } } },
                { "transactionID", t["Id"] }, { "transactionSignature", t["Signature"] },
                { "formContext", "" }, { "expiry", DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) },
                { "tokenList", new object[0] }, { "paymentMethodList", new[] { kind == "MBREF" ? "REFERENCE" : "MBWAY" } },
                { "execution", Execution() }, { "returnStatus", ReturnStatus("000", "Success") }
            });
        }

        private Dictionary<string, string> SibsTransaction(HttpListenerRequest r, string id, bool digest, ref int status, out string error)
        {
            error = null;
            Dictionary<string, string> t = m_store.Load(id);
            if (t == null || Store.Get(t, "Provider") != "SIBS")
            {
                status = 404;
                error = m_json.Serialize(new Dictionary<string, object> { { "transactionID", id }, { "returnStatus", ReturnStatus("E0404", "Transaction not found") } });
                return null;
            }
            string auth = r.Headers["Authorization"] ?? "";
            if (string.IsNullOrEmpty(r.Headers["X-IBM-Client-Id"]) || (digest ? auth != "Digest " + t["Signature"] : auth.Length == 0))
            {
                status = 401;
                error = m_json.Serialize(new Dictionary<string, object> { { "transactionID", id }, { "returnStatus", ReturnStatus("E0401", "Unauthorized") } });
                return null;
            }
            return t;
        }

        /// <summary>POST /api/v2/payments/{id}/mbway-id/purchase: sends the request to the phone; it stays Pending.</summary>
        private string SibsPurchase(HttpListenerRequest r, string id, Dictionary<string, object> req, ref int status)
        {
            string error;
            Dictionary<string, string> t = SibsTransaction(r, id, true, ref status, out error);
            if (t == null)
            {
                return error;
            }
            t["Phone"] = Str(req, "customerPhone");
            m_store.Save(t);
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "transactionID", id }, { "execution", Execution() }, { "paymentStatus", SibsStatus(m_store.State(t)) }, { "returnStatus", ReturnStatus("000", "Success") }
            });
        }

        /// <summary>POST /api/v2/payments/{id}/service-reference/generate: issues an unpaid reference.</summary>
        private string SibsGenerateReference(HttpListenerRequest r, string id, ref int status)
        {
            string error;
            Dictionary<string, string> t = SibsTransaction(r, id, true, ref status, out error);
            if (t == null)
            {
                return error;
            }
            if (Store.Get(t, "Reference").Length == 0)
            {
                t["Reference"] = m_store.NextReference();
                m_store.Save(t);
            }
            decimal amount = decimal.Parse(t["Valor"], CultureInfo.InvariantCulture);
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "paymentReference", new Dictionary<string, object>
                    {
                        { "amount", new Dictionary<string, object> { { "value", amount }, { "currency", "EUR" } } },
                        { "paymentEntity", t["Entity"] }, { "entity", t["Entity"] }, { "reference", t["Reference"] },
                        { "status", SibsStatus(m_store.State(t)) }, { "expireDate", "" }
                    } },
                { "execution", Execution() }, { "paymentStatus", SibsStatus(m_store.State(t)) }, { "returnStatus", ReturnStatus("000", "Success") }
            });
        }

        /// <summary>GET {id}/status, POST {id}/refund, POST {id}/cancellation.</summary>
        private string SibsOperation(HttpListenerRequest r, string id, string op, ref int status)
        {
            string error;
            Dictionary<string, string> t = SibsTransaction(r, id, false, ref status, out error);
            if (t == null)
            {
                return error;
            }
            string state = m_store.State(t);
            string paymentStatus;
            Dictionary<string, object> returnStatus = ReturnStatus("000", "Success");
            string newId = id;
            if (op == "GET status")
            {
                paymentStatus = SibsStatus(state);
            }
            else if (op == "POST refund" || op == "POST cancellation")
            {
                if (state == "paid")
                {
                    t["Closed"] = op == "POST refund" ? "refunded" : "cancelled";
                    m_store.Save(t);
                    newId = m_store.Create(new Dictionary<string, string>
                    {
                        { "Provider", "SIBS" }, { "Kind", t["Closed"].ToUpper() }, { "Original", id }, { "Valor", t["Valor"] }, { "Signature", Guid.NewGuid().ToString("N") }
                    })["Id"];
                    paymentStatus = "Success";
                }
                else
                {
                    paymentStatus = "Declined";
                    returnStatus = ReturnStatus("E0001", "Transaction not paid");
                }
            }
            else
            {
                status = 404;
                return "";
            }
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "merchant", new Dictionary<string, object> { { "terminalId", Terminal(Store.Get(t, "Terminal")) }, { "merchantTransactionId", Store.Get(t, "MerchantTransactionId") } } },
                { "transactionID", newId },
                { "amount", new Dictionary<string, object> { { "value", decimal.Parse(t["Valor"], CultureInfo.InvariantCulture) }, { "currency", "EUR" } } },
                { "paymentType", "PURS" }, { "paymentStatus", paymentStatus }, { "paymentMethod", Store.Get(t, "Kind") == "MBREF" ? "REFERENCE" : "MBWAY" },
                { "execution", Execution() }, { "returnStatus", returnStatus }
            });
        }

        /// <summary>
        /// GET {webhook}/sgwchecktransaction/{id}/{terminal}: what the local webhook service has heard of the
        /// transaction: statusMsg Success, Declined or Pending.
        /// </summary>
        private string SgwCheckTransaction(string id)
        {
            Dictionary<string, string> t = m_store.Load(id);
            string state = t == null ? "pending" : m_store.State(t);
            return m_json.Serialize(new Dictionary<string, object>
            {
                { "statusCode", t == null ? "404" : "200" }, { "statusMsg", SibsStatus(state) },
                { "valor", t == null ? 0m : decimal.Parse(t["Valor"], CultureInfo.InvariantCulture) }, { "pago", state == "paid" }
            });
        }

        #endregion

        private Dictionary<string, object> Parse(string body)
        {
            try
            {
                return m_json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return (d != null && d.TryGetValue(key, out v) && v != null) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>SIBS terminal ids are numbers on the wire.</summary>
        private static object Terminal(string terminalId)
        {
            long n;
            return long.TryParse(terminalId, out n) ? (object)n : terminalId;
        }

        private static bool TryAmount(string s, out decimal amount)
        {
            return decimal.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PaymentGateway.exe <port> <dataDir>");
                return 2;
            }
            int port = int.Parse(args[0]);
            string dataDir = Path.GetFullPath(args[1]);
            string baseUrl = string.Format("http://127.0.0.1:{0}/", port);
            Store store = new Store(dataDir);

            ServiceHost host = new ServiceHost(new IfthenPayMBW(store), new Uri(baseUrl + "ifthenpaymbw.asmx"));
            host.AddServiceEndpoint(typeof(IIfthenPayMBWSoap), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            ServiceMetadataBehavior smb = new ServiceMetadataBehavior();
            smb.HttpGetEnabled = true;
            host.Description.Behaviors.Add(smb);
            host.Open();

            RestGateway rest = new RestGateway(store);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        rest.Handle(ctx);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        ctx.Response.StatusCode = 500;
                    }
                    finally
                    {
                        ctx.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();

            Console.WriteLine("PaymentGateway: {0} (MB WAY SOAP at ifthenpaymbw.asmx), data {1}", baseUrl, dataDir);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            listener.Stop();
            host.Close();
            return 0;
        }
    }
}
