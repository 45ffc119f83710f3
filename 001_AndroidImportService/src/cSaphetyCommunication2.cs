/*
 * Talks to a remote document-processing REST API on behalf of the import service, and keeps one
 * cached bearer token per instance in m_token. Each public call first reuses that token or fetches
 * one through getToken, then sends a blocking HTTP request with the token in an Authorization
 * header. The JSON reply is read into the nested DataContract types, whose shared envelope carries
 * IsValid, Errors and Data. Results come back as a bool plus ref strings. sendPDF2Sign chains
 * several steps: it reads a document row from SQL Server and posts a PDF request, then polls the
 * request status and downloads the finished PDF over the input file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using System.Web;

namespace AndroidImportService
{
    /// <summary>
    /// Holds the token cache and the request and response shapes for every endpoint it calls. The
    /// methods that cache a token share it, so one instance can serve a sequence of submissions and
    /// status checks with a single login.
    /// </summary>
    public class cSaphetyCommunication2
    {
        /// <summary>
        /// Builds one string of code:label pairs, each ending in a semicolon, for eleven status
        /// codes. For example the result starts "Queued:Em Fila;Running:Em Processamento;" and ends
        /// "Rejected:Rejeitado;", trailing semicolon included, so a caller splitting on ';' gets an
        /// empty last piece.
        /// </summary>
        public String ListaStatus()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("{0}:{1};", "Queued", "Em Fila");
            sb.AppendFormat("{0}:{1};", "Running", "Em Processamento");
            sb.AppendFormat("{0}:{1};", "ErrorP", "Erro no Pedido");
            sb.AppendFormat("{0}:{1};", "Finished", "Finalizado");
            sb.AppendFormat("{0}:{1};", "Sent", "Enviado");
            sb.AppendFormat("{0}:{1};", "Paid", "Pago");
            sb.AppendFormat("{0}:{1};", "Received", "Recebido");
            sb.AppendFormat("{0}:{1};", "ErrorD", "Erro no Documento");
            sb.AppendFormat("{0}:{1};", "Not_Sent", "Não Enviado");
            sb.AppendFormat("{0}:{1};", "NotIntegrated", "Não Integrado");
            sb.AppendFormat("{0}:{1};", "Rejected", "Rejeitado");

            return sb.ToString();
        }
        /// <summary>
        /// Cached bearer token; an empty string means none has been fetched yet. processDocument,
        /// getRequestStatus, getDocumentFromStorage and sendPDF2Sign store a freshly fetched token
        /// here. Nothing in this class clears it again, so once set it is reused for the life of
        /// the instance.
        /// </summary>
        private String m_token = "";
        /// <summary>
        /// Posts the username and password as JSON to /api/Account/GetToken and returns true with
        /// the token when the reply is HTTP 200 and IsValid. When the reply is invalid, errors
        /// holds the error codes. For any other status it holds the raw response body, and if an
        /// exception occurs it holds the exception message. It never throws; callers decide whether
        /// a failure should become an exception.
        /// </summary>
        private bool getToken(string endpoint, string username, string password, ref String token, ref String errors)
        {
            // Removes one trailing slash so the "{0}/api/..." formats below do not produce a
            // double slash; an endpoint ending in two slashes still keeps one.
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }
            bool b = false;
            // Outputs are reset first, so on any failure path the token stays empty and only
            // errors is filled.
            token = "";
            errors = "";

            // Called before every request in this class; getRequestStatus and the other GET
            // methods also switch off Expect100Continue right after it.
            MainMod.setServicePointManager();

            try
            {
                // With cookies off, nothing carries over between requests except the Authorization
                // header each method sets explicitly.
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };

                Saphety2_GetToken_Request request_obj = new Saphety2_GetToken_Request();
                request_obj.Username = username;
                request_obj.Password = password;

                // JavaScriptSerializer names JSON members after the C# property names and ignores
                // the DataMember attributes; here they are the same, Username and Password.
                JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                string json_string = json_serializer.Serialize(request_obj);


                HttpClient client = new HttpClient(handler);
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(String.Format("{0}/api/Account/GetToken", endpoint)),
                        Content = new StringContent(json_string) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
                    };
                // The task is awaited synchronously through .Result, so a network failure surfaces
                // as an AggregateException caught below, and its Message becomes errors.
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response = send_task.Result)
                {
                    // The body read is started before the status check so both branches can use
                    // it: on 200 it is parsed, otherwise the raw text is handed back as the error.
                    Task<String> readTask = response.Content.ReadAsStringAsync();

                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // DataContractJsonSerializer maps members by their DataMember names. Data
                        // is declared as object, so the token arrives as whatever JSON value the
                        // server sent, and ToString turns it into the string used in the Bearer
                        // header.
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_GetToken_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_GetToken_Response s = (Saphety2_GetToken_Response)dc.ReadObject(ms);

                        if (s.IsValid)
                        {
                            token = s.Data.ToString();
                            b = true;
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            // Joins the error codes with a carriage return; two errors with codes
                            // A and B give "A\rB".
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Code);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here, a failed deserialization included, ends as its message with
                // false.
                errors = ex.Message;
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Submits an XML document: it gets a token, reads the whole file into memory and POSTs it
        /// as application/xml. The target is
        /// CountryFormatAsyncRequest/processDocument/{senderVatCode}/{documentType}/{issuerCountry}.
        /// On a valid reply the returned id goes to requestid, and getRequestStatus later takes
        /// that id. A token failure throws; a file, HTTP or parsing failure returns false with
        /// errors set.
        /// </summary>
        public bool processDocument(string endpoint, string username, string password, string FilenameXML, string documentType, string senderVatCode, string issuerCountry, ref String requestid, ref String errors)
        {
            bool b = false;
            String token = "";
            requestid = "";
            errors = "";
            // Trimmed here as well as inside getToken, because this method also builds its own URL
            // from the endpoint.
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }

            // Reusing the cached token skips the login round trip; on the first call, or after any
            // path that left m_token empty, a fresh token is fetched and stored.
            if (m_token.Length > 0)
            {
                token = m_token;
            }
            else
            {
                bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                if (!getToken_b)
                {
                    // Token failures are thrown rather than returned, so callers of this method
                    // must catch; the message is the joined error codes or the raw body from
                    // getToken.
                    throw new Exception(errors);
                }
                m_token = token;
            }

            byte[] fileData = null;
            try
            {
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing. The whole length is requested in a single Read into a buffer
                // sized from the stream length.
                using (System.IO.FileStream s = System.IO.File.Open(FilenameXML, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    fileData = new byte[s.Length];
                    s.Read(fileData, 0, (int)s.Length);
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                // If the file cannot be opened or read, the method returns false with the
                // exception message before any request is sent.
                errors = ex.Message;
                return false;
            }


            MainMod.setServicePointManager();

            try
            {
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                HttpClient client = new HttpClient(handler);
                // The three path segments are placed in the URL in the order sender VAT code,
                // document type, issuer country, exactly as passed in.
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(String.Format("{0}/api/CountryFormatAsyncRequest/processDocument/{1}/{2}/{3}", endpoint, senderVatCode, documentType, issuerCountry)),
                        Headers = {
                            { "Authorization", String.Format("Bearer {0}", token) }
                        },
                        Content = new ByteArrayContent(fileData) { Headers = { ContentType = new MediaTypeHeaderValue("application/xml") } }
                    };
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response2 = send_task.Result)
                {
                    Task<String> readTask = response2.Content.ReadAsStringAsync();
                    if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // The reply is read with the token envelope type because its Data is a
                        // plain object; here Data holds the request id instead of a token.
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_GetToken_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_GetToken_Response s = (Saphety2_GetToken_Response)dc.ReadObject(ms);

                        // Only a valid envelope yields a request id; an invalid one leaves
                        // requestid empty and joins the error codes into errors.
                        if (s.IsValid)
                        {
                            requestid = s.Data.ToString();
                            b = true;
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Code);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }

            return b;
        }

        /// <summary>
        /// Polls one asynchronous XML request by its id with a GET to
        /// CountryFormatAsyncRequest/{requestid}. On a valid reply it returns true with AsyncStatus
        /// in requeststatus and OutboundFinancialDocumentId in documentID. Any entries in the
        /// reply's ErrorList still go into errors, so true only means the reply was read; the
        /// caller must look at requeststatus and errors to know how the document fared.
        /// </summary>
        public bool getRequestStatus(string endpoint, string username, string password, string requestid, ref String requeststatus, ref String documentID, ref String errors)
        {
            bool b = false;
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }
            String token = "";
            documentID = "";
            errors = "";
            requeststatus = "";
            if (m_token.Length > 0)
            {
                token = m_token;
            }
            else
            {
                bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                if (!getToken_b)
                {
                    throw new Exception(errors);
                }
                m_token = token;
            }

            MainMod.setServicePointManager();
            // Expect100Continue is a process-wide ServicePointManager setting, so once this runs,
            // later requests from any method in the process are sent without the 100-continue
            // handshake too.
            ServicePointManager.Expect100Continue = false;
            
            try
            {
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(String.Format("{0}/api/CountryFormatAsyncRequest/{1}", endpoint, requestid)),
                        Headers = {
                            { "Authorization", String.Format("Bearer {0}", token) }
                        }
                    };
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response2 = send_task.Result)
                {
                    Task<String> readTask = response2.Content.ReadAsStringAsync();
                    if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_RequestStatus_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_RequestStatus_Response s = (Saphety2_RequestStatus_Response)dc.ReadObject(ms);
                        String r_json = readTask.Result;

                        if (s.IsValid)
                        {
                            // The documentID taken here is the id that getDocumentStatus expects.
                            requeststatus = s.Data.AsyncStatus;
                            documentID = s.Data.OutboundFinancialDocumentId;

                            StringBuilder sb = new StringBuilder();
                            // Takes only the first entry of Values from each ErrorList item and
                            // joins them with carriage returns. An item with an empty or null
                            // Values list makes the index throw, and the outer catch reports that
                            // exception's message instead.
                            foreach (Saphety2_Error e in s.Data.ErrorList)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Values[0]);
                            }
                            errors = sb.ToString();

                            b = true;
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            // For an invalid envelope the first Value of each error is joined the
                            // same way, not the Code used by the other methods.
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Values[0]);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Reads one outbound document by id with a GET to OutboundFinancialDocument/{documentId}
        /// and returns its IntegrationStatus in documentstatus. Token failure throws, as in
        /// processDocument. Other failures return false with the error codes, the raw body or the
        /// exception message in errors.
        /// </summary>
        public bool getDocumentStatus(string endpoint, string username, string password, string documentId, ref String documentstatus, ref String errors)
        {
            bool b = false;
            String token = "";
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }
            errors = "";
            documentstatus = "";
            if (m_token.Length > 0)
            {
                token = m_token;
            }
            else
            {
                bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                if (!getToken_b)
                {
                    throw new Exception(errors);
                }
            }

            MainMod.setServicePointManager();
            ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(String.Format("{0}/api/OutboundFinancialDocument/{1}", endpoint, documentId)),
                        Headers = {
                            { "Authorization", String.Format("Bearer {0}", token) }
                        }
                    };
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response2 = send_task.Result)
                {
                    Task<String> readTask = response2.Content.ReadAsStringAsync();
                    if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_DocumentStatus_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_DocumentStatus_Response s = (Saphety2_DocumentStatus_Response)dc.ReadObject(ms);
                        if (s.IsValid)
                        {
                            // The status returned is IntegrationStatus; the DocumentStatus member
                            // of the same reply is not read.
                            documentstatus = s.Data.IntegrationStatus;
                            b = true;
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Code);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }
            return b;
        }


        /// <summary>
        /// Polls a PDF request with a GET to PdfAsyncRequest/{requestId}. It fills documentstatus
        /// from AsyncStatus and documentID from OutboundFinancialDocumentId. It returns false when
        /// AsyncStatus is "Error", with the codes from ErrorList joined by carriage returns. Any
        /// other status returns true, including ones still in progress, which is what lets the loop
        /// in sendPDF2Sign keep polling.
        /// </summary>
        private bool getPDFDocumentStatus(string endpoint, string username, string password, string requestId, ref String documentID, ref String documentstatus, ref String errors)
        {
            bool b = false;
            String token = "";
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }
            errors = "";
            // documentID is not cleared here; sendPDF2Sign passes a new empty string on every
            // poll, so a stale id cannot leak between iterations.
            documentstatus = "";
            if (m_token.Length > 0)
            {
                token = m_token;
            }
            else
            {
                bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                if (!getToken_b)
                {
                    throw new Exception(errors);
                }
            }

            MainMod.setServicePointManager();
            ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(String.Format("{0}/api/PdfAsyncRequest/{1}", endpoint, requestId)),
                        Headers = {
                            { "Authorization", String.Format("Bearer {0}", token) }
                        }
                    };
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response2 = send_task.Result)
                {
                    Task<String> readTask = response2.Content.ReadAsStringAsync();
                    if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_PdfAsyncRequest_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_PdfAsyncRequest_Response s = (Saphety2_PdfAsyncRequest_Response)dc.ReadObject(ms);
                        if (s.IsValid)
                        {
                            documentstatus = s.Data.AsyncStatus;
                            documentID = s.Data.OutboundFinancialDocumentId;

                            // The comparison is exact and case-sensitive: only "Error" counts as
                            // failure, and a status such as "error" would be treated as still in
                            // progress.
                            if (documentstatus.Equals("Error"))
                            {
                                b = false;
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < s.Data.ErrorList.Count; i++)
                                {
                                    String st = s.Data.ErrorList[i].Code;
                                    if (sb.Length > 0) sb.Append("\r");
                                    sb.Append(st);
                                }
                                errors = sb.ToString();
                            }
                            else
                            {
                                b = true;
                            }
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Code);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Downloads the finished PDF for a document id. It first GETs
        /// OutboundFinancialDocument/documentFormats/{documentID}, which lists the formats
        /// available. For each entry whose FormatType is "pdf" in any letter case, it deletes the
        /// target file and downloads DocumentLink into file.FullName, so the input PDF is replaced.
        /// With several PDF entries the last one downloaded is kept. With none, the method still
        /// returns true and the file is left untouched.
        /// </summary>
        private bool getDocumentFromStorage(string endpoint, string username, string password, FileInfo file, string documentID, ref String errors)
        {
            bool b = false;
            String token = "";
            if (endpoint.EndsWith("/")) 
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }
            if (m_token.Length > 0)
            {
                token = m_token;
            }
            else
            {
                bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                if (!getToken_b)
                {
                    throw new Exception(errors);
                }
                m_token = token;
            }
            MainMod.setServicePointManager();
            ServicePointManager.Expect100Continue = false;
            try
            {
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                HttpClient client = new HttpClient(handler);
                HttpRequestMessage requestMessage =
                    new HttpRequestMessage()
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri(String.Format("{0}/api/OutboundFinancialDocument/documentFormats/{1}", endpoint, documentID)),
                        Headers = {
                            { "Authorization", String.Format("Bearer {0}", token) }
                        }
                    };
                Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                using (HttpResponseMessage response2 = send_task.Result)
                {
                    Task<String> readTask = response2.Content.ReadAsStringAsync();
                    if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_documentFormats_Response));
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                        Saphety2_documentFormats_Response s = (Saphety2_documentFormats_Response)dc.ReadObject(ms);
                        if (s.IsValid)
                        {
                            foreach (Saphety2_documentFormats_Response_Datum d in s.Data)
                            {
                                // ToLower makes the check case-insensitive, so "PDF" and "Pdf"
                                // both match.
                                if (d.FormatType.ToLower().Equals("pdf"))
                                {
                                    String url = d.DocumentLink;

                                    // The download goes through WebClient with no Authorization
                                    // header added, so it uses only the link returned in the
                                    // listing.
                                    WebClient webClient = new WebClient();
                                    if (file.Exists)
                                    {
                                        // The existing file is deleted before downloading; if the
                                        // download then fails, the exception is caught below and
                                        // the original file is already gone.
                                        file.Delete();
                                    }
                                    webClient.DownloadFile(url, file.FullName);

                                }
                            }
                            b = true;
                        }
                        else
                        {
                            b = false;
                            StringBuilder sb = new StringBuilder();
                            foreach (Saphety2_Error e in s.Errors)
                            {
                                if (sb.Length > 0) sb.Append("\r");
                                sb.Append(e.Code);
                            }
                            errors = sb.ToString();
                        }
                    }
                    else
                    {
                        b = false;
                        errors = readTask.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Builds a timestamp from the local clock by appending year, month, day, hour, minute and
        /// second. Each part after the year goes through MainMod.Zerar with length 2 and "0".
        /// sendPDF2Sign appends the result to the document number, so two submissions of the same
        /// document in different seconds carry different numbers.
        /// </summary>
        private String agora_numero()
        {
            StringBuilder sb = new StringBuilder();
            DateTime agora = System.DateTime.Now;

            sb.Append(agora.Year.ToString());
            sb.Append(MainMod.Zerar(agora.Month.ToString(), 2, "0"));
            sb.Append(MainMod.Zerar(agora.Day.ToString(), 2, "0"));
            sb.Append(MainMod.Zerar(agora.Hour.ToString(), 2, "0"));
            sb.Append(MainMod.Zerar(agora.Minute.ToString(), 2, "0"));
            sb.Append(MainMod.Zerar(agora.Second.ToString(), 2, "0"));
            return sb.ToString();
        }

        bool FIDDLER_PROXY = false;

        #region Send document

        /// <summary>
        /// One error entry as the API returns it. Most methods report only Code, the status methods
        /// report the first of Values, and sendPDF2Sign reports Code, Field and the first Value
        /// together.
        /// </summary>
        [DataContract]
        public class Saphety2_Error
        {
            [DataMember(Name = "Code")]
            public String Code { get; set; }

            [DataMember(Name = "Field")]
            public String Field { get; set; }

            [DataMember(Name = "Values")]
            public IList<String> Values { get; set; }
        }

        /// <summary>
        /// Reply to the documentFormats call; Data lists one entry per stored format of the
        /// document.
        /// </summary>
        [DataContract]
        public class Saphety2_documentFormats_Response
        {
            [DataMember(Name = "CorrelationId")]
            public String CorrelationId { get; set; }

            [DataMember(Name = "IsValid")]
            public bool IsValid { get; set; }

            [DataMember(Name = "Errors")]
            public IList<object> Errors { get; set; }

            [DataMember(Name = "Data")]
            public IList<Saphety2_documentFormats_Response_Datum> Data { get; set; }
        }

        /// <summary>
        /// One stored format. getDocumentFromStorage reads only FormatType, to pick the PDF, and
        /// DocumentLink, to download it.
        /// </summary>
        [DataContract]
        public class Saphety2_documentFormats_Response_Datum
        {
            [DataMember(Name = "ContentId")]
            public String ContentId { get; set; }

            [DataMember(Name = "ContentProvider")]
            public String ContentProvider { get; set; }

            [DataMember(Name = "OutboundFinancialDocumentId")]
            public String OutboundFinancialDocumentId { get; set; }

            [DataMember(Name = "FormatType")]
            public String FormatType { get; set; }

            [DataMember(Name = "ContentType")]
            public String ContentType { get; set; }

            [DataMember(Name = "SignatureProvider")]
            public String SignatureProvider { get; set; }

            [DataMember(Name = "DocumentLink")]
            public String DocumentLink { get; set; }
        }

        /// <summary>
        /// Reply to a PDF request status poll; IsValid only says the poll itself succeeded, while
        /// the processing state is in Data.AsyncStatus.
        /// </summary>
        [DataContract]
        public class Saphety2_PdfAsyncRequest_Response
        {
            [DataMember(Name = "CorrelationId")]
            public String CorrelationId { get; set; }

            [DataMember(Name = "IsValid")]
            public bool IsValid { get; set; }

            [DataMember(Name = "Errors")]
            public IList<object> Errors { get; set; }

            [DataMember(Name = "Data")]
            public Saphety2_PdfAsyncRequest_Response_Data Data { get; set; }
        }

        /// <summary>
        /// State of one PDF request. AsyncStatus drives the polling loop, "Finished" ends it with a
        /// download, "Error" makes the poll fail, and OutboundFinancialDocumentId is the id handed
        /// to getDocumentFromStorage.
        /// </summary>
        [DataContract]
        public class Saphety2_PdfAsyncRequest_Response_Data
        {
            [DataMember(Name = "Id")]
            public String Id { get; set; }

            [DataMember(Name = "UserId")]
            public String UserId { get; set; }

            [DataMember(Name = "OutboundFinancialDocumentId")]
            public String OutboundFinancialDocumentId { get; set; }

            [DataMember(Name = "IntlVatCode")]
            public String IntlVatCode { get; set; }

            [DataMember(Name = "DocumentType")]
            public String DocumentType { get; set; }

            [DataMember(Name = "DocumentDate")]
            public String DocumentDate { get; set; }

            [DataMember(Name = "DocumentNumber")]
            public String DocumentNumber { get; set; }

            [DataMember(Name = "ReceiverIntlVatCode")]
            public String ReceiverIntlVatCode { get; set; }

            [DataMember(Name = "ReceiverName")]
            public String ReceiverName { get; set; }

            [DataMember(Name = "DocumentTotal")]
            public double DocumentTotal { get; set; }

            [DataMember(Name = "CurrencyCode")]
            public String CurrencyCode { get; set; }

            [DataMember(Name = "DestinationEmails")]
            public IList<object> DestinationEmails { get; set; }

            [DataMember(Name = "SerializedInput")]
            public String SerializedInput { get; set; }

            [DataMember(Name = "ContentType")]
            public String ContentType { get; set; }

            [DataMember(Name = "StoreOnly")]
            public bool StoreOnly { get; set; }

            [DataMember(Name = "AsyncStatus")]
            public String AsyncStatus { get; set; }

            [DataMember(Name = "CreationDate")]
            public String CreationDate { get; set; }

            [DataMember(Name = "ExecutionStart")]
            public String ExecutionStart { get; set; }

            [DataMember(Name = "ExecutionEnd")]
            public String ExecutionEnd { get; set; }

            /// <summary>
            /// Only Code is read from these entries when AsyncStatus is "Error".
            /// </summary>
            [DataMember(Name = "ErrorList")]
            public IList<Saphety2_Error> ErrorList { get; set; }
        }

        /// <summary>
        /// Error record with field, description and explanation values. The two-argument
        /// constructor starts ExplanationValues as an empty list; the parameterless one, used by
        /// deserialization, leaves it null unless the JSON supplies it.
        /// </summary>
        [DataContract]
        public class Saphety2_ResultError
        {
            public Saphety2_ResultError()
            {
            }

            /// <summary>
            /// Starting with an empty list lets callers add explanation values without a null
            /// check.
            /// </summary>
            public Saphety2_ResultError(string field, string description)
            {
                this.Field = field;
                this.Description = description;
                this.ExplanationValues = new List<string>();
            }

            [DataMember(Name = "Field", IsRequired = false)]
            public String Field { get; set; }

            [DataMember(Name = "Description", IsRequired = false)]
            public String Description { get; set; }

            [DataMember(Name = "ExplanationValues", IsRequired = false)]
            public IList<String> ExplanationValues { get; set; }
        }

        /// <summary>
        /// Sends a stored document's PDF for signing and brings the signed copy back into the same
        /// file. It reads the document row by tipo, numero and ano, builds a JSON request with the
        /// PDF as Base64, and posts it to processDocument, or to storeOnly/processDocument when no
        /// email is wanted. It then polls the request status and downloads the result over file.
        /// Every failure in the query, token or post stage is caught and ends as errors with false,
        /// so this method does not throw; the later stages report through their own return values.
        /// </summary>
        public bool sendPDF2Sign(string endpoint, string username, string password, FileInfo file, String sqlServer, String sqlDatabase, String sqlLogin, String sqlPWD, String tipo, String numero, String ano, Boolean sendemail, ref String errors)
        {
            bool b = false;
            String token = "";
            String request_id = "";
            if (endpoint.EndsWith("/"))
            {
                endpoint = endpoint.Substring(0, endpoint.Length - 1);
            }

            // The connection string comes from MainMod.ConnStrManual with the four SQL arguments;
            // the finally block closes and disposes the connection whatever happens in the try.
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(sqlServer, sqlDatabase, sqlLogin, sqlPWD));
            try
            {
                conn.Open();
                StringBuilder sb2 = new StringBuilder();
                // Sender VAT is country plus taxpayer number from ParamGeral, and the receiver VAT
                // is MovCliente country plus taxpayer number. The left joins keep the document
                // even without a currency or customer row; ISO4217 and Email are then DBNull, and
                // their ToString gives an empty string. The inner join to ParamGeral adds every
                // row with NumRegisto above zero, and only the first row read is used.
                // with(nolock) reads without taking shared locks.
                sb2.AppendLine("Select Clientes.Email, ParamGeral.PaisEmpresa+ParamGeral.ContribuinteEmpresa as IntlVatCode,	MovCliente.TipoMovClassifica,	MovCliente.Tipo,	MovCliente.Data,	MovCliente.Numero,	MovCliente.NumDocAT, ");
                sb2.AppendLine("MovCliente.Pais+MovCliente.Contribuinte as ReceiverIntlVatCode, MovCliente.Descricao,	MovCliente.TotalDoc,	Cambios.ISO4217 ");
                sb2.AppendLine("from MovCliente ");
                sb2.AppendLine("Left Outer Join Cambios on Cambios.Codigo=MovCliente.Cambio ");
                sb2.AppendLine("Left Outer Join Clientes on Clientes.Codigo=MovCliente.Codigo ");
                sb2.AppendLine("Inner Join ParamGeral  with(nolock) on ParamGeral.NumRegisto > 0 ");
                sb2.AppendLine(" Where MovCliente.tipo=@tipo and MovCliente.numero=@numero and MovCliente.ano=@ano ");

                SqlCommand _cmd = new SqlCommand();
                _cmd.CommandText = sb2.ToString();
                _cmd.Connection = conn;
                // The parameters are typed VarChar with sizes 3, 8 and 4, so longer values are cut
                // to those sizes before the query runs.
                _cmd.Parameters.Add("@tipo", SqlDbType.VarChar, 3).Value = tipo;
                _cmd.Parameters.Add("@numero", SqlDbType.VarChar, 8).Value = numero;
                _cmd.Parameters.Add("@ano", SqlDbType.VarChar, 4).Value = ano;


                SqlDataReader drVT = _cmd.ExecuteReader();

                Saphety2_SendPDF S2_obj = new Saphety2_SendPDF();
                // If no row matches, the request object keeps its defaults, nulls and a zero
                // total, and is still serialized and posted.
                if (drVT.Read())
                {
                    S2_obj.ContentType = "application/pdf";
                    S2_obj.CurrencyCode = drVT["ISO4217"].ToString();
                    S2_obj.DocumentDate = drVT["Data"].ToString();
                    // The number sent is NumDocAT followed by the timestamp in parentheses, for
                    // example "X (<timestamp>)" for NumDocAT X, so a resubmission later carries a
                    // different number.
                    S2_obj.DocumentNumber = String.Format("{0} ({1})", drVT["NumDocAT"], agora_numero());
                    S2_obj.DocumentTotal = MainMod.drdouble(drVT["TotalDoc"]);
                    // Maps the local classification codes to the API's document types: FT to
                    // Invoice, FR to Invoice_Receipt, FS to Simplified_Invoice, ND to Debit_Note
                    // and NC to Credit_Note. Any other code leaves DocumentType null.
                    if (drVT["TipoMovClassifica"].ToString().Equals("FT"))
                    {
                        S2_obj.DocumentType = "Invoice";
                    }
                    else if (drVT["TipoMovClassifica"].ToString().Equals("FR"))
                    {
                        S2_obj.DocumentType = "Invoice_Receipt";
                    }
                    else if (drVT["TipoMovClassifica"].ToString().Equals("FS"))
                    {
                        S2_obj.DocumentType = "Simplified_Invoice";
                    }
                    else if (drVT["TipoMovClassifica"].ToString().Equals("ND"))
                    {
                        S2_obj.DocumentType = "Debit_Note";
                    }
                    else if (drVT["TipoMovClassifica"].ToString().Equals("NC"))
                    {
                        S2_obj.DocumentType = "Credit_Note";
                    }
                    S2_obj.IntlVatCode = drVT["IntlVatCode"].ToString();
                    S2_obj.ReceiverIntlVatCode = drVT["ReceiverIntlVatCode"].ToString();   
                    S2_obj.ReceiverName = drVT["Descricao"].ToString();
                    // DestinationEmails is filled only when sendemail is true, with one address
                    // from the customer row, Portuguese as the language and the attachment
                    // included; otherwise it stays null.
                    if (sendemail)
                    {
                        S2_obj.DestinationEmails = new List<DestinationEmail>();
                        DestinationEmail d = new DestinationEmail();
                        // The column is aliased "Email" in the query; SqlDataReader's name lookup
                        // falls back to a case-insensitive match, so "email" finds it.
                        d.Email = drVT["email"].ToString();
                        d.LanguageCode = "PT";
                        d.SendAttachment = true;
                        S2_obj.DestinationEmails.Add(d);
                    }
                    // The PDF content is sent inline as a Base64 string produced by
                    // MainMod.File2Base64 from the same file that the download later overwrites.
                    S2_obj.SerializedInput = MainMod.File2Base64(file.FullName);
                }
                // The reader is closed before the HTTP work, but the connection stays open until
                // the finally block.
                drVT.Close();
 
            
                // The token is fetched only after the database read. A token failure throws, and
                // the outer catch turns it into errors with false, so the request is never posted.
                if (m_token.Length > 0)
                {
                    token = m_token;
                }
                else
                {
                    bool getToken_b = getToken(endpoint, username, password, ref token, ref errors);
                    if (!getToken_b)
                    {
                        throw new Exception(errors);
                    }
                    m_token = token;
                }

                // JavaScriptSerializer writes the C# property names and ignores DataMember, which
                // here match; a null DestinationEmails is written as null.
                JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                String json_string = json_serializer.Serialize(S2_obj);

                MainMod.setServicePointManager();
                try
                {
                    HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                    HttpClient client = new HttpClient(handler);

                    String url = "";
                    // sendemail selects the endpoint: processDocument sends the email, while
                    // storeOnly/processDocument only stores the document.
                    if (sendemail)
                    {
                        url = String.Format("{0}/api/PdfAsyncRequest/processDocument", endpoint);
                    }
                    else
                    {
                        url = String.Format("{0}/api/PdfAsyncRequest/storeOnly/processDocument", endpoint);
                    }

                    HttpRequestMessage requestMessage =
                        new HttpRequestMessage()
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(url),
                            Headers = {
                                { "Authorization", String.Format("Bearer {0}", token) }
                            },
                            Content = new StringContent(json_string) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } }
                        };

                    Task<HttpResponseMessage> send_task = client.SendAsync(requestMessage);

                    using (HttpResponseMessage response = send_task.Result)
                    {
                        Task<String> readTask = response.Content.ReadAsStringAsync();

                        // Only HTTP 200 is parsed; any other status throws with the raw body as
                        // the message.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            // The token envelope type is reused because its Data is a plain
                            // object; here it carries the PDF request id.
                            DataContractJsonSerializer dc = new DataContractJsonSerializer(typeof(Saphety2_GetToken_Response));
                            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(readTask.Result));
                            Saphety2_GetToken_Response s = (Saphety2_GetToken_Response)dc.ReadObject(ms);

                            if (s.IsValid)
                            {
                                // request_id is set only on a valid reply, and a non-empty
                                // request_id is the only thing that lets the polling below run.
                                request_id = s.Data.ToString();
                                b = true;
                            }
                            else
                            {
                                b = false;
                                StringBuilder sb = new StringBuilder();
                                // Each error adds Code, carriage return, Field, carriage return,
                                // then the first Value. Code C, Field F and Values ["v"] give
                                // "C\rF\rv", and a second error is preceded by another "\r". A
                                // missing Values list is swallowed by the empty catch, leaving
                                // only "C\rF\r".
                                foreach (Saphety2_Error e in s.Errors)
                                {
                                    if (sb.Length > 0) sb.Append("\r");
                                    sb.Append(e.Code);
                                    sb.Append("\r");
                                    sb.Append(e.Field);
                                    sb.Append("\r");
                                    try
                                    {
                                        sb.Append(e.Values[0].ToString());
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                errors = sb.ToString();
                                // Throwing here sends control through the inner catch to the outer
                                // one, which sets errors to the same text and b to false;
                                // request_id stays empty, so no polling happens.
                                throw new Exception(errors);
                            }
                        }
                        else
                        {
                            b = false;
                            errors = readTask.Result;
                            throw new Exception(errors);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rethrows to the outer handler, which reads only Message.
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                b = false;
            }
            finally
            {
                // Runs on every path, so the connection is released before the polling phase
                // begins.
                conn.Close();
                conn.Dispose();
            }

            // Polls only after a request id came back. A failed poll, an "Error" status included,
            // stops with false, and "Finished" ends with the result of the download. Any other
            // status counts up and sleeps 2 seconds. With cnt going 1, 2, 3, 4, the fourth
            // unfinished poll breaks without sleeping, so there are at most four polls and three
            // waits of about 6 seconds in all. In that case b keeps the true set by the post and
            // the file is left as it was.
            if (request_id.Trim().Length > 0)
            {
                int cnt = 0;
                while (true)
                {
                    String documentStatus = "";
                    String documentID = "";

                    // errors is overwritten by each poll, so after the loop it holds only the last
                    // poll's or the download's messages.
                    if (getPDFDocumentStatus(endpoint, username, password, request_id, ref documentID, ref documentStatus, ref errors) == false)
                    {
                        b = false;
                        break;
                    }

                    if (documentStatus.Equals("Finished"))
                    {
                        // The id passed on is the OutboundFinancialDocumentId reported by the
                        // finished poll, not the request id.
                        if (getDocumentFromStorage(endpoint, username, password, file, documentID, ref errors) == true)
                        {
                            b = true;
                        }
                        else
                        {
                            b = false;
                        }
                        break;
                    }
                    else
                    {
                        cnt++;
                        if (cnt > 3)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(2000);

                    }
                }
            }
            return b;
        }
        /// <summary>
        /// One email recipient for a PDF request; sendPDF2Sign always sets the language to PT and
        /// includes the attachment.
        /// </summary>
        [DataContract]
        public class DestinationEmail
        {
            [DataMember(Name = "Email")]
            public String Email { get; set; }

            [DataMember(Name = "SendAttachment")]
            public bool SendAttachment { get; set; }

            [DataMember(Name = "LanguageCode")]
            public String LanguageCode { get; set; }
        }

        /// <summary>
        /// JSON body of the PDF request. It is written by JavaScriptSerializer, so the property
        /// names, which match the DataMember names, become the JSON names. SerializedInput holds
        /// the Base64 PDF and ContentType is set to application/pdf.
        /// </summary>
        [DataContract]
        public class Saphety2_SendPDF
        {
            [DataMember(Name = "IntlVatCode")]
            public String IntlVatCode { get; set; }

            [DataMember(Name = "DocumentType")]
            public String DocumentType { get; set; }

            [DataMember(Name = "DocumentDate")]
            public String DocumentDate { get; set; }

            [DataMember(Name = "DocumentNumber")]
            public String DocumentNumber { get; set; }

            [DataMember(Name = "ReceiverIntlVatCode")]
            public String ReceiverIntlVatCode { get; set; }

            [DataMember(Name = "ReceiverName")]
            public String ReceiverName { get; set; }

            [DataMember(Name = "DocumentTotal")]
            public double DocumentTotal { get; set; }

            [DataMember(Name = "CurrencyCode")]
            public String CurrencyCode { get; set; }

            [DataMember(Name = "DestinationEmails")]
            public IList<DestinationEmail> DestinationEmails { get; set; }

            [DataMember(Name = "SerializedInput")]
            public String SerializedInput { get; set; }

            [DataMember(Name = "ContentType")]
            public String ContentType { get; set; }
        }

        #endregion

        #region Document Status
        /// <summary>
        /// Reply to the outbound document lookup; getDocumentStatus reads IsValid, Errors and
        /// Data.IntegrationStatus from it.
        /// </summary>
        [DataContract]
        public class Saphety2_DocumentStatus_Response
        {
            [DataMember(Name = "CorrelationId")]
            public String CorrelationId { get; set; }

            [DataMember(Name = "IsValid")]
            public Boolean IsValid { get; set; }

            [DataMember(Name = "Errors")]
            public IList<Saphety2_Error> Errors { get; set; }

            [DataMember(Name = "Data")]
            public Saphety2_DocumentStatus_Data Data { get; set; }
        }

        /// <summary>
        /// Outbound document details. Members typed Object, such as VirtualOperatorCode and Errors,
        /// accept whatever JSON shape arrives without a parse failure.
        /// </summary>
        [DataContract]
        public class Saphety2_DocumentStatus_Data
        {
            [DataMember(Name = "Id")]
            public String Id { get; set; }

            [DataMember(Name = "VirtualOperatorCode")]
            public Object VirtualOperatorCode { get; set; }

            [DataMember(Name = "CompanyIntlVatCode")]
            public String CompanyIntlVatCode { get; set; }

            [DataMember(Name = "DocumentType")]
            public String DocumentType { get; set; }

            [DataMember(Name = "DocumentDate")]
            public String DocumentDate { get; set; }

            [DataMember(Name = "DocumentNumber")]
            public String DocumentNumber { get; set; }

            [DataMember(Name = "ReceiverIntlVatCode")]
            public String ReceiverIntlVatCode { get; set; }

            [DataMember(Name = "ReceiverName")]
            public String ReceiverName { get; set; }

            [DataMember(Name = "DocumentStatus")]
            public String DocumentStatus { get; set; }

            [DataMember(Name = "DocumentSource")]
            public String DocumentSource { get; set; }

            [DataMember(Name = "DocumentLink")]
            public String DocumentLink { get; set; }

            [DataMember(Name = "DocumentTotal")]
            public double DocumentTotal { get; set; }

            [DataMember(Name = "CurrencyCode")]
            public String CurrencyCode { get; set; }

            [DataMember(Name = "IntegrationStatus")]
            public String IntegrationStatus { get; set; }

            [DataMember(Name = "IntegrationDate")]
            public String IntegrationDate { get; set; }

            [DataMember(Name = "LastUpdateDate")]
            public String LastUpdateDate { get; set; }

            [DataMember(Name = "AuthorId")]
            public String AuthorId { get; set; }

            [DataMember(Name = "Errors")]
            public Object Errors { get; set; }

            [DataMember(Name = "CreationDate")]
            public String CreationDate { get; set; }
        }

        #endregion
        #region Request Status
        /// <summary>
        /// Reply to an XML request status poll in getRequestStatus.
        /// </summary>
        [DataContract]
        public class Saphety2_RequestStatus_Response
        {
            [DataMember(Name = "CorrelationId")]
            public String CorrelationId { get; set; }

            [DataMember(Name = "IsValid")]
            public bool IsValid { get; set; }

            [DataMember(Name = "Errors")]
            public IList<object> Errors { get; set; }

            [DataMember(Name = "Data")]
            public Saphety2_RequestStatus_Data Data { get; set; }
        }

        /// <summary>
        /// State of one XML request. AsyncStatus and OutboundFinancialDocumentId are passed back to
        /// the caller, and the first Value of each ErrorList entry becomes errors.
        /// </summary>
        [DataContract]
        public class Saphety2_RequestStatus_Data
        {
            [DataMember(Name = "Id")]
            public String Id { get; set; }

            [DataMember(Name = "UserId")]
            public String UserId { get; set; }

            [DataMember(Name = "OutboundFinancialDocumentId")]
            public String OutboundFinancialDocumentId { get; set; }

            [DataMember(Name = "IntlVatCode")]
            public String IntlVatCode { get; set; }

            [DataMember(Name = "DocumentType")]
            public String DocumentType { get; set; }

            [DataMember(Name = "Country")]
            public String Country { get; set; }

            [DataMember(Name = "AsyncStatus")]
            public String AsyncStatus { get; set; }

            [DataMember(Name = "CreationDate")]
            public String CreationDate { get; set; }

            [DataMember(Name = "ExecutionStart")]
            public String ExecutionStart { get; set; }

            [DataMember(Name = "ExecutionEnd")]
            public String ExecutionEnd { get; set; }

            [DataMember(Name = "ErrorList")]
            public IList<Saphety2_Error> ErrorList { get; set; }

            [DataMember(Name = "SerializedInput")]
            public String SerializedInput { get; set; }

            [DataMember(Name = "SerializedOutput")]
            public Object SerializedOutput { get; set; }

            [DataMember(Name = "ContentType")]
            public String ContentType { get; set; }
        }

        #endregion
        #region Token
        /// <summary>
        /// Generic envelope whose Data is a plain object. It is used for the GetToken reply and for
        /// the submit replies of processDocument and sendPDF2Sign, where Data.ToString gives the
        /// token or the request id.
        /// </summary>
        [DataContract]
        public class Saphety2_GetToken_Response
        {
            [DataMember(Name = "CorrelationId")]
            public String CorrelationId { get; set; }

            [DataMember(Name = "IsValid")]
            public Boolean IsValid { get; set; }

            [DataMember(Name = "Errors")]
            public IList<Saphety2_Error> Errors { get; set; }

            [DataMember(Name = "Data")]
            public Object Data { get; set; }
        }

        /// <summary>
        /// Login body posted by getToken; it is serialized by JavaScriptSerializer, so the property
        /// names give the JSON names.
        /// </summary>
        [DataContract]
        public class Saphety2_GetToken_Request
        {
            [DataMember(Name = "Username")]
            public String Username { get; set; }

            [DataMember(Name = "Password")]
            public String Password { get; set; }
        }
        #endregion

        private IList<Saphety2_ResultError> m_errors = null;
    }
}
