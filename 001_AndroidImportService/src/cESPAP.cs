/*
 * Wraps a document web service reached over HTTPS with bearer tokens. Token posts credentials as
 * JSON to the account endpoint and returns the token string carried in a Response_Token.
 * ProcessDocumentCountry and DocumentStatus each get a fresh token through Token before building
 * their own request, so the process-wide certificate and TLS settings from setServicePointManager
 * are in place first. ProcessDocumentCountry uploads an XML file and returns the raw reply.
 * DocumentStatus reads a UBL status reply and takes the response code and description out of it
 * through ExtractFieldsFromResponse. Failures come back as an empty return value, with the error
 * text in the ref error argument.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace AndroidImportService
{
    /// <summary>
    /// Credential body for the token request. Token serializes it with JavaScriptSerializer, which
    /// ignores the DataContract attributes and writes the public property names, giving
    /// {"Username":"...","Password":"..."}.
    /// </summary>
    [DataContract()]
    public class Request_Token
    {
        private string _username;
        [DataMember()]
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        private string _password;
        [DataMember()]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

    }

    /// <summary>
    /// Reply of the token endpoint, read by DataContractJsonSerializer. Members without an explicit
    /// Name map to JSON keys spelled exactly like the property names. Keys missing from the reply
    /// leave the defaults: null, or false for IsValid.
    /// </summary>
    [DataContract()]
    public class Response_Token
    {
        private string _correlationID;
        [DataMember()]
        public string CorrelationId
        {
            get { return _correlationID; }
            set { _correlationID = value; }
        }


        private bool _isValid;
        [DataMember()]
        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        /// <summary>
        /// Stays null when the reply has no Errors key. Token reads only the Code of the first
        /// entry.
        /// </summary>
        private IList<Response_Error> _errors;
        [DataMember()]
        public IList<Response_Error> Errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        private string _data;
        [DataMember()]
        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }

    /// <summary>
    /// One error entry of a Response_Token. The explicit names equal the property names, so
    /// renaming a property here does not change its JSON key.
    /// </summary>
    [DataContract()]
    public class Response_Error
    {
        private string _code;
        [DataMember(Name = "Code")]
        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        private string _field;
        [DataMember(Name = "Field")]
        public string Field
        {
            get { return _field; }
            set { _field = value; }
        }

        private IList<string> _values;
        [DataMember(Name = "Values")]
        public IList<string> Values
        {
            get { return _values; }
            set { _values = value; }
        }
    }


    public class cESPAP
    {
        /// <summary>
        /// Builds a fixed lookup string of code:description pairs, each closed by ';', e.g.
        /// "ACCEPTED:Aceite;ERROR:Rejeitado;1:Iniciado;...". The pair 1:Iniciado matches the sample
        /// status reply in ExtractFieldsFromResponse, so a code can be matched by splitting on ';'
        /// and then on ':'.
        /// </summary>
        public string ListaDocumentStatus()
        {
            //ACCEPTED Aceite
            //ERROR Rejeitado
            //1 Iniciado
            //14 Regularização
            //22 Devolução
            //33 Emissão de Pagamento
            //11 Processado
            //30 Aceitação da NC
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}:{1};", "ACCEPTED", "Aceite");
            sb.AppendFormat("{0}:{1};", "ERROR", "Rejeitado");
            sb.AppendFormat("{0}:{1};", "1", "Iniciado");
            sb.AppendFormat("{0}:{1};", "14", "Regularização");
            sb.AppendFormat("{0}:{1};", "22", "Devolução");
            sb.AppendFormat("{0}:{1};", "33", "Emissão de Pagamento");
            sb.AppendFormat("{0}:{1};", "11", "Processado");
            sb.AppendFormat("{0}:{1};", "30", "Aceitação da NC");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the bearer token, or "" on any failure. errmsg is set from the first error Code
        /// of an invalid reply or from an exception message. It is left untouched when the reply is
        /// invalid with an empty Errors list.
        /// </summary>
        public string Token(string address, string uid, string pwd, ref string errmsg)
        {
            // Runs before the request is created, so the certificate check and TLS 1.2 apply to
            // this connection and to the ones the other methods open after calling Token.
            setServicePointManager();

            string ret = "";
            if (address.EndsWith("/"))
            {
                address = address.Substring(0, address.Length - 1);
            }

            string stUrl = String.Format("{0}/api/Account/token", address);
            try
            {
                Request_Token rt = new Request_Token();
                rt.Username = uid;
                rt.Password = pwd;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(stUrl);
                req.Method = "POST";
                req.Expect = "application/json";
                if (FIDDLER_PROXY) req.Proxy = new WebProxy("127.0.0.1",8888);
                req.ContentType = "application/json";
                req.UserAgent = "Fabrikam";
                // The JSON is written as UTF-8 bytes straight into the request stream. The using
                // block closes the stream, which completes the body before GetResponse is called.
                using (Stream stream = req.GetRequestStream())
                {
                    MemoryStream ms = new MemoryStream();
                    JavaScriptSerializer r = new JavaScriptSerializer();
                    string json = r.Serialize(rt);
                    byte[] buffer = Encoding.UTF8.GetBytes(json);
                    stream.Write(buffer, 0, buffer.Length); //Write your request bytes
                }

                HttpWebResponse resp = null;
                try
                {
                    // HttpWebRequest throws a WebException for non-success HTTP statuses. A login
                    // rejected with an error status therefore lands in the catch below, not in the
                    // IsValid check.
                    resp = (HttpWebResponse)req.GetResponse();
                    Stream objStream = resp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream, Encoding.UTF8);

                    string stResponse = objReader.ReadToEnd();
                    // The body is first read fully as text, then wrapped again in a MemoryStream,
                    // because DataContractJsonSerializer reads from a stream.
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Response_Token));
                    MemoryStream msr = new MemoryStream(Encoding.UTF8.GetBytes(stResponse));
                    Response_Token rtr = (Response_Token)ser.ReadObject(msr);
                    objReader.Dispose();
                    objStream.Close();
                    if (rtr.IsValid)
                    {
                        ret = rtr.Data; //token gerado;
                    }
                    else
                    {
                        if (rtr.Errors.Count > 0)
                        {
                            errmsg = rtr.Errors[0].Code;
                        }
                    }
                }
                catch (Exception ex1)
                {
                    errmsg = ex1.Message;

                }

            }
            catch (Exception ex)
            {
                // The outer catch covers failures that happen before a response is awaited, such
                // as a malformed URL or a failed connection while writing the body.
                errmsg = ex.Message;
            }

            return ret;

        }

        private bool FIDDLER_PROXY = false;

        static RemoteCertificateValidationCallback CertValidationCallback;

        /// <summary>
        /// Changes ServicePointManager, which is global to the process, so these settings also
        /// affect any other HTTP calls made in the same application.
        /// </summary>
        internal static void setServicePointManager()
        {
            // Accepts a server certificate only when the platform reports no SSL policy errors. A
            // name mismatch or an untrusted chain makes the request throw instead.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; });
            // The |= adds TLS 1.2 to the protocols already enabled instead of replacing them, so
            // repeated calls change nothing further.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Uploads the file FilenameXML to the asynchronous processing endpoint and returns the raw
        /// response body as text. Returns "" if the token, the file read or the request fails.
        /// </summary>
        public string ProcessDocumentCountry(string address, string uid, string pwd, string country, string docType, string FilenameXML, ref string errorMsg)
        {
            if (address.EndsWith("/"))
            {
                address = address.Substring(0, address.Length - 1);
            }

            //api/async/plain/ProcessDocument/country/{ISO_COUNTRY_CODE}/{DOCTYPE}/{WAITRESPONSE}
            //Descrição: Envia via web service um documento para submissão eletrónica á AT, opcionalmente aguarda pelo resultado do processamento do mesmo pela AT. É importante referir que o tempo de resposta para processamento de documentos é bastante variável.

            string ret = "";
            // The last path segment is the literal "false" for the wait-response flag. For
            // example, country "PT" and docType "INV" give
            // {address}/api/async/plain/ProcessDocument/country/PT/INV/false.
            string stUrl = String.Format("{0}/api/async/plain/ProcessDocument/country/{1}/{2}/false", address,country,docType);
            Cursor.Current = Cursors.WaitCursor;
            // A blank token stops the method here, before the file is read or any upload is
            // attempted.
            string token = Token(address, uid, pwd, ref errorMsg);
            if (token.Trim().Length == 0)
            {
                return ret;
            }
            //ler XML
            byte[] buffer=null;
            try
            {
                // FileShare.ReadWrite lets the file open even while another process holds it for
                // writing. The whole file is loaded into one buffer sized from its length.
                FileStream stream = File.Open(FilenameXML, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                buffer = new byte[stream.Length];
                stream.Read(buffer, 0, (int)stream.Length);
                stream.Close();
                stream.Dispose();
            }
            catch(Exception ex1)
            {
                Cursor.Current = Cursors.Default;
                errorMsg = ex1.Message;
                return ret;
            }

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(stUrl);
                req.Method = "POST";
                req.Expect = "application/json";
                if (FIDDLER_PROXY) req.Proxy = new WebProxy("127.0.0.1", 8888);
                // The body is the file bytes exactly as read, declared as XML. No re-encoding or
                // validation happens here.
                req.ContentType = "application/xml";
                req.UserAgent = "Fabrikam";
                // The "Name: value" form of Headers.Add takes the text before the colon as the
                // header name, giving a standard bearer Authorization header.
                req.Headers.Add(String.Format("Authorization: Bearer {0}", token));
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length); //Write your request bytes                    
                }

                HttpWebResponse resp = null;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();                    
                    Stream objStream = resp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream, Encoding.UTF8);

                    // The reply is returned unparsed, read as UTF-8 text.
                    ret = objReader.ReadToEnd();

                    objReader.Dispose();
                    objStream.Close();

                }
                catch (Exception ex1)
                {
                    errorMsg = ex1.Message;
                   
                }

            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }
            // Reached both on success and after a caught request error, so the cursor is reset on
            // both paths.
            Cursor.Current = Cursors.Default;
            return ret;
        }



        /// <summary>
        /// Asks for the status of a submitted document by nifEmissor and requestID. Returns the
        /// response code and sets retDesc to its description. On a caught failure both come back ""
        /// and errorMsg holds the message.
        /// </summary>
        public string DocumentStatus(string address, string uid, string pwd, string requestID, string nifEmissor, ref string errorMsg, ref string retDesc)
        {
            
            string ret = "";
            Cursor.Current = Cursors.WaitCursor;
            if (address.EndsWith("/"))
            {
                address = address.Substring(0, address.Length - 1);
            }

            //http://servicespaptest.at.gov.pt:80/api/DocumentPull/statusByRequestId/{nif}/{requestID}
            string stUrl = String.Format("{0}/api/DocumentPull/statusByRequestId/{1}/{2}", address, nifEmissor, requestID);
            string token = Token(address, uid, pwd, ref errorMsg);
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(stUrl);
                // A GET with no body. The ContentType below is set, but no content is ever
                // written.
                req.Method = "GET";
                req.Expect = "application/json";
                if (FIDDLER_PROXY) req.Proxy = new WebProxy("127.0.0.1", 8888);
                req.ContentType = "application/json";
                req.UserAgent = "Fabrikam";
                
                req.Headers.Add(String.Format("Authorization: Bearer {0}", token));

                HttpWebResponse resp = null;
                try
                {
                    // ExtractFieldsFromResponse parses the body outside its own try block.
                    // Malformed XML therefore throws here and is handled by the catch below.
                    resp = (HttpWebResponse)req.GetResponse();
                    Stream objStream = resp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream, Encoding.UTF8);

                    string stResponse = objReader.ReadToEnd();
                    //ler retCode, retDesc
                    ExtractFieldsFromResponse(stResponse, ref ret, ref retDesc);

                    objReader.Dispose();
                    objStream.Close();

                }
                catch (Exception ex1)
                {
                    // Clears both outputs, so callers see "" for code and description whenever
                    // errorMsg is set here.
                    Cursor.Current = Cursors.Default;
                    errorMsg = ex1.Message;
                    ret = "";
                    retDesc = "";
                }

            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                errorMsg = ex.Message;
                ret = "";
                retDesc = "";
            }
            Cursor.Current = Cursors.Default;
            return ret;
        }

        /// <summary>
        /// Reads the first ResponseCode and Description under cac:Response in a UBL DocumentStatus
        /// reply. For the sample above, retcode becomes "1" and retdesc "Iniciado".
        /// </summary>
        private void ExtractFieldsFromResponse(string responseString, ref string retcode, ref string retdesc)
        {
            //<?xml version="1.0" encoding="utf-8" standalone="yes"?>
            //<ubl:DocumentStatus xmlns:ubl="urn:oasis:names:specification:ubl:schema:xsd:DocumentStatus-2">
            //    <cac:DocumentResponse>
            //        <cac:Response>
            //            <cbc:ReferenceID>DOCUMENTO DE TESTE</cbc:ReferenceID>
            //            <cbc:ResponseCode>1</cbc:ResponseCode>
            //            <cbc:Description>Iniciado</cbc:Description>
            //        </cac:Response>
            //   </cac:DocumentResponse>
            //</ubl:DocumentStatus>

            retcode = "";
            // Both outputs are cleared first, so a missing element leaves "" rather than a value
            // from an earlier call.
            retdesc = "";
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the reply are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            // LoadXml sits outside the try, so a reply that is not well-formed XML throws to the
            // caller.
            xmlDoc.LoadXml(responseString);
            try
            {
                XmlNamespaceManager ns;
                ns = new XmlNamespaceManager(xmlDoc.NameTable);
                // Prefixes bind through their namespace URIs. The URIs must match the reply
                // exactly, but the prefix text need not.
                ns.AddNamespace("ubl", "urn:oasis:names:specification:ubl:schema:xsd:DocumentStatus-2");
                ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                // The // steps allow any nesting between the named elements. SelectSingleNode
                // returns the first match in document order, so only the first Response is read
                // when there are several.
                XmlNode node = xmlDoc.SelectSingleNode("//ubl:DocumentStatus//cac:DocumentResponse//cac:Response//cbc:ResponseCode", ns);
                if (node != null)
                {
                    retcode = node.InnerText;
                }
                node = xmlDoc.SelectSingleNode("//ubl:DocumentStatus//cac:DocumentResponse//cac:Response//cbc:Description", ns);
                if (node != null)
                {
                    retdesc = node.InnerText;
                }

            }
            catch (Exception)
            {
                
            }
        }




    }
}
