/*
 * Signs XML and PDF files through a remote signing service reached over HTTP. SignFile is the
 * entry point: it gets a credential ID (looked up with GetCredentialList and stored in the
 * database when none is passed), renews expired tokens with UpdateTokens and stores them with
 * UpdateDBTokens, fetches the certificate chain with GetCredentialInfo, then picks SignXML or
 * SignPDF by file extension. Both signing routines hand the signature itself to helper objects
 * built from the same endpoint, token, credentials and credential info. Every service call posts a
 * JSON body with the access or refresh token as a Bearer value under SAFEAuthorization and Basic
 * credentials under Authorization. An expired token is detected only by the response body
 * containing "token is expired", and a new token must be obtained before the failed call is
 * repeated.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Windows.Forms;
using iText;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using iText.Signatures;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Security;
using System.Net.Http;
using System.Net;
using Org.BouncyCastle.Asn1.Ocsp;
using System.Collections.Generic;
using Org.BouncyCastle.Ocsp;
using System.Linq;
using static ElsifWsClientLib.WSQualifyLo;

namespace AndroidImportService
{
    /// <summary>
    /// Holds no instance state: every method takes what it needs through parameters, so one
    /// instance can be reused across files and credentials.
    /// </summary>
    class cAMA_SAFE
    {
        /// <summary>
        /// Opaque encoded constants grouped as username/password pairs by suffix; no method of this
        /// class reads them.
        /// </summary>
        public const string Client_Username_PPR = "dNOxFUjQKHQ2uxh8yAu+oV51xt5uxgqdl39pDoygxTCic/xzMcSQRBR9ZP3VCIWJLK8gRM9bb4Ha7iw61LN75xn2yMH92P0OFd7wufgduaWlSMI18BopqMG8dweSFK25MCvrbFAnC/ERniX8P79ZxXj8pPQ2ZT6OahV5g6GEkgE=";
        public const string Client_Password_PPR = "ZYM8aSvULljDFK+JlcLlOnRLbiQWviML+dAn2xFgiI4tguDQ9S/8Z1RghWA4/ThGCVcn7zoBgAmloD1xvjJf7uwf4PA/YOZqfezjHygOf4yqUkkK7JsJZB2j7R5N/gn8tklyJ29NdIROn6pQ8rm8MW5fgiv/Jnk5CpBENzav3AG=";

        public const string Client_Username_WelraNor = "T/PAY2622NocOebGYDRtrY5J28QzvLBieJEciVJGW0eGZE5vH+zeuDhZCHYa4v1Wf/oTF+zPFSh28WD8sdpFoxMfKhZcIfwVworMXoRy+3bd7Fk0y9ONUKhvnfxHr3qUlXF+yrNpaT5Na9BGg2YL2KgrIRMTO12GkqaSt94BhOY=";
        public const string Client_Password_WelraNor = "uBefYLJurYCLOP/5F6sNAXocronJTT3MWgem+ngzNeMkazZotpEbCElVEjVnVjHXFlvCNm1NmNEWEk+G9vqsmZu4RM/oHurnBJ12Ej1dbjwF4+jQ8Ij2sUZdG5B3NTWgvzkt3tGryscLGFNwsHu6dO91K75ig+L+rPx756KFi1d=";  
        
        public const string Client_Username_Verba = "oHdUJgC+6foN3kd/0tGZr1MqGMG4WfjDhkbUTVxl4wjzh+wuZZMlbGyZba86K6ha7HF/xBzWc222oSoQ3cMTjFYu7oBZTRax0AQFEvNOraI7sNPFDhwStz0QCamccy/5Hhtu5DTU7KRePP+9eUoaviZNhcHgO/bwMcibzr+3X8E=";
        public const string Client_Password_Verba = "I2PFPBLV+32nGo+mRINx2GFYalkpu3CdSpFymnEOPL4iUTkeGNNOCJIE7CEYPupPL2ixMUVXn2gDBUd7+8NyDZSEGQehNDc+aWddWWQMEbnCDgxAMVuYFwsw40gHLQboNdbfJf2blVdEufOPD7TtjpYKre0uVnXrDO82mKqW1SP=";

        /// <summary>
        /// Mutable static fields shared by every instance and thread; nothing in this class assigns
        /// or reads them.
        /// </summary>
        public static String Client_Username = "";
        public static String Client_Password = "";

        /// <summary>
        /// JSON body for the credentials/info call. The property names already equal the DataMember
        /// names, so the keys come out the same whichever serializer writes the object.
        /// </summary>
        [DataContractAttribute]
        private class Credentials_Info_Request
        {
            private AMA_SAFE_ClientData _clientData;
            private string _credentialID;
            private string _certificates;

            [DataMemberAttribute(Name = "clientData")]
            public AMA_SAFE_ClientData clientData { get { return this._clientData; } set { this._clientData = value; } }
            [DataMemberAttribute(Name = "credentialID")]
            public string credentialID { get { return this._credentialID; } set { this._credentialID = value; } }
            [DataMemberAttribute(Name = "certificates")]
            public string certificates { get { return this._certificates; } set { this._certificates = value; } }

        }

        /// <summary>
        /// Reply of credentials/list, read with DataContractJsonSerializer; GetCredentialList uses
        /// only the first ID in the list.
        /// </summary>
        [DataContractAttribute]
        public class CredentialID_Response
        {
            private IList<string> _credentialIDs;

            [DataMemberAttribute(Name = "credentialIDs")]
            public IList<string> credentialIDs { get { return this._credentialIDs; } set { this._credentialIDs = value; } }

        }

        /// <summary>
        /// JSON body for credentials/list; it carries only the client name and a new process ID.
        /// </summary>
        [DataContractAttribute]
        private class Credentials_List
        {
            private AMA_SAFE_ClientData _clientData;

            [DataMemberAttribute(Name = "clientData")]
            public AMA_SAFE_ClientData clientData { get { return this._clientData; } set { this._clientData = value; } }
        }

        /// <summary>
        /// JSON body for signatureAccount/updateToken; it pairs the client data with the credential
        /// whose tokens are being renewed.
        /// </summary>
        [DataContractAttribute]
        private class UpdateAccountToken
        {
            private AMA_SAFE_ClientData _clientData;
            private string _credentialID;

            [DataMemberAttribute(Name = "clientData")]
            public AMA_SAFE_ClientData clientData { get { return this._clientData; } set { this._clientData = value; } }
            [DataMemberAttribute(Name = "credentialID")]
            public string credentialID { get { return this._credentialID; } set { this._credentialID = value; } }
        }

        /// <summary>
        /// Reply of updateToken; both values must be non-empty for SignFile to switch to them and
        /// store them.
        /// </summary>
        [DataContractAttribute]
        public class UpdateToken_Response
        {
            private string _newAccessToken;
            private string _newRefreshToken;

            [DataMemberAttribute(Name = "newAccessToken")]
            public string newAccessToken { get { return this._newAccessToken; } set { this._newAccessToken = value; } }
            [DataMemberAttribute(Name = "newRefreshToken")]
            public string newRefreshToken { get { return this._newRefreshToken; } set { this._newRefreshToken = value; } }
        }

        // Solo usado pela assinatura do hash
        public static byte[] GetSignedHash(string DigestToSign, string SourceFILE, string Token, string EndPoint, string Username, string Password, string Clientname, string CredentialID, AMA_SAFE_Credentials_Info_Response Cert_Info)
        {
            // Stays null when signHash answers 200 with an empty signature list, so callers get
            // null rather than an exception in that case.
            byte[] rtn = null;

            // These ServicePointManager settings are static and process-wide: TLS 1.2 is forced
            // and the Expect: 100-continue handshake is turned off, so the POST body goes out
            // together with the headers.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;

            // Basic credential is base64 of UTF-8 "username:password"; for example "u" and "p"
            // give "u:p", which encodes to "dTpw".
            string authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", Username, Password)));

            // Cookies are off, so the calls share no session through cookies and each one is
            // authenticated only by its two headers.
            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;



            // The authorize step names the document by file name only, without directory, and gets
            // its own new GUID as process ID, separate from the one used in the signHash step.
            AMA_SAFE_Authorize_ClientData Clientdata = new AMA_SAFE_Authorize_ClientData() { clientName = Clientname, documentNames = new List<string>(), processId = Guid.NewGuid().ToString() };
            Clientdata.documentNames.Add(Path.GetFileName(SourceFILE));

            AMA_SAFE_Authorize_Request Auth_Request = new AMA_SAFE_Authorize_Request();
            Auth_Request.clientData = Clientdata;
            Auth_Request.credentialID = CredentialID;
            Auth_Request.hashes = new List<string>();
            Auth_Request.hashes.Add(DigestToSign);
            // One signature is asked for, matching the single digest placed in hashes.
            Auth_Request.numSignatures = 1;

            System.Web.Script.Serialization.JavaScriptSerializer jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string body = jsonSer.Serialize(Auth_Request);

            HttpClient client = new HttpClient(handler);
            HttpRequestMessage request = new HttpRequestMessage() {
                Method = HttpMethod.Post,
                RequestUri = new Uri(string.Format("{0}/credentials/authorize", EndPoint)),
                Headers =
                {
                    { "SAFEAuthorization", string.Format("Bearer {0}", Token) },
                    { "Authorization",  string.Format("Basic {0}", authInfo) },
                },
                Content = new StringContent(body)
                {
                    Headers =
                    {
                        ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                    }
                }
            };
            string retString = "";
            // SendAsync returns a Task; reading Result blocks the calling thread until the reply
            // arrives, so this method is fully synchronous.
            using (var response = client.SendAsync(request))
            {
                var contents = response.Result.Content.ReadAsStringAsync();
                // Only a 200 reply is parsed; any other status throws an Exception whose message
                // is the raw response body.
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AMA_SAFE_Authorize_Response));

                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(contents.Result));
                    AMA_SAFE_Authorize_Response auth_response1 = (AMA_SAFE_Authorize_Response)ser.ReadObject(ms);
                    // The sad value returned by authorize is the authorization the second call
                    // must send with this same digest; it is the only field taken from the reply.
                    retString = auth_response1.sad;

                } else
                    throw new Exception(contents.Result);
            }

            // Second call: the same credential and digest, the sad from the first call, and the
            // signing algorithm read from the credential's key info.
            AMA_SAFE_SignHash_Request Sign_request = new AMA_SAFE_SignHash_Request();
            Sign_request.clientData = new AMA_SAFE_ClientData();
            Sign_request.clientData.clientName = Clientname;
            Sign_request.clientData.processId = Guid.NewGuid().ToString();
            Sign_request.credentialID = CredentialID;
            Sign_request.hashes = new List<string>();
            Sign_request.hashes.Add(DigestToSign);
            Sign_request.sad = retString;
            // Cert_Info and its key must be set, otherwise this line throws a
            // NullReferenceException before signHash is sent.
            Sign_request.signAlgo = Cert_Info.key.algo;

            jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();
            body = jsonSer.Serialize(Sign_request);

            // The same HttpClient and Basic credential are reused for the second request; only the
            // URI and body change.
            request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(string.Format("{0}/signatures/signHash", EndPoint)),
                Headers =
                {
                    { "SAFEAuthorization", string.Format("Bearer {0}", Token) },
                    { "Authorization",  string.Format("Basic {0}", authInfo) },
                },
                Content = new StringContent(body)
                {
                    Headers =
                    {
                        ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                    }
                }
            };
            using (var response = client.SendAsync(request))
            {
                var contents = response.Result.Content.ReadAsStringAsync();
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AMA_SAFE_SignHash_Response));

                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(contents.Result));
                    AMA_SAFE_SignHash_Response sign_response1 = (AMA_SAFE_SignHash_Response)ser.ReadObject(ms);
                    // Only the first returned signature is decoded from base64 into the raw bytes
                    // given back to the caller.
                    if (sign_response1.signatures.Count > 0)
                    {
                        rtn = Convert.FromBase64String(sign_response1.signatures[0]);
                    }
                }
                else
                    throw new Exception(contents.Result);
            }

            return rtn;
        }

        /// <summary>
        /// Runs the whole flow for one file: get the credential, renew tokens when the service
        /// reports expiry, read the certificate chain, then sign in place. Service errors are
        /// thrown as Exception with the service's text; a file that is neither .xml nor .pdf gets
        /// no signature and no error.
        /// </summary>
        public void SignFile(cSign csignobj,
            string endpoint, string token, string refreshtoken,
            string username, string password, string clientname,
            string sqlServer, string sqlDatabase, string sqlLogin, string sqlPWD,
            string credentialID,
            FileInfo file2Sign, string numdocat,
            string reason, string local, string ssl_pwd,
            Boolean stampvisible, int carimbo_x, int carimbo_y, Boolean carimbo_imprime, Boolean enable_ltv)
        {
            // Controls the credentials/info retry loop below; updateTokens is the separate flag
            // that the service calls set on expiry.
            Boolean updTokens = true;

            Boolean updateTokens = false;
            string error = "";
            string errordesc = "";

            // A blank or whitespace-only credentialID triggers a lookup; a null credentialID
            // throws here on Trim.
            if (credentialID.Trim().Length == 0)
            {
                // Obtém o credentialID (que deixou de ser fixo para passar a ser generico)
                errordesc = GetCredentialList(endpoint,
                            token,
                            username, password, clientname, ref updateTokens, ref error);

                // Despite its name, errordesc holds the credential ID returned by the lookup, so
                // non-empty means one was found. credentialID is replaced only when the database
                // write returns no error, but errordesc keeps the ID either way, and it is
                // errordesc that the token renewal and credentials/info calls use.
                if (errordesc.Trim().Length>0)  // correu bem
                {
                    // Grava na base de dados da empresa para depois poder validar quando passa credential na chamada
                    String errorUpdCredentialID = UpdateDBCredentialID(sqlServer, sqlDatabase, sqlLogin, sqlPWD, errordesc);
                    if (errorUpdCredentialID.Trim().Length == 0)
                    {
                        credentialID = errordesc; 
                    }
                }
            }
            else
            {
                // With a supplied credential, errordesc mirrors it so the later calls can always
                // read the ID from that one variable.
                errordesc = credentialID; 
            }

            // Only the lookup above can set this flag, so with a supplied credentialID this branch
            // is skipped and only an earlier error would be checked.
            if (updateTokens)
            {
                // O token está caducado
                // Chama update-token...

                string new_accesstoken = "";
                string new_refreshtoken = "";
                // Renewal uses the refresh token, not the access token, and errordesc as the
                // credential ID, which is still empty here when the lookup stopped on expiry.
                UpdateTokens(
                endpoint,
                refreshtoken,
                username, password, clientname, errordesc, ref new_accesstoken, ref new_refreshtoken, ref error);

                if (error.Trim().Length > 0)
                {
                    throw new Exception(error);
                }

                // Both new tokens must be non-empty; if either is empty nothing is stored and the
                // flow goes on with the old tokens.
                if (new_accesstoken.Trim().Length > 0 && new_refreshtoken.Trim().Length > 0)
                {
                    // Gravar os novos tokens na base de dados da empresa
                    token = new_accesstoken;
                    refreshtoken = new_refreshtoken;
                    // The new tokens are stored encrypted with ssl_pwd before anything is signed,
                    // so the next run starts from the renewed pair.
                    UpdateDBTokens(sqlServer, sqlDatabase, sqlLogin, sqlPWD, new_accesstoken, new_refreshtoken, ssl_pwd);

                    // The lookup is repeated with the fresh token because the first attempt ended
                    // on expiry without returning an ID.
                    if (credentialID.Trim().Length == 0)
                    {
                        errordesc = GetCredentialList(endpoint, token, username, password, clientname, ref updateTokens, ref error);
                        if (error.Trim().Length > 0)
                        {
                            throw new Exception(error);
                        }
                        if (errordesc.Trim().Length > 0 && UpdateDBCredentialID(sqlServer, sqlDatabase, sqlLogin, sqlPWD, errordesc).Trim().Length == 0)
                        {
                            credentialID = errordesc;
                        }
                    }
                }
            }
            else
            {
                // Reached when no renewal was needed: a non-expiry failure from the lookup stops
                // the flow here.
                if (error.Trim().Length > 0)
                {
                    throw new Exception(error);
                }
            }

            AMA_SAFE_Credentials_Info_Response certinfo = null;
            // Each pass asks for the credential info; on expiry it renews, stores and retries with
            // the new token. For example: first pass expired, renewal gives two tokens, second
            // pass succeeds, updTokens becomes false and the loop ends with certinfo set.
            while (updTokens == true)
            {
                certinfo = GetCredentialInfo(endpoint,
                        token,
                        username, password, clientname, errordesc, ref updateTokens, ref error);

                // GetCredentialInfo clears updateTokens on every call, so the flag seen here
                // belongs to the current pass only.
                if (updateTokens) // deu erro por token estar caducado
                {
                    string new_accesstoken = "";
                    string new_refreshtoken = "";
                    // O token está caducado
                    // Chama update-token...
                    UpdateTokens(
                    endpoint,
                    refreshtoken,
                    username, password, clientname, errordesc, ref new_accesstoken, ref new_refreshtoken, ref error);

                    if (error.Trim().Length > 0)  // Deu erro
                    {
                        throw new Exception(error);
                    }

                    // Only a complete pair of new tokens leads to another pass; otherwise the loop
                    // is left.
                    if (new_accesstoken.Trim().Length > 0 && new_refreshtoken.Trim().Length > 0) // Conseguiu renovar os tokens, vai repetir a chamada get-credential-Info
                    {
                        // Tem que gravar os novos tokens na base de dados da empresa
                        token = new_accesstoken;
                        refreshtoken = new_refreshtoken;
                        UpdateDBTokens(sqlServer, sqlDatabase, sqlLogin, sqlPWD, new_accesstoken, new_refreshtoken, ssl_pwd);
                    } else
                    {
                        // Leaving here keeps certinfo null; if the renewal reported no error text,
                        // the check below does not throw either.
                        break; // não conseguiu renovar os tokens, termina pois, pelo que é dado retorno de erro
                    }
                } else
                    updTokens = false;
            }


            // Catches non-expiry failures from credentials/info, whose text GetCredentialInfo put
            // in error.
            if (error.Trim().Length > 0)  // Deu erro
            {
                throw new Exception(error);
            }

            Boolean retbool = false;

            // The extension is compared in lower case, so "report.XML" is signed as XML. The temp
            // name keeps the original extension: "C:\in\doc.xml" becomes "C:\in\doc_sig.xml".
            if (file2Sign.Extension.ToLower().EndsWith(".xml"))
            {
                string lsfilename_dest_xml = Path.Combine(file2Sign.DirectoryName, Path.GetFileNameWithoutExtension(file2Sign.FullName) + "_sig" + file2Sign.Extension);
                // XML signatures are always requested with stampVisible false, and SignXML throws
                // on failure instead of reporting through its result.
                retbool = SignXML(endpoint,
                                token,
                                username, password, clientname, credentialID, numdocat,
                                file2Sign.FullName, lsfilename_dest_xml, reason, local, certinfo, false, ref error);
            }
            else if (file2Sign.Extension.ToLower().EndsWith(".pdf"))
            {
                string lsfilename_dest_pdf = Path.Combine(file2Sign.DirectoryName, Path.GetFileNameWithoutExtension(file2Sign.FullName) + "_sig" + file2Sign.Extension);
                // The PDF is signed through a temp file built the same way, for example "a.pdf" to
                // "a_sig.pdf", and the signed copy then replaces the original.
                SignPDF(csignobj, endpoint, token,
                        username, password, clientname, credentialID, numdocat,
                        file2Sign.FullName, lsfilename_dest_pdf, reason, local, certinfo, ref error, stampvisible, carimbo_x, carimbo_y, carimbo_imprime, enable_ltv);
            }

        }

        /// <summary>
        /// Reopens a signed PDF in append mode and adds OCSP and CRL validation data for the whole
        /// certificate chain, then stamps a document timestamp through itsaClient. When the last
        /// signature is itself a timestamp, only that one gets validation data; otherwise every
        /// signature does.
        /// </summary>
        private void addLTV______(String src, String dest,
                 IOcspClient ocsp,
                 ICrlClient crl,
                 ITSAClient itsaClient)
        {
            PdfReader r = new PdfReader(src);
            PdfWriter w = new PdfWriter(dest);
            PdfDocument pdfDoc = new PdfDocument(r, w, new StampingProperties().UseAppendMode());

            LtvVerification v = new LtvVerification(pdfDoc);

            SignatureUtil signUtil = new SignatureUtil(pdfDoc);
            IList<String> names = signUtil.GetSignatureNames();

            // The last name is taken as the newest signature; a document with no signatures throws
            // ArgumentOutOfRangeException here.
            String sigName = names[names.Count - 1];
            PdfPKCS7 pkcs7 = signUtil.ReadSignatureData(sigName);
            // IsTsp is true when that newest signature is a document timestamp rather than a
            // signature over the content.
            if (pkcs7.IsTsp())
            {
                v.AddVerification(sigName, ocsp, crl,
                        LtvVerification.CertificateOption.WHOLE_CHAIN,
                        LtvVerification.Level.OCSP_CRL,
                        LtvVerification.CertificateInclusion.NO);
            }
            else
            {
                foreach (String name in names)
                {
                    v.AddVerification(name, ocsp, crl,
                        LtvVerification.CertificateOption.WHOLE_CHAIN,
                        LtvVerification.Level.OCSP_CRL,
                        LtvVerification.CertificateInclusion.NO);
                }
            }
            // Merge writes the collected OCSP and CRL data into the document's validation store,
            // as part of the append-mode update.
            v.Merge();

            // Second pass: dest is opened again with FileMode.Create and a PdfSigner over the same
            // reader adds the timestamp in append mode.
            FileStream os = new FileStream(dest, FileMode.Create);
            PdfSigner signer = new PdfSigner(r, os, new StampingProperties().UseAppendMode());
            signer.Timestamp(itsaClient, null);

        }

        /// <summary>
        /// Signs a PDF in place with a detached CMS signature whose bytes come from the remote
        /// service. Optionally it adds a visible stamp and, when enable_ltv is set, revocation data
        /// and a timestamp. The original file ends up replaced by the signed version at the same
        /// path.
        /// </summary>
        public void SignPDF(cSign csignobj,
            string endpoint,
            string token,
            string username, string password, string clientname, string credentialID, string NumDocAT,
            string filename_ori, string filename_dest, string reason, string local, 
            AMA_SAFE_Credentials_Info_Response certinfo, ref string error,
                                Boolean stampVisible, int carimbo_x, int carimbo_y, Boolean carimbo_imprime, Boolean enable_ltv)
        {
            // With no certificates in certinfo the method returns at once, without signing,
            // without setting error and without throwing.
            byte[] rawData = null;         // se falhar, aborta
            if (certinfo.cert.certificates.Count > 0)
            {
                // Entry 0 is treated as the signing certificate; its BouncyCastle form xcert is
                // passed only to the second stamp layout.
                rawData = MainMod.Base642Byte(certinfo.cert.certificates[0]);
            }
            else
            {
                return;
            }
            // Converter os bytes do certificado num objeto X509
            var signingCert = new X509Certificate2(rawData);
            var parser = new X509CertificateParser();
            var xcert = DotNetUtilities.FromX509Certificate(signingCert);
            var chain = new List<Org.BouncyCastle.X509.X509Certificate>();
            // Every entry, the signing certificate included, is parsed in the order the service
            // returned them, and that order becomes the chain embedded in the signature.
            foreach (string cert in certinfo.cert.certificates)
            {
                byte[] cert_in_bytes = MainMod.Base642Byte(cert);
                chain.Add(parser.ReadCertificate(cert_in_bytes));
            }

            // Abrir o documento que queremos assinar
            PdfReader r = null;
            FileStream fs_signed = null;
            try
            {
                r = new PdfReader(filename_ori);
                StampingProperties sp = new StampingProperties();
                sp.UseAppendMode();
                // The output stream is tracked in fs_signed so the catch block can close and
                // delete a partly written file.
                fs_signed = new FileStream(filename_dest, FileMode.OpenOrCreate);
                PdfSigner signer = new PdfSigner(r, fs_signed, sp);
                // The signature always goes into a new field with this fixed name.
                signer.SetFieldName("Signature_Field_1");

                if (stampVisible)
                {
                    // Carimbo_Numero 2 picks the second stamp layout, which also receives the
                    // signing certificate; any other value uses the first layout.
                    if (csignobj.Carimbo_Numero == 2)
                    {
                        cSign.Carimbo_2(signer, reason, local, carimbo_x, carimbo_y, carimbo_imprime, xcert);
                    }
                    else
                    {
                        cSign.Carimbo(signer, reason, local, carimbo_x, carimbo_y, carimbo_imprime);
                    }
                }

                // Reason and location are set on the appearance whether or not a visible stamp was
                // drawn.
                PdfSignatureAppearance appearance_inner = signer.GetSignatureAppearance();
                appearance_inner.SetReason(reason);
                appearance_inner.SetLocation(local);

                // Policy identifier, hash name and policy location embedded in the CMS signature;
                // the same info is passed to SignDetached in both branches.
                SignaturePolicyInfo info = new SignaturePolicyInfo(
                    "2.16.620.2.1.2.2.2",
                    "",
                    "SHA-256",
                    "https://www.autenticacao.gov.pt/cmd-assinatura"
                    );
                // Supplies the signature bytes for iText's digest by calling the service with the
                // same token, endpoint, credentials and credential info.
                IExternalSignature externalSignature = new cAMA_SAFE_SignPDF(NumDocAT, filename_ori, token, endpoint, username, password, clientname, credentialID, certinfo);

                // With LTV, CRLs fetched online for every chain certificate, an OCSP client and a
                // timestamp authority are added. An estimated size of 0 lets iText work out the
                // space it reserves for the signature.
                if (enable_ltv)
                {
                    OcspClientBouncyCastle ocspClient = new OcspClientBouncyCastle(null);
                    List<ICrlClient> crlList = new List<ICrlClient>
                        {
                            new CrlClientOnline(chain.ToArray())
                        };
                    TSAClientBouncyCastle tsaClient = new TSAClientBouncyCastle("http://ts.cartaodecidadao.pt/tsa/server");

                    signer.SignDetached(externalSignature,
                        chain.ToArray(),
                        crlList, ocspClient, tsaClient, 0,
                        PdfSigner.CryptoStandard.CMS,
                        info);
                } else
                {
                    signer.SignDetached(externalSignature,
                    chain.ToArray(),
                    null, null, null, 0,
                    PdfSigner.CryptoStandard.CMS,
                    info);
                }

                // After signing the reader is closed so the original can be deleted, then the temp
                // is copied to the original path and removed. fs_signed is nulled first, so if the
                // copy fails the catch leaves the signed copy at filename_dest.
                r.Close();
                File.Delete(filename_ori);
                fs_signed = null;
                File.Copy(filename_dest, filename_ori);
                File.Delete(filename_dest);
            }
            catch (Exception e)
            {
                // Cleanup on failure: close and delete the partial output, ignoring delete errors,
                // close the reader, then rethrow to the caller.
                if (fs_signed != null)
                {
                    fs_signed.Close();
                    fs_signed.Dispose();
                    try
                    {
                        File.Delete(fs_signed.Name);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                if (r != null) { r.Close(); }
                throw e;
            }
        }

        /// <summary>
        /// Adds an enveloped XML-DSig signature over the whole document, computed through the
        /// helper that gets the signature value from the service. The signature is placed as the
        /// first child of the root, the result is written as UTF-8 without BOM, and it replaces the
        /// original file. Returns true on success, false only when certinfo has no certificates,
        /// and throws on any other failure.
        /// </summary>
        public bool SignXML(string endpoint, 
            string token,
            string username, string password, 
            string clientname, string credentialID, string NumDocAT,
            string filename_ori, string filename_dest, string reason, string local,
             AMA_SAFE_Credentials_Info_Response certinfo, 
             Boolean stampVisible, ref string error)
        {
            bool rtn = false;

            // Same process-wide TLS setting as the service calls, applied before the signing
            // helper makes its request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                byte[] rawData = null;         // se falhar, aborta
                // Without a certificate nothing is written and false is returned; the error
                // parameter is never set by this method.
                if (certinfo.cert.certificates.Count > 0)
                {
                    rawData = MainMod.Base642Byte(certinfo.cert.certificates[0]);
                }
                else
                {
                    return false;
                }
                // Converter os bytes do certificado num objeto X509
                var tmpcert = new X509Certificate2(rawData);
                // Only the first certificate enters this chain, so the KeyInfo written below names
                // the signing certificate alone.
                Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(tmpcert);

                List<Org.BouncyCastle.X509.X509Certificate> chain = new List<Org.BouncyCastle.X509.X509Certificate>();
                chain.Add(cert);

                //
                // rsa-sha1: http://www.w3.org/2000/09/xmldsig#rsa-sha1
                // rsa-sha256: http://www.w3.org/2001/04/xmldsig-more#rsa-sha256
                // rsa-sha512: http://www.w3.org/2001/04/xmldsig-more#rsa-sha512
                //
                // 
                // xml-exc-c14n: http://www.w3.org/2001/10/xml-exc-c14n#
                //
                // sha1: http://www.w3.org/2000/09/xmldsig#sha1
                // sha256: http://www.w3.org/2001/04/xmlenc#sha256
                // sha512: http://www.w3.org/2001/04/xmlenc#sha512
                //
                // enveloped-signature: http://www.w3.org/2000/09/xmldsig#enveloped-signature
                string algorithm_signature = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                // RSA-SHA256 signature, exclusive canonicalization and SHA-256 digest, taken from
                // the table above; these URIs are written into SignedInfo and the Reference.
                string algorithm_canonicalization = "http://www.w3.org/2001/10/xml-exc-c14n#";
                string algorithm_digest = "http://www.w3.org/2001/04/xmlenc#sha256";


                // Converted back to .NET types; only the public key is available here, as the
                // private key stays with the service.
                System.Security.Cryptography.X509Certificates.X509Certificate mycert = DotNetUtilities.ToX509Certificate(chain[0]);
                var mycert2 = new X509Certificate2(mycert);
                // This public key is given to the helper as SigningKey and later cast to RSA, so a
                // certificate with a non-RSA key throws InvalidCastException at the KeyInfo step.
                var key = mycert2.PublicKey.Key;

                XmlDocument xmldoc = new XmlDocument();
                // PreserveWhitespace stays at its default of false, so insignificant whitespace is
                // dropped on load; the digest and the written output both use this loaded form.
                XmlTextReader rdr = new XmlTextReader(filename_ori);
                xmldoc.Load(rdr);
                rdr.Close();

                cAMA_SAFE_SignXML signingXML = new cAMA_SAFE_SignXML(NumDocAT, xmldoc, filename_ori, token, 
                    endpoint, username, password, clientname, credentialID, certinfo);

                signingXML.SigningKey = key; 

                // Create a Reference to the we wish to sign. This includes using an Enveloped transform.
                // Place an empty uri attribute to state that we are signing the whole XML doc.
                System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference();
                // An empty URI covers the whole document, and the enveloped transform leaves the
                // signature element out of its own digest.
                reference.Uri = "";
                System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform env = new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(env);
                reference.DigestMethod = algorithm_digest; 
                signingXML.AddReference(reference);

                // Fetch the key info that will be used to check the signature
                System.Security.Cryptography.Xml.KeyInfo signKey = new System.Security.Cryptography.Xml.KeyInfo();
                // KeyInfo clauses appear in the output in the order they are added: RSA key value
                // first, then the full certificate, then certificate plus issuer and serial.
                signKey.AddClause(new System.Security.Cryptography.Xml.RSAKeyValue((System.Security.Cryptography.RSA)key));

                // EndCertOnly places just this certificate, not its issuers, in the X509Data.
                System.Security.Cryptography.Xml.KeyInfoX509Data x509Data = new System.Security.Cryptography.Xml.KeyInfoX509Data(mycert, X509IncludeOption.EndCertOnly);
                x509Data.AddIssuerSerial(mycert.Issuer, mycert.GetSerialNumberString());

                signKey.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(mycert2));
                signKey.AddClause(x509Data);

                // KeyInfo has to be set before ComputeSignature so that it is part of the
                // signature element produced by GetXml.
                signingXML.KeyInfo = signKey;

                // Add an RSA SHA256 signature method.
                signingXML.SignedInfo.CanonicalizationMethod = algorithm_canonicalization;
                signingXML.SignedInfo.SignatureMethod = algorithm_signature;

                // The "ds" prefix is passed both here and to GetXml so the computed signature and
                // the emitted element use the same prefixed form.
                signingXML.ComputeSignature("ds");

                // Append the computed signature. The signature is empty until GetXml is called.
                // The GetXml function creates the signature XML based on information provided 
                // in the Signature property.
                System.Xml.XmlElement xmlDigitalSignature = signingXML.GetXml("ds");

                // Inserting before FirstChild makes the signature the first child of the root;
                // with an empty root it becomes the only child.
                xmldoc.DocumentElement.InsertBefore(xmlDigitalSignature, xmldoc.DocumentElement.FirstChild);

                // Written without a BOM to the temp path; the original is only overwritten after
                // this file is complete.
                XmlTextWriter xmltw = new XmlTextWriter(filename_dest, new UTF8Encoding(false));  // UTF8 sem BOM
                xmldoc.WriteTo(xmltw);
                xmltw.Close();

                try
                {
                    // The original is overwritten by the signed copy, and the temp is then deleted
                    // so that only the original path remains.
                    System.IO.File.Copy(filename_dest, filename_ori, true);

                    // Elimina o ficheiro temporario que foi criado para assinar, nunca pode subir para a ama
                    System.IO.File.Delete(filename_dest);

                    rtn = true;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            catch (Exception e)
            {               
                throw e;
            }

            return rtn;
        }

        // Verificar os certificados que estão activos na conta
        // Apenas está programado para contemplar apenas 1 certificado como sendo activo, pelo que o Credential_ID é sempre o mesmo
        public string GetCredentialList(string endpoint,
            string token,
            string username, string password, string clientname, ref Boolean updateTokens, ref string error)
        {
            // Both outputs start cleared: "" means no credential found and updateTokens is false
            // unless the service reports expiry. error is never cleared here, so an earlier value
            // stays unchanged on success.
            updateTokens = false;
            string rtn = "";


            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;

            string authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));

            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;

            AMA_SAFE_ClientData Clientdata = new AMA_SAFE_ClientData() { clientName = clientname, processId = Guid.NewGuid().ToString() };

            Credentials_List Credent_List_request = new Credentials_List { clientData = Clientdata };

            System.Web.Script.Serialization.JavaScriptSerializer jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();

            string body = jsonSer.Serialize(Credent_List_request);

            HttpClient client = new HttpClient(handler);
            HttpRequestMessage request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(string.Format("{0}/credentials/list", endpoint)),
                Headers =
                {
                    { "SAFEAuthorization", string.Format("Bearer {0}", token) },
                    { "Authorization",  string.Format("Basic {0}", authInfo) },
                },
                Content = new StringContent(body)
                {
                    Headers =
                    {
                        ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                    }
                }
            };
            using (var response = client.SendAsync(request))
            {
                var contents = response.Result.Content.ReadAsStringAsync();
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(CredentialID_Response));

                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(contents.Result));
                    CredentialID_Response cred_response = (CredentialID_Response)ser.ReadObject(ms);

                    // Only the first ID is used; an empty list returns "". A reply with no
                    // credentialIDs key leaves the list null and throws here.
                    if (cred_response.credentialIDs.Count > 0)
                    {
                        rtn = cred_response.credentialIDs[0];
                    }

                }
                else
                {
                    // Expiry is recognised only by this literal text in a non-200 body; it sets
                    // the flag and leaves error untouched, and any other failure body becomes the
                    // error.
                    if (contents.Result.Contains("token is expired"))
                    {
                        updateTokens = true;
                    }
                    else
                    {
                        error = contents.Result;
                    }
                }
            }

            return rtn;
        }





        /// <summary>
        /// Asks credentials/info for the key and certificate data of one credential; the result
        /// feeds the signing step. Returns null on any non-200 reply, with either updateTokens set
        /// for an expired token or error set to the response body.
        /// </summary>
        public AMA_SAFE_Credentials_Info_Response GetCredentialInfo(string endpoint,
            string token,
            string username, string password, string clientname, string credentialID, ref Boolean updateTokens, ref string error)
        {
            updateTokens = false;
            AMA_SAFE_Credentials_Info_Response rtn = null;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;

            string authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));

            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;

            AMA_SAFE_ClientData Clientdata = new AMA_SAFE_ClientData() { clientName = clientname, processId = Guid.NewGuid().ToString() };

            Credentials_Info_Request Cred_Info = new Credentials_Info_Request();
            Cred_Info.clientData = Clientdata;
            Cred_Info.credentialID = credentialID;
            // "chain" is sent as the certificates option; SignPDF embeds every returned
            // certificate and treats entry 0 as the signing one.
            Cred_Info.certificates = "chain";

            System.Web.Script.Serialization.JavaScriptSerializer jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string body = jsonSer.Serialize(Cred_Info);

            HttpClient client = new HttpClient(handler);
            HttpRequestMessage request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(string.Format("{0}/credentials/info", endpoint)),
                Headers =
                {
                    { "SAFEAuthorization", string.Format("Bearer {0}", token) },
                    { "Authorization",  string.Format("Basic {0}", authInfo) },
                },
                Content = new StringContent(body)
                {
                    Headers =
                    {
                        ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                    }
                }
            };
            using (var response = client.SendAsync(request))
            {
                var contents = response.Result.Content.ReadAsStringAsync();
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AMA_SAFE_Credentials_Info_Response));

                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(contents.Result));
                    AMA_SAFE_Credentials_Info_Response cert_response = (AMA_SAFE_Credentials_Info_Response)ser.ReadObject(ms);

                    rtn = cert_response;
                }
                else
                {
                    if (contents.Result.Contains("token is expired"))
                    {
                        updateTokens = true;
                    }
                    else
                    {
                        error = contents.Result;
                    }
                }
            }

            return rtn;
        }






        /// <summary>
        /// Stores both tokens encrypted with ssl_pwd. It returns "" on success or the exception
        /// message on failure instead of throwing, and closes and disposes the connection in every
        /// case.
        /// </summary>
        public string UpdateDBTokens(string sqlServer, string sqlDatabase, string sqlLogin, string sqlPWD, string new_accesstoken, string new_refreshtoken, string ssl_pwd)
        {
            string rtn = "";

            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            System.Data.SqlClient.SqlCommand comSQL = new System.Data.SqlClient.SqlCommand();

            conn.ConnectionString = MainMod.ConnStrManual(sqlServer, sqlDatabase, sqlLogin, sqlPWD);

            try
            {
                EncDec.clsEncripta enc_dec = new EncDec.clsEncriptaClass();


                conn.Open();
                comSQL.Connection = conn;
                // The statement has no WHERE clause, so every row of ECU4_Sign_Configura receives
                // the new tokens.
                comSQL.CommandText = "Update ECU4_Sign_Configura set SAFE_Token=@SAFE_Token, SAFE_RefreshToken=@SAFE_RefreshToken ";

                comSQL.Parameters.Add("@SAFE_Token", System.Data.SqlDbType.Text).Value = AESEncryptor.EncryptString(new_accesstoken, ssl_pwd);
                comSQL.Parameters.Add("@SAFE_RefreshToken", System.Data.SqlDbType.Text).Value = AESEncryptor.EncryptString(new_refreshtoken, ssl_pwd);

                comSQL.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                rtn = e.Message;
            }
            finally
            {
                comSQL.Dispose();
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return rtn;
        }


        /// <summary>
        /// Stores the credential ID as plain text in every row of ECU4_Sign_Configura. It returns
        /// "" on success or the exception message, which SignFile checks before adopting the ID.
        /// </summary>
        public string UpdateDBCredentialID(string sqlServer, string sqlDatabase, string sqlLogin, string sqlPWD, string credentialID)
        {
            string rtn = "";

            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            System.Data.SqlClient.SqlCommand comSQL = new System.Data.SqlClient.SqlCommand();

            conn.ConnectionString = MainMod.ConnStrManual(sqlServer, sqlDatabase, sqlLogin, sqlPWD);

            try
            {
                conn.Open();
                comSQL.Connection = conn;
                comSQL.CommandText = "Update ECU4_Sign_Configura SET SAFE_CredentialID=@SAFE_CredentialID ";


                comSQL.Parameters.Add("@SAFE_CredentialID", System.Data.SqlDbType.Text).Value = credentialID;


                comSQL.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                rtn = e.Message;
            }
            finally
            {
                comSQL.Dispose();
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return rtn;
        }




        /// <summary>
        /// Asks the service for a new access and refresh token pair. Results come back through the
        /// ref parameters: two tokens on a 200 reply, the response body in error otherwise.
        /// Transport failures are rethrown after disposing the client and handler.
        /// </summary>
        public void UpdateTokens(string endpoint,
            string refreshtoken,
            string username, string password, string clientname, string credentialID, ref string new_accesstoken , ref string new_refreshtoken, ref string error)
        {
            // All outputs are cleared first, so callers can tell success only from non-empty
            // tokens together with an empty error.
            error = "";
            new_accesstoken = "";
            new_refreshtoken = "";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;

            string authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", username, password)));

            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;

            AMA_SAFE_ClientData Clientdata = new AMA_SAFE_ClientData() { clientName = clientname, processId = Guid.NewGuid().ToString() };

            UpdateAccountToken Upd_Token = new UpdateAccountToken();
            Upd_Token.clientData = Clientdata;
            Upd_Token.credentialID = credentialID; 

            System.Web.Script.Serialization.JavaScriptSerializer jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string body = jsonSer.Serialize(Upd_Token);

            HttpClient client = new HttpClient(handler);
            try
            {
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(string.Format("{0}/signatureAccount/updateToken", endpoint)),
                    Headers =
                    {
                        { "SAFEAuthorization", string.Format("Bearer {0}", refreshtoken) },
                        { "Authorization",  string.Format("Basic {0}", authInfo) },
                    },
                    Content = new StringContent(body)
                    {
                        Headers =
                        {
                            ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                        }
                    }
                };
                using (var response = client.SendAsync(request))
                {
                    var contents = response.Result.Content.ReadAsStringAsync();
                    if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // No expiry text is checked here: any non-200 body, an expired refresh
                        // token included, is returned as error for SignFile to throw.
                        System.Runtime.Serialization.Json.DataContractJsonSerializer ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UpdateToken_Response));

                        var ms = new MemoryStream(Encoding.UTF8.GetBytes(contents.Result));
                        UpdateToken_Response token_response = (UpdateToken_Response)ser.ReadObject(ms);
                        new_accesstoken = token_response.newAccessToken;
                        new_refreshtoken = token_response.newRefreshToken;
                    } else
                    {
                        error = contents.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Client and handler are disposed on both the failure and success paths.
                client.Dispose();
                handler.Dispose();
                throw ex;
            }
            client.Dispose();
            handler.Dispose();
        }

    }
}
