/*
 * Sends documents or digests to a remote signing service over HTTPS and writes the signed results
 * back over the source file. The SignDocument overloads and SignDocument1 post a whole file as
 * multipart form data, using a bearer token, base64 credentials and a pfx client certificate. Only
 * the first overload reads the reply, writing it to a temporary file that then takes the source's
 * name. The four GetSignedHash methods post SOAP envelopes that carry credentials and a digest,
 * then extract the Signature text from the reply. SignPDF and SignXML run iText and SignedXml with
 * external signer objects built from the same endpoint, credentials, certificate and token, then
 * copy the signed output over the original.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Net;
using Org.BouncyCastle.X509;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Web.Script.Serialization;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;
namespace AndroidImportService
{

    /// <summary>
    /// Instance methods handle whole-file signing. The static GetSignedHash methods handle one
    /// digest per call, and each of them sets the process-wide security protocol before sending.
    /// </summary>
    public class cGTS
    {
        internal const string GetToken_Address = "https://eseal.globaltrustedsign.com/auth";
        internal const string Client_Username = "F6IHrgjXy3TMeik0LXyFtRy//X8PlSKSpSJL3adyvZo/GUNLWnkStNJd0pRG7L415TwII85naheHbldmmTpDDSjdYmiCv/+FYwQKmBA42PfAmRowZ0NoDenY+UvypGButDh8cxoGP8/rQHxf+iT0YtrVlTPGmLdxU+Urpf0uF7o=";
        internal const string Client_Password = "IJ0boyn31/5tDaKnG9MMLUqPNHl2W6iBhQS7uz683NwpTEgM9LHEUJYdnGkKmHyZfEx58oSegddjekjEYNMPtRqHnKWWG/WBAuIIFwbuckYsSvPJlJlMwss2Vv7lPtPN6vnGULUjnZ/WCAAtV+FypTdDIf1j/MUh5u16iiU4fx4=";
        internal const string Redirect_URL = "http://localhost/elsif";

        /// <summary>
        /// Builds the boundary from a run of dashes followed by the current tick count in
        /// lower-case hex. Two calls within the same tick return the same value. The boundary must
        /// never occur inside any part body, or the server will split the parts in the wrong
        /// places.
        /// </summary>
        private string CreateFormDataBoundary()
        {
            return "---------------------------" + DateTime.Now.Ticks.ToString("x");
        }

        /// <summary>
        /// Writes one file part in this order: the boundary line, a Content-Disposition line with
        /// the form key and filename, a Content-Type line, a blank line, the raw bytes, then a
        /// CRLF. That CRLF separates this part from the next boundary line or from the closing
        /// marker the caller writes. buf2write and filename are not checked; a null buffer throws
        /// at the second Write, after the header bytes are already on the stream.
        /// </summary>
        public void WriteMultipartFormData(byte[] buf2write, Stream stream, string mimeBoundary, string mimeType, string formKey, string filename)
        {
            // The placeholders are {0} boundary, {1} form key, {2} filename and {3} MIME type. For
            // example, boundary B, key file, name a.pdf and type application/pdf produce --B, the
            // disposition line naming file and a.pdf, Content-Type: application/pdf, and an empty
            // line.
            string multipartFormDataTemplate= "--{0}\r\n" +
                                              "Content-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\n" +
                                              "Content-Type: {3}\r\n\r\n";
            // All argument checks run before anything is written, so a rejected call leaves the
            // stream untouched.
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (mimeBoundary == null)
                throw new ArgumentNullException("mimeBoundary");

            if (mimeBoundary.Length == 0)
                throw new ArgumentException("MIME boundary may not be empty.", "mimeBoundary");

            if (formKey == null)
                throw new ArgumentNullException("formKey");

            if (formKey.Length == 0)
                throw new ArgumentException("Form key may not be empty.", "formKey");

            // The header is encoded as UTF-8 without any escaping, so a quote in the filename ends
            // up inside the quoted attribute as it stands.
            string formItemString = string.Format(multipartFormDataTemplate, mimeBoundary, formKey, filename, mimeType);
            byte[] formItemBytes = System.Text.Encoding.UTF8.GetBytes(formItemString);
            stream.Write(formItemBytes, 0, formItemBytes.Length);
            stream.Write(buf2write, 0, buf2write.Length);
            byte[] trailingBytes = Encoding.UTF8.GetBytes("\r\n");
            stream.Write(trailingBytes, 0, trailingBytes.Length);
        }
        /// <summary>
        /// Writes one text field as a single formatted string: the boundary line, a
        /// Content-Disposition line with the field name, a blank line, the value and a CRLF. Unlike
        /// the file overload, this one does not check formkey. A null str2write is formatted by
        /// string.Format as an empty value.
        /// </summary>
        private void WriteMultipartFormData(string str2write, Stream stream, string mimeBoundary, string formkey)
        {
  
            string multipartFormDataTemplate = "--{0}\r\n" +
                                               "Content-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n";

            if (stream == null)
                throw new ArgumentNullException("stream");

            if (mimeBoundary == null)
                throw new ArgumentNullException("mimeBoundary");

            if (mimeBoundary.Length == 0)
                throw new ArgumentException("MIME boundary may not be empty.", "mimeBoundary");

            string formItemString = string.Format(multipartFormDataTemplate, mimeBoundary, formkey, str2write);
            byte[] formItemBytes = Encoding.UTF8.GetBytes(formItemString);
            stream.Write(formItemBytes, 0, formItemBytes.Length);            
        }     


        /// <summary>
        /// Reads the file and posts it as multipart form data through HttpWebRequest, together with
        /// the public certificate and certificate_info, presenting the pfx as the client
        /// certificate. It then replaces the file with the response body. Returns true only if
        /// every step up to the final move succeeds; any failure goes into errors and the method
        /// returns false. Unlike the other overload, this one never clears errors, so after a
        /// success errors still holds whatever the caller passed in.
        /// </summary>
        public bool SignDocument(string endpoint, string username, string password, string token, string cert_stringid, byte[] pfxdata, string pfxpass, string file_to_sign,byte[] public_cert,ref string errors)
        {
            bool success= false;
            string fileType = "";
            bool isXML = false;

            // The extension test uses Contains, so .pdf and .xml match, and so would longer
            // extensions that include those letters. Any other file leaves fileType empty and is
            // sent with an empty Content-Type value.
            if (Path.GetExtension(file_to_sign).ToLower().Contains("pdf"))
            {
                fileType = "application/pdf";

            }
            else if (Path.GetExtension(file_to_sign).ToLower().Contains("xml"))
            {
                fileType = "application/xml";
                // isXML decides later whether the reply is decoded as UTF-8 text or copied as raw
                // bytes.
                isXML = true;
            }

            byte[] FileContent = null;
            try
            {
                // FileMode.Open throws if the file does not exist. The catch below then returns
                // that message in errors before any network work starts.
                using (System.IO.FileStream fs = System.IO.File.Open(file_to_sign, System.IO.FileMode.Open))
                {
                    FileContent = new byte[fs.Length];
                    fs.Read(FileContent, 0, (int)fs.Length);
                    fs.Close();
                }

            }
            catch (Exception ex)
            {
                // This early return leaves no temporary file behind, because nothing has been
                // created yet.
                errors = ex.Message;
                return success;
            }

           
            // Called before any request object is created in this method; what it configures
            // belongs to MainMod.
            MainMod.setServicePointManager();
            // Joins username and password with a colon and base64-encodes the UTF-8 bytes. For
            // example, user u and password p give dTpw. The result is sent below as Basic in
            // App-Authorization, while the bearer token goes in Authorization.
            string autorizacao = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));

                try
                {
                var handler = new HttpClientHandler { UseCookies = false };

                // The Exportable flag marks the loaded private key as exportable. A wrong pfxpass
                // throws here, and the outer catch reports it through errors.
                var certificate = new X509Certificate2(pfxdata, pfxpass, X509KeyStorageFlags.Exportable);

                var client = new HttpClient(handler);              
             

                // The request uses HttpWebRequest, so the certificate added to ClientCertificates
                // is offered during the TLS handshake with this endpoint.
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(string.Format("{0}", endpoint));
                wr.ClientCertificates.Add(certificate);
                wr.Method = "POST";
                wr.Accept = "*/*";
                wr.KeepAlive = true;
                wr.Headers.Add("Authorization", string.Format("Bearer {0}", token));
                wr.Headers.Add("App-Authorization", string.Format("Basic {0}", autorizacao));
                // This header asks for compressed replies. The request does not set
                // AutomaticDecompression, so the ContentEncoding branch below undoes gzip or
                // deflate itself.
                wr.Headers.Add("Accept-Encoding", "gzip, deflate");

                //Begin Multipart form data
                string boundary = CreateFormDataBoundary();
                // The boundary in this header must be the same one passed to every
                // WriteMultipartFormData call below, or the server cannot find the parts.
                wr.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                // Every part and the closing marker must be written to this stream, and the stream
                // closed, before GetResponse is called.
                Stream reqStrm = wr.GetRequestStream();


                // The parts go out in this order: public_certificate holding the public_cert bytes
                // under the name certificate.crt, then certificate_info as text, then the file
                // under its own name.
                WriteMultipartFormData(public_cert, reqStrm, boundary, "application/x-binary", "public_certificate", "certificate.crt");
                WriteMultipartFormData(cert_stringid, reqStrm, boundary, "certificate_info");
                WriteMultipartFormData(FileContent, reqStrm, boundary, fileType, "file", Path.GetFileName(file_to_sign));

                // The closing marker is the boundary followed by two dashes. The CRLF in front of
                // it comes from the end of the last file part.
                byte[] endBytes = Encoding.UTF8.GetBytes("--" + boundary + "--");
                reqStrm.Write(endBytes, 0, endBytes.Length);
                reqStrm.Close();
            
                // GetResponse throws WebException for an error status. The catch below handles
                // that and tries to read the error body.
                HttpWebResponse response = (HttpWebResponse)wr.GetResponse();
                  
                // The sealed content returned by the service is first written to a temporary file
                // beside the source. The source is replaced only after that write completes.
                
                Stream responseStream = null;


                // ContentEncoding is checked by lower-cased substring, gzip first and then
                // deflate; anything else is read as it arrives.
                if (response.ContentEncoding.ToLower().Contains("gzip"))
                {
                    string charSet = response.CharacterSet;
                    Encoding encoding;

                    if (string.IsNullOrEmpty(charSet))
                        encoding = Encoding.Default;
                    else
                        encoding = Encoding.GetEncoding(charSet);
                    // GZipStream owns the response stream it wraps, so closing it later also
                    // closes the underlying network stream.
                    responseStream = new GZipStream(response.GetResponseStream(),CompressionMode.Decompress);
                }
                else if (response.ContentEncoding.ToLower().Contains("deflate"))
                {
                    responseStream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress);
                }
                else
                    responseStream = response.GetResponseStream();

             

                
                    // An XML reply is decoded as UTF-8 and written back with Encoding.UTF8.
                    // File.WriteAllText therefore puts a UTF-8 byte-order mark at the start of the
                    // temporary file.
                    if (isXML)
                    {
                     
                        StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                        string data = reader.ReadToEnd();
                        File.WriteAllText(file_to_sign + ".tmp", data,Encoding.UTF8);
                        reader.Close();
                        reader.Dispose();
                    }
                    else
                    {
                        // File.Create truncates any leftover temporary file.
                        using (var fileStream = File.Create(file_to_sign + ".tmp"))
                        using (responseStream)
                        {
                            // Any other reply, including a PDF, is copied byte for byte, so binary
                            // content is never passed through a text decoder.
                            responseStream.CopyTo(fileStream);
                        }
                    }
                    // In the binary branch the using block has already disposed responseStream,
                    // and calling Close and Dispose again does nothing further.
                    responseStream.Close();
                    responseStream.Dispose();
                    reqStrm.Dispose();
                    // File.Move throws if the target name still exists, so the original must be
                    // deleted before the temporary file is moved into its place.
                    if (File.Exists(file_to_sign))
                    {
                        File.Delete(file_to_sign);
                    }
                    File.Move(file_to_sign + ".tmp", file_to_sign);

                // success is set only after the move, so a throw anywhere above this line leaves
                // the return value false.
                success = true;
                }
                catch (Exception ex)
                {
                // The error text begins with the exception message. For a WebException that
                // carries a response, the response body is appended.
                StringBuilder msgs = new StringBuilder();
                msgs.AppendLine(ex.Message);
                // For any other exception webEx is null. The inner try then catches the resulting
                // exception, so errors holds only the message.
                WebException webEx = ex as WebException;
                try { 
                    System.IO.Stream stream = webEx.Response.GetResponseStream();
                    // The buffer is sized from stream.Length. If the response stream cannot report
                    // its length, the inner catch drops the body and keeps just the message.
                    byte[] webData = new byte[stream.Length];
                    stream.Read(webData, 0, webData.Length);
                    // The error body is decoded with the system default code page, not with any
                    // charset the response declares.
                    string resultMessage = System.Text.Encoding.Default.GetString(webData);
                    msgs.AppendLine(resultMessage);
                }
                catch(Exception)
                {
                }
                errors = msgs.ToString();
                }
            

            return success;
        }

        /// <summary>
        /// Sends the file base64-encoded inside a multipart form through HttpClient, with the pfx
        /// as a manually supplied client certificate. It returns the HTTP success flag and writes
        /// nothing back to disk. After a non-success status, errors holds the response body; after
        /// an exception, it holds the exception message.
        /// </summary>
        public bool SignDocument(string endpoint, string username, string password, string token, string cert_stringid, byte[] pfxdata, string pfxpass, string file_to_sign, ref string errors)
        {
            bool success = false;
            string fileType = "";

            if (Path.GetExtension(file_to_sign).ToLower().Contains("pdf"))
            {
                fileType = "application/pdf";

            }
            else if (Path.GetExtension(file_to_sign).ToLower().Contains("xml"))
            {
                fileType = "application/xml";
            }
            // errors is cleared here, so a successful call returns with errors empty.
            errors = "";
            byte[] FileContent = null;
            try
            {
                using (System.IO.FileStream fs = System.IO.File.Open(file_to_sign, System.IO.FileMode.Open))
                {
                    FileContent = new byte[fs.Length];
                    fs.Read(FileContent, 0, (int)fs.Length);
                    fs.Close();
                }
                
            }
            catch (Exception ex)
            {
                errors = ex.Message;
                return false;
            }


            MainMod.setServicePointManager();
            string autorizacao = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));
            GTS_Sign_Doc_Req param = new GTS_Sign_Doc_Req();
            param.signer = new GTS_Signer();
            param.signer.parameters = new GTS_Parameters();
            JavaScriptSerializer js = new JavaScriptSerializer();
            string data = js.Serialize(param);

                try
                {

                var handler = new HttpClientHandler {UseCookies=false };

                var certificate = new X509Certificate2(pfxdata, pfxpass);

                // In Manual mode the handler offers only the certificates placed in its
                // ClientCertificates collection, instead of choosing one from the user's store.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificate);
                var client = new HttpClient(handler);              
              

                var content = new MultipartFormDataContent();  
                // The file is sent as base64 text in a string part, typed as fileType with a UTF-8
                // charset. When the file is neither PDF nor XML, fileType is empty, the media-type
                // constructor rejects it, and the catch returns that message.
                content.Add(new StringContent(Convert.ToBase64String(FileContent), Encoding.UTF8, fileType), "file");
                // The public certificate is read from a fixed file on every call and sent
                // base64-encoded. If that file cannot be read, the exception lands in the catch
                // below.
                content.Add(new StringContent(Convert.ToBase64String(File.ReadAllBytes(@"e:\gts\certificate.crt"))), "public_certificate");                
                content.Add(new StringContent(cert_stringid), "certificate_info");
                // Setting only the media type keeps the boundary parameter that
                // MultipartFormDataContent generated.
                content.Headers.ContentType.MediaType = "multipart/form-data";

                // Authorization carries the bearer token and App-Authorization carries the base64
                // credentials, the same pair of headers the first overload sends.
                var requestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(string.Format("{0}", endpoint)),
                    Headers = {
                        { "Authorization", string.Format("Bearer {0}",token) },
                        { "App-Authorization", string.Format("Basic {0}", autorizacao) },
                    },
                    Content = content
                };

                // Result blocks until the send finishes. A failure inside the task surfaces as an
                // AggregateException, and its Message is what ends up in errors.
                using (var result = client.SendAsync(requestMessage))
                {
                    var asjson = result.Result.Content.ReadAsStringAsync().Result;
                    // IsSuccessStatusCode is true for 2xx statuses. The body has already been read
                    // as text, so it can be handed back in errors when the status is not a
                    // success.
                    success = result.Result.IsSuccessStatusCode;
                    if (!success) errors = asjson;
                }
            }
                catch (Exception ex)
                {
                errors = ex.Message;
                success = false;
            }
          
            return success;
        }

        /// <summary>
        /// This variant configures an HttpWebRequest and posts the multipart content through
        /// it.
        /// </summary>
        public bool SignDocument1(string endpoint, string username, string password, string token, string cert_stringid, byte[] pfxdata, string pfxpass, string file_to_sign, ref string errors)
        {
            // Builds the same multipart body as the HttpClient overload, renders it to bytes and
            // writes them through HttpWebRequest, with the pfx as the client certificate. Success
            // means only that GetResponse returned without throwing; the reply body is never read
            // and the file is not changed.
            bool success = false;
            string fileType = "";

            if (Path.GetExtension(file_to_sign).ToLower().Contains("pdf"))
            {
                fileType = "application/pdf";
            }
            else if (Path.GetExtension(file_to_sign).ToLower().Contains("xml"))
            {
                fileType = "application/xml";
            }
            errors = "";
            byte[] FileContent = null;
            
            try
            {
                using (System.IO.FileStream fs = System.IO.File.Open(file_to_sign, System.IO.FileMode.Open))
                {
                    FileContent = new byte[fs.Length];
                    fs.Read(FileContent, 0, (int)fs.Length);
                    fs.Close();
                }

            }
            catch (Exception ex)
            {
                errors = ex.Message;
                return false;
            }


            MainMod.setServicePointManager();
            string autorizacao = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));

            try
            {
                var handler = new HttpClientHandler { UseCookies = false };
                var certificate = new X509Certificate2(pfxdata, pfxpass);

                var client = new HttpClient(handler);


                var content = new MultipartFormDataContent();
                content.Add(new StringContent(Convert.ToBase64String(FileContent), Encoding.UTF8, fileType), "file");
                content.Add(new StringContent(Convert.ToBase64String(File.ReadAllBytes(@"e:\gts\certificate.crt"))), "public_certificate");
                content.Add(new StringContent(cert_stringid), "certificate_info");
                content.Headers.ContentType.MediaType = "multipart/form-data";

              
                var request = (HttpWebRequest)WebRequest.Create(string.Format("{0}", endpoint));
                request.ClientCertificates.Add(certificate);
                request.Method = "POST";
                request.Headers.Add("Authorization", string.Format("Bearer {0}", token));
                request.Headers.Add("App-Authorization", string.Format("Basic {0}", autorizacao));
                // Content-Type is copied from the multipart content, so the header carries the
                // boundary that content generated.
                request.ContentType = content.Headers.ContentType.ToString();
                // AllowWriteStreamBuffering is turned off below, so HttpWebRequest streams the
                // body and needs the exact byte count before writing. For these string parts the
                // multipart content can compute that count.
                request.ContentLength = content.Headers.ContentLength.Value;
                // HTTP/1.0 with KeepAlive off closes the connection after this request. Timeout -1
                // lets the request wait with no limit.
                request.ProtocolVersion = HttpVersion.Version10;
                // ConnectionLimit belongs to the ServicePoint for this host, which is shared with
                // every other request made to the same endpoint.
                request.ServicePoint.ConnectionLimit = 24;
                request.KeepAlive = false;
                request.Timeout = -1;
                request.AllowWriteStreamBuffering = false;
                // Expect100Continue is a process-wide ServicePointManager setting, so turning it
                // off here also affects later requests. The body is then sent without waiting for
                // a 100 Continue reply.
                ServicePointManager.Expect100Continue = false;

                // Renders the whole multipart content into one byte array. t.Result blocks until
                // that is done, and it is read twice below, once for the buffer and once for its
                // length.
                Task<byte[]> t=content.ReadAsByteArrayAsync();

                using (Stream reqStrm = request.GetRequestStream())
                {
                    reqStrm.Write(t.Result, 0, t.Result.Length);
                }
                // An error status makes GetResponse throw WebException, so reaching this block
                // means the server answered with a success status.
                using (var result = (HttpWebResponse)request.GetResponse())
                {
                    success = true;
                }
                
            }
                catch (Exception ex)
                {
                errors = ex.Message;
                success = false;
            }
          
            return success;
        }

            /// <summary>
            /// Posts a SOAP envelope with username and password in a WS-Security UsernameToken, the
            /// digest in an Element node and ksn in a Certificate node. It returns the text of
            /// Body/Signature as bytes in the system default code page. The result is null when the
            /// reply has no Signature element at that path; network and XML errors propagate to the
            /// caller.
            /// </summary>
            public static byte[] GetSignedHash_XML(string DigestToSign, string NumDocAT, string sourcePlainPdf, string endpoint, string ksn, string username, string pwd, byte[] certificate, string certificatepwd,string Token)
        {
            byte[] sign = null;
            // This line replaces the process-wide protocol setting, not adds to it, so later
            // ServicePointManager-based requests in the process are limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        // string.Format inserts the arguments without XML escaping. A value
                        // containing an ampersand or a less-than sign therefore makes LoadXml
                        // below throw before anything is sent.
                        var reqParm = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?>
                    <SOAP-ENV:Envelope
                        xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns:ns1=""http://www.w3.org/2000/09/xmldsig#""
                        xmlns:ns2=""http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd""
                        xmlns:ns3=""http://www.safelayer.com/TWS""
                        xmlns:ns4=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:ns5=""http://tsp-gate.globaltrustedsign.com/ESealXml"">
                          <SOAP-ENV:Header>
                            <ns4:Security>
                              <ns4:UsernameToken>
                                <ns4:Username>{0}</ns4:Username>
                                <ns4:Password>{1}</ns4:Password>
                              </ns4:UsernameToken>
                            </ns4:Security>
                          </SOAP-ENV:Header>
                          <SOAP-ENV:Body>
                            <ns5:Element>{2}</ns5:Element>
                            <ns5:Certificate>{3}</ns5:Certificate>
                          </SOAP-ENV:Body>
                        </SOAP-ENV:Envelope>", username, pwd, DigestToSign, ksn);

            try
            {
                System.Xml.XmlDocument soapEnvelopeXml = new System.Xml.XmlDocument();
                
                // Parsing the built text first means a malformed envelope fails here, on this
                // machine, rather than at the service.
                soapEnvelopeXml.LoadXml(reqParm);

                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                webRequest.Headers.Add("Authorization", string.Format("Bearer {0}", Token));
                webRequest.Headers.Add("SOAPAction", "ESealSigning");
              
                // The pfx bytes and password load the client certificate. A wrong password throws
                // at this point, before the request stream is opened.
                X509Certificate2 cert = new X509Certificate2(certificate, certificatepwd);                
                webRequest.ClientCertificates.Add(cert);
                
                using (Stream stream = webRequest.GetRequestStream())
                {

                    // Save writes the document to the request stream using the UTF-8 encoding
                    // named in its XML declaration.
                    soapEnvelopeXml.Save(stream);
                }
                string result;
                using (WebResponse resp = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
                    {

                        result = rd.ReadToEnd();
                        XmlDocument xmlDoc = new XmlDocument();
                        // With XmlResolver set to null, loading the reply never fetches external
                        // resources such as DTDs.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(result);

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        // Only the namespace URIs have to match the reply, not the prefixes. Here
                        // ns1 maps to the same service namespace the request calls ns5.
                        nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
                        nsmgr.AddNamespace("ns1", "http://tsp-gate.globaltrustedsign.com/ESealXml");


                        // The path starts at Envelope and goes directly to Signature under Body. A
                        // Signature element nested any deeper, or a SOAP fault body, yields null.
                        XmlNode node = xmlDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/ns1:Signature",nsmgr);
                        if (node != null)
                        {
                            // The text becomes bytes as it stands, with no base64 decoding;
                            // GetSignedHash_PDF decodes its result instead.
                            sign = Encoding.Default.GetBytes(node.InnerText);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return sign;
        }

        /// <summary>
        /// Sends the same request and parses the reply the same way as GetSignedHash_XML, but
        /// returns the Signature text itself as a string, or null when the node is absent.
        /// </summary>
        public static string GetSignedHash_XML_1(string DigestToSign, string NumDocAT, string sourcePlainPdf, string endpoint, string ksn, string username, string pwd, byte[] certificate, string certificatepwd, string Token)
        {
            string sign = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var reqParm = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?>
                    <SOAP-ENV:Envelope
                        xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns:ns1=""http://www.w3.org/2000/09/xmldsig#""
                        xmlns:ns2=""http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd""
                        xmlns:ns3=""http://www.safelayer.com/TWS""
                        xmlns:ns4=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:ns5=""http://tsp-gate.globaltrustedsign.com/ESealXml"">
                          <SOAP-ENV:Header>
                            <ns4:Security>
                              <ns4:UsernameToken>
                                <ns4:Username>{0}</ns4:Username>
                                <ns4:Password>{1}</ns4:Password>
                              </ns4:UsernameToken>
                            </ns4:Security>
                          </SOAP-ENV:Header>
                          <SOAP-ENV:Body>
                            <ns5:Element>{2}</ns5:Element>
                            <ns5:Certificate>{3}</ns5:Certificate>
                          </SOAP-ENV:Body>
                        </SOAP-ENV:Envelope>", username, pwd, DigestToSign, ksn);

            try
            {
                System.Xml.XmlDocument soapEnvelopeXml = new System.Xml.XmlDocument();

                soapEnvelopeXml.LoadXml(reqParm);

                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                webRequest.Headers.Add("Authorization", string.Format("Bearer {0}", Token));
                webRequest.Headers.Add("SOAPAction", "ESealSigning");

                X509Certificate2 cert = new X509Certificate2(certificate, certificatepwd);
                webRequest.ClientCertificates.Add(cert);

                using (Stream stream = webRequest.GetRequestStream())
                {

                    soapEnvelopeXml.Save(stream);
                }
                string result;
                using (WebResponse resp = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
                    {

                        result = rd.ReadToEnd();
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(result);

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
                        nsmgr.AddNamespace("ns1", "http://tsp-gate.globaltrustedsign.com/ESealXml");


                        XmlNode node = xmlDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/ns1:Signature", nsmgr);
                        if (node != null)
                        {
                            // The text is returned exactly as the service sent it, with no
                            // decoding of any kind.
                            sign = node.InnerText;                          
                        }
                       
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return sign;
        }

        /// <summary>
        /// Follows the same SOAP flow as the XML variants but uses the PDF service namespace and
        /// puts the digest in a Digest element. The Signature text is base64-decoded into raw
        /// bytes, so a reply that is not valid base64 throws FormatException to the caller.
        /// </summary>
        public static byte[] GetSignedHash_PDF(string DigestToSign, string NumDocAT, string sourcePlainPdf, string endpoint, string ksn, string username, string pwd, byte[] certificate, string certificatepwd, string Token)
        {
            byte[] sign = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var reqParm = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?>
                    <SOAP-ENV:Envelope
                        xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns:ns1=""http://www.w3.org/2000/09/xmldsig#""
                        xmlns:ns2=""http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd""
                        xmlns:ns3=""http://www.safelayer.com/TWS""
                        xmlns:ns4=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:ns5=""http://tsp-gate.globaltrustedsign.com/ESealPdf"">
                          <SOAP-ENV:Header>
                            <ns4:Security>
                              <ns4:UsernameToken>
                                <ns4:Username>{0}</ns4:Username>
                                <ns4:Password>{1}</ns4:Password>
                              </ns4:UsernameToken>
                            </ns4:Security>
                          </SOAP-ENV:Header>
                          <SOAP-ENV:Body>
                            <ns5:Digest>{2}</ns5:Digest>
                            <ns5:Certificate>{3}</ns5:Certificate>
                          </SOAP-ENV:Body>
                        </SOAP-ENV:Envelope>", username, pwd, DigestToSign, ksn);

            try
            {
                System.Xml.XmlDocument soapEnvelopeXml = new System.Xml.XmlDocument();

                soapEnvelopeXml.LoadXml(reqParm);

                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                webRequest.Headers.Add("Authorization", string.Format("Bearer {0}", Token));
                webRequest.Headers.Add("SOAPAction", "ESealSigning");

                X509Certificate2 cert = new X509Certificate2(certificate, certificatepwd);
                webRequest.ClientCertificates.Add(cert);

                using (Stream stream = webRequest.GetRequestStream())
                {

                    soapEnvelopeXml.Save(stream);
                }
                string result;
                using (WebResponse resp = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
                    {

                        result = rd.ReadToEnd();
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(result);

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
                        // This URI must match the PDF namespace used in the request envelope,
                        // because the reply's Signature element is looked up through it.
                        nsmgr.AddNamespace("ns1", "http://tsp-gate.globaltrustedsign.com/ESealPdf");
                       

                        XmlNode node = xmlDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/ns1:Signature", nsmgr);
                        if (node != null)
                        {
                            // The service returns the signature as base64 text; these are the raw
                            // bytes it decodes to.
                            sign = Convert.FromBase64String(node.InnerText);
                        }

                    }
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }

            return sign;
        }

        /// <summary>
        /// Sends a DSS SignRequest: the digest goes in DocumentHash/DigestValue and ksn goes in a
        /// KeySelector as an X509 subject name. The header carries a PasswordText UsernameToken,
        /// and unlike the other three hash methods this one sends no bearer token. The text of
        /// Body/ds:Signature is base64-decoded; the result is null if that node is missing.
        /// </summary>
        public static byte[] GetSignedHash(string DigestToSign, string NumDocAT, string sourcePlainPdf, string endpoint, string ksn, string username, string pwd, byte[] certificate, string certificatepwd)
        {
            byte[] sign=null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var reqParm = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?>
                    <SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns:ns1=""http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd""
                        xmlns:ns2=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">
                        <SOAP-ENV:Header>
                            <ns2:Security>
                                <ns2:UsernameToken>
                                    <ns2:Username>{0}</ns2:Username>
                                    <ns2:Password Type='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText'>{1}</ns2:Password>
                                </ns2:UsernameToken>
                            </ns2:Security>
                        </SOAP-ENV:Header>
                        <SOAP-ENV:Body>
                            <dss:SignRequest xmlns:xades='http://uri.etsi.org/01903/v1.2.2#'
                                xmlns:saml='urn:oasis:names:tc:SAML:1.0:assertion'
                                xmlns:css='http://www.safelayer.com/TWS'
                                xmlns:xs='http://www.w3.org/2001/XMLSchema'
                                xmlns:ds='http://www.w3.org/2000/09/xmldsig#'
                                xmlns:dss='http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd' targetNamespace='http://www.docs.oasis-open.org/dss/2004/06/oasis-dss-1.0-core-schema-wd-27.xsd'>
                                <dss:InputDocuments>
                                    <dss:DocumentHash>
                                        <ds:DigestValue>{2}</ds:DigestValue>
                                    </dss:DocumentHash>
                                </dss:InputDocuments>
                                <dss:OptionalInputs>
                                    <css:KeySelector>
                                        <css:Name Format='urn:oasis:names:tc:SAML:1.1:nameid-format:X509SubjectName'>{3}</css:Name>
                                    </css:KeySelector>
                                </dss:OptionalInputs>
                            </dss:SignRequest>
                        </SOAP-ENV:Body>
                    </SOAP-ENV:Envelope>", username, pwd, DigestToSign, ksn);

            try
            {
                System.Xml.XmlDocument soapEnvelopeXml = new System.Xml.XmlDocument();
                
                soapEnvelopeXml.LoadXml(reqParm);

                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                // Authentication here rests only on the UsernameToken in the envelope and the
                // client certificate added below.
                webRequest.Headers.Add("SOAPAction", "ESealSigning");
               
                X509Certificate2 cert = new X509Certificate2(certificate, certificatepwd);
                webRequest.ClientCertificates.Add(cert);
               
                using (Stream stream = webRequest.GetRequestStream())
                {

                    soapEnvelopeXml.Save(stream);
                }
                string result;
                using (WebResponse resp = webRequest.GetResponse())
                {
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
                    {

                        result = rd.ReadToEnd();
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(result);
                        
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
                        nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                        

                        // Only an XML-DSig Signature element sitting directly under Body matches
                        // this path.
                        XmlNode node = xmlDoc.SelectSingleNode("SOAP-ENV:Envelope/SOAP-ENV:Body/ds:Signature", nsmgr);
                       if (node!=null)
                        {
                            sign = Convert.FromBase64String(node.InnerText);
                       }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return sign;
        }

        /// <summary>
        /// Signs filename_ori into filename_dest with iText in append mode, obtaining the signature
        /// bytes through ExternalServiceSignatureContainer, then copies the result over the
        /// original and deletes the destination. On failure it closes and deletes the partial
        /// destination, closes the reader and rethrows. The method therefore either returns true or
        /// throws; it never returns false.
        /// </summary>
        public bool SignPDF(string NumDocAT, string endpoint, string filename_ori, string filename_dest, string ksn, string username, string pwd, string reason, string local, byte[] authcert, string certpassword,string token, bool stampVisible,int carimbo_x, int carimbo_y, bool carimbo_imprime)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


            PdfReader originalFile = null;
            FileStream destinationFile = null;
            bool success = true;

            try
            {
                originalFile = new PdfReader(filename_ori);
                StampingProperties sp = new StampingProperties();
                // Append mode keeps the original bytes untouched and adds the signature as an
                // incremental update, so earlier content and earlier signatures remain in the
                // file.
                sp.UseAppendMode();
                // Removing any earlier destination first matters because OpenOrCreate on an
                // existing, longer file would leave its old trailing bytes after the new content.
                if (File.Exists(filename_dest))
                {
                    File.Delete(filename_dest);
                }
                destinationFile = new FileStream(filename_dest, System.IO.FileMode.OpenOrCreate);
                PdfSigner stamper = new PdfSigner(originalFile, destinationFile, sp);

                stamper.SetFieldName("Signature_Field_1");
                if (stampVisible)
                {
                     // The visible appearance is handed to cSign.Carimbo only when stampVisible is
                     // true. Reason and location are set on the appearance in both cases.
                     cSign.Carimbo(stamper, reason, local, carimbo_x, carimbo_y,carimbo_imprime);
                }

                PdfSignatureAppearance appearance = stamper.GetSignatureAppearance();
                appearance.SetReason(reason);
                appearance.SetLocation(local);
                
                ExternalServiceSignatureContainer container = new ExternalServiceSignatureContainer(NumDocAT,filename_ori, endpoint, ksn, username, pwd, authcert, certpassword,token);
                // 8192 is the number of bytes reserved in the file for the signature container, so
                // the container produced from the service response must fit in that space. This
                // call produces the signed output in destinationFile.
                stamper.SignExternalContainer(container, 8192);

                // The reader must be closed before the original is deleted, or the file is still
                // held open and the delete fails.
                originalFile.Close();

                // File.Copy without overwrite throws if filename_ori still exists, which is why
                // the original is deleted before the copy.
                System.IO.File.Delete(filename_ori);
                System.IO.File.Copy(filename_dest, filename_ori);
                System.IO.File.Delete(filename_dest);
            }
            catch (Exception ex)
            {
                success = false;
                // The stream is closed first so its handle does not block the delete. A failed
                // delete is ignored, so the exception rethrown below is still the original one.
                if (destinationFile!=null)
                {
                    destinationFile.Close();
                    destinationFile.Dispose();
                    try
                    {
                        System.IO.File.Delete(destinationFile.Name);
                    }
                    catch (Exception)
                    {

                    }
                }
                if (originalFile != null)
                {
                    originalFile.Close();
                }
                throw ex;
            }
            return success;
        }

        /// <summary>
        /// Signs filename_ori as an enveloped XML-DSig signature using RSA-SHA256 and a SHA-256
        /// digest, with an ExternalServiceXMLSignature built from the service endpoint and
        /// credentials. KeyInfo carries a certificate read from a fixed file. The Signature element
        /// is appended as the root's last child, written to filename_dest without a byte-order
        /// mark, and copied over the original. Like SignPDF, it returns true or throws.
        /// </summary>
        public bool SignXML(string NumDocAT, string endpoint, string filename_ori, string filename_dest, string ksn, string username, string pwd, byte[] authcert, string certpassword, string token)
        {
            bool success = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                byte[] FileArray = null;               
                // This certificate supplies both the KeyInfo data and the key assigned as
                // SigningKey below.
                FileArray = File.ReadAllBytes(@"E:\eInvoicing\globaltrustsign\Pcertificate.crt");
                X509Certificate2 oCert = new X509Certificate2(FileArray);
                string xmlDSigItem = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                string xmlCanonicalizedMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                string xmlHashMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                // The key taken from PublicKey is the certificate's public key, not a private key.
                AsymmetricAlgorithm signAlgorithm = oCert.PublicKey.Key;


                XmlDocument oXml = new XmlDocument();
                // With PreserveWhitespace false, insignificant whitespace is dropped on load. The
                // digest covers this loaded form, and the written file may be laid out differently
                // from the source.
                oXml.PreserveWhitespace = false;
                XmlTextReader sourceIn = new XmlTextReader(filename_ori);                
                // The reader does not resolve external resources such as DTDs while the source
                // file is loaded.
                sourceIn.XmlResolver = null;
                oXml.Load(sourceIn);
                sourceIn.Close();

                ExternalServiceXMLSignature signedXml = new ExternalServiceXMLSignature(NumDocAT, filename_ori, oXml, endpoint, ksn, username, pwd, authcert, certpassword,token);
                signedXml.SigningKey = signAlgorithm;
                Reference reference = new Reference();
                // An empty Uri refers to the whole document. The enveloped-signature transform
                // then removes the Signature element from the digest input, which lets the
                // signature sit inside the document it signs.
                reference.Type = "";
                reference.Uri = "";
                XmlDsigEnvelopedSignatureTransform transform1 = new XmlDsigEnvelopedSignatureTransform();

                reference.AddTransform(transform1);
                // After the enveloped transform, the remaining document is canonicalized with C14N
                // before the SHA-256 digest is taken.
                XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
                reference.AddTransform(transform);
                reference.DigestMethod = xmlHashMethod;
                signedXml.AddReference(reference);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(oCert));

                signedXml.KeyInfo = keyInfo;
                signedXml.SignedInfo.CanonicalizationMethod = xmlCanonicalizedMethod;
                // The signature method is RSA with SHA-256, matching the SHA-256 digest method set
                // on the reference.
                signedXml.SignedInfo.SignatureMethod = xmlDSigItem;
                
                signedXml.ComputeSignature("ds");
                XmlElement xmlDigitalSignature = signedXml.GetXml("ds");
                // Inserting after the root's last child appends the signature at the very end of
                // the root element; the enveloped transform excludes it from the digest.
                oXml.DocumentElement.InsertAfter(xmlDigitalSignature, oXml.DocumentElement.LastChild);
                // new UTF8Encoding(false) writes the output without a byte-order mark.
                XmlTextWriter writer = new XmlTextWriter(filename_dest, new UTF8Encoding(false));
                oXml.WriteTo(writer);
                writer.Close();

                try
                {
                    // Copy with overwrite set to true replaces the original in place, so no
                    // separate delete is needed; the temporary destination is removed afterwards.
                    System.IO.File.Copy(filename_dest, filename_ori,true);
                    System.IO.File.Delete(filename_dest);
                    success = true;
                }
                catch (Exception ex)
                {
                    throw ex;
                }               
            }
            catch (Exception ex)
            {
                success = false;
                throw ex;
            }
            return success;
        }


        #region use_stampers
        /// <summary>
        /// The DataMember names are the JSON keys of the request. DataContract serializers read
        /// them, but JavaScriptSerializer ignores these attributes and writes the property names,
        /// which are the same here. The page number is kept as a string.
        /// </summary>
        [DataContract]
        public class GTS_Page
        {

            //O numero da pagina onde colocar o carimbo
            [DataMember(Name = "number")]
            public string number { get; set; }
        }
        /// <summary>
        /// Holds the height, width and x, y position of the stamp area as whole numbers; no code
        /// here checks or converts them.
        /// </summary>
        [DataContract]
        public class GTS_Rectangle
        {
            [DataMember(Name = "height")]
            public int height {get; set;}

            [DataMember(Name="width")]
            public int width {get; set;}

            [DataMember(Name="x")]
            public int x {get; set;}

            [DataMember(Name="y")]
            public int y {get; set;}           
        }
        /// <summary>
        /// Pairs a page with a rectangle on that page to place the signature field.
        /// </summary>
        [DataContract]
        public class GTS_Location
        {
            //A pagina onde vai ser aplicado o carimbo
            [DataMember(Name="page")]
            public GTS_Page page { get; set; }
            [DataMember(Name="rectangle")]
            public GTS_Rectangle rectangle { get; set; }
        }
        /// <summary>
        /// Wraps a single string of image data for the background; nothing here encodes or checks
        /// it.
        /// </summary>
        [DataContract]
        public class GTS_BackgroundImage
        {
            [DataMember(Name = "binary")]
            public string binary { get; set; }
        }
        /// <summary>
        /// Holds the foreground image in the same single-string form as the background image.
        /// </summary>
        [DataContract]
        public class GTS_ForegroundImage
        {
            [DataMember(Name = "binary")]
            public string binary { get; set;}
        }
        /// <summary>
        /// Holds one int per colour channel; no range is enforced on r, g or b.
        /// </summary>
        [DataContract]
        public class GTS_Color
        {
            [DataMember(Name = "r")]
            public int r { get; set; }
            [DataMember(Name = "g")]
            public int g { get; set; }
            [DataMember(Name = "b")]
            public int b { get; set; }
        }
        /// <summary>
        /// Describes the font for the signature text: name, size and style, a colour, an encoding
        /// name, and whether the font is embedded.
        /// </summary>
        [DataContract]
        public class GTS_Font
        {
            [DataMember(Name = "name")]
            public string name { get; set; }
            [DataMember(Name = "size")]
            public int size { get; set; }
            [DataMember(Name = "style")]
            public string style { get; set; }
            [DataMember(Name = "color")]
            public GTS_Color color { get; set; }
            [DataMember(Name = "encoding")]
            public string encoding { get; set; }
            [DataMember(Name = "embed")]
            public bool embed { get; set; }           
        }
        /// <summary>
        /// Describes one line of signature detail text, entirely as strings: type, title, timezone,
        /// format and value.
        /// </summary>
        [DataContract]
        public class GTS_Detail
        {
            [DataMember(Name = "type")]
            public string type { get; set; }
            [DataMember(Name = "title")]
            public string title { get; set; }
            [DataMember(Name = "timezone")]
            public string timezone { get; set; }
            [DataMember(Name = "format")]
            public string format { get; set; }
            [DataMember(Name = "value")]
            public string value { get; set; }
        }
        /// <summary>
        /// A single font applies to every entry in the details list.
        /// </summary>
        [DataContract]
        public class GTS_SignatureDetails
        {
            [DataMember(Name = "font")]
            public GTS_Font font { get; set; }
            [DataMember(Name = "details")]
            public IList<GTS_Detail> details { get; set; }
        }
        /// <summary>
        /// An appearance combines the background image, the foreground image and the text details;
        /// each can be left null.
        /// </summary>
        [DataContract]
        public class GTS_Appearance
        {
            [DataMember(Name = "background_image")]
            public GTS_BackgroundImage background_image { get; set; }
            [DataMember(Name = "foreground_image")]
            public GTS_ForegroundImage foreground_image { get; set; }
            [DataMember(Name = "signature_details")]
            public GTS_SignatureDetails signature_details { get; set; }
           
        }
        /// <summary>
        /// A signature field is where the stamp goes (location) together with how it looks
        /// (appearance).
        /// </summary>
        [DataContract]
        public class GTS_SignatureField
        {
            [DataMember(Name = "location")]
            public GTS_Location location { get; set; }
            [DataMember(Name = "appearance")]
            public GTS_Appearance appearance { get; set; }
        }
        /// <summary>
        /// Holds the digest algorithm name, the signature field and a type string, all sent as
        /// given.
        /// </summary>
        [DataContract]
        public class GTS_Parameters
        {
            [DataMember(Name = "default_digest_algorithm")]
            public string default_digest_algorithm { get; set; }
            [DataMember(Name = "signature_field")]
            public GTS_SignatureField signature_field { get; set; }
            [DataMember(Name = "type")]
            public string type { get; set; }
        }
        /// <summary>
        /// Holds the parameters together with a signature policy id string.
        /// </summary>
        [DataContract]
        public class GTS_Signer
        {
            [DataMember(Name = "parameters")]
            public GTS_Parameters parameters { get; set; }
            [DataMember(Name = "signature_policy_id")]
            public string signature_policy_id { get; set; }
        }
        /// <summary>
        /// The root of the JSON request. SignDocument's HttpClient overload creates one with signer
        /// and parameters set and everything else null, and JavaScriptSerializer writes those as
        /// null values.
        /// </summary>
        [DataContract]
        public class GTS_Sign_Doc_Req
        {
            [DataMember(Name = "finish_callback_url")]
            public string finish_callback_url { get; set; }
            [DataMember(Name = "labels")]
            public IList<string> labels { get; set; }
            [DataMember(Name = "process_type")]
            public string process_type { get; set; }
            [DataMember(Name = "signer")]
            public GTS_Signer signer { get; set; }
        }        
        #endregion        
    }
}
